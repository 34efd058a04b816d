/*
 * Deletes deposit sources and records, lists and pages client receipts held in
 * tbl_Trans_Manual_Recpt_v2. Each public method follows the same order. A null argument returns an
 * empty or false result. Next, the shared oConnection is reopened through InitializeDB if it is
 * not open, and the session is checked when oAuthenticate is YES. Only then does SQL run, and any
 * exception is logged and swallowed, so the caller gets whatever was filled before the failure.
 * The hashtables ht_Dept_Info and ht_User_Info act as lookup caches that add source type,
 * department name and user details to rows. ADD_CLNT_RECEIPT also writes the latest account
 * figures into ht_User_Account_Info.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using STRUCT_MASTER;
using ExecutiveLib;
using System.Security.Cryptography;
using System.Linq;
using StructNxLib;


using StructCRMLib;
using LoggerNxLib;
using MailerNxLib;
using AuthenticationAPI;
using DepositLib;
namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Reads the source id from Reserve1 and, when authentication is on, the acting admin id
        /// from Reserve2. It first counts matching rows and deletes only if at least one exists, so
        /// an unknown id is reported rather than treated as a successful no-op.
        /// </summary>
        public Ret_BOOL DEL_ADM_DEPT_SOURCE(TRX_IN_PARAM oParam)
        {
            // Result is forced to false before any work, so an early return or a caught exception
            // always reports failure to the caller.
            Ret_BOOL result = new Ret_BOOL();
            try
            {
                result.Result = false;
                if (oParam == null) return result;
                // The same oConnection is shared by every method here, so it is restored before
                // the first command that uses it.
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                // A null Reserve1 converts to 0. Text that is not an integer throws, which lands
                // in the catch and leaves Result false.
                int SourceId = Convert.ToInt32(oParam.Reserve1);
                if (oAuthenticate == ENABLE_DISABLE.YES)
                {
                    // The admin is rejected in three cases: Reserve2 differs from the session
                    // login, the session login is 0, or VALIDATE_EXEC_EXIST denies the id. For
                    // example, Reserve2 "15" passes only if the session Login is 15 and executive
                    // 15 exists.
                    int iAdmin = Convert.ToInt32(oParam.Reserve2);
                    SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iAdmin != oSession.Login || oSession.Login == 0 || !oExecutiveLib.VALIDATE_EXEC_EXIST(iAdmin))
                    {
                        oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), LogItemSeverity.Error);
                        return result;
                    }
                }
                
                int iCount = 0;
                // The existence check filters on [DeptID], the same column the DELETE uses. The
                // count and the delete therefore always address the same rows.
                string cmd_sel = "Select count(*)  from tbl_Dept_Source with (nolock) where [DeptID] = @SourceId ";
                using (var cmd = new SqlCommand(cmd_sel, oConnection))
                {
                    cmd.Parameters.Add("@SourceId", SourceId);
                    using (var oSqlData = cmd.ExecuteReader())
                    {
                        if (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                iCount = Convert.ToInt32(oSqlData.GetValue(0));
                            }
                        }
                    }
                }
                if (iCount > 0)
                {
                    // Every row with that DeptID is removed, so a count of 3 deletes all three.
                    string cmd_del = " DELETE FROM tbl_Dept_Source where [DeptID] = @SourceId";
                    using (var cmd = new SqlCommand(cmd_del, oConnection))
                    {
                        cmd.Parameters.Add("@SourceId", SourceId);
                        cmd.ExecuteNonQuery();
                        // Success is set only after ExecuteNonQuery returns. If the delete throws,
                        // the catch runs with Result still false.
                        result.Result = true;
                        result.MSG_USER = "Source Deleted successfully ";
                    }
                }
                else
                {
                    // A missing id is both returned to the user in MSG_USER and logged at error
                    // severity.
                    result.MSG_USER = "Source Id Not Valid ";
                    oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE "+result.MSG_USER.ToString(), LogItemSeverity.Error);
                }

            }catch(Exception exp)
            {
                // Only the exception text is logged. The caller sees Result false with no
                // MSG_USER.
                oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE: " + exp.Message.ToString(), LogItemSeverity.Error);
            }
            return result;
        }
        /// <summary>
        /// Records a client receipt in two steps. The insert is delegated to
        /// oDepositObj.ADD_CLNT_RECEIPT. Only when that succeeds does this method raise the user's
        /// pending balance, refresh the cached account entries and send a deposit mail per primary
        /// account. Result is true once the pending update has run, even if the later mail step
        /// throws.
        /// </summary>
        public Ret_BOOL ADD_CLNT_RECEIPT(DEPT_TRANS_RECEIPT_ADD oReceiptObj)
        {
            Ret_BOOL oRetVal = new Ret_BOOL();
            try
            {
                oRetVal.Result = false;
                if (oReceiptObj == null) return oRetVal;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                if(oAuthenticate == ENABLE_DISABLE.YES)
                {
                    SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oReceiptObj.Key);
                    // The session must belong to the same login as the receipt's UserID. On
                    // mismatch, ERR_DEV is set and nothing is written.
                    if(oReceiptObj.oReceipt.UserID != oSession.Login)
                    {
                        oRetVal.ERR_DEV = "Inavlid Users session ";
                        oLogMsg.logMsg("ADD_CLNT_RECEIPT: Invalid sesson #" + oReceiptObj.Key + " "+oSession.Login.ToString(), LogItemSeverity.Error);
                        return oRetVal;
                    }
                }
                // When the deposit layer fails, oRetVal stays false and oRet's messages are not
                // copied back.
                Ret_BOOL oRet =  oDepositObj.ADD_CLNT_RECEIPT(oReceiptObj);
                if(oRet.Result)
                {
                    double dbPendBal = 0.00;
                    // Pending is read from the account row whose Tag is '0'. A missing row or a
                    // NULL value leaves dbPendBal at 0.
                    string cmd_sel = "Select [Pending] from tbl_User_Account_Lmt with (nolock) where [LoginId] = @UserID and [Tag] = '0'";
                    using (var cmd = new SqlCommand(cmd_sel, oConnection))
                    {
                        cmd.Parameters.Add("@UserID", oReceiptObj.oReceipt.UserID);
                        using (var oSqlData = cmd.ExecuteReader())
                        {
                            if (oSqlData.Read())
                            {
                                if (!oSqlData.IsDBNull(0))
                                {
                                    dbPendBal = Convert.ToDouble(oSqlData.GetValue(0));
                                }
                            }
                        }
                    }
                    // The new pending value is the stored value plus this receipt's amount. For
                    // example, Pending 250.0 with Amount 100.0 writes 350.0. If no Tag '0' row
                    // exists, the update below affects no rows.
                    double dbNewAmt = dbPendBal + oReceiptObj.oReceipt.Amount;
                   
                    string cmd_upd = "update tbl_User_Account_Lmt set [Pending] = @Amount where [LoginId] = @UserID and [Tag] = '0'";
                    using (var cmd = new SqlCommand(cmd_upd, oConnection))
                    {
                        cmd.Parameters.Add("@UserID", oReceiptObj.oReceipt.UserID);
                        cmd.Parameters.Add("@Amount", dbNewAmt);
                        cmd.ExecuteNonQuery();
                        // Result becomes true after the update runs, whatever the affected row
                        // count. MSG_USER is taken from the deposit layer's reply.
                        oRetVal.Result = true;
                        oRetVal.MSG_USER = oRet.MSG_USER;
                    }

                    
                    //Retrive Profile
                    CMT_ADM_PARAM_FILTER oFilt = new CMT_ADM_PARAM_FILTER();
                    // The lookup is keyed on the receipt's UserID, with Key and Currency passed as
                    // empty strings.
                    oFilt.Profile = oReceiptObj.oReceipt.UserID;
                    oFilt.Key = "";
                    oFilt.Currency = "";
                    List<CMT_USER_RISK_LMT> lstUser = GET_USER_RISK_BY_CURR_v2(oFilt);
                    // Every returned account refreshes the cache, but only accounts with Tag "0"
                    // go on to the mail step.
                    for (int i = 0; i < lstUser.Count; i++)
                    {
                        CMT_USER_RISK_LMT oUser = lstUser[i];
                        CMT_USER_ACCOUNT_INFO oInfo = new CMT_USER_ACCOUNT_INFO();
                        oInfo.Balance = oUser.Balance;
                        oInfo.Pending = oUser.Pending;
                        oInfo.Account = oUser.AccountID;
                        oInfo.Currency = oUser.Curr;
                        // Login takes the risk row's Profile, while Profile takes the receipt's
                        // UserID.
                        oInfo.Login = oUser.Profile;
                        oInfo.Profile = oReceiptObj.oReceipt.UserID;
                        oInfo.Email = "";
                        oInfo.Tag = oUser.Tag;
                        // Insert-or-replace keyed by AccountID keeps one entry per account holding
                        // the latest balance and pending figures.
                        if (!ht_User_Account_Info.Contains(oInfo.Account))
                        {
                            ht_User_Account_Info.Add(oInfo.Account, oInfo);
                        }
                        else
                        {
                            ht_User_Account_Info[oInfo.Account] = oInfo;
                        }
                        if (oUser.Tag != "0")
                            continue;
                        // Both casts read the caches without a Contains check. A missing entry
                        // yields null, and dereferencing oProfile or oSrcGet below then throws
                        // into the catch. Result is already true at that point, so the caller
                        // still sees success although no mail is sent.
                        TRX_PROFILE oProfile = (TRX_PROFILE)ht_User_Info[oReceiptObj.oReceipt.UserID];
                        TRX_DEPT_SOURCE_GET oSrcGet = (TRX_DEPT_SOURCE_GET)ht_Dept_Info[oReceiptObj.oReceipt.DeptSourceID];
                        string szStatus = "";
                        // Mapping to the mail's status text: ACTIVE becomes SUCCESS, CANCELED
                        // becomes PENDING and REJECTED stays REJECTED. Any other status leaves the
                        // text empty.
                        if (oReceiptObj.oReceipt.Status == STATUS.ACTIVE)
                            szStatus = "SUCCESS";
                        if (oReceiptObj.oReceipt.Status == STATUS.CANCELED)
                            szStatus = "PENDING";
                        if (oReceiptObj.oReceipt.Status == STATUS.REJECTED)
                            szStatus = "REJECTED";
                        string szSource = "";


                        
                        // Source type is turned into template text. The CASH text includes a
                        // trailing space, which is passed into the mail as written. An unlisted
                        // source type leaves the text empty.
                        if (oSrcGet.oSource.Source == CMT_DEPT_SOURCE.BANK)
                            szSource = "BANK";
                        if (oSrcGet.oSource.Source == CMT_DEPT_SOURCE.CRYPTO)
                            szSource = "CRYPTO";
                        if (oSrcGet.oSource.Source == CMT_DEPT_SOURCE.CASH)
                            szSource = "CASH ";
                        if (oSrcGet.oSource.Source == CMT_DEPT_SOURCE.WALLET)
                            szSource = "WALLET";
                        if (oSrcGet.oSource.Source == CMT_DEPT_SOURCE.GATEWAY)
                            szSource = "GATEWAY";


                        StructNxLib.MAILER_PARAM oParam = new StructNxLib.MAILER_PARAM();
                        // Keys are template placeholders. Values are stored as objects: the
                        // transaction type enum, the account id, the raw double amount and the two
                        // texts built above.
                        System.Collections.Hashtable htData = new System.Collections.Hashtable();
                        htData.Add("[#TRANS_TYPE]", CMT_TRANS_TYPE.RECEIPT);
                        htData.Add("[#Walletid]", oUser.AccountID);
                        htData.Add("[#AMOUNT]", oReceiptObj.oReceipt.Amount);
                        htData.Add("[#SOURCE]", szSource);
                        htData.Add("[#STATUS]", szStatus);
                        // Cc and Bcc are sent as empty lists, and the only recipient is the cached
                        // profile's email.
                        oParam.lstTo = new List<string>();
                        oParam.lstCc = new List<string>();
                        oParam.lstBcc = new List<string>();
                        oParam.lstTo.Add(oProfile.Email);
                        oParam.htTemplate = htData;
                        oParam.MailType = "WALLET_DEP_REQ";
                        oParam.Dealer = 1001;
                        // One mail is built per Tag "0" account, so a user with two such accounts
                        // gets two mails for the same receipt.
                        oMailer.MAKE_EMAIL(oParam);

                    }

                }
            }
            catch (Exception exp)
            {
                // An exception here may come after the pending update has committed. The return
                // value then reflects how far the method got.
                oLogMsg.logMsg("ADD_CLNT_RECEIPT: " + exp.Message.ToString(), LogItemSeverity.Error);
            }
            return oRetVal;
        }

        /// <summary>
        /// Returns the statistics for one deposit source, a total match count, and one page of that
        /// source's receipts. The inputs come from Reserve fields: Reserve1 is the user id,
        /// Reserve2 the source id, Reserve3 the partner, Reserve4 and Reserve5 the time window, and
        /// Reserve6 and Reserve7 the row bounds. Three queries run in order on the shared
        /// connection: the stats row, then the count, then the paged rows.
        /// </summary>
        public TRX_STAT_DEPT_SRC_GET GET_ADM_CLNT_RECEIPT_BY_SRC(TRX_IN_PARAM oParam)
        {
            TRX_STAT_DEPT_SRC_GET oRetVal = new TRX_STAT_DEPT_SRC_GET();
            try
            {
                // The list is created before the null check, so callers always receive a non-null
                // lstReceipt.
                oRetVal.lstReceipt = new List<TRX_TRANS_RECEIPT_GET>();
                if (oParam == null) return oRetVal;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                int UserID = Convert.ToInt32(oParam.Reserve1);
                int src_dept_id = 0;
                // The length check turns an empty Reserve2 into 0 instead of letting
                // Convert.ToInt32 throw on an empty string. Reserve3 gets the same treatment
                // below.
                if(oParam.Reserve2 != null)
                {
                    if (oParam.Reserve2.Length > 0)
                        src_dept_id = Convert.ToInt32(oParam.Reserve2);
                }
                int Partner = 0;
                if(oParam.Reserve3 != null)
                {
                    if (oParam.Reserve3.Length > 0)
                        Partner = Convert.ToInt32(oParam.Reserve3);
                }
                
                // A null date converts to DateTime.MinValue, and unparsable text throws into the
                // catch. Parsing happens before the session check, so bad input returns an empty
                // result without validating the session.
                DateTime dtFrom = Convert.ToDateTime(oParam.Reserve4);
                DateTime dtTo = Convert.ToDateTime(oParam.Reserve5);
                // These are inclusive ROW_NUMBER bounds, counted from 1. For example, 1 and 20
                // give the first twenty rows, and 21 and 40 the next twenty.
                int iFrom = Convert.ToInt32(oParam.Reserve6);
                int iTo = Convert.ToInt32(oParam.Reserve7);
                if (oAuthenticate == ENABLE_DISABLE.YES)
                {
                    SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (UserID != oSession.Login)
                    {
                        oLogMsg.logMsg("GET_CLNT_RECEIPT_BY_SRC: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), LogItemSeverity.Error);
                        return oRetVal;
                    }
                }
                // Only the first stats row is read. The totals are filled only when its first
                // column is non-null, and the other five columns are converted without their own
                // null check.
                string cmd_ss_stat = "Select [Success_Amt], [Pending_Amt], [Rejected_Amt], [Success_Cnt], [Pending_Cnt], [Rejected_Cnt] from tbl_Stat_Dept_Source with (nolock) where [DeptID] = @DepID ";
                using (var cmd = new SqlCommand(cmd_ss_stat, oConnection))
                {
                    cmd.Parameters.Add("@DepID", src_dept_id);
                    using (var oSqlData = cmd.ExecuteReader())
                    {
                        if (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                oRetVal.SuccessAmt = Convert.ToDouble(oSqlData.GetValue(0));
                                oRetVal.PendingAmt = Convert.ToDouble(oSqlData.GetValue(1));
                                oRetVal.RejectAmt = Convert.ToDouble(oSqlData.GetValue(2));
                                oRetVal.SuccessCnt = Convert.ToInt32(oSqlData.GetValue(3));
                                oRetVal.PendingCnt = Convert.ToInt32(oSqlData.GetValue(4));
                                oRetVal.RejectCnt = Convert.ToInt32(oSqlData.GetValue(5));
                            }
                        }
                    }
                }
                
                // The returned text is spliced into an IN (...) clause, so it must already be a
                // valid SQL value list. An empty string adds no user filter at all.
                string szProfiles = GET_PROFILES_BY_PARTNER(Partner);


                // The count uses the same source, time window and profile filters as the page
                // query but ignores the row bounds. It gives the total for paging. The window
                // excludes its start and includes its end.
                string cmd_cnt = "Select count(*) from tbl_Trans_Manual_Recpt_v2 with (nolock) where [DeptSourceID] = @DeptSourceID ";
                cmd_cnt += " and [Timestamp] > @dtFrom and[Timestamp] <= @dtTo ";
                if (szProfiles.Length > 0)
                    cmd_cnt += " and UserID IN (" + szProfiles + ")";
                using (var cmd = new SqlCommand(cmd_cnt, oConnection))
                {
                    cmd.Parameters.Add("@DeptSourceID", src_dept_id);
                    cmd.Parameters.Add("@dtFrom", dtFrom);
                    cmd.Parameters.Add("@dtTo", dtTo);
                    using (var oSqlData = cmd.ExecuteReader())
                    {
                        while (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                oRetVal.Count = Convert.ToInt32(oSqlData.GetValue(0));
                            }
                        }
                    }
                }


                // Rows are numbered newest first inside the subquery, and the outer WHERE keeps
                // one page. RowNr is result column 0, so the fields are read from index 1.
                string szCmdField = "Select * FROM (SELECT ROW_NUMBER() OVER(ORDER BY [Timestamp] desc) RowNr, ";
                szCmdField += " [PayID], [RemarkID], [UserID], [DeptSourceID], [Status], [Amount], [Currency], [UTR], [Receipt], [Timestamp], [LedgerID], [ExchRate], AmountUSD from tbl_Trans_Manual_Recpt_v2 with (nolock)  ";
                szCmdField += " where [DeptSourceID] = @DeptSourceID";
                if (szProfiles.Length > 0)
                    szCmdField += " and UserID IN (" + szProfiles + ")";
                    
                szCmdField += " and [Timestamp] > @dtFrom and [Timestamp] <= @dtTo ";
                // The bounds are appended as integer text rather than parameters, so they are
                // already numeric by the time they reach the SQL string.
                szCmdField += " ) t WHERE RowNr BETWEEN " + iFrom.ToString() + " and " + iTo.ToString();

                using (var getCmd = new SqlCommand(szCmdField, oConnection))
                {
                    getCmd.Parameters.Add("@DeptSourceID", src_dept_id);
                    getCmd.Parameters.Add("@dtFrom", dtFrom);
                    getCmd.Parameters.Add("@dtTo", dtTo);
                    using (var oSqlData = getCmd.ExecuteReader())
                    {
                        while (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                TRX_TRANS_RECEIPT_GET oTransData = new TRX_TRANS_RECEIPT_GET();
                                oTransData.oReceipt = new TRX_TRANS_RECEIPT();
                                oTransData.Tm = new TIMESTAMP_INFO();
                                oTransData.PayID = Convert.ToInt32(oSqlData.GetValue(1));
                                oTransData.oReceipt.RemarkID = Convert.ToInt32(oSqlData.GetValue(2));
                                oTransData.oReceipt.UserID = Convert.ToInt32(oSqlData.GetValue(3));
                                oTransData.oReceipt.DeptSourceID = Convert.ToInt32(oSqlData.GetValue(4));
                                // The source type is filled only when the source is cached.
                                // Otherwise oSource keeps its default.
                                if (ht_Dept_Info.Contains(oTransData.oReceipt.DeptSourceID))
                                {
                                    TRX_DEPT_SOURCE_GET oSrcGet = (TRX_DEPT_SOURCE_GET)ht_Dept_Info[oTransData.oReceipt.DeptSourceID];
                                    oTransData.oSource = oSrcGet.oSource.Source;
                                }
                                // The stored integer is cast straight to STATUS with no range
                                // check.
                                oTransData.oReceipt.Status = (STATUS)Convert.ToInt32(oSqlData.GetValue(5));
                                oTransData.oReceipt.Amount = Convert.ToDouble(oSqlData.GetValue(6));
                                oTransData.oReceipt.Curr = Convert.ToString(oSqlData.GetValue(7));
                                // The UTR column lands in Refer. This reader does not copy it into
                                // UTR, while GET_CLNT_RECEIPT and GET_ADM_RECEIPT do.
                                oTransData.oReceipt.Refer = Convert.ToString(oSqlData.GetValue(8));
                                oTransData.oReceipt.Receipt = Convert.ToString(oSqlData.GetValue(9));
                                // Timestamps are returned as 24-hour text, not as DateTime values.
                                oTransData.Tm.Tm_Str = Convert.ToDateTime(oSqlData.GetValue(10)).ToString("yyyy-MM-dd HH:mm:ss");
                                oTransData.oReceipt.LedgerID = Convert.ToInt32(oSqlData.GetValue(11));
                                oTransData.oReceipt.ExchRate = Convert.ToDouble(oSqlData.GetValue(12));
                                oTransData.oReceipt.AmountUSD = Convert.ToDouble(oSqlData.GetValue(13));
                                oRetVal.lstReceipt.Add(oTransData);
                            }

                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // This method logs under the GET_CLNT_RECEIPT tag, the same tag GET_CLNT_RECEIPT
                // itself uses.
                oLogMsg.logMsg("GET_CLNT_RECEIPT: " + exp.Message.ToString(), LogItemSeverity.Error);
            }
            return oRetVal;
        }



        /// <summary>
        /// Lists all receipts of the user given in Reserve1, with no paging or date filter. A
        /// UserID of 0 or less drops the WHERE clause and returns every receipt in the table. With
        /// authentication on, that case passes only when the session login is also 0.
        /// </summary>
        public List<TRX_TRANS_RECEIPT_GET> GET_CLNT_RECEIPT(TRX_IN_PARAM oParam)
        {
            List<TRX_TRANS_RECEIPT_GET> oRetVal = new List<TRX_TRANS_RECEIPT_GET>();
            try
            {
                if (oParam == null) return oRetVal;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                int UserID = Convert.ToInt32(oParam.Reserve1);
                
                if (oAuthenticate == ENABLE_DISABLE.YES)
                {
                    SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if(UserID != oSession.Login)
                    {
                        oLogMsg.logMsg("GET_CLNT_RECEIPT: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), LogItemSeverity.Error);
                        return oRetVal;
                    }
                }
                // Without a RowNr column, the fields are read from index 0, one position lower
                // than in the paged readers.
                string cmd = "Select [PayID], [RemarkID], [UserID], [DeptSourceID], [Status], [Amount], [Currency], [UTR], [Receipt], [Timestamp], [LedgerID], [ExchRate], AmountUSD from tbl_Trans_Manual_Recpt_v2 with (nolock)  ";
                if(UserID > 0)
                    cmd += " where [UserID] = @UserId";
                using (var getCmd = new SqlCommand(cmd, oConnection))
                {
                    // The parameter is added only when the WHERE clause references it. The command
                    // text and the parameter list must stay in step.
                    if(UserID > 0)
                        getCmd.Parameters.Add("@UserId", UserID);
                    using (var oSqlData = getCmd.ExecuteReader())
                    {
                        while (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                TRX_TRANS_RECEIPT_GET oTransData = new TRX_TRANS_RECEIPT_GET();
                                oTransData.oReceipt = new TRX_TRANS_RECEIPT();
                                oTransData.Tm = new TIMESTAMP_INFO();
                                oTransData.PayID = Convert.ToInt32(oSqlData.GetValue(0));
                                oTransData.oReceipt.RemarkID = Convert.ToInt32(oSqlData.GetValue(1));
                                oTransData.oReceipt.UserID = Convert.ToInt32(oSqlData.GetValue(2));
                                oTransData.oReceipt.DeptSourceID = Convert.ToInt32(oSqlData.GetValue(3));
                                if (ht_Dept_Info.Contains(oTransData.oReceipt.DeptSourceID))
                                {
                                    TRX_DEPT_SOURCE_GET oSrcGet = (TRX_DEPT_SOURCE_GET)ht_Dept_Info[oTransData.oReceipt.DeptSourceID];
                                    oTransData.oSource = oSrcGet.oSource.Source;
                                }
                                oTransData.oReceipt.Status = (STATUS)Convert.ToInt32(oSqlData.GetValue(4));
                                oTransData.oReceipt.Amount = Convert.ToDouble(oSqlData.GetValue(5));
                                oTransData.oReceipt.Curr = Convert.ToString(oSqlData.GetValue(6));
                                oTransData.oReceipt.Refer = Convert.ToString(oSqlData.GetValue(7));
                                oTransData.oReceipt.Receipt = Convert.ToString(oSqlData.GetValue(8));
                                oTransData.Tm.Tm_Str = Convert.ToDateTime(oSqlData.GetValue(9)).ToString("yyyy-MM-dd HH:mm:ss");
                                oTransData.oReceipt.LedgerID = Convert.ToInt32(oSqlData.GetValue(10));
                                oTransData.oReceipt.ExchRate = Convert.ToDouble(oSqlData.GetValue(11));
                                // UTR mirrors Refer, so both hold the stored UTR value.
                                oTransData.oReceipt.UTR = oTransData.oReceipt.Refer;
                                oTransData.oReceipt.AmountUSD = Convert.ToDouble(oSqlData.GetValue(12));
                                oRetVal.Add(oTransData);
                            }

                        }
                    }
                }
            }
            catch (Exception exp)
            {
                oLogMsg.logMsg("GET_CLNT_RECEIPT: " + exp.Message.ToString(), LogItemSeverity.Error);
            }
            return oRetVal;
        }

        /// <summary>
        /// Returns an admin view of receipts, joined to tbl_Users so that users can be filtered by
        /// email or first name. It builds a total count and one page, both with the same filters.
        /// oFilter.ExecID picks the partner profile list, oType picks the text filter, and Reserve1
        /// picks the status filter. Receipts whose UserID has no tbl_Users row are left out of both
        /// the count and the page.
        /// </summary>
        public TRX_TRANS_RECEIPT_GET_ALL GET_ADM_RECEIPT(FILTER_INFO oFilter)
        {
            TRX_TRANS_RECEIPT_GET_ALL oRetVal = new TRX_TRANS_RECEIPT_GET_ALL();
            oRetVal.lstTrans = new List<TRX_TRANS_RECEIPT_ADM_GET>();
            try
            {
                if (oFilter == null) return oRetVal;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                if (oAuthenticate == ENABLE_DISABLE.YES)
                {
                    SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                    if (oFilter.UserID != oSession.Login)
                    {
                        oLogMsg.logMsg("GET_ADM_RECEIPT: Invalid sesson #" + oFilter.Key + " " + oSession.Login.ToString(), LogItemSeverity.Error);
                        return oRetVal;
                    }
                }
                int ExecID = oFilter.ExecID;
                
                string szProfiles = GET_PROFILES_BY_PARTNER(ExecID);
                
                // The filter type goes through Int32, then Int16, before the enum cast. A type
                // other than EMAIL or NAME adds no text filter.
                FILTER_TYPE oType = (FILTER_TYPE)(Int16)Convert.ToInt32(oFilter.oType);
                // Status 1 filters on Status = 1, and Status 2 keeps every row whose status is not
                // 1. Any other value applies no status filter.
                int Status = Convert.ToInt32(oFilter.Reserve1);
                // This flag records whether the count query references @Value, so the parameter is
                // supplied exactly when the SQL needs it. A referenced but unsupplied parameter
                // makes the command fail.
                bool bCntValue = false;
                //Gets Count//
                string cmd_cnt = "Select count(*) from tbl_Trans_Manual_Recpt_v2 oReceipt with (nolock),tbl_Users oUser with (nolock) where oReceipt.[UserID] = oUser.[ProfileId]";
                if (Status == 1)
                    cmd_cnt += " and oReceipt.[Status] = @Status";
                if (Status == 2)
                    cmd_cnt += " and oReceipt.[Status] not in(1)";
                if (oType == FILTER_TYPE.EMAIL)
                {
                    // The search value is wrapped in % on both sides, so this is a contains match.
                    // Any % or _ typed by the user also acts as a wildcard.
                    cmd_cnt += " and oUser.[Email] LIKE @Value";
                    bCntValue = true;
                }
                if (oType == FILTER_TYPE.NAME)
                {
                    cmd_cnt += " and oUser.[First] LIKE @Value";
                    bCntValue = true;
                }
                
                // Unlike the by-source query, this window excludes both its start and its end.
                cmd_cnt += " and oReceipt.[Timestamp] > @dtFrom and oReceipt.[Timestamp] < @dtTo  ";
                if (szProfiles.Length > 0)
                    cmd_cnt += " and oReceipt.[UserID] IN (" + szProfiles + ")";
                using (var cntCmd = new SqlCommand(cmd_cnt, oConnection))
                {
                    
                    // @Status is bound only for Status 1. The Status 2 branch uses a literal and
                    // needs no parameter.
                    if (Status == 1)
                        cntCmd.Parameters.Add("@Status", Status);
                    if (bCntValue)
                        cntCmd.Parameters.AddWithValue("@Value", "%" + oFilter.Value + "%");
                    cntCmd.Parameters.Add("@dtFrom", oFilter.dtFrom);
                    cntCmd.Parameters.Add("@dtTo", oFilter.dtTo);
                    using (var oSqlData = cntCmd.ExecuteReader())
                    {
                        if (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                oRetVal.Count = Convert.ToInt32(oSqlData.GetValue(0));
                            }
                        }
                    }
                }
                
                // bValue plays the same role for the page query as bCntValue does for the count,
                // and both must match the SQL text they guard.
                bool bValue = false;
                string cmd = "Select * FROM(SELECT ROW_NUMBER() OVER(ORDER BY [Timestamp] desc) RowNr, oReceipt.[PayID], oReceipt.[RemarkID], oReceipt.[UserID], oReceipt.[DeptSourceID], oReceipt.[Status], oReceipt.[Amount], oReceipt.[Currency], oReceipt.[UTR], oReceipt.[Receipt], oReceipt.[Timestamp], oReceipt.[LedgerID], oReceipt.ExchRate, oReceipt.AmountUSD ";
                cmd += " from tbl_Trans_Manual_Recpt_v2 oReceipt with (nolock), tbl_Users oUser with (nolock) where oReceipt.[UserID] = oUser.[ProfileID] ";
                if (Status == 1)
                    cmd += " and oReceipt.[Status] = @Status";
                if (Status == 2)
                    cmd += " and oReceipt.[Status] not in(1)";
                if (oType == FILTER_TYPE.EMAIL)
                {
                    cmd += " and oUser.[Email] LIKE @Value";
                    bValue = true;
                }
                if (oType == FILTER_TYPE.NAME)
                {
                    cmd += " and oUser.[First] LIKE @Value";
                    bValue = true;
                }
                
                cmd += " and oReceipt.Timestamp > @dtFrom and oReceipt.Timestamp < @dtTo  ";
                if (szProfiles.Length > 0)
                    cmd += " and oReceipt.[UserID] IN (" + szProfiles + ")";
                
                // MaxCount is the last row number, not a page size. Initial 11 with MaxCount 20
                // returns rows 11 through 20, at most ten rows.
                cmd += " ) t WHERE RowNr BETWEEN "+oFilter.Initial.ToString() + " AND "+oFilter.MaxCount.ToString();
                using (var getCmd = new SqlCommand(cmd, oConnection))
                {
                    if (Status == 1)
                        getCmd.Parameters.Add("@Status", Status);
                    if (bValue)
                        getCmd.Parameters.AddWithValue("@Value", "%" + oFilter.Value + "%");
                    getCmd.Parameters.Add("@dtFrom", oFilter.dtFrom);
                    getCmd.Parameters.Add("@dtTo", oFilter.dtTo);
                    using (var oSqlData = getCmd.ExecuteReader())
                    {
                        while (oSqlData.Read())
                        {
                            if (!oSqlData.IsDBNull(0))
                            {
                                TRX_TRANS_RECEIPT_ADM_GET oTransData = new TRX_TRANS_RECEIPT_ADM_GET();
                                oTransData.oReceipt = new TRX_TRANS_RECEIPT();
                                // oUser starts as an empty snapshot and is replaced only when the
                                // user's profile is cached.
                                oTransData.oUser = new TRX_USER_SNAP();
                                oTransData.Tm = new TIMESTAMP_INFO();
                                oTransData.PayID = Convert.ToInt32(oSqlData.GetValue(1));
                                oTransData.oReceipt.RemarkID = Convert.ToInt32(oSqlData.GetValue(2));
                                oTransData.oReceipt.UserID = Convert.ToInt32(oSqlData.GetValue(3));
                                if (ht_User_Info.Contains(oTransData.oReceipt.UserID))
                                {
                                    // The snapshot takes the cached profile's First as Name, plus
                                    // its Profile id and Email.
                                    TRX_PROFILE oProf = (TRX_PROFILE)ht_User_Info[oTransData.oReceipt.UserID];
                                    TRX_USER_SNAP oUser = new TRX_USER_SNAP();
                                    oUser.Name = oProf.First;
                                    oUser.UserID = oProf.Profile;
                                    oUser.Email = oProf.Email;
                                    oTransData.oUser = oUser;
                                }
                                oTransData.oReceipt.DeptSourceID = Convert.ToInt32(oSqlData.GetValue(4));
                                if (ht_Dept_Info.Contains(oTransData.oReceipt.DeptSourceID))
                                {
                                    TRX_DEPT_SOURCE_GET oSrcGet = (TRX_DEPT_SOURCE_GET)ht_Dept_Info[oTransData.oReceipt.DeptSourceID];
                                    // Both the department name and the source type come from the
                                    // cache. An uncached source leaves them at their defaults.
                                    oTransData.DeptName = oSrcGet.oSource.DeptName;
                                    oTransData.oSource = oSrcGet.oSource.Source;
                                }
                                oTransData.oReceipt.Status = (STATUS)Convert.ToInt32(oSqlData.GetValue(5));
                                oTransData.oReceipt.Amount = Convert.ToDouble(oSqlData.GetValue(6));
                                oTransData.oReceipt.Curr = Convert.ToString(oSqlData.GetValue(7));
                                oTransData.oReceipt.Refer = Convert.ToString(oSqlData.GetValue(8));
                                oTransData.oReceipt.Receipt = Convert.ToString(oSqlData.GetValue(9));
                                oTransData.Tm.Tm_Str = Convert.ToDateTime(oSqlData.GetValue(10)).ToString("yyyy-MM-dd HH:mm:ss");
                                oTransData.oReceipt.LedgerID = Convert.ToInt32(oSqlData.GetValue(11));
                                oTransData.oReceipt.ExchRate = Convert.ToDouble(oSqlData.GetValue(12));
                                oTransData.oReceipt.UTR = oTransData.oReceipt.Refer;
                                oTransData.oReceipt.AmountUSD = Convert.ToDouble(oSqlData.GetValue(13));
                                oRetVal.lstTrans.Add(oTransData);
                            }

                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // The count may already be set when a later step fails, so Count can be non-zero
                // while lstTrans is empty or partial.
                oLogMsg.logMsg("GET_ADM_RECEIPT: " + exp.Message.ToString(), LogItemSeverity.Error);
            }
            return oRetVal;
        }

    }
}
