using System;
using System.Collections.Generic;

namespace STRUCT_MASTER
{
    public class CMT_PARAM_USER_TRANS
    {
    }

    public class CMT_MERCHANT_INFO_REQ
    {
    }

    public class CMT_TRANS_RESP
    {
    }

    public class CMT_TRANS_REQ
    {
    }

    public class CMT_ACCOUNT_INFO
    {
    }

    public class CMT_ADM_ACT_TYPE
    {
    }

    public class CMT_ADM_ACT_TYPE_INFO
    {
    }

    public class CMT_ADM_LMT
    {
    }

    public class CMT_ADM_PARAM_FILTER
    {
    }

    public class CMT_ADM_USER_TRANS_ALL
    {
    }

    public class CMT_FILTER_LEDGER
    {
    }

    public class CMT_OPEN_ACCOUNT
    {
    }

    public class CMT_PARAM_INFO
    {
    }

    public class CMT_PARAM_USER_STATUS
    {
    }

    public class CMT_STATUS
    {
    }

    public class CMT_TRANS_LIMIT_VALIDATE
    {
    }

    public class CMT_TRANS_TYPE
    {
    }

    public class CMT_USER_ACCOUNT_INFO
    {
    }

    public class CMT_USER_LEDGER_ADM_ALL
    {
    }

    public class CMT_USER_LEDGER_ALL
    {
    }

    public class CMT_USER_RISK_LMT
    {
    }

    public class CMT_USER_TRANS
    {
    }

    public class CMT_USER_VALIDATE_FEE_PROCESS
    {
    }

    public class WLT_FILTER_INFO
    {
    }

    public class CMT_ADM_ACT_TRANS
    {
    }

    public enum CMT_DEBIT_CREDIT
    {
    }

    public enum CMT_LMT_CURR
    {
    }

    public enum CMT_SOURCE
    {
    }

    public enum CMT_TRANS_PROCESS_TYPE
    {
    }

    public class CMT_USER_ADDR
    {
    }

    public class CMT_USER_CONTACT
    {
    }

    public class CMT_USER_INFO
    {
    }

}
