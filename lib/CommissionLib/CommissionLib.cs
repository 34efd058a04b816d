/*
 * Keeps the referral tree, the pricing of commissions and the earnings ledger of referred traders.
 * Two maps are loaded lazily and kept in step with each write: the referral map, keyed by the
 * referred profile, and each IB's statistics. Methods that touch them do so under oSync. A trade
 * comes in through ADD_IB_COMM for the client's own IB at level 0 and through ADD_IB_SUBIB_COMM
 * for the IBs above it, paid by the category's sharing plan. Earnings are written to tbl_IB_Earn
 * while the lock is held, and Evt_WLT_Trans is raised only after the lock is released. Reports
 * read tbl_IB_Earn by trade time, then group, total and page the rows in memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using StructCRMLib;
using StructNxLib;

namespace CommissionLib
{
    // The broker's introducing-broker (IB) and affiliate book: who referred whom (tbl_IB_Referal, in step with
    // tbl_Users.Refer_By), the commission plans, package commissions and sharing plans that price a referred client's
    // trade, the earnings they make (tbl_IB_Earn), each paid out to the earning IB's wallet through Evt_WLT_Trans,
    // and the affiliate reward rules and the profiles that met them.
    public class CommissionLib
    {
        // Deepest referral chain walked (upline for sharing, downline for the chart).
        private const int MAX_DEPTH = 50;

        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        /// <summary>
        /// The one connection used by QUERY, EXECUTE and SCALAR. Each of these disposes its
        /// command, and QUERY also its reader, before returning, so no reader is left open on the
        /// connection when the next command runs.
        /// </summary>
        private readonly SqlConnection oConnection;
        /// <summary>
        /// Guards the four caches. A C# lock can be taken again by the thread that holds it, so
        /// locked methods can call GET_PROFILE, GET_STAT and GET_ACCOUNT_PROFILE, which take the
        /// same lock themselves.
        /// </summary>
        private readonly object oSync = new object();
        /// <summary>
        /// The Unix epoch. GET_TIMESTAMP counts Tm_Secs from it, and TO_DT returns it for a NULL
        /// column.
        /// </summary>
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        // INITIALIZE_IB_COMM: every referral by the referred profile (MasterID); loaded on first use otherwise.
        private Dictionary<int, REF_ROW> dicReferal = new Dictionary<int, REF_ROW>();
        /// <summary>
        /// Set by LOAD_REFERALS. Until it is set, EnsureReferals loads the map the first time a
        /// method needs it.
        /// </summary>
        private bool bRefLoaded = false;

        // INITIALIZE_USR_STAT: each IB's lifetime earnings; loaded on first use otherwise.
        private Dictionary<int, IB_STAT> dicStat = new Dictionary<int, IB_STAT>();
        /// <summary>
        /// While this is false, ADD_EARN does not update dicStat. The later full load from
        /// tbl_IB_Earn reads the new row anyway, so counting it now would count it twice.
        /// </summary>
        private bool bStatLoaded = false;

        // INITIAL_USER_PROFILE_HASH: the profiles (names, emails) by ProfileId; tbl_Users answers the others.
        private readonly Dictionary<int, TRX_PROFILE> dicProfile = new Dictionary<int, TRX_PROFILE>();

        // ADD_PROFILE_REFER_ACCOUNT: the profile of each trading account; tbl_User_Accounts answers the others.
        private readonly Dictionary<long, int> dicAccount = new Dictionary<long, int>();

        /// <summary>
        /// Raised once for each recorded earning, after oSync is released. With no subscriber,
        /// PAY_OUT only logs the payout, and the tbl_IB_Earn row stays in place.
        /// </summary>
        public event IBWLT_Trans_Hdlr Evt_WLT_Trans;

        /// <summary>
        /// An in-memory copy of one tbl_IB_Referal row. MasterID is the referred profile and also
        /// the dictionary key, ReferBy is its referrer, and CommissionID is 0 when no plan is set.
        /// </summary>
        private class REF_ROW
        {
            /// <summary>
            /// The table identity. The chart sorts by it to list children oldest first, and
            /// MAKE_REFERALS sorts by it to list newest first.
            /// </summary>
            public int ID;
            public int MasterID;
            public int ReferBy;
            public int CommissionID;
            public DateTime CreatedOn;
        }

        /// <summary>
        /// The lifetime totals of one earner: Count of earning rows at any level, Lot from level-0
        /// rows only (trades of its own clients), and Comm from rows of every level.
        /// </summary>
        private class IB_STAT
        {
            public int Count;
            public double Lot;
            public double Comm;
        }

        /// <summary>
        /// Opens the shared connection. A failure is logged and leaves oConnection null, so each
        /// later database call fails into the catch of its own method.
        /// </summary>
        public CommissionLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, MTDLLPATHINI oMTConfigINI, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CommissionLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        #region Caches

        // Loads every referral into the referral map.
        public void INITIALIZE_IB_COMM()
        {
            try
            {
                // Holding the lock keeps other methods from reading the map while it is replaced.
                // LOAD_REFERALS builds a new dictionary and swaps it in with one assignment.
                lock (oSync)
                {
                    LOAD_REFERALS();
                    oLogMsg.logMsg("INITIALIZE_IB_COMM(): " + dicReferal.Count + " referrals", LogItemSeverity.INFO);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("INITIALIZE_IB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Loads each IB's lifetime earnings (count, lots of its own clients, commission of all levels).
        public void INITIALIZE_USR_STAT()
        {
            try
            {
                // Rebuilds every IB's totals from all tbl_IB_Earn rows, replacing any counts made
                // earlier.
                lock (oSync)
                {
                    LOAD_USR_STAT();
                    oLogMsg.logMsg("INITIALIZE_USR_STAT(): " + dicStat.Count + " IBs", LogItemSeverity.INFO);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("INITIALIZE_USR_STAT(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Takes the service's profiles (ProfileId -> TRX_PROFILE) for the names and emails in referral lists.
        public void INITIAL_USER_PROFILE_HASH(Hashtable htProfile)
        {
            try
            {
                if (htProfile == null)
                    return;
                // The entries are copied out before oSync is taken, so the lock is held only while
                // dicProfile is written.
                List<DictionaryEntry> lstEntry = new List<DictionaryEntry>();
                foreach (DictionaryEntry oEntry in htProfile)
                    lstEntry.Add(oEntry);
                lock (oSync)
                {
                    foreach (DictionaryEntry oEntry in lstEntry)
                    {
                        // Values that are not TRX_PROFILE are skipped. A key that Convert.ToInt32
                        // cannot convert throws; the entries stored before it remain, and the rest
                        // are not loaded.
                        TRX_PROFILE oProfile = oEntry.Value as TRX_PROFILE;
                        if (oProfile != null)
                            dicProfile[Convert.ToInt32(oEntry.Key)] = oProfile;
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("INITIAL_USER_PROFILE_HASH(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Notes the profile a trading account belongs to (the service hands them over at start).
        public void ADD_PROFILE_REFER_ACCOUNT(long ProfileId, long Account)
        {
            try
            {
                // Non-positive ids are ignored. A later call for the same account overwrites the
                // profile stored for it.
                if (ProfileId <= 0 || Account <= 0)
                    return;
                lock (oSync)
                    dicAccount[Account] = (int)ProfileId;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_PROFILE_REFER_ACCOUNT(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        #endregion Caches

        #region Referrals

        // Records that MasterID signed up with ReferBy's code (on the given plan, 0 = package / default commission)
        // and writes tbl_Users.Refer_By. Refused: unknown profiles, self-referral, a profile already referred,
        // a referrer in MasterID's own downline, an unknown plan.
        public Ret_BOOL ADD_IBNx_REFERAL(IBNx_REFERAL_ADD oRef)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oRef == null || oRef.MasterID <= 0 || oRef.ReferBy <= 0)
                {
                    oRet.MSG_USER = "Invalid referral";
                    return oRet;
                }
                int MasterID = (int)oRef.MasterID;
                lock (oSync)
                {
                    // The referral map must be loaded before CHECK_REFER walks it and before the
                    // already-referred test reads it.
                    EnsureReferals();
                    // The checks run in order and the first failure wins: CHECK_REFER, then the
                    // already-referred test, then whether the plan exists.
                    string sErr = CHECK_REFER(MasterID, oRef.ReferBy);
                    if (sErr == null && dicReferal.ContainsKey(MasterID))
                        sErr = "Profile is already referred";
                    // Only a positive plan id is looked up. A zero or negative id is stored as 0
                    // (see CommissionID below), which sends pricing to the package commission or
                    // the default plan.
                    if (sErr == null && oRef.CommissionID > 0 && GET_PLAN_COMM(oRef.CommissionID) == null)
                        sErr = "Unknown commission plan";
                    if (sErr != null)
                    {
                        oRet.MSG_USER = sErr;
                        oLogMsg.logMsg("ADD_IBNx_REFERAL(): " + sErr + " #" + MasterID + " by " + oRef.ReferBy, LogItemSeverity.INFO);
                        return oRet;
                    }
                    DateTime dtNow = DateTime.UtcNow;
                    int CommissionID = oRef.CommissionID > 0 ? oRef.CommissionID : 0;
                    // The insert and @@IDENTITY run in one batch to get the new row id. If the
                    // tbl_Users update that follows throws, the referral row stays in the table,
                    // but the cache and Result are not updated.
                    long ID = Convert.ToInt64(SCALAR("insert into tbl_IB_Referal ([MasterID], [ReferBy], [CommissionID], [CreatedOn], [UpdatedOn]) values (@Master, @Refer, @Comm, @Now, @Now); select @@IDENTITY",
                        "@Master", MasterID, "@Refer", oRef.ReferBy, "@Comm", CommissionID, "@Now", dtNow));
                    EXECUTE("update tbl_Users set [Refer_By] = @Refer where [ProfileId] = @Master", "@Refer", oRef.ReferBy, "@Master", MasterID);
                    // The cache is updated last, only after both writes have succeeded.
                    dicReferal[MasterID] = new REF_ROW { ID = (int)ID, MasterID = MasterID, ReferBy = oRef.ReferBy, CommissionID = CommissionID, CreatedOn = dtNow };
                }
                oRet.Result = true;
                oRet.MSG_USER = "Referral added";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_IBNx_REFERAL(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Moves profile Reserve1 under referrer Reserve2 (0 removes its referrer); the plan it had stays.
        // Refused as ADD_IBNx_REFERAL refuses (the service then writes tbl_Users.Refer_By itself).
        public Ret_BOOL UPDATE_REFER_BY(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oParam == null)
                    return oRet;
                // TO_INT parses the string fields. Blank or non-numeric text becomes 0, which the
                // checks below turn away.
                int MasterID = TO_INT(oParam.Reserve1);
                int ReferBy = TO_INT(oParam.Reserve2);
                // ReferBy 0 means remove the referrer; a negative value is refused.
                if (MasterID <= 0 || ReferBy < 0)
                {
                    oRet.MSG_USER = "Invalid profile";
                    return oRet;
                }
                lock (oSync)
                {
                    EnsureReferals();
                    DateTime dtNow = DateTime.UtcNow;
                    if (ReferBy == 0)
                    {
                        if (!dicReferal.ContainsKey(MasterID))
                        {
                            oRet.MSG_USER = "Profile has no referrer";
                            return oRet;
                        }
                        // Removal deletes the whole row, so the plan set on the referral is lost
                        // as well. A later referral starts again with plan 0.
                        EXECUTE("delete from tbl_IB_Referal where [MasterID] = @Master", "@Master", MasterID);
                        dicReferal.Remove(MasterID);
                    }
                    else
                    {
                        // The self, unknown-profile and downline checks apply here. There is no
                        // already-referred check, because moving a referred profile is the purpose
                        // of this path.
                        string sErr = CHECK_REFER(MasterID, ReferBy);
                        if (sErr != null)
                        {
                            oRet.MSG_USER = sErr;
                            oLogMsg.logMsg("UPDATE_REFER_BY(): " + sErr + " #" + MasterID + " by " + ReferBy, LogItemSeverity.INFO);
                            return oRet;
                        }
                        REF_ROW oRow;
                        // A profile that is already referred keeps its row, id and CommissionID,
                        // and only ReferBy changes. Otherwise a new row is made with plan 0.
                        if (dicReferal.TryGetValue(MasterID, out oRow))
                        {
                            EXECUTE("update tbl_IB_Referal set [ReferBy] = @Refer, [UpdatedOn] = @Now where [MasterID] = @Master",
                                "@Refer", ReferBy, "@Now", dtNow, "@Master", MasterID);
                            oRow.ReferBy = ReferBy;
                        }
                        else
                        {
                            long ID = Convert.ToInt64(SCALAR("insert into tbl_IB_Referal ([MasterID], [ReferBy], [CommissionID], [CreatedOn], [UpdatedOn]) values (@Master, @Refer, 0, @Now, @Now); select @@IDENTITY",
                                "@Master", MasterID, "@Refer", ReferBy, "@Now", dtNow));
                            dicReferal[MasterID] = new REF_ROW { ID = (int)ID, MasterID = MasterID, ReferBy = ReferBy, CommissionID = 0, CreatedOn = dtNow };
                        }
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Referrer updated";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_REFER_BY(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The profiles that IB Reserve1 referred, newest first, with their accounts and what the IB earned on them.
        public List<IBNx_REFERAL_GET> GET_IBNx_REFERAL(TRX_IN_PARAM oParam)
        {
            List<IBNx_REFERAL_GET> lstRef = new List<IBNx_REFERAL_GET>();
            try
            {
                if (oParam == null)
                    return lstRef;
                int IB = TO_INT(oParam.Reserve1);
                if (IB <= 0)
                    return lstRef;
                // The predicate captures IB, so MAKE_REFERALS keeps only the rows whose direct
                // referrer is that profile.
                lstRef = MAKE_REFERALS(delegate (REF_ROW r) { return r.ReferBy == IB; });
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_REFERAL(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRef;
        }

        // Every referral, newest first; Reserve2, a comma list of profile ids, keeps those whose referred profile is in it.
        public IBNx_REFERAL_ADM_GET_ALL GET_ADM_IBNx_REFERAL(TRX_IN_PARAM oParam)
        {
            IBNx_REFERAL_ADM_GET_ALL oRet = new IBNx_REFERAL_ADM_GET_ALL();
            oRet.lstRef = new List<IBNx_REFERAL_GET>();
            try
            {
                HashSet<int> setProfile = null;
                // A blank Reserve2 leaves setProfile null, which keeps every referral. For " 12,x,
                // 7" the set is {12, 7}. A list with no valid id gives an empty set, which keeps
                // nothing.
                if (oParam != null && !string.IsNullOrWhiteSpace(oParam.Reserve2))
                {
                    setProfile = new HashSet<int>();
                    foreach (string sPart in oParam.Reserve2.Split(','))
                    {
                        int Profile = TO_INT(sPart);
                        if (Profile > 0)
                            setProfile.Add(Profile);
                    }
                }
                oRet.lstRef = MAKE_REFERALS(delegate (REF_ROW r) { return setProfile == null || setProfile.Contains(r.MasterID); });
                oRet.Count = oRet.lstRef.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_IBNx_REFERAL(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Profile Reserve1's referral tree: each node with its direct and total referrals, depth below it and lifetime commission.
        public IB_REFERAL_CHART GET_VIEW_REFERAL_CHART(TRX_IN_PARAM oParam)
        {
            IB_REFERAL_CHART oChart = new IB_REFERAL_CHART();
            oChart.lstChild = new List<IB_REFERAL_CHART>();
            try
            {
                if (oParam == null)
                    return oChart;
                int Root = TO_INT(oParam.Reserve1);
                if (Root <= 0)
                    return oChart;
                // Maps each referrer to the profiles it referred. It is built from a snapshot
                // sorted by ID, so each node's children come oldest referral first.
                Dictionary<int, List<int>> dicChild = new Dictionary<int, List<int>>();
                lock (oSync)
                {
                    EnsureReferals();
                    List<REF_ROW> lstRow = new List<REF_ROW>(dicReferal.Values);
                    lstRow.Sort(delegate (REF_ROW a, REF_ROW b) { return a.ID.CompareTo(b.ID); });
                    foreach (REF_ROW r in lstRow)
                    {
                        if (!dicChild.ContainsKey(r.ReferBy))
                            dicChild[r.ReferBy] = new List<int>();
                        dicChild[r.ReferBy].Add(r.MasterID);
                    }
                }
                // The tree is built outside the referral lock from the snapshot in dicChild.
                // GET_PROFILE and GET_STAT each take oSync for their own short lookups.
                oChart = MAKE_CHART_NODE(Root, 0, dicChild, new HashSet<int>());
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_VIEW_REFERAL_CHART(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oChart;
        }

        // Sets the commission plan of referred profile Reserve1 to plan Reserve2 (0: the package's commission or the default plan).
        public Ret_BOOL UPDATE_REFERAL_COMM_PLAN(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oParam == null)
                    return oRet;
                int MasterID = TO_INT(oParam.Reserve1);
                // A blank or invalid Reserve2 gives 0, which falls back to the package's
                // commission or the default plan.
                int CommissionID = TO_INT(oParam.Reserve2);
                lock (oSync)
                {
                    EnsureReferals();
                    REF_ROW oRow;
                    // The referral must exist before the plan is checked. An unknown profile gets
                    // "Profile has no referrer" even when the plan is also invalid.
                    if (!dicReferal.TryGetValue(MasterID, out oRow))
                    {
                        oRet.MSG_USER = "Profile has no referrer";
                        return oRet;
                    }
                    // Negative ids are refused, 0 is accepted as the fallback, and a positive id
                    // must match a row in tbl_IB_Comm_Plan.
                    if (CommissionID < 0 || (CommissionID > 0 && GET_PLAN_COMM(CommissionID) == null))
                    {
                        oRet.MSG_USER = "Unknown commission plan";
                        return oRet;
                    }
                    EXECUTE("update tbl_IB_Referal set [CommissionID] = @Comm, [UpdatedOn] = @Now where [MasterID] = @Master",
                        "@Comm", CommissionID, "@Now", DateTime.UtcNow, "@Master", MasterID);
                    oRow.CommissionID = CommissionID;
                }
                oRet.Result = true;
                oRet.MSG_USER = "Commission plan updated";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_REFERAL_COMM_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #endregion Referrals

        #region Commission plans

        // Adds a commission plan (a name and a commission per lot); with oDefault ENABLE it becomes the only default.
        public Ret_BOOL ADD_IBNx_COMMISSION_PLAN(IBNx_COMISSION_ADD_GET oPlan)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                // The negated test turns away 0 and negative commissions, and NaN too for a
                // floating value, since NaN fails every comparison.
                if (oPlan == null || string.IsNullOrWhiteSpace(oPlan.Name) || !(oPlan.Comm > 0))
                {
                    oRet.MSG_USER = "A plan needs a name and a commission above 0";
                    return oRet;
                }
                string Name = oPlan.Name.Trim();
                lock (oSync)
                {
                    // Uniqueness is tested on the trimmed name, with equality decided by the
                    // column's collation in the database.
                    if (QUERY("select [ID] from tbl_IB_Comm_Plan where [Name] = @Name", "@Name", Name).Count > 0)
                    {
                        oRet.MSG_USER = "A plan with this name exists";
                        return oRet;
                    }
                    bool bDefault = oPlan.oDefault == ENABLE_DISABLE.ENABLE;
                    // Every flag is cleared before the insert, so only the new plan is flagged as
                    // default afterwards.
                    if (bDefault)
                        EXECUTE("update tbl_IB_Comm_Plan set [IsDefault] = 0");
                    EXECUTE("insert into tbl_IB_Comm_Plan ([Name], [Comm], [IsDefault], [CreatedBy], [CreatedOn]) values (@Name, @Comm, @Def, @By, @Now)",
                        "@Name", Name, "@Comm", oPlan.Comm, "@Def", bDefault ? 1 : 0, "@By", oPlan.CreatedBy, "@Now", DateTime.UtcNow);
                }
                oRet.Result = true;
                oRet.MSG_USER = "Commission plan added";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_IBNx_COMMISSION_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Every commission plan, oldest first, the default one with oDefault ENABLE.
        public List<IBNx_COMISSION_ADD_GET> GET_IBNx_COMMISSION_PLAN(TRX_IN_PARAM oParam)
        {
            List<IBNx_COMISSION_ADD_GET> lstPlan = new List<IBNx_COMISSION_ADD_GET>();
            try
            {
                foreach (object[] r in QUERY("select [ID], [Name], [Comm], [IsDefault], [CreatedBy], [CreatedOn] from tbl_IB_Comm_Plan with (nolock) order by [ID]"))
                {
                    IBNx_COMISSION_ADD_GET oPlan = new IBNx_COMISSION_ADD_GET();
                    oPlan.CommissionID = TO_INT(r[0]);
                    oPlan.Name = TO_STR(r[1]);
                    oPlan.Comm = TO_DBL(r[2]);
                    // Any IsDefault value other than 1 reads as DISABLE.
                    oPlan.oDefault = TO_INT(r[3]) == 1 ? ENABLE_DISABLE.ENABLE : ENABLE_DISABLE.DISABLE;
                    oPlan.CreatedBy = TO_INT(r[4]);
                    oPlan.oCreated = GET_TIMESTAMP(TO_DT(r[5]));
                    lstPlan.Add(oPlan);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_COMMISSION_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstPlan;
        }

        // Deletes plan Reserve1; the referrals on it go back to the package's commission or the default plan.
        public Ret_BOOL DEL_IBNx_COMMISSION_PLAN(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oParam == null)
                    return oRet;
                int CommissionID = TO_INT(oParam.Reserve1);
                lock (oSync)
                {
                    EnsureReferals();
                    // Loading the referrals first means the cache pass below resets rows that are
                    // already in memory. An id of 0 or below skips the delete. A delete that
                    // affects 0 rows means the plan did not exist.
                    if (CommissionID <= 0 || EXECUTE("delete from tbl_IB_Comm_Plan where [ID] = @ID", "@ID", CommissionID) == 0)
                    {
                        oRet.MSG_USER = "Unknown commission plan";
                        return oRet;
                    }
                    // The referrals are reset to 0 both in the table and in the cache, so GET_RATE
                    // for them next tries the account's package, then the default plan.
                    EXECUTE("update tbl_IB_Referal set [CommissionID] = 0, [UpdatedOn] = @Now where [CommissionID] = @ID", "@Now", DateTime.UtcNow, "@ID", CommissionID);
                    foreach (REF_ROW r in dicReferal.Values)
                    {
                        if (r.CommissionID == CommissionID)
                            r.CommissionID = 0;
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Commission plan deleted";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_IBNx_COMMISSION_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Makes plan Reserve1 the default plan; the one that was default no longer is.
        public Ret_BOOL UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oParam == null)
                    return oRet;
                int CommissionID = TO_INT(oParam.Reserve1);
                lock (oSync)
                {
                    // Plans are checked for existence before any write. Clearing the others first
                    // and then flagging this one leaves exactly this plan flagged, also when it
                    // was already the default.
                    if (CommissionID <= 0 || GET_PLAN_COMM(CommissionID) == null)
                    {
                        oRet.MSG_USER = "Unknown commission plan";
                        return oRet;
                    }
                    EXECUTE("update tbl_IB_Comm_Plan set [IsDefault] = 0 where [ID] <> @ID", "@ID", CommissionID);
                    EXECUTE("update tbl_IB_Comm_Plan set [IsDefault] = 1 where [ID] = @ID", "@ID", CommissionID);
                }
                oRet.Result = true;
                oRet.MSG_USER = "Default commission plan set";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #endregion Commission plans

        #region Package commissions

        // Sets package PkgID's default commission per lot (replacing the one it had); the package must exist.
        public Ret_BOOL ADD_ADM_DEF_PKG_COMM(IB_PKG_COMM_ADD oPkgComm)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oPkgComm == null || oPkgComm.PkgID <= 0 || !(oPkgComm.Comm > 0))
                {
                    oRet.MSG_USER = "A package and a commission above 0 are needed";
                    return oRet;
                }
                lock (oSync)
                {
                    // The package must exist as an AccountPlanId in tbl_AccountPkg.
                    if (QUERY("select [AccountPlanId] from tbl_AccountPkg with (nolock) where [AccountPlanId] = @Pkg", "@Pkg", oPkgComm.PkgID).Count == 0)
                    {
                        oRet.MSG_USER = "Unknown package";
                        return oRet;
                    }
                    DateTime dtNow = DateTime.UtcNow;
                    // An update followed, when it touched no row, by an insert, so each package
                    // keeps at most one commission row written through this method.
                    if (EXECUTE("update tbl_IB_Pkg_Comm set [Comm] = @Comm, [CreatedBy] = @By, [CreatedOn] = @Now where [PkgID] = @Pkg",
                        "@Comm", oPkgComm.Comm, "@By", oPkgComm.CreatedBy, "@Now", dtNow, "@Pkg", oPkgComm.PkgID) == 0)
                    {
                        EXECUTE("insert into tbl_IB_Pkg_Comm ([PkgID], [Comm], [CreatedBy], [CreatedOn]) values (@Pkg, @Comm, @By, @Now)",
                            "@Pkg", oPkgComm.PkgID, "@Comm", oPkgComm.Comm, "@By", oPkgComm.CreatedBy, "@Now", dtNow);
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Package commission saved";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_ADM_DEF_PKG_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Every package's default commission, with the package's name.
        public List<IB_PKG_COMM_GET> GET_ADM_DEF_PLG_COMM(TRX_IN_PARAM oParam)
        {
            List<IB_PKG_COMM_GET> lstPkg = new List<IB_PKG_COMM_GET>();
            try
            {
                // The left join keeps commission rows whose package no longer exists; their Pkg
                // reads as "" through TO_STR.
                string sSQL = "select oComm.[PkgID], oPkg.[AccountPlan], oComm.[Comm], oComm.[CreatedOn] from tbl_IB_Pkg_Comm oComm with (nolock) ";
                sSQL += " left join tbl_AccountPkg oPkg with (nolock) on oPkg.[AccountPlanId] = oComm.[PkgID] order by oComm.[PkgID]";
                foreach (object[] r in QUERY(sSQL))
                {
                    IB_PKG_COMM_GET oPkg = new IB_PKG_COMM_GET();
                    oPkg.PkgID = TO_INT(r[0]);
                    oPkg.Pkg = TO_STR(r[1]);
                    oPkg.Comm = TO_DBL(r[2]);
                    oPkg.oCreated = GET_TIMESTAMP(TO_DT(r[3]));
                    lstPkg.Add(oPkg);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_DEF_PLG_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstPkg;
        }

        // Removes package PkgID's default commission.
        public Ret_BOOL DEL_ADM_DEF_PKG_COMM(IB_PKG_COMM_ADD oPkgComm)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oPkgComm == null)
                    return oRet;
                // A PkgID of 0 or below simply deletes nothing and gets the same "Package has no
                // commission" answer.
                if (EXECUTE("delete from tbl_IB_Pkg_Comm where [PkgID] = @Pkg", "@Pkg", oPkgComm.PkgID) == 0)
                {
                    oRet.MSG_USER = "Package has no commission";
                    return oRet;
                }
                oRet.Result = true;
                oRet.MSG_USER = "Package commission deleted";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_ADM_DEF_PKG_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #endregion Package commissions

        #region Sharing plans

        // Adds the admin's sharing plan of a symbol category (one a category); returns its id, -1 when refused.
        public Ret_INT ADD_IBNx_ADM_SHARING_PLAN(IBNx_ADM_SHARING_PLAN_ADD oPlan)
        {
            Ret_INT oRet = new Ret_INT();
            // -1 stays the result unless the insert succeeds, and it is set again in the catch.
            oRet.Result = -1;
            try
            {
                if (oPlan == null || string.IsNullOrWhiteSpace(oPlan.Name) || string.IsNullOrWhiteSpace(oPlan.Category))
                    return oRet;
                string Category = oPlan.Category.Trim();
                lock (oSync)
                {
                    // Only one plan is allowed for each trimmed category. This is what lets
                    // ADD_IB_SUBIB_COMM expect a single set of levels for a category.
                    if (QUERY("select [ID] from tbl_IB_Adm_Sharing_Plan where [Category] = @Cat", "@Cat", Category).Count > 0)
                    {
                        oLogMsg.logMsg("ADD_IBNx_ADM_SHARING_PLAN(): category " + Category + " has a plan", LogItemSeverity.INFO);
                        return oRet;
                    }
                    // @@IDENTITY comes back as a decimal, which Convert.ToInt32 turns into the new
                    // plan id.
                    oRet.Result = Convert.ToInt32(SCALAR("insert into tbl_IB_Adm_Sharing_Plan ([Name], [Category], [CreatedBy], [CreatedOn]) values (@Name, @Cat, @By, @Now); select @@IDENTITY",
                        "@Name", oPlan.Name.Trim(), "@Cat", Category, "@By", oPlan.CreatedBy, "@Now", DateTime.UtcNow));
                }
            }
            catch (Exception ex)
            {
                oRet.Result = -1;
                oLogMsg.logMsg("ADD_IBNx_ADM_SHARING_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The admin's sharing plans, each with its levels.
        public List<IBNx_ADM_SHARING_PLAN_GET> GET_IBNx_ADM_SHARING_PLAN()
        {
            List<IBNx_ADM_SHARING_PLAN_GET> lstPlan = new List<IBNx_ADM_SHARING_PLAN_GET>();
            try
            {
                // All levels are read with one query and split per plan in memory, instead of one
                // query per plan.
                List<IBNx_SHARING_PLAN> lstLevel = READ_SHARING_LEVELS("", null);
                foreach (object[] r in QUERY("select [ID], [Name], [Category], [CreatedOn] from tbl_IB_Adm_Sharing_Plan with (nolock) order by [ID]"))
                {
                    IBNx_ADM_SHARING_PLAN_GET oPlan = new IBNx_ADM_SHARING_PLAN_GET();
                    oPlan.SharingID = TO_INT(r[0]);
                    oPlan.Name = TO_STR(r[1]);
                    oPlan.Category = TO_STR(r[2]);
                    oPlan.oCreated = GET_TIMESTAMP(TO_DT(r[3]));
                    // FindAll keeps the order of READ_SHARING_LEVELS, so each plan's levels come
                    // by level number.
                    oPlan.lstLevel = lstLevel.FindAll(delegate (IBNx_SHARING_PLAN l) { return l.SharingID == oPlan.SharingID; });
                    lstPlan.Add(oPlan);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_ADM_SHARING_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstPlan;
        }

        // Deletes the admin's sharing plan and its levels.
        public Ret_BOOL DEL_IBNx_ADM_SHARING_PLAN(int SharingID)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                lock (oSync)
                {
                    // The plan row is deleted first. When no such plan exists, the levels table is
                    // left alone and the call is refused.
                    if (EXECUTE("delete from tbl_IB_Adm_Sharing_Plan where [ID] = @ID", "@ID", SharingID) == 0)
                    {
                        oRet.MSG_USER = "Unknown sharing plan";
                        return oRet;
                    }
                    EXECUTE("delete from tbl_IB_Sharing_Plan where [SharingID] = @ID", "@ID", SharingID);
                }
                oRet.Result = true;
                oRet.MSG_USER = "Sharing plan deleted";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_IBNx_ADM_SHARING_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Sets level Level (1 = the referrer of the client's IB, 2 = the one above, ...) of sharing plan SharingID to Comm per lot.
        public Ret_BOOL ADD_IBNx_SHARING_PLAN(IBNx_SHARING_PLAN_ADD oLevel)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                // Level must be 1 to MAX_DEPTH. A higher level could never pay anyone, because the
                // walk in ADD_IB_SUBIB_COMM follows the referral chain only.
                if (oLevel == null || oLevel.Level < 1 || oLevel.Level > MAX_DEPTH || !(oLevel.Comm > 0))
                {
                    oRet.MSG_USER = "A level from 1 to " + MAX_DEPTH + " and a commission above 0 are needed";
                    return oRet;
                }
                lock (oSync)
                {
                    if (QUERY("select [ID] from tbl_IB_Adm_Sharing_Plan where [ID] = @ID", "@ID", oLevel.SharingID).Count == 0)
                    {
                        oRet.MSG_USER = "Unknown sharing plan";
                        return oRet;
                    }
                    DateTime dtNow = DateTime.UtcNow;
                    // Upserts by (SharingID, Level): an update that touches no row means this
                    // level is new and is inserted.
                    if (EXECUTE("update tbl_IB_Sharing_Plan set [Comm] = @Comm, [CreatedBy] = @By, [CreatedOn] = @Now where [SharingID] = @ID and [Level] = @Level",
                        "@Comm", oLevel.Comm, "@By", oLevel.CreatedBy, "@Now", dtNow, "@ID", oLevel.SharingID, "@Level", oLevel.Level) == 0)
                    {
                        EXECUTE("insert into tbl_IB_Sharing_Plan ([SharingID], [Level], [Comm], [CreatedBy], [CreatedOn]) values (@ID, @Level, @Comm, @By, @Now)",
                            "@ID", oLevel.SharingID, "@Level", oLevel.Level, "@Comm", oLevel.Comm, "@By", oLevel.CreatedBy, "@Now", dtNow);
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Sharing level saved";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_IBNx_SHARING_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Sharing plan Reserve1 with its levels (no plan given: every level of every plan).
        public IBNx_SHARING_PLAN_GET GET_IBNx_SHARING_PLAN(TRX_IN_PARAM oParam)
        {
            IBNx_SHARING_PLAN_GET oRet = new IBNx_SHARING_PLAN_GET();
            oRet.lstPlan = new List<IBNx_SHARING_PLAN>();
            try
            {
                if (oParam == null)
                    return oRet;
                int SharingID = TO_INT(oParam.Reserve1);
                // A positive id returns one plan with its name, category and levels. Otherwise
                // SharingID stays 0, Name and Category stay unset, and the levels of every plan
                // are listed.
                if (SharingID > 0)
                {
                    List<object[]> lstRow = QUERY("select [Name], [Category] from tbl_IB_Adm_Sharing_Plan with (nolock) where [ID] = @ID", "@ID", SharingID);
                    // An unknown plan id returns an empty list with Count 0.
                    if (lstRow.Count == 0)
                        return oRet;
                    oRet.SharingID = SharingID;
                    oRet.Name = TO_STR(lstRow[0][0]);
                    oRet.Category = TO_STR(lstRow[0][1]);
                    oRet.lstPlan = READ_SHARING_LEVELS(" and oLvl.[SharingID] = @ID", "@ID", SharingID);
                }
                else
                    oRet.lstPlan = READ_SHARING_LEVELS("", null);
                oRet.Count = oRet.lstPlan.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_SHARING_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The levels of the sharing plan of symbol category Reserve2, by level.
        public List<IBNx_SHARING_PLAN> GET_IBNx_SHARING_PLAN_BY_CATEGORY(TRX_IN_PARAM oParam)
        {
            List<IBNx_SHARING_PLAN> lstLevel = new List<IBNx_SHARING_PLAN>();
            try
            {
                if (oParam == null || string.IsNullOrWhiteSpace(oParam.Reserve2))
                    return lstLevel;
                lstLevel = READ_SHARING_LEVELS(" and oPlan.[Category] = @Cat", "@Cat", oParam.Reserve2.Trim());
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_SHARING_PLAN_BY_CATEGORY(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstLevel;
        }

        // Deletes sharing level Reserve1 (the ID of a level row).
        public Ret_BOOL DEL_IBNx_SHARING_PLAN(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oParam == null)
                    return oRet;
                // A blank or invalid Reserve1 becomes 0, which matches no level row and so gets
                // "Unknown sharing level".
                if (EXECUTE("delete from tbl_IB_Sharing_Plan where [ID] = @ID", "@ID", TO_INT(oParam.Reserve1)) == 0)
                {
                    oRet.MSG_USER = "Unknown sharing level";
                    return oRet;
                }
                oRet.Result = true;
                oRet.MSG_USER = "Sharing level deleted";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_IBNx_SHARING_PLAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #endregion Sharing plans

        #region Earnings

        // A referred client's trade (Ticket on Account, Lot lots): its IB earns Lot x the commission per lot of the referral's
        // plan, else of the account's package, else of the default plan; the earning is recorded (level 0) and paid out
        // to the IB's wallet through Evt_WLT_Trans. Refused: an account without a profile, a profile without an IB,
        // a ticket already paid, no commission to apply.
        public Ret_BOOL ADD_IB_COMM(TRX_IB_EARN_ADD oEarn)
        {
            Ret_BOOL oRet = NEW_RET();
            IB_WLT_TRANS oPay = null;
            try
            {
                // The negated lot test also turns away NaN lots.
                if (oEarn == null || oEarn.Account <= 0 || oEarn.Ticket <= 0 || !(oEarn.Lot > 0))
                {
                    oRet.MSG_USER = "An account, a ticket and lots above 0 are needed";
                    return oRet;
                }
                DateTime dtTrade;
                // A blank trade time means the current UTC time; text that cannot be parsed
                // refuses the trade.
                if (!PARSE_TRADE_TIME(oEarn.dtTrade, out dtTrade))
                {
                    oRet.MSG_USER = "Invalid trade time";
                    return oRet;
                }
                lock (oSync)
                {
                    // The cache is tried first, then tbl_User_Accounts. 0 means the account has no
                    // profile.
                    int ClientID = GET_ACCOUNT_PROFILE(oEarn.Account);
                    REF_ROW oRef = null;
                    if (ClientID > 0)
                    {
                        EnsureReferals();
                        // oRef stays null when the client has no referrer, which selects "Account
                        // has no IB" below.
                        dicReferal.TryGetValue(ClientID, out oRef);
                    }
                    string sErr = null;
                    if (ClientID <= 0)
                        sErr = "Unknown account";
                    else if (oRef == null)
                        sErr = "Account has no IB";
                    else if (QUERY("select [ID] from tbl_IB_Earn where [Ticket] = @Ticket and [Level] = 0", "@Ticket", oEarn.Ticket).Count > 0)
                        sErr = "Commission of this ticket is recorded";
                    int CommissionID = 0;
                    double Rate = 0;
                    // GET_RATE tries the referral's plan, then the account's package commission,
                    // then the default plan. CommissionID receives the plan actually used, which
                    // is 0 for a package commission.
                    if (sErr == null && !GET_RATE(oRef.CommissionID, oEarn.Account, out CommissionID, out Rate))
                        sErr = "No commission plan applies";
                    if (sErr != null)
                    {
                        oRet.MSG_USER = sErr;
                        oLogMsg.logMsg("ADD_IB_COMM(): " + sErr + " #" + oEarn.Ticket + ", " + oEarn.Account, LogItemSeverity.INFO);
                        return oRet;
                    }
                    // Rounded to four decimals, with halves away from zero. For example 1.23 lots
                    // at 3.3333 gives 4.099959, stored as 4.1.
                    double Amt = Math.Round(oEarn.Lot * Rate, 4, MidpointRounding.AwayFromZero);
                    string Remarks = string.IsNullOrEmpty(oEarn.Remarks) ? "IB commission #" + oEarn.Ticket + " on " + oEarn.Account : oEarn.Remarks;
                    // For a direct earning both IBID and SubIB are the client's IB, at level 0.
                    long EarnID = ADD_EARN(oRef.ReferBy, ClientID, oRef.ReferBy, 0, oEarn.Account, oEarn.Ticket, oEarn.Symbol, oEarn.Lot, Amt, CommissionID, Remarks, dtTrade);
                    // Only the payout is prepared here. The event is raised after the lock is
                    // released, so a slow or re-entrant wallet handler does not hold oSync.
                    oPay = new IB_WLT_TRANS { EarnID = EarnID, MasterID = oRef.ReferBy, Amt = Amt, Remarks = Remarks };
                }
                oRet.Result = true;
                oRet.MSG_USER = "Commission recorded";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_IB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            // oPay is set only after ADD_EARN has returned, so a payout is raised exactly when an
            // earning row was written. PAY_OUT catches its own errors.
            if (oPay != null)
                PAY_OUT(oPay);
            return oRet;
        }

        // The same trade for the IBs above the client's IB: level N of the sharing plan of the trade's Category pays the
        // N-th referrer above the client's IB Lot x its commission per lot; each earning is recorded (level N) and paid
        // out through Evt_WLT_Trans. Refused: no profile or IB, no plan for the category, the ticket's sharing already
        // recorded, nobody above the IB.
        public Ret_BOOL ADD_IB_SUBIB_COMM(TRX_IB_SUBIB_EARN_ADD oEarn)
        {
            Ret_BOOL oRet = NEW_RET();
            List<IB_WLT_TRANS> lstPay = new List<IB_WLT_TRANS>();
            try
            {
                if (oEarn == null || oEarn.Account <= 0 || oEarn.Ticket <= 0 || !(oEarn.Lot > 0) || string.IsNullOrWhiteSpace(oEarn.Category))
                {
                    oRet.MSG_USER = "An account, a ticket, a category and lots above 0 are needed";
                    return oRet;
                }
                DateTime dtTrade;
                if (!PARSE_TRADE_TIME(oEarn.dtTrade, out dtTrade))
                {
                    oRet.MSG_USER = "Invalid trade time";
                    return oRet;
                }
                lock (oSync)
                {
                    int ClientID = GET_ACCOUNT_PROFILE(oEarn.Account);
                    REF_ROW oRef = null;
                    if (ClientID > 0)
                    {
                        EnsureReferals();
                        dicReferal.TryGetValue(ClientID, out oRef);
                    }
                    Dictionary<int, double> dicLevel = new Dictionary<int, double>();
                    // Maps level to commission per lot for the trade's trimmed category. A level
                    // missing from the plan pays nothing.
                    foreach (IBNx_SHARING_PLAN oLvl in READ_SHARING_LEVELS(" and oPlan.[Category] = @Cat", "@Cat", oEarn.Category.Trim()))
                        dicLevel[oLvl.Level] = oLvl.Comm;
                    string sErr = null;
                    if (ClientID <= 0)
                        sErr = "Unknown account";
                    else if (oRef == null)
                        sErr = "Account has no IB";
                    else if (dicLevel.Count == 0)
                        sErr = "No sharing plan for " + oEarn.Category;
                    else if (QUERY("select [ID] from tbl_IB_Earn where [Ticket] = @Ticket and [Level] > 0", "@Ticket", oEarn.Ticket).Count > 0)
                        sErr = "Sharing of this ticket is recorded";
                    if (sErr != null)
                    {
                        oRet.MSG_USER = sErr;
                        oLogMsg.logMsg("ADD_IB_SUBIB_COMM(): " + sErr + " #" + oEarn.Ticket + ", " + oEarn.Account, LogItemSeverity.INFO);
                        return oRet;
                    }
                    // The highest configured level bounds the walk up the chain.
                    int MaxLevel = 0;
                    foreach (int Level in dicLevel.Keys)
                        MaxLevel = Math.Max(MaxLevel, Level);
                    // Seeding the set with the client and its IB stops the walk when the chain
                    // loops back, so nobody is paid twice for one trade.
                    HashSet<int> setSeen = new HashSet<int> { ClientID, oRef.ReferBy };
                    int Current = oRef.ReferBy;
                    // Example: client C is referred by A, A by B, and B by D, with levels {1: 2.0,
                    // 3: 0.5} and 2 lots. At level 1 Current becomes B, which earns 4.0. At level
                    // 2 Current becomes D, with no rate, so nothing is paid. At level 3 D has no
                    // referrer, so the walk stops.
                    for (int Level = 1; Level <= MaxLevel; Level++)
                    {
                        REF_ROW oUp;
                        // The walk ends when the current profile has no referrer, or when its
                        // referrer has already been visited.
                        if (!dicReferal.TryGetValue(Current, out oUp) || setSeen.Contains(oUp.ReferBy))
                            break;
                        Current = oUp.ReferBy;
                        setSeen.Add(Current);
                        double Rate;
                        // A level without a rate pays nothing, but the walk has already moved up,
                        // so the next level is paid to the profile above.
                        if (!dicLevel.TryGetValue(Level, out Rate))
                            continue;
                        double Amt = Math.Round(oEarn.Lot * Rate, 4, MidpointRounding.AwayFromZero);
                        string Remarks = string.IsNullOrEmpty(oEarn.Remarks) ? "Sub-IB commission L" + Level + " #" + oEarn.Ticket + " on " + oEarn.Account : oEarn.Remarks;
                        // Sharing rows record the client's IB as SubIB and CommissionID 0, since
                        // the rate comes from the sharing plan.
                        long EarnID = ADD_EARN(Current, ClientID, oRef.ReferBy, Level, oEarn.Account, oEarn.Ticket, oEarn.Symbol, oEarn.Lot, Amt, 0, Remarks, dtTrade);
                        lstPay.Add(new IB_WLT_TRANS { EarnID = EarnID, MasterID = Current, Amt = Amt, Remarks = Remarks });
                    }
                    // An empty list here means ADD_EARN was never called, so nothing was written.
                    if (lstPay.Count == 0)
                    {
                        oRet.MSG_USER = "No IB above the client's IB on a sharing level";
                        return oRet;
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = lstPay.Count + " sub-IB commission(s) recorded";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_IB_SUBIB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            // Payouts are raised only when the whole walk finished. When an exception ends the
            // walk early, Result stays false and none are raised.
            if (oRet.Result)
            {
                foreach (IB_WLT_TRANS oPay in lstPay)
                    PAY_OUT(oPay);
            }
            return oRet;
        }

        // IB Value's earnings (all levels) traded in dtFrom..dtTo, newest first, rows Initial..MaxCount, totals over all.
        public TRX_IB_EARN_ALL GET_CLNT_IB_COMM(FILTER_INFO oFilter)
        {
            TRX_IB_EARN_ALL oRet = new TRX_IB_EARN_ALL();
            oRet.lstEarn = new List<TRX_IB_EARN_GET>();
            try
            {
                if (oFilter == null)
                    return oRet;
                oRet.Profile = TO_INT(oFilter.Value);
                if (oRet.Profile <= 0)
                    return oRet;
                // The totals and Count cover every matching row; PAGE then cuts out only the rows
                // returned.
                List<TRX_IB_EARN_GET> lstEarn = READ_EARN(" and [IBID] = @IB", oFilter.dtFrom, oFilter.dtTo, "@IB", oRet.Profile);
                oRet.Count = lstEarn.Count;
                SUM(lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
                oRet.lstEarn = PAGE(lstEarn, oFilter.Initial, oFilter.MaxCount);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CLNT_IB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // IB Profile's sub-IB earnings (levels 1..) traded in dtFrom..dtTo (empty: all), newest first, with totals.
        public TRX_IB_SUBIB_EARN_ALL GET_CNLT_IB_SUBIB_COMM(IBNx_SUBID_FILTER_INFO oFilter)
        {
            TRX_IB_SUBIB_EARN_ALL oRet = new TRX_IB_SUBIB_EARN_ALL();
            oRet.lstEarn = new List<TRX_IB_EARN_GET>();
            try
            {
                if (oFilter == null || oFilter.Profile <= 0)
                    return oRet;
                oRet.Profile = oFilter.Profile;
                // Unlike the other reports this list is not paged.
                oRet.lstEarn = READ_EARN(" and [IBID] = @IB and [Level] > 0", oFilter.dtFrom, oFilter.dtTo, "@IB", oFilter.Profile);
                oRet.Count = oRet.lstEarn.Count;
                SUM(oRet.lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CNLT_IB_SUBIB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Every IB's earnings (or IB Value's) traded in dtFrom..dtTo, newest first, rows Initial..MaxCount, totals over all.
        public TRX_IB_EARN_ADM_GET_ALL GET_ADM_IB_COMM(FILTER_INFO oFilter)
        {
            TRX_IB_EARN_ADM_GET_ALL oRet = new TRX_IB_EARN_ADM_GET_ALL();
            oRet.lstEarn = new List<TRX_IB_EARN_GET>();
            try
            {
                if (oFilter == null)
                    return oRet;
                int IB = TO_INT(oFilter.Value);
                // A blank or invalid Value gives 0, which reads the earnings of every IB.
                List<TRX_IB_EARN_GET> lstEarn = IB > 0
                    ? READ_EARN(" and [IBID] = @IB", oFilter.dtFrom, oFilter.dtTo, "@IB", IB)
                    : READ_EARN("", oFilter.dtFrom, oFilter.dtTo);
                oRet.Count = lstEarn.Count;
                SUM(lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
                oRet.lstEarn = PAGE(lstEarn, oFilter.Initial, oFilter.MaxCount);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_IB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // IB Value's earnings traded in dtFrom..dtTo totalled per client (the trader), largest first.
        public TRX_IB_EARN_ALL_v2 GET_CLIENT_IB_COMM(FILTER_INFO oFilter)
        {
            TRX_IB_EARN_ALL_v2 oRet = new TRX_IB_EARN_ALL_v2();
            oRet.lstSum = new List<TRX_IB_EARN_SUM>();
            try
            {
                if (oFilter == null)
                    return oRet;
                oRet.Profile = TO_INT(oFilter.Value);
                if (oRet.Profile <= 0)
                    return oRet;
                List<TRX_IB_EARN_GET> lstEarn = READ_EARN(" and [IBID] = @IB", oFilter.dtFrom, oFilter.dtTo, "@IB", oRet.Profile);
                SUM(lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
                // Grouped by client. The first row of each client (its newest) sets the IBID, the
                // ClientID and the name.
                oRet.lstSum = GROUP(lstEarn, delegate (TRX_IB_EARN_GET e) { return e.ClientID.ToString(); }, delegate (TRX_IB_EARN_GET e, TRX_IB_EARN_SUM s)
                {
                    s.IBID = e.IBID;
                    s.ClientID = e.ClientID;
                    FILL_NAME(s, e.ClientID);
                });
                SORT_BY_AMT(oRet.lstSum);
                oRet.Count = oRet.lstSum.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CLIENT_IB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // IB Value's earnings traded in dtFrom..dtTo totalled per trading account: the accounts of its referred
        // profiles (0 where nothing was earned) and any other account it earned on, largest first.
        public TRX_IB_BY_REFER_ACCOUNT_v2 GET_CLIENT_ACCOUNT_BY_IB_COMM(FILTER_INFO oFilter)
        {
            TRX_IB_BY_REFER_ACCOUNT_v2 oRet = new TRX_IB_BY_REFER_ACCOUNT_v2();
            oRet.lstSum = new List<TRX_IB_EARN_SUM>();
            try
            {
                if (oFilter == null)
                    return oRet;
                oRet.Profile = TO_INT(oFilter.Value);
                if (oRet.Profile <= 0)
                    return oRet;
                List<TRX_IB_EARN_GET> lstEarn = READ_EARN(" and [IBID] = @IB", oFilter.dtFrom, oFilter.dtTo, "@IB", oRet.Profile);
                SUM(lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
                oRet.lstSum = GROUP(lstEarn, delegate (TRX_IB_EARN_GET e) { return e.Account.ToString(); }, delegate (TRX_IB_EARN_GET e, TRX_IB_EARN_SUM s)
                {
                    s.IBID = e.IBID;
                    s.ClientID = e.ClientID;
                    s.Account = e.Account;
                    FILL_NAME(s, e.ClientID);
                });
                // Collects the accounts that already have a total, so the loop below adds each
                // account only once.
                HashSet<long> setAccount = new HashSet<long>();
                foreach (TRX_IB_EARN_SUM s in oRet.lstSum)
                    setAccount.Add(s.Account);
                List<int> lstClient = new List<int>();
                lock (oSync)
                {
                    EnsureReferals();
                    // Only direct referrals of the IB count here; profiles further down are not
                    // added.
                    foreach (REF_ROW r in dicReferal.Values)
                    {
                        if (r.ReferBy == oRet.Profile)
                            lstClient.Add(r.MasterID);
                    }
                }
                Dictionary<int, List<long>> dicAccounts = ACCOUNTS_BY_PROFILE();
                foreach (int ClientID in lstClient)
                {
                    List<long> lstAcc;
                    if (!dicAccounts.TryGetValue(ClientID, out lstAcc))
                        continue;
                    foreach (long Account in lstAcc)
                    {
                        // HashSet.Add returns false for an account already listed. A referred
                        // account with no earnings gets a row with Count, Lot and Amt 0.
                        if (!setAccount.Add(Account))
                            continue;
                        TRX_IB_EARN_SUM s = new TRX_IB_EARN_SUM();
                        s.IBID = oRet.Profile;
                        s.ClientID = ClientID;
                        s.Account = Account;
                        FILL_NAME(s, ClientID);
                        oRet.lstSum.Add(s);
                    }
                }
                SORT_BY_AMT(oRet.lstSum);
                oRet.Count = oRet.lstSum.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CLIENT_ACCOUNT_BY_IB_COMM(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Every IB's earnings traded in dtFrom..dtTo totalled per IB, largest first.
        public TRX_IB_ADM_EARN_ALL GET_ADM_IB_COMM_BY_RANGE(FILTER_INFO oFilter)
        {
            TRX_IB_ADM_EARN_ALL oRet = new TRX_IB_ADM_EARN_ALL();
            oRet.lstSum = new List<TRX_IB_EARN_SUM>();
            try
            {
                if (oFilter == null)
                    return oRet;
                List<TRX_IB_EARN_GET> lstEarn = READ_EARN("", oFilter.dtFrom, oFilter.dtTo);
                SUM(lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
                oRet.lstSum = GROUP(lstEarn, delegate (TRX_IB_EARN_GET e) { return e.IBID.ToString(); }, delegate (TRX_IB_EARN_GET e, TRX_IB_EARN_SUM s)
                {
                    s.IBID = e.IBID;
                    FILL_NAME(s, e.IBID);
                });
                SORT_BY_AMT(oRet.lstSum);
                oRet.Count = oRet.lstSum.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_IB_COMM_BY_RANGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // IB Value's earnings traded in dtFrom..dtTo totalled per day (UTC), oldest first.
        public TRX_IB_ADM_PRO_EARN_DAILY_ALL GET_ADM_IB_PROFILE_COMM_BY_RANGE(FILTER_INFO oFilter)
        {
            TRX_IB_ADM_PRO_EARN_DAILY_ALL oRet = new TRX_IB_ADM_PRO_EARN_DAILY_ALL();
            oRet.lstSum = new List<TRX_IB_EARN_SUM>();
            try
            {
                if (oFilter == null)
                    return oRet;
                oRet.Profile = TO_INT(oFilter.Value);
                if (oRet.Profile <= 0)
                    return oRet;
                List<TRX_IB_EARN_GET> lstEarn = READ_EARN(" and [IBID] = @IB", oFilter.dtFrom, oFilter.dtTo, "@IB", oRet.Profile);
                SUM(lstEarn, out oRet.TtlLot, out oRet.TtlAmt);
                // The first ten characters of Tm_Str ("yyyy-MM-dd") are the day key. Because that
                // format has fixed width, the ordinal sort below is chronological.
                oRet.lstSum = GROUP(lstEarn, delegate (TRX_IB_EARN_GET e) { return e.oTrade.Tm_Str.Substring(0, 10); }, delegate (TRX_IB_EARN_GET e, TRX_IB_EARN_SUM s)
                {
                    s.IBID = e.IBID;
                    s.Day = e.oTrade.Tm_Str.Substring(0, 10);
                });
                oRet.lstSum.Sort(delegate (TRX_IB_EARN_SUM a, TRX_IB_EARN_SUM b) { return string.CompareOrdinal(a.Day, b.Day); });
                oRet.Count = oRet.lstSum.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_IB_PROFILE_COMM_BY_RANGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #endregion Earnings

        #region Affiliate rewards

        // Adds a reward rule: Reward is due to a profile with at least Referals direct referrals and Lot lots traded by them.
        public Ret_BOOL ADD_ADM_AFL_REWARD(AFL_REWARD_CFG_ADD oReward)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                // At least one target is needed. Referals 0 with Lot 2 passes, Referals 3 with Lot
                // 0 passes, and both 0 is refused.
                if (oReward == null || string.IsNullOrWhiteSpace(oReward.Name) || !(oReward.Reward > 0) || oReward.Referals < 0 || oReward.Lot < 0
                    || (oReward.Referals == 0 && !(oReward.Lot > 0)))
                {
                    oRet.MSG_USER = "A reward needs a name, an amount above 0 and a referral or lot target";
                    return oRet;
                }
                EXECUTE("insert into tbl_AFL_Reward ([Name], [Referals], [Lot], [Reward], [CreatedBy], [CreatedOn]) values (@Name, @Ref, @Lot, @Reward, @By, @Now)",
                    "@Name", oReward.Name.Trim(), "@Ref", oReward.Referals, "@Lot", oReward.Lot, "@Reward", oReward.Reward, "@By", oReward.CreatedBy, "@Now", DateTime.UtcNow);
                oRet.Result = true;
                oRet.MSG_USER = "Reward added";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_ADM_AFL_REWARD(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Every reward rule, with how many profiles met it.
        public List<AFL_REWARD_CFG_GET> GET_ADM_AFL_REWARD(TRX_IN_PARAM oParam)
        {
            List<AFL_REWARD_CFG_GET> lstReward = new List<AFL_REWARD_CFG_GET>();
            try
            {
                Dictionary<int, int> dicUsers = new Dictionary<int, int>();
                // Counts the rows per RewardID. Counts for rules since deleted have no rule row
                // below and are not shown.
                foreach (object[] r in QUERY("select [RewardID] from tbl_AFL_Reward_User with (nolock)"))
                {
                    int RewardID = TO_INT(r[0]);
                    int Users;
                    dicUsers.TryGetValue(RewardID, out Users);
                    dicUsers[RewardID] = Users + 1;
                }
                foreach (object[] r in QUERY("select [ID], [Name], [Referals], [Lot], [Reward], [CreatedOn] from tbl_AFL_Reward with (nolock) order by [ID]"))
                {
                    AFL_REWARD_CFG_GET oReward = new AFL_REWARD_CFG_GET();
                    oReward.RewardID = TO_INT(r[0]);
                    oReward.Name = TO_STR(r[1]);
                    oReward.Referals = TO_INT(r[2]);
                    oReward.Lot = TO_DBL(r[3]);
                    oReward.Reward = TO_DBL(r[4]);
                    oReward.oCreated = GET_TIMESTAMP(TO_DT(r[5]));
                    // TryGetValue leaves Users at 0 for a rule nobody met.
                    dicUsers.TryGetValue(oReward.RewardID, out oReward.Users);
                    lstReward.Add(oReward);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_AFL_REWARD(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstReward;
        }

        // Deletes reward rule Reserve1 (the profiles that met it keep their record).
        public Ret_BOOL DEL_AFL_REWARD(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oParam == null)
                    return oRet;
                // A blank or invalid Reserve1 becomes 0, which matches no rule and so gets
                // "Unknown reward".
                if (EXECUTE("delete from tbl_AFL_Reward where [ID] = @ID", "@ID", TO_INT(oParam.Reserve1)) == 0)
                {
                    oRet.MSG_USER = "Unknown reward";
                    return oRet;
                }
                oRet.Result = true;
                oRet.MSG_USER = "Reward deleted";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DEL_AFL_REWARD(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Records that ProfileID met reward rule RewardID. Refused: an unknown rule or profile, a rule the profile
        // already met, a profile short of the rule's referrals or lots.
        public Ret_BOOL ADD_REWARD_TRIGGER(AFL_REWARD_USER_ADD oTrigger)
        {
            Ret_BOOL oRet = NEW_RET();
            try
            {
                if (oTrigger == null || oTrigger.ProfileID <= 0)
                    return oRet;
                lock (oSync)
                {
                    // Read under the lock, with no nolock hint, together with the already-met
                    // test, so two calls for one profile and rule can't both pass the duplicate
                    // check here.
                    List<object[]> lstRule = QUERY("select [Name], [Referals], [Lot], [Reward] from tbl_AFL_Reward where [ID] = @ID", "@ID", oTrigger.RewardID);
                    string sErr = null;
                    int CurReferals = 0;
                    double CurLot = 0;
                    if (lstRule.Count == 0)
                        sErr = "Unknown reward";
                    else if (GET_PROFILE(oTrigger.ProfileID) == null)
                        sErr = "Unknown profile";
                    else if (QUERY("select [ID] from tbl_AFL_Reward_User where [RewardID] = @ID and [ProfileID] = @Profile", "@ID", oTrigger.RewardID, "@Profile", oTrigger.ProfileID).Count > 0)
                        sErr = "Reward already met";
                    else
                    {
                        GET_PROGRESS(oTrigger.ProfileID, out CurReferals, out CurLot);
                        // The 1e-9 margin absorbs rounding error in summed lots: 4.9999999999 lots
                        // meets a target of 5.
                        if (CurReferals < TO_INT(lstRule[0][1]) || CurLot + 1e-9 < TO_DBL(lstRule[0][2]))
                            sErr = "Reward target not met";
                    }
                    if (sErr != null)
                    {
                        oRet.MSG_USER = sErr;
                        oLogMsg.logMsg("ADD_REWARD_TRIGGER(): " + sErr + " #" + oTrigger.ProfileID + ", " + oTrigger.RewardID, LogItemSeverity.INFO);
                        return oRet;
                    }
                    // The rule's name, targets and reward are copied into the trigger row, so
                    // later changes to the rule or its deletion leave this record as it was.
                    EXECUTE("insert into tbl_AFL_Reward_User ([RewardID], [ProfileID], [Name], [Referals], [Lot], [Reward], [Remarks], [CreatedOn]) values (@ID, @Profile, @Name, @Ref, @Lot, @Reward, @Remarks, @Now)",
                        "@ID", oTrigger.RewardID, "@Profile", oTrigger.ProfileID, "@Name", TO_STR(lstRule[0][0]), "@Ref", TO_INT(lstRule[0][1]), "@Lot", TO_DBL(lstRule[0][2]),
                        "@Reward", TO_DBL(lstRule[0][3]), "@Remarks", oTrigger.Remarks ?? "", "@Now", DateTime.UtcNow);
                }
                oRet.Result = true;
                oRet.MSG_USER = "Reward recorded";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_REWARD_TRIGGER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Profile Reserve1's rewards: those it met (oStatus ENABLE, with the time) and the other rules (DISABLE), each with its progress.
        public List<AFL_REWARD_USER_TRG> GET_CLNT_REWARD_TRIGGER(TRX_IN_PARAM oParam)
        {
            List<AFL_REWARD_USER_TRG> lstTrigger = new List<AFL_REWARD_USER_TRG>();
            try
            {
                if (oParam == null)
                    return lstTrigger;
                int Profile = TO_INT(oParam.Reserve1);
                if (Profile <= 0)
                    return lstTrigger;
                int CurReferals;
                double CurLot;
                // Progress is computed once and copied into every row, met or not, below.
                GET_PROGRESS(Profile, out CurReferals, out CurLot);
                HashSet<int> setMet = new HashSet<int>();
                // Null dates make READ_TRIGGERS cover all time.
                foreach (AFL_REWARD_USER_TRG oTrg in READ_TRIGGERS(" and [ProfileID] = @Profile", null, null, "@Profile", Profile))
                {
                    setMet.Add(oTrg.RewardID);
                    lstTrigger.Add(oTrg);
                }
                // Rules the profile has not met are added after the met ones, ordered by ID.
                foreach (object[] r in QUERY("select [ID], [Name], [Referals], [Lot], [Reward] from tbl_AFL_Reward with (nolock) order by [ID]"))
                {
                    if (setMet.Contains(TO_INT(r[0])))
                        continue;
                    AFL_REWARD_USER_TRG oTrg = new AFL_REWARD_USER_TRG();
                    oTrg.RewardID = TO_INT(r[0]);
                    oTrg.Name = TO_STR(r[1]);
                    oTrg.Referals = TO_INT(r[2]);
                    oTrg.Lot = TO_DBL(r[3]);
                    oTrg.Reward = TO_DBL(r[4]);
                    oTrg.ProfileID = Profile;
                    oTrg.oStatus = ENABLE_DISABLE.DISABLE;
                    lstTrigger.Add(oTrg);
                }
                foreach (AFL_REWARD_USER_TRG oTrg in lstTrigger)
                {
                    oTrg.CurReferals = CurReferals;
                    oTrg.CurLot = CurLot;
                    FILL_TRIGGER_NAME(oTrg);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CLNT_REWARD_TRIGGER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstTrigger;
        }

        // The profiles that met reward RewardID (0: any) in dtFrom..dtTo, newest first, rows Initial..MaxCount.
        public AFL_REWARD_USER_GET_ALL GET_ADM_REWARD_TRIGGER_USERS(AFL_FILTER_REWRDA_TRG oFilter)
        {
            AFL_REWARD_USER_GET_ALL oRet = new AFL_REWARD_USER_GET_ALL();
            oRet.lstUser = new List<AFL_REWARD_USER_TRG>();
            try
            {
                if (oFilter == null)
                    return oRet;
                List<AFL_REWARD_USER_TRG> lstTrigger = oFilter.RewardID > 0
                    ? READ_TRIGGERS(" and [RewardID] = @ID", oFilter.dtFrom, oFilter.dtTo, "@ID", oFilter.RewardID)
                    : READ_TRIGGERS("", oFilter.dtFrom, oFilter.dtTo);
                oRet.Count = lstTrigger.Count;
                // Progress and names are looked up only for the rows of the page, not for every
                // matching trigger.
                oRet.lstUser = PAGE(lstTrigger, oFilter.Initial, oFilter.MaxCount);
                foreach (AFL_REWARD_USER_TRG oTrg in oRet.lstUser)
                {
                    GET_PROGRESS(oTrg.ProfileID, out oTrg.CurReferals, out oTrg.CurLot);
                    FILL_TRIGGER_NAME(oTrg);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_REWARD_TRIGGER_USERS(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #endregion Affiliate rewards

        #region Helpers

        private static Ret_BOOL NEW_RET()
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            return oRet;
        }

        // Raises Evt_WLT_Trans for one earning, which the service turns into a wallet credit of the IB.
        private void PAY_OUT(IB_WLT_TRANS oPay)
        {
            try
            {
                // Copying the delegate to a local means an unsubscribe between the null test and
                // the call can't leave a null to invoke.
                IBWLT_Trans_Hdlr oHandler = Evt_WLT_Trans;
                if (oHandler == null)
                {
                    oLogMsg.logMsg("PAY_OUT(): no wallet handler for earning #" + oPay.EarnID + " of " + oPay.MasterID, LogItemSeverity.ERROR);
                    return;
                }
                IB_WLTDEPT_Args oArgs = new IB_WLTDEPT_Args();
                oArgs.oTrans = oPay;
                // Exceptions from the handler are caught and logged below, and the earning row
                // remains recorded.
                oHandler(this, oArgs);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("PAY_OUT(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Stores one earning and adds it to the earner's statistics. Called under oSync.
        private long ADD_EARN(int IBID, int ClientID, int SubIB, int Level, long Account, long Ticket, string Symbol, double Lot, double Amt, int CommissionID, string Remarks, DateTime dtTrade)
        {
            string sSQL = "insert into tbl_IB_Earn ([IBID], [ClientID], [SubIB], [Level], [Account], [Ticket], [Symbol], [Lot], [Amt], [CommissionID], [Remarks], [TradeOn], [CreatedOn]) ";
            sSQL += " values (@IB, @Client, @Sub, @Level, @Account, @Ticket, @Symbol, @Lot, @Amt, @Comm, @Remarks, @Trade, @Now); select @@IDENTITY";
            // Null Symbol and Remarks are stored as "". @@IDENTITY returns the new row id, which
            // is passed on as EarnID in the payout.
            long EarnID = Convert.ToInt64(SCALAR(sSQL, "@IB", IBID, "@Client", ClientID, "@Sub", SubIB, "@Level", Level, "@Account", Account, "@Ticket", Ticket,
                "@Symbol", Symbol ?? "", "@Lot", Lot, "@Amt", Amt, "@Comm", CommissionID, "@Remarks", Remarks ?? "", "@Trade", dtTrade, "@Now", DateTime.UtcNow));
            if (bStatLoaded)
                ADD_STAT(IBID, Level, Lot, Amt);
            oLogMsg.logMsg("ADD_EARN(): #" + EarnID + " IB " + IBID + " L" + Level + " earned " + Amt + " on " + Account + " #" + Ticket, LogItemSeverity.INFO);
            return EarnID;
        }

        private void ADD_STAT(int IBID, int Level, double Lot, double Amt)
        {
            IB_STAT oStat;
            if (!dicStat.TryGetValue(IBID, out oStat))
                dicStat[IBID] = oStat = new IB_STAT();
            oStat.Count++;
            oStat.Comm += Amt;
            // Lots are counted only at level 0, so a sharing earning adds money to an upline's
            // Comm without adding to its Lot. GET_PROGRESS reads this Lot for rewards.
            if (Level == 0)
                oStat.Lot += Lot;
        }

        private void LOAD_REFERALS()
        {
            // The new map is built apart and assigned in one step, so a query that throws leaves
            // the old map and bRefLoaded as they were.
            Dictionary<int, REF_ROW> dicNew = new Dictionary<int, REF_ROW>();
            foreach (object[] r in QUERY("select [ID], [MasterID], [ReferBy], [CommissionID], [CreatedOn] from tbl_IB_Referal with (nolock)"))
            {
                REF_ROW oRow = new REF_ROW();
                oRow.ID = TO_INT(r[0]);
                oRow.MasterID = TO_INT(r[1]);
                oRow.ReferBy = TO_INT(r[2]);
                oRow.CommissionID = TO_INT(r[3]);
                oRow.CreatedOn = TO_DT(r[4]);
                // Should two rows share a MasterID, the one read last wins.
                dicNew[oRow.MasterID] = oRow;
            }
            dicReferal = dicNew;
            bRefLoaded = true;
        }

        private void EnsureReferals()
        {
            if (!bRefLoaded)
                LOAD_REFERALS();
        }

        private void LOAD_USR_STAT()
        {
            // The map is replaced before the query runs; if the query throws, dicStat is empty and
            // bStatLoaded stays false, so the next GET_STAT loads again.
            dicStat = new Dictionary<int, IB_STAT>();
            foreach (object[] r in QUERY("select [IBID], [Level], [Lot], [Amt] from tbl_IB_Earn with (nolock)"))
                ADD_STAT(TO_INT(r[0]), TO_INT(r[1]), TO_DBL(r[2]), TO_DBL(r[3]));
            bStatLoaded = true;
        }

        private IB_STAT GET_STAT(int IBID)
        {
            lock (oSync)
            {
                if (!bStatLoaded)
                    LOAD_USR_STAT();
                IB_STAT oStat;
                if (!dicStat.TryGetValue(IBID, out oStat))
                    oStat = new IB_STAT();
                // A copy is returned so that callers can read it outside the lock without seeing
                // later ADD_STAT changes.
                return new IB_STAT { Count = oStat.Count, Lot = oStat.Lot, Comm = oStat.Comm };
            }
        }

        // A profile's reward progress: its direct referrals and the lots its own clients traded.
        private void GET_PROGRESS(int Profile, out int Referals, out double Lot)
        {
            Referals = 0;
            lock (oSync)
            {
                EnsureReferals();
                foreach (REF_ROW r in dicReferal.Values)
                {
                    if (r.ReferBy == Profile)
                        Referals++;
                }
            }
            // GET_STAT takes oSync itself, and loads the statistics when they have not been loaded
            // yet.
            Lot = GET_STAT(Profile).Lot;
        }

        // Why MasterID can't be referred by ReferBy, or null. Called under oSync with the referrals loaded.
        private string CHECK_REFER(int MasterID, int ReferBy)
        {
            if (MasterID == ReferBy)
                return "A profile can't refer itself";
            if (GET_PROFILE(MasterID) == null || GET_PROFILE(ReferBy) == null)
                return "Unknown profile";
            // Walks up from ReferBy and refuses the link when MasterID is among its referrers.
            // Example: A refers B and B refers C. Making C the referrer of A starts at C, whose
            // referrer is B, then reaches B, whose referrer is A, the MasterID, so the link is
            // refused.
            int Current = ReferBy;
            // The walk is capped at MAX_DEPTH × 20 = 1000 steps, so a loop in the stored referrals
            // ends with the "too deep" answer instead of running forever.
            for (int i = 0; i < MAX_DEPTH * 20; i++)
            {
                REF_ROW oUp;
                if (!dicReferal.TryGetValue(Current, out oUp))
                    return null;
                if (oUp.ReferBy == MasterID)
                    return "The referrer is in the profile's downline";
                Current = oUp.ReferBy;
            }
            return "Referral chain too deep";
        }

        // The commission per lot that applies to a referral on a plan (0: none) trading on an account.
        private bool GET_RATE(int CommissionID, long Account, out int PlanUsed, out double Rate)
        {
            PlanUsed = 0;
            Rate = 0;
            // When the referral's plan exists, its rate decides the result. A plan at 0 returns
            // false without trying the package commission or the default plan.
            if (CommissionID > 0)
            {
                double? PlanComm = GET_PLAN_COMM(CommissionID);
                if (PlanComm != null)
                {
                    PlanUsed = CommissionID;
                    Rate = PlanComm.Value;
                    return Rate > 0;
                }
            }
            // The package commission is found through the account's PlanId, and the first row is
            // taken. PlanUsed stays 0 here.
            List<object[]> lstPkg = QUERY("select oComm.[Comm] from tbl_User_Accounts oAcc with (nolock), tbl_IB_Pkg_Comm oComm with (nolock) where oComm.[PkgID] = oAcc.[PlanId] and oAcc.[Account] = @Account",
                "@Account", Account);
            if (lstPkg.Count > 0)
            {
                Rate = TO_DBL(lstPkg[0][0]);
                return Rate > 0;
            }
            // If several plans are flagged as default, the first row returned is used.
            List<object[]> lstDef = QUERY("select [ID], [Comm] from tbl_IB_Comm_Plan with (nolock) where [IsDefault] = 1");
            if (lstDef.Count > 0)
            {
                PlanUsed = TO_INT(lstDef[0][0]);
                Rate = TO_DBL(lstDef[0][1]);
                return Rate > 0;
            }
            return false;
        }

        private double? GET_PLAN_COMM(int CommissionID)
        {
            List<object[]> lstRow = QUERY("select [Comm] from tbl_IB_Comm_Plan with (nolock) where [ID] = @ID", "@ID", CommissionID);
            if (lstRow.Count == 0)
                return null;
            return TO_DBL(lstRow[0][0]);
        }

        // The profile of a trading account: handed over at start, or from tbl_User_Accounts.
        private int GET_ACCOUNT_PROFILE(long Account)
        {
            // Only positive profiles are cached. An account that is missing or has profile 0 is
            // queried again on every call.
            lock (oSync)
            {
                int Profile;
                if (dicAccount.TryGetValue(Account, out Profile))
                    return Profile;
                List<object[]> lstRow = QUERY("select [ProfileId] from tbl_User_Accounts with (nolock) where [Account] = @Account", "@Account", Account);
                if (lstRow.Count == 0)
                    return 0;
                Profile = TO_INT(lstRow[0][0]);
                if (Profile > 0)
                    dicAccount[Account] = Profile;
                return Profile;
            }
        }

        private Dictionary<int, List<long>> ACCOUNTS_BY_PROFILE()
        {
            Dictionary<int, List<long>> dicRet = new Dictionary<int, List<long>>();
            HashSet<long> setSeen = new HashSet<long>();
            List<KeyValuePair<long, int>> lstPair = new List<KeyValuePair<long, int>>();
            // Rows from tbl_User_Accounts come first, in ID order, then the cached pairs. Since
            // the first occurrence of an account wins, the table's profile wins over a different
            // cached one.
            foreach (object[] r in QUERY("select [Account], [ProfileId] from tbl_User_Accounts with (nolock) order by [ID]"))
                lstPair.Add(new KeyValuePair<long, int>(TO_LONG(r[0]), TO_INT(r[1])));
            lock (oSync)
                lstPair.AddRange(dicAccount);
            foreach (KeyValuePair<long, int> oPair in lstPair)
            {
                // Non-positive accounts and accounts already placed are skipped, so each account
                // appears under one profile only.
                if (oPair.Key <= 0 || !setSeen.Add(oPair.Key))
                    continue;
                if (!dicRet.ContainsKey(oPair.Value))
                    dicRet[oPair.Value] = new List<long>();
                dicRet[oPair.Value].Add(oPair.Key);
            }
            return dicRet;
        }

        // A profile's name and email: handed over by the service, or from tbl_Users; null when there's no such profile.
        private TRX_PROFILE GET_PROFILE(int Profile)
        {
            // Found profiles are cached for good; a profile that does not exist is queried again
            // on each call.
            lock (oSync)
            {
                TRX_PROFILE oProfile;
                if (dicProfile.TryGetValue(Profile, out oProfile))
                    return oProfile;
                List<object[]> lstRow = QUERY("select [First], [Last], [Email], [ReferCode] from tbl_Users with (nolock) where [ProfileId] = @Profile", "@Profile", Profile);
                if (lstRow.Count == 0)
                    return null;
                oProfile = new TRX_PROFILE();
                oProfile.Profile = Profile;
                oProfile.First = TO_STR(lstRow[0][0]);
                oProfile.Last = TO_STR(lstRow[0][1]);
                oProfile.Email = TO_STR(lstRow[0][2]);
                oProfile.ReferCode = TO_STR(lstRow[0][3]);
                dicProfile[Profile] = oProfile;
                return oProfile;
            }
        }

        private void FILL_NAME(TRX_IB_EARN_SUM s, int Profile)
        {
            TRX_PROFILE oProfile = GET_PROFILE(Profile);
            if (oProfile == null)
                return;
            s.First = oProfile.First;
            s.Email = oProfile.Email;
        }

        private void FILL_TRIGGER_NAME(AFL_REWARD_USER_TRG oTrg)
        {
            TRX_PROFILE oProfile = GET_PROFILE(oTrg.ProfileID);
            if (oProfile == null)
                return;
            oTrg.First = oProfile.First;
            oTrg.Email = oProfile.Email;
        }

        // The referrals that pass the filter, newest first, with names, accounts, plan name and what the referrer earned on them.
        private List<IBNx_REFERAL_GET> MAKE_REFERALS(Predicate<REF_ROW> oFilter)
        {
            List<IBNx_REFERAL_GET> lstRef = new List<IBNx_REFERAL_GET>();
            List<REF_ROW> lstRow = new List<REF_ROW>();
            lock (oSync)
            {
                EnsureReferals();
                foreach (REF_ROW r in dicReferal.Values)
                {
                    if (oFilter(r))
                        lstRow.Add(new REF_ROW { ID = r.ID, MasterID = r.MasterID, ReferBy = r.ReferBy, CommissionID = r.CommissionID, CreatedOn = r.CreatedOn });
                }
            }
            if (lstRow.Count == 0)
                return lstRef;
            lstRow.Sort(delegate (REF_ROW a, REF_ROW b) { return b.ID.CompareTo(a.ID); });

            Dictionary<int, string> dicPlan = new Dictionary<int, string>();
            foreach (object[] r in QUERY("select [ID], [Name] from tbl_IB_Comm_Plan with (nolock)"))
                dicPlan[TO_INT(r[0])] = TO_STR(r[1]);
            Dictionary<string, double> dicEarned = new Dictionary<string, double>();
            // Sums level-0 earnings by "IB:client", so TtlComm is what the referrer earned
            // directly on that client. Sharing earnings are not included.
            foreach (object[] r in QUERY("select [IBID], [ClientID], [Amt] from tbl_IB_Earn with (nolock) where [Level] = 0"))
            {
                string sKey = TO_INT(r[0]) + ":" + TO_INT(r[1]);
                double Amt;
                dicEarned.TryGetValue(sKey, out Amt);
                dicEarned[sKey] = Amt + TO_DBL(r[2]);
            }
            Dictionary<int, List<long>> dicAccounts = ACCOUNTS_BY_PROFILE();

            foreach (REF_ROW r in lstRow)
            {
                IBNx_REFERAL_GET oRef = new IBNx_REFERAL_GET();
                oRef.ReferalID = r.ID;
                oRef.MasterID = r.MasterID;
                oRef.ReferBy = r.ReferBy;
                oRef.CommissionID = r.CommissionID;
                string sPlan;
                oRef.Commission = dicPlan.TryGetValue(r.CommissionID, out sPlan) ? sPlan : "";
                TRX_PROFILE oProfile = GET_PROFILE(r.MasterID);
                if (oProfile != null)
                {
                    oRef.First = oProfile.First;
                    oRef.Last = oProfile.Last;
                    oRef.Email = oProfile.Email;
                }
                List<long> lstAcc;
                // Profiles with no account get an empty list.
                oRef.lstAccount = dicAccounts.TryGetValue(r.MasterID, out lstAcc) ? lstAcc : new List<long>();
                // The lookup uses the current ReferBy; earnings made under a previous referrer
                // don't count toward TtlComm.
                dicEarned.TryGetValue(r.ReferBy + ":" + r.MasterID, out oRef.TtlComm);
                oRef.TtlComm = Math.Round(oRef.TtlComm, 4);
                oRef.oCreated = GET_TIMESTAMP(r.CreatedOn);
                lstRef.Add(oRef);
            }
            return lstRef;
        }

        /// <summary>
        /// Builds one node and, recursively, its children. Total counts all descendants, Levels the
        /// depth below the node, and Direct its children. Example: R has children A and B, and A
        /// has C. Then A has Total 1 and Levels 1, and R has Total 3, Levels 2 and Direct 2.
        /// </summary>
        private IB_REFERAL_CHART MAKE_CHART_NODE(int Profile, int Level, Dictionary<int, List<int>> dicChild, HashSet<int> setSeen)
        {
            IB_REFERAL_CHART oNode = new IB_REFERAL_CHART();
            oNode.ProfileID = Profile;
            oNode.Level = Level;
            oNode.lstChild = new List<IB_REFERAL_CHART>();
            TRX_PROFILE oProfile = GET_PROFILE(Profile);
            if (oProfile != null)
            {
                oNode.First = oProfile.First;
                oNode.Email = oProfile.Email;
            }
            oNode.TtlComm = Math.Round(GET_STAT(Profile).Comm, 4);
            // setSeen is shared across the whole tree, so a profile reached twice, or through a
            // loop, appears only once.
            setSeen.Add(Profile);
            List<int> lstChild;
            // Below MAX_DEPTH levels no more children are expanded.
            if (Level < MAX_DEPTH && dicChild.TryGetValue(Profile, out lstChild))
            {
                foreach (int Child in lstChild)
                {
                    if (setSeen.Contains(Child))
                        continue;
                    IB_REFERAL_CHART oChild = MAKE_CHART_NODE(Child, Level + 1, dicChild, setSeen);
                    oNode.lstChild.Add(oChild);
                    oNode.Total += 1 + oChild.Total;
                    oNode.Levels = Math.Max(oNode.Levels, 1 + oChild.Levels);
                }
            }
            oNode.Direct = oNode.lstChild.Count;
            return oNode;
        }

        // The sharing levels that pass sAnd (" and ..." with one parameter sParam), by plan and level.
        private List<IBNx_SHARING_PLAN> READ_SHARING_LEVELS(string sAnd, string sParam, object oValue = null)
        {
            List<IBNx_SHARING_PLAN> lstLevel = new List<IBNx_SHARING_PLAN>();
            string sSQL = "select oLvl.[ID], oLvl.[SharingID], oPlan.[Category], oLvl.[Level], oLvl.[Comm] from tbl_IB_Sharing_Plan oLvl with (nolock), tbl_IB_Adm_Sharing_Plan oPlan with (nolock) ";
            // sAnd is joined into the SQL text; callers pass fixed fragments and send the value
            // through sParam.
            sSQL += " where oPlan.[ID] = oLvl.[SharingID]" + sAnd + " order by oLvl.[SharingID], oLvl.[Level]";
            // A null sParam runs the query without parameters.
            List<object[]> lstRow = sParam == null ? QUERY(sSQL) : QUERY(sSQL, sParam, oValue);
            foreach (object[] r in lstRow)
            {
                IBNx_SHARING_PLAN oLevel = new IBNx_SHARING_PLAN();
                oLevel.ID = TO_INT(r[0]);
                oLevel.SharingID = TO_INT(r[1]);
                oLevel.Category = TO_STR(r[2]);
                oLevel.Level = TO_INT(r[3]);
                oLevel.Comm = TO_DBL(r[4]);
                lstLevel.Add(oLevel);
            }
            return lstLevel;
        }

        // Earnings traded in dtFrom..dtTo that pass sAnd (" and ..."), newest first.
        private List<TRX_IB_EARN_GET> READ_EARN(string sAnd, string dtFrom, string dtTo, params object[] args)
        {
            List<object> lstArg = new List<object>(args);
            // @From and @To are added after the caller's name/value pairs, and QUERY binds them
            // all as pairs.
            lstArg.AddRange(new object[] { "@From", FROM_DATE(dtFrom), "@To", TO_DATE_EXCL(dtTo) });
            string sSQL = "select [ID], [IBID], [ClientID], [SubIB], [Level], [Account], [Ticket], [Symbol], [Lot], [Amt], [Remarks], [TradeOn] from tbl_IB_Earn with (nolock) ";
            // A half-open range: TradeOn >= @From and TradeOn < @To. The newest trade comes first,
            // and ties are broken by the higher ID.
            sSQL += " where [TradeOn] >= @From and [TradeOn] < @To" + sAnd + " order by [TradeOn] desc, [ID] desc";
            List<TRX_IB_EARN_GET> lstEarn = new List<TRX_IB_EARN_GET>();
            foreach (object[] r in QUERY(sSQL, lstArg.ToArray()))
            {
                TRX_IB_EARN_GET oEarn = new TRX_IB_EARN_GET();
                oEarn.EarnID = TO_LONG(r[0]);
                oEarn.IBID = TO_INT(r[1]);
                oEarn.ClientID = TO_INT(r[2]);
                oEarn.SubIB = TO_INT(r[3]);
                oEarn.Level = TO_INT(r[4]);
                oEarn.Account = TO_LONG(r[5]);
                oEarn.Ticket = TO_LONG(r[6]);
                oEarn.Symbol = TO_STR(r[7]);
                oEarn.Lot = TO_DBL(r[8]);
                oEarn.Amt = TO_DBL(r[9]);
                oEarn.Remarks = TO_STR(r[10]);
                oEarn.oTrade = GET_TIMESTAMP(TO_DT(r[11]));
                lstEarn.Add(oEarn);
            }
            return lstEarn;
        }

        // Reward triggers made in dtFrom..dtTo that pass sAnd (" and ..."), newest first.
        private List<AFL_REWARD_USER_TRG> READ_TRIGGERS(string sAnd, string dtFrom, string dtTo, params object[] args)
        {
            List<object> lstArg = new List<object>(args);
            lstArg.AddRange(new object[] { "@From", FROM_DATE(dtFrom), "@To", TO_DATE_EXCL(dtTo) });
            string sSQL = "select [ID], [RewardID], [ProfileID], [Name], [Referals], [Lot], [Reward], [CreatedOn] from tbl_AFL_Reward_User with (nolock) ";
            sSQL += " where [CreatedOn] >= @From and [CreatedOn] < @To" + sAnd + " order by [CreatedOn] desc, [ID] desc";
            List<AFL_REWARD_USER_TRG> lstTrigger = new List<AFL_REWARD_USER_TRG>();
            foreach (object[] r in QUERY(sSQL, lstArg.ToArray()))
            {
                AFL_REWARD_USER_TRG oTrg = new AFL_REWARD_USER_TRG();
                oTrg.TriggerID = TO_INT(r[0]);
                oTrg.RewardID = TO_INT(r[1]);
                oTrg.ProfileID = TO_INT(r[2]);
                oTrg.Name = TO_STR(r[3]);
                oTrg.Referals = TO_INT(r[4]);
                oTrg.Lot = TO_DBL(r[5]);
                oTrg.Reward = TO_DBL(r[6]);
                oTrg.oStatus = ENABLE_DISABLE.ENABLE;
                oTrg.oTriggered = GET_TIMESTAMP(TO_DT(r[7]));
                lstTrigger.Add(oTrg);
            }
            return lstTrigger;
        }

        /// <summary>
        /// Sums the raw values and rounds only once at the end, so the total can differ slightly
        /// from a sum of the rounded group values.
        /// </summary>
        private static void SUM(List<TRX_IB_EARN_GET> lstEarn, out double TtlLot, out double TtlAmt)
        {
            TtlLot = 0;
            TtlAmt = 0;
            foreach (TRX_IB_EARN_GET e in lstEarn)
            {
                TtlLot += e.Lot;
                TtlAmt += e.Amt;
            }
            TtlLot = Math.Round(TtlLot, 4);
            TtlAmt = Math.Round(TtlAmt, 4);
        }

        /// <summary>
        /// Groups keep the order in which each key first appears. Each running Lot and Amt is
        /// rounded to four decimals after every addition.
        /// </summary>
        private static List<TRX_IB_EARN_SUM> GROUP(List<TRX_IB_EARN_GET> lstEarn, Func<TRX_IB_EARN_GET, string> oKey, Action<TRX_IB_EARN_GET, TRX_IB_EARN_SUM> oFirst)
        {
            List<TRX_IB_EARN_SUM> lstSum = new List<TRX_IB_EARN_SUM>();
            Dictionary<string, TRX_IB_EARN_SUM> dicSum = new Dictionary<string, TRX_IB_EARN_SUM>();
            foreach (TRX_IB_EARN_GET e in lstEarn)
            {
                string sKey = oKey(e);
                TRX_IB_EARN_SUM s;
                if (!dicSum.TryGetValue(sKey, out s))
                {
                    s = new TRX_IB_EARN_SUM();
                    oFirst(e, s);
                    dicSum[sKey] = s;
                    lstSum.Add(s);
                }
                s.Count++;
                s.Lot = Math.Round(s.Lot + e.Lot, 4);
                s.Amt = Math.Round(s.Amt + e.Amt, 4);
            }
            return lstSum;
        }

        private static void SORT_BY_AMT(List<TRX_IB_EARN_SUM> lstSum)
        {
            // Largest Amt first; ties are ordered by IBID, then ClientID, then Account, so the
            // order is stable from call to call.
            lstSum.Sort(delegate (TRX_IB_EARN_SUM a, TRX_IB_EARN_SUM b)
            {
                int c = b.Amt.CompareTo(a.Amt);
                if (c == 0)
                    c = a.IBID.CompareTo(b.IBID);
                if (c == 0)
                    c = a.ClientID.CompareTo(b.ClientID);
                return c != 0 ? c : a.Account.CompareTo(b.Account);
            });
        }

        // Rows Initial..MaxCount (1-based, as the service pages: RowNr BETWEEN Initial and MaxCount; MaxCount 0: to the end).
        private static List<T> PAGE<T>(List<T> lstAll, int Initial, int MaxCount)
        {
            // Example: with 10 rows, Initial 3 and MaxCount 5 give rows 3 to 5. Initial 0 starts
            // at row 1. MaxCount 20 stops at row 10. Initial above the end gives an empty page.
            List<T> lstPage = new List<T>();
            int First = Math.Max(1, Initial);
            int Last = MaxCount > 0 ? Math.Min(MaxCount, lstAll.Count) : lstAll.Count;
            for (int i = First; i <= Last; i++)
                lstPage.Add(lstAll[i - 1]);
            return lstPage;
        }

        private static bool PARSE_TRADE_TIME(string sTime, out DateTime dtTrade)
        {
            // A blank time keeps the current UTC time and counts as valid.
            dtTrade = DateTime.UtcNow;
            if (string.IsNullOrWhiteSpace(sTime))
                return true;
            return DateTime.TryParse(sTime.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dtTrade);
        }

        private static DateTime FROM_DATE(string sFrom)
        {
            DateTime dt;
            if (!string.IsNullOrWhiteSpace(sFrom) && DateTime.TryParse(sFrom.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt;
            // Without a parseable start date the range has no lower limit in practice.
            return new DateTime(1900, 1, 1);
        }

        // The first moment after dtTo: the next day for a date alone, else the next millisecond.
        private static DateTime TO_DATE_EXCL(string sTo)
        {
            DateTime dt;
            if (!string.IsNullOrWhiteSpace(sTo) && DateTime.TryParse(sTo.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return sTo.Contains(":") ? dt.AddMilliseconds(1) : dt.Date.AddDays(1);
            // Without a parseable end date the range has no upper limit in practice.
            return new DateTime(9999, 1, 1);
        }

        private static TIMESTAMP_INFO GET_TIMESTAMP(DateTime dtTime)
        {
            TIMESTAMP_INFO oTm = new TIMESTAMP_INFO();
            oTm.Tm_Str = dtTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // The value is counted from the epoch as written, whatever its DateTimeKind, and cut
            // to whole seconds.
            oTm.Tm_Secs = (long)(dtTime - dtEpoch).TotalSeconds;
            return oTm;
        }

        private List<object[]> QUERY(string sSQL, params object[] args)
        {
            List<object[]> lstRow = new List<object[]>();
            using (SqlCommand cmd = new SqlCommand(sSQL, oConnection))
            {
                // Arguments come as name/value pairs; a trailing name without a value is ignored.
                for (int i = 0; i + 1 < args.Length; i += 2)
                    cmd.Parameters.Add((string)args[i], args[i + 1]);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        object[] row = new object[dr.FieldCount];
                        for (int c = 0; c < row.Length; c++)
                            row[c] = dr.IsDBNull(c) ? null : dr.GetValue(c);
                        lstRow.Add(row);
                    }
                }
            }
            return lstRow;
        }

        private int EXECUTE(string sSQL, params object[] args)
        {
            using (SqlCommand cmd = new SqlCommand(sSQL, oConnection))
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                    cmd.Parameters.Add((string)args[i], args[i + 1]);
                // The affected row count lets callers tell whether a row existed, for example in
                // the upserts and the deletes.
                return cmd.ExecuteNonQuery();
            }
        }

        private object SCALAR(string sSQL, params object[] args)
        {
            using (SqlCommand cmd = new SqlCommand(sSQL, oConnection))
            {
                for (int i = 0; i + 1 < args.Length; i += 2)
                    cmd.Parameters.Add((string)args[i], args[i + 1]);
                return cmd.ExecuteScalar();
            }
        }

        private static int TO_INT(object o)
        {
            if (o == null)
                return 0;
            if (o is string)
            {
                int v;
                // Text is parsed with the invariant culture: " 42 " gives 42, while "4x" or ""
                // gives 0.
                return int.TryParse(((string)o).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
            }
            // Other types, such as the decimal from @@IDENTITY or an int column, go through
            // Convert, which throws on a value that does not fit.
            return Convert.ToInt32(o, CultureInfo.InvariantCulture);
        }

        private static long TO_LONG(object o)
        {
            return o == null ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture);
        }

        private static double TO_DBL(object o)
        {
            return o == null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }

        private static string TO_STR(object o)
        {
            return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        private static DateTime TO_DT(object o)
        {
            return o == null ? dtEpoch : Convert.ToDateTime(o, CultureInfo.InvariantCulture);
        }

        #endregion Helpers
    }

    // One payout to an IB's wallet: MasterID is the IB's profile id.
    public class IB_WLT_TRANS
    {
        /// <summary>
        /// The id of the tbl_IB_Earn row this payout comes from, so the wallet credit can be tied
        /// to its earning.
        /// </summary>
        public long EarnID;
        public long MasterID;
        public double Amt;
        public string Remarks;
    }

    public class IB_WLTDEPT_Args : EventArgs
    {
        public IB_WLT_TRANS oTrans;
    }

    /// <summary>
    /// The handler type of Evt_WLT_Trans; sender is the CommissionLib that raised it.
    /// </summary>
    public delegate void IBWLT_Trans_Hdlr(object sender, IB_WLTDEPT_Args e);
}
