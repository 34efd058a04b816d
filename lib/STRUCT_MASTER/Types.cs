/*
 * Declares data-only types for wallet accounts: requests, responses, ledger entries, limit
 * settings, filters and user details, plus the enums they use for status, transaction kind, debit
 * or credit direction and processing type. Every class holds only public fields, with no methods
 * or constructors, so callers fill and read them directly and nothing here checks a value. Nested
 * objects and lists start as null until a caller assigns them. Enum fields of the types declared
 * here start at 0, a value none of those enums names because their members begin at 1.
 */
using System;
using System.Collections.Generic;
using StructNxLib;

namespace STRUCT_MASTER
{
    public class CMT_PARAM_USER_TRANS
    {
        public string Accouunt;
        public int Profile;
        public double Amount;
        public double Fee;
        public CMT_STATUS Status;
        public CMT_DEBIT_CREDIT Trans_Type;
    }

    public class CMT_MERCHANT_INFO_REQ
    {
        public string Key;
        public int CreatedBy;
        public int UserID;
    }

    public class CMT_TRANS_RESP
    {
        /// <summary>
        /// TransRef alone starts as an empty string; every other string field in this file starts
        /// null, so code reading those fields needs a null check.
        /// </summary>
        public string TransRef = "";
        /// <summary>
        /// Amount and Fee are binary doubles, as are all money and limit fields here, so a value
        /// like 0.1 is stored inexactly and a sum such as 0.1 + 0.2 does not compare equal to 0.3.
        /// </summary>
        public double Amount;
        public double Fee;
        public long LedgerID;
        public TIMESTAMP_INFO oTransTime;
        public string MSG;
    }

    public class CMT_TRANS_REQ
    {
        public string Key;
        public CMT_TRANS_TYPE Type;
        public string SenderID;
        public string ReceiptID;
        public double Amount;
        public string Remarks;
        public int Fee_Source_Dest;
        public string CallBack;
    }

    public class CMT_ACCOUNT_INFO
    {
        public long AccountNo;
    }

    public class CMT_ADM_ACT_TYPE
    {
        public int TypeID;
        public string Name;
        public string Currency;
        public CMT_ADM_LMT oSend;
        public CMT_ADM_LMT oRecv;
        public CMT_ADM_LMT oDeposit;
        public CMT_ADM_LMT oWithdraw;
        public CMT_ADM_ACT_TRANS Info_Send;
        public CMT_ADM_ACT_TRANS Info_Recv;
        public CMT_ADM_ACT_TRANS Info_Dept;
        public CMT_ADM_ACT_TRANS Info_WDraw;
        public ENABLE_DISABLE Debit;
        public ENABLE_DISABLE Credit;
    }

    public class CMT_ADM_ACT_TYPE_INFO
    {
        public string Currency;
    }

    /// <summary>
    /// Holds ceilings per transaction, per day and overall. CMT_ADM_ACT_TYPE keeps one for each of
    /// send, receive, deposit and withdraw, and CMT_LMT_CURR wraps one beside its current daily and
    /// overall figures.
    /// </summary>
    public class CMT_ADM_LMT
    {
        public ENABLE_DISABLE Status;
        public double Lmt_PerTrans;
        public double Lmt_Daily;
        public double Lmt_Overall;
        public string AccountID;
        public int Send_Recv;
    }

    public class CMT_ADM_PARAM_FILTER
    {
        public string Key;
        public int CreatedBy;
        public int Profile;
        public string Currency;
    }

    public class CMT_ADM_USER_TRANS_ALL
    {
        /// <summary>
        /// Count is its own field, not computed from lstTrans, so nothing here keeps it equal to
        /// the list length; the same holds for Count in the two ledger list types below.
        /// </summary>
        public int Count;
        public double Total_Credit;
        public double Total_Debit;
        public double Total_Fee;
        public List<CMT_USER_LEDGER> lstTrans;
    }

    public class CMT_FILTER_LEDGER
    {
        public int Profile;
        public string Account;
        public string dtFrom;
        public string dtTo;
        public int Initial;
        public int MaxCount;
    }

    public class CMT_OPEN_ACCOUNT
    {
        public int Profile;
        public int PkgID;
        public string Currency;
        public string Tag;
    }

    public class CMT_PARAM_INFO
    {
        public int ID;
    }

    public class CMT_PARAM_USER_STATUS
    {
        public string AccountID;
        public ENABLE_DISABLE Status;
    }

    /// <summary>
    /// No member is 0, so a CMT_STATUS field never assigned reads as 0, which matches none of these
    /// names and fails an Enum.IsDefined check.
    /// </summary>
    public enum CMT_STATUS
    {
        PENDING = 1,
        APPROVED = 2,
        APPROVED_PAY = 3,
        APPROVED_PAY_CREDIT = 4,
        // MAKE_WALLET_ADMIN_TRANS hands MAKE_TRANS_ENTRY an admin debit as MONEY_IN_TRANSIT, taken from the balance as an APPROVED one
        MONEY_IN_TRANSIT = 5,
        REVERSAL_CREDIT = 6
    }

    public class CMT_TRANS_LIMIT_VALIDATE
    {
        public bool Valid;
        public double Daily;
        public double Overall;
        public string ERR_MSG;
    }

    public enum CMT_TRANS_TYPE
    {
        DEPOSIT = 1,
        WITHDRAW = 2,
        DEPOSIT_INT = 3,
        MOVE_INTERNAL_BALANCE = 4,
        CREDIT_MT5 = 5,
        DEBIT_MT5 = 6,
        // MAKE_WALLET_TRANS_IT moves these as the operation they name: an IB commission, an accepted
        // receipt and a refused withdrawal's refund credit the wallet as a DEPOSIT; an accepted withdrawal debits it.
        IB_COMM = 7,
        WALLET = 8,
        RECEIPT = 9,
        TRANSFER_ACTIVE = 10,
        WITHDRAW_ACTIVE = 11,
        /// <summary>
        /// CMT_TRANS_DEPOSIT takes WITHDRAW's value 2 and CMT_TRANS_MULTI takes DEPOSIT's value 1,
        /// so each is the same value as its partner at run time: equality tests cannot tell them
        /// apart, and a switch cannot list both names of one value as separate cases.
        /// </summary>
        CMT_TRANS_DEPOSIT = WITHDRAW,
        CMT_TRANS_MULTI = DEPOSIT,
        /// <summary>
        /// Values 12 and 13 have no member, so this one is set explicitly to 14.
        /// </summary>
        CMT_TRANS_WITHDRAW_MANUAL = 14
    }

    public class CMT_USER_ACCOUNT_INFO
    {
        public int Login;
        public int Profile;
        public string Account;
        public string Tag;
        public string Currency;
        public double Balance;
        public double Pending;
        public string Email;
    }

    public class CMT_USER_LEDGER_ADM_ALL
    {
        public int Count;
        public List<CMT_USER_LEDGER> lstLedger;
    }

    public class CMT_USER_LEDGER_ALL
    {
        public int Count;
        public List<CMT_USER_LEDGER> lstLedger;
    }

    public class CMT_USER_LEDGER
    {
        public long LedgerID;
        public string Name;
        public string Email;
        public string Currency;
        public string Tag;
        public CMT_USER_TRANS oTrans;
        public TIMESTAMP_INFO oTimestamp;
    }

    public class CMT_USER_RISK_LMT
    {
        public int Profile;
        public string AccountID;
        public string Curr;
        public string Tag;
        public ENABLE_DISABLE Risk_Status;
        public double Balance;
        public double Pending;
        public CMT_LMT_CURR oRecv;
        public CMT_LMT_CURR oSend;
        public CMT_LMT_CURR oDeposit;
        public CMT_LMT_CURR oWithdraw;
        public CMT_ADM_ACT_TRANS Info_Dept;
        public CMT_ADM_ACT_TRANS Info_WDraw;
        public CMT_ADM_ACT_TRANS Info_Send;
        public CMT_ADM_ACT_TRANS Info_Recv;
        public ENABLE_DISABLE Debit;
        public ENABLE_DISABLE Credit;
        public TIMESTAMP_INFO oTimestamp;
    }

    public class CMT_USER_TRANS
    {
        public string Account;
        public int LoginId;
        public double Amount;
        public double Fee;
        public CMT_STATUS Status;
        public string Reference;
        public string Remarks_Admin;
        public string Remarks_Trans;
        public string Remarks_Client;
        public CMT_SOURCE Source;
        public CMT_DEBIT_CREDIT Trans_Source;
        public CMT_TRANS_TYPE Trans_type;
    }

    public class CMT_USER_VALIDATE_FEE_PROCESS
    {
        public double Fee_Recv;
        public double Fee_Send;
        public CMT_TRANS_PROCESS_TYPE Type;
    }

    public class WLT_FILTER_INFO
    {
        public string Key;
        public int CreatedBy;
        public int Profile;
        public string Account;
        public string Tag;
        public int Status;
        public string dtFrom;
        public string dtTo;
        public int Initial;
        public int MaxCount;
    }

    /// <summary>
    /// CMT_ADM_ACT_TYPE and CMT_USER_RISK_LMT each hold four of these, one per operation, pairing a
    /// fee with whether that operation is processed internally or externally.
    /// </summary>
    public class CMT_ADM_ACT_TRANS
    {
        public double Fee;
        public CMT_TRANS_PROCESS_TYPE Type;
    }

    /// <summary>
    /// Like CMT_STATUS this starts at 1, so an unset CMT_DEBIT_CREDIT field is 0 and is neither
    /// CREDIT nor DEBIT.
    /// </summary>
    public enum CMT_DEBIT_CREDIT
    {
        CREDIT = 1,
        DEBIT = 2
    }

    public class CMT_LMT_CURR
    {
        /// <summary>
        /// Lmt_Stat is a reference and starts null, so Curr_Daily and Curr_Overall can be set while
        /// no limit object is attached.
        /// </summary>
        public CMT_ADM_LMT Lmt_Stat;
        public double Curr_Daily;
        public double Curr_Overall;
    }

    public enum CMT_SOURCE
    {
        MT4 = 1
    }

    public enum CMT_TRANS_PROCESS_TYPE
    {
        INTERNAL = 1,
        EXTERNAL = 2
    }

    public class CMT_USER_ADDR
    {
        public string Address;
        public string City;
        public string State;
        public string Country;
        public string Zipcode;
    }

    public class CMT_USER_CONTACT
    {
        public string Phone;
        public string Email;
    }

    public class CMT_USER_INFO
    {
        public int LoginID;
        public string First;
        public string Last;
        public string DOB;
        public CMT_USER_CONTACT oContact;
        public CMT_USER_ADDR oAddr;
        public string ReferCode;
        /// <summary>
        /// Status_KYC is typed as System.Enum, so it can hold a boxed value of any enum type. It
        /// starts null and must be cast to the concrete enum before its value can be compared or
        /// switched on.
        /// </summary>
        public Enum Status_KYC;
    }

}
