/*
 * Lists customer profiles for an admin screen, opens and deletes trading accounts, and formats
 * timestamps. All of this runs on state owned by the partial class: the SQL connection
 * oConnection, the hashtables ht_User_Pkg, ht_User_Info, ht_User_Accounts and ht_PartnerInfo, and
 * the MT5 manager, mailer and logger objects. Each public entry point reopens the connection when
 * needed and checks the caller's session when oAuthenticate is enabled. It then does the work
 * itself or hands it to a private helper such as OPEN_ACCOUNT_IN or DELETE_ACCOUNT_INT. Every
 * method catches its own exceptions, logs the message and returns whatever result it had filled so
 * far instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Dynamic;
using System.Web;
using LoggerNxLib;
using MailerNxLib;
using MT5ManagerAPI;
using MessageNxLib;
using WalletAPI;
using System.Security.Cryptography;
using GenerateRefLib;
using AuthenticationAPI;
using StructCRMLib;
using CommissionLib;
using DepositLib;
using UserKYCAPI;
using StructNxLib;
using CoupanNx;
using STRUCT_MASTER;
using ExecutiveLib;
using SupportTicketNxLib;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Returns one page of tbl_Users rows plus KYC totals. Three queries run in order on the
        /// shared connection: KYC counts over the whole table, then a filtered row count used for
        /// paging, then the page itself. Each reader is closed by its using block before the next
        /// command starts, because one connection serves all three. On a null filter, a failed
        /// session check or an exception, the caller still gets a non-null object, with an empty or
        /// partly filled list.
        /// </summary>
        public TRX_PROFILE_ALL GET_ADM__PROFILES(FILTER_INFO oFilter)
        {

            TRX_PROFILE_ALL oProfiles = new TRX_PROFILE_ALL();

            // The list is created before any early return, so callers can always iterate
            // lstProfile without a null check.
            oProfiles.lstProfile = new List<TRX_PROFILE>();

            try
            {
                // A null filter returns the empty result without touching the database or the
                // session service.
                if (oFilter == null) return oProfiles;

                // oConnection is shared by the whole class, so it is reopened through InitializeDB
                // whenever it is not Open, before any command is built on it.
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();


                // The session check runs only when authentication is enabled. The login bound to
                // the session key must equal the UserID claimed in the filter. On a mismatch the
                // key and both ids are logged and the empty result is returned.
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSession = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);

                    if (oFilter.UserID != oRetSession.Login)
                    {
                        oLogMsg.logMsg("GET_ADM__PROFILES: Invalid sesson #" + oFilter.Key + " " + oRetSession.Login.ToString() + "," + oFilter.UserID.ToString(), LogItemSeverity.ERROR);
                        return oProfiles;
                    }
                }

                // Reserve1 selects the list mode. Mode 2 keeps only rows whose Status_KYC equals
                // 2, mode 3 keeps every status except 2, and any other number adds no status
                // condition. A null converts to 0. Non-numeric text throws here, and the catch
                // returns the empty result.
                int Type = System.Convert.ToInt32(oFilter.Reserve1);

                // These totals ignore the date range, the mode and the text filter, so they always
                // describe the whole table. COUNT skips the NULLs that a CASE without ELSE yields,
                // so each column counts only rows with that status.
                String sSQl = "SELECT COUNT(CASE WHEN Status_KYC = 1 THEN 1 END) AS Pending,COUNT(CASE WHEN Status_KYC = 2 THEN 1 END) AS Approve, \r\n                              COUNT(CASE WHEN Status_KYC = 3 THEN 1 END) AS Rejected,COUNT(CASE WHEN Status_KYC = 4 THEN 1 END) AS Resubmit,COUNT(*) AS TotalUsers FROM [dbo].[tbl_Users]";
                using (SqlCommand cmd = new SqlCommand(sSQl, oConnection))
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            int TotalPending = Convert.ToInt32(rdr["Pending"]);
                            oProfiles.TotalApprove = Convert.ToInt32(rdr["Approve"]);
                            int TotalRejected = Convert.ToInt32(rdr["Rejected"]);
                            int TotalResubmit = Convert.ToInt32(rdr["Resubmit"]);
                            oProfiles.TotalUsers = Convert.ToInt32(rdr["TotalUsers"]);
                            // The reported TotalPending adds the rows aliased Pending, Rejected
                            // and Resubmit, while Approve stays separate. For example, 4 pending,
                            // 2 rejected and 1 resubmit give TotalPending 7.
                            oProfiles.TotalPending = TotalPending + TotalRejected + TotalResubmit;
                        }
                    }
                }


                // This count carries the same WHERE conditions as the page query, so Count is the
                // number of matches the pager can walk through. Any change to the filters must be
                // made in both strings. The date range excludes its lower bound and includes its
                // upper one: a row created exactly at dtFrom is left out, and one created exactly
                // at dtTo is kept.
                string sSQlCount = "Select COUNT(*) from tbl_Users with (nolock) where [CreatedOn] > @dtFrom and CreatedOn <= @dtTo  ";


                if (Type == 2)
                    sSQlCount += " and [Status_KYC] = @type";
                if (Type == 3)
                    sSQlCount += " and [Status_KYC] not in(2)";

                // oType holds a single value, so at most one LIKE clause is appended. NOTHING, or
                // any value not tested here, leaves the text unfiltered.
                if (oFilter.oType != FILTER_TYPE.NOTHING)
                {
                    if (oFilter.oType == FILTER_TYPE.FIRST_OR_EMAIL_FILTER)
                        sSQlCount = sSQlCount + " and ([First] LIKE @value or [Email] LIKE @value)";
                    if (oFilter.oType == FILTER_TYPE.EMAIL_FILTER)
                        sSQlCount = sSQlCount + " and [Email] LIKE @value";
                    if (oFilter.oType == FILTER_TYPE.NAME_FILTER)
                        sSQlCount = sSQlCount + " and [First] LIKE @value";
                }

                int iCnt = 0;
                using (SqlCommand command = new SqlCommand(sSQlCount, oConnection))
                {
                    command.Parameters.AddWithValue("@dtFrom", oFilter.dtFrom);
                    command.Parameters.AddWithValue("@dtTo", oFilter.dtTo);
                    if (Type == 2)
                        command.Parameters.AddWithValue("@type", Type);
                    // @value is bound even when no LIKE clause refers to it, and SQL Server
                    // accepts an unreferenced parameter. The text is wrapped in % for a substring
                    // match: "ann" becomes "%ann%", which matches "Joanne". A null Value gives
                    // "%%", which matches any non-null text.
                    command.Parameters.AddWithValue("@value", "%" + oFilter.Value + "%");
                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        if (oReader.Read())
                        {
                            // If the count comes back NULL, Count keeps its default value.
                            if (!oReader.IsDBNull(0))
                            {
                                iCnt = System.Convert.ToInt32(oReader.GetValue(0));
                                oProfiles.Count = iCnt;
                            }
                        }
                    }
                }


                // ROW_NUMBER numbers the matching rows newest first, and the outer query keeps a
                // window of them. The reader below maps columns by ordinal, with 0 as RowNr and 1
                // to 18 in this SELECT order, so any change to the column list must be mirrored
                // there.
                string sSQL = "Select * FROM (SELECT ROW_NUMBER() OVER(ORDER BY CreatedOn desc) RowNr,  [ProfileId], [First],[Last], [Email], [ProfilePic], [Phone], [Addr], [City], [Country], [State], [ZipCode], [CreatedOn], [Refer_By], [Stage], [Plan], ";
                sSQL += " [Status_Login], [Status_KYC], [ReferCode] from tbl_Users with (nolock) where [CreatedOn] > @dtFrom and CreatedOn <= @dtTo  ";

                if (Type == 2)
                    sSQL += " and [Status_KYC] = @type";
                if (Type == 3)
                    sSQL += " and [Status_KYC] not in(2)";

                if (oFilter.oType != FILTER_TYPE.NOTHING)
                {
                    if (oFilter.oType == FILTER_TYPE.FIRST_OR_EMAIL_FILTER)
                        sSQL = sSQL + " and ([First] LIKE @value or [Email] LIKE @value)";
                    if (oFilter.oType == FILTER_TYPE.EMAIL_FILTER)
                        sSQL = sSQL + " and [Email] LIKE @value";
                    if (oFilter.oType == FILTER_TYPE.NAME_FILTER)
                        sSQL = sSQL + " and [First] LIKE @value";
                }

                // Initial and MaxCount are both inclusive row numbers, not an offset and a size.
                // Initial 21 with MaxCount 40 returns rows 21 to 40, which is 20 profiles. If
                // Initial is greater than MaxCount, no rows are returned.
                sSQL = sSQL + " ) t WHERE RowNr BETWEEN " + oFilter.Initial.ToString() + " and " + oFilter.MaxCount.ToString();



                using (SqlCommand command = new SqlCommand(sSQL, oConnection))
                {
                    command.Parameters.AddWithValue("@dtFrom", oFilter.dtFrom);
                    command.Parameters.AddWithValue("@dtTo", oFilter.dtTo);

                    if (Type == 2)
                        command.Parameters.AddWithValue("@type", Type);
                    command.Parameters.AddWithValue("@value", "%" + oFilter.Value + "%");


                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        while (oReader.Read())
                        {
                            // Ordinal 0 is RowNr, which ROW_NUMBER always fills, so every row read
                            // is mapped.
                            if (!oReader.IsDBNull(0))
                            {
                                TRX_PROFILE oProfile = new TRX_PROFILE();
                                oProfile.Tm_Created = new TIMESTAMP_INFO();

                                // Convert.ToString turns a NULL text column into an empty string.
                                // Convert.ToInt32 and Convert.ToDateTime throw on NULL, and the
                                // catch then ends the loop, leaving only the profiles read so far.
                                oProfile.Profile = System.Convert.ToInt32(oReader.GetValue(1));
                                oProfile.First = System.Convert.ToString(oReader.GetValue(2));
                                oProfile.Last = System.Convert.ToString(oReader.GetValue(3));
                                oProfile.Email = System.Convert.ToString(oReader.GetValue(4));
                                oProfile.ProfilePic = System.Convert.ToString(oReader.GetValue(5));
                                oProfile.Phone = System.Convert.ToString(oReader.GetValue(6));
                                oProfile.Addr = System.Convert.ToString(oReader.GetValue(7));
                                oProfile.City = System.Convert.ToString(oReader.GetValue(8));
                                oProfile.Country = System.Convert.ToString(oReader.GetValue(9));
                                oProfile.State = System.Convert.ToString(oReader.GetValue(10));
                                oProfile.ZipCode = System.Convert.ToString(oReader.GetValue(11));
                                DateTime Tm_Created = System.Convert.ToDateTime(oReader.GetValue(12));
                                // Only the text form of the creation time is filled, not Tm_Secs
                                // as GET_TIMESTAMP would. The value is written as stored, with no
                                // time zone conversion.
                                oProfile.Tm_Created.Tm_Str = Tm_Created.ToString("yyyy-MM-dd HH:mm:ss");
                                oProfile.ReferBy = System.Convert.ToInt32(oReader.GetValue(13));
                                oProfile.KYC_Stage = System.Convert.ToInt32(oReader.GetValue(14));
                                oProfile.PlanID = System.Convert.ToInt32(oReader.GetValue(15));
                                // Status columns are cast straight to STATUS. A number with no
                                // matching enum member is kept as a raw value without error.
                                oProfile.Status_Login = (STATUS)System.Convert.ToInt32(oReader.GetValue(16));
                                oProfile.Status_KYC = (STATUS)System.Convert.ToInt32(oReader.GetValue(17));
                                oProfile.ReferCode = System.Convert.ToString(oReader.GetValue(18));
                                // KYC document status is fetched by a separate call for each row,
                                // so a page of N rows makes N extra calls.
                                oProfile.isKYC = GET_USER_KYC_DOC_STATUS(oProfile.Profile);

                                oProfiles.lstProfile.Add(oProfile);
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                oLogMsg.logMsg("GET_ADM__PROFILES " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oProfiles;

        }

        /// <summary>
        /// Builds a comma-separated list of the ProfileIDs linked to a partner in
        /// tbl_EC_Partner_Clnts, for example "12,57" for two clients. It returns an empty string
        /// when ExecID is not in ht_PartnerInfo or an exception occurs, and "0" when the partner is
        /// cached but has no clients. The partner must be in the cache even though the query itself
        /// uses only ExecID.
        /// </summary>
        private string GET_PROFILES_BY_PARTNER(Int32 ExecID)
        {

            string sFilter = "";

            try
            {
                if (ht_PartnerInfo.Contains(ExecID))
                {
                    TRX_PARTNER_GET oDB = (TRX_PARTNER_GET)ht_PartnerInfo[ExecID];

                    string sPackages = "";
                    for (int j = 0; j < oDB.oPartner.lstGrp.Count; j++)
                    {
                        int iPkgID = oDB.oPartner.lstGrp[j].PkgID;

                        sPackages = sPackages + iPkgID.ToString() + ",";

                    }

                    if (sPackages.Length > 0)
                        sPackages = sPackages.Substring(0, sPackages.Length - 1);

                    using (SqlCommand command = new SqlCommand("select [ProfileID] from tbl_EC_Partner_Clnts with (nolock) where [PartnerID] = @Partner ", oConnection))
                    {
                        command.Parameters.AddWithValue("@Partner", ExecID);
                        using (SqlDataReader oReader = command.ExecuteReader())
                            while (oReader.Read())
                                sFilter = sFilter + (sFilter.Length > 0 ? "," : "") + Convert.ToInt32(oReader.GetValue(0)).ToString();
                    }
                    // "0" keeps the result usable inside an SQL IN (...) list, where an empty list
                    // would be a syntax error.
                    if (sFilter.Length == 0)
                        sFilter = "0";
                }

            }
            catch (Exception e)
            {
                oLogMsg.logMsg("GET_PROFILES_BY_PARTNER " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return sFilter;

        }

        /// <summary>
        /// Works like GET_ADM__PROFILES, with one addition: when ExecID belongs to a cached
        /// partner, all three queries are narrowed to that partner's clients. For any other caller
        /// the results match the first method, so every user is visible.
        /// </summary>
        public TRX_PROFILE_ALL GET_ADM_PROFILES_v2(FILTER_INFO oFilter)
        {

            TRX_PROFILE_ALL oProfiles = new TRX_PROFILE_ALL();

            oProfiles.lstProfile = new List<TRX_PROFILE>();

            try
            {
                if (oFilter == null) return oProfiles;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();


                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSession = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);

                    if (oFilter.UserID != oRetSession.Login)
                    {
                        oLogMsg.logMsg("GET_ADM__PROFILES: Invalid sesson #" + oFilter.Key + " " + oRetSession.Login.ToString() + "," + oFilter.UserID.ToString(), LogItemSeverity.ERROR);
                        return oProfiles;
                    }
                }
                bool Execflag = false;
                string UserIds = "";

                // Only membership of ExecID in ht_PartnerInfo decides whether the restriction
                // applies. The client ids themselves come from tbl_EC_Partner_Clnts.
                if(ht_PartnerInfo.Contains(oFilter.ExecID))
                {
                    TRX_PARTNER_GET oExec = (TRX_PARTNER_GET)ht_PartnerInfo[oFilter.ExecID];
                    //to get users only when they are a exec
                    Execflag = true;
                    string Partner = "select [ProfileID] from tbl_EC_Partner_Clnts with (nolock) where [PartnerID] = @Partner ";
                    using (SqlCommand command = new SqlCommand(Partner, oConnection))
                    {
                        command.Parameters.AddWithValue("@Partner", oFilter.ExecID);
                        using (SqlDataReader oReader = command.ExecuteReader())
                        {
                            while (oReader.Read())
                            {
                                if (!oReader.IsDBNull(0))
                                {
                                    int profile = System.Convert.ToInt32(oReader.GetValue(0));
                                    // Each id passes through Convert.ToInt32 before it is written,
                                    // so the list holds only integers and commas. NULL ids are
                                    // skipped.
                                    UserIds = UserIds + profile.ToString() + ",";
                                }
                            }
                        }
                    }
                }
                // The trailing comma is trimmed. "0" keeps the IN clause valid when a partner has
                // no clients, and the filter then matches only ProfileId 0. For callers who are
                // not partners, "0" is set but never used, because Execflag stays false.
                if (UserIds.Length > 0)
                    UserIds = UserIds.Substring(0, UserIds.Length - 1);
                else
                    UserIds = "0";

                int Type = System.Convert.ToInt32(oFilter.Reserve1);

                String sSQl = "SELECT COUNT(CASE WHEN Status_KYC = 1 THEN 1 END) AS Pending,COUNT(CASE WHEN Status_KYC = 2 THEN 1 END) AS Approve, \r\n                              COUNT(CASE WHEN Status_KYC = 3 THEN 1 END) AS Rejected,COUNT(CASE WHEN Status_KYC = 4 THEN 1 END) AS Resubmit,COUNT(*) AS TotalUsers FROM [dbo].[tbl_Users]";
                // Unlike the first version, the summary totals are limited to the partner's
                // clients, but they still ignore the date range and the text filter.
                if (Execflag)  
                    sSQl = sSQl + " where ProfileId IN ( " + UserIds + " )";
                using (SqlCommand cmd = new SqlCommand(sSQl, oConnection))
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            int TotalPending = Convert.ToInt32(rdr["Pending"]);
                            oProfiles.TotalApprove = Convert.ToInt32(rdr["Approve"]);
                            int TotalRejected = Convert.ToInt32(rdr["Rejected"]);
                            int TotalResubmit = Convert.ToInt32(rdr["Resubmit"]);
                            oProfiles.TotalUsers = Convert.ToInt32(rdr["TotalUsers"]);
                            oProfiles.TotalPending = TotalPending + TotalRejected + TotalResubmit;
                        }
                    }
                }


                string sSQlCount = "Select COUNT(*) from tbl_Users with (nolock) where [CreatedOn] > @dtFrom and CreatedOn <= @dtTo  ";


                if (Type == 2)
                    sSQlCount += " and [Status_KYC] = @type";
                if (Type == 3)
                    sSQlCount += " and [Status_KYC] not in(2)";
                if (oFilter.oType != FILTER_TYPE.NOTHING)
                {
                    if (oFilter.oType == FILTER_TYPE.FIRST_OR_EMAIL_FILTER)
                        sSQlCount = sSQlCount + " and ([First] LIKE @value or [Email] LIKE @value)";
                    if (oFilter.oType == FILTER_TYPE.EMAIL_FILTER)
                        sSQlCount = sSQlCount + " and [Email] LIKE @value";
                    if (oFilter.oType == FILTER_TYPE.NAME_FILTER)
                        sSQlCount = sSQlCount + " and [First] LIKE @value";
                }

                // The same IN clause is added to both the count and the page query, so Count and
                // the returned list describe the same set.
                if (Execflag)
                    sSQlCount = sSQlCount + " and ProfileId IN ( " + UserIds + " )";

                int iCnt = 0;
                using (SqlCommand command = new SqlCommand(sSQlCount, oConnection))
                {
                    command.Parameters.AddWithValue("@dtFrom", oFilter.dtFrom);
                    command.Parameters.AddWithValue("@dtTo", oFilter.dtTo);
                    if (Type == 2)
                        command.Parameters.AddWithValue("@type", Type);
                    command.Parameters.AddWithValue("@value", "%" + oFilter.Value + "%");
                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        if (oReader.Read())
                        {
                            if (!oReader.IsDBNull(0))
                            {
                                iCnt = System.Convert.ToInt32(oReader.GetValue(0));
                                oProfiles.Count = iCnt;
                            }
                        }
                    }
                }


                string sSQL = "Select * FROM (SELECT ROW_NUMBER() OVER(ORDER BY CreatedOn desc) RowNr,  [ProfileId], [First],[Last], [Email], [ProfilePic], [Phone], [Addr], [City], [Country], [State], [ZipCode], [CreatedOn], [Refer_By], [Stage], [Plan], ";
                sSQL += " [Status_Login], [Status_KYC], [ReferCode] from tbl_Users with (nolock) where [CreatedOn] > @dtFrom and CreatedOn <= @dtTo  ";

                if (Type == 2)
                    sSQL += " and [Status_KYC] = @type";
                if (Type == 3)
                    sSQL += " and [Status_KYC] not in(2)";

                if (oFilter.oType != FILTER_TYPE.NOTHING)
                {
                    if (oFilter.oType == FILTER_TYPE.FIRST_OR_EMAIL_FILTER)
                        sSQL = sSQL + " and ([First] LIKE @value or [Email] LIKE @value)";
                    if (oFilter.oType == FILTER_TYPE.EMAIL_FILTER)
                        sSQL = sSQL + " and [Email] LIKE @value";
                    if (oFilter.oType == FILTER_TYPE.NAME_FILTER)
                        sSQL = sSQL + " and [First] LIKE @value";
                }
                if (Execflag)
                    sSQL = sSQL + " and ProfileId IN ( " + UserIds + " )";

                    // Same inclusive row window as in GET_ADM__PROFILES: rows Initial through
                    // MaxCount, newest first.
                    sSQL = sSQL + " ) t WHERE RowNr BETWEEN " + oFilter.Initial.ToString() + " and " + oFilter.MaxCount.ToString();



                using (SqlCommand command = new SqlCommand(sSQL, oConnection))
                {
                    command.Parameters.AddWithValue("@dtFrom", oFilter.dtFrom);
                    command.Parameters.AddWithValue("@dtTo", oFilter.dtTo);

                    if (Type == 2)
                        command.Parameters.AddWithValue("@type", Type);
                    command.Parameters.AddWithValue("@value", "%" + oFilter.Value + "%");


                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        while (oReader.Read())
                        {
                            if (!oReader.IsDBNull(0))
                            {
                                TRX_PROFILE oProfile = new TRX_PROFILE();
                                oProfile.Tm_Created = new TIMESTAMP_INFO();

                                oProfile.Profile = System.Convert.ToInt32(oReader.GetValue(1));
                                oProfile.First = System.Convert.ToString(oReader.GetValue(2));
                                oProfile.Last = System.Convert.ToString(oReader.GetValue(3));
                                oProfile.Email = System.Convert.ToString(oReader.GetValue(4));
                                oProfile.ProfilePic = System.Convert.ToString(oReader.GetValue(5));
                                oProfile.Phone = System.Convert.ToString(oReader.GetValue(6));
                                oProfile.Addr = System.Convert.ToString(oReader.GetValue(7));
                                oProfile.City = System.Convert.ToString(oReader.GetValue(8));
                                oProfile.Country = System.Convert.ToString(oReader.GetValue(9));
                                oProfile.State = System.Convert.ToString(oReader.GetValue(10));
                                oProfile.ZipCode = System.Convert.ToString(oReader.GetValue(11));
                                DateTime Tm_Created = System.Convert.ToDateTime(oReader.GetValue(12));
                                oProfile.Tm_Created.Tm_Str = Tm_Created.ToString("yyyy-MM-dd HH:mm:ss");
                                oProfile.ReferBy = System.Convert.ToInt32(oReader.GetValue(13));
                                oProfile.KYC_Stage = System.Convert.ToInt32(oReader.GetValue(14));
                                oProfile.PlanID = System.Convert.ToInt32(oReader.GetValue(15));
                                oProfile.Status_Login = (STATUS)System.Convert.ToInt32(oReader.GetValue(16));
                                oProfile.Status_KYC = (STATUS)System.Convert.ToInt32(oReader.GetValue(17));
                                oProfile.ReferCode = System.Convert.ToString(oReader.GetValue(18));
                                oProfile.isKYC = GET_USER_KYC_DOC_STATUS(oProfile.Profile);

                                oProfiles.lstProfile.Add(oProfile);
                            }
                        }
                    }
                }
               
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("GET_ADM_PROFILES_v2 " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oProfiles;

        }

        /// <summary>
        /// Shared body of OPEN_ACCOUNT and OPEN_ACCOUNT_ADM. It checks no session itself, so its
        /// callers must do that first. It needs a Plan above 0 that is present in ht_User_Pkg and a
        /// Profile present in ht_User_Info. Otherwise it returns empty credentials with no ERR_MSG
        /// and logs nothing. In order, it takes a reserved account, stores the reserve record,
        /// inserts the account row, and only when the insert succeeds fills the credentials and
        /// sends the email.
        /// </summary>
        private MT_USER_CREDENTIALS OPEN_ACCOUNT_IN(TRX_OPEN_ACCOUNT oOpenAccount)
        {
            MT_USER_CREDENTIALS oCreds = new MT_USER_CREDENTIALS();


            try
            {
                if (oOpenAccount == null) return oCreds;


                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();



                if (oOpenAccount.Plan > 0)
                {

                    if (ht_User_Pkg.Contains(oOpenAccount.Plan))
                    {
                        TRX_ACCOUNT_PKG_GET oDB = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oOpenAccount.Plan];

                        if (ht_User_Info.Contains(oOpenAccount.Profile))
                        {
                            TRX_PROFILE oProf = (TRX_PROFILE)ht_User_Info[oOpenAccount.Profile];

                            // Built from the cached profile and the package's group. Last is
                            // forced empty and the balance is zero. Its values feed the reserve
                            // record and the failure log line below.
                            MT_USER_INFO oUser = new MT_USER_INFO();

                            oUser.ManagerIndex = 101;
                            oUser.Leverage = oOpenAccount.Leverage;
                            oUser.GroupName = oDB.oPkg.Group;
                            oUser.First = oProf.First;
                            oUser.Last = "";
                            oUser.EmailID = oProf.Email;
                            oUser.Phone = oProf.Phone;
                            oUser.Country = oProf.Country;
                            oUser.oEnable = ENABLE_DISABLE.ENABLE;
                            oUser.oEnableTrade = ENABLE_DISABLE.ENABLE;
                            oUser.Address = oProf.Addr;
                            oUser.City = oProf.City;
                            oUser.ZipCode = oProf.ZipCode;
                            oUser.Comment = "";
                            oUser.Balance = 0;

                            // The account number and both passwords come from GET_ACCOUNT_RESERVE.
                            // An MT4Account of 0 or less means no account was handed out, and the
                            // code logs leverage, group, first name and email instead.
                            MT_USER_CREDENTIALS oMT = GET_ACCOUNT_RESERVE();
                            if (oMT.MT4Account > 0)
                            {
                                MT_USER_EDIT oEdit = new MT_USER_EDIT();
                                oEdit.AC = oMT.MT4Account;
                                oEdit.NF = oUser.First;
                                oEdit.NL = oUser.Last;
                                oEdit.LV = oOpenAccount.Leverage;
                                oEdit.MI = oUser.ManagerIndex;
                                oEdit.P = oUser.Phone;
                                oEdit.Z = oProf.ZipCode;
                                oEdit.C = oProf.City;
                                oEdit.S = oProf.State;
                                oEdit.A = oProf.Addr;
                                oEdit.CY = oProf.Country;
                                oEdit.E = oProf.Email;

                                // The reserve record copies the profile's contact fields and the
                                // requested plan and leverage. Its Plan is the requested key, not
                                // the PkgID used for the account row below.
                                TRX_RESERVE_ACCOUNT oRes = new TRX_RESERVE_ACCOUNT();
                                oRes.Account = oMT.MT4Account;
                                oRes.Phone = oUser.Phone;
                                oRes.ZipCode = oProf.ZipCode;
                                oRes.City = oProf.City;
                                oRes.Addr = oProf.Addr;
                                oRes.State = oProf.State;
                                oRes.Country = oProf.Country;
                                oRes.Email = oProf.Email;
                                oRes.PlanID = oOpenAccount.Plan;
                                oRes.Bal = 0;


                                // A Balance_DM above zero is applied only when the package's
                                // manager reports DEMO. Otherwise Bal stays 0. For example, 10000
                                // requested on a package with a live manager is stored as 0.
                                if (oOpenAccount.Balance_DM > 0)
                                {
                                    MT_MANAGER_INFO oManager = oMT5Manager.GET_MANAGER_INFO(oDB.oPkg.Manager);
                                    if (oManager.oDemo == DEMO_LIVE.DEMO)
                                        oRes.Bal = oOpenAccount.Balance_DM;
                                }

                                oRes.Leverage = oOpenAccount.Leverage;

                                oRes.First = oUser.First;
                                oRes.Last = oUser.Last;

                                // The reserve record is written before the account row, and its
                                // result is not checked, so the account row is inserted either
                                // way.
                                ADD_ACCOUNT_RESERVE(oRes);

                                // The creation time is stored in UTC.
                                DateTime oTime = System.DateTime.Now.ToUniversalTime();
                                TRX_ACCOUNT_DB oAccountDB = new TRX_ACCOUNT_DB();
                                // All four permission flags start enabled, with an empty
                                // Permission string. Plan takes the package's own PkgID.
                                oAccountDB.Trade = ENABLE_DISABLE.ENABLE;
                                oAccountDB.Dept = ENABLE_DISABLE.ENABLE;
                                oAccountDB.WDRaw = ENABLE_DISABLE.ENABLE;
                                oAccountDB.sAccount = ENABLE_DISABLE.ENABLE;
                                oAccountDB.Account = oMT.MT4Account;
                                oAccountDB.dtTm = oTime;
                                oAccountDB.Plan = oDB.PkgID;
                                oAccountDB.Permission = "";
                                oAccountDB.Profile = oOpenAccount.Profile;

                                bool bRet = ADD_USER_ACCOUNT_DB(oAccountDB);

                                // The result of ADD_USER_ACCOUNT_DB alone decides success. On
                                // false the caller receives empty credentials, and the failure is
                                // logged at INFO level.
                                if (bRet)
                                {
                                    oCreds.MT4Account = oMT.MT4Account;
                                    oCreds.ERR_MSG = " User created successfully";
                                    oCreds.Investor_Pwd = oMT.Investor_Pwd;
                                    oCreds.Master_Pwd = oMT.Master_Pwd;


                                    // The mailer fills these placeholders into the OPEN_ACCOUNT
                                    // template, so the email carries the account number and both
                                    // passwords. It goes only to the profile's address, and the Cc
                                    // and Bcc lists are set to empty lists.
                                    MAILER_PARAM oPara = new MAILER_PARAM();
                                    Hashtable ht = new Hashtable();
                                    ht.Add("[#Account]", oMT.MT4Account);
                                    ht.Add("[#Master]", oMT.Master_Pwd);
                                    ht.Add("[#Investor]", oMT.Investor_Pwd);

                                    oPara.lstTo = new List<string>();
                                    oPara.lstCc = new List<string>();
                                    oPara.lstBcc = new List<string>();
                                    oPara.lstTo.Add(oProf.Email);

                                    oPara.htTemplate = ht;
                                    oPara.MailType = "OPEN_ACCOUNT";
                                    oPara.Dealer = 1001;

                                    // oCreds is already filled at this point and is returned after
                                    // the catch. If sending the email throws, the error is logged
                                    // and the caller still receives the new account's credentials.
                                    oMailer.MAKE_EMAIL(oPara);


                                }
                                else
                                {
                                    oLogMsg.logMsg("OPEN_ACCOUNT: Failed to create account " + oAccountDB.Account.ToString(), LogItemSeverity.INFO);

                                }


                            }
                            else
                                oLogMsg.logMsg("OPEN_ACCOUNT: Failed to create user for " + oOpenAccount.Leverage.ToString() + "___" + oDB.oPkg.Group + "___" + oUser.First + "," + oUser.EmailID, LogItemSeverity.ERROR);

                        }

                    }


                }

            }
            catch (Exception e)
            {
                oLogMsg.logMsg("OPEN_ACCOUNT " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oCreds;

        }

        /// <summary>
        /// Customer entry point for opening an account: the session's login must equal the Profile
        /// the account is opened for. When authentication is disabled, no check runs and the
        /// request goes straight to OPEN_ACCOUNT_IN.
        /// </summary>
        public MT_USER_CREDENTIALS OPEN_ACCOUNT(TRX_OPEN_ACCOUNT oOpenAccount)
        {
            MT_USER_CREDENTIALS oCreds = new MT_USER_CREDENTIALS();

           
            try
            {
                if (oOpenAccount == null) return oCreds;


                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSession = oAuthenticateObj.VALIDATE_USER_SESSION(oOpenAccount.Key);

                    if (oOpenAccount.Profile != oRetSession.Login)
                    {
                        // On this path ERR_MSG is set, so the caller can tell a rejected session
                        // from the silent empty result OPEN_ACCOUNT_IN returns on cache misses.
                        oCreds.ERR_MSG = "Invalid User session ";
                        oLogMsg.logMsg("OPEN_ACCOUNT: Invalid sesson #" + oOpenAccount.Key + " " + oOpenAccount.Profile.ToString(), LogItemSeverity.ERROR);
                        return oCreds;
                    }
                }

                oCreds = OPEN_ACCOUNT_IN(oOpenAccount);
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("OPEN_ACCOUNT " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oCreds;

        }

        /// <summary>
        /// Admin entry point: the session must belong to CreatedBy, and CreatedBy must also pass
        /// VALIDATE_EXEC_EXIST. Profile may then be any cached user, so an executive can open
        /// accounts for others.
        /// </summary>
        public MT_USER_CREDENTIALS OPEN_ACCOUNT_ADM(TRX_OPEN_ACCOUNT oOpenAccount)
        {

            MT_USER_CREDENTIALS oCreds = new MT_USER_CREDENTIALS();

            try
            {
                if (oOpenAccount == null) return oCreds;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSession = oAuthenticateObj.VALIDATE_USER_SESSION(oOpenAccount.Key);

                    if (oOpenAccount.CreatedBy != oRetSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(oOpenAccount.CreatedBy))
                    {
                        oCreds.ERR_MSG = "Invalid User session ";
                        oLogMsg.logMsg("OPEN_ACCOUNT: Admin access invalid sesson #" + oOpenAccount.Key + " " + oOpenAccount.Profile.ToString(), LogItemSeverity.ERROR);
                        return oCreds;
                    }
                }

                oCreds = OPEN_ACCOUNT_IN(oOpenAccount);
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("OPEN_ACCOUNT " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oCreds;


        }

        /// <summary>
        /// Deletes an account on the MT5 manager first and then removes its tbl_User_Accounts row.
        /// Plan must be in ht_User_Pkg. Otherwise the result is false with no message. The caller's
        /// ManagerIndex is overwritten with the package's manager, so the package alone picks the
        /// server.
        /// </summary>
        private Ret_BOOL DELETE_ACCOUNT_INT(int Plan, MQ_MGR_DATA_REQ_BY_ID_MID oReq)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;

            try
            {
                if (ht_User_Pkg.Contains(Plan))
                {
                    TRX_ACCOUNT_PKG_GET oDB = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[Plan];

                    oReq.ManagerIndex = oDB.oPkg.Manager;

                    Ret_BOOL oRetDel = oMT5Manager.DELETE_ACCOUNT(oReq);

                    // The database row is removed only after the manager confirms the delete. If
                    // the manager delete fails, the row stays and Result is false. If the SQL
                    // delete throws, Result also stays false even though the manager step already
                    // succeeded.
                    if (oRetDel.Result)
                    {
                        string sSQL = "Delete from tbl_User_Accounts where Account = @Account";

                        using (SqlCommand command = new SqlCommand(sSQL, oConnection))
                        {
                            command.Parameters.AddWithValue("@Account", oReq.Account);

                            command.ExecuteNonQuery();

                            // Result becomes true once ExecuteNonQuery returns, whatever the
                            // affected row count, so a missing row still reports success.
                            oRet.Result = true;
                            oRet.MSG_USER = "Account deleted succesfully ";
                            oLogMsg.logMsg("DELETE_ACCOUNT" + oReq.Account.ToString(), LogItemSeverity.ERROR);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("DELETE_ACCOUNT_INT " + e.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oRet;
        }

        /// <summary>
        /// Public delete. The account must be in the ht_User_Accounts cache, otherwise the result
        /// is false with no message. With authentication enabled, a CreatedBy above 0 takes the
        /// admin path, where the session must belong to an existing executive. Otherwise the
        /// session must belong to the account's own profile. Failures set ERR_DEV, not MSG_USER.
        /// </summary>
        public Ret_BOOL DELETE_ACCOUNT(MQ_MGR_DATA_REQ_BY_ID_MID oReq)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;

            try
            {
                if (oReq == null) return oRet;


                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();


                if (ht_User_Accounts.Contains(oReq.Account))
                {
                    TRX_PROFILE_ACCOUNT oAcc = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[oReq.Account];


                    if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                    {
                        SESSION_RET oRetSession = oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                        if (oReq.CreatedBy > 0)
                        {
                            if (oReq.CreatedBy != oRetSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(oReq.CreatedBy))
                            {
                                oRet.ERR_DEV = "Inavlid Users session ";
                                oLogMsg.logMsg("DELETE_ACCOUNT: Admin access invalid sesson #" + oReq.Key + " " + oAcc.ProfileId.ToString(), LogItemSeverity.ERROR);
                                return oRet;
                            }
                        }
                        else
                        {
                            if (oAcc.ProfileId != oRetSession.Login)
                            {
                                oRet.ERR_DEV = "Inavlid Users session ";
                                oLogMsg.logMsg("DELETE_ACCOUNT: Invalid sesson #" + oReq.Key + " " + oAcc.ProfileId.ToString(), LogItemSeverity.ERROR);
                                return oRet;
                            }
                        }
                    }

                    // The PlanID stored with the cached account, not anything in the request,
                    // chooses the package and therefore the manager.
                    oRet = DELETE_ACCOUNT_INT(oAcc.PlanID, oReq);
                }
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("DELETE_ACCOUNT " + e.Message.ToString(), LogItemSeverity.ERROR);
            }


            return oRet;
        }

        /// <summary>
        /// Turns a DateTime into display text plus whole seconds since dtConstant. The cast to long
        /// truncates toward zero: 90.7 seconds gives 90, and -1.5 gives -1. Times before dtConstant
        /// therefore give negative values. No time zone conversion is done, so dtTime and
        /// dtConstant must use the same time base.
        /// </summary>
        private TIMESTAMP_INFO GET_TIMESTAMP(DateTime dtTime)    
        {
            TIMESTAMP_INFO timeStamp = new TIMESTAMP_INFO();

            try
            {
                timeStamp.Tm_Str = dtTime.ToString("yyyy-MM-dd HH:mm:ss");
                TimeSpan diff = dtTime - dtConstant;
                timeStamp.Tm_Secs = (long)diff.TotalSeconds;

            }
            catch (Exception e)
            {
                oLogMsg.logMsg("GET_TIMESTAMP " + e.Message.ToString(), LogItemSeverity.ERROR);
            }


            return timeStamp;
        }
    }
}
