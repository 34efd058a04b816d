/*
 * Declares plain data carriers that hold only public fields and no behavior, plus a few enums and
 * empty static classes. The types nest: several *_ALL wrappers pair a list with a Count, and some
 * GET or INFO types add an id or a TIMESTAMP_INFO to an ADD or info payload. IB_REFERAL_CHART
 * nests itself to form a tree. SupportTicketNxLib fills and reads the TKTNx types: TKTNx_RAISE_TKT
 * for a ticket, TKTNx_MESSAGE for one message of its thread, and TKTNx_PARAM for arguments passed
 * as strings.
 */
using System;
using System.Collections.Generic;
using StructNxLib;

namespace StructCRMLib
{
    /// <summary>
    /// Every argument here is a string; SupportTicketNxLib reads only Reserve1 and Reserve2, trims
    /// them and parses them as integers, taking 0 for text that is not a whole number. GET_ADM_TKT
    /// reads them as profile and status filters, and UPDATE_SUPPORT_TICKET_READ_STATUS reads them
    /// as ticket id and reader.
    /// </summary>
    public class TKTNx_PARAM
    {
        public string Key;
        public string Reserve1;
        public string Reserve2;
        public string Reserve4;
    }

    public class PGX_SYMBOL_TICK_GET
    {
        public int Ct;
        public long St;
    }

    public class IBNx_COMISSION_ADD_GET
    {
        public int CreatedBy;
        public string Key;
        public int CommissionID;
        public string Name;
        public double Comm;
        public ENABLE_DISABLE oDefault;
        public TIMESTAMP_INFO oCreated;
    }

    /// <summary>
    /// The same type serves as input and output: MAKE_SUPPORT_TICKET reads only ProfileId, Subject
    /// and Message, while a ticket read fills TicketID, ProfileId, Subject, Status, Tm, Unread and
    /// Message, where Message is then the thread's first message.
    /// </summary>
    public class TKTNx_RAISE_TKT
    {
        public string Key;
        public int TicketID;
        public int ProfileId;
        public string Subject;
        public string Message;
        /// <summary>
        /// Stored as an int; a row with a NULL status reads back as OPEN, and any other stored int
        /// is cast through without a range check.
        /// </summary>
        public TKTNx_TICKET_STATUS Status;
        /// <summary>
        /// This count depends on who is looking: for a client listing it counts unread back-office
        /// messages, and for a back-office listing it counts unread client messages.
        /// </summary>
        public int Unread;
        /// <summary>
        /// Filled from the ticket's creation time, not its last activity; a NULL date becomes the
        /// Unix epoch, giving Tm_Secs 0.
        /// </summary>
        public TIMESTAMP_INFO Tm;
    }

    /// <summary>
    /// This is the back-office ticket listing; GET_ADM_TKT sets Count to lstTicket.Count and hands
    /// back an empty list rather than null on refusal or error.
    /// </summary>
    public class TKTNx_MESSAGE_ALL
    {
        public int Count;
        public List<TKTNx_RAISE_TKT> lstTicket;
    }

    /// <summary>
    /// SenderID must equal the ticket's profile for a client message; for a FromAdmin message no
    /// check is made on it, so it holds whatever the caller passed.
    /// </summary>
    public class TKTNx_MESSAGE
    {
        public string Key;
        public int MessageID;
        public int TicketID;
        public int SenderID;
        /// <summary>
        /// Stored as 1 or 0; it decides which side's read call can flip this message's Read flag.
        /// </summary>
        public bool FromAdmin;
        public string Message;
        /// <summary>
        /// Every new message starts unread; it becomes true only when the other side marks the
        /// whole ticket read, never one message at a time.
        /// </summary>
        public bool Read;
        public TIMESTAMP_INFO Tm;
    }

    /// <summary>
    /// GET_CLNT_TKT_MESSAGE fills lstMessage in ascending message id and keeps Count equal to its
    /// length; an unknown ticket gives an empty list with Count 0.
    /// </summary>
    public class TKTNx_CLNT_MESSAGE_ALL
    {
        public int Count;
        public List<TKTNx_MESSAGE> lstMessage;
    }

    /// <summary>
    /// This has the same shape as TKTNx_MESSAGE_ALL but is filled for one client profile, so its
    /// tickets' Unread counts back-office messages.
    /// </summary>
    public class TKTNx_CLNT_ALL
    {
        public int Count;
        public List<TKTNx_RAISE_TKT> lstTicket;
    }

    public class PGX_SYMBOL_TICK
    {
        public double Bid;
        public double Ask;
    }

    public class PGX_RTG_GET
    {
        public List<MQ_ROUTING_GET> lstRTG;
    }

    public class PGX_RTG_ADD
    {
        public int BrokerID;
        public PGX_RTG_INFO oInfo;
    }

    /// <summary>
    /// oAction and the condition fields of PGX_RTG_SUB_INFO are plain ints, not enums, so the type
    /// accepts any value for them.
    /// </summary>
    public class PGX_RTG_INFO
    {
        public string Name;
        public int oAction;
        public string Value;
        public List<PGX_RTG_SUB_INFO> lstSub;
    }

    /// <summary>
    /// The GET form pairs a spread with its DynamicID, while the ADD form carries the spread alone.
    /// </summary>
    public class PGX_DYNAMIC_SPREAD_GET
    {
        public int DynamicID;
        public PGX_DYNAMIC_SPREAD oSpread;
    }

    public class PGX_DYNAMIC_SPREAD_ADD
    {
        public PGX_DYNAMIC_SPREAD oInfo;
    }

    public class PGX_DYNAMIC_LEVERAGE_GET
    {
        public List<PGX_DYNAMIC_LEVERAGE_INFO> lstPGX;
    }

    public class PGX_DYNAMIC_LEVERAGE_ADD
    {
        public PGX_DYNAMIC_LEVERAGE oInfo;
    }

    /// <summary>
    /// dtFrom and dtTo are strings; this type fixes no date format for them.
    /// </summary>
    public class IBNx_SUBID_FILTER_INFO
    {
        public string Key;
        public int Profile;
        public string dtFrom;
        public string dtTo;
    }

    public class IBNx_SHARING_PLAN_ADD
    {
        public int CreatedBy;
        public string Key;
        public int SharingID;
        public int Level;
        public double Comm;
    }

    public class IBNx_SHARING_PLAN
    {
        public int ID;
        public int SharingID;
        public string Category;
        public int Level;
        public double Comm;
    }

    public class IBNx_REFERAL_GET
    {
        public int ReferalID;
        public long MasterID;
        public int ReferBy;
        public int CommissionID;
        public string Commission;
        public string First;
        public string Last;
        public string Email;
        public List<long> lstAccount;
        public double TtlComm;
        public TIMESTAMP_INFO oCreated;
    }

    /// <summary>
    /// Both this type and IBNx_SHARING_PLAN_GET hold the levels of one sharing plan as
    /// IBNx_SHARING_PLAN rows, which repeat SharingID and Category per level.
    /// </summary>
    public class IBNx_ADM_SHARING_PLAN_GET
    {
        public int SharingID;
        public string Name;
        public string Category;
        public List<IBNx_SHARING_PLAN> lstLevel;
        public TIMESTAMP_INFO oCreated;
    }

    public class IBNx_ADM_SHARING_PLAN_ADD
    {
        public int CreatedBy;
        public string Key;
        public string Name;
        public string Category;
    }

    /// <summary>
    /// The four ENABLE_DISABLE flags are independent fields; nothing in the type ties one to
    /// another.
    /// </summary>
    public class ACCOUNT_STATUS
    {
        public string Key;
        public int CreatedBy;
        public int ProfileID;
        public long Account;
        public ENABLE_DISABLE sTrade;
        public ENABLE_DISABLE sDept;
        public ENABLE_DISABLE sWDraw;
        public ENABLE_DISABLE sAccount;
    }

    public class ADM_STAT_DSH_v2
    {
        public double ttlWDraw_W;
        public double tdyWDraw_W;
        public double tdyDept_W;
        public double ttlDept_W;
        public int TtlIBs;
        public double TtlBusiness;
        public double TtlComm;
        public double TdyComm;
        public int TtlUsers;
        public int TdyUsr;
        public int PendingUsr;
        public int ActiveUsr;
        public int TdyClose;
        public int TdyOpen;
        public TIMESTAMP_INFO oLst;
        public List<ADM_STAT_DSH_D_W> lstDpt_WDraw;
        public List<ADM_STAT_DSH_Lot> lstLot;
    }

    public class ADM_USERID_FILTER
    {
        public int ExecID;
        public int Status;
        public string dtFrom;
        public string dtTo;
        public int Initial;
        public int Maxcount;
        public List<string> lstProfile;
    }

    public class AFL_FILTER_REWRDA_TRG
    {
        public string Key;
        public int RewardID;
        public string dtFrom;
        public string dtTo;
        public int Initial;
        public int MaxCount;
    }

    public class AFL_REWARD_CFG_ADD
    {
        public string Key;
        public int CreatedBy;
        public string Name;
        public int Referals;
        public double Lot;
        public double Reward;
    }

    public class AFL_REWARD_CFG_GET
    {
        public int RewardID;
        public string Name;
        public int Referals;
        public double Lot;
        public double Reward;
        public int Users;
        public TIMESTAMP_INFO oCreated;
    }

    public class AFL_REWARD_USER_ADD
    {
        public string Key;
        public int ProfileID;
        public int RewardID;
        public string Remarks;
    }

    public class AFL_REWARD_USER_GET_ALL
    {
        public int Count;
        public List<AFL_REWARD_USER_TRG> lstUser;
    }

    public class IBNx_REFERAL_ADM_GET_ALL
    {
        public int Count;
        public List<IBNx_REFERAL_GET> lstRef;
    }

    public class IBNx_SHARING_PLAN_GET
    {
        public int SharingID;
        public string Name;
        public string Category;
        public int Count;
        public List<IBNx_SHARING_PLAN> lstPlan;
    }

    public class IB_PKG_COMM_ADD
    {
        public int CreatedBy;
        public string Key;
        public int PkgID;
        public double Comm;
    }

    public class IB_PKG_COMM_GET
    {
        public int PkgID;
        public string Pkg;
        public double Comm;
        public TIMESTAMP_INFO oCreated;
    }

    /// <summary>
    /// lstChild holds nodes of this same type, so a chart is a tree of any depth; the type itself
    /// puts no bound on nesting.
    /// </summary>
    public class IB_REFERAL_CHART
    {
        public int ProfileID;
        public string First;
        public string Email;
        public int Level;
        public int Direct;
        public int Total;
        public int Levels;
        public double TtlComm;
        public List<IB_REFERAL_CHART> lstChild;
    }

    /// <summary>
    /// This wraps a WDRAW_REQ_INFO with a Key and an OTP string; WDRAW_REQ_GET wraps the same info
    /// with a request id, a status and a reference.
    /// </summary>
    public class WDRAW_REQ_ADD
    {
        public string Key;
        public string OTP;
        public WDRAW_REQ_INFO oReq;
    }

    public class WDRAW_REQ_ADM_GET_ALL
    {
        public int Count;
        public List<WDRAW_REQ_ADM_GET> lst_Wdraw;
    }

    public class WDRAW_REQ_GET
    {
        public int ReqID;
        public WDRAW_REQ_INFO oReq;
        public STATUS Status;
        public string CreatedOn;
        public string Reference;
    }

    public class WDRAW_REQ_TRANS
    {
        public int ReqID;
        public int LedgerID;
        public double Amount;
        public string Remarks;
        public string Trans_Ref;
        public string CreatedOn;
    }

    public class WDRAW_TRANS_REQ_PARAM
    {
        public int ID;
    }

    public class WDRAW_TRANS_STATUS
    {
        public long UserID;
        public int ReqID;
        public STATUS Status;
        public double Amount;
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
        public double Cm;
        public TIMESTAMP_INFO Tm;
    }

    public class ADM_STAT_DSH_D_W
    {
        public TIMESTAMP_INFO oTmL;
        public double WDraw;
        public double Dept;
    }

    public class ADM_STAT_DSH_Lot
    {
        public TIMESTAMP_INFO oTmL;
        public double Lt;
    }

    public class ADM_STAT_DW
    {
        public double DP;
        public double WD;
        public TIMESTAMP_INFO Tm;
    }

    public class ADM_STAT_IB
    {
        public double Cm;
        public double Lt;
    }

    public class ADM_STAT_PL
    {
        public double Lt;
        public double Pr;
        public double Ls;
        public double PL;
        public TIMESTAMP_INFO Tm;
    }

    public class ADM_STAT_TRADE
    {
        public double Lt;
        public double Pr;
        public double Ls;
        public double PL;
    }

    public enum ALERT_INFO : short
    {
    }

    public class CLNT_STAT_CHRT
    {
        public TIMESTAMP_INFO Tm;
        public double Pl;
        public double Bi;
        public double Eq;
        public double Dr;
        public double Pr;
        public double Ls;
        public double Lt;
    }

    /// <summary>
    /// This enum and DEPT_SOURCE_INDEX have the same member names with the same values 0 to 4, so
    /// an int cast from one to the other keeps the member; for example, CRYPTO stays CRYPTO.
    /// </summary>
    public enum CMT_DEPT_SOURCE
    {
        BANK = 0,
        CRYPTO = 1,
        CASH = 2,
        WALLET = 3,
        GATEWAY = 4
    }

    public enum DEPT_SOURCE_INDEX
    {
        BANK = 0,
        CRYPTO = 1,
        CASH = 2,
        WALLET = 3,
        GATEWAY = 4
    }

    public class IBNx_REFERAL_ADD
    {
        public long MasterID;
        public int ReferBy;
        public int CommissionID;
    }

    public enum IB_REFER_URL : short
    {
    }

    public enum KYC_REQUIRE_MODE : short
    {
    }

    /// <summary>
    /// dtFrom and dtTo are strings, not DateTime; Active is an ENABLE_DISABLE flag rather than a
    /// bool.
    /// </summary>
    public class PGX_DYNAMIC_LEVERAGE
    {
        public int CreatedBy;
        public string dtFrom;
        public string dtTo;
        public int Leverage;
        public int GRP_ACCOUNT;
        public List<string> lstStr;
        public ENABLE_DISABLE Active;
    }

    /// <summary>
    /// This wraps a PGX_DYNAMIC_LEVERAGE with its DynamicID and creation time;
    /// PGX_DYNAMIC_LEVERAGE_GET carries a list of these.
    /// </summary>
    public class PGX_DYNAMIC_LEVERAGE_INFO
    {
        public int DynamicID;
        public PGX_DYNAMIC_LEVERAGE oLev;
        public TIMESTAMP_INFO dtCreated;
    }

    public class PGX_DYNAMIC_SPREAD
    {
        public int CreatedBy;
        public string dtFrom;
        public string dtTo;
        public int Spread;
        public string Symbol;
        public string Group;
        public ENABLE_DISABLE oActive;
    }

    public class PGX_RTG_SUB_INFO
    {
        public string Value;
        public int oCondRule;
        public int oCond;
        public int oCondType;
    }

    /// <summary>
    /// The values start at 1, so a default SIGNUP_MODE, which is 0, is not a named member.
    /// </summary>
    public enum SIGNUP_MODE : short
    {
        EMAIL_SIGNUP = 1,
        NO_OTP_SIGNUP = 2
    }

    /// <summary>
    /// No member has value 0. SupportTicketNxLib uses 0 as "any status" in filters, and
    /// UPDATE_SUPPORT_TICKET refuses any value outside 1 to 3. An unset field of this type is 0.
    /// </summary>
    public enum TKTNx_TICKET_STATUS
    {
        OPEN = 1,
        IN_PROGRESS = 2,
        CLOSED = 3
    }

    /// <summary>
    /// This adds the requester's Name and Email to a WDRAW_REQ_GET for back-office listings;
    /// WDRAW_REQ_ADM_GET_ALL carries a list of these.
    /// </summary>
    public class WDRAW_REQ_ADM_GET
    {
        public WDRAW_REQ_GET oGet;
        public string Name;
        public string Email;
    }

    /// <summary>
    /// Source is typed as DEPT_SOURCE_INDEX, so the same 0 to 4 source values apply; the eight
    /// Reserve fields are free strings.
    /// </summary>
    public class WDRAW_REQ_INFO
    {
        public int UserID;
        public DEPT_SOURCE_INDEX Source;
        public double Amount;
        public int WLT_ACC;
        public long Account;
        public string Reserve1;
        public string Reserve2;
        public string Reserve3;
        public string Reserve4;
        public string Reserve5;
        public string Reserve6;
        public string Reserve7;
        public string Reserve8;
    }

}
