/*
 * Keeps client wallets in tbl_User_Account_Lmt, their ledger in tbl_WLT_Ledger and account-type
 * templates in tbl_WLT_Account_Type, all through one SqlConnection opened in the constructor. Each
 * public method calls EnsureOpen, does its work and turns refusals and exceptions into a failed
 * return value plus a log line instead of throwing. Wallet rows go through NORMALIZE and
 * CHECK_LIMITS before ADD_LIMIT_PARAMS writes the four ways (send, receive, withdraw, deposit) as
 * parameters. Transfers run under oTransLock: roll the daily counters, read both rows, validate,
 * then debit, credit and write two ledger entries. Ledger names and emails come from an in-memory
 * user view that INITIAL_WALLET_PR and INITIAL_WALLET_USER fill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using StructNxLib;
using STRUCT_MASTER;

namespace WalletAPI
{
    // The client wallet: wallet accounts with their balances and limits in tbl_User_Account_Lmt (the rows src/ itself reads
    // and writes), the account types new wallets copy their limits from, the wallet ledger and instant wallet-to-wallet transfers.
    public class WalletAPI
    {
        /// <summary>
        /// Refusals and caught exceptions are written here instead of being raised, so callers
        /// learn about failures only from return values and this log.
        /// </summary>
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        /// <summary>
        /// One connection is shared by every method of this instance and is reopened on demand by
        /// EnsureOpen. If the constructor failed to open it, it stays null.
        /// </summary>
        private readonly SqlConnection oConnection;
        /// <summary>
        /// Serialises the read-check-write sequences of this instance: the duplicate-tag check and
        /// insert in ADD_WALLET, limit edits in ADD_EDIT_USER_RISK, and every transfer in MOVE. It
        /// has no effect on other processes writing the same rows.
        /// </summary>
        private readonly object oTransLock = new object();
        /// <summary>
        /// Guards ht_Wallet_Users. INITIAL_WALLET_PR swaps in a whole new table under it rather
        /// than changing the old one.
        /// </summary>
        private readonly object oUserLock = new object();
        /// <summary>
        /// LoginID -&gt; CMT_USER_INFO. It is read by GET_VIEW_USER for profile checks and for the
        /// names and emails shown in the ledger. It is never filled from the database.
        /// </summary>
        private Hashtable ht_Wallet_Users = new Hashtable();

        /// <summary>
        /// Static, so every WalletAPI instance in the process draws reference suffixes from one
        /// counter. Interlocked.Increment is what keeps concurrent increments distinct.
        /// </summary>
        private static long nRefCounter = 0;
        /// <summary>
        /// Fixed UTC origin for GET_TRANS_REFERENCE. References count milliseconds from here, which
        /// keeps them shorter than Unix-epoch milliseconds.
        /// </summary>
        private static readonly DateTime dtConstant = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // The four ways money moves through a wallet, as src/ numbers them (VALIDATE_TRANS_LIMIT's Send_Recv):
        // 1 send, 2 receive, 3 withdraw, 4 deposit; each is a column suffix in tbl_User_Account_Lmt.
        private static readonly string[] Ways = { "Send", "Recv", "WDraw", "Dept" };

        /// <summary>
        /// Column list that READ_RISK reads by name. Any column READ_RISK or READ_WAY indexes must
        /// appear here, or the reader throws when the row is read.
        /// </summary>
        private static readonly string LMT_COLS = "[ID], [LoginId], [Account], [Currency], [Status], [Balance], [Pending], [Tag], [PkgID], [Curr_Daily_On], [CreatedOn], "
            + "[Status_PerTrans_Recv], [Lmt_PerTrans_Recv], [Lmt_Daily_Recv], [Curr_Daily_Recv], [Lmt_Overall_Recv], [Curr_Overall_Recv], "
            + "[Status_PerTrans_Send], [Lmt_PerTrans_Send], [Lmt_Daily_Send], [Curr_Daily_Send], [Lmt_Overall_Send], [Curr_Overall_Send], "
            + "[Status_PerTrans_Dept], [Lmt_PerTrans_Dept], [Lmt_Daily_Dept], [Curr_Daily_Dept], [Lmt_Overall_Dept], [Curr_Overall_Dept], "
            + "[Status_PerTrans_WDraw], [Lmt_PerTrans_WDraw], [Lmt_Daily_WDraw], [Curr_Daily_WDraw], [Lmt_Overall_WDraw], [Curr_Overall_WDraw], "
            + "[Fee_Dept], [Fee_WDraw], [Fee_Send], [Fee_Recv], [Process_Dept], [Process_WDraw], [Process_Send], [Process_Recv], [Debit], [Credit]";

        /// <summary>
        /// Column order here is also the insert order in ADD_ADM_ACCOUNT_TYPE, whose sVals is built
        /// to match it one-for-one. Reordering either side alone puts values in the wrong columns.
        /// </summary>
        private static readonly string TYPE_COLS = "[TypeID], [Name], [Currency], "
            + "[Status_Recv], [Lmt_PerTrans_Recv], [Lmt_Daily_Recv], [Lmt_Overall_Recv], "
            + "[Status_Send], [Lmt_PerTrans_Send], [Lmt_Daily_Send], [Lmt_Overall_Send], "
            + "[Status_Dept], [Lmt_PerTrans_Dept], [Lmt_Daily_Dept], [Lmt_Overall_Dept], "
            + "[Status_WDraw], [Lmt_PerTrans_WDraw], [Lmt_Daily_WDraw], [Lmt_Overall_WDraw], "
            + "[Fee_Dept], [Fee_WDraw], [Fee_Send], [Fee_Recv], [Process_Dept], [Process_WDraw], [Process_Send], [Process_Recv], [Debit], [Credit]";

        /// <summary>
        /// Left join, so a ledger entry whose wallet row is gone is still listed, with empty
        /// Currency and Tag. "where 1 = 1" lets READ_LEDGER append every filter as " and ...".
        /// </summary>
        private static readonly string LEDGER_FROM = " from tbl_WLT_Ledger oLed with (nolock) left join tbl_User_Account_Lmt oAcc with (nolock) on oAcc.[Account] = oLed.[Account] where 1 = 1 ";

        /// <summary>
        /// The logger is built first so that a failure to open the connection can still be logged.
        /// </summary>
        public WalletAPI(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                // On failure oConnection stays null. Later, every method that reaches EnsureOpen
                // fails inside its own catch and returns its default answer.
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("WalletAPI(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        #region Users

        /// <summary>
        /// Takes the users src/ knows (LoginID -> CMT_USER_INFO) as the library's view of the users.
        /// </summary>
        public void INITIAL_WALLET_PR(Hashtable ht_Users)
        {
            try
            {
                // A null table leaves the current view as it was, rather than clearing it.
                if (ht_Users == null)
                    return;
                // The new table is built outside the lock so readers are blocked only for the
                // reference swap. Keys come from each user's LoginID, not from the keys of the
                // table passed in.
                Hashtable htNew = new Hashtable();
                foreach (DictionaryEntry de in ht_Users)
                {
                    CMT_USER_INFO oUser = de.Value as CMT_USER_INFO;
                    // Entries whose value isn't a CMT_USER_INFO are skipped silently. With
                    // duplicate LoginIDs, the last one enumerated wins.
                    if (oUser != null)
                        htNew[oUser.LoginID] = oUser;
                }
                // A single reference assignment, so a reader sees either the whole old view or the
                // whole new one.
                lock (oUserLock)
                    ht_Wallet_Users = htNew;
                oLogMsg.logMsg("INITIAL_WALLET_PR: " + htNew.Count.ToString() + " users", LogItemSeverity.INFO);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("INITIAL_WALLET_PR(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        /// <summary>
        /// Adds one user to (or refreshes one user in) the library's view of the users.
        /// </summary>
        public void INITIAL_WALLET_USER(CMT_USER_INFO oUser)
        {
            try
            {
                // Users without a positive LoginID are ignored, matching PROFILE_EXISTS, which
                // never accepts a profile <= 0.
                if (oUser == null || oUser.LoginID <= 0)
                    return;
                // Replaces any entry with the same LoginID, so this also refreshes a user's name
                // or contact.
                lock (oUserLock)
                    ht_Wallet_Users[oUser.LoginID] = oUser;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("INITIAL_WALLET_USER(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        /// <summary>
        /// Null when the profile isn't in the in-memory view. Callers then fall back to the
        /// database or to empty name and email.
        /// </summary>
        private CMT_USER_INFO GET_VIEW_USER(int Profile)
        {
            lock (oUserLock)
                return ht_Wallet_Users[Profile] as CMT_USER_INFO;
        }

        /// <summary>
        /// Checks the cheap in-memory view first and only then counts matching rows in tbl_Users.
        /// So a profile missing from the view can still open a wallet if the database has it.
        /// </summary>
        private bool PROFILE_EXISTS(int Profile)
        {
            if (Profile <= 0)
                return false;
            if (GET_VIEW_USER(Profile) != null)
                return true;
            using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Users with (nolock) where [ProfileId] = @Profile", oConnection))
            {
                // Uses the connection without EnsureOpen; it relies on its callers having opened
                // it.
                cmd.Parameters.Add("@Profile", Profile);
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        #endregion

        #region Accounts

        /// <summary>
        /// Opens a wallet for a profile in a currency under a tag, with the limits, fees and switches of account type PkgID.
        /// AccountNo is the new wallet's number, 0 when refused.
        /// </summary>
        public CMT_ACCOUNT_INFO OPEN_AN_ACCOUNT(CMT_OPEN_ACCOUNT oAccountReq)
        {
            // AccountNo stays 0 on every refusal path, including a null request, an unknown type
            // and an exception.
            CMT_ACCOUNT_INFO oRet = new CMT_ACCOUNT_INFO();
            oRet.AccountNo = 0;
            try
            {
                if (oAccountReq == null)
                    return oRet;
                // Reopens the shared connection if it was closed, before any command runs.
                EnsureOpen();

                // The type is read from the database on each call, so a wallet copies the type's
                // limits as they are at opening time.
                CMT_ADM_ACT_TYPE oType = GET_ACCOUNT_TYPE_BY_ID(oAccountReq.PkgID);
                if (oType == null)
                {
                    oLogMsg.logMsg("OPEN_AN_ACCOUNT: No such account type #" + oAccountReq.PkgID.ToString(), LogItemSeverity.ERROR);
                    return oRet;
                }

                // A request without a currency inherits the type's currency. One with a currency
                // keeps it even if it differs from the type's.
                string Currency = NORM(oAccountReq.Currency);
                if (Currency.Length == 0)
                    Currency = NORM(oType.Currency);

                // Built from the type alone: the new wallet starts enabled, and each way wraps the
                // type's CMT_ADM_LMT object with zero current counters.
                CMT_USER_RISK_LMT oLmt = new CMT_USER_RISK_LMT();
                oLmt.Risk_Status = ENABLE_DISABLE.ENABLE;
                oLmt.oSend = new CMT_LMT_CURR { Lmt_Stat = oType.oSend };
                oLmt.oRecv = new CMT_LMT_CURR { Lmt_Stat = oType.oRecv };
                oLmt.oWithdraw = new CMT_LMT_CURR { Lmt_Stat = oType.oWithdraw };
                oLmt.oDeposit = new CMT_LMT_CURR { Lmt_Stat = oType.oDeposit };
                oLmt.Info_Send = oType.Info_Send;
                oLmt.Info_Recv = oType.Info_Recv;
                oLmt.Info_WDraw = oType.Info_WDraw;
                oLmt.Info_Dept = oType.Info_Dept;
                oLmt.Debit = oType.Debit;
                oLmt.Credit = oType.Credit;

                string sErr;
                // ADD_WALLET repeats the profile, currency and tag checks and the uniqueness of
                // the tag for this profile. A missing tag is refused there with its reason in
                // sErr.
                string Account = ADD_WALLET(oAccountReq.Profile, Currency, oAccountReq.Tag, oAccountReq.PkgID, oLmt, out sErr);
                if (Account.Length > 0)
                {
                    // Wallet numbers are digit strings (1000000000 + row id), so this conversion
                    // succeeds for numbers ADD_WALLET returns.
                    oRet.AccountNo = Convert.ToInt64(Account);
                    oLogMsg.logMsg("OPEN_AN_ACCOUNT: Wallet " + Account + " opened for #" + oAccountReq.Profile.ToString() + " [" + Currency + ", " + NORM(oAccountReq.Tag) + "]", LogItemSeverity.INFO);
                }
                else
                    oLogMsg.logMsg("OPEN_AN_ACCOUNT: " + sErr, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("OPEN_AN_ACCOUNT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// The profile's wallet under a tag (tags are kept upper case), an empty answer (Account null) when there is none.
        /// </summary>
        public CMT_USER_ACCOUNT_INFO GET_USER_ACCOUNT_BY_TAG(int Profile, string Tag)
        {
            CMT_USER_ACCOUNT_INFO oRet = new CMT_USER_ACCOUNT_INFO();
            try
            {
                EnsureOpen();
                // Only the first row by [ID] is used. ADD_WALLET keeps one wallet per profile and
                // tag, so normally there is at most one.
                string sQry = "select " + LMT_COLS + " from tbl_User_Account_Lmt with (nolock) where [LoginId] = @Profile and [Tag] = @Tag order by [ID]";
                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@Profile", Profile);
                    // Tags are stored normalised, so lookups must be normalised too, or " usd "
                    // would miss "USD".
                    cmd.Parameters.Add("@Tag", NORM(Tag));
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            // READ_RISK also zeroes daily counters from a past day, though only
                            // balance fields are copied out here.
                            CMT_USER_RISK_LMT oRisk = READ_RISK(dr);
                            // Login and Profile both receive the wallet's profile id.
                            oRet.Login = oRisk.Profile;
                            oRet.Profile = oRisk.Profile;
                            oRet.Account = oRisk.AccountID;
                            oRet.Tag = oRisk.Tag;
                            oRet.Currency = oRisk.Curr;
                            oRet.Balance = oRisk.Balance;
                            oRet.Pending = oRisk.Pending;
                            CMT_USER_INFO oUser = GET_VIEW_USER(Profile);
                            // Email comes from the in-memory view only; a profile not loaded there
                            // gets "".
                            oRet.Email = (oUser != null && oUser.oContact != null) ? oUser.oContact.Email : "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_ACCOUNT_BY_TAG(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Inserts a wallet row with every column src/ reads filled, its number 1000000000 + the row id; "" and the reason when refused.
        private string ADD_WALLET(int Profile, string Currency, string Tag, int PkgID, CMT_USER_RISK_LMT oLmt, out string sErr)
        {
            // Refusals return "" with the reason in sErr; a non-empty return is always the new
            // wallet number.
            sErr = "";
            Tag = NORM(Tag);
            Currency = NORM(Currency);
            // Checked before anything is written, using the view first and then tbl_Users.
            if (!PROFILE_EXISTS(Profile))
            {
                sErr = "No such profile #" + Profile.ToString();
                return "";
            }
            if (Currency.Length == 0 || Tag.Length == 0)
            {
                sErr = "A wallet needs a currency and a tag";
                return "";
            }
            // Fills unset switches and missing ways so CHECK_LIMITS and ADD_LIMIT_PARAMS never
            // meet a null way or fee info.
            NORMALIZE(oLmt);
            sErr = CHECK_LIMITS(oLmt);
            if (sErr.Length > 0)
                return "";

            // Holding the lock across the count and the insert keeps two calls on this instance
            // from both seeing zero wallets for the tag and both inserting.
            lock (oTransLock)
            {
                // Uniqueness is per profile and tag: the same profile can hold several wallets in
                // one currency under different tags.
                using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_User_Account_Lmt with (nolock) where [LoginId] = @Profile and [Tag] = @Tag", oConnection))
                {
                    cmd.Parameters.Add("@Profile", Profile);
                    cmd.Parameters.Add("@Tag", Tag);
                    if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    {
                        sErr = "Profile #" + Profile.ToString() + " already has a wallet tagged " + Tag;
                        return "";
                    }
                }

                // One UTC instant is used for CreatedOn, UpdatedOn and the daily-counter day, so a
                // new wallet's daily counters count today.
                DateTime dtNow = DateTime.UtcNow;
                string sCols = "[LoginId], [Account], [Currency], [Status], [Balance], [Pending], [Tag], [PkgID], [Curr_Daily_On], [CreatedOn], [UpdatedOn], [Debit], [Credit]";
                // [Account] is inserted as '' and filled in by the next statement once the
                // identity is known. Balance, Pending and every counter start at 0.
                string sVals = "@Profile, '', @Currency, @Status, 0, 0, @Tag, @PkgID, @Today, @dtNow, @dtNow, @Debit, @Credit";
                // For each of the four ways this appends six limit columns and two fee/process
                // columns. Counters are literal 0 and the rest are parameters that
                // ADD_LIMIT_PARAMS supplies under the same @…_<way> names.
                foreach (string sWay in Ways)
                {
                    sCols += ", [Status_PerTrans_" + sWay + "], [Lmt_PerTrans_" + sWay + "], [Lmt_Daily_" + sWay + "], [Curr_Daily_" + sWay + "], [Lmt_Overall_" + sWay + "], [Curr_Overall_" + sWay + "]";
                    sVals += ", @Status_" + sWay + ", @PerTrans_" + sWay + ", @Daily_" + sWay + ", 0, @Overall_" + sWay + ", 0";
                    sCols += ", [Fee_" + sWay + "], [Process_" + sWay + "]";
                    sVals += ", @Fee_" + sWay + ", @Process_" + sWay;
                }
                // A single batch: insert, then number the wallet 1000000000 + identity, then
                // return it. For example, row id 42 becomes "1000000042". @@IDENTITY is the last
                // identity generated on this connection.
                string sQry = "insert into tbl_User_Account_Lmt (" + sCols + ") values (" + sVals + "); "
                    + "update tbl_User_Account_Lmt set [Account] = CAST(1000000000 + @@IDENTITY AS NVARCHAR(50)) where [ID] = @@IDENTITY; "
                    + "select [Account] from tbl_User_Account_Lmt where [ID] = @@IDENTITY";
                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@Profile", Profile);
                    cmd.Parameters.Add("@Currency", Currency);
                    // ON_OFF stores anything other than DISABLE as ENABLE, so a wallet-level
                    // switch left unset is written as enabled.
                    cmd.Parameters.Add("@Status", (int)ON_OFF(oLmt.Risk_Status));
                    cmd.Parameters.Add("@Tag", Tag);
                    cmd.Parameters.Add("@PkgID", PkgID);
                    // Curr_Daily_On records the UTC day the daily counters belong to; ROLL_DAY and
                    // READ_RISK compare against it.
                    cmd.Parameters.Add("@Today", dtNow.Date);
                    cmd.Parameters.Add("@dtNow", dtNow);
                    cmd.Parameters.Add("@Debit", (int)ON_OFF(oLmt.Debit));
                    cmd.Parameters.Add("@Credit", (int)ON_OFF(oLmt.Credit));
                    ADD_LIMIT_PARAMS(cmd, oLmt);
                    object oAccount = cmd.ExecuteScalar();
                    // Empty when the batch returned no value, which callers treat the same as a
                    // refusal.
                    return oAccount == null || oAccount is DBNull ? "" : Convert.ToString(oAccount);
                }
            }
        }

        #endregion

        #region Risk limits

        /// <summary>
        /// AccountID empty: adds a wallet for Profile in Curr under Tag with the limits given. AccountID given: sets that wallet's
        /// status, debit/credit switches, limits, fees and processing (the parts the request carries; balances are left alone).
        /// </summary>
        public Ret_BOOL ADD_EDIT_USER_RISK(CMT_USER_RISK_LMT oRiskLMT)
        {
            // Result stays false unless a wallet is added or a limits update touches a row.
            // MSG_USER carries the reason, and ERR_DEV carries an exception message.
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oRiskLMT == null)
                    return oRet;
                EnsureOpen();

                // An empty or whitespace AccountID selects the add path; anything else is looked
                // up as an existing wallet number.
                string AccountID = NORM(oRiskLMT.AccountID);
                if (AccountID.Length == 0)
                {
                    // The request is overlaid on an empty CMT_USER_RISK_LMT, so the new wallet
                    // receives only what the request carries; ADD_WALLET's NORMALIZE fills the
                    // rest.
                    CMT_USER_RISK_LMT oNew = COPY_LIMITS(oRiskLMT, new CMT_USER_RISK_LMT());
                    string sErr;
                    // Wallets added here carry PkgID 0, since they are not opened from an account
                    // type.
                    string Account = ADD_WALLET(oRiskLMT.Profile, oRiskLMT.Curr, oRiskLMT.Tag, 0, oNew, out sErr);
                    if (Account.Length > 0)
                    {
                        oRet.Result = true;
                        oRet.MSG_USER = "Wallet " + Account + " added";
                    }
                    else
                        oRet.MSG_USER = sErr;
                }
                else
                {
                    // The lock spans the read, merge and write, so two edits on this instance
                    // can't interleave and lose each other's changes.
                    lock (oTransLock)
                    {
                        // Starts from the stored row, so parts the request leaves out keep their
                        // current values.
                        CMT_USER_RISK_LMT oCurr = GET_ACCOUNT_ROW(AccountID);
                        if (oCurr == null)
                            oRet.MSG_USER = "No such wallet " + AccountID;
                        else
                        {
                            // Overlays only what the request carries. Balances and counters are
                            // not among them, and WRITE_LIMITS doesn't write them either.
                            COPY_LIMITS(oRiskLMT, oCurr);
                            // CHECK_LIMITS also normalises oCurr; stored rows already have all
                            // four ways, so that changes nothing here.
                            string sErr = CHECK_LIMITS(oCurr);
                            if (sErr.Length > 0)
                                oRet.MSG_USER = sErr;
                            else if (WRITE_LIMITS(oCurr))
                            {
                                oRet.Result = true;
                                oRet.MSG_USER = "Wallet " + AccountID + " limits updated";
                            }
                        }
                    }
                }
                // Only failures are logged; successful adds and edits leave no log line.
                if (!oRet.Result)
                    oLogMsg.logMsg("ADD_EDIT_USER_RISK: " + oRet.MSG_USER, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_EDIT_USER_RISK(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Wallets with their balances, limits and fees: all of them, or of one profile (Profile > 0), in one currency if given.
        /// </summary>
        public List<CMT_USER_RISK_LMT> GET_USER_RISK(CMT_ADM_PARAM_FILTER oFilterObj)
        {
            List<CMT_USER_RISK_LMT> lstRet = new List<CMT_USER_RISK_LMT>();
            try
            {
                if (oFilterObj == null)
                    return lstRet;
                EnsureOpen();
                // Profile <= 0 lists every profile's wallets, and an empty currency lists every
                // currency.
                lstRet = READ_RISKS(oFilterObj.Profile, oFilterObj.Currency);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_RISK(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        /// <summary>
        /// One profile's wallets (Profile required), in one currency if given.
        /// </summary>
        public List<CMT_USER_RISK_LMT> GET_USER_RISK_BY_CURR(CMT_ADM_PARAM_FILTER oFilterObj)
        {
            List<CMT_USER_RISK_LMT> lstRet = new List<CMT_USER_RISK_LMT>();
            try
            {
                // Unlike GET_USER_RISK, a missing profile returns nothing instead of every wallet.
                if (oFilterObj == null || oFilterObj.Profile <= 0)
                    return lstRet;
                EnsureOpen();
                lstRet = READ_RISKS(oFilterObj.Profile, oFilterObj.Currency);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_RISK_BY_CURR(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        /// <summary>
        /// Enables or disables a wallet ([Status]); a disabled wallet neither sends nor receives.
        /// </summary>
        public Ret_BOOL UPDATE_USER_RISK_STATUS(CMT_PARAM_USER_STATUS oUserStatus)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oUserStatus == null)
                    return oRet;
                EnsureOpen();
                // Only the two switch values are stored; any other number is refused before the
                // database is touched.
                if (oUserStatus.Status != ENABLE_DISABLE.ENABLE && oUserStatus.Status != ENABLE_DISABLE.DISABLE)
                    oRet.MSG_USER = "Invalid status " + ((int)oUserStatus.Status).ToString();
                else
                {
                    // Only [Status] and [UpdatedOn] change. The debit/credit switches and per-way
                    // statuses are kept, and MOVE checks them separately.
                    using (SqlCommand cmd = new SqlCommand("update tbl_User_Account_Lmt set [Status] = @Status, [UpdatedOn] = @dtNow where [Account] = @Account", oConnection))
                    {
                        cmd.Parameters.Add("@Status", (int)oUserStatus.Status);
                        cmd.Parameters.Add("@dtNow", DateTime.UtcNow);
                        cmd.Parameters.Add("@Account", NORM(oUserStatus.AccountID));
                        // A row count of zero means the normalised wallet number matched nothing.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            oRet.Result = true;
                            oRet.MSG_USER = "Wallet status updated";
                        }
                        else
                            oRet.MSG_USER = "No such wallet " + NORM(oUserStatus.AccountID);
                    }
                }
                if (!oRet.Result)
                    oLogMsg.logMsg("UPDATE_USER_RISK_STATUS: " + oRet.MSG_USER, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_USER_RISK_STATUS(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Sets one way's limit of a wallet: Send_Recv 1 send, 2 receive, 3 withdraw, 4 deposit (src/'s numbering);
        /// Status enables the way, Lmt_PerTrans / Lmt_Daily / Lmt_Overall cap it.
        /// </summary>
        public Ret_BOOL UPDATE_USER_RISK_LIMIT(CMT_ADM_LMT oADMLmt)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oADMLmt == null)
                    return oRet;
                EnsureOpen();
                // WAY returns null outside 1..4. The column names spliced into the query below
                // therefore come only from its four fixed strings, never from caller text.
                string sWay = WAY(oADMLmt.Send_Recv);
                // NaN limits fail LIMIT_OK as well, because every comparison with NaN is false.
                if (sWay == null)
                    oRet.MSG_USER = "Invalid limit type " + oADMLmt.Send_Recv.ToString();
                else if (!LIMIT_OK(oADMLmt))
                    oRet.MSG_USER = "Limits can't be negative";
                else
                {
                    // Only the chosen way's status and three limits change. Its counters, fee and
                    // process type stay as they are.
                    string sQry = "update tbl_User_Account_Lmt set [Status_PerTrans_" + sWay + "] = @Status, [Lmt_PerTrans_" + sWay + "] = @PerTrans, "
                        + "[Lmt_Daily_" + sWay + "] = @Daily, [Lmt_Overall_" + sWay + "] = @Overall, [UpdatedOn] = @dtNow where [Account] = @Account";
                    using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                    {
                        // ON_OFF_WAY stores anything other than ENABLE as disabled, so an unset
                        // status turns the way off. Wallet-level switches default the other way.
                        cmd.Parameters.Add("@Status", (int)ON_OFF_WAY(oADMLmt.Status));
                        cmd.Parameters.Add("@PerTrans", oADMLmt.Lmt_PerTrans);
                        cmd.Parameters.Add("@Daily", oADMLmt.Lmt_Daily);
                        cmd.Parameters.Add("@Overall", oADMLmt.Lmt_Overall);
                        cmd.Parameters.Add("@dtNow", DateTime.UtcNow);
                        cmd.Parameters.Add("@Account", NORM(oADMLmt.AccountID));
                        // Zero rows means no wallet has that normalised number.
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            oRet.Result = true;
                            oRet.MSG_USER = "Wallet limit updated";
                        }
                        else
                            oRet.MSG_USER = "No such wallet " + NORM(oADMLmt.AccountID);
                    }
                }
                if (!oRet.Result)
                    oLogMsg.logMsg("UPDATE_USER_RISK_LIMIT: " + oRet.MSG_USER, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_USER_RISK_LIMIT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Shared reader for GET_USER_RISK and GET_USER_RISK_BY_CURR. Filters are added only when
        /// given, and results come in row-id order.
        /// </summary>
        private List<CMT_USER_RISK_LMT> READ_RISKS(int Profile, string Currency)
        {
            List<CMT_USER_RISK_LMT> lstRet = new List<CMT_USER_RISK_LMT>();
            // "where 1 = 1" lets each optional filter be appended as " and ...".
            string sQry = "select " + LMT_COLS + " from tbl_User_Account_Lmt with (nolock) where 1 = 1";
            if (Profile > 0)
                sQry += " and [LoginId] = @Profile";
            if (NORM(Currency).Length > 0)
                sQry += " and [Currency] = @Currency";
            sQry += " order by [ID]";
            using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
            {
                // Parameters are added under the same conditions as their clauses; a parameter
                // without its clause, or the reverse, would make the command fail.
                if (Profile > 0)
                    cmd.Parameters.Add("@Profile", Profile);
                if (NORM(Currency).Length > 0)
                    cmd.Parameters.Add("@Currency", NORM(Currency));
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                        lstRet.Add(READ_RISK(dr));
                }
            }
            return lstRet;
        }

        /// <summary>
        /// Exact match on the normalised number; null when no row matches. It reads without a lock
        /// hint-free snapshot, so callers that write afterwards hold oTransLock.
        /// </summary>
        private CMT_USER_RISK_LMT GET_ACCOUNT_ROW(string Account)
        {
            // Reads with nolock. Under oTransLock this still sees the latest rows written through
            // this connection.
            using (SqlCommand cmd = new SqlCommand("select " + LMT_COLS + " from tbl_User_Account_Lmt with (nolock) where [Account] = @Account", oConnection))
            {
                cmd.Parameters.Add("@Account", NORM(Account));
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                        return READ_RISK(dr);
                }
            }
            return null;
        }

        // A wallet row as src/'s GET_USER_RISK_BY_CURR_v2 reads it; the daily counters of a past day read 0.
        private CMT_USER_RISK_LMT READ_RISK(SqlDataReader dr)
        {
            // A missing or past Curr_Daily_On means the stored daily counters belong to an earlier
            // UTC day, so READ_WAY reports them as 0 without changing the row.
            bool bToday = !(dr["Curr_Daily_On"] is DBNull) && Convert.ToDateTime(dr["Curr_Daily_On"]).Date == DateTime.UtcNow.Date;
            CMT_USER_RISK_LMT oRisk = new CMT_USER_RISK_LMT();
            oRisk.Profile = INT(dr["LoginId"]);
            oRisk.AccountID = STR(dr["Account"]);
            oRisk.Curr = STR(dr["Currency"]);
            oRisk.Tag = STR(dr["Tag"]);
            // NULL columns read as 0 through INT, and COPY_LIMITS and NORMALIZE treat 0 as not
            // set.
            oRisk.Risk_Status = (ENABLE_DISABLE)INT(dr["Status"]);
            oRisk.Balance = DBL(dr["Balance"]);
            oRisk.Pending = DBL(dr["Pending"]);
            // Way numbers 1..4 here follow the same numbering as WAY, GET_WAY and GET_INFO.
            oRisk.oSend = READ_WAY(dr, oRisk.AccountID, 1, bToday);
            oRisk.oRecv = READ_WAY(dr, oRisk.AccountID, 2, bToday);
            oRisk.oWithdraw = READ_WAY(dr, oRisk.AccountID, 3, bToday);
            oRisk.oDeposit = READ_WAY(dr, oRisk.AccountID, 4, bToday);
            // Fee is a percentage of the amount; MOVE adds the sender's Fee_Send to the receiver's
            // Fee_Recv.
            oRisk.Info_Send = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_Send"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_Send"]) };
            oRisk.Info_Recv = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_Recv"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_Recv"]) };
            oRisk.Info_WDraw = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_WDraw"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_WDraw"]) };
            oRisk.Info_Dept = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_Dept"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_Dept"]) };
            oRisk.Debit = (ENABLE_DISABLE)INT(dr["Debit"]);
            oRisk.Credit = (ENABLE_DISABLE)INT(dr["Credit"]);
            // The wallet's creation time, not the time of the last update.
            oRisk.oTimestamp = TIMESTAMP(dr["CreatedOn"]);
            return oRisk;
        }

        /// <summary>
        /// Builds one way's limits and counters from the columns suffixed with that way's name. The
        /// AccountID and Send_Recv set here let the result be passed straight back to
        /// UPDATE_USER_RISK_LIMIT.
        /// </summary>
        private CMT_LMT_CURR READ_WAY(SqlDataReader dr, string Account, int Send_Recv, bool bToday)
        {
            // Callers pass only 1..4, so sWay is never null here.
            string sWay = WAY(Send_Recv);
            CMT_LMT_CURR oWay = new CMT_LMT_CURR();
            oWay.Lmt_Stat = new CMT_ADM_LMT();
            oWay.Lmt_Stat.AccountID = Account;
            oWay.Lmt_Stat.Send_Recv = Send_Recv;
            oWay.Lmt_Stat.Status = (ENABLE_DISABLE)INT(dr["Status_PerTrans_" + sWay]);
            oWay.Lmt_Stat.Lmt_PerTrans = DBL(dr["Lmt_PerTrans_" + sWay]);
            oWay.Lmt_Stat.Lmt_Daily = DBL(dr["Lmt_Daily_" + sWay]);
            oWay.Lmt_Stat.Lmt_Overall = DBL(dr["Lmt_Overall_" + sWay]);
            // The overall counter is never rolled; only the daily one depends on the day.
            oWay.Curr_Daily = bToday ? DBL(dr["Curr_Daily_" + sWay]) : 0;
            oWay.Curr_Overall = DBL(dr["Curr_Overall_" + sWay]);
            return oWay;
        }

        // Copies the parts of a request that it carries onto a wallet's limits.
        private CMT_USER_RISK_LMT COPY_LIMITS(CMT_USER_RISK_LMT oFrom, CMT_USER_RISK_LMT oTo)
        {
            // A zero switch in the request means "not given" and leaves the target's value alone.
            if (oFrom.Risk_Status != 0)
                oTo.Risk_Status = oFrom.Risk_Status;
            if (oFrom.Debit != 0)
                oTo.Debit = oFrom.Debit;
            if (oFrom.Credit != 0)
                oTo.Credit = oFrom.Credit;
            // The target gets a fresh CMT_LMT_CURR holding the request's own CMT_ADM_LMT object,
            // so its counters start at defaults and the limits object is shared with the request.
            if (oFrom.oSend != null && oFrom.oSend.Lmt_Stat != null)
                oTo.oSend = new CMT_LMT_CURR { Lmt_Stat = oFrom.oSend.Lmt_Stat };
            if (oFrom.oRecv != null && oFrom.oRecv.Lmt_Stat != null)
                oTo.oRecv = new CMT_LMT_CURR { Lmt_Stat = oFrom.oRecv.Lmt_Stat };
            if (oFrom.oWithdraw != null && oFrom.oWithdraw.Lmt_Stat != null)
                oTo.oWithdraw = new CMT_LMT_CURR { Lmt_Stat = oFrom.oWithdraw.Lmt_Stat };
            if (oFrom.oDeposit != null && oFrom.oDeposit.Lmt_Stat != null)
                oTo.oDeposit = new CMT_LMT_CURR { Lmt_Stat = oFrom.oDeposit.Lmt_Stat };
            // Fee info is taken as a whole: a request that carries Info_Send replaces both its fee
            // and its process type.
            if (oFrom.Info_Send != null)
                oTo.Info_Send = oFrom.Info_Send;
            if (oFrom.Info_Recv != null)
                oTo.Info_Recv = oFrom.Info_Recv;
            if (oFrom.Info_WDraw != null)
                oTo.Info_WDraw = oFrom.Info_WDraw;
            if (oFrom.Info_Dept != null)
                oTo.Info_Dept = oFrom.Info_Dept;
            return oTo;
        }

        // Fills what a wallet's limits leave out: the wallet and its debit/credit enabled, a way without limits disabled.
        private void NORMALIZE(CMT_USER_RISK_LMT oLmt)
        {
            // Unset wallet-level switches default to enabled.
            if (oLmt.Risk_Status == 0)
                oLmt.Risk_Status = ENABLE_DISABLE.ENABLE;
            if (oLmt.Debit == 0)
                oLmt.Debit = ENABLE_DISABLE.ENABLE;
            if (oLmt.Credit == 0)
                oLmt.Credit = ENABLE_DISABLE.ENABLE;
            // A way the caller left out is added as disabled with zero limits, so it refuses every
            // transfer until its limits are set.
            oLmt.oSend = WAY_OR_OFF(oLmt.oSend);
            oLmt.oRecv = WAY_OR_OFF(oLmt.oRecv);
            oLmt.oWithdraw = WAY_OR_OFF(oLmt.oWithdraw);
            oLmt.oDeposit = WAY_OR_OFF(oLmt.oDeposit);
            // Missing fee info becomes a default CMT_ADM_ACT_TRANS, which ADD_LIMIT_PARAMS writes
            // as that object's fee and as INTERNAL unless its Type is EXTERNAL.
            oLmt.Info_Send = oLmt.Info_Send ?? new CMT_ADM_ACT_TRANS();
            oLmt.Info_Recv = oLmt.Info_Recv ?? new CMT_ADM_ACT_TRANS();
            oLmt.Info_WDraw = oLmt.Info_WDraw ?? new CMT_ADM_ACT_TRANS();
            oLmt.Info_Dept = oLmt.Info_Dept ?? new CMT_ADM_ACT_TRANS();
        }

        /// <summary>
        /// Reuses the object passed in when there is one, so NORMALIZE's changes are visible to
        /// whoever holds it.
        /// </summary>
        private static CMT_LMT_CURR WAY_OR_OFF(CMT_LMT_CURR oWay)
        {
            if (oWay == null)
                oWay = new CMT_LMT_CURR();
            // Only a way without a limits object is disabled. A way with one keeps its own status,
            // even if that status is unset.
            if (oWay.Lmt_Stat == null)
                oWay.Lmt_Stat = new CMT_ADM_LMT { Status = ENABLE_DISABLE.DISABLE };
            return oWay;
        }

        /// <summary>
        /// Returns "" when the limits are acceptable, otherwise a message for the caller to show.
        /// It normalises first, so callers may pass partly filled limits.
        /// </summary>
        private string CHECK_LIMITS(CMT_USER_RISK_LMT oLmt)
        {
            NORMALIZE(oLmt);
            // Every limit must be >= 0. A limit of 0 is allowed and, since transfers need a
            // positive amount, refuses every transfer of that way.
            if (!LIMIT_OK(oLmt.oSend.Lmt_Stat) || !LIMIT_OK(oLmt.oRecv.Lmt_Stat) || !LIMIT_OK(oLmt.oWithdraw.Lmt_Stat) || !LIMIT_OK(oLmt.oDeposit.Lmt_Stat))
                return "Limits can't be negative";
            // Fees must lie in [0, 100). The !(… >= 0) form also refuses NaN. A fee of 100 is
            // refused because it would leave the receiver nothing.
            if (!(oLmt.Info_Send.Fee >= 0 && oLmt.Info_Recv.Fee >= 0 && oLmt.Info_WDraw.Fee >= 0 && oLmt.Info_Dept.Fee >= 0)
                || oLmt.Info_Send.Fee >= 100 || oLmt.Info_Recv.Fee >= 100 || oLmt.Info_WDraw.Fee >= 100 || oLmt.Info_Dept.Fee >= 100)
                return "Fees are a percent from 0 up to below 100";
            return "";
        }

        /// <summary>
        /// NaN fails here because comparisons with NaN are false.
        /// </summary>
        private static bool LIMIT_OK(CMT_ADM_LMT oLmt)
        {
            return oLmt.Lmt_PerTrans >= 0 && oLmt.Lmt_Daily >= 0 && oLmt.Lmt_Overall >= 0;
        }

        /// <summary>
        /// Rewrites the wallet-level switches and every way's status, limits, fee and process type.
        /// Balances and counters are left untouched. Returns whether a row matched.
        /// </summary>
        private bool WRITE_LIMITS(CMT_USER_RISK_LMT oLmt)
        {
            // Unlike UPDATE_USER_RISK_LIMIT, this writes all four ways in one statement, so it
            // expects oLmt to be complete; callers run CHECK_LIMITS first.
            string sQry = "update tbl_User_Account_Lmt set [Status] = @Status, [Debit] = @Debit, [Credit] = @Credit, [UpdatedOn] = @dtNow";
            foreach (string sWay in Ways)
            {
                sQry += ", [Status_PerTrans_" + sWay + "] = @Status_" + sWay + ", [Lmt_PerTrans_" + sWay + "] = @PerTrans_" + sWay
                    + ", [Lmt_Daily_" + sWay + "] = @Daily_" + sWay + ", [Lmt_Overall_" + sWay + "] = @Overall_" + sWay
                    + ", [Fee_" + sWay + "] = @Fee_" + sWay + ", [Process_" + sWay + "] = @Process_" + sWay;
            }
            sQry += " where [Account] = @Account";
            using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
            {
                cmd.Parameters.Add("@Status", (int)ON_OFF(oLmt.Risk_Status));
                cmd.Parameters.Add("@Debit", (int)ON_OFF(oLmt.Debit));
                cmd.Parameters.Add("@Credit", (int)ON_OFF(oLmt.Credit));
                cmd.Parameters.Add("@dtNow", DateTime.UtcNow);
                // The stored number as read by GET_ACCOUNT_ROW, so it already matches the row
                // exactly.
                cmd.Parameters.Add("@Account", oLmt.AccountID);
                ADD_LIMIT_PARAMS(cmd, oLmt);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        private void ADD_LIMIT_PARAMS(SqlCommand cmd, CMT_USER_RISK_LMT oLmt)
        {
            for (int i = 1; i <= 4; i++)
            {
                string sWay = WAY(i);
                // GET_WAY and GET_INFO must return non-null objects, which NORMALIZE guarantees
                // for every caller that ran CHECK_LIMITS.
                CMT_ADM_LMT oStat = GET_WAY(oLmt, i).Lmt_Stat;
                CMT_ADM_ACT_TRANS oInfo = GET_INFO(oLmt, i);
                // Per-way statuses go through ON_OFF_WAY, so anything other than ENABLE is stored
                // disabled.
                cmd.Parameters.Add("@Status_" + sWay, (int)ON_OFF_WAY(oStat.Status));
                cmd.Parameters.Add("@PerTrans_" + sWay, oStat.Lmt_PerTrans);
                cmd.Parameters.Add("@Daily_" + sWay, oStat.Lmt_Daily);
                cmd.Parameters.Add("@Overall_" + sWay, oStat.Lmt_Overall);
                cmd.Parameters.Add("@Fee_" + sWay, oInfo.Fee);
                // Only EXTERNAL is kept as such; every other process value is stored as INTERNAL.
                cmd.Parameters.Add("@Process_" + sWay, (int)(oInfo.Type == CMT_TRANS_PROCESS_TYPE.EXTERNAL ? CMT_TRANS_PROCESS_TYPE.EXTERNAL : CMT_TRANS_PROCESS_TYPE.INTERNAL));
            }
        }

        /// <summary>
        /// Any number other than 1..3 falls to deposit. Callers pass only 1..4.
        /// </summary>
        private static CMT_LMT_CURR GET_WAY(CMT_USER_RISK_LMT oLmt, int Send_Recv)
        {
            switch (Send_Recv)
            {
                case 1: return oLmt.oSend;
                case 2: return oLmt.oRecv;
                case 3: return oLmt.oWithdraw;
                default: return oLmt.oDeposit;
            }
        }

        /// <summary>
        /// Same numbering and fallback as GET_WAY, for fee and process info.
        /// </summary>
        private static CMT_ADM_ACT_TRANS GET_INFO(CMT_USER_RISK_LMT oLmt, int Send_Recv)
        {
            switch (Send_Recv)
            {
                case 1: return oLmt.Info_Send;
                case 2: return oLmt.Info_Recv;
                case 3: return oLmt.Info_WDraw;
                default: return oLmt.Info_Dept;
            }
        }

        /// <summary>
        /// Maps the way numbers used throughout to the column suffixes in Ways; null outside 1..4
        /// is how UPDATE_USER_RISK_LIMIT spots a bad number.
        /// </summary>
        private static string WAY(int Send_Recv)
        {
            switch (Send_Recv)
            {
                case 1: return "Send";
                case 2: return "Recv";
                case 3: return "WDraw";
                case 4: return "Dept";
                default: return null;
            }
        }

        #endregion

        #region Transfers

        /// <summary>
        /// Moves Amount from wallet SenderID to wallet ReceiptID (same currency). Refused, and nothing moved, when the sender holds
        /// less than Amount, either wallet is disabled or not allowed to be debited/credited, or the sender's send limits or the
        /// receiver's receive limits would be passed. The sender's Fee_Send and the receiver's Fee_Recv (percents) come off what
        /// the receiver gets. TransRef is empty and MSG says why when refused.
        /// </summary>
        public CMT_TRANS_RESP MAKE_WALLET_TRANS_INSTANT(CMT_TRANS_REQ oReq)
        {
            // A response with no TransRef means refused or failed; MSG says why.
            CMT_TRANS_RESP oRet = new CMT_TRANS_RESP();
            try
            {
                if (oReq == null)
                    return oRet;
                EnsureOpen();

                // Wallet numbers are normalised so " 1000000042" and "1000000042" compare equal in
                // the same-wallet check and in lookups.
                string sFrom = NORM(oReq.SenderID);
                string sTo = NORM(oReq.ReceiptID);
                // Rounding to four decimals happens before the positive check, so an amount like
                // 0.00004 becomes 0 and is refused. The !(Amount > 0) form also refuses NaN.
                double Amount = Math.Round(oReq.Amount, 4);
                // Checks that need no database read run before the lock is taken.
                if (sFrom.Length == 0 || sTo.Length == 0)
                    oRet.MSG = "A transfer needs a sender and a receiver wallet";
                else if (sFrom == sTo)
                    oRet.MSG = "Sender and receiver are the same wallet";
                else if (!(Amount > 0))
                    oRet.MSG = "Invalid amount " + oReq.Amount.ToString(CultureInfo.InvariantCulture);
                else
                {
                    // All database checks and writes for a transfer happen under the lock, so two
                    // transfers on this instance can't both pass the limit checks against the same
                    // counters.
                    lock (oTransLock)
                        oRet = MOVE(oReq, sFrom, sTo, Amount);
                }
                // Every refused or failed transfer is logged with its sender, receiver and amount.
                if (oRet.TransRef.Length == 0)
                    oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT: " + sFrom + " -> " + sTo + ", " + Amount.ToString(CultureInfo.InvariantCulture) + ": " + oRet.MSG, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                // Any exception replaces the response, so a partly filled one is never returned.
                oRet.MSG = "Transfer failed";
                oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Performs the transfer under oTransLock. Order: roll days, read both rows, validate,
        /// debit, credit (or refund), then ledger. Each return before the credit leaves balances as
        /// they were.
        /// </summary>
        private CMT_TRANS_RESP MOVE(CMT_TRANS_REQ oReq, string sFrom, string sTo, double Amount)
        {
            CMT_TRANS_RESP oRet = new CMT_TRANS_RESP();
            DateTime dtNow = DateTime.UtcNow;
            // Daily counters must be rolled before the rows are read, or yesterday's totals would
            // count against today's limits.
            ROLL_DAY(sFrom, dtNow);
            ROLL_DAY(sTo, dtNow);
            // Read after rolling, so the counters here are today's and the balances are current
            // for this connection.
            CMT_USER_RISK_LMT oFrom = GET_ACCOUNT_ROW(sFrom);
            CMT_USER_RISK_LMT oTo = GET_ACCOUNT_ROW(sTo);

            double Fee = 0;
            string sErr = "";
            // Checks run in a fixed order and only the first failure is reported: existence,
            // currency, status, debit/credit switches, then balance.
            if (oFrom == null)
                sErr = "No such wallet " + sFrom;
            else if (oTo == null)
                sErr = "No such wallet " + sTo;
            else if (oFrom.Curr != oTo.Curr)
                sErr = "Wallets are in different currencies [" + oFrom.Curr + ", " + oTo.Curr + "]";
            else if (oFrom.Risk_Status != ENABLE_DISABLE.ENABLE)
                sErr = "Wallet " + sFrom + " is disabled";
            else if (oTo.Risk_Status != ENABLE_DISABLE.ENABLE)
                sErr = "Wallet " + sTo + " is disabled";
            else if (oFrom.Debit != ENABLE_DISABLE.ENABLE)
                sErr = "Wallet " + sFrom + " can't be debited";
            else if (oTo.Credit != ENABLE_DISABLE.ENABLE)
                sErr = "Wallet " + sTo + " can't be credited";
            else if (oFrom.Balance < Amount)
                sErr = "Not enough balance in " + sFrom + " [" + oFrom.Balance.ToString(CultureInfo.InvariantCulture) + "]";
            else
            {
                // Both percentages apply to the gross amount and the sum is rounded to cents. For
                // example, 250 with a 1.5% send fee and a 0.5% receive fee gives 250 × 2 / 100 =
                // 5, so the receiver nets 245.
                Fee = Math.Round(Amount * (oFrom.Info_Send.Fee + oTo.Info_Recv.Fee) / 100, 2);
                // A fee equal to or above the amount would give the receiver nothing or less, so
                // it is refused before any limit check.
                if (Fee >= Amount)
                    sErr = "The fee " + Fee.ToString(CultureInfo.InvariantCulture) + " takes the whole amount";
                else
                    sErr = VALIDATE_WAY(oFrom.oSend, Amount, "Sender ");
                // The receiver's limits are checked against what actually arrives (Amount − Fee),
                // while the sender's are checked against the full amount.
                if (sErr.Length == 0)
                    sErr = VALIDATE_WAY(oTo.oRecv, Amount - Fee, "Receiver ");
            }
            // Nothing has been written yet apart from ROLL_DAY's counter resets, so a refusal here
            // moves no money.
            if (sErr.Length > 0)
            {
                oRet.MSG = sErr;
                return oRet;
            }
            // In the example above, Net is 250 − 5 = 245. It is rounded again to four decimals to
            // keep float noise out of the credited balance.
            double Net = Math.Round(Amount - Fee, 4);

            // The debit happens only while the sender still holds the amount, whoever else wrote the row meanwhile.
            string sDebit = "update tbl_User_Account_Lmt set [Balance] = COALESCE([Balance], 0) - @Amount, [Curr_Daily_Send] = COALESCE([Curr_Daily_Send], 0) + @Amount, "
                + "[Curr_Overall_Send] = COALESCE([Curr_Overall_Send], 0) + @Amount, [UpdatedOn] = @dtNow where [Account] = @Account and COALESCE([Balance], 0) >= @Amount";
            // Debits the full amount and raises the sender's daily and overall send counters by
            // it. The fee stays inside the gross debit rather than being a separate entry.
            using (SqlCommand cmd = new SqlCommand(sDebit, oConnection))
            {
                cmd.Parameters.Add("@Amount", Amount);
                cmd.Parameters.Add("@dtNow", dtNow);
                cmd.Parameters.Add("@Account", sFrom);
                // Any count other than one row means the balance guard failed or the row vanished;
                // nothing was debited and the transfer stops.
                if (cmd.ExecuteNonQuery() != 1)
                {
                    oRet.MSG = "Not enough balance in " + sFrom;
                    return oRet;
                }
            }

            // Stays 0 if the credit throws, so the exception path and a zero-row update both lead
            // to the refund below.
            int nCredit = 0;
            try
            {
                // The receiver's counters grow by Net, matching the amount its receive limits were
                // checked against.
                string sCredit = "update tbl_User_Account_Lmt set [Balance] = COALESCE([Balance], 0) + @Net, [Curr_Daily_Recv] = COALESCE([Curr_Daily_Recv], 0) + @Net, "
                    + "[Curr_Overall_Recv] = COALESCE([Curr_Overall_Recv], 0) + @Net, [UpdatedOn] = @dtNow where [Account] = @Account";
                using (SqlCommand cmd = new SqlCommand(sCredit, oConnection))
                {
                    cmd.Parameters.Add("@Net", Net);
                    cmd.Parameters.Add("@dtNow", dtNow);
                    cmd.Parameters.Add("@Account", sTo);
                    nCredit = cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT(): credit of " + sTo + " failed: " + ex.Message, LogItemSeverity.ERROR);
            }
            // Undoes the debit and its send-counter increases so the sender ends where it started;
            // no ledger entry is written for a transfer that didn't complete.
            if (nCredit != 1)
            {
                string sRefund = "update tbl_User_Account_Lmt set [Balance] = [Balance] + @Amount, [Curr_Daily_Send] = [Curr_Daily_Send] - @Amount, "
                    + "[Curr_Overall_Send] = [Curr_Overall_Send] - @Amount where [Account] = @Account";
                using (SqlCommand cmd = new SqlCommand(sRefund, oConnection))
                {
                    cmd.Parameters.Add("@Amount", Amount);
                    cmd.Parameters.Add("@Account", sFrom);
                    cmd.ExecuteNonQuery();
                }
                oRet.MSG = "Failed to credit " + sTo + ", the amount went back to " + sFrom;
                return oRet;
            }

            // The same reference goes on both ledger entries so the debit and credit can be
            // matched later.
            string sRef = GET_TRANS_REFERENCE();
            // A request without a type is recorded as TRANSFER_ACTIVE.
            CMT_TRANS_TYPE oType = oReq.Type == 0 ? CMT_TRANS_TYPE.TRANSFER_ACTIVE : oReq.Type;
            // Stays 0 if the debit entry can't be written, so a successful response can carry
            // LedgerID 0.
            long nLedger = 0;
            try
            {
                // The sender's entry carries the gross amount and the fee; its id is the LedgerID
                // returned.
                nLedger = INSERT_LEDGER(TRANS_ENTRY(oFrom, Amount, Fee, sRef, oReq, CMT_DEBIT_CREDIT.DEBIT, oType), dtNow);
                // The receiver's entry carries the net amount with no fee, so the fee is recorded
                // once, on the debit side.
                INSERT_LEDGER(TRANS_ENTRY(oTo, Net, 0, sRef, oReq, CMT_DEBIT_CREDIT.CREDIT, oType), dtNow);
            }
            catch (Exception ex)
            {
                // Balances have already moved, so a ledger failure is logged as CRITICAL and the
                // transfer still succeeds.
                oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT(): money moved [" + sRef + "] but the ledger entry failed: " + ex.Message, LogItemSeverity.CRITICAL);
            }

            // Amount reports what the receiver got, not the gross amount debited.
            oRet.TransRef = sRef;
            oRet.Amount = Net;
            oRet.Fee = Fee;
            oRet.LedgerID = nLedger;
            oRet.oTransTime = new TIMESTAMP_INFO();
            oRet.oTransTime.Tm_Str = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
            // dtNow is UTC, so these seconds are Unix time.
            oRet.oTransTime.Tm_Secs = (long)(dtNow - DateTime.UnixEpoch).TotalSeconds;
            oRet.MSG = "Transferred " + Net.ToString(CultureInfo.InvariantCulture) + " from " + sFrom + " to " + sTo;
            oLogMsg.logMsg("MAKE_WALLET_TRANS_INSTANT: " + oRet.MSG + ", fee " + Fee.ToString(CultureInfo.InvariantCulture) + " [" + sRef + "]", LogItemSeverity.INFO);
            return oRet;
        }

        // src/'s VALIDATE_TRANS_LIMIT rule: the way must be enabled, and the amount fit the per-transaction, daily and overall limits.
        private static string VALIDATE_WAY(CMT_LMT_CURR oWay, double Amount, string Desc)
        {
            // A disabled way refuses before any limit is compared.
            if (oWay.Lmt_Stat.Status != ENABLE_DISABLE.ENABLE)
                return Desc + "transfers are disabled";
            // Strictly greater, so an amount exactly equal to the per-transaction limit passes.
            if (Amount > oWay.Lmt_Stat.Lmt_PerTrans)
                return Desc + "Transaction Limit Reached: [Curr Value: " + Amount.ToString(CultureInfo.InvariantCulture) + ", Exp Limit: " + oWay.Lmt_Stat.Lmt_PerTrans.ToString(CultureInfo.InvariantCulture) + "]";
            // For example, with a daily limit of 1000 and 900 already counted today, 150 is
            // refused (1050 > 1000) and 100 passes. The message shows the counter so far, not the
            // sum.
            if (Amount + oWay.Curr_Daily > oWay.Lmt_Stat.Lmt_Daily)
                return Desc + "Daily Limit Reached: [Curr Value: " + oWay.Curr_Daily.ToString(CultureInfo.InvariantCulture) + ", Max Limit: " + oWay.Lmt_Stat.Lmt_Daily.ToString(CultureInfo.InvariantCulture) + "]";
            // The overall counter is never reset, so once it reaches the overall limit the way
            // refuses every further transfer.
            if (Amount + oWay.Curr_Overall > oWay.Lmt_Stat.Lmt_Overall)
                return Desc + "Overall Limit Reached: [Curr Value: " + oWay.Curr_Overall.ToString(CultureInfo.InvariantCulture) + ", Max Limit: " + oWay.Lmt_Stat.Lmt_Overall.ToString(CultureInfo.InvariantCulture) + "]";
            return "";
        }

        // Zeroes a wallet's daily counters when they count a past day.
        private void ROLL_DAY(string Account, DateTime dtNow)
        {
            // Resets all four daily counters together and stamps today. The guard on Curr_Daily_On
            // makes a second call on the same day a no-op.
            string sQry = "update tbl_User_Account_Lmt set [Curr_Daily_Recv] = 0, [Curr_Daily_Send] = 0, [Curr_Daily_Dept] = 0, [Curr_Daily_WDraw] = 0, [Curr_Daily_On] = @Today "
                + "where [Account] = @Account and ([Curr_Daily_On] is null or [Curr_Daily_On] < @Today)";
            using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
            {
                // UTC date, the same day boundary READ_RISK uses when it decides whether counters
                // are current.
                cmd.Parameters.Add("@Today", dtNow.Date);
                cmd.Parameters.Add("@Account", Account);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds one side of a transfer's ledger pair. Status is APPROVED because the money has
        /// already moved when this is called.
        /// </summary>
        private static CMT_USER_TRANS TRANS_ENTRY(CMT_USER_RISK_LMT oAcc, double Amount, double Fee, string sRef, CMT_TRANS_REQ oReq, CMT_DEBIT_CREDIT oSide, CMT_TRANS_TYPE oType)
        {
            CMT_USER_TRANS oTrans = new CMT_USER_TRANS();
            oTrans.Account = oAcc.AccountID;
            oTrans.LoginId = oAcc.Profile;
            oTrans.Amount = Amount;
            oTrans.Fee = Fee;
            // Instant transfers are recorded as already approved; nothing later needs to confirm
            // them.
            oTrans.Status = CMT_STATUS.APPROVED;
            oTrans.Reference = sRef;
            oTrans.Remarks_Admin = "";
            oTrans.Remarks_Trans = oReq.Remarks ?? "";
            oTrans.Remarks_Client = oReq.Remarks ?? "";
            // The request's Fee_Source_Dest number is stored as the entry's source as it stands.
            oTrans.Source = (CMT_SOURCE)oReq.Fee_Source_Dest;
            oTrans.Trans_Source = oSide;
            oTrans.Trans_type = oType;
            return oTrans;
        }

        /// <summary>
        /// References are decimal digits: milliseconds since dtConstant followed by a four-digit
        /// sequence.
        /// </summary>
        private static string GET_TRANS_REFERENCE()
        {
            // The sequence cycles through 1000..9999. For example, counter 1 gives 1001, 8999
            // gives 9999 and 9000 wraps to 1000, so the suffix is always four digits.
            long nSeq = Interlocked.Increment(ref nRefCounter) % 9000 + 1000;
            // Two references in the same millisecond differ by their sequence unless 9000
            // increments pass within it.
            return ((long)(DateTime.UtcNow - dtConstant).TotalMilliseconds).ToString() + nSeq.ToString();
        }

        #endregion

        #region Ledger

        /// <summary>
        /// Records a ledger entry for a wallet (the balance is not touched: callers move it). Result is the new entry's id
        /// and Timestamp its time, Result 0 when refused (no such wallet, the wallet belongs to another profile, a negative amount).
        /// </summary>
        public Ret_BIGINT_W ADD_USER_LEDGER(CMT_USER_TRANS oLedgE)
        {
            // Result 0 and an empty Timestamp mean refused or failed; any positive Result is the
            // new entry's id.
            Ret_BIGINT_W oRet = new Ret_BIGINT_W();
            oRet.Result = 0;
            oRet.Timestamp = "";
            try
            {
                if (oLedgE == null)
                    return oRet;
                EnsureOpen();

                // The wallet number is normalised inside GET_ACCOUNT_ROW, so a lower-case or
                // padded number still finds its row.
                CMT_USER_RISK_LMT oAcc = GET_ACCOUNT_ROW(oLedgE.Account);
                string sErr = "";
                if (oAcc == null)
                    sErr = "No such wallet " + NORM(oLedgE.Account);
                else if (oLedgE.LoginId > 0 && oLedgE.LoginId != oAcc.Profile)
                    sErr = "Wallet " + oAcc.AccountID + " is not profile #" + oLedgE.LoginId.ToString() + "'s";
                else if (!(oLedgE.Amount >= 0) || !(oLedgE.Fee >= 0))
                    sErr = "Invalid amount " + oLedgE.Amount.ToString(CultureInfo.InvariantCulture);
                // Refusals are logged and nothing is inserted.
                if (sErr.Length > 0)
                {
                    oLogMsg.logMsg("ADD_USER_LEDGER: " + sErr, LogItemSeverity.ERROR);
                    return oRet;
                }

                // Replaces the caller's values with the stored wallet number and its owner, so a
                // LoginId of 0 still records the right profile.
                oLedgE.Account = oAcc.AccountID;
                oLedgE.LoginId = oAcc.Profile;
                // A caller-given reference is kept as is; only a missing one is generated.
                if (string.IsNullOrEmpty(oLedgE.Reference))
                    oLedgE.Reference = GET_TRANS_REFERENCE();
                DateTime dtNow = DateTime.UtcNow;
                // The same instant goes into CreatedOn and the returned Timestamp.
                oRet.Result = INSERT_LEDGER(oLedgE, dtNow);
                oRet.Timestamp = dtNow.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (Exception ex)
            {
                oRet.Result = 0;
                oLogMsg.logMsg("ADD_USER_LEDGER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// A client's ledger: the entries of Profile (and of one wallet if Account is given) between dtFrom and dtTo,
        /// newest first, rows Initial..MaxCount of them when MaxCount > 0; Count is how many match.
        /// </summary>
        public CMT_USER_LEDGER_ALL GET_USER_LEDGER_INSTANT(CMT_FILTER_LEDGER oFilter)
        {
            // lstLedger is always a list, even on refusal, so callers can enumerate it without a
            // null check.
            CMT_USER_LEDGER_ALL oRet = new CMT_USER_LEDGER_ALL();
            oRet.lstLedger = new List<CMT_USER_LEDGER>();
            try
            {
                if (oFilter == null)
                    return oRet;
                // Without this guard an empty filter would list every client's entries.
                if (oFilter.Profile <= 0 && NORM(oFilter.Account).Length == 0)
                {
                    oLogMsg.logMsg("GET_USER_LEDGER_INSTANT: A profile or a wallet is required", LogItemSeverity.ERROR);
                    return oRet;
                }
                EnsureOpen();
                // Tag and Status aren't set on this filter, so a client's query filters only by
                // profile, wallet, dates and page.
                WLT_FILTER_INFO oWlt = new WLT_FILTER_INFO();
                oWlt.Profile = oFilter.Profile;
                oWlt.Account = oFilter.Account;
                oWlt.dtFrom = oFilter.dtFrom;
                oWlt.dtTo = oFilter.dtTo;
                oWlt.Initial = oFilter.Initial;
                oWlt.MaxCount = oFilter.MaxCount;
                double dCredit, dDebit, dFee;
                // The credit, debit and fee totals are computed but not returned to the client.
                oRet.Count = READ_LEDGER(oWlt, oRet.lstLedger, out dCredit, out dDebit, out dFee);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_LEDGER_INSTANT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// The back office's ledger: entries filtered by Profile, Account, Tag, Status and dtFrom..dtTo (each when given), with the
        /// client's name and email, newest first, rows Initial..MaxCount when MaxCount > 0; Count is how many match.
        /// </summary>
        public CMT_USER_LEDGER_ADM_ALL GET_ADM_LEDGER(WLT_FILTER_INFO oFilter)
        {
            CMT_USER_LEDGER_ADM_ALL oRet = new CMT_USER_LEDGER_ADM_ALL();
            oRet.lstLedger = new List<CMT_USER_LEDGER>();
            try
            {
                if (oFilter == null)
                    return oRet;
                EnsureOpen();
                double dCredit, dDebit, dFee;
                // The same reader as GET_ADM_USER_TRANS; only the totals are dropped.
                oRet.Count = READ_LEDGER(oFilter, oRet.lstLedger, out dCredit, out dDebit, out dFee);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_LEDGER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// GET_ADM_LEDGER for the wallets under one tag (Tag required).
        /// </summary>
        public CMT_USER_LEDGER_ADM_ALL GET_ADM_LEDGER_BY_TAG(WLT_FILTER_INFO oFilter)
        {
            CMT_USER_LEDGER_ADM_ALL oRet = new CMT_USER_LEDGER_ADM_ALL();
            oRet.lstLedger = new List<CMT_USER_LEDGER>();
            try
            {
                if (oFilter == null)
                    return oRet;
                // A blank tag would turn this into an unfiltered GET_ADM_LEDGER, so it is refused.
                if (NORM(oFilter.Tag).Length == 0)
                {
                    oLogMsg.logMsg("GET_ADM_LEDGER_BY_TAG: A tag is required", LogItemSeverity.ERROR);
                    return oRet;
                }
                EnsureOpen();
                double dCredit, dDebit, dFee;
                oRet.Count = READ_LEDGER(oFilter, oRet.lstLedger, out dCredit, out dDebit, out dFee);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_LEDGER_BY_TAG(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// The clients' transactions as GET_ADM_LEDGER filters them, with the totals credited, debited and charged as fees
        /// over all matching entries.
        /// </summary>
        public CMT_ADM_USER_TRANS_ALL GET_ADM_USER_TRANS(WLT_FILTER_INFO oFilter)
        {
            CMT_ADM_USER_TRANS_ALL oRet = new CMT_ADM_USER_TRANS_ALL();
            oRet.lstTrans = new List<CMT_USER_LEDGER>();
            try
            {
                if (oFilter == null)
                    return oRet;
                EnsureOpen();
                // The totals cover every matching entry, not just the page returned.
                oRet.Count = READ_LEDGER(oFilter, oRet.lstTrans, out oRet.Total_Credit, out oRet.Total_Debit, out oRet.Total_Fee);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_USER_TRANS(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Sets a ledger entry's status (the entry's record only; balances are moved by the transactions themselves).
        /// </summary>
        public Ret_BOOL UPDATE_LEDGER_ENTRY_STATUS(string Key, int LedgerId, CMT_STATUS Status)
        {
            // Result stays false on a bad status, an unknown id or an exception.
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                EnsureOpen();
                // Refuses numbers that aren't declared members of CMT_STATUS before touching the
                // database.
                if (!Enum.IsDefined(typeof(CMT_STATUS), Status))
                    oRet.MSG_USER = "Invalid status " + ((int)Status).ToString();
                else
                {
                    // Only the entry changes: wallet balances and counters are not adjusted for
                    // the new status.
                    using (SqlCommand cmd = new SqlCommand("update tbl_WLT_Ledger set [Status] = @Status, [UpdatedOn] = @dtNow where [ID] = @LedgerId", oConnection))
                    {
                        cmd.Parameters.Add("@Status", (int)Status);
                        cmd.Parameters.Add("@dtNow", DateTime.UtcNow);
                        cmd.Parameters.Add("@LedgerId", LedgerId);
                        if (cmd.ExecuteNonQuery() > 0)
                        {
                            oRet.Result = true;
                            oRet.MSG_USER = "Ledger entry updated";
                        }
                        else
                            oRet.MSG_USER = "No such ledger entry #" + LedgerId.ToString();
                    }
                }
                if (!oRet.Result)
                    oLogMsg.logMsg("UPDATE_LEDGER_ENTRY_STATUS: " + oRet.MSG_USER, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_LEDGER_ENTRY_STATUS(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Deletes a ledger entry (the record only).
        /// </summary>
        public Ret_BOOL DEL_LEDGER_ENTRY(string Key, int LedgerId)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                EnsureOpen();
                // Removes the entry only; any money it recorded stays where it is.
                using (SqlCommand cmd = new SqlCommand("delete from tbl_WLT_Ledger where [ID] = @LedgerId", oConnection))
                {
                    cmd.Parameters.Add("@LedgerId", LedgerId);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        oRet.Result = true;
                        oRet.MSG_USER = "Ledger entry deleted";
                    }
                    else
                    {
                        oRet.MSG_USER = "No such ledger entry #" + LedgerId.ToString();
                        oLogMsg.logMsg("DEL_LEDGER_ENTRY: " + oRet.MSG_USER, LogItemSeverity.ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_LEDGER_ENTRY(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        private long INSERT_LEDGER(CMT_USER_TRANS oTrans, DateTime dtNow)
        {
            // CreatedOn and UpdatedOn start equal; UPDATE_LEDGER_ENTRY_STATUS later moves
            // UpdatedOn only.
            string sQry = "insert into tbl_WLT_Ledger ([LoginId], [Account], [Amount], [Fee], [Status], [Reference], [Remarks_Admin], [Remarks_Trans], [Remarks_Client], [Source], [Trans_Source], [Trans_Type], [CreatedOn], [UpdatedOn]) "
                + "values (@LoginId, @Account, @Amount, @Fee, @Status, @Reference, @Remarks_Admin, @Remarks_Trans, @Remarks_Client, @Source, @Trans_Source, @Trans_Type, @dtNow, @dtNow); select @@IDENTITY";
            using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
            {
                cmd.Parameters.Add("@LoginId", oTrans.LoginId);
                cmd.Parameters.Add("@Account", oTrans.Account);
                cmd.Parameters.Add("@Amount", oTrans.Amount);
                cmd.Parameters.Add("@Fee", oTrans.Fee);
                cmd.Parameters.Add("@Status", (int)oTrans.Status);
                cmd.Parameters.Add("@Reference", oTrans.Reference ?? "");
                cmd.Parameters.Add("@Remarks_Admin", oTrans.Remarks_Admin ?? "");
                cmd.Parameters.Add("@Remarks_Trans", oTrans.Remarks_Trans ?? "");
                cmd.Parameters.Add("@Remarks_Client", oTrans.Remarks_Client ?? "");
                cmd.Parameters.Add("@Source", (int)oTrans.Source);
                cmd.Parameters.Add("@Trans_Source", (int)oTrans.Trans_Source);
                cmd.Parameters.Add("@Trans_Type", (int)oTrans.Trans_type);
                cmd.Parameters.Add("@dtNow", dtNow);
                // Throws if the batch returns no value; the callers' catch blocks handle that.
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        // Reads the ledger entries a filter names into lstLedger (the page asked for) and answers how many match, with the totals.
        private int READ_LEDGER(WLT_FILTER_INFO oFilter, List<CMT_USER_LEDGER> lstLedger, out double dCredit, out double dDebit, out double dFee)
        {
            // Totals are 0 unless the count query returns a row, including when the dates are
            // invalid.
            dCredit = 0;
            dDebit = 0;
            dFee = 0;
            DateTime dtFrom, dtTo;
            // Blank date strings mean no bound on that side.
            bool bFrom = NORM(oFilter.dtFrom).Length > 0;
            bool bTo = NORM(oFilter.dtTo).Length > 0;
            // A date given but unparsable stops the whole read, returning 0 with an empty list,
            // rather than silently dropping that bound.
            if ((bFrom && !DateTime.TryParse(oFilter.dtFrom, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtFrom))
                || (bTo && !DateTime.TryParse(oFilter.dtTo, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtTo)))
            {
                oLogMsg.logMsg("READ_LEDGER: Invalid dates [" + oFilter.dtFrom + ", " + oFilter.dtTo + "]", LogItemSeverity.ERROR);
                return 0;
            }
            // Parsed again because values assigned inside the short-circuited check above aren't
            // definitely assigned after it; a blank string leaves DateTime.MinValue, which is
            // unused because bFrom or bTo is false then.
            DateTime.TryParse(oFilter.dtFrom, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtFrom);
            DateTime.TryParse(oFilter.dtTo, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtTo);

            // Both queries below share this clause, so the count and totals cover the same entries
            // as the page.
            string sWhere = "";
            if (oFilter.Profile > 0)
                sWhere += " and oLed.[LoginId] = @Profile";
            if (NORM(oFilter.Account).Length > 0)
                sWhere += " and oLed.[Account] = @Account";
            if (NORM(oFilter.Tag).Length > 0)
                sWhere += " and oAcc.[Tag] = @Tag";
            if (oFilter.Status > 0)
                sWhere += " and oLed.[Status] = @Status";
            // Bounds are inclusive on CreatedOn.
            if (bFrom)
                sWhere += " and oLed.[CreatedOn] >= @dtFrom";
            // A dtTo with no time part is that day's midnight, so entries later that same day fall
            // outside the range.
            if (bTo)
                sWhere += " and oLed.[CreatedOn] <= @dtTo";

            // The count is over all matches, ignoring Initial and MaxCount.
            int nCount = 0;
            // Entries with Trans_Source 1 add to the credit total and those with 2 to the debit
            // total. With no matching rows SUM yields NULL, which DBL turns into 0.
            string sCount = "select count(*), sum(case when oLed.[Trans_Source] = 1 then oLed.[Amount] else 0 end), sum(case when oLed.[Trans_Source] = 2 then oLed.[Amount] else 0 end), sum(oLed.[Fee])"
                + LEDGER_FROM + sWhere;
            using (SqlCommand cmd = new SqlCommand(sCount, oConnection))
            {
                // Parameters must mirror sWhere exactly, so both queries use ADD_FILTER_PARAMS
                // under the same conditions.
                ADD_FILTER_PARAMS(cmd, oFilter, bFrom, dtFrom, bTo, dtTo);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // Ordinal reads, since the count query's columns have no names.
                        nCount = INT(dr.GetValue(0));
                        dCredit = DBL(dr.GetValue(1));
                        dDebit = DBL(dr.GetValue(2));
                        dFee = DBL(dr.GetValue(3));
                    }
                }
            }

            // Rows are numbered from 1 with the newest entry (highest [ID]) first; paging then
            // selects by that number.
            string sQry = "select * from (select ROW_NUMBER() OVER(ORDER BY oLed.[ID] desc) RowNr, oLed.[ID], oLed.[LoginId], oLed.[Account], oLed.[Amount], oLed.[Fee], oLed.[Status], oLed.[Reference], "
                + "oLed.[Remarks_Admin], oLed.[Remarks_Trans], oLed.[Remarks_Client], oLed.[Source], oLed.[Trans_Source], oLed.[Trans_Type], oLed.[CreatedOn], oAcc.[Currency], oAcc.[Tag]"
                + LEDGER_FROM + sWhere + ") t";
            // MaxCount <= 0 returns every match. Otherwise MaxCount is the last row number, not a
            // page size.
            if (oFilter.MaxCount > 0)
                sQry += " where RowNr between @RowFrom and @RowTo";
            sQry += " order by RowNr";
            using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
            {
                ADD_FILTER_PARAMS(cmd, oFilter, bFrom, dtFrom, bTo, dtTo);
                if (oFilter.MaxCount > 0)
                {
                    // For example, Initial 21 and MaxCount 40 return rows 21 to 40, the second
                    // page of 20. Initial 1 and MaxCount 20 return the newest twenty.
                    cmd.Parameters.Add("@RowFrom", oFilter.Initial);
                    cmd.Parameters.Add("@RowTo", oFilter.MaxCount);
                }
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        CMT_USER_LEDGER oLed = new CMT_USER_LEDGER();
                        // [ID] is read with Convert, not the helpers, so a NULL id would throw;
                        // the column is the table's key.
                        oLed.LedgerID = Convert.ToInt64(dr["ID"]);
                        oLed.oTrans = new CMT_USER_TRANS();
                        oLed.oTrans.LoginId = INT(dr["LoginId"]);
                        oLed.oTrans.Account = STR(dr["Account"]);
                        oLed.oTrans.Amount = DBL(dr["Amount"]);
                        oLed.oTrans.Fee = DBL(dr["Fee"]);
                        oLed.oTrans.Status = (CMT_STATUS)INT(dr["Status"]);
                        oLed.oTrans.Reference = STR(dr["Reference"]);
                        oLed.oTrans.Remarks_Admin = STR(dr["Remarks_Admin"]);
                        oLed.oTrans.Remarks_Trans = STR(dr["Remarks_Trans"]);
                        oLed.oTrans.Remarks_Client = STR(dr["Remarks_Client"]);
                        oLed.oTrans.Source = (CMT_SOURCE)INT(dr["Source"]);
                        oLed.oTrans.Trans_Source = (CMT_DEBIT_CREDIT)INT(dr["Trans_Source"]);
                        oLed.oTrans.Trans_type = (CMT_TRANS_TYPE)INT(dr["Trans_Type"]);
                        oLed.oTimestamp = TIMESTAMP(dr["CreatedOn"]);
                        oLed.Currency = STR(dr["Currency"]);
                        oLed.Tag = STR(dr["Tag"]);
                        // Name and email come only from the in-memory view; profiles not loaded
                        // there show empty strings.
                        CMT_USER_INFO oUser = GET_VIEW_USER(oLed.oTrans.LoginId);
                        // Missing first or last names are treated as empty, and the result is
                        // trimmed so a lone name has no stray space.
                        oLed.Name = oUser == null ? "" : ((oUser.First ?? "") + " " + (oUser.Last ?? "")).Trim();
                        oLed.Email = (oUser != null && oUser.oContact != null) ? (oUser.oContact.Email ?? "") : "";
                        lstLedger.Add(oLed);
                    }
                }
            }
            return nCount;
        }

        /// <summary>
        /// Each parameter is added under the same condition READ_LEDGER uses to add its clause; a
        /// mismatch leaves an undeclared or unused parameter.
        /// </summary>
        private static void ADD_FILTER_PARAMS(SqlCommand cmd, WLT_FILTER_INFO oFilter, bool bFrom, DateTime dtFrom, bool bTo, DateTime dtTo)
        {
            if (oFilter.Profile > 0)
                cmd.Parameters.Add("@Profile", oFilter.Profile);
            if (NORM(oFilter.Account).Length > 0)
                cmd.Parameters.Add("@Account", NORM(oFilter.Account));
            if (NORM(oFilter.Tag).Length > 0)
                cmd.Parameters.Add("@Tag", NORM(oFilter.Tag));
            if (oFilter.Status > 0)
                cmd.Parameters.Add("@Status", oFilter.Status);
            if (bFrom)
                cmd.Parameters.Add("@dtFrom", dtFrom);
            if (bTo)
                cmd.Parameters.Add("@dtTo", dtTo);
        }

        #endregion

        #region Account types

        /// <summary>
        /// Adds an account type (TypeID is the PkgID OPEN_AN_ACCOUNT names): its currency, limits, fees and switches.
        /// </summary>
        public Ret_BOOL ADD_ADM_ACCOUNT_TYPE(CMT_ADM_ACT_TYPE oAccountType)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oAccountType == null)
                    return oRet;
                EnsureOpen();

                // Reuses the wallet limits type so account types pass through the same
                // CHECK_LIMITS and ADD_LIMIT_PARAMS as wallets. Wallet status isn't stored for
                // types.
                CMT_USER_RISK_LMT oLmt = new CMT_USER_RISK_LMT();
                oLmt.oSend = oAccountType.oSend == null ? null : new CMT_LMT_CURR { Lmt_Stat = oAccountType.oSend };
                oLmt.oRecv = oAccountType.oRecv == null ? null : new CMT_LMT_CURR { Lmt_Stat = oAccountType.oRecv };
                oLmt.oWithdraw = oAccountType.oWithdraw == null ? null : new CMT_LMT_CURR { Lmt_Stat = oAccountType.oWithdraw };
                oLmt.oDeposit = oAccountType.oDeposit == null ? null : new CMT_LMT_CURR { Lmt_Stat = oAccountType.oDeposit };
                oLmt.Info_Send = oAccountType.Info_Send;
                oLmt.Info_Recv = oAccountType.Info_Recv;
                oLmt.Info_WDraw = oAccountType.Info_WDraw;
                oLmt.Info_Dept = oAccountType.Info_Dept;
                oLmt.Debit = oAccountType.Debit;
                oLmt.Credit = oAccountType.Credit;
                // Normalises oLmt: missing ways become disabled with zero limits, and unset
                // debit/credit become enabled, which is what gets stored.
                string sErr = CHECK_LIMITS(oLmt);

                // Checks run in order and the first failure is reported. The existence lookup
                // comes last because it is the only one that hits the database.
                if (oAccountType.TypeID <= 0)
                    oRet.MSG_USER = "Invalid account type id " + oAccountType.TypeID.ToString();
                else if (NORM(oAccountType.Currency).Length == 0)
                    oRet.MSG_USER = "An account type needs a currency";
                else if (sErr.Length > 0)
                    oRet.MSG_USER = sErr;
                else if (GET_ACCOUNT_TYPE_BY_ID(oAccountType.TypeID) != null)
                    oRet.MSG_USER = "Account type #" + oAccountType.TypeID.ToString() + " exists";
                else
                {
                    // Values are laid out in TYPE_COLS's order: id, name and currency, then four
                    // columns per way, then fees, process types, switches and CreatedOn.
                    string sVals = "@TypeID, @Name, @Currency";
                    // The way order of TYPE_COLS (Recv, Send, Dept, WDraw), which differs from the
                    // Ways array; it must match the column list, not Ways.
                    string[] aOrder = { "Recv", "Send", "Dept", "WDraw" };
                    foreach (string sWay in aOrder)
                        sVals += ", @Status_" + sWay + ", @PerTrans_" + sWay + ", @Daily_" + sWay + ", @Overall_" + sWay;
                    // Fee and process parameters are listed in TYPE_COLS's own order, again
                    // different from the way loop above.
                    sVals += ", @Fee_Dept, @Fee_WDraw, @Fee_Send, @Fee_Recv, @Process_Dept, @Process_WDraw, @Process_Send, @Process_Recv, @Debit, @Credit, @dtNow";
                    string sQry = "insert into tbl_WLT_Account_Type (" + TYPE_COLS + ", [CreatedOn]) values (" + sVals + ")";
                    using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                    {
                        cmd.Parameters.Add("@TypeID", oAccountType.TypeID);
                        cmd.Parameters.Add("@Name", oAccountType.Name ?? "");
                        cmd.Parameters.Add("@Currency", NORM(oAccountType.Currency));
                        cmd.Parameters.Add("@Debit", (int)ON_OFF(oLmt.Debit));
                        cmd.Parameters.Add("@Credit", (int)ON_OFF(oLmt.Credit));
                        cmd.Parameters.Add("@dtNow", DateTime.UtcNow);
                        // The type table names its status columns Status_<way>, while
                        // ADD_LIMIT_PARAMS's @Status_<way> names line up with the values built
                        // above, not with column names.
                        ADD_LIMIT_PARAMS(cmd, oLmt);
                        // The row count isn't checked; reaching this line without an exception
                        // counts as added.
                        cmd.ExecuteNonQuery();
                        oRet.Result = true;
                        oRet.MSG_USER = "Account type added";
                    }
                }
                if (!oRet.Result)
                    oLogMsg.logMsg("ADD_ADM_ACCOUNT_TYPE: " + oRet.MSG_USER, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_ADM_ACCOUNT_TYPE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// The account types, of one currency when given.
        /// </summary>
        public List<CMT_ADM_ACT_TYPE> GET_ADM_ACCOUNT_TYPE(CMT_ADM_ACT_TYPE_INFO oCurrency)
        {
            List<CMT_ADM_ACT_TYPE> lstRet = new List<CMT_ADM_ACT_TYPE>();
            try
            {
                // A null filter returns no types, while a filter with an empty currency returns
                // every type.
                if (oCurrency == null)
                    return lstRet;
                EnsureOpen();
                // Currencies are stored normalised, so the filter is normalised before comparison.
                string Currency = NORM(oCurrency.Currency);
                // Ordered by TypeID so the list is stable across calls.
                string sQry = "select " + TYPE_COLS + " from tbl_WLT_Account_Type with (nolock)";
                if (Currency.Length > 0)
                    sQry += " where [Currency] = @Currency";
                sQry += " order by [TypeID]";
                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    if (Currency.Length > 0)
                        cmd.Parameters.Add("@Currency", Currency);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            lstRet.Add(READ_TYPE(dr));
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_ACCOUNT_TYPE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        /// <summary>
        /// Deletes account type ID (wallets opened with it keep the limits they copied).
        /// </summary>
        public Ret_BOOL DEL_ADM_ACCOUNT_TYPE(CMT_PARAM_INFO oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oParam == null)
                    return oRet;
                EnsureOpen();
                // Wallet rows keep their PkgID value, which no longer matches a type after this.
                using (SqlCommand cmd = new SqlCommand("delete from tbl_WLT_Account_Type where [TypeID] = @TypeID", oConnection))
                {
                    cmd.Parameters.Add("@TypeID", oParam.ID);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        oRet.Result = true;
                        oRet.MSG_USER = "Account type deleted";
                    }
                    else
                    {
                        oRet.MSG_USER = "No such account type #" + oParam.ID.ToString();
                        oLogMsg.logMsg("DEL_ADM_ACCOUNT_TYPE: " + oRet.MSG_USER, LogItemSeverity.ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_ADM_ACCOUNT_TYPE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Null when no type has the id; used both to open wallets and to refuse duplicate ids.
        /// </summary>
        private CMT_ADM_ACT_TYPE GET_ACCOUNT_TYPE_BY_ID(int TypeID)
        {
            using (SqlCommand cmd = new SqlCommand("select " + TYPE_COLS + " from tbl_WLT_Account_Type with (nolock) where [TypeID] = @TypeID", oConnection))
            {
                cmd.Parameters.Add("@TypeID", TypeID);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                        return READ_TYPE(dr);
                }
            }
            return null;
        }

        /// <summary>
        /// Maps one tbl_WLT_Account_Type row into a template whose way limits OPEN_AN_ACCOUNT wraps
        /// into a new wallet's limits. Types carry no counters or balances.
        /// </summary>
        private CMT_ADM_ACT_TYPE READ_TYPE(SqlDataReader dr)
        {
            CMT_ADM_ACT_TYPE oType = new CMT_ADM_ACT_TYPE();
            oType.TypeID = INT(dr["TypeID"]);
            oType.Name = STR(dr["Name"]);
            oType.Currency = STR(dr["Currency"]);
            oType.oSend = READ_TYPE_WAY(dr, "Send");
            oType.oRecv = READ_TYPE_WAY(dr, "Recv");
            oType.oWithdraw = READ_TYPE_WAY(dr, "WDraw");
            oType.oDeposit = READ_TYPE_WAY(dr, "Dept");
            oType.Info_Send = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_Send"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_Send"]) };
            oType.Info_Recv = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_Recv"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_Recv"]) };
            oType.Info_WDraw = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_WDraw"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_WDraw"]) };
            oType.Info_Dept = new CMT_ADM_ACT_TRANS { Fee = DBL(dr["Fee_Dept"]), Type = (CMT_TRANS_PROCESS_TYPE)INT(dr["Process_Dept"]) };
            oType.Debit = (ENABLE_DISABLE)INT(dr["Debit"]);
            oType.Credit = (ENABLE_DISABLE)INT(dr["Credit"]);
            return oType;
        }

        /// <summary>
        /// Type columns use Status_&lt;way&gt;, unlike wallet rows' Status_PerTrans_&lt;way&gt;, so
        /// this can't share READ_WAY.
        /// </summary>
        private static CMT_ADM_LMT READ_TYPE_WAY(SqlDataReader dr, string sWay)
        {
            CMT_ADM_LMT oLmt = new CMT_ADM_LMT();
            // A NULL status reads as 0; when the type opens a wallet, ADD_LIMIT_PARAMS stores that
            // way as disabled.
            oLmt.Status = (ENABLE_DISABLE)INT(dr["Status_" + sWay]);
            oLmt.Lmt_PerTrans = DBL(dr["Lmt_PerTrans_" + sWay]);
            oLmt.Lmt_Daily = DBL(dr["Lmt_Daily_" + sWay]);
            oLmt.Lmt_Overall = DBL(dr["Lmt_Overall_" + sWay]);
            return oLmt;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Opens only when not already open, so repeated calls within one method are cheap.
        /// </summary>
        private void EnsureOpen()
        {
            if (oConnection.State != ConnectionState.Open)
                oConnection.Open();
        }

        // Wallet numbers, tags and currencies are kept trimmed and upper case (src/ compares tags with Tag.ToUpper()).
        private static string NORM(string s)
        {
            // Null becomes "", so callers can test Length without a null check. Upper-casing uses
            // the invariant culture, so results don't depend on the machine's locale.
            return (s ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Wallet-level switches: only an explicit DISABLE is kept, and 0 or any other value
        /// becomes ENABLE.
        /// </summary>
        private static ENABLE_DISABLE ON_OFF(ENABLE_DISABLE o)
        {
            return o == ENABLE_DISABLE.DISABLE ? ENABLE_DISABLE.DISABLE : ENABLE_DISABLE.ENABLE;
        }

        /// <summary>
        /// Per-way statuses: only an explicit ENABLE is kept, so a way whose status is unset is
        /// stored as disabled.
        /// </summary>
        private static ENABLE_DISABLE ON_OFF_WAY(ENABLE_DISABLE o)
        {
            return o == ENABLE_DISABLE.ENABLE ? ENABLE_DISABLE.ENABLE : ENABLE_DISABLE.DISABLE;
        }

        /// <summary>
        /// NULL database values read as 0, which the enum casts throughout treat as "not set".
        /// </summary>
        private static int INT(object o)
        {
            return o == null || o is DBNull ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
        }

        private static double DBL(object o)
        {
            return o == null || o is DBNull ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        private static string STR(object o)
        {
            return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns a stored time into its text and Unix-seconds forms; NULL gives an empty string and
        /// default seconds.
        /// </summary>
        private static TIMESTAMP_INFO TIMESTAMP(object o)
        {
            TIMESTAMP_INFO oTime = new TIMESTAMP_INFO();
            oTime.Tm_Str = "";
            // Tm_Secs is only set here, so a NULL time leaves it at its default.
            if (o != null && !(o is DBNull))
            {
                DateTime dt = Convert.ToDateTime(o, CultureInfo.InvariantCulture);
                oTime.Tm_Str = dt.ToString("yyyy-MM-dd HH:mm:ss");
                // The stored time is taken as UTC, matching the DateTime.UtcNow values written by
                // this class. For example, one minute after the Unix epoch gives 60.
                oTime.Tm_Secs = (long)(DateTime.SpecifyKind(dt, DateTimeKind.Utc) - DateTime.UnixEpoch).TotalSeconds;
            }
            return oTime;
        }

        #endregion
    }
}
