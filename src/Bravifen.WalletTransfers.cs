/*
 * Moves money into, out of and between a client's wallet and their MT5 trading accounts, keeping
 * an in-memory account cache and the tbl_User_Account_Lmt table in step.
 * MAKE_WALLET_TRANS_INSTANT_v2 is the public entry point: it can tie the request to a login
 * session, then hands it to MAKE_WALLET_TRANS_IT, which picks a branch by transaction type. Each
 * branch checks the cached account and the transaction limits, writes a ledger row with
 * ADD_USER_LEDGER, and then changes Balance and Pending through MAKE_TRANS_ENTRY or
 * MAKE_TRANS_ENTRY_v2. All methods share the hashtables ht_User_Account_Info and ht_User_Accounts
 * and the connection oConnection, so an account must already be in the cache before anything can
 * be done for it. Steps that touch MT5 are paired with reversing calls that run when a later step
 * fails.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Security.Cryptography;
using LoggerNxLib;
using MailerNxLib;
using MT5ManagerAPI;
using WalletAPI;
using VerificationAPI;
using AuthenticationAPI;
using UserKYCAPI;
using StructNxLib;
using STRUCT_MASTER;
using CommissionLib;
using GenerateRefLib;
using SupportTicketNxLib;
using ExecutiveLib;
using DepositLib;
using MessageNxLib;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Function deals with instant transactions, do not select balance and client has to make sure that enough balance is present
        /// </summary>
        private CMT_TRANS_RESP MAKE_WALLET_TRANS_IT(CMT_TRANS_REQ oReq)
        {
            // The response starts empty and is filled only at the end of a branch that fully
            // succeeds. Every rejection or failure returns it untouched, so callers can only tell
            // success by the filled fields such as TransRef and LedgerID.
            CMT_TRANS_RESP oRet = new CMT_TRANS_RESP();

            try
            {
                // A null request gets the empty response back.
                if (oReq == null)
                    return oRet;

                // Reopens the shared connection through InitializeDB when it is not open, because
                // the ledger and balance writes below all run on oConnection.
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                //internal move balance
                if (oReq.Type == CMT_TRANS_TYPE.MOVE_INTERNAL_BALANCE)
                {
                    // No commission is taken in the internal move, so the reported Fee is always 0
                    // here.
                    Double fee = 0;
                    // The sender must already be in the in-memory account cache; if it is not,
                    // this branch does nothing and the empty response is returned.
                    if (ht_User_Account_Info.Contains(oReq.SenderID))
                    {
                        CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];
                        // The limit check runs before any write. Its result carries the new
                        // overall and daily totals, which are saved next.
                        CMT_TRANS_LIMIT_VALIDATE oValidate = VALIDATE_TRANS_LIMIT(oReq.SenderID, oReq.Amount, 1);

                        if (oValidate.Valid)
                        {
                            // The limit totals are stored as soon as validation passes, before the
                            // ledger and balance writes below.
                            UPDATE_RL_TRANS_LIMIT(oReq.SenderID, oValidate.Overall, oValidate.Daily);

                            CMT_USER_TRANS oUserTrans = new CMT_USER_TRANS();

                            oUserTrans.Account = oReq.SenderID;

                            oUserTrans.Amount = oReq.Amount;
                            oUserTrans.Status = CMT_STATUS.APPROVED;
                            oUserTrans.Reference = GET_TRANS_REFERENCE();

                            // The ledger's LoginId is taken from the cached Profile, the same
                            // value later used as LoginId in the balance UPDATE.
                            oUserTrans.LoginId = oInfo.Profile;
                            oUserTrans.Remarks_Admin = "";
                            oUserTrans.Remarks_Trans = oReq.Remarks;
                            oUserTrans.Remarks_Client = "";

                            // The request's Fee_Source_Dest is cast straight to CMT_SOURCE and
                            // stored as the ledger source.
                            oUserTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
                            oUserTrans.Trans_Source = CMT_DEBIT_CREDIT.CREDIT;
                            // The ledger row is typed DEPOSIT_INT even though the request type is
                            // MOVE_INTERNAL_BALANCE.
                            oUserTrans.Trans_type = CMT_TRANS_TYPE.DEPOSIT_INT;

                            // ADD_USER_LEDGER returns the new ledger id in Result and its
                            // timestamp. Only a positive id lets the balance update go ahead.
                            Ret_BIGINT_W oRetBig = ADD_USER_LEDGER(oUserTrans);
                            if (oRetBig.Result > 0)
                            {
                                CMT_PARAM_USER_TRANS oTrans = new CMT_PARAM_USER_TRANS();

                                oTrans.Accouunt = oReq.SenderID;
                                oTrans.Amount = oUserTrans.Amount;
                                // In MAKE_TRANS_ENTRY, an APPROVED_PAY credit adds the amount to
                                // Balance and leaves Pending alone.
                                oTrans.Status = CMT_STATUS.APPROVED_PAY;
                                oTrans.Profile = oInfo.Profile;
                                oTrans.Trans_Type = CMT_DEBIT_CREDIT.CREDIT;
                                oTrans.Fee = oUserTrans.Fee;

                                // Updates the cached Balance and the database row. A false Result
                                // leaves the response empty.
                                Ret_BOOL oBoolreturn = MAKE_TRANS_ENTRY(oTrans);

                                if (oBoolreturn.Result)
                                {
                                    oLogMsg.logMsg("MAKE_WALLET_TRANS  (DEPOSIT): " + oReq.SenderID + "," + oUserTrans.Amount.ToString(), LogItemSeverity.INFORMATION);

                                    // The response is filled only when both the ledger row and the
                                    // balance update have succeeded.
                                    oRet.TransRef = oUserTrans.Reference;
                                    oRet.Fee = fee;
                                    oRet.Amount = oUserTrans.Amount;

                                    oRet.oTransTime = new TIMESTAMP_INFO();
                                    oRet.oTransTime.Tm_Str = oRetBig.Timestamp;
                                    oRet.LedgerID = oRetBig.Result;
                                }
                            }
                        }
                    }
                }

                // DEPOSIT, IB_COMM and WALLET requests share one path. It differs from the
                // internal move only in using the APPROVED_PAY_CREDIT status, which
                // MAKE_TRANS_ENTRY also adds to Balance. A request's Type matches at most one of
                // these independent if blocks.
                if (oReq.Type == CMT_TRANS_TYPE.DEPOSIT || oReq.Type == CMT_TRANS_TYPE.IB_COMM || oReq.Type == CMT_TRANS_TYPE.WALLET)
                {
                    Double fee = 0;
                    if (ht_User_Account_Info.Contains(oReq.SenderID))
                    {
                        CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];
                        CMT_TRANS_LIMIT_VALIDATE oValidate = VALIDATE_TRANS_LIMIT(oReq.SenderID, oReq.Amount, 1);

                        if (oValidate.Valid)
                        {
                            UPDATE_RL_TRANS_LIMIT(oReq.SenderID, oValidate.Overall, oValidate.Daily);

                            CMT_USER_TRANS oUserTrans = new CMT_USER_TRANS();

                            oUserTrans.Account = oReq.SenderID;

                            oUserTrans.Amount = oReq.Amount;
                            oUserTrans.Status = CMT_STATUS.APPROVED;
                            oUserTrans.Reference = GET_TRANS_REFERENCE();

                            oUserTrans.LoginId = oInfo.Profile;
                            oUserTrans.Remarks_Admin = "";
                            oUserTrans.Remarks_Trans = oReq.Remarks;
                            oUserTrans.Remarks_Client = "";

                            oUserTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
                            oUserTrans.Trans_Source = CMT_DEBIT_CREDIT.CREDIT;
                            oUserTrans.Trans_type = CMT_TRANS_TYPE.DEPOSIT_INT;

                            Ret_BIGINT_W oRetBig = ADD_USER_LEDGER(oUserTrans);
                            if (oRetBig.Result > 0)
                            {
                                CMT_PARAM_USER_TRANS oTrans = new CMT_PARAM_USER_TRANS();

                                oTrans.Accouunt = oReq.SenderID;
                                oTrans.Amount = oUserTrans.Amount;
                                // APPROVED_PAY_CREDIT adds the amount to Balance in
                                // MAKE_TRANS_ENTRY, the same effect as APPROVED_PAY.
                                oTrans.Status = CMT_STATUS.APPROVED_PAY_CREDIT;
                                oTrans.Profile = oInfo.Profile;
                                oTrans.Trans_Type = CMT_DEBIT_CREDIT.CREDIT;
                                oTrans.Fee = oUserTrans.Fee;

                                Ret_BOOL oBoolreturn = MAKE_TRANS_ENTRY(oTrans);

                                if (oBoolreturn.Result)
                                {
                                    oLogMsg.logMsg("MAKE_WALLET_TRANS  (DEPOSIT): " + oReq.SenderID + "," + oUserTrans.Amount.ToString(), LogItemSeverity.INFORMATION);

                                    oRet.TransRef = oUserTrans.Reference;
                                    oRet.Fee = fee;
                                    oRet.Amount = oUserTrans.Amount;

                                    oRet.oTransTime = new TIMESTAMP_INFO();
                                    oRet.oTransTime.Tm_Str = oRetBig.Timestamp;
                                    oRet.LedgerID = oRetBig.Result;
                                }
                            }
                        }
                    }
                }

                // An internal deposit is the only credit path that can take a commission before
                // crediting the wallet.
                if (oReq.Type == CMT_TRANS_TYPE.DEPOSIT_INT)
                {
                    Double fee = 0;
                    if (ht_User_Account_Info.Contains(oReq.SenderID))
                    {
                        CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];
                        CMT_TRANS_LIMIT_VALIDATE oValidate = VALIDATE_TRANS_LIMIT(oReq.SenderID, oReq.Amount, 1);

                        if (oValidate.Valid)
                        {
                            UPDATE_RL_TRANS_LIMIT(oReq.SenderID, oValidate.Overall, oValidate.Daily);

                            CMT_USER_TRANS oUserTrans = new CMT_USER_TRANS();

                            oUserTrans.Account = oReq.SenderID;

                            oUserTrans.Amount = oReq.Amount;
                            oUserTrans.Status = CMT_STATUS.APPROVED;
                            oUserTrans.Reference = GET_TRANS_REFERENCE();

                            // A commission is taken only when the deposit fee mode is MANUAL. For
                            // example, an Amount of 200 with DEPO_Comm at 1.5 gives dFee 3.0 and
                            // Fee 3.00, and Amount becomes 197. The ledger stores 197 with a fee
                            // of 3, and the wallet is credited 197.
                            if (oSettings.oFT_Dept == AUTO_MANUAL.MANUAL)
                            {
                                Double dFee = oUserTrans.Amount * oSettings.DEPO_Comm / 100;
                                oUserTrans.Fee = Math.Round(dFee, 2);
                                oUserTrans.Amount = oUserTrans.Amount - oUserTrans.Fee;

                                fee = oUserTrans.Fee;
                            }

                            oUserTrans.LoginId = oInfo.Profile;
                            oUserTrans.Remarks_Admin = "";
                            oUserTrans.Remarks_Trans = oReq.Remarks;
                            oUserTrans.Remarks_Client = "";

                            oUserTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
                            oUserTrans.Trans_Source = CMT_DEBIT_CREDIT.CREDIT;
                            oUserTrans.Trans_type = CMT_TRANS_TYPE.DEPOSIT_INT;

                            Ret_BIGINT_W oRetBig = ADD_USER_LEDGER(oUserTrans);
                            if (oRetBig.Result > 0)
                            {
                                CMT_PARAM_USER_TRANS oTrans = new CMT_PARAM_USER_TRANS();

                                oTrans.Accouunt = oReq.SenderID;
                                oTrans.Amount = oUserTrans.Amount;
                                oTrans.Status = CMT_STATUS.APPROVED_PAY;
                                oTrans.Profile = oInfo.Profile;
                                oTrans.Trans_Type = CMT_DEBIT_CREDIT.CREDIT;
                                // MAKE_TRANS_ENTRY takes Fee off Balance on every credit, so
                                // passing the commission here as well would charge it twice.
                                oTrans.Fee = 0; //Fee already taken from the amount

                                Ret_BOOL oBoolreturn = MAKE_TRANS_ENTRY(oTrans);

                                if (oBoolreturn.Result)
                                {
                                    oLogMsg.logMsg("MAKE_WALLET_TRANS  (DEPOSIT): " + oReq.SenderID + "," + oUserTrans.Amount.ToString(), LogItemSeverity.INFORMATION);

                                    oRet.TransRef = oUserTrans.Reference;
                                    // The caller sees the net amount credited and the commission
                                    // taken; the commission is 0 in AUTO mode.
                                    oRet.Fee = fee;
                                    oRet.Amount = oUserTrans.Amount;

                                    oRet.oTransTime = new TIMESTAMP_INFO();
                                    oRet.oTransTime.Tm_Str = oRetBig.Timestamp;
                                    oRet.LedgerID = oRetBig.Result;
                                }
                            }
                        }
                    }
                }

                //Credit with  MT5 balance
                if (oReq.Type == CMT_TRANS_TYPE.CREDIT_MT5)
                {
                    // No fee is charged on transfers to MT5, so the response always reports 0.
                    Double fee = 0;
                    // For this type, ReceiptID carries the MT5 login and CallBack carries the
                    // amount as text, and oReq.Amount is not used. Text that is not numeric makes
                    // Convert throw; the catch at the end logs it and returns the empty response.
                    Int64 nAccount = Convert.ToInt64(oReq.ReceiptID);
                    Double txAmnt = Convert.ToDouble(oReq.CallBack);

                    // The MT5 login must be in the cached trading-account table.
                    if (ht_User_Accounts.Contains(nAccount))
                    {
                        StructCRMLib.TRX_PROFILE_ACCOUNT oMT5 = (StructCRMLib.TRX_PROFILE_ACCOUNT)ht_User_Accounts[nAccount];
                        // Both the deposit flag and the account flag on the MT5 account must be
                        // ENABLE.
                        if (oMT5.sDept == ENABLE_DISABLE.ENABLE && oMT5.sAccount == ENABLE_DISABLE.ENABLE)
                        {
                            if (ht_User_Account_Info.Contains(oReq.SenderID))
                            {
                                CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];

                                // This is the only branch that checks the wallet balance before a
                                // debit. For example, a Balance of 150 and a txAmnt of 200 ends
                                // here with the empty response.
                                if (txAmnt <= oInfo.Balance)
                                {
                                    CMT_TRANS_LIMIT_VALIDATE oValidate = VALIDATE_TRANS_LIMIT(oReq.SenderID, txAmnt, 3);
                                    if (oValidate.Valid)
                                    {
                                        UPDATE_RL_TRANS_LIMIT(oReq.SenderID, oValidate.Overall, oValidate.Daily);

                                        CMT_USER_TRANS oUserTrans = new CMT_USER_TRANS();

                                        oUserTrans.Account = oReq.SenderID;
                                        oUserTrans.Amount = txAmnt;
                                        oUserTrans.Status = CMT_STATUS.APPROVED;
                                        oUserTrans.Reference = GET_TRANS_REFERENCE();

                                        oUserTrans.LoginId = oInfo.Profile;
                                        oUserTrans.Remarks_Admin = "";
                                        oUserTrans.Remarks_Trans = oReq.Remarks;
                                        oUserTrans.Remarks_Client = oReq.Remarks;

                                        oUserTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
                                        // The ledger row is written as a debit of type CREDIT_MT5.
                                        oUserTrans.Trans_Source = CMT_DEBIT_CREDIT.DEBIT;//Removing from the Source
                                        oUserTrans.Trans_type = CMT_TRANS_TYPE.CREDIT_MT5;

                                        Ret_BIGINT_W oRetBig = ADD_USER_LEDGER(oUserTrans);
                                        if (oRetBig.Result > 0)
                                        {
                                            CMT_PARAM_USER_TRANS oTrans = new CMT_PARAM_USER_TRANS();

                                            oTrans.Accouunt = oReq.SenderID;
                                            oTrans.Amount = txAmnt;
                                            // An APPROVED debit in MAKE_TRANS_ENTRY takes txAmnt
                                            // off Balance, and the Fee of 0 takes nothing more.
                                            oTrans.Status = CMT_STATUS.APPROVED;
                                            oTrans.Profile = oInfo.Profile;
                                            oTrans.Trans_Type = CMT_DEBIT_CREDIT.DEBIT;
                                            oTrans.Fee = 0; //Clear fee

                                            // The wallet is debited before MT5 is called, so money
                                            // is never deposited to MT5 unless the wallet has
                                            // already paid.
                                            Ret_BOOL oBoolreturn = MAKE_TRANS_ENTRY(oTrans);

                                            if (oBoolreturn.Result)
                                            {
                                                // An amount of zero or less skips MT5 entirely.
                                                // LedgerID then stays unset and the refund below
                                                // runs.
                                                if (txAmnt > 0)
                                                {
                                                    // MT5 reports success with a positive Ticket; only
                                                    // then is the response filled.
                                                    TRANS_RECEIPT mr = oMT5Manager.MAKE_DEPOIST_BALANCE(nAccount, txAmnt, oReq.Remarks, 101);
                                                    if (mr.Ticket > 0)
                                                    {
                                                        oRet.TransRef = oUserTrans.Reference;
                                                        oRet.Fee = fee;
                                                        oRet.Amount = oUserTrans.Amount;

                                                        oRet.oTransTime = new TIMESTAMP_INFO();
                                                        oRet.oTransTime.Tm_Str = oRetBig.Timestamp;
                                                        oRet.LedgerID = oRetBig.Result;
                                                        oLogMsg.logMsg("MAKE_DEPOIST_BALANCE :" + mr.Ticket.ToString(), LogItemSeverity.INFORMATION);
                                                    }
                                                }
                                                // LedgerID is still 0 when MT5 was skipped or
                                                // returned no ticket. For example, a wallet at 500
                                                // with txAmnt 200 drops to 300; if MT5 returns
                                                // Ticket 0, the reused oTrans credits 200 back to
                                                // Balance, bringing it to 500, and the ledger row is
                                                // removed. The results of these two calls are not
                                                // checked.
                                                if (oRet.LedgerID == 0)
                                                {
                                                    //MT5 took no deposit: the wallet gets back what it paid
                                                    oTrans.Trans_Type = CMT_DEBIT_CREDIT.CREDIT;
                                                    oTrans.Status = CMT_STATUS.APPROVED_PAY_CREDIT;
                                                    MAKE_TRANS_ENTRY(oTrans);
                                                    // Deletes the ledger row written above, using the id
                                                    // ADD_USER_LEDGER returned.
                                                    DEL_LEDGER_ENTRY("", (int)oRetBig.Result);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                //Debit with  MT5 balance
                if (oReq.Type == CMT_TRANS_TYPE.DEBIT_MT5)
                {
                    // The roles are reversed here: SenderID holds the MT5 login the money comes
                    // from, and ReceiptID names the wallet that receives it.
                    Int64 nAccount = Convert.ToInt64(oReq.SenderID);

                    if (ht_User_Accounts.Contains(nAccount))
                    {
                        StructCRMLib.TRX_PROFILE_ACCOUNT oMT5 = (StructCRMLib.TRX_PROFILE_ACCOUNT)ht_User_Accounts[nAccount];
                        // Both the withdraw flag and the account flag on the MT5 account must be
                        // ENABLE.
                        if (oMT5.sWDraw == ENABLE_DISABLE.ENABLE && oMT5.sAccount == ENABLE_DISABLE.ENABLE)
                        {
                            if (ht_User_Account_Info.Contains(oReq.ReceiptID))
                            {
                                CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.ReceiptID];
                                // The limits are checked against, and charged to, the receiving
                                // wallet.
                                CMT_TRANS_LIMIT_VALIDATE oValidate = VALIDATE_TRANS_LIMIT(oReq.ReceiptID, oReq.Amount, 4);

                                if (oValidate.Valid)
                                {
                                    UPDATE_RL_TRANS_LIMIT(oReq.ReceiptID, oValidate.Overall, oValidate.Daily);

                                    // Money leaves MT5 before any wallet write. Because of this,
                                    // each later failure in this branch deposits the same amount
                                    // back into the MT5 account.
                                    TRANS_RECEIPT mr = oMT5Manager.MAKE_WITHDRAW_BALANCE(nAccount, oReq.Amount, oReq.Remarks, 101);
                                    if (mr.Ticket > 0)
                                    {
                                        CMT_USER_TRANS oUserTrans = new CMT_USER_TRANS();

                                        oUserTrans.Account = oReq.ReceiptID;
                                        oUserTrans.Amount = oReq.Amount;
                                        oUserTrans.Status = CMT_STATUS.APPROVED;
                                        oUserTrans.Reference = GET_TRANS_REFERENCE();

                                        oUserTrans.LoginId = oInfo.Profile;
                                        oUserTrans.Remarks_Admin = "";
                                        oUserTrans.Remarks_Trans = oReq.Remarks;
                                        oUserTrans.Remarks_Client = "";

                                        oUserTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
                                        // The wallet ledger records this as a credit of type
                                        // DEBIT_MT5.
                                        oUserTrans.Trans_Source = CMT_DEBIT_CREDIT.CREDIT;
                                        oUserTrans.Trans_type = CMT_TRANS_TYPE.DEBIT_MT5;

                                        Ret_BIGINT_W oRetBig = ADD_USER_LEDGER(oUserTrans);
                                        if (oRetBig.Result > 0)
                                        {
                                            CMT_PARAM_USER_TRANS oTrans = new CMT_PARAM_USER_TRANS();

                                            oTrans.Accouunt = oReq.ReceiptID;
                                            oTrans.Amount = oUserTrans.Amount;
                                            oTrans.Status = CMT_STATUS.APPROVED;
                                            oTrans.Profile = oInfo.Profile;
                                            // MAKE_TRANS_ENTRY_v2 is used here. In it, an APPROVED
                                            // credit only raises Balance; MAKE_TRANS_ENTRY given
                                            // the same status would also lower Pending.
                                            oTrans.Trans_Type = CMT_DEBIT_CREDIT.CREDIT;
                                            oTrans.Fee = 0; //Clear fee

                                            Ret_BOOL oBoolreturn = MAKE_TRANS_ENTRY_v2(oTrans);

                                            if (oBoolreturn.Result)
                                            {
                                                // The response is filled only for a positive amount.
                                                if (oReq.Amount > 0)
                                                {
                                                    oRet.TransRef = oUserTrans.Reference;
                                                    oRet.Fee = 0;
                                                    oRet.Amount = oUserTrans.Amount;

                                                    oRet.oTransTime = new TIMESTAMP_INFO();
                                                    oRet.oTransTime.Tm_Str = oRetBig.Timestamp;
                                                    oRet.LedgerID = oRetBig.Result;
                                                    // Logs the MT5 account number returned in the
                                                    // withdrawal receipt.
                                                    oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 :" + mr.MT4Accont.ToString(), LogItemSeverity.INFORMATION);
                                                }
                                            }
                                            else
                                            {
                                                // The wallet update failed, so the ledger row is
                                                // deleted and the amount goes back into MT5. This
                                                // undoes the withdrawal above.
                                                oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : Failed to make wallet entry ", LogItemSeverity.INFORMATION);
                                                DEL_LEDGER_ENTRY("", (int)oRetBig.Result);
                                                oMT5Manager.MAKE_DEPOIST_BALANCE(nAccount, oReq.Amount, oReq.Remarks, 101);
                                            }
                                        }
                                        else
                                        {
                                            // No ledger row was written, so only the MT5
                                            // withdrawal needs undoing.
                                            oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : Failed to make ledger entry ", LogItemSeverity.INFORMATION);
                                            oMT5Manager.MAKE_DEPOIST_BALANCE(nAccount, oReq.Amount, oReq.Remarks, 101);
                                        }
                                    }
                                    else
                                        oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : MT5 Account withdraw failed [" + nAccount.ToString() + "," + oReq.Amount.ToString() + "]", LogItemSeverity.INFORMATION);
                                }
                                else
                                    oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : Issue with wallet limit [" + oReq.Amount.ToString() + "]", LogItemSeverity.INFORMATION);
                            }
                            else
                                oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : Receipt not valid " + oReq.ReceiptID.ToString(), LogItemSeverity.INFORMATION);
                        }
                        else
                            oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : Withdraw is not allowed " + nAccount.ToString(), LogItemSeverity.INFORMATION);
                    }
                    else
                    {
                        // The MT5 login is not in the trading-account cache, so nothing is
                        // withdrawn.
                        oLogMsg.logMsg("MAKE_TRANS_ENTRY_v2 : No such account exist " + nAccount.ToString(), LogItemSeverity.INFORMATION);
                    }
                }

                // A withdrawal debits the wallet without calling MT5. An optional commission is
                // taken from the requested amount.
                if (oReq.Type == CMT_TRANS_TYPE.WITHDRAW)
                {
                    Double fee = 0;

                    if (ht_User_Account_Info.Contains(oReq.SenderID))
                    {
                        CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];
                        CMT_TRANS_LIMIT_VALIDATE oValidate = VALIDATE_TRANS_LIMIT(oReq.SenderID, oReq.Amount, 1);

                        if (oValidate.Valid)
                        {
                            UPDATE_RL_TRANS_LIMIT(oReq.SenderID, oValidate.Overall, oValidate.Daily);

                            CMT_USER_TRANS oUserTrans = new CMT_USER_TRANS();

                            oUserTrans.Account = oReq.SenderID;

                            oUserTrans.Amount = oReq.Amount;
                            oUserTrans.Status = CMT_STATUS.APPROVED;
                            oUserTrans.Reference = GET_TRANS_REFERENCE();

                            // A commission is taken only when the withdrawal fee mode is MANUAL.
                            // For example, an Amount of 1000 with WDRAW_Comm at 2 gives a Fee of
                            // 20.00 and an Amount of 980.
                            if (oSettings.oFT_WDRAW == AUTO_MANUAL.MANUAL)
                            {
                                Double dFee = oUserTrans.Amount * oSettings.WDRAW_Comm / 100;
                                oUserTrans.Fee = Math.Round(dFee, 2);
                                oUserTrans.Amount = oUserTrans.Amount - oUserTrans.Fee;

                                fee = oUserTrans.Fee;
                            }

                            oUserTrans.LoginId = oInfo.Profile;
                            oUserTrans.Remarks_Admin = "";
                            oUserTrans.Remarks_Trans = oReq.Remarks;
                            oUserTrans.Remarks_Client = "";

                            oUserTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
                            // The ledger records the net amount as a debit.
                            oUserTrans.Trans_Source = CMT_DEBIT_CREDIT.DEBIT;
                            oUserTrans.Trans_type = CMT_TRANS_TYPE.WITHDRAW;

                            Ret_BIGINT_W oRetBig = ADD_USER_LEDGER(oUserTrans);
                            if (oRetBig.Result > 0)
                            {
                                CMT_PARAM_USER_TRANS oTrans = new CMT_PARAM_USER_TRANS();

                                oTrans.Accouunt = oReq.SenderID;
                                oTrans.Amount = oUserTrans.Amount;
                                oTrans.Status = CMT_STATUS.APPROVED;
                                oTrans.Profile = oInfo.Profile;
                                oTrans.Trans_Type = CMT_DEBIT_CREDIT.DEBIT;
                                // Fee is passed on because an APPROVED debit in MAKE_TRANS_ENTRY
                                // takes Amount and then Fee off Balance. In the example, Balance
                                // falls by 980 + 20 = 1000, the amount requested.
                                oTrans.Fee = oUserTrans.Fee;

                                Ret_BOOL oBoolreturn = MAKE_TRANS_ENTRY(oTrans);

                                if (oBoolreturn.Result)
                                {
                                    oLogMsg.logMsg("MAKE_WALLET_TRANS  (DEPOSIT): " + oReq.SenderID + "," + oUserTrans.Amount.ToString(), LogItemSeverity.INFORMATION);

                                    oRet.TransRef = oUserTrans.Reference;
                                    oRet.Fee = fee;
                                    oRet.Amount = oUserTrans.Amount;

                                    oRet.oTransTime = new TIMESTAMP_INFO();
                                    oRet.oTransTime.Tm_Str = oRetBig.Timestamp;
                                    oRet.LedgerID = oRetBig.Result;
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                // Any exception is logged as CRITICAL. Whatever fields were set in oRet before it
                // was thrown are returned.
                oLogMsg.logMsg("MAKE_WALLET_TRANS " + ex.Message.ToString(), LogItemSeverity.CRITICAL);
            }

            return oRet;
        }

        /// <summary>
        /// Public entry point for instant wallet transfers. When oAuthenticate is ENABLE, the
        /// request must match the session named by oReq.Key before it is passed to
        /// MAKE_WALLET_TRANS_IT. When authentication is off, the request is passed on directly.
        /// </summary>
        public CMT_TRANS_RESP MAKE_WALLET_TRANS_INSTANT_v2(CMT_TRANS_REQ oReq)
        {
            CMT_TRANS_RESP oRet = new CMT_TRANS_RESP();

            try
            {
                if (oReq == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                // Runs only when SenderID is a cached wallet: the session's login must equal that
                // wallet's Login. If SenderID is not in the wallet cache, this check is skipped.
                if (ht_User_Account_Info.Contains(oReq.SenderID))
                {
                    CMT_USER_ACCOUNT_INFO oInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];
                    if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                    {
                        SESSION_RET oRetSess = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                        // A mismatched session is logged as CRITICAL and returns the empty
                        // response, so no branch runs.
                        if (oInfo.Login != oRetSess.Login)
                        {
                            oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT_v2: Invalid sesson #" + oReq.Key + " " + oRetSess.Login.ToString(), LogItemSeverity.CRITICAL);
                            return oRet;
                        }
                    }
                }

                //Debit with MT5 balance: the sender is the MT5 account, its owner has to be the session's
                if (oReq.Type == CMT_TRANS_TYPE.DEBIT_MT5 && oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    // For MT5-to-wallet transfers, the MT5 account found by SenderID must exist
                    // and its ProfileId must equal the session login. A missing key makes the
                    // Hashtable indexer return null, which the test below catches. A SenderID that
                    // is not numeric makes Convert throw, and the catch logs it.
                    SESSION_RET oRetSess = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                    StructCRMLib.TRX_PROFILE_ACCOUNT oMT5 = (StructCRMLib.TRX_PROFILE_ACCOUNT)ht_User_Accounts[Convert.ToInt64(oReq.SenderID)];
                    if (oMT5 == null || oMT5.ProfileId != oRetSess.Login)
                    {
                        oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT_v2: Invalid sesson #" + oReq.Key + " " + oRetSess.Login.ToString(), LogItemSeverity.CRITICAL);
                        return oRet;
                    }
                }

                // Reached only after every active check has passed; the dispatcher's response is
                // returned unchanged.
                oRet = MAKE_WALLET_TRANS_IT(oReq);
            }
            catch (Exception ex)
            {
                // An exception here is logged and the empty response is returned.
                oLogMsg.logMsg("MAKE_WALLET_TRANS " + ex.Message.ToString(), LogItemSeverity.CRITICAL);
            }

            return oRet;
        }

        /// <summary>
        /// Applies one wallet movement to the cached Balance and Pending, then writes both to
        /// tbl_User_Account_Lmt. For a credit, PENDING adds to Pending and APPROVED adds to
        /// Balance. For a debit, PENDING lowers Pending and APPROVED lowers Balance. Fee is taken
        /// off Balance only on debits, and any other status changes nothing except that fee.
        /// </summary>
        private Ret_BOOL MAKE_TRANS_ENTRY_v2(CMT_PARAM_USER_TRANS oUserTrans)
        {
            Ret_BOOL oRet = new Ret_BOOL();

            try
            {
                // Result stays false unless the UPDATE below runs.
                oRet.Result = false;

                if (oUserTrans == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                // An account missing from the cache returns false and writes nothing.
                if (ht_User_Account_Info.Contains(oUserTrans.Accouunt))
                {
                    CMT_USER_ACCOUNT_INFO oUserInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oUserTrans.Accouunt];

                    if (oUserTrans.Trans_Type == CMT_DEBIT_CREDIT.CREDIT)
                    {
                        if (oUserTrans.Status == CMT_STATUS.PENDING)
                        {
                            oUserInfo.Pending += oUserTrans.Amount;
                        }
                        if (oUserTrans.Status == CMT_STATUS.APPROVED)
                        {
                            oUserInfo.Balance += oUserTrans.Amount;
                        }
                    }

                    if (oUserTrans.Trans_Type == CMT_DEBIT_CREDIT.DEBIT)
                    {
                        if (oUserTrans.Status == CMT_STATUS.PENDING)
                        {
                            oUserInfo.Pending -= oUserTrans.Amount;
                        }
                        if (oUserTrans.Status == CMT_STATUS.APPROVED)
                        {
                            oUserInfo.Balance -= oUserTrans.Amount;
                        }
                        // The fee comes off Balance on every debit, whatever its status.
                        oUserInfo.Balance -= oUserTrans.Fee;
                    }

                    // Stores the changed object back under the same key, so later lookups see the
                    // new Balance and Pending.
                    ht_User_Account_Info[oUserTrans.Accouunt] = oUserInfo;

                    // Both columns are overwritten with the absolute cached totals rather than
                    // increments. The row is matched on Account and on LoginId, which is the
                    // Profile.
                    string sqlString = "Update tbl_User_Account_Lmt set Balance = @Balance, Pending = @Pending where Account = @Account and LoginId = @LoginId ";

                    using (SqlCommand oSqlCommand = new SqlCommand(sqlString, oConnection))
                    {
                        oSqlCommand.Parameters.Add("@Balance", System.Data.SqlDbType.Money).Value = oUserInfo.Balance;
                        oSqlCommand.Parameters.Add("@Pending", System.Data.SqlDbType.Money).Value = oUserInfo.Pending;
                        oSqlCommand.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = oUserTrans.Accouunt;
                        oSqlCommand.Parameters.Add("@LoginId", System.Data.SqlDbType.BigInt).Value = oUserTrans.Profile;

                        // Result becomes true once the UPDATE has run without throwing.
                        oSqlCommand.ExecuteNonQuery();

                        oRet.Result = true;
                        oRet.MSG_USER = "User account updated ";
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as CRITICAL and return Result false.
                oLogMsg.logMsg("MAKE_USER_TRANS " + ex.Message.ToString(), LogItemSeverity.CRITICAL);
            }

            return oRet;
        }

        /// <summary>
        /// Same pattern as the other balance updaters, with a different mapping. For a credit,
        /// PENDING adds to Pending, APPROVED takes the amount off Pending without adding it to
        /// Balance, and Fee comes off Balance. For a debit, PENDING lowers Pending and APPROVED
        /// lowers Balance, with no fee. For example, with Pending at 100, an APPROVED credit of 100
        /// with a fee of 2 leaves Pending at 0 and lowers Balance by 2.
        /// </summary>
        private Ret_BOOL MAKE_TRANS_SINGLE_ENTRY(CMT_PARAM_USER_TRANS oUserTrans)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                oRet.Result = false;

                if (oUserTrans == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                // An account missing from the cache returns false and writes nothing.
                if (ht_User_Account_Info.Contains(oUserTrans.Accouunt))
                {
                    CMT_USER_ACCOUNT_INFO oUserInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oUserTrans.Accouunt];

                    if (oUserTrans.Trans_Type == CMT_DEBIT_CREDIT.CREDIT)
                    {
                        if (oUserTrans.Status == CMT_STATUS.PENDING)
                            oUserInfo.Pending += oUserTrans.Amount;
                        // An APPROVED credit only clears the amount from Pending; Balance is not
                        // raised by it.
                        if (oUserTrans.Status == CMT_STATUS.APPROVED)
                            oUserInfo.Pending -= oUserTrans.Amount;
                        // On this path the fee is charged on credits and not on debits.
                        oUserInfo.Balance -= oUserTrans.Fee;
                    }

                    if (oUserTrans.Trans_Type == CMT_DEBIT_CREDIT.DEBIT)
                    {
                        if (oUserTrans.Status == CMT_STATUS.PENDING)
                            oUserInfo.Pending -= oUserTrans.Amount;
                        if (oUserTrans.Status == CMT_STATUS.APPROVED)
                            oUserInfo.Balance -= oUserTrans.Amount;
                    }

                    // Stores the changed object back under the same key so later lookups see the
                    // new totals.
                    ht_User_Account_Info[oUserTrans.Accouunt] = oUserInfo;

                    // Writes absolute totals into the row matched by Account and the Profile used
                    // as LoginId.
                    string sqlString = "Update tbl_User_Account_Lmt set Balance = @Balance, Pending = @Pending where Account = @Account and LoginId = @LoginId ";

                    using (SqlCommand oSqlCommand = new SqlCommand(sqlString, oConnection))
                    {
                        oSqlCommand.Parameters.Add("@Balance", System.Data.SqlDbType.Money).Value = oUserInfo.Balance;
                        oSqlCommand.Parameters.Add("@Pending", System.Data.SqlDbType.Money).Value = oUserInfo.Pending;
                        oSqlCommand.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = oUserTrans.Accouunt;
                        oSqlCommand.Parameters.Add("@LoginId", System.Data.SqlDbType.BigInt).Value = oUserTrans.Profile;

                        oSqlCommand.ExecuteNonQuery();

                        // Result becomes true once the UPDATE has run without throwing.
                        oRet.Result = true;
                        oRet.MSG_USER = "User account updated ";
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("MAKE_TRANS_SINGLE_ENTRY " + ex.Message.ToString(), LogItemSeverity.CRITICAL);
            }

            return oRet;
        }




        /// <summary>
        /// The balance updater used by most dispatcher branches. For a credit, PENDING adds to
        /// Pending; APPROVED_PAY and APPROVED_PAY_CREDIT add to Balance; APPROVED moves the amount
        /// from Pending to Balance; REVERSAL_CREDIT lowers Balance. For a debit, PENDING lowers
        /// Pending, and APPROVED or MONEY_IN_TRANSIT lowers Balance. Fee then comes off Balance in
        /// both directions, and the totals are written to tbl_User_Account_Lmt.
        /// </summary>
        private Ret_BOOL MAKE_TRANS_ENTRY(CMT_PARAM_USER_TRANS oUserTrans)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                oRet.Result = false;

                if (oUserTrans == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                // An account missing from the cache returns false and writes nothing.
                if (ht_User_Account_Info.Contains(oUserTrans.Accouunt))
                {
                    CMT_USER_ACCOUNT_INFO oUserInfo = (CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oUserTrans.Accouunt];

                    if (oUserTrans.Trans_Type == CMT_DEBIT_CREDIT.CREDIT)
                    {
                        if (oUserTrans.Status == CMT_STATUS.PENDING)
                        {
                            oUserInfo.Pending += oUserTrans.Amount;
                        }
                        if (oUserTrans.Status == CMT_STATUS.APPROVED_PAY)
                        {
                            oUserInfo.Balance += oUserTrans.Amount;
                        }
                        // Settles a pending credit, so it expects an earlier PENDING credit of the
                        // same amount. For example, Pending 50 and Balance 100 with an APPROVED
                        // credit of 50 become Pending 0 and Balance 150.
                        if (oUserTrans.Status == CMT_STATUS.APPROVED)
                        {
                            oUserInfo.Pending -= oUserTrans.Amount;
                            oUserInfo.Balance += oUserTrans.Amount;
                        }
                        if (oUserTrans.Status == CMT_STATUS.APPROVED_PAY_CREDIT)
                            oUserInfo.Balance += oUserTrans.Amount;
                        // REVERSAL_CREDIT is the only credit status that lowers Balance.
                        if (oUserTrans.Status == CMT_STATUS.REVERSAL_CREDIT)
                        {
                            oUserInfo.Balance -= oUserTrans.Amount; //This will now deduct money from wallet
                        }
                        // The fee comes off Balance for every credit status, so callers that have
                        // already netted the fee out of Amount pass 0.
                        oUserInfo.Balance -= oUserTrans.Fee;
                    }

                    if (oUserTrans.Trans_Type == CMT_DEBIT_CREDIT.DEBIT)
                    {
                        if (oUserTrans.Status == CMT_STATUS.PENDING)
                        {
                            oUserInfo.Pending -= oUserTrans.Amount;
                        }
                        // MONEY_IN_TRANSIT lowers Balance just as APPROVED does; neither touches
                        // Pending.
                        if (oUserTrans.Status == CMT_STATUS.APPROVED || oUserTrans.Status == CMT_STATUS.MONEY_IN_TRANSIT)
                        {
                            oUserInfo.Balance -= oUserTrans.Amount;
                        }
                        // On debits the fee comes off on top of Amount, so the wallet loses Amount
                        // + Fee.
                        oUserInfo.Balance -= oUserTrans.Fee;
                    }

                    // Stores the changed object back under the same key so the dispatcher's later
                    // lookups see the new totals.
                    ht_User_Account_Info[oUserTrans.Accouunt] = oUserInfo;

                    // Writes absolute totals into the row matched by Account and the Profile used
                    // as LoginId.
                    string sqlString = "Update tbl_User_Account_Lmt set Balance = @Balance, Pending = @Pending where Account = @Account and LoginId = @LoginId ";

                    using (SqlCommand oSqlCommand = new SqlCommand(sqlString, oConnection))
                    {
                        oSqlCommand.Parameters.Add("@Balance", System.Data.SqlDbType.Money).Value = oUserInfo.Balance;
                        oSqlCommand.Parameters.Add("@Pending", System.Data.SqlDbType.Money).Value = oUserInfo.Pending;
                        oSqlCommand.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = oUserTrans.Accouunt;
                        oSqlCommand.Parameters.Add("@LoginId", System.Data.SqlDbType.BigInt).Value = oUserTrans.Profile;

                        oSqlCommand.ExecuteNonQuery();

                        // Result becomes true once the UPDATE has run without throwing. The
                        // dispatcher uses this value to decide whether to fill its response or to
                        // reverse earlier steps.
                        oRet.Result = true;
                        oRet.MSG_USER = "User account updated ";
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged as CRITICAL and return Result false, which sends the MT5
                // credit branch into its refund path.
                oLogMsg.logMsg("MAKE_USER_TRANS " + ex.Message.ToString(), LogItemSeverity.CRITICAL);
            }

            return oRet;
        }
    }
}
