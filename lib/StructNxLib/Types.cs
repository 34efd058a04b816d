/*
 * Declares the shared data shapes and enums of StructNxLib: Ret_* wrappers for a single result,
 * request objects keyed by Key and often CreatedBy, MetaTrader account, deal, position and bar
 * records, executive permission trees, and KYC, OTP, coupon and mail parameters. Several types
 * reach into StructCRMLib (DEPT_TRANS_RECEIPT_ADD, CLNT_STAT_CHRT_ALL, ADM_STAT_DSH), while
 * StructCRMLib uses STATUS, ENABLE_DISABLE and TIMESTAMP_INFO from here, so the two namespaces
 * depend on each other. None of the classes holds logic. Many enums give one number several names:
 * names sharing a number compare equal, and turning such a value into text may yield any of them,
 * so code that compares numbers is unaffected but code that matches name text is not.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace StructNxLib
{
    /// <summary>
    /// MSG_USER and ERR_DEV are null unless set, so a reader of a false Result may find either
    /// message empty.
    /// </summary>
    public class Ret_BOOL
    {
        public bool Result;
        public string MSG_USER;
        public string ERR_DEV;
    }

    /// <summary>
    /// oType defaults to NOTHING (0). Initial and MaxCount are ints with no bound set here, and
    /// dtFrom and dtTo are strings whose format the type does not fix.
    /// </summary>
    public class FILTER_INFO
    {
        public string Key;
        public int UserID;
        public int ExecID;
        public FILTER_TYPE oType;
        public string Value;
        public string Reserve1;
        public string dtFrom;
        public string dtTo;
        public int Initial;
        public int MaxCount;
    }

    public class Ret_INT
    {
        public int Result;
    }

    public class MXGNx_IN_PARAM
    {
        public string Key;
        public string Reserve1;
        public string Reserve2;
        public string Reserve4;
    }

    /// <summary>
    /// ERR_MSG travels with the credentials, so a failure comes back in the same object rather than
    /// in a separate wrapper.
    /// </summary>
    public class MT_USER_CREDENTIALS
    {
        public long MT4Account;
        public string Master_Pwd;
        public string Investor_Pwd;
        public string ERR_MSG;
    }

    public class TRANS_RECEIPT
    {
        public long Ticket;
        public long MT4Accont;
        public string ERR_MSG;
    }

    public class PG_MRCT_CONFIG
    {
        public string Key;
        public int UserID;
        public string Account;
        public string Reserve1;
        public string Reserve2;
        public string Reserve3;
        public string Reserve4;
        public string Reserve5;
    }

    /// <summary>
    /// No member is 0, so a field of this type left unset reads as 0, which is neither ENABLE nor
    /// DISABLE. A test such as value != ENABLE treats it as off, while value == DISABLE does not
    /// match it.
    /// </summary>
    public enum ENABLE_DISABLE
    {
        // 2: a new dynamic leverage row is inserted with Active = 2 and its worker starts the DISABLED ones
        ENABLE = 1, ENABLED = ENABLE, Enable = ENABLE, YES = ENABLE,
        DISABLE = 2, DISABLED = DISABLE
    }

    /// <summary>
    /// TDK_VALIDATE_OTP repeats ProfileId, Type and Source and adds Code; the generate request
    /// carries two reserve strings instead.
    /// </summary>
    public class TDK_GENERATE_OTP
    {
        public long ProfileId;
        public TDK_OTP_TYPE Type;
        public TDK_OTP_SOURCE Source;
        public string Reserve1;
        public string Reserve2;
    }

    public class MXGNx_INFO
    {
        public string Key;
        public int CreatedBy;
        public int MessageID;
        public int ProfileId;
        public string Title;
        public string Message;
        public bool Read;
        public TIMESTAMP_INFO Tm;
    }

    /// <summary>
    /// Balance, Credit, Equity and Margin are separate stored figures; no member here computes one
    /// from the others.
    /// </summary>
    public class MQ_ACCOUNT_INFO
    {
        public long MT4Accont;
        public double Balance;
        public double Credit;
        public double Equity;
        public double Margin;
        public string ERR_MSG;
    }

    public class LOGIN_INFO
    {
        public string Login;
        public string Password;
    }

    public class CPUx_PARAM
    {
        public int CoupanID;
        public string Coupan;
    }

    /// <summary>
    /// Result starts as an empty string rather than null, unlike MSG_USER and the string fields of
    /// the other Ret_* types.
    /// </summary>
    public class Ret_STRING
    {
        public string Result = "";
        public string MSG_USER;
    }

    public class MQ_MGR_DATA_REQ_BY_ID_MID
    {
        public string Key;
        public int CreatedBy;
        public long Account;
        public int ManagerIndex;
    }

    /// <summary>
    /// Holds one document in oKYC_DOC and a list in lstDoc; both start null, so a reader must check
    /// each.
    /// </summary>
    public class KYC_DOC
    {
        public string Key;
        public KYC_DOC_INFO oKYC_DOC;
        public List<KYC_DOC_INFO> lstDoc;
    }

    public class KYC_BANK_INFO
    {
        public string Key;
        public int ProfileId;
        public string Account;
        public string Account_Name;
        public string Bank_Name;
        public string BankAddr;
        public string IBAN_IFSC;
        public string SWIFT;
    }

    /// <summary>
    /// A sub-master is tied to its master only through MasterID; Permit reads 0 when unset.
    /// </summary>
    public class EXEC_DEPT_MASTER_SUB
    {
        public string Key;
        public int CreatedBy;
        public int MasterID;
        public int SubMasterID;
        public string Name;
        public ENABLE_DISABLE Permit;
    }

    public class EXEC_DEPT_MASTER
    {
        public string Key;
        public int CreatedBy;
        public int MasterID;
        public string Name;
        public ENABLE_DISABLE Status;
    }

    /// <summary>
    /// Shares EXECUTIVE_INFO's descriptive fields but has no Key or Password. It adds ExecID and
    /// oCreated and nests permissions as EXEC_PERMIT_RO objects rather than flat EXEC_PERMITs.
    /// </summary>
    public class EXECUTIVE_INFO_RO
    {
        public int ExecID;
        public int CreatedBy;
        public string Name;
        public string Email;
        public string Country;
        public string Phone;
        public EXEC_ROLE_TYPE oRole;
        public ENABLE_DISABLE Status;
        public string Reserve1;
        public string Reserve2;
        public string Reserve3;
        public TIMESTAMP_INFO oCreated;
        public List<EXEC_PERMIT_RO> lstPermit;
    }

    public class COUPANx_GET
    {
        public int CoupanID;
        public COUPANx_INFO Coupan;
        public string Timestamp;
    }

    /// <summary>
    /// Deposit and Withdraw are stored totals beside lstDeals, not computed from the list here.
    /// </summary>
    public class CLOSED_ALL
    {
        public long Login;
        public List<MQ_DEAL> lstDeals;
        public double Deposit;
        public double Withdraw;
        public string ERR_MSG;
    }

    // A deal on an MT5 account; Action 2 is a balance deal (Profit > 0 deposit, < 0 withdrawal), else a trade's closing deal of Volume lots.
    public class MQ_DEAL
    {
        public long Ticket;
        public long Login;
        public long Tm;
        public int Action;
        public double Profit;
        public string Comment;
        public string Symbol;
        public double Volume;
    }

    // An open position on an MT5 account.
    public class MQ_POSITION
    {
        public long Ticket;
        public long Login;
        public long Tm;
        public string Symbol;
        public int Action;
        public double Volume;
        public double PriceOpen;
        public double Profit;
        public double Margin;
    }

    /// <summary>
    /// Keeps one time twice, as text in Tm_Str and as a long in Tm_Secs; nothing here keeps the two
    /// in agreement.
    /// </summary>
    public class TIMESTAMP_INFO
    {
        public string Tm_Str;
        public long Tm_Secs;
    }

    public class TDK_VALIDATE_OTP
    {
        public long ProfileId;
        public TDK_OTP_TYPE Type;
        public TDK_OTP_SOURCE Source;
        public string Code;
    }

    public class TC_BROKER_INFO
    {
        public string Brokr;
        public string Sales_Email;
        public string Support_Email;
        public string Sales_Phone;
        public string Support_Phone;
    }

    /// <summary>
    /// An unset record holds Port 0 and SSL false, and its strings are null.
    /// </summary>
    public class SMTP_INFO_v2
    {
        public string Host;
        public int Port;
        public string Email;
        public string UserName;
        public string Password;
        public bool SSL;
    }

    /// <summary>
    /// Same long Result as Ret_BIGINT, but with a Timestamp string in place of MSG_USER.
    /// </summary>
    public class Ret_BIGINT_W
    {
        public long Result;
        public string Timestamp;
    }

    public class Ret_BIGINT
    {
        public long Result;
        public string MSG_USER;
    }

    /// <summary>
    /// Profit is a stored total beside lstPositions; it is not summed from MQ_POSITION.Profit here.
    /// </summary>
    public class OPENED_ALL
    {
        public long Login;
        public List<MQ_POSITION> lstPositions;
        public double Profit;
        public string ERR_MSG;
    }

    public class MXGNx_INFO_ALL
    {
        public int Count;
        public List<MXGNx_INFO> lstMessage;
    }

    /// <summary>
    /// Manager_Index here matches ManagerIndex in TRX_MANAGER and MQ_MGR_DATA_REQ_BY_ID_MID.
    /// Because the names differ, any name-based mapping between them must be written out.
    /// </summary>
    public class MT_MANAGER_INFO
    {
        public int ManagerID;
        public int Manager_Index;
        public string Password;
        public string ServerConfig;
        public string ServerCODE;
        public ENABLE_DISABLE oStatus;
        public DEMO_LIVE oDemo;
    }

    public class MQ_MGR_CLOSED_POS_BY_USERID
    {
        public long Login;
        public List<MQ_DEAL> lstDeals;
        public string ERR_MSG;
    }

    public class MQ_ADM_TICK
    {
        public long Tm;
        public double BID;
        public double ASK;
    }

    public class MQ_ADM_POD_PARAM
    {
        public long Login;
        public int ManagerIndex;
        public long From;
        public long To;
    }

    public class MQ_ADM_OHLC
    {
        public long Tm;
        public double O;
        public double H;
        public double L;
        public double C;
        public long V;
    }

    public class LOGIN_PERMIT_INFO
    {
        public string Key;
        public int CreatedBy;
        public int ExecID;
    }

    public class LOGIN_CHNG_PWD
    {
        public string Key;
        public int CreatedBy;
        public int ExecID;
        public string Old_Pwd;
        public string New_Pwd;
    }

    public class KYC_INFO
    {
        public string Key;
        public int CreatedBy;
        public int ProfileId;
    }

    /// <summary>
    /// oStatus is a KYC_STATUS that names 1 to 4; an unset value is 0 and names none. DocType is a
    /// plain int.
    /// </summary>
    public class KYC_DOC_INFO
    {
        public string Key;
        public long ProfileId;
        public KYC_STATUS oStatus;
        public string Remarks;
        public int DocID;
        public int DocType;
        public string Path;
        public TIMESTAMP_INFO Tm;
    }

    /// <summary>
    /// Permissions granted to one executive by ExecID, whereas EXEC_ROLE_PR grants them to a role.
    /// Both use EXEC_PERMITs lists, each a MasterID with the int ids of its sub-masters.
    /// </summary>
    public class EXEC_USER_PR
    {
        public string Key;
        public int CreatedBy;
        public int ExecID;
        public List<EXEC_PERMITs> lstPermit;
    }

    public class EXEC_SUB_PERMIT
    {
        public string Key;
        public int CreatedBy;
        public int MasterID;
        public int SubMasterID;
        public ENABLE_DISABLE Permit;
    }

    public class EXEC_ROLE_PR
    {
        public string Key;
        public int CreatedBy;
        public EXEC_ROLE_TYPE oRole;
        public List<EXEC_PERMITs> lstPermit;
    }

    public class EXEC_LOGIN_RESP
    {
        public int ExecID;
        public int CreatedBy;
        public EXEC_ROLE_TYPE oRole;
    }

    public class EXEC_DEPT_MASTER_STATUS
    {
        public string Key;
        public int CreatedBy;
        public int MasterID;
        public ENABLE_DISABLE Status;
    }

    public class EXECUTIVE_INFO
    {
        public string Key;
        public int CreatedBy;
        public string Name;
        public string Email;
        public string Country;
        public string Phone;
        public EXEC_ROLE_TYPE oRole;
        public ENABLE_DISABLE Status;
        public string Reserve1;
        public string Reserve2;
        public string Reserve3;
        public string Password;
        public List<EXEC_PERMITs> lstPermit;
    }

    public class EXECUTIVE_HIER_GET
    {
        public EXEC_ROLE_TYPE oRole;
        public List<EXEC_PERMIT_RO> lstPermit;
    }

    public class DIGI_USER_ADDR_IN
    {
        public string Key;
        public int ProfileId;
        public DIGI_USER_ADDR oUserAddr;
    }

    public class DEPT_TRANS_RECEIPT_ADD
    {
        public string Key;
        public StructCRMLib.TRX_TRANS_RECEIPT oReceipt;
    }

    public class DEL_MQ_ADM_OHLC
    {
        public List<long> lstDel;
    }

    /// <summary>
    /// Amount, Discount and AfterValue are stored side by side. Nothing here checks the arithmetic:
    /// a reply of 100, 10 and 95 is as valid a value as 100, 10 and 90.
    /// </summary>
    public class COUPANx_VALIDATE_GET
    {
        public bool Result;
        public double Amount;
        public double Discount;
        public double AfterValue;
        public string MSG_USER;
    }

    public class COUPANx_VALIDATE
    {
        public string Coupan;
        public double Amount;
    }

    public class COUPANx_ADD
    {
        public string Key;
        public COUPANx_INFO Coupan;
    }

    public class CLNT_STAT_FILTER
    {
        public string Key;
        public long Account;
    }

    /// <summary>
    /// lstChart holds StructCRMLib.CLNT_STAT_CHRT rows, one of the links from this namespace back
    /// into StructCRMLib.
    /// </summary>
    public class CLNT_STAT_CHRT_ALL
    {
        public double Bl;
        public double Eq;
        public double r_Pl;
        public double Le;
        public double Lt;
        public double Pr;
        public double Ls;
        public double Pl;
        public List<StructCRMLib.CLNT_STAT_CHRT> lstChart;
    }

    /// <summary>
    /// Referals and Lot sit beside CurReferals and CurLot as separate fields, and the type does not
    /// compare them.
    /// </summary>
    public class AFL_REWARD_USER_TRG
    {
        public int TriggerID;
        public int RewardID;
        public string Name;
        public int ProfileID;
        public string First;
        public string Email;
        public int Referals;
        public double Lot;
        public double Reward;
        public int CurReferals;
        public double CurLot;
        public ENABLE_DISABLE oStatus;
        public TIMESTAMP_INFO oTriggered;
    }

    /// <summary>
    /// Overall and daily figures reuse the same two StructCRMLib types in oOvl_* and oDaily_*. All
    /// seven object and list fields are null until assigned.
    /// </summary>
    public class ADM_STAT_DSH
    {
        public double w_Dept_All;
        public double w_WDraw_All;
        public double a_Dept_All;
        public double a_WDraw_All;
        public double a_Dept_Ty;
        public double a_WDraw_Ty;
        public int a_Act_All;
        public int a_INAct_All;
        public StructCRMLib.ADM_STAT_TRADE oOvl_Trade;
        public StructCRMLib.ADM_STAT_IB oOvl_IB;
        public StructCRMLib.ADM_STAT_TRADE oDaily_Trade;
        public StructCRMLib.ADM_STAT_IB oDaily_IB;
        public List<StructCRMLib.ADM_STAT_PL> lst_PL;
        public List<StructCRMLib.ADM_STAT_DW> lst_DW;
        public List<StructCRMLib.ADM_STAT_COMM> lst_Comm;
    }

    public class ADM_DSH_CONFIG
    {
        public string Key;
        public string dtFrom;
        public string dtTo;
    }

    public class ADD_MQ_ADM_OHLC
    {
        public List<MQ_ADM_OHLC> lst;
    }

    /// <summary>
    /// Only MANUAL = 1 is named, so any other value, 0 included, has no name and prints as its
    /// number.
    /// </summary>
    public enum AUTO_MANUAL
    {
        MANUAL = 1
    }

    /// <summary>
    /// Only DEMO = 1 is named; 0 and any other number have no name here.
    /// </summary>
    public enum DEMO_LIVE
    {
        DEMO = 1
    }

    public class DEPT_USER_SNAP
    {
        public int UserID;
        public string Name;
        public string Email;
    }

    /// <summary>
    /// Only ADD = 1 is named; other numbers have no name here.
    /// </summary>
    public enum DIRECT
    {
        ADD = 1
    }

    public class EXEC_INFO_SNAP
    {
        public EXEC_ROLE_TYPE oType;
        public string Name;
    }

    /// <summary>
    /// Same tree shape as EXEC_PERMITs, but sub-masters are EXEC_SUB_MASTER_RO objects rather than
    /// bare ints, so converting between the two means wrapping or unwrapping each id.
    /// </summary>
    public class EXEC_PERMIT_RO
    {
        public int MasterID;
        public List<EXEC_SUB_MASTER_RO> SubMasters;
    }

    public class EXEC_PERMITs
    {
        public int MasterID;
        public List<int> SubMasters;
    }

    /// <summary>
    /// Values 1 to 3 with no 0, so an unset role reads as 0 and matches none of them.
    /// </summary>
    public enum EXEC_ROLE_TYPE
    {
        PARTNER = 1,
        ADMIN = 2,
        EXECUTIVE = 3
    }

    /// <summary>
    /// NOTHING is 0, so a FILTER_INFO whose oType is never set reads as NOTHING. EMAIL and NAME
    /// compare equal to EMAIL_FILTER and NAME_FILTER.
    /// </summary>
    public enum FILTER_TYPE
    {
        NOTHING = 0,
        DATE_CREADTED = 1,
        FIRST_OR_EMAIL_FILTER = 2,
        EMAIL_FILTER = 3, EMAIL = EMAIL_FILTER,
        NAME_FILTER = 4, NAME = NAME_FILTER
    }

    public class GENERATE_REF_CFG
    {
        public REF_TYPE oType;
        public ENABLE_DISABLE oStatus;
        public int Len;
    }

    /// <summary>
    /// Numbers 1 to 3 carry the same names in STATUS (PENDING, APPROVED, REJECTED), so a cast
    /// between the two enums keeps them; 4 has no STATUS name.
    /// </summary>
    public enum KYC_STATUS
    {
        // the numbers of tbl_Users.Status_KYC (src/Bravifen.AccountOpening.cs counts 1 pending, 2 approved, 3 rejected, 4 resubmit)
        PENDING = 1,
        APPROVED = 2,
        REJECTED = 3,
        RE_KYC_SUBMIT = 4
    }

    /// <summary>
    /// htTemplate is a non-generic Hashtable, so its keys and values come out as object and need
    /// casts. The three address lists start null.
    /// </summary>
    public class MAILER_PARAM
    {
        public List<string> lstTo;
        public List<string> lstCc;
        public List<string> lstBcc;
        public Hashtable htTemplate;
        public string MailType;
        public int Dealer;
    }

    /// <summary>
    /// MQ_ADM_OHLC_ADD and MQ_ADM_OHLC_DEL carry a Sy string beside their rows, while
    /// ADD_MQ_ADM_OHLC and DEL_MQ_ADM_OHLC carry only the list.
    /// </summary>
    public class MQ_ADM_OHLC_ADD
    {
        public string Sy;
        public List<MQ_ADM_OHLC> lst;
    }

    public class MQ_ADM_OHLC_DEL
    {
        public string Sy;
        public List<long> lstDel;
    }

    public class MQ_ADM_ORD_PARAM
    {
        public string Sym;
        public int Ct;
        public long St;
    }

    public class MQ_GRP_SYMBOL_INFO
    {
        public int sSpread_Diff;
        public int sSpread_Balance;
    }

    public class MQ_MGR_DATA_REQ_BY_TAG
    {
        public int ManagerID;
        public string Tag;
    }

    public class MQ_ROUTING_ADD
    {
        public int ManagerID;
        public MQ_ROUTING_GET oRouting;
    }

    /// <summary>
    /// oCondRule, oCond and oCondType are ints rather than enums, so this type lists none of their
    /// allowed values.
    /// </summary>
    public class MQ_ROUTING_CONDITION_IN
    {
        public string Value;
        public int oCondRule;
        public int oCond;
        public int oCondType;
    }

    /// <summary>
    /// Lists of logins, conditions, requests and flags all start null; oStatus reads 0 when unset.
    /// </summary>
    public class MQ_ROUTING_GET
    {
        public string Name;
        public ENABLE_DISABLE oStatus;
        public int oAction;
        public string Value;
        public List<long> lstLogin;
        public List<MQ_ROUTING_CONDITION_IN> lstCondition;
        public List<int> lstReq;
        public List<int> lstFlag;
    }

    public class MQ_SYMBOL_TICK
    {
        public int ManagerIndex;
        public string Symbol;
        public double BID;
        public double ASK;
    }

    public class MTM_GRP_SYMBOL_SPREAD
    {
        public string Group;
        public string Symbol;
        public int SpreadDiff;
        public int BalanceDiff;
    }

    public class MT_PARAM
    {
        public string Reserve1;
        public string Reserve2;
    }

    public class MT_USERS
    {
        public long AC;
        public int LV;
        public string E;
        public string NF;
        public string LA;
        public string P;
        public string CY;
    }

    public class MT_USER_EDIT
    {
        public long AC;
        public int MI;
        public string NF;
        public string NL;
        public int LV;
        public string P;
        public string Z;
        public string C;
        public string S;
        public string A;
        public string CY;
        public string E;
    }

    public class MT_USER_INFO
    {
        public int ManagerIndex;
        public int Leverage;
        public string GroupName;
        public string First;
        public string Last;
        public string EmailID;
        public string Phone;
        public string Country;
        public string State;
        public string Address;
        public string City;
        public string ZipCode;
        public string Comment;
        public double Balance;
        public ENABLE_DISABLE oEnable;
        public ENABLE_DISABLE oEnableTrade;
    }

    public class MT_USER_INFO_BASIC
    {
        public long MTAccount;
        public int ManagerIndex;
        public string GroupName;
        public string First;
        public string Last;
        public string Phone;
        public string EmailID;
    }

    /// <summary>
    /// No 0 member, so an unset PERCENT or FIXED field reads as 0 and matches neither.
    /// </summary>
    public enum PERC_FIXED
    {
        PERCENT = 1,
        FIXED = 2
    }

    public enum REF_TYPE
    {
        USER = 1,
        APPROVAL = 2,
        BANK = 3,
        COUPAN_CODE = 4
    }

    public enum SIGN_UP_FLAGS
    {
        REQUEST_EMAIL_OTP = 1,
        EMAIL_OTP_DISABLED = 2,
        IN_ACTIVE = 3
    }

    /// <summary>
    /// Because names share numbers, ACCEPTED, ACTIVE and EXPIRED are all 5, and PENDING, ENABLED
    /// and CANCELED are all 1. A test for == STATUS.EXPIRED is therefore true for an accepted
    /// receipt, and converting 5 to text may print any of its three names.
    /// </summary>
    public enum STATUS
    {
        // 1: tbl_Users Status_Login/Status_KYC at signup, new receipts and withdraw requests, a live quick code
        PENDING = 1, ENABLED = 1,
        // 2: Status_Login/Status_KYC approved (Update ... = 2)
        APPROVED = 2,
        // 3: KYC rejected; the receipt statistics count 3 as rejected
        REJECTED = 3, REJECT = REJECTED,
        // 5: the receipt statistics count 5 as success
        ACCEPTED = 5, ACCEPT = ACCEPTED,
        // the receipt mail maps ACTIVE/CANCELED/REJECTED to SUCCESS/PENDING/REJECTED as the withdraw mail maps ACCEPT/PENDING/REJECT
        ACTIVE = ACCEPTED, CANCELED = PENDING,
        // 5: a quick code once used (Update tbl_Quick_Code set [Status] = 5)
        EXPIRED = 5
    }

    /// <summary>
    /// Four numbers, each with a long and a short name that compare equal; for example, MT5_WITH
    /// and Email_Trading_Acc_Withdraw_Template are both 3.
    /// </summary>
    public enum TDK_OTP_SOURCE
    {
        Email = 1, SIGNUP = Email,
        Email_Withdraw_Template = 2, WLT_WITH = Email_Withdraw_Template,
        Email_Trading_Acc_Withdraw_Template = 3, MT5_WITH = Email_Trading_Acc_Withdraw_Template,
        Gateway_Activation_Email = 4, PAYMENT = Gateway_Activation_Email
    }

    /// <summary>
    /// OTP and EMAIL both equal Normal, 1; NON_CRITICAL is 2, and an unset value is 0.
    /// </summary>
    public enum TDK_OTP_TYPE
    {
        Normal = 1, OTP = Normal, EMAIL = Normal,
        NON_CRITICAL = 2
    }

    /// <summary>
    /// MinAmount, dtFrom and dtTo are stored values that nothing here checks; Type reads 0 when
    /// unset, matching neither PERCENT nor FIXED.
    /// </summary>
    public class COUPANx_INFO
    {
        public string Coupan;
        public string Name;
        public PERC_FIXED Type;
        public double Value;
        public double MinAmount;
        public string dtFrom;
        public string dtTo;
        public int CreatedBy;
    }

    public class DIGI_USER_ADDR
    {
        public string Address;
        public string City;
        public string State;
        public string Country;
        public string Zipcode;
    }

    public class EXEC_SUB_MASTER_RO
    {
        public int SubMasterID;
    }
}
