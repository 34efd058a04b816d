/*
 * Handles manual deposit receipts and user risk limits for the partial Bravifen class, using the
 * shared oConnection, the in-memory hashtables and oWalletAPI. ADD_DEPT_MANUAL_RECEIPT writes a
 * receipt as PENDING with a fresh reference, the source's exchange rate and a fee-reduced
 * converted amount. UPDATE_DEPT_RECEIPT_STATUS or UPDATE_DEPT_RECEIPT later find that row by PayID
 * while it is still PENDING, move money for ACCEPTED, write the new status and ledger ID, and mail
 * the receipt's user. UPDATE_DEPT_RECEIPT also lowers the user's pending total through
 * UPDATE_REQ_AMOUNT on rejection. The risk methods forward to oWalletAPI, and some resync the
 * wallet cache when it reports success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;

using LoggerNxLib;
using STRUCT_MASTER;
using StructCRMLib;
using VerificationAPI;
using MailerNxLib;
using StructNxLib;
using GenerateRefLib;
using MT5ManagerAPI;

using WalletAPI;
using AuthenticationAPI;

using UserKYCAPI;
using CommissionLib;
using DepositLib;
using ExecutiveLib;
using SupportTicketNxLib;
using CoupanNx;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Records a user's manual deposit receipt as PENDING. Result is true only once the row is
        /// inserted. It stays false for a null request, for a session login that differs from
        /// oReceipt.UserID, for a source without a positive exchange rate, and for an exception
        /// thrown before the insert. The status methods below select rows from this table by PayID
        /// and PENDING status.
        /// </summary>
        public Ret_BOOL ADD_DEPT_MANUAL_RECEIPT(TRX_TRANS_RECEIPT_ADD oDeptReq)
        {
            Ret_BOOL oResp = new Ret_BOOL();
            oResp.Result = false;
            try
            {
                if (oDeptReq == null)
                    return oResp;

                // Reopens the shared connection if it is not Open, because every command below
                // runs on oConnection.
                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                // Sessions are checked only when oAuthenticate is ENABLED. In that case the
                // receipt's UserID must equal the login tied to the session key.
                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oDeptReq.Key);
                    if (oDeptReq.oReceipt.UserID != oSess.Login)
                    {
                        oResp.ERR_DEV = "Inavlid Users session ";
                        oLogMsg.logMsg("ADD_DEPT_MANUAL_RECEIPT: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return oResp;
                    }
                }

                // The inner try logs database or conversion errors without rethrowing, so the
                // method still returns oResp normally.
                try
                {

                    double ExchRate = 0;
                    double FeePer = 0;

                    // Reads the source's exchange rate and fee percent. If no row matches
                    // DeptSourceID or the columns are NULL, both stay 0, and a zero rate leads to
                    // the 'Invalid exchange rate' branch.
                    string sQry = "Select [ExchRate], Fee from tbl_Dept_Source_v2 with (nolock) where [DeptID] = @DeptSourceID ";

                    using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                    {
                        cmd.Parameters.Add("@DeptSourceID", SqlDbType.Int).Value = oDeptReq.oReceipt.DeptSourceID;
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                if (!dr.IsDBNull(0))
                                    ExchRate = Convert.ToDouble(dr.GetValue(0));
                                if (!dr.IsDBNull(1))
                                    FeePer = Convert.ToDouble(dr.GetValue(1));
                            }
                        }
                    }
                    // A positive rate is required before inserting, because the amount is divided
                    // by it further down. Zero or a negative rate would yield an infinite or
                    // negative AmountUSD.
                    if (ExchRate > 0)
                    {

                        // Each receipt gets its own generated reference, stored in [Reference].
                        string sRefNo = GENERATE_REFERENCE();



                        string sqry;
                        sqry = "Insert into tbl_Trans_Manual_Recpt_v2([RemarkID], [UserID], [DeptSourceID], [Status], [Amount], [Currency], [UTR], [Receipt], [Reference], [Timestamp], [LedgerID], [ExchRate], [AmountUSD]) ";
                        sqry += "values(@RemarkID, @UserID, @DeptSourceID, @Status, @Amount, @Currency, @UTR, @Receipt, @Reference, @Timestamp, @LedgerID, @ExchRate, @AmountUSD) ";

                        // RemarkID stays 0 and is also written into LedgerID. The ledger ID is
                        // only filled in when a status update later moves money.
                        int RemarkID = 0;
                        // Timestamps are stored in UTC, both here and in
                        // UPDATE_DEPT_RECEIPT_STATUS.
                        DateTime dtCreate = System.DateTime.Now.ToUniversalTime();
                        using (SqlCommand cmd = new SqlCommand(sqry, oConnection))
                        {
                            cmd.Parameters.Add("@RemarkID", SqlDbType.Int).Value = RemarkID;
                            cmd.Parameters.Add("@UserID", SqlDbType.Int).Value = oDeptReq.oReceipt.UserID;
                            cmd.Parameters.Add("@DeptSourceID", SqlDbType.Int).Value = oDeptReq.oReceipt.DeptSourceID;
                            // New receipts start PENDING. This is the status the update methods
                            // filter on when they look a receipt up.
                            cmd.Parameters.Add("@Status", SqlDbType.Int).Value = (int)STATUS.PENDING;
                            cmd.Parameters.Add("@Amount", SqlDbType.Decimal).Value = oDeptReq.oReceipt.Amount;
                            cmd.Parameters.Add("@Currency", SqlDbType.NVarChar).Value = oDeptReq.oReceipt.Curr;
                            cmd.Parameters.Add("@UTR", SqlDbType.NVarChar).Value = oDeptReq.oReceipt.UTR;
                            cmd.Parameters.Add("@Receipt", SqlDbType.NVarChar).Value = oDeptReq.oReceipt.Receipt;
                            cmd.Parameters.Add("@Reference", SqlDbType.NVarChar).Value = sRefNo;
                            cmd.Parameters.Add("@Timestamp", SqlDbType.DateTime).Value = dtCreate;
                            cmd.Parameters.Add("@LedgerID", SqlDbType.BigInt).Value = RemarkID;
                            cmd.Parameters.Add("@ExchRate", SqlDbType.Decimal).Value = ExchRate;

                            // The fee comes off the original amount first and is rounded to cents;
                            // the rest is divided by the source rate and rounded again. Example:
                            // Amount 10000, FeePer 2, ExchRate 80 gives DebitAmt 200, AmtUSD 9800
                            // and AmountUSD 122.5. With FeePer 0 or below no fee is taken.
                            double AmtUSD = oDeptReq.oReceipt.Amount;
                            if (FeePer > 0)
                            {
                                double DebitAmt = AmtUSD * FeePer / 100;
                                DebitAmt = Math.Round(DebitAmt, 2);
                                AmtUSD -= DebitAmt;
                            }

                            double AmtUSDTrac = AmtUSD / ExchRate;
                            AmtUSDTrac = Math.Round(AmtUSDTrac, 2);

                            cmd.Parameters.Add("@AmountUSD", SqlDbType.Decimal).Value = AmtUSDTrac;

                            cmd.ExecuteNonQuery();
                            // Result becomes true straight after the insert, so a later failure in
                            // logging or queueing still reports success.
                            oResp.Result = true;

                            // The logged rate is oReceipt.ExchRate from the request, while the
                            // stored ExchRate column comes from the source table.
                            string sMsg = "Thanks for the deposit, your deposit for " + oDeptReq.oReceipt.Amount + " " + oDeptReq.oReceipt.Curr + " at Exchange Rate: " + oDeptReq.oReceipt.ExchRate;
                            oLogMsg.logMsg("ADD_DEPT_MANUAL_RECEIPT: " + sMsg, LogItemSeverity.INFORM);

                            // Queues a DEPT stat item for the deposit source with Type PENDING and
                            // Direct ADD. Its Amt is the fee-reduced AmtUSD before the division by
                            // the rate, and Amt_Old is 0.
                            TRX_STAT_DEPT_SRC objNew = new TRX_STAT_DEPT_SRC();
                            objNew.Type = (int)STATUS.PENDING;
                            objNew.Amt = AmtUSD;
                            objNew.Amt_Old = 0;
                            objNew.Direct = (int)DIRECT.ADD;
                            objNew.DeptID = oDeptReq.oReceipt.DeptSourceID;

                            TRX_CRM_STAT objUptStat = new TRX_CRM_STAT();

                            objUptStat.oStat = TRX_STAT_TYPE.DEPT;
                            objUptStat.objStat = objNew;

                            quCRM_Stat.Enqueue(objUptStat);
                            oLogMsg.logMsg("ADD_DEPT_MANUAL_RECEIPT: ADD to Stat Queue been done ", LogItemSeverity.INFORM);
                        }
                    }
                    else
                    {
                        // No row is inserted and Result stays false; the reason only reaches the
                        // log.
                        string sMsg = "Invalid exchange rate " + ExchRate;
                        oLogMsg.logMsg("ADD_DEPT_MANUAL_RECEIPT: " + sMsg, LogItemSeverity.INFORM);
                    }
                }
                catch (Exception excp)
                {
                    oLogMsg.logMsg("ADD_DEPT_MANUAL_RECEIPT: " + excp.Message.ToString(), LogItemSeverity.ERROR);
                }
            }
            catch (Exception excp)
            {
                oLogMsg.logMsg("ADD_DEPT_MANUAL_RECEIPT: " + excp.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oResp;
        }

        /// <summary>
        /// Applies an admin's decision to a PENDING receipt found by PayID. For ACCEPTED it first
        /// moves the money and writes the new status only if that succeeds. When Wallet_Account is
        /// 1 the money goes to the user's tag "0" wallet, and when it is 2 to the trading account
        /// in oStatus.Account. Any other status is written without moving money. After the write it
        /// queues a DEPT stat item and mails the receipt's user for ACCEPTED or REJECTED.
        /// </summary>
        public Ret_BOOL UPDATE_DEPT_RECEIPT_STATUS(TRX_TRANS_RECEIPT_STATUS_v2 oStatus)
        {
            Ret_BOOL oResp = new Ret_BOOL();
            oResp.Result = false;
            try
            {
                if (oStatus == null)
                    return oResp;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                // With authentication on, a session resolving to login 0 or less is rejected with
                // 'Inavlid session key'. A positive login must equal CreatedBy.
                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oStatus.Key);
                    oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: [" + oStatus.CreatedBy + "," + oSess.Login, LogItemSeverity.INFORM);
                    if (oSess.Login > 0)
                    {
                        if (oStatus.CreatedBy != oSess.Login)
                        {
                            oResp.ERR_DEV = "Inavlid Users session ";
                            oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                            return oResp;
                        }
                    }
                    else
                    {
                        oResp.ERR_DEV = "Inavlid session key ";
                        oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: " + oResp.ERR_DEV, LogItemSeverity.ERROR);
                        return oResp;
                    }
                }

                int Dept_SourceID = 0;
                int oLoginID = 0;
                double existing_amount = 0;

                // Only a PENDING row qualifies, so a receipt that was already accepted or rejected
                // falls into 'Invalid payment request'. The user credited and mailed is the row's
                // UserID, not a value from oStatus.
                string sQry = "Select DeptSourceID, AmountUSD, UserID from tbl_Trans_Manual_Recpt_v2 with (nolock) where [PayID] = @PayID and [Status] = @Pending";

                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@PayID", SqlDbType.BigInt).Value = oStatus.PayID;
                    cmd.Parameters.Add("@Pending", SqlDbType.Int).Value = (int)STATUS.PENDING;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            // Only column 0 is tested for NULL. A NULL AmountUSD or UserID makes
                            // the conversion throw into the outer catch, and Result stays false.
                            if (!dr.IsDBNull(0))
                            {
                                Dept_SourceID = Convert.ToInt32(dr.GetValue(0));
                                existing_amount = Convert.ToDouble(dr.GetValue(1));
                                oLoginID = Convert.ToInt32(dr.GetValue(2));

                            }
                        }
                    }
                }

                long nLedgerID = 0;

                // Dept_SourceID stays 0 when no pending row was found, which sends control to the
                // 'Invalid payment request' branch.
                if (Dept_SourceID > 0)
                {
                    bool bResp = false;
                    string ac_Id = "";
                    // bResp gates the database update. It becomes true only when the money
                    // movement reports success, or directly for statuses other than ACCEPTED. An
                    // ACCEPTED request with Wallet_Account other than 1 or 2 leaves it false, so
                    // nothing is written and Result stays false.
                    if (oStatus.Status == STATUS.ACCEPTED)
                    {
                        if (oStatus.Wallet_Account == 1)
                        {
                            oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS " + oStatus.Status + " ACTION ", LogItemSeverity.INFORM);
                            // Looks up the user's wallet account with tag "0" and builds a WALLET
                            // transaction with that account as SenderID and the request's Amount.
                            // A non-empty TransRef counts as success, and its LedgerID is saved on
                            // the receipt.
                            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAcInfo = GET_USER_ACCOUNT_BY_TAG_v2(oLoginID, "0");
                            ac_Id = oAcInfo.Account;
                            STRUCT_MASTER.CMT_TRANS_REQ oTrans = new STRUCT_MASTER.CMT_TRANS_REQ();
                            oTrans.Amount = oStatus.Amount;
                            oTrans.ReceiptID = "";
                            oTrans.Remarks = "";
                            oTrans.Type = STRUCT_MASTER.CMT_TRANS_TYPE.WALLET;
                            oTrans.SenderID = oAcInfo.Account;
                            oTrans.ReceiptID = "";
                            oLogMsg.logMsg("Account " + oAcInfo.Account, LogItemSeverity.ERROR);
                            STRUCT_MASTER.CMT_TRANS_RESP oResp2 = MAKE_WALLET_TRANS_IT(oTrans);
                            oLogMsg.logMsg("TransRef " + oResp2.TransRef, LogItemSeverity.ERROR);
                            if (oResp2.TransRef.Length > 0)
                            {
                                bResp = true;
                                nLedgerID = oResp2.LedgerID;

                            }
                        }
                        if (oStatus.Wallet_Account == 2)
                        {
                            // This route relies on two caches: the account must be in
                            // ht_User_Accounts and its PlanID in ht_User_Pkg. The cached package
                            // supplies the Manager passed to MAKE_DEPOIST_BALANCE. A positive
                            // Ticket counts as success and becomes the ledger ID; any miss sets
                            // MSG_USER and leaves bResp false.
                            if (ht_User_Accounts.ContainsKey(oStatus.Account))
                            {
                                TRX_PROFILE_ACCOUNT objAct = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[oStatus.Account];
                                if (ht_User_Pkg.Contains(objAct.PlanID))
                                {

                                    TRX_ACCOUNT_PKG_GET oPkgResp = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[objAct.PlanID];
                                    TRANS_RECEIPT oResp2 = MAKE_DEPOIST_BALANCE(oStatus.Account, oStatus.Amount, oStatus.Remarks, oPkgResp.oPkg.Manager);
                                    if (oResp2.Ticket > 0)
                                    {
                                        bResp = true;
                                        nLedgerID = oResp2.Ticket;
                                        oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: Account deposit been done " + nLedgerID, LogItemSeverity.INFORM);
                                    }
                                    else
                                    {
                                        oResp.MSG_USER = "Failed to make deposit " + oStatus.Account;
                                        oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: " + oResp.MSG_USER, LogItemSeverity.ERROR);
                                    }
                                }
                                else
                                {
                                    oResp.MSG_USER = "Invalid account information " + oStatus.Account;
                                    oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: " + oResp.MSG_USER.ToString(), LogItemSeverity.ERROR);
                                }
                            }
                            else
                            {
                                oResp.MSG_USER = " Invalid account " + oStatus.Account;
                                oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: " + oResp.MSG_USER.ToString(), LogItemSeverity.ERROR);

                            }
                        }

                    }
                    else
                    {
                        // Non-ACCEPTED statuses need no money movement, so the update proceeds
                        // with nLedgerID 0.
                        bResp = true;
                        oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS " + oStatus.Status + " NO ACTION ", LogItemSeverity.INFORM);
                    }
                    if (bResp)
                    {
                        DateTime dtCreate = System.DateTime.Now.ToUniversalTime();
                        // PayID alone selects the row here, because the PENDING filter was applied
                        // in the lookup above. The timestamp is overwritten with the update time.
                        string sqry = "UPDATE tbl_Trans_Manual_Recpt_v2 SET [Status] = @Status, LedgerID = @LedgerID, [Timestamp] = @dtUpt WHERE [PayID] = @PayID ";

                        using (SqlCommand cmd = new SqlCommand(sqry, oConnection))
                        {
                            cmd.Parameters.Add("@PayID", SqlDbType.BigInt).Value = oStatus.PayID;
                            cmd.Parameters.Add("@LedgerID", SqlDbType.BigInt).Value = nLedgerID;
                            cmd.Parameters.Add("@Status", SqlDbType.Int).Value = (int)oStatus.Status;
                            cmd.Parameters.Add("@dtUpt", SqlDbType.DateTime).Value = dtCreate;
                            cmd.ExecuteNonQuery();
                            oResp.Result = true;
                            oResp.MSG_USER = "Receipt status updated sucecssfully ";

                            // Amt_Old is assigned twice, and the later assignment wins, so the
                            // queued item carries oStatus.Amount_Org. Type is the new status, and
                            // Amt is the amount from the request.
                            TRX_STAT_DEPT_SRC objNew = new TRX_STAT_DEPT_SRC();
                            objNew.Amt = oStatus.Amount;
                            objNew.Amt_Old = existing_amount;
                            objNew.DeptID = Dept_SourceID;
                            objNew.Amt_Old = oStatus.Amount_Org;
                            objNew.Direct = (int)(DIRECT.ADD);
                            objNew.Type = (int)(oStatus.Status);

                            TRX_CRM_STAT objUptStat = new TRX_CRM_STAT();

                            objUptStat.oStat = TRX_STAT_TYPE.DEPT;
                            objUptStat.objStat = objNew;

                            quCRM_Stat.Enqueue(objUptStat);

                   

                        }

                        // Maps the numeric source to the label shown in the mail; an unmatched
                        // value leaves it empty.
                        string SourceD = "";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.BANK)
                            SourceD = "BANK";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.CRYPTO)
                            SourceD = "CRYPTO";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.CASH)
                            SourceD = "CASH ";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.WALLET)
                            SourceD = "WALLET";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.GATEWAY)
                            SourceD = "GATEWAY";
                        // The profile comes from ht_User_Info, keyed by the receipt's user. A
                        // Hashtable miss returns null, and the Email access then throws into the
                        // catch after the status is already written, so Result stays true and no
                        // mail is sent.
                        TRX_PROFILE oPro = (TRX_PROFILE)ht_User_Info[oLoginID];
                        if (oStatus.Status == STATUS.ACCEPTED)
                        {
                            string Status = "SUCCESS";
                            oLogMsg.logMsg("Account  : " + ac_Id, LogItemSeverity.ERROR);

                            // Accepted and rejected mails use the WALLET_DEP_RESP template with
                            // the same placeholders and differ only in [#STATUS]. ac_Id is set
                            // only by the wallet route, so the other cases send an empty
                            // [#Walletid].
                            MAILER_PARAM oParam = new MAILER_PARAM();
                            Hashtable htBody = new Hashtable();
                            htBody.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.DEPOSIT);
                            htBody.Add("[#Walletid]", ac_Id);
                            htBody.Add("[#AMOUNT]", oStatus.Amount);
                            htBody.Add("[#SOURCE]", SourceD);
                            htBody.Add("[#STATUS]", Status);

                            oParam.lstTo = new List<string>();
                            oParam.lstCc = new List<string>();
                            oParam.lstBcc = new List<string>();
                            oParam.lstTo.Add(oPro.Email);

                            oParam.htTemplate = htBody;
                            oParam.MailType = "WALLET_DEP_RESP";
                            oParam.Dealer = 1001;

                            oMailer.MAKE_EMAIL(oParam);
                        }
                        if (oStatus.Status == STATUS.REJECTED)
                        {
                            string Status = "REJECTED";
                            oLogMsg.logMsg("Account  : " + ac_Id, LogItemSeverity.ERROR);

                            MAILER_PARAM oParam = new MAILER_PARAM();
                            Hashtable htBody = new Hashtable();
                            htBody.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.DEPOSIT);
                            htBody.Add("[#Walletid]", ac_Id);
                            htBody.Add("[#AMOUNT]", oStatus.Amount);
                            htBody.Add("[#SOURCE]", SourceD);
                            htBody.Add("[#STATUS]", Status);

                            oParam.lstTo = new List<string>();
                            oParam.lstCc = new List<string>();
                            oParam.lstBcc = new List<string>();
                            oParam.lstTo.Add(oPro.Email);

                            oParam.htTemplate = htBody;
                            oParam.MailType = "WALLET_DEP_RESP";
                            oParam.Dealer = 1001;

                            oMailer.MAKE_EMAIL(oParam);

                        }
                    }


                }
                else
                {
                    oResp.MSG_USER = "Invalid payment request ";
                    oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS " + oResp.MSG_USER.ToString() + " #" + oStatus.PayID, LogItemSeverity.ERROR);
                }
            }
            catch (Exception excp)
            {

                oLogMsg.logMsg("UPDATE_DEPT_RECEIPT_STATUS: " + excp.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oResp;
        }

        /// <summary>
        /// Applies a status to a PENDING receipt found by PayID. For ACCEPTED it always credits the
        /// user's tag "0" wallet with a DEPOSIT transaction, and for REJECTED it lowers the user's
        /// pending total before mailing. Unlike UPDATE_DEPT_RECEIPT_STATUS, it neither checks a
        /// session key nor updates the timestamp, and it queues no stat item.
        /// </summary>
        public Ret_BOOL UPDATE_DEPT_RECEIPT(TRX_TRANS_RECEIPT_STATUS oStatus)
        {
            Ret_BOOL oResp = new Ret_BOOL();
            oResp.Result = false;
            try
            {
                if (oStatus == null)
                    return oResp;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                int count = 0;
                // count(*) with max(UserID) always returns one row. count shows whether a pending
                // receipt exists, and max gives its user. That user replaces oStatus.UserID, so
                // the wallet lookup, mail and pending update all follow the receipt's owner.
                string sQry = "Select count(*), max([UserID]) from tbl_Trans_Manual_Recpt_v2 with (nolock) where [PayID] = @PayID and [Status] = @Pending";

                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@PayID", SqlDbType.BigInt).Value = oStatus.PayID;
                    cmd.Parameters.Add("@Pending", SqlDbType.Int).Value = (int)STATUS.PENDING;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                count = Convert.ToInt32(dr.GetValue(0));
                                if (count > 0)
                                    oStatus.UserID = Convert.ToInt32(dr.GetValue(1)); //the receipt's own user
                            }
                        }
                    }
                }
                long nLedgerID = 0;

                if (count > 0)
                {
                    bool bResp = false;
                    string ac_Id = "";
                    // The account is resolved before the status branch, so ac_Id is also available
                    // for the rejection mail.
                    STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAcInfo = GET_USER_ACCOUNT_BY_TAG_v2(oStatus.UserID, "0");
                    ac_Id = oAcInfo.Account;
                    if (oStatus.Status == STATUS.ACCEPTED)
                    {
                        STRUCT_MASTER.CMT_TRANS_REQ oTrans = new STRUCT_MASTER.CMT_TRANS_REQ();
                        oTrans.Amount = oStatus.Amount;
                        oTrans.ReceiptID = "";
                        oTrans.Remarks = "";
                        // Uses the DEPOSIT transaction type, where UPDATE_DEPT_RECEIPT_STATUS uses
                        // WALLET for its wallet route. A non-empty TransRef counts as success.
                        oTrans.Type = STRUCT_MASTER.CMT_TRANS_TYPE.DEPOSIT;
                        oLogMsg.logMsg("TYPE DEPOSIT", LogItemSeverity.ERROR);
                        oTrans.SenderID = oAcInfo.Account;
                        oTrans.ReceiptID = "";
                        oLogMsg.logMsg("Account " + oAcInfo.Account, LogItemSeverity.ERROR);
                        STRUCT_MASTER.CMT_TRANS_RESP oResp2 = MAKE_WALLET_TRANS_IT(oTrans);
                        oLogMsg.logMsg("TransRef " + oResp2.TransRef, LogItemSeverity.ERROR);
                        if (oResp2.TransRef.Length > 0)
                        {
                            bResp = true;
                            nLedgerID = oResp2.LedgerID;

                        }
                    }
                    else
                        bResp = true;

                    if (bResp)
                    {
                        string sqry = "UPDATE tbl_Trans_Manual_Recpt_v2 SET [Status] = @Status, LedgerID = @LedgerID WHERE [PayID] = @PayID ";

                        using (SqlCommand cmd = new SqlCommand(sqry, oConnection))
                        {
                            cmd.Parameters.Add("@PayID", SqlDbType.BigInt).Value = oStatus.PayID;
                            cmd.Parameters.Add("@LedgerID", SqlDbType.BigInt).Value = nLedgerID;
                            cmd.Parameters.Add("@Status", SqlDbType.Int).Value = (int)oStatus.Status;
                            cmd.ExecuteNonQuery();
                            oResp.Result = true;
                            oResp.MSG_USER = "Receipt status updated sucecssfully ";
                        }

                        string SourceD = "";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.BANK)
                            SourceD = "BANK";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.CRYPTO)
                            SourceD = "CRYPTO";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.CASH)
                            SourceD = "CASH ";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.WALLET)
                            SourceD = "WALLET";
                        if (oStatus.Source == (int)CMT_DEPT_SOURCE.GATEWAY)
                            SourceD = "GATEWAY";
                        // Same cache lookup as in UPDATE_DEPT_RECEIPT_STATUS. A missing profile
                        // throws after the status write, leaving Result true and sending no mail.
                        TRX_PROFILE oPro = (TRX_PROFILE)ht_User_Info[oStatus.UserID];
                        if (oStatus.Status == STATUS.ACCEPTED)
                        {
                            string Status = "SUCCESS";
                            oLogMsg.logMsg("Account  : " + ac_Id, LogItemSeverity.ERROR);

                            MAILER_PARAM oParam = new MAILER_PARAM();
                            Hashtable htBody = new Hashtable();
                            htBody.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.DEPOSIT);
                            htBody.Add("[#Walletid]", ac_Id);
                            htBody.Add("[#AMOUNT]", oStatus.Amount);
                            htBody.Add("[#SOURCE]", SourceD);
                            htBody.Add("[#STATUS]", Status);

                            oParam.lstTo = new List<string>();
                            oParam.lstCc = new List<string>();
                            oParam.lstBcc = new List<string>();
                            oParam.lstTo.Add(oPro.Email);

                            oParam.htTemplate = htBody;
                            oParam.MailType = "WALLET_DEP_RESP";
                            oParam.Dealer = 1001;

                            oMailer.MAKE_EMAIL(oParam);
                        }
                        if (oStatus.Status == STATUS.REJECTED)
                        {
                            // Subtracts oStatus.Amount from the user's Pending value before the
                            // mail is built. The returned Ret_BOOL is not inspected, so the mail
                            // goes out either way.
                            UPDATE_REQ_AMOUNT(oStatus.Amount, oStatus.UserID);

                            string Status = "REJECTED";
                            oLogMsg.logMsg("Account  : " + ac_Id, LogItemSeverity.ERROR);

                            MAILER_PARAM oParam = new MAILER_PARAM();
                            Hashtable htBody = new Hashtable();
                            htBody.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.DEPOSIT);
                            htBody.Add("[#Walletid]", ac_Id);
                            htBody.Add("[#AMOUNT]", oStatus.Amount);
                            htBody.Add("[#SOURCE]", SourceD);
                            htBody.Add("[#STATUS]", Status);

                            oParam.lstTo = new List<string>();
                            oParam.lstCc = new List<string>();
                            oParam.lstBcc = new List<string>();
                            oParam.lstTo.Add(oPro.Email);

                            oParam.htTemplate = htBody;
                            oParam.MailType = "WALLET_DEP_RESP";
                            oParam.Dealer = 1001;

                            oMailer.MAKE_EMAIL(oParam);

                        }
                    }


                }
                else
                {
                    oResp.MSG_USER = "Invalid payment request ";
                    oLogMsg.logMsg("UPDATE_DEPT_RECEIPT " + oResp.MSG_USER.ToString() + " #" + oStatus.PayID, LogItemSeverity.ERROR);
                }
            }
            catch (Exception excp)
            {

                oLogMsg.logMsg("UPDATE_DEPT_RECEIPT: " + excp.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oResp;
        }

        /// <summary>
        /// Lowers the Pending column of the user's tag '0' row in tbl_User_Account_Lmt and then
        /// resyncs that user's wallet cache. It reads the value, computes the new one in memory and
        /// writes it back with a second command.
        /// </summary>
        public Ret_BOOL UPDATE_REQ_AMOUNT(double Amount, int UserID)
        {
            Ret_BOOL oResp = new Ret_BOOL();
            try
            {


                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                double Pending = 0;
                string sQry = "Select [Pending] from tbl_User_Account_Lmt with (nolock) where [LoginId] = @UserID and [Tag] = '0'";

                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@UserID", SqlDbType.Int).Value = UserID;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // If no row exists, Pending stays 0 and the later UPDATE matches no row.
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                Pending = Convert.ToDouble(dr.GetValue(0));
                            }
                        }
                    }
                }

                // Example: Pending 500 and Amount 200 store 300. Nothing stops the result from
                // going negative when Amount exceeds Pending.
                double total_Pending = Pending - Amount;

                string qry = "UPDATE tbl_User_Account_Lmt SET [Pending] = @total_Pending where [LoginId] = @UserID and [Tag] = '0' ";

                using (SqlCommand cmd = new SqlCommand(qry, oConnection))
                {
                    cmd.Parameters.Add("@UserID", SqlDbType.BigInt).Value = UserID;
                    cmd.Parameters.Add("@total_Pending", SqlDbType.Decimal).Value = total_Pending;

                    cmd.ExecuteNonQuery();
                    oResp.Result = true;
                }
                // Runs only when both commands completed, because an exception jumps to the catch
                // and skips the cache sync.
                SYNC_WALLET_CACHE(UserID);
            }
            catch (Exception excp)
            {

                oLogMsg.logMsg("UPDATE_DEPT_RECEIPT: " + excp.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oResp;
        }

        /// <summary>
        /// Saves the limit through oWalletAPI. Only when that reports success does it resync the
        /// wallet cache, both by AccountID and by Profile. The wallet API's result is returned
        /// either way.
        /// </summary>
        public Ret_BOOL ADD_EDIT_USER_RISK(STRUCT_MASTER.CMT_USER_RISK_LMT oRiskLMT)
        {
            Ret_BOOL oRet = oWalletAPI.ADD_EDIT_USER_RISK(oRiskLMT);
            if (oRet.Result)
            {
                SYNC_WALLET_CACHE(oRiskLMT.AccountID, null);
                SYNC_WALLET_CACHE(oRiskLMT.Profile);
            }
            return oRet;
        }


        /// <summary>
        /// Lists every tbl_User_Account_Lmt row for a login. It does not call InitializeDB, so
        /// oConnection must already be open. A Profile outside the int range makes Convert.ToInt32
        /// throw, and the caught error returns an empty list.
        /// </summary>
        public List<STRUCT_MASTER.CMT_USER_ACCOUNT_INFO> GET_USER_ACCOUNT_BY_ID(long Profile)
        {

            List<STRUCT_MASTER.CMT_USER_ACCOUNT_INFO> lstResp = new List<STRUCT_MASTER.CMT_USER_ACCOUNT_INFO>();
            try
            {
                int ProfileID = Convert.ToInt32(Profile);
                string sQry;
                sQry = "Select [LoginId],[Account],[Tag],[Currency],[Balance],[Pending] from tbl_User_Account_Lmt with (nolock) where LoginId =@UserId";

                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@UserId", SqlDbType.Int).Value = ProfileID;
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Rows with a NULL LoginId are skipped. A NULL in Balance or Pending
                            // throws and ends the loop, and the method returns the rows collected
                            // so far.
                            if (!dr.IsDBNull(0))
                            {
                                STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oResp = new STRUCT_MASTER.CMT_USER_ACCOUNT_INFO();
                                oResp.Login = Convert.ToInt32(dr.GetValue(0));
                                oResp.Account = Convert.ToString(dr.GetValue(1));
                                oResp.Tag = Convert.ToString(dr.GetValue(2));
                                oResp.Currency = Convert.ToString(dr.GetValue(3));
                                oResp.Balance = Convert.ToDouble(dr.GetValue(4));
                                oResp.Pending = Convert.ToDouble(dr.GetValue(5));
                                oResp.Profile = Convert.ToInt32(Profile);

                                // Email is filled only when the profile is in the ht_User_Info
                                // cache; otherwise that field is left unset.
                                if (ht_User_Info.Contains(ProfileID))
                                {

                                    TRX_PROFILE oPro = (TRX_PROFILE)ht_User_Info[ProfileID];

                                    oResp.Email = oPro.Email;


                                }

                                lstResp.Add(oResp);
                            }
                        }
                    }
                }
            }
            catch (Exception excp)
            {
                oLogMsg.logMsg("GET_USER_ACCOUNT_BY_ID: " + excp.Message.ToString(), LogItemSeverity.ERROR);
            }
            return lstResp;
        }



        /// <summary>
        /// Passed straight to oWalletAPI, with no connection or session handling here.
        /// </summary>
        public STRUCT_MASTER.CMT_USER_LEDGER_ALL GET_USER_LEDGER_INSTANT(STRUCT_MASTER.CMT_FILTER_LEDGER oFilter)
        {
            return oWalletAPI.GET_USER_LEDGER_INSTANT(oFilter);
        }

        /// <summary>
        /// Returns an empty list for a null filter, or, with authentication on, when the session
        /// login differs from CreatedBy. Otherwise the list comes from oWalletAPI.GET_USER_RISK,
        /// and an exception there also yields an empty list.
        /// </summary>
        public List<STRUCT_MASTER.CMT_USER_RISK_LMT> GET_USER_RISK(STRUCT_MASTER.CMT_ADM_PARAM_FILTER oFilterObj)
        {
            List<STRUCT_MASTER.CMT_USER_RISK_LMT> lstResp = new List<STRUCT_MASTER.CMT_USER_RISK_LMT>();

            try
            {
                if (oFilterObj == null)
                    return lstResp;
                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();
                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oFilterObj.Key);
                    if (oFilterObj.CreatedBy != oSess.Login)
                    {
                        oLogMsg.logMsg("ADD_CRM_MANAGER: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return lstResp;
                    }
                }
                lstResp = oWalletAPI.GET_USER_RISK(oFilterObj);

            }
            catch (Exception excp)
            {

                oLogMsg.logMsg("GET_USER_RISK: " + excp.Message, LogItemSeverity.ERROR);

            }
            return lstResp;
        }

        /// <summary>
        /// Forwarded to oWalletAPI as is, without the null and session checks GET_USER_RISK
        /// applies.
        /// </summary>
        public List<STRUCT_MASTER.CMT_USER_RISK_LMT> GET_USER_RISK_BY_CURR(STRUCT_MASTER.CMT_ADM_PARAM_FILTER oFilterObj)
        {
            return oWalletAPI.GET_USER_RISK_BY_CURR(oFilterObj);
        }
        /// <summary>
        /// Forwarded to oWalletAPI. Unlike the limit updates, no wallet cache resync follows.
        /// </summary>
        public Ret_BOOL UPDATE_USER_RISK_STATUS(STRUCT_MASTER.CMT_PARAM_USER_STATUS oUserStatus)
        {
            return oWalletAPI.UPDATE_USER_RISK_STATUS(oUserStatus);
        }

        /// <summary>
        /// On success, resyncs only the AccountID cache entry, not the profile entry that
        /// ADD_EDIT_USER_RISK also refreshes.
        /// </summary>
        public Ret_BOOL UPDATE_USER_RISK_LIMIT(STRUCT_MASTER.CMT_ADM_LMT oADMLmt)
        {
            Ret_BOOL oRet = oWalletAPI.UPDATE_USER_RISK_LIMIT(oADMLmt);
            if (oRet.Result) SYNC_WALLET_CACHE(oADMLmt.AccountID, null);
            return oRet;
        }


        /// <summary>
        /// Goes straight to oWalletAPI; the receipt methods above call GET_USER_ACCOUNT_BY_TAG_v2
        /// instead.
        /// </summary>
        public STRUCT_MASTER.CMT_USER_ACCOUNT_INFO GET_USER_ACCOUNT_BY_TAG(int Profile, string Tag)
        {
            return oWalletAPI.GET_USER_ACCOUNT_BY_TAG(Profile, Tag);
        }




        /// <summary>
        /// Ledger entries are added only through oWalletAPI, and its result is returned unchanged.
        /// </summary>
        public Ret_BIGINT_W ADD_USER_LEDGER(STRUCT_MASTER.CMT_USER_TRANS oLedgE)
        {


            return oWalletAPI.ADD_USER_LEDGER(oLedgE);
        }

        /// <summary>
        /// Forwarded to oWalletAPI with the filter as given.
        /// </summary>
        public STRUCT_MASTER.CMT_ADM_USER_TRANS_ALL GET_ADM_USER_TRANS(STRUCT_MASTER.WLT_FILTER_INFO oFilter)
        {
            return oWalletAPI.GET_ADM_USER_TRANS(oFilter);
        }

        /// <summary>
        /// Key, LedgerId and Status go to oWalletAPI unchanged; no cache resync happens here.
        /// </summary>
        public Ret_BOOL UPDATE_LEDGER_ENTRY_STATUS(string Key, int LedgerId, STRUCT_MASTER.CMT_STATUS Status)
        {
            return oWalletAPI.UPDATE_LEDGER_ENTRY_STATUS(Key, LedgerId, Status);
        }

        /// <summary>
        /// Deletion is handled entirely by oWalletAPI, which receives the Key alongside the ledger
        /// ID.
        /// </summary>
        public Ret_BOOL DEL_LEDGER_ENTRY(string Key, int LedgerId)
        {
            return oWalletAPI.DEL_LEDGER_ENTRY(Key, LedgerId);
        }

        /// <summary>
        /// Forwarded to oWalletAPI, which returns the result as is.
        /// </summary>
        public Ret_BOOL ADD_ADM_ACCOUNT_TYPE(STRUCT_MASTER.CMT_ADM_ACT_TYPE oAccountType)
        {
            return oWalletAPI.ADD_ADM_ACCOUNT_TYPE(oAccountType);
        }



    }
}
