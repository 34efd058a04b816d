using System;
using System.Collections.Generic;

namespace StructCRMLib
{
    public class TKTNx_PARAM
    {
    }

    public class PGX_SYMBOL_TICK_GET
    {
    }

    public class IBNx_COMISSION_ADD_GET
    {
    }

    public class TKTNx_RAISE_TKT
    {
    }

    public class TKTNx_MESSAGE_ALL
    {
    }

    public class TKTNx_MESSAGE
    {
    }

    public class TKTNx_CLNT_MESSAGE_ALL
    {
    }

    public class TKTNx_CLNT_ALL
    {
    }

    public class PGX_SYMBOL_TICK
    {
    }

    public class PGX_RTG_GET
    {
    }

    public class PGX_RTG_ADD
    {
    }

    public class PGX_DYNAMIC_SPREAD_GET
    {
    }

    public class PGX_DYNAMIC_SPREAD_ADD
    {
    }

    public class PGX_DYNAMIC_LEVERAGE_GET
    {
    }

    public class PGX_DYNAMIC_LEVERAGE_ADD
    {
    }

    public class IBNx_SUBID_FILTER_INFO
    {
    }

    public class IBNx_SHARING_PLAN_ADD
    {
    }

    public class IBNx_SHARING_PLAN
    {
    }

    public class IBNx_REFERAL_GET
    {
    }

    public class IBNx_ADM_SHARING_PLAN_GET
    {
    }

    public class IBNx_ADM_SHARING_PLAN_ADD
    {
    }

    public class ACCOUNT_STATUS
    {
    }

    public class ADM_STAT_DSH_v2
    {
    }

    public class ADM_USERID_FILTER
    {
    }

    public class AFL_FILTER_REWRDA_TRG
    {
    }

    public class AFL_REWARD_CFG_ADD
    {
    }

    public class AFL_REWARD_CFG_GET
    {
    }

    public class AFL_REWARD_USER_ADD
    {
    }

    public class AFL_REWARD_USER_GET_ALL
    {
    }

    public class IBNx_REFERAL_ADM_GET_ALL
    {
    }

    public class IBNx_SHARING_PLAN_GET
    {
    }

    public class IB_PKG_COMM_ADD
    {
    }

    public class IB_PKG_COMM_GET
    {
    }

    public class IB_REFERAL_CHART
    {
    }

    public class WDRAW_REQ_ADD
    {
    }

    public class WDRAW_REQ_ADM_GET_ALL
    {
    }

    public class WDRAW_REQ_GET
    {
    }

    public class WDRAW_REQ_TRANS
    {
    }

    public class WDRAW_TRANS_REQ_PARAM
    {
    }

    public class WDRAW_TRANS_STATUS
    {
    }

    public static class CRMAPI_STRUCT
    {
    }

    public static class CRMAPI_STRUCT_MAILER
    {
    }

    public static class CRMAPI_USER_STRUCT
    {
    }

    public class ADM_STAT_COMM
    {
    }

    public class ADM_STAT_DSH_D_W
    {
    }

    public class ADM_STAT_DSH_Lot
    {
    }

    public class ADM_STAT_DW
    {
    }

    public class ADM_STAT_IB
    {
    }

    public class ADM_STAT_PL
    {
    }

    public class ADM_STAT_TRADE
    {
    }

    public class ALERT_INFO
    {
    }

    public class CLNT_STAT_CHRT
    {
    }

    public enum CMT_DEPT_SOURCE
    {
    }

    public enum DEPT_SOURCE_INDEX
    {
    }

    public class IBNx_REFERAL_ADD
    {
    }

    public class IB_REFER_URL
    {
    }

    public class KYC_REQUIRE_MODE
    {
    }

    public class PGX_DYNAMIC_LEVERAGE
    {
    }

    public class PGX_DYNAMIC_LEVERAGE_INFO
    {
    }

    public class PGX_DYNAMIC_SPREAD
    {
    }

    public class PGX_RTG_SUB_INFO
    {
    }

    public enum SIGNUP_MODE
    {
    }

    public enum TKTNx_TICKET_STATUS
    {
    }

    public class WDRAW_REQ_ADM_GET
    {
    }

    public class WDRAW_REQ_INFO
    {
    }

}
