using System;
using System.Collections.Generic;

namespace StructNxLib
{
    public class Ret_BOOL
    {
    }

    public class FILTER_INFO
    {
    }

    public class Ret_INT
    {
    }

    public class MXGNx_IN_PARAM
    {
    }

    public class MT_USER_CREDENTIALS
    {
    }

    public class TRANS_RECEIPT
    {
    }

    public class PG_MRCT_CONFIG
    {
    }

    public enum ENABLE_DISABLE
    {
    }

    public class TDK_GENERATE_OTP
    {
    }

    public class MXGNx_INFO
    {
    }

    public class MQ_ACCOUNT_INFO
    {
    }

    public class LOGIN_INFO
    {
    }

    public class CPUx_PARAM
    {
    }

    public class Ret_STRING
    {
    }

    public class MQ_MGR_DATA_REQ_BY_ID_MID
    {
    }

    public class KYC_DOC
    {
    }

    public class KYC_BANK_INFO
    {
    }

    public class EXEC_DEPT_MASTER_SUB
    {
    }

    public class EXEC_DEPT_MASTER
    {
    }

    public class EXECUTIVE_INFO_RO
    {
    }

    public class COUPANx_GET
    {
    }

    public class CLOSED_ALL
    {
    }

    public class TIMESTAMP_INFO
    {
    }

    public class TDK_VALIDATE_OTP
    {
    }

    public class TC_BROKER_INFO
    {
    }

    public class SMTP_INFO_v2
    {
    }

    public class Ret_BIGINT_W
    {
    }

    public class Ret_BIGINT
    {
    }

    public class OPENED_ALL
    {
    }

    public class MXGNx_INFO_ALL
    {
    }

    public class MT_MANAGER_INFO
    {
    }

    public class MQ_MGR_CLOSED_POS_BY_USERID
    {
    }

    public class MQ_ADM_TICK
    {
    }

    public class MQ_ADM_POD_PARAM
    {
    }

    public class MQ_ADM_OHLC
    {
    }

    public class LOGIN_PERMIT_INFO
    {
    }

    public class LOGIN_CHNG_PWD
    {
    }

    public class KYC_INFO
    {
    }

    public class KYC_DOC_INFO
    {
    }

    public class EXEC_USER_PR
    {
    }

    public class EXEC_SUB_PERMIT
    {
    }

    public class EXEC_ROLE_PR
    {
    }

    public class EXEC_LOGIN_RESP
    {
    }

    public class EXEC_DEPT_MASTER_STATUS
    {
    }

    public class EXECUTIVE_INFO
    {
    }

    public class EXECUTIVE_HIER_GET
    {
    }

    public class DIGI_USER_ADDR_IN
    {
    }

    public class DEPT_TRANS_RECEIPT_ADD
    {
    }

    public class DEL_MQ_ADM_OHLC
    {
    }

    public class COUPANx_VALIDATE_GET
    {
    }

    public class COUPANx_VALIDATE
    {
    }

    public class COUPANx_ADD
    {
    }

    public class CLNT_STAT_FILTER
    {
    }

    public class CLNT_STAT_CHRT_ALL
    {
    }

    public class AFL_REWARD_USER_TRG
    {
    }

    public class ADM_STAT_DSH
    {
    }

    public class ADM_DSH_CONFIG
    {
    }

    public class ADD_MQ_ADM_OHLC
    {
    }

    public enum AUTO_MANUAL
    {
    }

    public enum DEMO_LIVE
    {
    }

    public class DEPT_USER_SNAP
    {
    }

    public enum DIRECT
    {
    }

    public class EXEC_INFO_SNAP
    {
    }

    public class EXEC_PERMIT_RO
    {
    }

    public class EXEC_PERMITs
    {
    }

    public enum EXEC_ROLE_TYPE
    {
    }

    public enum FILTER_TYPE
    {
    }

    public class GENERATE_REF_CFG
    {
    }

    public class KYC_STATUS
    {
    }

    public class MAILER_PARAM
    {
    }

    public class MQ_ADM_OHLC_ADD
    {
    }

    public class MQ_ADM_OHLC_DEL
    {
    }

    public class MQ_ADM_ORD_PARAM
    {
    }

    public class MQ_GRP_SYMBOL_INFO
    {
    }

    public class MQ_MGR_DATA_REQ_BY_TAG
    {
    }

    public class MQ_ROUTING_ADD
    {
    }

    public class MQ_ROUTING_CONDITION_IN
    {
    }

    public class MQ_ROUTING_GET
    {
    }

    public class MQ_SYMBOL_TICK
    {
    }

    public class MTM_GRP_SYMBOL_SPREAD
    {
    }

    public class MT_PARAM
    {
    }

    public class MT_USERS
    {
    }

    public class MT_USER_EDIT
    {
    }

    public class MT_USER_INFO
    {
    }

    public class MT_USER_INFO_BASIC
    {
    }

    public class PERC_FIXED
    {
    }

    public enum REF_TYPE
    {
    }

    public enum SIGN_UP_FLAGS
    {
    }

    public enum STATUS
    {
    }

    public enum TDK_OTP_SOURCE
    {
    }

    public enum TDK_OTP_TYPE
    {
    }

}
