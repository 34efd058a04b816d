/*
 * Declares the plain data shapes of the CRM side. Request objects carry a string Key, often beside
 * a CreatedBy number, plus a payload; reply objects bundle a Count and totals with a List of rows.
 * The types nest rather than act: an add request wraps the same record that a get reply returns
 * under an ID, as TRX_ACCOUNT_PKG does in TRX_ACCOUNT_PKG_ADD and TRX_ACCOUNT_PKG_GET, and
 * TRX_RL_BONUS does in TRX_RL_BONUS_ADD and TRX_RL_BONUS_GET. Many fields borrow enums and records
 * from StructNxLib. No member has logic, so nothing is checked or derived here; list fields stay
 * null until assigned, and numeric and enum fields start at 0.
 */
using System;
using System.Collections.Generic;

namespace StructCRMLib
{
    /// <summary>
    /// A generic request: Key plus seven string slots, Reserve1 to Reserve7, that the type itself
    /// gives no meaning or format.
    /// </summary>
    public class TRX_IN_PARAM
    {
        public string Key;
        public string Reserve1;
        public string Reserve2;
        public string Reserve3;
        public string Reserve4;
        public string Reserve5;
        public string Reserve6;
        public string Reserve7;
    }

    /// <summary>
    /// Profile, Plan and Leverage are int here, while TRX_CFG_ACCOUNT holds Profile as long, so
    /// moving a value from that class to this one needs an explicit narrowing cast.
    /// </summary>
    public class TRX_OPEN_ACCOUNT
    {
        public string Key;
        public int CreatedBy;
        public int Profile;
        public int Plan;
        public int Leverage;
        public double Balance_DM;
    }

    /// <summary>
    /// Dept_Wdraw and Status are plain ints rather than enums, so the type does not limit them to
    /// known values; Attempt is a stored counter that nothing in this class advances.
    /// </summary>
    public class TRX_RESERVE_FINANCE
    {
        public long ReqID;
        public long Account;
        public double Amt;
        public int Dept_Wdraw;
        public string Comment;
        public int Attempt;
        public int Status;
    }

    /// <summary>
    /// Account is a long, as in TRX_RESERVE_FINANCE and TRX_ACCOUNT_DB, so account numbers beyond
    /// the int range fit; Bal is a double with no unit fixed by the type.
    /// </summary>
    public class TRX_RESERVE_ACCOUNT
    {
        public long Account;
        public string Pass;
        public string PassInv;
        public int PlanID;
        public int Leverage;
        public double Bal;
        public string First;
        public string Last;
        public string Email;
        public string Addr;
        public string City;
        public string State;
        public string Country;
        public string ZipCode;
        public string Phone;
    }

    /// <summary>
    /// TotalUsers, TotalApprove and TotalPending are stored apart from Count and from lstProfile,
    /// and nothing here keeps them in step. A reader should not assume Count equals
    /// lstProfile.Count; the same holds for every Count-plus-list reply in this file.
    /// </summary>
    public class TRX_PROFILE_ALL
    {
        public int Count;
        public int TotalUsers;
        public int TotalApprove;
        public int TotalPending;
        public List<TRX_PROFILE> lstProfile;
    }

    /// <summary>
    /// oType defaults to Deposit because Deposit is the enum's 0, so a request that never sets it
    /// asks for deposits; dtTm is a string whose format the type does not fix.
    /// </summary>
    public class TRX_PERFORMER_GET
    {
        public TRX_STAT_PERFORM_TYPE oType;
        public string dtTm;
        public int Cnt;
    }

    /// <summary>
    /// oDemo is a DEMO_LIVE, which names only DEMO = 1, so an unset field holds 0, a value with no
    /// name.
    /// </summary>
    public class TRX_MANAGER
    {
        public string Key;
        public int CreatedBy;
        public int ManagerIndex;
        public int ManagerID;
        public string Password;
        public string Server;
        public StructNxLib.DEMO_LIVE oDemo;
    }

    /// <summary>
    /// Rows are TRX_DEPT_SOURCE_GET, each a TRX_DEPT_SOURCE under its BankID with a TIMESTAMP_INFO.
    /// </summary>
    public class TRX_DEPT_SOURCE_GET_ALL
    {
        public int Count;
        public List<TRX_DEPT_SOURCE_GET> lstGet;
    }

    /// <summary>
    /// Wraps a TRX_DEPT_SOURCE, the same record that TRX_DEPT_SOURCE_GET and
    /// TRX_DEPT_ADM_SOURCE_GET return beside a BankID.
    /// </summary>
    public class TRX_DEPT_SOURCE_ADD
    {
        public string Key;
        public int CreatedBy;
        public string CODE;
        public string IPAddr;
        public TRX_DEPT_SOURCE oSource;
    }

    public class TRX_CFG_ACCOUNT
    {
        public string Key;
        public long Profile;
        public long Account;
        public string Password;
        public int PlanID;
    }

    public class TRX_API_SIGNUP
    {
        public string Name;
        public string First;
        public string Email;
        public string Phone;
        public string Country;
        public int Leverage;
    }

    public class TRX_API_DW_TRANS
    {
        public long Account;
        public double Amt;
        public string Comm;
    }

    /// <summary>
    /// oFlag is a SIGN_UP_FLAGS, whose named values start at 1, so a reply left at 0 carries no
    /// named flag.
    /// </summary>
    public class TRX_USER_SIGNUP_RET
    {
        public long Profile;
        public StructNxLib.SIGN_UP_FLAGS oFlag;
        public string Password;
        public string ADM_MSG;
    }

    public class TRX_USER_SIGNUP
    {
        public string First;
        public string Last;
        public string Email;
        public string Phone;
        public string Country;
        public string AgentCode;
        public string PartnerCode;
    }

    /// <summary>
    /// Login and KYC are STATUS values, where PENDING and ENABLED share 1, so a status of 1 reads
    /// as either name.
    /// </summary>
    public class TRX_USER_LOGIN_RESP
    {
        public int ProfileId;
        public string Name;
        public string Email;
        public StructNxLib.STATUS Login;
        public StructNxLib.STATUS KYC;
        public int Stage;
        public int AccessID;
        public string Key;
    }

    public class TRX_USER_LOGIN
    {
        public string Email;
        public string Password;
    }

    /// <summary>
    /// Holds every field of TRX_TRANS_RECEIPT_STATUS plus Key, CreatedBy, Wallet_Account, Account,
    /// Amount_Org and Remarks. The two are unrelated classes, so one cannot be passed where the
    /// other is expected. PayID is long here but int in TRX_TRANS_RECEIPT_GET and
    /// TRX_TRANS_RECEIPT_ADM_GET.
    /// </summary>
    public class TRX_TRANS_RECEIPT_STATUS_v2
    {
        public string Key;
        public int CreatedBy;
        public long PayID;
        public int UserID;
        public StructNxLib.STATUS Status;
        public int Wallet_Account;
        public long Account;
        public double Amount;
        public double Amount_Org;
        public string Remarks;
        public int Source;
    }

    public class TRX_TRANS_RECEIPT_STATUS
    {
        public long PayID;
        public int UserID;
        public StructNxLib.STATUS Status;
        public double Amount;
        public int Source;
    }

    /// <summary>
    /// Rows are TRX_TRANS_RECEIPT_ADM_GET, which add a TRX_USER_SNAP and DeptName to each receipt.
    /// </summary>
    public class TRX_TRANS_RECEIPT_GET_ALL
    {
        public int Count;
        public List<TRX_TRANS_RECEIPT_ADM_GET> lstTrans;
    }

    /// <summary>
    /// The receipt's own DeptSourceID and oSource both refer to its deposit source, and this class
    /// does not tie one to the other.
    /// </summary>
    public class TRX_TRANS_RECEIPT_GET
    {
        public int PayID;
        public TRX_TRANS_RECEIPT oReceipt;
        public CMT_DEPT_SOURCE oSource;
        public StructNxLib.TIMESTAMP_INFO Tm;
    }

    public class TRX_TRANS_RECEIPT_ADD
    {
        public string Key;
        public TRX_TRANS_RECEIPT oReceipt;
    }

    public class TRX_STAT_PERFORM_DAILY
    {
        public List<TRX_STAT_PERFORMER> lPerform;
    }

    public class TRX_STAT_PERFORMER
    {
        public TRX_USER_SNAP oUserSnap;
        public long Account;
        public double Value1;
    }

    /// <summary>
    /// Three amount totals and three counts sit beside lstReceipt as stored values; they are not
    /// summed from the list here.
    /// </summary>
    public class TRX_STAT_DEPT_SRC_GET
    {
        public int Count;
        public double SuccessAmt;
        public double PendingAmt;
        public double RejectAmt;
        public int SuccessCnt;
        public int PendingCnt;
        public int RejectCnt;
        public List<TRX_TRANS_RECEIPT_GET> lstReceipt;
    }

    public class TRX_RST_FRWD_REQ
    {
        public string Code;
        public string Pwd;
    }

    public class TRX_RST_FRWD
    {
        public string Email;
        public int Type;
    }

    public class TRX_RL_BONUS_GET
    {
        public int BonusID;
        public TRX_RL_BONUS Bonus;
        public string Timestamp;
    }

    /// <summary>
    /// Three KYC fields coexist: KYC_Stage as int, Status_KYC as STATUS and isKYC as
    /// ENABLE_DISABLE. Nothing here keeps them in agreement. Profile and ReferBy are int, not long.
    /// </summary>
    public class TRX_PROFILE
    {
        public int Profile;
        public string First;
        public string Last;
        public string Email;
        public string Passwerd;
        public string ProfilePic;
        public string Phone;
        public string Addr;
        public string City;
        public string Country;
        public string State;
        public string ZipCode;
        public StructNxLib.TIMESTAMP_INFO Tm_Created;
        public StructNxLib.TIMESTAMP_INFO Tm_Updated;
        public int ReferBy;
        public int KYC_Stage;
        public int PlanID;
        public StructNxLib.STATUS Status_Login;
        public StructNxLib.STATUS Status_KYC;
        public string ReferCode;
        public StructNxLib.ENABLE_DISABLE isKYC;
    }

    /// <summary>
    /// Unlike TRX_IN_PARAM, the first reserve slot here is an int, so it starts at 0 rather than
    /// null.
    /// </summary>
    public class TRX_PARAM
    {
        public string Key;
        public int Reserve1;
        public string Reserve2;
        public string Reserve3;
    }

    /// <summary>
    /// Switches, fee rates and wallet link settings sit in one record. Each *_Comm is a double with
    /// no unit fixed by the type. The AUTO_MANUAL and ENABLE_DISABLE fields hold 0 when unset,
    /// which is neither MANUAL = 1 nor ENABLE or DISABLE, and oAlerts stays null until assigned.
    /// </summary>
    public class TRX_MST_SETTINGS
    {
        public string Key;
        public int CreatedBy;
        public KYC_REQUIRE_MODE oKYCMode;
        public SIGNUP_MODE oSignupMode;
        public StructNxLib.ENABLE_DISABLE WTSConnect;
        public StructNxLib.ENABLE_DISABLE AgentCode;
        public long SeriesACC;
        public StructNxLib.ENABLE_DISABLE FT_W2W;
        public StructNxLib.ENABLE_DISABLE FT_A2A;
        public StructNxLib.AUTO_MANUAL oFT_Dept;
        public StructNxLib.AUTO_MANUAL oFT_WDRAW;
        public StructNxLib.ENABLE_DISABLE FT_A2A_Externl;
        public IB_REFER_URL oIB_URL;
        public string oWLT_URL;
        public string oWLT_KEY;
        public List<ALERT_INFO> oAlerts;
        public string dtTime;
        public double DEPO_Comm;
        public double WDRAW_Comm;
        public double W2W_Comm;
        public double A2A_Comm;
        public StructNxLib.AUTO_MANUAL oA2A_ExecType;
        public StructNxLib.AUTO_MANUAL oW2W_ExecType;
        public string oWLT_PWD;
        public string oWLT_ID;
        public int DefPlaNid;
    }

    /// <summary>
    /// TtlLot and TtlAmt are stored totals, not computed from lstEarn, which holds single
    /// TRX_IB_EARN_GET earnings.
    /// </summary>
    public class TRX_IB_SUBIB_EARN_ALL
    {
        public int Profile;
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_GET> lstEarn;
    }

    /// <summary>
    /// Same fields as TRX_IB_EARN_ADD plus a Category string; the two are separate types.
    /// </summary>
    public class TRX_IB_SUBIB_EARN_ADD
    {
        public string Key;
        public long Account;
        public long Ticket;
        public string Symbol;
        public string Category;
        public double Lot;
        public string dtTrade;
        public string Remarks;
    }

    public class TRX_IB_EARN_ADM_GET_ALL
    {
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_GET> lstEarn;
    }

    public class TRX_DEPT_ADM_SOURCE_GET_ALL
    {
        public int Count;
        public List<TRX_DEPT_ADM_SOURCE_GET> lstGet;
    }

    public class TRX_ACCOUNT_INFO
    {
        public long Account;
    }

    /// <summary>
    /// dtTm is a DateTime here, while most time fields in this namespace are strings or
    /// TIMESTAMP_INFO. Its four ENABLE_DISABLE flags read 0 when unset.
    /// </summary>
    public class TRX_ACCOUNT_DB
    {
        public long Profile;
        public long Account;
        public int Plan;
        public StructNxLib.ENABLE_DISABLE Trade;
        public string Permission;
        public DateTime dtTm;
        public StructNxLib.ENABLE_DISABLE Dept;
        public StructNxLib.ENABLE_DISABLE WDRaw;
        public StructNxLib.ENABLE_DISABLE sAccount;
    }

    public class TRX_ACCOUNT_PKG_ADD
    {
        public string Key;
        public int CreatedBy;
        public TRX_ACCOUNT_PKG oPkg;
    }

    public class TRX_ACCOUNT_PKG_GET
    {
        public int PkgID;
        public TRX_ACCOUNT_PKG oPkg;
    }

    /// <summary>
    /// ERR_MSG sits beside the success fields, so one type carries both outcomes and a reader must
    /// check it.
    /// </summary>
    public class TRX_ADM_LOGIN_RESP
    {
        public int ExecId;
        public int CreatedBy;
        public string Key;
        public string Name;
        public string Email;
        public int RoleType;
        public string Code;
        public string ERR_MSG;
    }

    /// <summary>
    /// SenderID is a string while Profile is a long, and Dept_Wdraw is a plain int with no enum
    /// behind it.
    /// </summary>
    public class TRX_ADM_TRANS
    {
        public string Key;
        public int CreatedBy;
        public string SenderID;
        public double Amt;
        public long Profile;
        public string Remarks;
        public int Dept_Wdraw;
    }

    /// <summary>
    /// Carries TRX_IB_EARN_SUM summaries, where TRX_IB_EARN_ALL and TRX_IB_SUBIB_EARN_ALL carry
    /// single TRX_IB_EARN_GET rows. The daily, refer-account and _v2 variants add the Profile they
    /// refer to.
    /// </summary>
    public class TRX_IB_ADM_EARN_ALL
    {
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_SUM> lstSum;
    }

    public class TRX_IB_ADM_PRO_EARN_DAILY_ALL
    {
        public int Profile;
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_SUM> lstSum;
    }

    public class TRX_IB_BY_REFER_ACCOUNT_v2
    {
        public int Profile;
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_SUM> lstSum;
    }

    public class TRX_IB_EARN_ADD
    {
        public string Key;
        public long Account;
        public long Ticket;
        public string Symbol;
        public double Lot;
        public string dtTrade;
        public string Remarks;
    }

    public class TRX_IB_EARN_ALL
    {
        public int Profile;
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_GET> lstEarn;
    }

    public class TRX_IB_EARN_ALL_v2
    {
        public int Profile;
        public int Count;
        public double TtlLot;
        public double TtlAmt;
        public List<TRX_IB_EARN_SUM> lstSum;
    }

    // One commission earning: IBID earned Amt on ClientID's trade (Ticket) on Account; Level 0 is the client's own IB, 1.. the IBs above it (SubIB is the client's own IB).
    public class TRX_IB_EARN_GET
    {
        public long EarnID;
        public int IBID;
        public int ClientID;
        public int SubIB;
        public int Level;
        public long Account;
        public long Ticket;
        public string Symbol;
        public double Lot;
        public double Amt;
        public string Remarks;
        public StructNxLib.TIMESTAMP_INFO oTrade;
    }

    // Earnings totalled over one group: an IB, a client, an account or a day (the fields that do not name the group are 0 or empty).
    public class TRX_IB_EARN_SUM
    {
        public int IBID;
        public int ClientID;
        public long Account;
        public string Day;
        public string First;
        public string Email;
        public int Count;
        public double Lot;
        public double Amt;
    }

    public class TRX_PARTNER_ADD
    {
        public string Key;
        public TRX_PARTNER_ADD_IN oPartner;
    }

    public class TRX_PARTNER_GET
    {
        public int PartnerId;
        public TRX_PARTNER_IN oPartner;
        public StructNxLib.TIMESTAMP_INFO oCreated;
    }

    /// <summary>
    /// Holds Account as a long and Account_Number as a string, and PlanID beside the Plan name.
    /// oAccount nests the MQ_ACCOUNT_INFO balance figures, and the four s* flags are ENABLE_DISABLE
    /// values that read 0 when unset.
    /// </summary>
    public class TRX_PROFILE_ACCOUNT
    {
        public long Account;
        public string Account_Number;
        public int PlanID;
        public string Plan;
        public int ManagerIndex;
        public int AccountType;
        public int Leverage;
        public StructNxLib.MQ_ACCOUNT_INFO oAccount;
        public StructNxLib.ENABLE_DISABLE sTrade;
        public StructNxLib.ENABLE_DISABLE sDept;
        public StructNxLib.ENABLE_DISABLE sWDraw;
        public StructNxLib.ENABLE_DISABLE sAccount;
        public StructNxLib.TIMESTAMP_INFO cTm;
        public int ProfileId;
    }

    public class TRX_RL_BONUS_ADD
    {
        public string Key;
        public int BonusID;
        public TRX_RL_BONUS Bonus;
    }

    public class TRX_USER_PWD
    {
        public string Key;
        public int CreatedBy;
        public int LoginID;
        public string OldPwd;
        public string NewPwd;
    }

    public class TRX_USER_STATUS
    {
        public string Key;
        public int CreatedBy;
        public int LoginID;
        public StructNxLib.STATUS Status_Login;
        public StructNxLib.STATUS Status_KYC;
    }

    public class TRX_WLT_FILTER_USER
    {
        public string Email;
        public string First;
        public long Profile;
        public string Account;
        public double Balance;
        public double Pending;
    }

    public class TRX_WLT_ITC
    {
        public string Key;
        public int Profile;
        public STRUCT_MASTER.CMT_TRANS_REQ oReq;
    }

    /// <summary>
    /// Min and Max are stored side by side; no check here keeps Min at or below Max. MaxAllow,
    /// Rule_Dept and Rule_WDraw are plain ints.
    /// </summary>
    public class TRX_ACCOUNT_PKG
    {
        public string Pkg;
        public int AccountType;
        public int BonusPlan;
        public double Min;
        public double Max;
        public int Manager;
        public string Group;
        public int Leverage;
        public string Timestamp;
        public int MaxAllow;
        public int Rule_Dept;
        public int Rule_WDraw;
    }

    /// <summary>
    /// objStat is typed object, so a reader must cast it to the concrete statistic. oStat is the
    /// only field here that tells which statistic it is.
    /// </summary>
    public class TRX_CRM_STAT
    {
        public TRX_STAT_TYPE oStat;
        public object objStat;
    }

    public class TRX_DEPT_ADM_SOURCE_GET
    {
        public int BankID;
        public TRX_DEPT_SOURCE oSource;
        public StructNxLib.TIMESTAMP_INFO Tm;
        public int ExexID;
        public string Name;
    }

    /// <summary>
    /// BaseCurr and ExchRate sit beside Currency and Fee; no code here converts between the
    /// currencies.
    /// </summary>
    public class TRX_DEPT_SOURCE
    {
        public CMT_DEPT_SOURCE Source;
        public string DeptName;
        public double Fee;
        public string Processing;
        public string Currency;
        public string Reserve1;
        public string Reserve2;
        public string Reserve3;
        public string Reserve4;
        public string Reserve5;
        public string Reserve6;
        public string Reserve7;
        public string BaseCurr;
        public double ExchRate;
    }

    public class TRX_DEPT_SOURCE_GET
    {
        public int BankID;
        public TRX_DEPT_SOURCE oSource;
        public StructNxLib.TIMESTAMP_INFO Tm;
    }

    public class TRX_IMPORT_INFO
    {
        public int PlanID;
        public StructNxLib.MT_USERS oUserInfo;
    }

    /// <summary>
    /// lstGrp holds TRX_PARTNER_INFO pairs (PkgID and Pkg) here but plain strings in
    /// TRX_PARTNER_ADD_IN, the shape TRX_PARTNER_ADD sends, so the add and get sides of a partner
    /// differ.
    /// </summary>
    public class TRX_PARTNER_IN
    {
        public string Name;
        public string Email;
        public string Phone;
        public List<TRX_PARTNER_INFO> lstGrp;
        public int CommType;
        public double CommVal;
        public int ExecID;
        public string Partner_Code;
    }

    public class TRX_PARTNER_INFO
    {
        public int PkgID;
        public string Pkg;
    }

    /// <summary>
    /// Type is a PERC_FIXED with PERCENT = 1 and FIXED = 2; an unset Type is 0 and names neither.
    /// </summary>
    public class TRX_RL_BONUS
    {
        public string Name;
        public double MIN;
        public double MAX;
        public StructNxLib.PERC_FIXED Type;
        public double Value;
    }

    /// <summary>
    /// Direct is an int, although StructNxLib has a DIRECT enum with ADD = 1.
    /// </summary>
    public class TRX_STAT_DEPT_SRC
    {
        public int DeptID;
        public int Type;
        public int Direct;
        public double Amt;
        public double Amt_Old;
    }

    /// <summary>
    /// Values run 0 to 3 with no gaps; an int outside that range can still be cast to this type and
    /// is kept as is.
    /// </summary>
    public enum TRX_STAT_PERFORM_TYPE
    {
        Deposit = 0,
        PL = 1,
        Withdraw = 2,
        Volume = 3
    }

    public enum TRX_STAT_TYPE
    {
        // the deposit source statistics: queued as DEPT, processed as DEPT_SOURCE
        DEPT_SOURCE = 0, DEPT = DEPT_SOURCE
    }

    /// <summary>
    /// Amount, ExchRate and AmountUSD are three stored numbers; nothing here derives AmountUSD from
    /// the other two.
    /// </summary>
    public class TRX_TRANS_RECEIPT
    {
        public int UserID;
        public int DeptSourceID;
        public int RemarkID;
        public StructNxLib.STATUS Status;
        public double Amount;
        public string Curr;
        public string Refer;
        public string UTR;
        public string Receipt;
        public int LedgerID;
        public double ExchRate;
        public double AmountUSD;
    }

    public class TRX_TRANS_RECEIPT_ADM_GET
    {
        public int PayID;
        public TRX_TRANS_RECEIPT oReceipt;
        public TRX_USER_SNAP oUser;
        public string DeptName;
        public CMT_DEPT_SOURCE oSource;
        public StructNxLib.TIMESTAMP_INFO Tm;
    }

    /// <summary>
    /// Same three fields as StructNxLib.DEPT_USER_SNAP but a separate type, so one cannot be
    /// assigned to the other.
    /// </summary>
    public class TRX_USER_SNAP
    {
        public int UserID;
        public string Name;
        public string Email;
    }

    public class TRX_PARTNER_ADD_IN
    {
        public string Name;
        public string Email;
        public string Phone;
        public List<string> lstGrp;
        public int CommType;
        public double CommVal;
    }
}
