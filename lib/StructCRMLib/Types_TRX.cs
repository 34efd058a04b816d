using System;
using System.Collections.Generic;

namespace StructCRMLib
{
    public class TRX_IN_PARAM
    {
    }

    public class TRX_OPEN_ACCOUNT
    {
    }

    public class TRX_RESERVE_FINANCE
    {
    }

    public class TRX_RESERVE_ACCOUNT
    {
    }

    public class TRX_PROFILE_ALL
    {
    }

    public class TRX_PERFORMER_GET
    {
    }

    public class TRX_MANAGER
    {
    }

    public class TRX_DEPT_SOURCE_GET_ALL
    {
    }

    public class TRX_DEPT_SOURCE_ADD
    {
    }

    public class TRX_CFG_ACCOUNT
    {
    }

    public class TRX_API_SIGNUP
    {
    }

    public class TRX_API_DW_TRANS
    {
    }

    public class TRX_USER_SIGNUP_RET
    {
    }

    public class TRX_USER_SIGNUP
    {
    }

    public class TRX_USER_LOGIN_RESP
    {
    }

    public class TRX_USER_LOGIN
    {
    }

    public class TRX_TRANS_RECEIPT_STATUS_v2
    {
    }

    public class TRX_TRANS_RECEIPT_STATUS
    {
    }

    public class TRX_TRANS_RECEIPT_GET_ALL
    {
    }

    public class TRX_TRANS_RECEIPT_GET
    {
    }

    public class TRX_TRANS_RECEIPT_ADD
    {
    }

    public class TRX_STAT_PERFORM_DAILY
    {
    }

    public class TRX_STAT_PERFORMER
    {
    }

    public class TRX_STAT_DEPT_SRC_GET
    {
    }

    public class TRX_RST_FRWD_REQ
    {
    }

    public class TRX_RST_FRWD
    {
    }

    public class TRX_RL_BONUS_GET
    {
    }

    public class TRX_PROFILE
    {
    }

    public class TRX_PARAM
    {
    }

    public class TRX_MST_SETTINGS
    {
    }

    public class TRX_IB_SUBIB_EARN_ALL
    {
    }

    public class TRX_IB_SUBIB_EARN_ADD
    {
    }

    public class TRX_IB_EARN_ADM_GET_ALL
    {
    }

    public class TRX_DEPT_ADM_SOURCE_GET_ALL
    {
    }

    public class TRX_ACCOUNT_INFO
    {
    }

    public class TRX_ACCOUNT_DB
    {
    }

    public class TRX_ACCOUNT_PKG_ADD
    {
    }

    public class TRX_ACCOUNT_PKG_GET
    {
    }

    public class TRX_ADM_LOGIN_RESP
    {
    }

    public class TRX_ADM_TRANS
    {
    }

    public class TRX_IB_ADM_EARN_ALL
    {
    }

    public class TRX_IB_ADM_PRO_EARN_DAILY_ALL
    {
    }

    public class TRX_IB_BY_REFER_ACCOUNT_v2
    {
    }

    public class TRX_IB_EARN_ADD
    {
    }

    public class TRX_IB_EARN_ALL
    {
    }

    public class TRX_IB_EARN_ALL_v2
    {
    }

    public class TRX_PARTNER_ADD
    {
    }

    public class TRX_PARTNER_GET
    {
    }

    public class TRX_PROFILE_ACCOUNT
    {
    }

    public class TRX_RL_BONUS_ADD
    {
    }

    public class TRX_USER_PWD
    {
    }

    public class TRX_USER_STATUS
    {
    }

    public class TRX_WLT_FILTER_USER
    {
    }

    public class TRX_WLT_ITC
    {
    }

    public class TRX_ACCOUNT_PKG
    {
    }

    public class TRX_CRM_STAT
    {
    }

    public class TRX_DEPT_ADM_SOURCE_GET
    {
    }

    public class TRX_DEPT_SOURCE
    {
    }

    public class TRX_DEPT_SOURCE_GET
    {
    }

    public class TRX_IMPORT_INFO
    {
    }

    public class TRX_PARTNER_IN
    {
    }

    public class TRX_PARTNER_INFO
    {
    }

    public class TRX_RL_BONUS
    {
    }

    public class TRX_STAT_DEPT_SRC
    {
    }

    public enum TRX_STAT_PERFORM_TYPE
    {
    }

    public enum TRX_STAT_TYPE
    {
    }

    public class TRX_TRANS_RECEIPT
    {
    }

    public class TRX_TRANS_RECEIPT_ADM_GET
    {
    }

    public class TRX_USER_SNAP
    {
    }

}
