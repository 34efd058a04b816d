/*
 * Handles manual withdrawal requests, wallet transfers, ledger reads and IB commission lookups for
 * the partial Bravifen class. All of these methods share the oConnection SQL connection and call
 * InitializeDB when it is not open. The two status updaters read a pending request, move money if
 * the new status calls for it, then write the status and send a WALLET_WITHDRAW_RESP mail. The
 * money step is a wallet transfer, a wallet or MT5 refund, or a tbl_WDraw_Confirm row, which
 * GET_WDRAW_REQ_TRANS later reads back. The wallet, ledger and commission methods check the
 * session key through oAuthenticateObj when oAuthenticate is ENABLE, then delegate to oWalletAPI
 * or oCommissionLib. Every method except ADD_IB_COMM catches all exceptions, logs them through
 * oLogMsg and returns whatever result it has built so far.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Claims;
namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Moves one request in tbl_WDraw_Manual_Req2 from pending to the caller's status. On
        /// ACCEPT it records a confirm row. On REJECT it refunds the stored amount to the wallet or
        /// to the MT5 account, chosen by the row's WLT_BAL. It writes the new status and mails the
        /// user only when that money step succeeds.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_WDRAW_REQ_STATUS_v2(StructCRMLib.WDRAW_TRANS_STATUS Status)
        {
            StructNxLib.Ret_BOOL RetValue = new StructNxLib.Ret_BOOL();
            try
            {
                // Result starts false and turns true only after the status UPDATE runs, so every
                // early exit and every caught exception before that point reports failure.
                RetValue.Result = false;
                // A null request returns at once, with Result false and MSG_USER left unset.
                if (Status == null) return RetValue;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                // This seeds the user from the caller, but the reader replaces it with the row's
                // own UserID when the request exists. Refunds, the profile lookup and the mail
                // therefore target the request's owner, not the user the caller named.
                int iUserID = Convert.ToInt32(Status.UserID);
                #region Get Wdraw Req and Update Status
                int iReqID = 0;
                int iReqSource = 0;
                int iReqStatus = 0;
                long Account = 0;
                int WLT_BAL = 0;
                double Amount = 0;
                string Reference = "";
                // Reads the request's fields with nolock, from the _Req2 table rather than the
                // tbl_WDraw_Manual_Req table used by the other readers and the first-version
                // updater.
                string sqlText = "Select [WD_ID], [Source], Account, [WLT_BAL], [Amount], [Reference], [Status], [UserID] from tbl_WDraw_Manual_Req2" +
                    " with (nolock) where [WD_ID] =@ReqID";

                using (SqlCommand DBCmd = new SqlCommand(sqlText, oConnection))
                {
                    #region Input params
                    DBCmd.Parameters.Add("@ReqID", Status.ReqID);
                    #endregion
                    using (var DBReader = DBCmd.ExecuteReader())
                    {
                        if (DBReader.Read())
                        {
                            // If no row matches, or WD_ID is null, iReqID stays 0. The request is
                            // then reported as "Invalid Request Id" and nothing is changed.
                            if (!DBReader.IsDBNull(0))
                            {
                                iReqID = Convert.ToInt32(DBReader.GetValue(0));
                                iReqSource = Convert.ToInt32(DBReader.GetValue(1));
                                Account = Convert.ToInt64(DBReader.GetValue(2));
                                // WLT_BAL picks the refund path in the REJECT branch: 1 refunds to
                                // the wallet, 2 refunds to the MT5 account, and any other value
                                // refunds nothing.
                                WLT_BAL = Convert.ToInt32(DBReader.GetValue(3));
                                Amount = Convert.ToDouble(DBReader.GetValue(4));
                                Reference = Convert.ToString(DBReader.GetValue(5));
                                iReqStatus = Convert.ToInt32(DBReader.GetValue(6));
                                iUserID = Convert.ToInt32(DBReader.GetValue(7));
                            }
                        }
                    }
                }
                #endregion
                // Only a request still in PENDING is acted on. An already accepted or rejected
                // request falls to the "Invalid Request Id" branch, so a repeated call cannot
                // refund or confirm it twice.
                if (iReqID > 0 && iReqStatus == (int)StructNxLib.STATUS.PENDING)
                {
                    bool bCanUpdate = false;
                    // ACCEPT here moves no money. It writes a tbl_WDraw_Confirm row with LedgerID
                    // 0, empty Remarks and Reference, and the caller's Status.Amount, not the
                    // Amount stored on the request.
                    if (Status.Status == StructNxLib.STATUS.ACCEPT)
                    {
                        #region Wallet to MT5 transfer
                        int LedgerID = 0;
                        string sRemarks = "";
                        bCanUpdate = true;
                        DateTime dtActive = DateTime.Now.ToUniversalTime();
                        string sqlTextLedger = "Insert into tbl_WDraw_Confirm ([ReqID], [LedgerID], [Amount], [Remarks], [Reference], [CreatedON])";
                        sqlTextLedger += "values(@ReqID,@LedgerID,@Amount,@Remarks,@TransRef,@dtTime)";

                        using (SqlCommand DBCmd = new SqlCommand(sqlTextLedger, oConnection))
                        {
                            #region Insert Trans confirm
                            DBCmd.Parameters.Add("@ReqID", Status.ReqID);
                            DBCmd.Parameters.Add("@LedgerID", LedgerID);
                            DBCmd.Parameters.Add("@Amount", Status.Amount);
                            DBCmd.Parameters.Add("@Remarks", sRemarks);
                            DBCmd.Parameters.Add("@TransRef", sRemarks);
                            DBCmd.Parameters.Add("@dtTime", dtActive);
                            #endregion
                            // The confirm row is committed before the status UPDATE further down,
                            // as a separate command. If the UPDATE later throws, the confirm row
                            // stays while the request remains pending.
                            DBCmd.ExecuteNonQuery();
                        }
                        bCanUpdate = true;
                        #endregion
                    }
                    // REJECT hands the stored Amount back, and only after a successful refund does
                    // bCanUpdate let the status change go through.
                    if (Status.Status == StructNxLib.STATUS.REJECT)
                    {
                        #region  Wallet Refund
                        if (WLT_BAL == 1)
                        {
                            // Takes the user's account tagged "0" as the sender of the refund
                            // transaction, and the stored request Amount as its value.
                            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccInfo = GET_USER_ACCOUNT_BY_TAG_v2(iUserID, "0");
                            STRUCT_MASTER.CMT_TRANS_REQ oTransReq = new STRUCT_MASTER.CMT_TRANS_REQ();
                            oTransReq.Amount = Amount;
                            oTransReq.ReceiptID = "";
                            oTransReq.Remarks = "";
                            // The refund is sent as CMT_TRANS_MULTI with empty receipt and
                            // remarks. ReceiptID is assigned empty twice, before and after
                            // SenderID.
                            oTransReq.Type = STRUCT_MASTER.CMT_TRANS_TYPE.CMT_TRANS_MULTI;
                            oTransReq.SenderID = oAccInfo.Account;
                            oTransReq.ReceiptID = "";
                            oLogMsg.logMsg("GET_ADM_WDRAW_REQ_v2: Account " + oAccInfo.Account.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                            STRUCT_MASTER.CMT_TRANS_RESP DepResp = MAKE_WALLET_TRANS_IT(oTransReq);
                            oLogMsg.logMsg("GET_ADM_WDRAW_REQ_v2: TransRef " + DepResp.TransRef.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                            // Success is judged only by a non-empty TransRef. An empty one leaves
                            // bCanUpdate false, so the request stays pending, Result stays false
                            // and MSG_USER is not set, which lets the reject be retried.
                            if (DepResp.TransRef.Length > 0)
                            {
                                bCanUpdate = true;
                                oLogMsg.logMsg("MAKE_DEPOIST_BALANCE: Refund done for " + DepResp.TransRef.ToString(), StructNxLib.LogItemSeverity.LOG_HIGH);
                            }
                        }
                        #endregion
                        #region  MT5 Refund
                        if (WLT_BAL == 2)
                        {
                            // The MT5 refund relies on two in-memory caches: ht_User_Accounts
                            // keyed by the MT5 account number and ht_User_Pkg keyed by the
                            // account's PlanID. A miss in either sets MSG_USER, logs it, and keeps
                            // the request pending.
                            if (ht_User_Accounts.Contains(Account))
                            {
                                StructCRMLib.TRX_PROFILE_ACCOUNT oAccInfo = (StructCRMLib.TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];
                                if (ht_User_Pkg.Contains(oAccInfo.PlanID))
                                {
                                    StructCRMLib.TRX_ACCOUNT_PKG_GET oAccPkg = (StructCRMLib.TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oAccInfo.PlanID];
                                    // Deposits the stored Amount back through the package's
                                    // Manager, with a comment built from the request Reference.
                                    // For example, Reference "W77" gives "Refund from CRM #W77".
                                    StructNxLib.TRANS_RECEIPT TransRes = oMT5Manager.MAKE_DEPOIST_BALANCE(Account, Amount, "Refund from CRM #" + Convert.ToString(Reference), oAccPkg.oPkg.Manager);
                                    // A ticket above 0 counts as a completed deposit. Anything
                                    // else leaves the request pending and returns the failure text
                                    // in MSG_USER.
                                    if (TransRes.Ticket > 0)
                                    {
                                        bCanUpdate = true;
                                        oLogMsg.logMsg("MAKE_DEPOIST_BALANCE: Refund done for " + iUserID.ToString(), StructNxLib.LogItemSeverity.LOG_HIGH);
                                    }
                                    else
                                    {
                                        RetValue.MSG_USER = "Failed to make refund from " + iUserID.ToString() + " :account " + Account.ToString();
                                        oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS_v2: " + RetValue.MSG_USER, StructNxLib.LogItemSeverity.LOG_HIGH);
                                    }
                                }
                                else
                                {
                                    RetValue.MSG_USER = "Invalid account package information ";
                                    oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS_v2: " + RetValue.MSG_USER, StructNxLib.LogItemSeverity.LOG_HIGH);
                                }
                            }
                            else
                            {
                                RetValue.MSG_USER = "Invalid account " + Account.ToString();
                                oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS_v2: " + RetValue.MSG_USER, StructNxLib.LogItemSeverity.LOG_HIGH);
                            }
                        }// MT5 Refund

                        #endregion
                    }
                    // bCanUpdate is true only after the ACCEPT insert or a successful refund. A
                    // PENDING or unknown target status, or a WLT_BAL other than 1 or 2, skips the
                    // UPDATE and the mail and returns Result false.
                    if (bCanUpdate)
                    {
                        string sqlTextUpdate = "UPDATE tbl_WDraw_Manual_Req2 SET [Status] = @Status where [WD_ID] =@ReqID";

                        using (SqlCommand DBCmd = new SqlCommand(sqlTextUpdate, oConnection))
                        {
                            #region Update Status
                            DBCmd.Parameters.Add("@ReqID", Status.ReqID);
                            DBCmd.Parameters.Add("@Status", (int)Status.Status);
                            #endregion
                            DBCmd.ExecuteNonQuery();
                            // Result and the success message are set before the mail section. If
                            // the user is missing from ht_User_Info, reading Email throws; the
                            // catch logs it, but the caller still sees Result true because the
                            // status is already written.
                            RetValue.Result = true;
                            RetValue.MSG_USER = "Status Updated Successfully ";
                            StructCRMLib.TRX_PROFILE oProfileInfo = (StructCRMLib.TRX_PROFILE)ht_User_Info[iUserID];

                            #region Sending Mail
                            // The account is fetched again here, only to fill the mail's
                            // [#Walletid] placeholder.
                            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccInfo = GET_USER_ACCOUNT_BY_TAG_v2(iUserID, "0");

                            string sAccount = oAccInfo.Account;
                            string Reqstatus = "";
                            // Maps the new status to mail text. A status matching none of the
                            // three leaves the text empty.
                            if (Status.Status == StructNxLib.STATUS.ACCEPT)
                                Reqstatus = "SUCCESS";
                            if (Status.Status == StructNxLib.STATUS.PENDING)
                                Reqstatus = "PENDING";
                            if (Status.Status == StructNxLib.STATUS.REJECT)
                                Reqstatus = "REJECTED";
                            string strType = "";
                            // The source label comes from the request's stored Source column. An
                            // index that matches no listed source leaves strType empty in the
                            // mail.
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.BANK)
                                strType = "BANK";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.CRYPTO)
                                strType = "CRYPTO";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.CASH)
                                strType = "CASH ";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.WALLET)
                                strType = "WALLET";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.GATEWAY)
                                strType = "GATEWAY";

                            StructNxLib.MAILER_PARAM sMailParam = new StructNxLib.MAILER_PARAM();
                            // Template placeholders for the mail. In this version [#AMOUNT] is the
                            // stored request Amount, while the first-version updater sends the
                            // caller's Status.Amount.
                            Hashtable ht = new Hashtable();
                            ht.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.CMT_TRANS_WITHDRAW_MANUAL);
                            ht.Add("[#Walletid]", sAccount);
                            ht.Add("[#AMOUNT]", Amount);
                            ht.Add("[#SOURCE]", strType);
                            ht.Add("[#STATUS]", Reqstatus);
                            sMailParam.lstTo = new System.Collections.Generic.List<string>();
                            sMailParam.lstCc = new System.Collections.Generic.List<string>();
                            sMailParam.lstBcc = new System.Collections.Generic.List<string>();
                            sMailParam.lstTo.Add(oProfileInfo.Email);

                            sMailParam.htTemplate = ht;
                            sMailParam.MailType = "WALLET_WITHDRAW_RESP";
                            sMailParam.Dealer = 1001;
                            // The mail goes out after the status is committed. A mailer exception
                            // is caught below without undoing the UPDATE.
                            oMailer.MAKE_EMAIL(sMailParam);
                            #endregion
                        }
                    }
                }
                else
                {
                    RetValue.MSG_USER = "Invalid Request Id ";
                    oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS " + RetValue.MSG_USER.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                }
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);

            }
            return RetValue;
        }
        /// <summary>
        /// Returns a total count for the date and status filter, plus one page of matching requests
        /// joined to tbl_Users for name and email. The page is gathered separately for each profile
        /// in oFilter.lstProfile.
        /// </summary>
        public StructCRMLib.WDRAW_REQ_ADM_GET_ALL GET_ADM_WDRAW_REQ(StructCRMLib.ADM_USERID_FILTER oFilter)
        {
            StructCRMLib.WDRAW_REQ_ADM_GET_ALL RetValue = new StructCRMLib.WDRAW_REQ_ADM_GET_ALL();
            // The list is created before the try block, so callers get an empty, non-null list on
            // a null filter, an exception, or no matches.
            RetValue.lst_Wdraw = new System.Collections.Generic.List<StructCRMLib.WDRAW_REQ_ADM_GET>();
            try
            {
                if (oFilter == null) return RetValue;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                #region Get count
                // The count ignores lstProfile and the row window. It is the total for the date
                // range and status filter across every user.
                string sqlCountText = "Select count(*) from tbl_WDraw_Manual_Req oReq with (nolock),tbl_Users oUser with (nolock) where oReq.[UserID] =oUser.[ProfileId] AND ";
                // Both date bounds are exclusive, so a request created exactly at dtFrom or dtTo
                // is neither counted nor listed.
                sqlCountText += " oReq.CreatedOn > @dtFrom and oReq.CreatedOn < @dtTo  ";
                // A filter Status of 1 keeps only status 1, and 2 keeps every status except 1. Any
                // other value applies no status filter, and @Status is bound only in the first
                // case.
                if (oFilter.Status == 1)
                    sqlCountText += " and oReq.[Status] = @Status";
                if (oFilter.Status == 2)
                    sqlCountText += " and oReq.[Status] not in(1) ";
                using (SqlCommand DBCmd = new SqlCommand(sqlCountText, oConnection))
                {
                    #region Input params

                    if (oFilter.Status == 1)
                        DBCmd.Parameters.Add("@Status", oFilter.Status);
                    DBCmd.Parameters.Add("@dtFrom", oFilter.dtFrom);
                    DBCmd.Parameters.Add("@dtTo", oFilter.dtTo);

                    #endregion
                    using (var DBReader = DBCmd.ExecuteReader())
                    {
                        if (DBReader.Read())
                        {
                            if (!DBReader.IsDBNull(0))
                            {

                                RetValue.Count = Convert.ToInt32(DBReader[0]);
                            }

                        }
                    }
                }
                #endregion
                #region Get data
                // Runs one query per profile entry. An empty lstProfile returns no rows although
                // Count is still filled. Duplicate entries return duplicate rows, and each query's
                // rows are appended in list order.
                for (int i = 0; i < oFilter.lstProfile.Count; i++)
                {
                    // A ProfileId of 0 or below drops the user condition, so such an entry pages
                    // through every user's requests.
                    int ProfileId = Convert.ToInt32(oFilter.lstProfile[i]);
                    // ROW_NUMBER sorts newest first, and each per-profile query numbers its own
                    // rows from 1.
                    string sqlText = "SELECT * FROM(SELECT ROW_NUMBER() OVER(ORDER BY oReq.CreatedOn desc) RowNr, oReq.[WD_ID], oReq.[Source], oReq.[Amount], oReq.[Reserve1], oReq.[Reserve2], oReq.[Reserve3], oReq.[Reserve4], " +
                        " oReq.[Reserve5], oReq.[Reserve6], oReq.[Reserve7], oReq.[Reserve8], oReq.[Status], oReq.[CreatedOn], oUser.[First],oUser.[Email],oReq.[Reference],oReq.[UserID] " +
                        " from tbl_WDraw_Manual_Req oReq with (nolock),tbl_Users oUser with (nolock) where oReq.[UserID] =oUser.[ProfileId] and oReq.CreatedOn > @dtFrom and oReq.CreatedOn < @dtTo";

                    if (oFilter.Status == 1)
                        sqlText += " and oReq.[Status] = @Status";
                    if (oFilter.Status == 2)
                        sqlText += " and oReq.[Status] not in(1) ";
                    if (ProfileId > 0)
                        sqlText += " and oReq.UserID =@UserId ";
                    // BETWEEN is inclusive, and Maxcount is the last row number, not a row count.
                    // Initial 1 with Maxcount 20 yields rows 1 to 20, and Initial 21 with Maxcount
                    // 40 yields the next 20. This window applies per profile, so two profiles can
                    // return up to 40 items.
                    sqlText += " ) t WHERE RowNr BETWEEN " + oFilter.Initial.ToString() + " AND " + oFilter.Maxcount.ToString();

                    using (SqlCommand DBCmd = new SqlCommand(sqlText, oConnection))
                    {
                        #region Input params

                        if (oFilter.Status == 1)
                            DBCmd.Parameters.Add("@Status", oFilter.Status);
                        DBCmd.Parameters.Add("@dtFrom", oFilter.dtFrom);
                        DBCmd.Parameters.Add("@dtTo", oFilter.dtTo);
                        if (ProfileId > 0)
                            DBCmd.Parameters.Add("@UserId", ProfileId);
                        #endregion
                        using (var DBReader = DBCmd.ExecuteReader())
                        {
                            while (DBReader.Read())
                            {
                                // Column 0 is RowNr, so the request fields are read from position
                                // 1 onward.
                                if (!DBReader.IsDBNull(0))
                                {
                                    StructCRMLib.WDRAW_REQ_ADM_GET oItem = new StructCRMLib.WDRAW_REQ_ADM_GET();
                                    oItem.oGet = new StructCRMLib.WDRAW_REQ_GET();
                                    oItem.oGet.oReq = new StructCRMLib.WDRAW_REQ_INFO();
                                    oItem.oGet.ReqID = Convert.ToInt32(DBReader.GetValue(1));
                                    oItem.oGet.oReq.Source = (StructCRMLib.DEPT_SOURCE_INDEX)Convert.ToInt32(DBReader.GetValue(2));
                                    oItem.oGet.oReq.Amount = Convert.ToDouble(DBReader.GetValue(3));
                                    oItem.oGet.oReq.Reserve1 = Convert.ToString(DBReader.GetValue(4));
                                    oItem.oGet.oReq.Reserve2 = Convert.ToString(DBReader.GetValue(5));
                                    oItem.oGet.oReq.Reserve3 = Convert.ToString(DBReader.GetValue(6));
                                    oItem.oGet.oReq.Reserve4 = Convert.ToString(DBReader.GetValue(7));
                                    oItem.oGet.oReq.Reserve5 = Convert.ToString(DBReader.GetValue(8));
                                    oItem.oGet.oReq.Reserve6 = Convert.ToString(DBReader.GetValue(9));
                                    oItem.oGet.oReq.Reserve7 = Convert.ToString(DBReader.GetValue(10));
                                    oItem.oGet.oReq.Reserve8 = Convert.ToString(DBReader.GetValue(11));
                                    oItem.oGet.Status = (StructNxLib.STATUS)Convert.ToInt32(DBReader.GetValue(12));
                                    // CreatedOn is returned as text in yyyy-MM-dd HH:mm:ss,
                                    // without conversion from the stored time.
                                    oItem.oGet.CreatedOn = Convert.ToDateTime(DBReader.GetValue(13)).ToString("yyyy-MM-dd HH:mm:ss");
                                    oItem.Name = Convert.ToString(DBReader.GetValue(14));
                                    oItem.Email = Convert.ToString(DBReader.GetValue(15));
                                    oItem.oGet.Reference = Convert.ToString(DBReader.GetValue(16));
                                    oItem.oGet.oReq.UserID = Convert.ToInt32(DBReader.GetValue(17));
                                    RetValue.lst_Wdraw.Add(oItem);
                                }

                            }
                        }
                    }
                }
                #endregion

            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("GET_ADM_WDRAW_REQ: " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return RetValue;
        }
        /// <summary>
        /// Lists the rows of tbl_WDraw_Manual_Req for one user, or for all users when UserID is 0
        /// or below.
        /// </summary>
        public List<StructCRMLib.WDRAW_REQ_GET> GET_CLNT_WITHDRAW_REQ(int UserID)
        {
            List<StructCRMLib.WDRAW_REQ_GET> lstWDRAW_REQ_GET = new List<StructCRMLib.WDRAW_REQ_GET>();
            try
            {
                if (oConnection.State != ConnectionState.Open) InitializeDB();

                // There is no ORDER BY, so rows come in whatever order the server returns them.
                // The read uses no nolock hint, unlike the other readers.
                string sqlText = "Select [WD_ID],[Source], [Amount], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [Reserve8], [Status], [CreatedOn],[UserID],[Reference] from tbl_WDraw_Manual_Req ";
                if (UserID > 0)
                    sqlText += " where [UserID] = @UserId";
                using (SqlCommand DBCmd = new SqlCommand(sqlText, oConnection))
                {
                    #region Input params
                    if (UserID > 0)
                        DBCmd.Parameters.Add("@UserId", UserID);
                    #endregion
                    using (var DBReader = DBCmd.ExecuteReader())
                    {
                        while (DBReader.Read())
                        {
                            // Fields are mapped by position in the SELECT list, so a change to
                            // that list must shift every GetValue index. Convert.ToInt32 or
                            // ToDateTime on a null column throws, which ends the loop, and the
                            // catch returns the rows gathered so far.
                            if (!DBReader.IsDBNull(0))
                            {
                                StructCRMLib.WDRAW_REQ_GET oDep = new StructCRMLib.WDRAW_REQ_GET();
                                oDep.oReq = new StructCRMLib.WDRAW_REQ_INFO();
                                oDep.ReqID = Convert.ToInt32(DBReader.GetValue(0));
                                oDep.oReq.Source = (StructCRMLib.DEPT_SOURCE_INDEX)Convert.ToInt32(DBReader.GetValue(1));
                                oDep.oReq.Amount = Convert.ToDouble(DBReader.GetValue(2));
                                oDep.oReq.Reserve1 = Convert.ToString(DBReader.GetValue(3));
                                oDep.oReq.Reserve2 = Convert.ToString(DBReader.GetValue(4));
                                oDep.oReq.Reserve3 = Convert.ToString(DBReader.GetValue(5));
                                oDep.oReq.Reserve4 = Convert.ToString(DBReader.GetValue(6));
                                oDep.oReq.Reserve5 = Convert.ToString(DBReader.GetValue(7));
                                oDep.oReq.Reserve6 = Convert.ToString(DBReader.GetValue(8));
                                oDep.oReq.Reserve7 = Convert.ToString(DBReader.GetValue(9));
                                oDep.oReq.Reserve8 = Convert.ToString(DBReader.GetValue(10));
                                oDep.Status = (StructNxLib.STATUS)Convert.ToInt32(DBReader.GetValue(11));
                                oDep.CreatedOn = Convert.ToDateTime(DBReader.GetValue(12)).ToString("yyyy-MM-dd HH:mm:ss");
                                oDep.oReq.UserID = Convert.ToInt32(DBReader.GetValue(13));
                                oDep.Reference = Convert.ToString(DBReader.GetValue(14));
                                lstWDRAW_REQ_GET.Add(oDep);
                            }

                        }
                    }
                }
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("GET_CLNT_WITHDRAW_REQ " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return lstWDRAW_REQ_GET;
        }

        /// <summary>
        /// Moves one request in tbl_WDraw_Manual_Req out of pending. ACCEPT first runs a wallet
        /// deposit-type transaction and records its ledger reference. Every other status is written
        /// without moving money. Both outcomes end with the status mail.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_WDRAW_REQ_STATUS(StructCRMLib.WDRAW_TRANS_STATUS Status)
        {
            StructNxLib.Ret_BOOL RetValue = new StructNxLib.Ret_BOOL();
            try
            {
                RetValue.Result = false;
                // A null request returns at once with Result false.
                if (Status == null) return RetValue;

                if (oConnection.State != ConnectionState.Open) InitializeDB();
                #region Get Wdraw Req and Update Status
                int iReqID = 0;
                int iReqSource = 0;
                int iReqStatus = 0;
                int iReqUserID = 0;
                // Reads only the ID, source, status and owner. The amount used later comes from
                // the caller's Status.Amount.
                string sqlText = "Select [WD_ID],[Source],[Status],[UserID] from tbl_WDraw_Manual_Req with (nolock) where [WD_ID] =@ReqID";

                using (SqlCommand DBCmd = new SqlCommand(sqlText, oConnection))
                {
                    #region Input params
                    DBCmd.Parameters.Add("@ReqID", Status.ReqID);
                    #endregion
                    using (var DBReader = DBCmd.ExecuteReader())
                    {
                        if (DBReader.Read())
                        {
                            // No matching row, or a null WD_ID, leaves iReqID at 0, and the call
                            // ends with "Invalid Request Id".
                            if (!DBReader.IsDBNull(0))
                            {
                                iReqID = Convert.ToInt32(DBReader.GetValue(0));
                                iReqSource = Convert.ToInt32(DBReader.GetValue(1));
                                iReqStatus = Convert.ToInt32(DBReader.GetValue(2));
                                iReqUserID = Convert.ToInt32(DBReader.GetValue(3));
                            }
                        }
                    }
                }
                #endregion

                // Only pending requests proceed, so a request already accepted or rejected cannot
                // run its transfer again.
                if (iReqID > 0 && iReqStatus == (int)StructNxLib.STATUS.PENDING)
                {
                    #region Wallet to MT5 transfer
                    bool bCanUpdate = false;
                    // The owner read from the row, not any user on the caller's request, decides
                    // whose account, profile and mail are used.
                    int iUserID = iReqUserID;
                    if (Status.Status == StructNxLib.STATUS.ACCEPT)
                    {
                        #region funds Transfer from wallet  to MT5 account
                        // Builds a CMT_TRANS_DEPOSIT transaction for the caller's Status.Amount
                        // from the user's account tagged "0", with empty receipt and remarks.
                        STRUCT_MASTER.CMT_TRANS_REQ oTransReq = new STRUCT_MASTER.CMT_TRANS_REQ();
                        oTransReq.Amount = Status.Amount;
                        oTransReq.ReceiptID = "";
                        oTransReq.Remarks = "";
                        oTransReq.Type = STRUCT_MASTER.CMT_TRANS_TYPE.CMT_TRANS_DEPOSIT;
                        oLogMsg.logMsg("TYPE DEPOSIT", StructNxLib.LogItemSeverity.LOG_MEDIUM);
                        STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccInfo = GET_USER_ACCOUNT_BY_TAG_v2(iUserID, "0");
                        oTransReq.SenderID = oAccInfo.Account;
                        oTransReq.ReceiptID = "";
                        oLogMsg.logMsg("Account " + oAccInfo.Account.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                        STRUCT_MASTER.CMT_TRANS_RESP DepResp = MAKE_WALLET_TRANS_IT(oTransReq);
                        oLogMsg.logMsg("TransRef " + DepResp.TransRef.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                        // The confirm row and the status change both depend on a non-empty
                        // TransRef. An empty reference leaves the request pending and Result false
                        // with no MSG_USER, so ACCEPT can be retried.
                        if (DepResp.TransRef.Length > 0)
                        {
                            // Stores the ledger ID and TransRef returned by the transfer in
                            // tbl_WDraw_Confirm. GET_WDRAW_REQ_TRANS can then tie the request to
                            // the ledger entry.
                            int LedgerID = Convert.ToInt32(DepResp.LedgerID);
                            string sRemarks = "";
                            bCanUpdate = true;
                            DateTime dtActive = DateTime.Now.ToUniversalTime();
                            string sqlTextLedger = "insert into tbl_WDraw_Confirm ([ReqID], [LedgerID], [Amount], [Remarks], [Reference], [CreatedON])";
                            sqlTextLedger += "values(@ReqID,@LedgerID,@Amount,@Remarks,@TransRef,@dtTime)";

                            using (SqlCommand DBCmd = new SqlCommand(sqlTextLedger, oConnection))
                            {
                                #region Insert Trans confirm
                                DBCmd.Parameters.Add("@ReqID", Status.ReqID);
                                DBCmd.Parameters.Add("@LedgerID", LedgerID);
                                DBCmd.Parameters.Add("@Amount", Status.Amount);
                                DBCmd.Parameters.Add("@Remarks", sRemarks);
                                DBCmd.Parameters.Add("@TransRef", DepResp.TransRef);
                                DBCmd.Parameters.Add("@dtTime", dtActive);
                                #endregion
                                // Runs as its own command after the wallet transfer has completed.
                                // An exception here skips the status UPDATE, leaving the request
                                // pending even though money has already moved.
                                DBCmd.ExecuteNonQuery();
                            }
                            bCanUpdate = true;
                        }
                        #endregion
                    }
                    else
                        bCanUpdate = true;


                    // Any status other than ACCEPT sets bCanUpdate directly, so REJECT is written
                    // without a refund. PENDING rewrites the same status and still sends a mail
                    // marked PENDING.
                    if (bCanUpdate)
                    {
                        string sqlTextUpdate = "UPDATE tbl_WDraw_Manual_Req SET [Status] = @Status where [WD_ID] =@ReqID";

                        using (SqlCommand DBCmd = new SqlCommand(sqlTextUpdate, oConnection))
                        {
                            #region Update Status
                            DBCmd.Parameters.Add("@ReqID", Status.ReqID);
                            DBCmd.Parameters.Add("@Status", (int)Status.Status);
                            #endregion
                            DBCmd.ExecuteNonQuery();
                            // As in the _v2 updater, Result becomes true before the mail is built,
                            // so a missing ht_User_Info entry or mailer failure is only logged.
                            RetValue.Result = true;
                            RetValue.MSG_USER = "Status Updated Sucecssfully ";
                            StructCRMLib.TRX_PROFILE oProfileInfo = (StructCRMLib.TRX_PROFILE)ht_User_Info[iUserID];

                            #region Sending Mail
                            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccInfo = GET_USER_ACCOUNT_BY_TAG_v2(iUserID, "0");
                            string Account = oAccInfo.Account;
                            string Reqstatus = "";
                            if (Status.Status == StructNxLib.STATUS.ACCEPT)
                                Reqstatus = "SUCCESS";
                            if (Status.Status == StructNxLib.STATUS.PENDING)
                                Reqstatus = "PENDING";
                            if (Status.Status == StructNxLib.STATUS.REJECT)
                                Reqstatus = "REJECTED";
                            string strType = "";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.BANK)
                                strType = "BANK";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.CRYPTO)
                                strType = "CRYPTO";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.CASH)
                                strType = "CASH ";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.WALLET)
                                strType = "WALLET";
                            if (iReqSource == (int)StructCRMLib.DEPT_SOURCE_INDEX.GATEWAY)
                                strType = "GATEWAY";

                            StructNxLib.MAILER_PARAM sMailParam = new StructNxLib.MAILER_PARAM();
                            Hashtable ht = new Hashtable();
                            ht.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.CMT_TRANS_WITHDRAW_MANUAL);
                            ht.Add("[#Walletid]", Account);
                            // The mail amount is the caller's Status.Amount, the same value sent
                            // to the wallet transfer on ACCEPT.
                            ht.Add("[#AMOUNT]", Status.Amount);
                            ht.Add("[#SOURCE]", strType);
                            ht.Add("[#STATUS]", Reqstatus);
                            sMailParam.lstTo = new System.Collections.Generic.List<string>();
                            sMailParam.lstCc = new System.Collections.Generic.List<string>();
                            sMailParam.lstBcc = new System.Collections.Generic.List<string>();
                            sMailParam.lstTo.Add(oProfileInfo.Email);

                            sMailParam.htTemplate = ht;
                            sMailParam.MailType = "WALLET_WITHDRAW_RESP";
                            sMailParam.Dealer = 1001;
                            oMailer.MAKE_EMAIL(sMailParam);
                            #endregion
                        }
                    }
                    #endregion
                }
                else
                {
                    RetValue.MSG_USER = "Invalid Request Id ";
                    oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS " + RetValue.MSG_USER.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                }
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("UPDATE_WDRAW_REQ_STATUS " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return RetValue;
        }
        /// <summary>
        /// Reads confirm rows from tbl_WDraw_Confirm, which both status updaters write on ACCEPT,
        /// for one request ID or for all requests.
        /// </summary>
        public List<StructCRMLib.WDRAW_REQ_TRANS> GET_WDRAW_REQ_TRANS(StructCRMLib.WDRAW_TRANS_REQ_PARAM oReqParam)
        {
            List<StructCRMLib.WDRAW_REQ_TRANS> lstWDRAW_REQ_TRANS = new List<StructCRMLib.WDRAW_REQ_TRANS>();
            try
            {
                // A null parameter returns an empty list without touching the database.
                if (oReqParam == null) return lstWDRAW_REQ_TRANS;
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                string sqlText = "Select [ReqID], [LedgerID], [Amount], [Remarks], [Reference], [CreatedON] from tbl_WDraw_Confirm ";
                // An ID of 0 or below returns every confirm row, in no stated order.
                if (oReqParam.ID > 0)
                    sqlText += " where [ReqID] = @ReqId";

                using (SqlCommand DBCmd = new SqlCommand(sqlText, oConnection))
                {
                    #region Input params
                    if (oReqParam.ID > 0)
                        DBCmd.Parameters.Add("@ReqId", oReqParam.ID);
                    #endregion
                    using (var DBReader = DBCmd.ExecuteReader())
                    {
                        while (DBReader.Read())
                        {
                            if (!DBReader.IsDBNull(0))
                            {
                                StructCRMLib.WDRAW_REQ_TRANS oDep = new StructCRMLib.WDRAW_REQ_TRANS();
                                oDep.ReqID = Convert.ToInt32(DBReader.GetValue(0));
                                // Rows written by the _v2 updater carry LedgerID 0 and an empty
                                // reference. Rows from the first-version updater carry the wallet
                                // ledger ID and TransRef.
                                oDep.LedgerID = Convert.ToInt32(DBReader.GetValue(1));
                                oDep.Amount = Convert.ToDouble(DBReader.GetValue(2));
                                oDep.Remarks = Convert.ToString(DBReader.GetValue(3));
                                oDep.Trans_Ref = Convert.ToString(DBReader.GetValue(4));
                                // A null in any converted column other than the text fields
                                // throws, which stops the read, and the list built so far is
                                // returned.
                                oDep.CreatedOn = Convert.ToDateTime(DBReader.GetValue(5)).ToString("yyyy-MM-dd HH:mm:ss");
                                lstWDRAW_REQ_TRANS.Add(oDep);
                            }

                        }
                    }
                }
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("GET_WDRAW_REQ_TRANS " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return lstWDRAW_REQ_TRANS;
        }

        /// <summary>
        /// Runs an instant wallet transfer through oWalletAPI, after checking the caller's session
        /// when authentication is enabled, then syncs the cached wallet data of both parties.
        /// </summary>
        public STRUCT_MASTER.CMT_TRANS_RESP MAKE_WALLET_TRANS_INSTANT(STRUCT_MASTER.CMT_TRANS_REQ oReq)
        {
            STRUCT_MASTER.CMT_TRANS_RESP RetValue = new STRUCT_MASTER.CMT_TRANS_RESP();
            try
            {
                if (oReq == null) return RetValue;
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                // The sender is looked up in the ht_User_Account_Info cache by its SenderID.
                if (ht_User_Account_Info.Contains(oReq.SenderID))
                {
                    STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccInfo = (STRUCT_MASTER.CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oReq.SenderID];
                    if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                    {
                        AuthenticationAPI.SESSION_RET oSessResp = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                        // The session's Login must equal the cached account's Profile, so a caller
                        // can only send from an account it owns. On a mismatch the call returns
                        // with only MSG set.
                        if (oAccInfo.Profile != oSessResp.Login)
                        {
                            RetValue.MSG = "Invalid sesson #" + oReq.Key;
                            oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT: Invalid sesson for " + oSessResp.Login.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                            return RetValue;
                        }
                    }
                }
                else if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    // An uncached sender is refused only while authentication is enabled. With it
                    // disabled, the transfer goes ahead without any ownership check.
                    RetValue.MSG = "Invalid sender account #" + oReq.SenderID;
                    oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT: " + RetValue.MSG, StructNxLib.LogItemSeverity.LOG_MEDIUM);
                    return RetValue;
                }
                #region Make transc
                // The whole response object is replaced by the wallet API's result, so the fields
                // seen by the caller are whatever that call returns.
                RetValue = oWalletAPI.MAKE_WALLET_TRANS_INSTANT(oReq);
                // The cache sync runs after every transfer attempt that returns normally, whatever
                // the response says, for both the sender and the receipt ID.
                SYNC_WALLET_CACHE(oReq.SenderID, oReq.ReceiptID);
                #endregion
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return RetValue;
        }
        /// <summary>
        /// Runs a wallet transfer for a request that carries a profile, a session key and an inner
        /// transfer request. Before delegating to the same wallet API and cache sync as
        /// MAKE_WALLET_TRANS_INSTANT, it checks both the session and the ownership of the sender
        /// account.
        /// </summary>
        public STRUCT_MASTER.CMT_TRANS_RESP MAKE_TRX_WALLET_TRANS(StructCRMLib.TRX_WLT_ITC oReq)
        {
            STRUCT_MASTER.CMT_TRANS_RESP RetValue = new STRUCT_MASTER.CMT_TRANS_RESP();
            try
            {
                if (oReq == null)
                    return RetValue;
               
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                
                // These are preset so a rejected or failed call returns an empty TransRef and
                // LedgerID 0. A caller testing the TransRef length then reads it as failure.
                RetValue.TransRef = "";
                RetValue.LedgerID = 0;
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oSessResp = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                    // Both checks must pass. The session Login must equal oReq.Profile, and the
                    // cached account for the inner SenderID must exist with the same Profile. With
                    // Profile 42, session Login 42 and a sender cached under Profile 7, the call
                    // is refused. A null inner request looks up "", finds nothing and is refused.
                    if (oReq.Profile != oSessResp.Login || !(ht_User_Account_Info[oReq.oReq?.SenderID ?? ""] is STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oSender && oSender.Profile == oReq.Profile))
                    {
                        oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: Invalid sesson for " + oSessResp.Login.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                        return RetValue;
                    }
                }

                #region Make transc
                // With authentication disabled, no check runs and oReq.oReq is passed on as is,
                // even when it is null.
                RetValue = oWalletAPI.MAKE_WALLET_TRANS_INSTANT(oReq.oReq);
                // The null-conditionals keep the sync call from throwing when the inner request is
                // null, passing null IDs instead.
                SYNC_WALLET_CACHE(oReq.oReq?.SenderID, oReq.oReq?.ReceiptID);
                #endregion
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return RetValue;
        }
        /// <summary>
        /// Returns the admin ledger view from oWalletAPI after confirming that the session behind
        /// oFilter.Key belongs to oFilter.CreatedBy.
        /// </summary>
        public STRUCT_MASTER.CMT_USER_LEDGER_ADM_ALL GET_ADM_LEDGER(STRUCT_MASTER.WLT_FILTER_INFO oFilter)
        {
            STRUCT_MASTER.CMT_USER_LEDGER_ADM_ALL RetValue = new STRUCT_MASTER.CMT_USER_LEDGER_ADM_ALL();
            try
            {
                if (oFilter == null) return RetValue;
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oSessResp = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                    // A mismatch returns the empty result object and only logs the login, so
                    // callers cannot tell a refusal from an empty ledger.
                    if (oFilter.CreatedBy != oSessResp.Login)
                    {
                        oLogMsg.logMsg("GET_ADM_LEDGER: Invalid sesson for " + oSessResp.Login.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                        return RetValue;
                    }
                }
                RetValue = oWalletAPI.GET_ADM_LEDGER(oFilter);
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("GET_ADM_LEDGER " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return RetValue;
        }
        /// <summary>
        /// Returns a client's IB commission earnings from oCommissionLib, limited to the profile
        /// whose session key is supplied.
        /// </summary>
        public StructCRMLib.TRX_IB_EARN_ALL GET_CLNT_IB_COMM(StructNxLib.FILTER_INFO oFilter)
        {
            StructCRMLib.TRX_IB_EARN_ALL RetValue = new StructCRMLib.TRX_IB_EARN_ALL();
            try
            {
                if (oFilter == null) return RetValue;
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                // oFilter.Value holds the profile ID as convertible data, for example "105" gives
                // 105. A value that does not convert throws, and the catch returns the empty
                // result.
                int ProfileId = Convert.ToInt32(oFilter.Value);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oSessResp = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                    // When authentication is enabled, the requested profile must be the logged-in
                    // one, so a client cannot read another profile's commissions.
                    if (ProfileId != oSessResp.Login)
                    {
                        oLogMsg.logMsg("GET_CLNT_IB_COMM: Invalid sesson for " + oSessResp.Login.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
                        return RetValue;
                    }
                }
                RetValue = oCommissionLib.GET_CLNT_IB_COMM(oFilter);
            }
            catch (Exception Exp)
            {
                oLogMsg.logMsg("GET_CLNT_IB_COMM " + Exp.Message.ToString(), StructNxLib.LogItemSeverity.LOG_MEDIUM);
            }
            return RetValue;
        }
        /// <summary>
        /// Passes the earning straight to oCommissionLib, with no null check, session check or
        /// try/catch, so any exception from that call reaches the caller.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_IB_COMM(StructCRMLib.TRX_IB_EARN_ADD oAddEarn)
        {
            return oCommissionLib.ADD_IB_COMM(oAddEarn);
        }
    }
}
