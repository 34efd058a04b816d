/*
 * Exposes service operations for introducing-broker commissions, users' saved bank details, admin
 * and client dashboard statistics, support tickets and message deletion, all sharing the class's
 * SQL connection, loggers and helper libraries. Most methods follow one path: return an empty
 * result on null input, call InitializeDB when oConnection is not open, and, when oAuthenticate is
 * ENABLE, resolve the request's session key to a login and compare it with an id carried in the
 * request. After that they either run parameterised SQL directly on oConnection or hand off to
 * oCommissionLib, oTicketObj or oMessageObj. The methods that catch exceptions log them and return
 * whatever result object they have built so far instead of throwing.
 */
using System;
using System.Data;
using StructCRMLib;
using StructNxLib;
using STRUCT_MASTER;
using System.Data.SqlClient;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Forwards the commission record straight to oCommissionLib and returns its result
        /// unchanged; this wrapper has no null check, session check or try/catch, so any exception
        /// from the library reaches the caller.
        /// </summary>
        public Ret_BOOL ADD_IB_SUBIB_COMM(TRX_IB_SUBIB_EARN_ADD oIB_SUBIB_Earn)
        {
            return oCommissionLib.ADD_IB_SUBIB_COMM(oIB_SUBIB_Earn);
        }

        /// <summary>
        /// Returns a client's commission earnings from the commission library once the session
        /// owner matches the requested profile; an empty TRX_IB_SUBIB_EARN_ALL is returned on null
        /// input, session mismatch or any exception.
        /// </summary>
        public TRX_IB_SUBIB_EARN_ALL GET_CNLT_IB_SUBIB_COMM(IBNx_SUBID_FILTER_INFO oFilterObj)
        {
            TRX_IB_SUBIB_EARN_ALL oRet = new TRX_IB_SUBIB_EARN_ALL();
            try
            {
                // A null filter returns the freshly built empty result before any database or
                // session work is done.
                if (oFilterObj == null)
                    return oRet;

                // The connection is shared by the whole class, so every database-facing method
                // reopens it through InitializeDB when it is not already open.
                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    // When authentication is enabled, the session key resolves to a login, and
                    // that login must equal the profile named in the filter. On a mismatch the
                    // method logs and returns the empty result. When authentication is disabled
                    // this whole check is skipped and the filter's profile is used as given.
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oFilterObj.Key);
                    if (oFilterObj.Profile != oValidate.Login)
                    {
                        oLogMsg.logMsg("GET_CLNT_IB_COMM: Invalid sesson #" + oFilterObj.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // Runs only after the session check passes; the library's result replaces the
                // empty default.
                oRet = oCommissionLib.GET_CNLT_IB_SUBIB_COMM(oFilterObj);
            }
            catch (Exception eX)
            {
                // Errors are logged with the exception message only, and oRet still holds the
                // empty default, so callers cannot tell a failure apart from "no earnings".
                oLogMsg.logMsg("GET_CNLT_IB_SUBIB_COMM " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Passes the admin filter straight to the commission library with no session check or
        /// exception handling in this method.
        /// </summary>
        public TRX_IB_EARN_ADM_GET_ALL GET_ADM_IB_COMM(FILTER_INFO oFilter)
        {
            return oCommissionLib.GET_ADM_IB_COMM(oFilter);
        }

        /// <summary>
        /// Shared reader behind GET_USER_BNK and GET_USER_BNK_ADM: it loads bank rows from
        /// tbl_User_BNK into PG_MRCT_CONFIG objects. It performs no session check itself, so
        /// callers must validate first. It returns an empty list on null input or error.
        /// </summary>
        private System.Collections.Generic.List<PG_MRCT_CONFIG> GET_USER_BNK_IN(CMT_MERCHANT_INFO_REQ oReq)
        {
            System.Collections.Generic.List<PG_MRCT_CONFIG> oRet = new System.Collections.Generic.List<PG_MRCT_CONFIG>();
            try
            {
                if (oReq == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // The column order here fixes the ordinal positions read below (0 = ProfileID
                // through 6 = Account_Name). Reordering the select list without changing the
                // GetValue indexes would put values in the wrong fields.
                string sQry = "select [ProfileID], [Account], [Bank_Name], [BankAddr], [IBAN_IFSC], [SWIFT],[Account_Name] from tbl_User_BNK with (nolock) ";
                if (oReq.UserID > 0)
                    sQry += " where [ProfileID] = @User ";
                using (SqlCommand oCmd = new SqlCommand(sQry, this.oConnection))
                {
                    // The parameter is added only when the WHERE clause was appended. A UserID of
                    // 0 or less therefore lists the bank rows of every profile; for example,
                    // UserID 0 returns all rows, while UserID 42 returns only profile 42's rows.
                    if (oReq.UserID > 0)
                        oCmd.Parameters.Add("@User", SqlDbType.Int).Value = oReq.UserID;
                    using (SqlDataReader SqlReader = oCmd.ExecuteReader())
                    {
                        while (SqlReader.Read())
                        {
                            // Rows with a null ProfileID are skipped; the other columns are passed
                            // through Convert.ToString, so a null in them becomes an empty string
                            // rather than an error.
                            if (!SqlReader.IsDBNull(0))
                            {
                                PG_MRCT_CONFIG oItem = new PG_MRCT_CONFIG();

                                oItem.UserID = Convert.ToInt32(SqlReader.GetValue(0));
                                oItem.Account = Convert.ToString(SqlReader.GetValue(1));
                                // The generic Reserve1 to Reserve5 fields carry Bank_Name,
                                // BankAddr, IBAN_IFSC, SWIFT and Account_Name in that order.
                                // ADD_USER_BNK writes them back in the same mapping.
                                oItem.Reserve1 = Convert.ToString(SqlReader.GetValue(2));
                                oItem.Reserve2 = Convert.ToString(SqlReader.GetValue(3));
                                oItem.Reserve3 = Convert.ToString(SqlReader.GetValue(4));
                                oItem.Reserve4 = Convert.ToString(SqlReader.GetValue(5));
                                oItem.Reserve5 = Convert.ToString(SqlReader.GetValue(6));

                                oRet.Add(oItem);
                            }
                        }
                    }
                }
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("GET_USER_BNK " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }
        /// <summary>
        /// Admin-side bank listing: it validates the session against the request's CreatedBy rather
        /// than its UserID, then reuses GET_USER_BNK_IN, so the UserID filter rules of that method
        /// apply.
        /// </summary>
        public System.Collections.Generic.List<PG_MRCT_CONFIG> GET_USER_BNK_ADM(CMT_MERCHANT_INFO_REQ oReq)
        {
            System.Collections.Generic.List<PG_MRCT_CONFIG> oRet = new System.Collections.Generic.List<PG_MRCT_CONFIG>();
            try
            {
                if (oReq == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                    // The session login must match CreatedBy, the acting user, not the profile
                    // whose banks are read. This lets one session read another profile's rows, or
                    // all rows when UserID is 0 or less.
                    if (oReq.CreatedBy != oValidate.Login)
                    {
                        oLogMsg.logMsg("GET_USER_BNK_ADM: Invalid sesson #" + oReq.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }
                // Runs only after validation. Any exception inside GET_USER_BNK_IN is already
                // caught there, so this call normally returns a list rather than throwing.
                oRet = GET_USER_BNK_IN(oReq);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("GET_USER_BNK_ADM " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }
        /// <summary>
        /// Client-side bank listing: the session must belong to the same UserID whose rows are
        /// read. The shared reader then does the query.
        /// </summary>
        public System.Collections.Generic.List<PG_MRCT_CONFIG> GET_USER_BNK(CMT_MERCHANT_INFO_REQ oReq)
        {
            System.Collections.Generic.List<PG_MRCT_CONFIG> oRet = new System.Collections.Generic.List<PG_MRCT_CONFIG>();
            try
            {
                if (oReq == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                    // Ties the session to UserID. With authentication enabled, a request for
                    // another profile's banks returns an empty list; a UserID of 0 or less only
                    // passes if the session login is that same value.
                    if (oReq.UserID != oValidate.Login)
                    {
                        oLogMsg.logMsg("GET_USER_BNK: Invalid sesson #" + oReq.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }
                oRet = GET_USER_BNK_IN(oReq);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("GET_USER_BNK " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }

        /// <summary>
        /// Inserts one bank record for the session's own profile and returns a Ret_BOOL whose
        /// Result is true only after the insert executes.
        /// </summary>
        public Ret_BOOL ADD_USER_BNK(PG_MRCT_CONFIG oBank)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                // Result starts false, so every early return and every caught exception reports
                // failure without further assignments.
                oRet.Result = false;
                if (oBank == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oBank.Key);
                    if (oBank.UserID != oValidate.Login)
                    {
                        oLogMsg.logMsg("ADD_USER_BNK: Invalid sesson #" + oBank.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // The Reserve fields map onto the columns in the same order GET_USER_BNK_IN reads
                // them back. No duplicate check is made here, so adding the same account twice
                // stores two rows.
                string sQry = "Insert into tbl_User_BNK ([ProfileID], [Account], [Bank_Name], [BankAddr], [IBAN_IFSC], [SWIFT],[Account_Name] )";
                sQry += " values(@ProfileId,@Account,@Reserve1,@Reserve2,@Reserve3, @Reserve4,@Reserve5)";

                using (System.Data.SqlClient.SqlCommand SqlCmd = new System.Data.SqlClient.SqlCommand(sQry, this.oConnection))
                {
                    SqlCmd.Parameters.Add("@ProfileId", System.Data.SqlDbType.Int).Value = oBank.UserID;
                    SqlCmd.Parameters.Add("@Account", System.Data.SqlDbType.VarChar).Value = oBank.Account;
                    SqlCmd.Parameters.Add("@Reserve1", System.Data.SqlDbType.VarChar).Value = oBank.Reserve1;
                    SqlCmd.Parameters.Add("@Reserve2", System.Data.SqlDbType.VarChar).Value = oBank.Reserve2;
                    SqlCmd.Parameters.Add("@Reserve3", System.Data.SqlDbType.VarChar).Value = oBank.Reserve3;
                    SqlCmd.Parameters.Add("@Reserve4", System.Data.SqlDbType.VarChar).Value = oBank.Reserve4;
                    SqlCmd.Parameters.Add("@Reserve5", System.Data.SqlDbType.VarChar).Value = oBank.Reserve5;

                    SqlCmd.ExecuteNonQuery();

                    // Reached only if ExecuteNonQuery did not throw; a database error jumps to the
                    // catch with Result still false and no user message.
                    oRet.Result = true;
                    oRet.MSG_USER = "Bank Details Added successfully";
                }
            }
            catch(Exception eX)
            {
                this.oLogMsg.logMsg("ADD_USER_BNK " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }

        /// <summary>
        /// Deletes one bank row identified by profile id (Reserve1, parsed as an int) and account
        /// (Reserve2). It first counts matching rows so that a missing row can be reported with a
        /// message instead of a silent no-op.
        /// </summary>
        public Ret_BOOL DELETE_USER_BNK(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                oRet.Result = false;
                if (oParam == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();
                // A non-numeric Reserve1 throws here and is caught below, so the call returns
                // Result false with nothing logged except the conversion error.
                int nProfileId = Convert.ToInt32(oParam.Reserve1);

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Unlike the other bank methods, a session mismatch here also sets ERR_DEV so
                    // the caller gets a reason alongside Result false.
                    if (nProfileId != oValidate.Login)
                    {
                        oRet.ERR_DEV = "Invalid session ";
                        oLogMsg.logMsg("DELETE_USER_BNK: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                int nCount = 0;
                // The count uses the same profile and account pair as the DELETE below. If several
                // rows share that pair, all of them are removed by the single DELETE.
                string sQry = "Select count(*)  from tbl_User_BNK with (nolock) where [ProfileID] = @ProfileId and [Account] =@Account";
                
                using (System.Data.SqlClient.SqlCommand SqlCmd = new System.Data.SqlClient.SqlCommand(sQry, this.oConnection))
                {
                    SqlCmd.Parameters.Add("@ProfileId", System.Data.SqlDbType.Int).Value = nProfileId;
                    SqlCmd.Parameters.Add("@Account", System.Data.SqlDbType.VarChar).Value = oParam.Reserve2;
                    using (System.Data.SqlClient.SqlDataReader SqlReader = SqlCmd.ExecuteReader())
                    {
                        if (SqlReader.Read())
                        {
                            if (!SqlReader.IsDBNull(0))
                            {
                                nCount = Convert.ToInt32(SqlReader.GetValue(0));
                                
                            }
                        }
                    }
                }
                // Example: profile 7 with account "A1" stored once gives nCount 1, so the row is
                // deleted and Result becomes true. An unknown account gives 0 and takes the else
                // branch.
                if (nCount > 0)
                {
                    string sQry1 = " DELETE FROM [dbo].[tbl_User_BNK] where [ProfileID] = @ProfileId and [Account] =@Account";
                    using (System.Data.SqlClient.SqlCommand SqlCmd1 = new System.Data.SqlClient.SqlCommand(sQry1, this.oConnection))
                    {
                        SqlCmd1.Parameters.Add("@ProfileId", System.Data.SqlDbType.Int).Value = nProfileId;
                        SqlCmd1.Parameters.Add("@Account", System.Data.SqlDbType.VarChar).Value = oParam.Reserve2;
                        SqlCmd1.ExecuteNonQuery();
                        oRet.Result = true;
                        oRet.MSG_USER = "Bank Details Deleted successfully ";
                    }
                }
                else
                {
                    // A missing row is reported through MSG_USER with Result still false, and it
                    // is logged at error severity.
                    oRet.MSG_USER = "ProfileId/Account Id Not Valid ";
                    oLogMsg.logMsg("DELETE_USER_BNK " + oRet.MSG_USER.ToString(), LogItemSeverity.ERROR);
                    return oRet;
                }
               
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("DELETE_USER_BNK: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }

        // FOR DAY STAT
        public ADM_STAT_DSH GET_ADM_STAT_DSH(ADM_DSH_CONFIG oConfig)
        {
            // The three chart lists are created before any check, so callers always receive
            // non-null lists even when the method returns early or fails.
            ADM_STAT_DSH oRet = new ADM_STAT_DSH();
            oRet.lst_PL = new System.Collections.Generic.List<ADM_STAT_PL>();
            oRet.lst_DW = new System.Collections.Generic.List<ADM_STAT_DW>();
            oRet.lst_Comm = new System.Collections.Generic.List<ADM_STAT_COMM>();
            try
            {
                if (oConfig == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate: the back office reads the dashboard
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oConfig.Key);
                    // Dashboard access needs the session's login to exist as an executive in
                    // oExecutiveLib. No id in the request is compared, so any executive session
                    // passes.
                    if (!oExecutiveLib.VALIDATE_EXEC_EXIST(oValidate.Login))
                    {
                        oLogMsg.logMsg("GET_ADM_STAT_DSH: Invalid sesson #" + oConfig.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }


                // These conversions run after the session check. An unparseable date throws and is
                // caught, leaving the result with only its empty lists.
                System.DateTime dtFrom = System.Convert.ToDateTime(oConfig.dtFrom);
                System.DateTime dtTo = System.Convert.ToDateTime(oConfig.dtTo);

                // tbl_Stat_Overall_Snap is read without a filter. Each row with a non-null first
                // column overwrites the totals, so the returned totals come from the last such row
                // read.
                string sQry = "Select [w_Deposit], [w_Withdraw], [a_Deposit], [a_Withdraw], [Lots], [Profit], [Loss], [NetPL], [Commission], [ActiveTrader], [InActiveTrader] from tbl_Stat_Overall_Snap with (nolock) ";
                using (SqlCommand oCmd = new SqlCommand(sQry, this.oConnection))
                {
                    using (SqlDataReader SqlReader = oCmd.ExecuteReader())
                    {
                        // If the table is empty, oOvl_Trade and oOvl_IB are never created and stay
                        // at whatever the ADM_STAT_DSH constructor gives them.
                        while (SqlReader.Read())
                        {
                            if (!SqlReader.IsDBNull(0))
                            {
                                oRet.w_Dept_All = Convert.ToDouble(SqlReader.GetValue(0));
                                oRet.w_WDraw_All = Convert.ToDouble(SqlReader.GetValue(1));

                                oRet.oOvl_Trade = new ADM_STAT_TRADE();
                                oRet.a_Dept_All = Convert.ToDouble(SqlReader.GetValue(2));
                                oRet.a_WDraw_All = Convert.ToDouble(SqlReader.GetValue(3));

                                oRet.oOvl_Trade.Lt = Convert.ToDouble(SqlReader.GetValue(4));
                                oRet.oOvl_Trade.Pr = Convert.ToDouble(SqlReader.GetValue(5));
                                oRet.oOvl_Trade.Ls = Convert.ToDouble(SqlReader.GetValue(6));
                                oRet.oOvl_Trade.PL = Convert.ToDouble(SqlReader.GetValue(7));

                                oRet.oOvl_IB = new ADM_STAT_IB();
                                oRet.oOvl_IB.Cm = Convert.ToDouble(SqlReader.GetValue(8));
                                // The IB totals reuse the overall traded lots, so oOvl_IB.Lt
                                // always equals oOvl_Trade.Lt from the same row.
                                oRet.oOvl_IB.Lt = oRet.oOvl_Trade.Lt;

                                oRet.a_Act_All = Convert.ToInt32(SqlReader.GetValue(9));
                                oRet.a_INAct_All = Convert.ToInt32(SqlReader.GetValue(10));
                            }
                        }
                    }
                }

                // The daily summary objects are created before the query, so they exist even when
                // no daily rows fall in the range.
                oRet.oDaily_Trade = new ADM_STAT_TRADE();
                oRet.oDaily_IB = new ADM_STAT_IB();

                string sQry2 = "Select [Timestamp], [a_Deposit], [a_Withdraw], [Lots], [Profit], [Loss], [NetPL], [Commission] from tbl_Stat_Daily_Snap with (nolock) ";
                // The range excludes dtFrom and includes dtTo. Example: from 2 to 5 returns rows
                // stamped after day 2 up to and including day 5. Ascending order makes the final
                // row the latest one.
                sQry2 += " where [Timestamp] > @dtFrom and [Timestamp] <= @dtTo order by [Timestamp] asc ";
                using (SqlCommand oCmd2 = new SqlCommand(sQry2, this.oConnection))
                {
                    oCmd2.Parameters.Add("@dtFrom", SqlDbType.DateTime).Value = dtFrom;
                    oCmd2.Parameters.Add("@dtTo", SqlDbType.DateTime).Value = dtTo;
                    using (SqlDataReader SqlReader = oCmd2.ExecuteReader())
                    {
                        while (SqlReader.Read())
                        {
                            if (!SqlReader.IsDBNull(0))
                            {
                                System.DateTime dtCurr = System.Convert.ToDateTime(SqlReader.GetValue(0));
                                // Tm_Secs is the whole number of seconds from dtConstant to the
                                // row's timestamp, truncated by the long cast.
                                TimeSpan ts = dtCurr - dtConstant;
                                ADM_STAT_DW oDw = new ADM_STAT_DW();
                                oDw.DP = Convert.ToDouble(SqlReader.GetValue(1));
                                oDw.WD = Convert.ToDouble(SqlReader.GetValue(2));
                                oDw.Tm = new TIMESTAMP_INFO();
                                oDw.Tm.Tm_Str = dtCurr.ToString("yyyy-MM-dd HH:mm:ss");
                                oDw.Tm.Tm_Secs = (long)ts.TotalSeconds;
                                oRet.lst_DW.Add(oDw);
                                // These "today" values and the oDaily_IB and oDaily_Trade fields
                                // below are overwritten on each row. Because the rows are
                                // ascending, they end up holding the latest day in the range,
                                // while the lists hold every day.
                                oRet.a_Dept_Ty = oDw.DP;
                                oRet.a_WDraw_Ty = oDw.WD;

                                ADM_STAT_PL oPl = new ADM_STAT_PL();
                                oPl.Lt = Convert.ToDouble(SqlReader.GetValue(3));
                                oPl.Pr = Convert.ToDouble(SqlReader.GetValue(4));
                                oPl.Ls = Convert.ToDouble(SqlReader.GetValue(5));
                                oPl.PL = Convert.ToDouble(SqlReader.GetValue(6));
                                oPl.Tm = oDw.Tm;
                                oRet.lst_PL.Add(oPl);

                                ADM_STAT_COMM oComm = new ADM_STAT_COMM();
                                oComm.Cm = Convert.ToDouble(SqlReader.GetValue(7));
                                oComm.Tm = oDw.Tm;
                                oRet.lst_Comm.Add(oComm);

                                // The PL, DW and Comm points built from one row share a single
                                // TIMESTAMP_INFO instance, so changing Tm on one changes it on all
                                // three.
                                oRet.oDaily_IB.Cm = oComm.Cm;
                                oRet.oDaily_IB.Lt = oPl.Lt;

                                oRet.oDaily_Trade.Ls = oPl.Ls;
                                oRet.oDaily_Trade.Pr = oPl.Pr;
                                oRet.oDaily_Trade.Lt = oPl.Lt;
                                oRet.oDaily_Trade.PL = oPl.PL;
                            }
                        }
                    }
                }
            }
            catch (Exception eX)
            {
                oLogMsg.logMsg("GET_ADM_STAT_DSH " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Builds balance figures for a trading account. It tries the live manager first, using the
        /// cached account's plan to pick the package's manager, and falls back to tbl_User_Accounts
        /// when that yields no account number.
        /// </summary>
        private MQ_ACCOUNT_INFO GET_USR_ACCOUNT_INFO(System.Int64 Account)
        {
            MQ_ACCOUNT_INFO oUsr = new MQ_ACCOUNT_INFO();

            try
            {
                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Both caches must contain entries: the account in ht_User_Accounts and its PlanID
                // in ht_User_Pkg. If either lookup misses, oUsr keeps MT4Accont 0 and the database
                // fallback runs.
                if(ht_User_Accounts.Contains(Account))
                {
                    TRX_PROFILE_ACCOUNT oAcc = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];
                    if(ht_User_Pkg.Contains(oAcc.PlanID))
                    {
                        TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oAcc.PlanID];
                        oUsr = oMT5Manager.GET_ACCOUNT_INFO(oAcc.Account, oPkg.oPkg.Manager);
                    }
                }
                
                // Old record
                if (oUsr.MT4Accont == 0)
                {
                    // This fallback runs whenever MT4Accont is still 0, whether the caches missed
                    // or the manager call returned an account number of 0.
                    string sQry = "select  [Credit], [Equity], [Balance], [Margin] from tbl_User_Accounts with (nolock) where [Account] = @Account ";
                    using (System.Data.SqlClient.SqlCommand SqlCmd = new System.Data.SqlClient.SqlCommand(sQry, this.oConnection))
                    {
                        SqlCmd.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = Account;
                        using (System.Data.SqlClient.SqlDataReader SqlReader = SqlCmd.ExecuteReader())
                        {
                            if (SqlReader.Read())
                            {
                                if (!SqlReader.IsDBNull(0))
                                {
                                    // The account number is set only when a row with a non-null
                                    // Credit exists, so an unknown account comes back with
                                    // MT4Accont 0 and default balances.
                                    oUsr.MT4Accont = Account;
                                    oUsr.Credit = Convert.ToDouble(SqlReader.GetValue(0));
                                    oUsr.Equity = Convert.ToDouble(SqlReader.GetValue(1));
                                    oUsr.Balance = Convert.ToDouble(SqlReader.GetValue(2));
                                    oUsr.Margin = Convert.ToDouble(SqlReader.GetValue(3));

                                }
                            }
                        }
                    }
                }

            }
            catch(Exception eX)
            {
                oLogMsg.logMsg("GET_USR_ACCOUNT_INFO " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oUsr;
        }

        //FOR CLIENT DAY CHART
        public CLNT_STAT_CHRT_ALL GET_CLNT_DSH_CHRT(CLNT_STAT_FILTER oFilter)
        {
            // Builds a client's dashboard: current balance and equity, lifetime trade totals, and
            // a per-day chart list for one account. The list is created up front so it is never
            // null in the result.
            CLNT_STAT_CHRT_ALL oRet = new CLNT_STAT_CHRT_ALL();
            oRet.lstChart = new System.Collections.Generic.List<CLNT_STAT_CHRT>();
            try
            {
                if (oFilter == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    // With authentication on, the account must be in ht_User_Accounts, and its
                    // ProfileId must match the session's login. An account missing from the cache
                    // is rejected even if it exists in the database.
                    if (this.ht_User_Accounts.Contains(oFilter.Account))
                    {
                        var oAcc = (TRX_PROFILE_ACCOUNT)this.ht_User_Accounts[oFilter.Account];
                        var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                        if (oAcc.ProfileId != oValidate.Login)
                        {
                            oLogMsg.logMsg("GET_CLNT_DSH_CHRT: Invalid sesson #" + oFilter.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                            return oRet;
                        }
                    }
                    else
                    {
                        // This log line carries the session key and account number, not a login,
                        // because no session lookup was made on this path.
                        oLogMsg.logMsg("GET_CLNT_DSH_CHRT: Invalid account #" + oFilter.Key + " " + oFilter.Account.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // Balance and equity come from the manager-or-database lookup. If both miss, they
                // stay at the MQ_ACCOUNT_INFO defaults.
                MQ_ACCOUNT_INFO oMQ = GET_USR_ACCOUNT_INFO(oFilter.Account);

                oRet.Bl = oMQ.Balance;
                oRet.Eq = oMQ.Equity;

                // r_Pl and Le are always returned as 0; nothing below assigns them.
                oRet.r_Pl = 0;
                oRet.Le = 0;

                // Only the first row is read. LastUpdatedOn is selected but not copied into the
                // result.
                string sQry1 = "select [TradedLot], [Profit], [Loss], [NetPL], [LastUpdatedOn] from tbl_Stat_Overall_User with (nolock) where Account = @Account ";
                using (System.Data.SqlClient.SqlCommand SqlCmd = new System.Data.SqlClient.SqlCommand(sQry1, this.oConnection))
                {
                    SqlCmd.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = oFilter.Account;
                    using (System.Data.SqlClient.SqlDataReader SqlReader = SqlCmd.ExecuteReader())
                    {
                        if (SqlReader.Read())
                        {
                            if (!SqlReader.IsDBNull(0))
                            {
                                oRet.Lt = Convert.ToDouble(SqlReader.GetValue(0));
                                oRet.Pr = Convert.ToDouble(SqlReader.GetValue(1));
                                oRet.Ls = Convert.ToDouble(SqlReader.GetValue(2));
                                oRet.Pl = Convert.ToDouble(SqlReader.GetValue(3));
                            }
                        }
                    }
                }

                

                // Rows come newest first, so lstChart[0] is the latest day. This is the opposite
                // of the ascending order used by the admin dashboard.
                string sQry2 = "Select [Timestamp], [NetPL], [Balance], [Equity], [Drawdown], Profit, Loss, TradedLot from tbl_Stat_Daily_User with (nolock) where Account = @Account order by [Timestamp] desc";
                using (System.Data.SqlClient.SqlCommand SqlCmd = new System.Data.SqlClient.SqlCommand(sQry2, this.oConnection))
                {
                    SqlCmd.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = oFilter.Account;
                    using (System.Data.SqlClient.SqlDataReader SqlReader = SqlCmd.ExecuteReader())
                    {
                        while (SqlReader.Read())
                        {
                            if (!SqlReader.IsDBNull(0))
                            {
                                CLNT_STAT_CHRT oChart = new CLNT_STAT_CHRT();


                                oChart.Tm = new TIMESTAMP_INFO();
                                // Unlike the admin dashboard, only the formatted string is set
                                // here; Tm_Secs is left at its default.
                                System.DateTime dtCurr = System.Convert.ToDateTime(SqlReader.GetValue(0));
                                oChart.Tm.Tm_Str = dtCurr.ToString("yyyy-MM-dd HH:mm:ss");

                                oChart.Pl = Convert.ToDouble(SqlReader.GetValue(1));
                                oChart.Bi = Convert.ToDouble(SqlReader.GetValue(2));
                                oChart.Eq = Convert.ToDouble(SqlReader.GetValue(3));
                                oChart.Dr = Convert.ToDouble(SqlReader.GetValue(4));
                                oChart.Pr = Convert.ToDouble(SqlReader.GetValue(5));
                                oChart.Ls = Convert.ToDouble(SqlReader.GetValue(6));
                                oChart.Lt = Convert.ToDouble(SqlReader.GetValue(7));

                                oRet.lstChart.Add(oChart);
                            }
                        }
                    }
                }
            }
            catch(Exception eX)
            {
                oLogMsg.logMsg("GET_CLNT_CHRT_STAT: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }
        /// <summary>
        /// Forwards the new ticket to oTicketObj. There is no session check here, and any exception
        /// is logged while Result stays 0.
        /// </summary>
        public Ret_INT MAKE_SUPPORT_TICKET(TKTNx_RAISE_TKT uSupportTkt)
        {
            Ret_INT nRetVal = new Ret_INT();
            nRetVal.Result = 0;
            try
            {
                // The ticket object's Ret_INT replaces the preset one, so the value set before the
                // call only survives when the ticket object throws.
                nRetVal = this.oTicketObj.MAKE_SUPPORT_TICKET(uSupportTkt);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("MAKE_SUPPORT_TICKET: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return nRetVal;
        }
        /// <summary>
        /// Lists a client's tickets: Reserve1 carries the profile id and Reserve2 the status
        /// filter, both parsed as integers.
        /// </summary>
        public TKTNx_CLNT_ALL GET_CLNT_TKT(TKTNx_PARAM oParam)
        {
            TKTNx_CLNT_ALL oRet = new TKTNx_CLNT_ALL();
            try
            {
                if (oParam == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Parsed before the session check. A non-numeric value throws, is caught, and
                // returns an empty ticket list.
                int nProfile = System.Convert.ToInt32(oParam.Reserve1);
                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (nProfile != oValidate.Login)
                    {
                        oLogMsg.logMsg("GET_CLNT_TKT: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }


                // The status value is passed to the ticket object as a plain integer; its meaning
                // is decided there.
                int nStatus = System.Convert.ToInt32(oParam.Reserve2);
                oRet = oTicketObj.GET_CLNT_TKT(nProfile, nStatus);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("GET_CLNT_TKT: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }
        /// <summary>
        /// Forwards the message with no null check, session check or exception handling in this
        /// method.
        /// </summary>
        public Ret_BOOL MAKE_SUPPORT_MESSAGE(TKTNx_MESSAGE oTktMsg)
        {
            return oTicketObj.MAKE_SUPPORT_MESSAGE(oTktMsg);
        }
        /// <summary>
        /// Returns a ticket's message thread. Reserve1 is the ticket id, and with authentication
        /// on, the ticket must be among the session owner's own tickets.
        /// </summary>
        public TKTNx_CLNT_MESSAGE_ALL GET_CLNT_TKT_MESSAGE(TKTNx_PARAM oParam)
        {
            TKTNx_CLNT_MESSAGE_ALL oRet = new TKTNx_CLNT_MESSAGE_ALL();
            try
            {
                if (oParam == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // A non-numeric Reserve1 throws before validation and yields an empty result.
                int nTicketID = System.Convert.ToInt32(oParam.Reserve1);
                // Session validate: the ticket is one of the session's own
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Ownership is checked by fetching the session login's tickets with status
                    // argument 0 and searching them for this ticket id. A ticket that is not in
                    // that list returns an empty result.
                    if (!oTicketObj.GET_CLNT_TKT(oValidate.Login, 0).lstTicket.Exists(t => t.TicketID == nTicketID))
                    {
                        oLogMsg.logMsg("GET_CLNT_TKT_MESSAGE: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // Reached after the ownership check, or directly when authentication is disabled,
                // in which case any ticket id can be read.
                oRet = this.oTicketObj.GET_CLNT_TKT_MESSAGE(nTicketID);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("GET_CLNT_TKT_MESSAGE: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }
        /// <summary>
        /// Admin ticket listing: the session login must equal the integer in Reserve4. The whole
        /// parameter object is then passed on to the ticket object.
        /// </summary>
        public TKTNx_MESSAGE_ALL GET_ADM_TKT(TKTNx_PARAM oParam)
        {
            TKTNx_MESSAGE_ALL oRet = new TKTNx_MESSAGE_ALL();
            try
            {
                if (oParam == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                
                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Parsed inside the authentication block. With authentication disabled,
                    // Reserve4 is never read or validated.
                    int nLogin = System.Convert.ToInt32(oParam.Reserve4);
                    if (nLogin != oValidate.Login)
                    {
                        oLogMsg.logMsg("GET_ADM_TKT: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }


                // The ticket object receives the full parameter object, so the filter fields it
                // uses are decided there.
                oRet = this.oTicketObj.GET_ADM_TKT(oParam);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("GET_ADM_TKT: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }
        /// <summary>
        /// Marks ticket read status after the same Reserve4-equals-session-login check used by
        /// GET_ADM_TKT, then returns the ticket object's result.
        /// </summary>
        public Ret_BOOL UPDATE_SUPPORT_TICKET_READ_STATUS(TKTNx_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                oRet.Result = false;
                if (oParam == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // A missing or non-numeric Reserve4 throws here, which lands in the catch and
                    // returns Result false.
                    int nLogin = System.Convert.ToInt32(oParam.Reserve4);
                    if (nLogin != oValidate.Login)
                    {
                        oLogMsg.logMsg("UPDATE_SUPPORT_TICKET_READ_STATUS: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }


                oRet = this.oTicketObj.UPDATE_SUPPORT_TICKET_READ_STATUS(oParam);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("UPDATE_SUPPORT_TICKET_READ_STATUS: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }

        /// <summary>
        /// Changes a ticket's status. Reserve1 is the ticket id, Reserve2 the numeric status and
        /// Reserve4 the acting executive id. Unlike its neighbours, this method does not reopen the
        /// connection itself.
        /// </summary>
        public Ret_BOOL UPDATE_SUPPORT_TICKET(TKTNx_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                oRet.Result = false;
                if (oParam == null)
                    return oRet;

                // Session validate: the back office sets the status
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    int nExecID = System.Convert.ToInt32(oParam.Reserve4);
                    // Both conditions must hold: Reserve4 equals the session login, and that id
                    // exists as an executive. A client session claiming its own id still fails the
                    // second check.
                    if (nExecID != oValidate.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(nExecID))
                    {
                        oLogMsg.logMsg("UPDATE_SUPPORT_TICKET: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // Parsed after validation. With authentication off, the executive id in Reserve4
                // is never read.
                int tktid = System.Convert.ToInt32(oParam.Reserve1);

                // The integer is cast to TKTNx_TICKET_STATUS without a range check. A number with
                // no named enum member is still passed through, as for example 99 becomes
                // (TKTNx_TICKET_STATUS)99.
                TKTNx_TICKET_STATUS status = (TKTNx_TICKET_STATUS)System.Convert.ToInt32(oParam.Reserve2);
                oRet = this.oTicketObj.UPDATE_SUPPORT_TICKET(tktid, status);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("UPDATE_SUPPORT_TICKET: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }

        /// <summary>
        /// Deletes or edits a message-centre entry through oMessageObj once the session login
        /// matches the admin id in Reserve2. It returns a default Ret_BOOL on null input, mismatch
        /// or error.
        /// </summary>
        public Ret_BOOL DELETE_EDIT_MESSAGE(MXGNx_IN_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                if (oParam == null)
                    return oRet;

                if (this.oConnection.State != System.Data.ConnectionState.Open)
                    this.InitializeDB();

                // Session validate
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    var oValidate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // The admin id comes from Reserve2 here, not Reserve4 as in the ticket
                    // methods; a non-numeric value throws and is caught.
                    int nAdminId = System.Convert.ToInt32(oParam.Reserve2);
                    if (nAdminId != oValidate.Login)
                    {
                        oLogMsg.logMsg("DELETE_EDIT_MESSAGE: Invalid sesson #" + oParam.Key + " " + oValidate.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // The whole parameter object is forwarded; which action runs is decided inside
                // oMessageObj.
                oRet = this.oMessageObj.DELETE_EDIT_MESSAGE(oParam);
            }
            catch (Exception eX)
            {
                this.oLogMsg.logMsg("ADD_EDIT_MESSAGE_CENTER: " + eX.Message.ToString(), LogItemSeverity.ERROR);
            }


            return oRet;
        }
    }
}
