/*
 * Startup and background work for the partial class: it loads reference data from the database and
 * sibling libraries into in-memory lookup tables, registers trading managers, and starts worker
 * threads. PROCESS_UPLOAD_INITIAL runs the load in a fixed order, because later steps read tables
 * filled by earlier ones; for example, packages must be loaded before accounts. PROCESS_STAT_CRM
 * loops forever, draining queued deposit-source events into per-department running totals in
 * tbl_Stat_Dept_Source. All queries share the single oConnection opened by InitializeDB, and the
 * public methods reopen it when it is not open. The EXECHUB and EXEC SUB methods check the
 * caller's session and then hand the request to oExecutiveLib.
 */
using AuthenticationAPI;
using CommissionLib;
using DepositLib;
using ExecutiveLib;
using LoggerNxLib;
using MailerNxLib;
using MT5ManagerAPI;
using SupportTicketNxLib;
using System;
using System.Collections.Generic;
using StructNxLib;
using StructCRMLib;
using System.Data.SqlClient;
using MessageNxLib;
using System.Linq;
using System.Threading;
using WalletAPI;
using UserKYCAPI;
using VerificationAPI;
using GenerateRefLib;
using CoupanNx;
using STRUCT_MASTER;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Endless worker loop that turns queued stat events into running totals. Each pass handles
        /// at most one queued item and then sleeps one second, so totals fall behind when events
        /// arrive faster than one per second.
        /// </summary>
        void PROCESS_STAT_CRM()
        {

            while (true)
            {
                try
                {
                    // The Count check comes before Dequeue so that an empty queue just falls
                    // through to the sleep instead of dequeuing from nothing.
                    if (quCRM_Stat.Count > 0)
                    {
                        // The dequeued item is cast to TRX_CRM_STAT; an item of another type
                        // throws here and is reported by the catch below.
                        TRX_CRM_STAT objStat = (TRX_CRM_STAT)quCRM_Stat.Dequeue();
                        oLogMsg.logMsg("PROCESS_STAT_CRM: Stat data receive ", LogItemSeverity.Information);

                        // Only department-source stats are handled; any other stat type has
                        // already been dequeued and logged, and is then dropped with no write.
                        if (objStat.oStat == TRX_STAT_TYPE.DEPT_SOURCE) // Src Dept
                        {
                            TRX_STAT_DEPT_SRC objSStat = (TRX_STAT_DEPT_SRC)objStat.objStat;
                            oLogMsg.logMsg("PROCESS_STAT_CRM: DEPT_SRC Stat ", LogItemSeverity.Information);

                            // All totals start at zero. When no row is read (Direct is not 1, or
                            // no row exists), the row is written from zero plus this one event.
                            int Rec_ID = 0;
                            int Pending_Cnt = 0;
                            int Success_Cnt = 0;
                            int Rejected_Cnt = 0;
                            double Pending_Amt = 0;
                            double Rejected_Amt = 0;
                            double Success_Amt = 0;

                            // Direct == 1 means an existing row is updated, so its current totals
                            // are read first and the event's deltas are applied on top of them.
                            if (objSStat.Direct == 1)
                            {
                                string sQueryCnt = "Select DeptID, Pending_Amt, Pending_Cnt, Success_Amt, Success_Cnt, Rejected_Amt, Rejected_Cnt from tbl_Stat_Dept_Source with (nolock) where DeptID = @DeptID";

                                using (SqlCommand cmdProc = new SqlCommand(sQueryCnt, oConnection))
                                {
                                    cmdProc.Parameters.Add("@DeptID", objSStat.DeptID);
                                    using (SqlDataReader dr = cmdProc.ExecuteReader())
                                    {
                                        // Only the first matching row is read. Rec_ID takes the
                                        // row's DeptID column, so it is nonzero only when a row
                                        // exists with a positive DeptID.
                                        if (dr.Read())
                                        {
                                            Rec_ID = Convert.ToInt32(dr.GetValue(0));
                                            Pending_Amt = Convert.ToDouble(dr.GetValue(1));
                                            Pending_Cnt = Convert.ToInt32(dr.GetValue(2));
                                            Success_Amt = Convert.ToDouble(dr.GetValue(3));
                                            Success_Cnt = Convert.ToInt32(dr.GetValue(4));
                                            Rejected_Amt = Convert.ToDouble(dr.GetValue(5));
                                            Rejected_Cnt = Convert.ToInt32(dr.GetValue(6));
                                        }
                                    }
                                }
                            }

                            // Type 1 is a new pending item: it adds one to the pending count and
                            // the event amount to the pending amount.
                            if (objSStat.Type == 1)
                            {
                                Pending_Cnt = Pending_Cnt + 1;
                                Pending_Amt = Pending_Amt + objSStat.Amt;
                            }
                            // Type 5 moves an item to success. Example: a stored row of 3 pending
                            // / 300 and 0 success / 0, with Amt 120 and Amt_Old 100 and Direct 1,
                            // becomes 2 pending / 200 and 1 success / 120. Amt_Old is subtracted
                            // rather than Amt because the pending amount was recorded at its
                            // earlier value.
                            if (objSStat.Type == 5)
                            {
                                Success_Cnt = Success_Cnt + 1;
                                Success_Amt = Success_Amt + objSStat.Amt;

                                // The pending side is only reduced when totals were read from the
                                // database. Otherwise the counters started at zero and would go
                                // negative.
                                if (objSStat.Direct == 1)
                                {
                                    Pending_Amt = Pending_Amt - objSStat.Amt_Old;
                                    Pending_Cnt = Pending_Cnt - 1;
                                }
                            }

                            // Types 2 and 3 are both counted as rejections. Like success, they
                            // remove the old amount from pending when Direct is 1. Any other Type
                            // leaves every counter unchanged, but the row is still written.
                            if (objSStat.Type == 3 || objSStat.Type == 2)
                            {
                                Rejected_Cnt = Rejected_Cnt + 1;
                                Rejected_Amt = Rejected_Amt + objSStat.Amt;

                                if (objSStat.Direct == 1)
                                {
                                    Pending_Amt = Pending_Amt - objSStat.Amt_Old;
                                    Pending_Cnt = Pending_Cnt - 1;
                                }
                            }

                            // Direct == 2 always inserts a new row built from zero plus this
                            // event, with no check for an existing row for the same DeptID.
                            if (objSStat.Direct == 2)
                            {
                                string sQuery = "Insert into tbl_Stat_Dept_Source (DeptID, Pending_Amt, Pending_Cnt, Success_Amt, Success_Cnt, Rejected_Amt, Rejected_Cnt) values (@DeptID, @Pending_Amt, @Pending_Cnt, @Success_Amt, ";

                                sQuery = sQuery + " @Success_Cnt, @Rejected_Amt, @Rejected_Cnt ) ";

                                using (SqlCommand cmdInsert = new SqlCommand(sQuery, oConnection))
                                {
                                    cmdInsert.Parameters.Add("@DeptID", objSStat.DeptID);
                                    cmdInsert.Parameters.Add("@Pending_Amt", Pending_Amt);
                                    cmdInsert.Parameters.Add("@Pending_Cnt", Pending_Cnt);
                                    cmdInsert.Parameters.Add("@Success_Amt", Success_Amt);
                                    cmdInsert.Parameters.Add("@Success_Cnt", Success_Cnt);
                                    cmdInsert.Parameters.Add("@Rejected_Amt", Rejected_Amt);
                                    cmdInsert.Parameters.Add("@Rejected_Cnt", Rejected_Cnt);
                                    cmdInsert.ExecuteNonQuery();
                                }
                            }
                            else
                            {
                                // The update path is taken only when the earlier read found a row;
                                // its WHERE clause matches on the same DeptID.
                                if (Rec_ID > 0)
                                {
                                    string sQuery = "Update tbl_Stat_Dept_Source set Pending_Amt = @Pending_Amt, Pending_Cnt = @Pending_Cnt, Success_Amt = @Success_Amt, Success_Cnt = @Success_Cnt, Rejected_Amt = @Rejected_Amt, Rejected_Cnt = @Rejected_Cnt where DeptID = @DeptID";
                                    using (SqlCommand cmdSetUpdater = new SqlCommand(sQuery, oConnection))
                                    {
                                        cmdSetUpdater.Parameters.Add("@DeptID", objSStat.DeptID);
                                        cmdSetUpdater.Parameters.Add("@Pending_Amt", Pending_Amt);
                                        cmdSetUpdater.Parameters.Add("@Pending_Cnt", Pending_Cnt);
                                        cmdSetUpdater.Parameters.Add("@Success_Amt", Success_Amt);
                                        cmdSetUpdater.Parameters.Add("@Success_Cnt", Success_Cnt);
                                        cmdSetUpdater.Parameters.Add("@Rejected_Amt", Rejected_Amt);
                                        cmdSetUpdater.Parameters.Add("@Rejected_Cnt", Rejected_Cnt);
                                        cmdSetUpdater.ExecuteNonQuery();
                                    }
                                }
                                else
                                {
                                    // The insert fallback covers both Direct 1 with no stored row
                                    // and any Direct other than 1 or 2, since those skip the read
                                    // and leave Rec_ID at zero.
                                    string sQuery = "Insert into tbl_Stat_Dept_Source (DeptID, Pending_Amt, Pending_Cnt, Success_Amt, Success_Cnt, Rejected_Amt, Rejected_Cnt) values (@DeptID, @Pending_Amt, @Pending_Cnt, @Success_Amt, ";

                                    sQuery = sQuery + " @Success_Cnt, @Rejected_Amt, @Rejected_Cnt ) ";

                                    using (SqlCommand cmdInsert = new SqlCommand(sQuery, oConnection))
                                    {
                                        cmdInsert.Parameters.Add("@DeptID", objSStat.DeptID);
                                        cmdInsert.Parameters.Add("@Pending_Amt", Pending_Amt);
                                        cmdInsert.Parameters.Add("@Pending_Cnt", Pending_Cnt);
                                        cmdInsert.Parameters.Add("@Success_Amt", Success_Amt);
                                        cmdInsert.Parameters.Add("@Success_Cnt", Success_Cnt);
                                        cmdInsert.Parameters.Add("@Rejected_Amt", Rejected_Amt);
                                        cmdInsert.Parameters.Add("@Rejected_Cnt", Rejected_Cnt);
                                        cmdInsert.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception Ex)
                {
                    // The catch sits inside the loop, so a failed item is logged and the loop
                    // continues. The item was already dequeued, so it is not retried.
                    oLogMsg.logMsg("PROCESS_STAT_CRM " + Ex.Message.ToString(), LogItemSeverity.Error);
                }
                // The one-second pause runs after every pass, including passes that processed an
                // item or failed.
                System.Threading.Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// One-shot startup load. Each step adds to a shared lookup table or calls a sibling
        /// library's init method. Any exception stops the remaining steps, and the catch only logs
        /// it, so later tables stay partly or wholly empty.
        /// </summary>
        void PROCESS_UPLOAD_INITIAL()
        {
            try
            {
                // Empty-key parameters are passed to the GET_ calls below. Reserve1 is 0 here, and
                // "0" in its string form in the MT5 parameter.
                TRX_PARAM oParam = new TRX_PARAM();
                oParam.Reserve1 = 0;
                oParam.Key = "";

                TRX_IN_PARAM oParamMT5 = new TRX_IN_PARAM();
                oParamMT5.Reserve1 = "0";
                oParamMT5.Key = "";

                // Settings are loaded first into oSettings; the coupon list is fetched next with a
                // default CPUx_PARAM.
                oLogMsg.logMsg("PROCESS_UPLOAD_INITIAL: Reading Setting ", LogItemSeverity.Information);
                //Load Setting
                oSettings = GET_CRM_SETTINGS(oParamMT5);

                CPUx_PARAM oPam = new CPUx_PARAM();

                List<COUPANx_GET> oLstCoupan = GET_TRN_COUPAN(oPam);

                for (int i = 0; i < oLstCoupan.Count; i++)
                {
                    COUPANx_GET oCoup = oLstCoupan[i];
                    // Coupon codes are stored upper-cased, so a lookup must upper-case its key to
                    // match. When two coupons differ only by case, the first one listed is kept.
                    string Coupan = oCoup.Coupan.Coupan.ToUpper();
                    if (!ht_Coupan.Contains(Coupan))
                    {
                        ht_Coupan.Add(Coupan, oCoup);
                    }
                }

                oLogMsg.logMsg("PROCESS_UPLOAD_INITIAL: Reading Setting 2 ", LogItemSeverity.Information);
                //Load Manager
                List<TRX_MANAGER> oLstManager;

                // Each manager row is copied into MT_MANAGER_INFO and registered with oMT5Manager.
                // A positive result is the manager's index; zero or negative means registration
                // failed, and that is only logged.
                oLstManager = GET_CRM_MANAGER(oParam);

                for (int i = 0; i < oLstManager.Count; i++)
                {
                    TRX_MANAGER oManager = oLstManager[i];
                    MT_MANAGER_INFO oManagerInfo = new MT_MANAGER_INFO();

                    oManagerInfo.ManagerID = oManager.ManagerID;
                    oManagerInfo.Manager_Index = oManager.ManagerIndex;
                    oManagerInfo.Password = oManager.Password;
                    oManagerInfo.ServerConfig = oManager.Server;
                    // ServerCODE is left empty for every manager; only ServerConfig carries the
                    // server taken from the row.
                    oManagerInfo.ServerCODE = "";
                    oManagerInfo.oDemo = oManager.oDemo;

                    Ret_INT oReInt = oMT5Manager.INITIAL_ADD_MANAGER(oManagerInfo);
                    if (oReInt.Result > 0)
                        oLogMsg.logMsg("Manager initialized: " + oReInt.Result.ToString(), LogItemSeverity.Information);
                    else
                        oLogMsg.logMsg("Failed to manager initialized: " + oReInt.Result.ToString(), LogItemSeverity.Information);


                }

                //Load Admin
                List<TRX_MANAGER> oLstADM;

                // Admin managers are registered the same way, but through INITIAL_ADD_ADMIN, and
                // without copying oDemo into the info object.
                oLstADM = GET_CRM_ADM_MANAGER(oParam);

                for (int i = 0; i < oLstADM.Count; i++)
                {
                    TRX_MANAGER oManager = oLstADM[i];
                    MT_MANAGER_INFO oManagerInfo = new MT_MANAGER_INFO();

                    oManagerInfo.ManagerID = oManager.ManagerID;
                    oManagerInfo.Manager_Index = oManager.ManagerIndex;
                    oManagerInfo.Password = oManager.Password;
                    oManagerInfo.ServerConfig = oManager.Server;
                    oManagerInfo.ServerCODE = "";

                    Ret_INT oReInt = oMT5Manager.INITIAL_ADD_ADMIN(oManagerInfo);
                    if (oReInt.Result > 0)
                    {
                        oLogMsg.logMsg("Manager initialized: " + oReInt.Result.ToString(), LogItemSeverity.Information);
                        // ManagerIndexADM is overwritten on each successful admin registration, so
                        // with several admins it ends up holding the last successful index.
                        ManagerIndexADM = oReInt.Result;

                        // Demo account block
                        if (oManager.oDemo == DEMO_LIVE.DEMO)
                        {
                            // The two background threads start only for demo admins and only when
                            // oDebug is disabled, one pair per such admin.
                            if (oDebug == ENABLE_DISABLE.DISABLE)
                            {
                                // oReInt is declared inside the loop body, so each delegate
                                // captures its own iteration's result and each thread gets the
                                // matching admin index.
                                ThreadStart PGX_SPRD = delegate
                                {
                                    PROCESS_PGX_SPRD(oReInt.Result);
                                };

                                Thread TPGX_SPRD = new Thread(new ThreadStart(PGX_SPRD));
                                TPGX_SPRD.Start();

                                ThreadStart PGX_LEVE = delegate
                                {
                                    PROCESS_PGX_LEVE(oReInt.Result);
                                };

                                Thread TPGX_LEVE = new Thread(new ThreadStart(PGX_LEVE));
                                TPGX_LEVE.Start();
                            }
                        }

                    }
                    else
                        oLogMsg.logMsg("Failed to manager initialized: " + oReInt.Result.ToString(), LogItemSeverity.Information);
                }


                //Load Package
                List<TRX_ACCOUNT_PKG_GET> oLstPkg;

                // Packages are keyed by PkgID and must be loaded before the account loop, which
                // looks up each account's PlanID here.
                oLstPkg = GET_CRM_PKG(oParam);

                for (int i = 0; i < oLstPkg.Count; i++)
                {
                    TRX_ACCOUNT_PKG_GET oPkg = oLstPkg[i];
                    if (!ht_User_Pkg.Contains(oPkg.PkgID))
                        ht_User_Pkg.Add(oPkg.PkgID, oPkg);
                }

                // Load Profiles
                FILTER_INFO RepFilter = new FILTER_INFO();
                // The profile fetch filters by creation date from a fixed starting point and
                // returns at most 15000 profiles, so profiles beyond that cap are not loaded into
                // the tables below.
                RepFilter.oType = FILTER_TYPE.DATE_CREADTED;
                RepFilter.dtFrom = "2024-01-01 00:00:00";
                RepFilter.MaxCount = 15000;
                RepFilter.Initial = 0;
                DateTime dt = DateTime.Now;
                dt = dt.ToUniversalTime();
                // The upper bound is the current UTC time plus one day, formatted as yyyy-MM-dd
                // HH:mm:ss. This lets profiles created up to now pass the filter even when stored
                // times run ahead of local time.
                DateTime dtTo = dt.AddDays(1);

                RepFilter.dtTo = dtTo.ToString("yyyy-MM-dd HH:mm:ss");


                TRX_PROFILE_ALL oProfileAll = GET_ADM__PROFILES(RepFilter);


                for (int i = 0; i < oProfileAll.lstProfile.Count; i++)
                {
                    TRX_PROFILE oProf = oProfileAll.lstProfile[i];
                    // The Contains checks in this loop keep the first entry for each key and skip
                    // later duplicates instead of replacing them.
                    if (!ht_User_Info.Contains(oProf.Profile))
                        ht_User_Info.Add(oProf.Profile, oProf);

                    var statusKyc = oProf.Status_KYC;

                    // A CMT_USER_INFO is built from the profile with Last and DOB left empty;
                    // these objects fill ht_All_Users, which the wallet init calls below receive.
                    CMT_USER_INFO cUser = new CMT_USER_INFO();
                    cUser.LoginID = oProf.Profile;
                    cUser.oContact = new CMT_USER_CONTACT();
                    cUser.DOB = "";
                    cUser.oContact.Phone = oProf.Phone;
                    cUser.oContact.Email = oProf.Email;
                    cUser.oAddr = new CMT_USER_ADDR();
                    cUser.oAddr.Address = oProf.Addr;
                    cUser.oAddr.City = oProf.City;
                    cUser.oAddr.State = oProf.State;
                    cUser.oAddr.Country = oProf.Country;
                    cUser.oAddr.Zipcode = oProf.ZipCode;
                    cUser.First = oProf.First;
                    cUser.Last = "";
                    cUser.ReferCode = oProf.ReferCode;
                    cUser.Status_KYC = statusKyc;
                    if (!ht_All_Users.Contains(cUser.LoginID))
                        ht_All_Users.Add(cUser.LoginID, cUser);

                    //dept tag userinfo
                    DEPT_USER_SNAP USnap = new DEPT_USER_SNAP();
                    USnap.UserID = oProf.Profile;
                    USnap.Name = oProf.First;
                    USnap.Email = oProf.Email;

                    // Only non-empty referral codes are mapped to the profile's login. When
                    // several profiles share a code, the first one loaded keeps it.
                    if (cUser.ReferCode.Length > 0)
                    {
                        if (!ht_ReferCode_Info.Contains(cUser.ReferCode))
                            ht_ReferCode_Info.Add(cUser.ReferCode, cUser.LoginID);

                    } //Commission Referal Code

                    // Every profile, including duplicates skipped above, is sent to the deposit
                    // library as a snapshot with user ID, name and email.
                    oDepositObj.ADD_USER_SNAP_SINGLE(USnap);

                }

                // These init calls run only after the profile loop has finished, so each receives
                // the complete user tables rather than a partial set.
                INITIAL_WALLET_PR_v2(ht_All_Users);
                oWalletAPI.INITIAL_WALLET_PR(ht_All_Users);
                oCommissionLib.INITIAL_USER_PROFILE_HASH(ht_User_Info);

                // Load Accounts for ProfileID


                string sQuery1 = "select Account, PlanId, Enable_Trade, [Permission],[CreatedOn],Enable_Dept, Enable_WDraw,Enable_Account, ProfileId  from tbl_User_Accounts with (nolock) ";

                // Every row of tbl_User_Accounts is loaded in one reader pass. The enable flags
                // are cast directly from integers to ENABLE_DISABLE, and the creation time is
                // converted with GET_TIMESTAMP.
                using (SqlCommand cmdProc = new SqlCommand(sQuery1, oConnection))
                {
                    using (SqlDataReader dr = cmdProc.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            TRX_PROFILE_ACCOUNT oAcc = new TRX_PROFILE_ACCOUNT();
                            oAcc.oAccount = new MQ_ACCOUNT_INFO();
                            oAcc.Account = Convert.ToInt64(dr.GetValue(0));
                            oAcc.PlanID = Convert.ToInt32(dr.GetValue(1));
                            oAcc.sTrade = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(2));
                            string sPer = Convert.ToString(dr.GetValue(3));
                            DateTime dtCrt = Convert.ToDateTime(dr.GetValue(4));
                            oAcc.cTm = GET_TIMESTAMP(dtCrt);
                            oAcc.sDept = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(5));
                            oAcc.sWDraw = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(6));
                            oAcc.sAccount = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(7));
                            long ProfileId = Convert.ToInt64(dr.GetValue(8));
                            // ProfileId is read as long but stored on the account as int; the long
                            // value is what the commission library receives.
                            oAcc.ProfileId = (int)ProfileId;

                            if (!ht_User_Accounts.Contains(oAcc.Account))
                                ht_User_Accounts.Add(oAcc.Account, oAcc);

                            // An account is linked to its profile in the commission library only
                            // when its plan was among the loaded packages. Accounts on unknown
                            // plans are still cached in ht_User_Accounts.
                            if (ht_User_Pkg.Contains(oAcc.PlanID))
                            {
                                TRX_ACCOUNT_PKG_GET opkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oAcc.PlanID];

                                //Add to Commission Library
                                oCommissionLib.ADD_PROFILE_REFER_ACCOUNT(ProfileId, oAcc.Account);
                            }

                        }
                    }
                }

                // Departments
                TRX_IN_PARAM oInParamDep = new TRX_IN_PARAM();
                oInParamDep.Reserve1 = "0";
                oInParamDep.Reserve2 = "0";
                oInParamDep.Reserve3 = "0";

                // The first set of deposit sources is added before the v2 set, so when a BankID
                // appears in both, this entry wins.
                TRX_DEPT_SOURCE_GET_ALL oGetDepSource = GET_DEPT_SOURCE(oInParamDep);
                // reading deposit sources from DB and add into ht_Dept_Info
                if (oGetDepSource.lstGet.Count > 0)
                {
                    for (int i = 0; i < oGetDepSource.lstGet.Count; i++)
                    {
                        TRX_DEPT_SOURCE_GET oTrxGetdp = oGetDepSource.lstGet[i];

                        if (!ht_Dept_Info.Contains(oTrxGetdp.BankID))
                            ht_Dept_Info.Add(oTrxGetdp.BankID, oTrxGetdp);
                    }

                }
                // and the v2 sources, as ADD_ADM_DEPT_SOURCE_v2 puts them (Reserve1 without the "_QUITO" the admin read shows)
                foreach (TRX_DEPT_ADM_SOURCE_GET oAdmGetdp in GET_ADM_DEPT_SOURCE_v2(oInParamDep).lstGet)
                {
                    TRX_DEPT_SOURCE_GET oTrxGetdp = new TRX_DEPT_SOURCE_GET();
                    oTrxGetdp.BankID = oAdmGetdp.BankID;
                    oTrxGetdp.oSource = oAdmGetdp.oSource;
                    // The last six characters of Reserve1 are cut off before caching. A Reserve1
                    // shorter than six characters makes Substring throw, which ends the whole load
                    // in the outer catch.
                    oTrxGetdp.oSource.Reserve1 = oTrxGetdp.oSource.Reserve1.Substring(0, oTrxGetdp.oSource.Reserve1.Length - 6);
                    if (!ht_Dept_Info.Contains(oTrxGetdp.BankID))
                        ht_Dept_Info.Add(oTrxGetdp.BankID, oTrxGetdp);
                }

                string sQuery2 = "Select ";

                sQuery2 = sQuery2 + " [BrokerName], [Sales_Email], [Support_Email], [Sales_Phone], [Support_Phone] ";

                sQuery2 = sQuery2 + " from tbl_Broker_Info with (nolock) ";

                using (SqlCommand cmdBroker = new SqlCommand(sQuery2, oConnection))
                {

                    using (SqlDataReader dr = cmdBroker.ExecuteReader())
                    {
                        // Only the first broker row is used, and its fields are copied only when
                        // BrokerName is not null; otherwise oBrok keeps whatever values it already
                        // held.
                        if (dr.Read())
                        {
                            // if any records found
                            if (!dr.IsDBNull(0))
                            {
                                oBrok.Brokr = Convert.ToString(dr.GetValue(0));
                                oBrok.Sales_Email = Convert.ToString(dr.GetValue(1));
                                oBrok.Support_Email = Convert.ToString(dr.GetValue(2));
                                oBrok.Sales_Phone = Convert.ToString(dr.GetValue(3));
                                oBrok.Support_Phone = Convert.ToString(dr.GetValue(4));
                            }
                        }
                    }
                }

                //Finnace Sync with MT5 on 24-Nov-2023
                ThreadStart Finance = delegate
                {
                    // The finance thread starts unconditionally after broker info is read. It uses
                    // the manager registrations and tables filled earlier.
                    PROCESS_PROC_FINANCE();
                };

                Thread TFinance = new Thread(new ThreadStart(Finance));
                TFinance.Start();

                // EC Partner set
                if (oPartnerAllow == ENABLE_DISABLE.ENABLE)
                {
                    // Partner data is loaded only when oPartnerAllow is enabled. Otherwise
                    // ht_PartnerInfo, ht_PartnerCode_Info and ht_Profile_Partner are left
                    // untouched.
                    TRX_IN_PARAM oEcParam = new TRX_IN_PARAM();
                    oEcParam.Reserve1 = "";
                    oEcParam.Reserve2 = "";

                    List<TRX_PARTNER_GET> lstGet = GET_PARTNERS(oEcParam);

                    for (int i = 0; i < lstGet.Count; i++)
                    {
                        TRX_PARTNER_GET oGet = lstGet[i];
                        if (!ht_PartnerInfo.Contains(oGet.oPartner.ExecID))
                            ht_PartnerInfo.Add(oGet.oPartner.ExecID, oGet);

                        // A partner code is indexed only when it is neither null nor empty. The
                        // first partner listed with a given code keeps it.
                        if (oGet.oPartner.Partner_Code != null)
                        {
                            if (oGet.oPartner.Partner_Code.Length > 0)
                            {
                                if (!ht_PartnerCode_Info.Contains(oGet.oPartner.Partner_Code))
                                    ht_PartnerCode_Info.Add(oGet.oPartner.Partner_Code, oGet);
                            }

                        }
                    }


                    string sQueryEC = "Select [PartnerID], [ProfileID] from tbl_EC_Partner_Clnts with (nolock) ";

                    using (SqlCommand cmdProc = new SqlCommand(sQueryEC, oConnection))
                    {
                        using (SqlDataReader dr = cmdProc.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                int PartnerID = Convert.ToInt32(dr.GetValue(0));
                                long ProfileID = Convert.ToInt64(dr.GetValue(1));

                                // Each profile maps to one partner; if a profile appears in
                                // several rows, the first row read wins.
                                if (!ht_Profile_Partner.Contains(ProfileID))
                                    ht_Profile_Partner.Add(ProfileID, PartnerID);
                            }
                        }
                    }

                }
            }
            catch (Exception Ex)
            {
                // Failures are logged at Information severity, and whatever was loaded before the
                // exception stays in the tables.
                oLogMsg.logMsg("PROCESS_UPLOAD_INITIAL(): " + Ex.Message.ToString(), LogItemSeverity.Information);
            }
        }




        /// <summary>
        /// Opens a new connection from connString and stores it in oConnection. Callers invoke it
        /// whenever the connection state is not Open.
        /// </summary>
        void InitializeDB()
        {
            try
            {
                // oConnection is assigned before Open, so if Open fails the field still holds the
                // new, unopened connection, and the next caller's state check triggers another
                // attempt.
                oConnection = new SqlConnection(connString);

                oConnection.Open();
                oLogMsg.logMsg("InitializeDB: Database connected ", LogItemSeverity.Warning);
            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("InitializeDB: " + Ex.Message.ToString(), LogItemSeverity.Error);
            }
        }

        /// <summary>
        /// Builds a 10-character string by picking each character at random from the constant set,
        /// then lower-cases it. Letters in the set that differ only by case therefore give the same
        /// output character.
        /// </summary>
        string GENERATE_REFERENCE()
        {
            const string chars = "ABghjioLupRtYuImzXn915263748";
            // A new Random is created on each call; its seed comes from the default constructor.
            var random = new Random();
            var result = new string(

                Enumerable.Repeat(chars, 10).
                 Select(s => s[random.Next(s.Length)]).ToArray());

            return result.ToLower();
        }



        /// <summary>
        /// Passes a manager registration straight through to oMT5Manager and returns its result
        /// unchanged.
        /// </summary>
        public Ret_INT INITIAL_ADD_MANAGER(MT_MANAGER_INFO oManagerObj)
        {
            Ret_INT oRet_INT = oMT5Manager.INITIAL_ADD_MANAGER(oManagerObj);

            return oRet_INT;
        }

        #region ******* EXECHUB *********

        /// <summary>
        /// Session-checked front for creating an exec master. It returns the Ret_BOOL from
        /// oExecutiveLib when the check passes, and a Ret_BOOL with Result false when the session
        /// check fails.
        /// </summary>
        public Ret_BOOL ADD_EXECH_MASTER(EXEC_DEPT_MASTER oExecMaster)
        {
            Ret_BOOL oRet_BOOL = new Ret_BOOL();

            try
            {
                // A null request returns a freshly constructed Ret_BOOL before Result is
                // explicitly set.
                if (oExecMaster == null) return oRet_BOOL;

                // The connection is reopened if needed even though the work is done by
                // oExecutiveLib, so the shared connection is open for that call.
                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                oRet_BOOL.Result = false;
                // With authentication enabled, the session behind Key must belong to the same
                // login as CreatedBy. With authentication disabled, no session check is made.
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oExecMaster.Key);

                    if (oExecMaster.CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("ADD_EXECH_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return oRet_BOOL;
                    }
                }

                // The library's returned object replaces oRet_BOOL, so its Result is what the
                // caller sees.
                oRet_BOOL = oExecutiveLib.ADD_EXECH_MASTER(oExecMaster);

            }
            catch (Exception Ex)
            {
                // If an exception is thrown before the library call finishes, the method returns
                // the Ret_BOOL built so far.
                oLogMsg.logMsg("ADD_EXECH_MASTER " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return oRet_BOOL;
        }

        /// <summary>
        /// Same session-check pattern as ADD_EXECH_MASTER, applied to a status change; CreatedBy on
        /// the request must match the session login.
        /// </summary>
        public Ret_BOOL UPDATE_EXECH_MASTER(EXEC_DEPT_MASTER_STATUS oMasterStat)
        {
            Ret_BOOL oRet_BOOL = new Ret_BOOL();

            try
            {
                if (oMasterStat == null) return oRet_BOOL;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                oRet_BOOL.Result = false;
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oMasterStat.Key);

                    if (oMasterStat.CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("UPDATE_EXECH_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return oRet_BOOL;
                    }
                }

                oRet_BOOL = oExecutiveLib.UPDATE_EXECH_MASTER(oMasterStat);

            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("UPDATE_EXECH_MASTER " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return oRet_BOOL;

        }

        /// <summary>
        /// Deletes an exec master, with ids taken from string fields: Reserve1 is the ExecID and
        /// Reserve2 is the creator's login. A null string converts to 0, and a non-numeric value
        /// throws, which the catch logs.
        /// </summary>
        public Ret_BOOL DEL_EXECH_MASTER(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet_BOOL = new Ret_BOOL();

            try
            {
                if (oParam == null) return oRet_BOOL;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                // Both ids are parsed before the authentication check, so a malformed CreatedBy
                // fails the call even when authentication is disabled.
                int ExecID = Convert.ToInt32(oParam.Reserve1);
                int CreatedBy = Convert.ToInt32(oParam.Reserve2);

                oRet_BOOL.Result = false;
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("UPDATE_EXECH_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return oRet_BOOL;
                    }
                }

                // The session key is passed on to the library along with the ExecID.
                oRet_BOOL = oExecutiveLib.DEL_EXECH_MASTER(oParam.Key,ExecID);
            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("DEL_EXECH_MASTER " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return oRet_BOOL;
        }

        /// <summary>
        /// Fetches exec masters with the same parameter layout as DEL_EXECH_MASTER. Any rejection
        /// or exception returns an empty list rather than null.
        /// </summary>
        public List<EXEC_DEPT_MASTER> GET_EXECH_MASTER(TRX_IN_PARAM oParam)
        {
            List<EXEC_DEPT_MASTER> lstExecMaster = new List<EXEC_DEPT_MASTER>();

            try
            {
                if (oParam == null) return lstExecMaster;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                int ExecID = Convert.ToInt32(oParam.Reserve1);
                int CreatedBy = Convert.ToInt32(oParam.Reserve2);

                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("GET_EXECH_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return lstExecMaster;
                    }
                }

                // The list from the library replaces the empty default only when the call returns
                // normally.
                lstExecMaster = oExecutiveLib.GET_EXECH_MASTER(oParam.Key,ExecID);
            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("GET_EXECH_MASTER " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return lstExecMaster;
        }

        #endregion

        #region ****** EXEC SUB *******

        /// <summary>
        /// Creates an exec sub-master through oExecutiveLib after the same CreatedBy-to-session
        /// login check used by the master methods.
        /// </summary>
        public Ret_BOOL ADD_EXEC_SUB_MASTER(EXEC_DEPT_MASTER_SUB oExecSub)
        {
            Ret_BOOL oRet_BOOL = new Ret_BOOL();

            try
            {
                if (oExecSub == null) return oRet_BOOL;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                oRet_BOOL.Result = false;
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oExecSub.Key);

                    if (oExecSub.CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("ADD_EXECH_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return oRet_BOOL;
                    }
                }

                oRet_BOOL = oExecutiveLib.ADD_EXEC_SUB_MASTER(oExecSub);

            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("ADD_EXEC_SUB_MASTER " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return oRet_BOOL;
        }

        /// <summary>
        /// Changes a sub-master's permissions using the same session check. A null request or a
        /// failed check returns Result false without calling the library.
        /// </summary>
        public Ret_BOOL UPDATE_EXECH_SUB_PERMIT(EXEC_SUB_PERMIT oExecStat)
        {
            
            Ret_BOOL oRet_BOOL = new Ret_BOOL();

            try
            {
                if (oExecStat == null) return oRet_BOOL;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                oRet_BOOL.Result = false;
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oExecStat.Key);

                    if (oExecStat.CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("UPDATE_EXECH_SUB_PERMIT: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return oRet_BOOL;
                    }
                }

                oRet_BOOL = oExecutiveLib.UPDATE_EXECH_SUB_PERMIT(oExecStat);

            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("UPDATE_EXECH_SUB_PERMIT " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return oRet_BOOL;
        }

        /// <summary>
        /// Deletes a sub-master. Reserve1 is ExecID, Reserve2 is SubID and Reserve3 is the
        /// creator's login, so the creator sits in a different field here than in the master
        /// methods.
        /// </summary>
        public Ret_BOOL DEL_EXECH_SUB_MASTER(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRet_BOOL = new Ret_BOOL();

            try
            {
                if (oParam == null) return oRet_BOOL;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                // All three ids are parsed before the authentication check, so a malformed value
                // in any of them ends the call in the catch.
                int ExecID = Convert.ToInt32(oParam.Reserve1);
                int SubID = Convert.ToInt32(oParam.Reserve2);
                int CreatedBy = Convert.ToInt32(oParam.Reserve3);

                oRet_BOOL.Result = false;
                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("DEL_EXECH_SUB_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return oRet_BOOL;
                    }
                }

                oRet_BOOL = oExecutiveLib.DEL_EXECH_SUB_MASTER(oParam.Key,ExecID, SubID);
            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("DEL_EXECH_SUB_MASTER " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return oRet_BOOL;
        }

        /// <summary>
        /// Fetches sub-masters for an ExecID and SubID with the same three-field layout as
        /// DEL_EXECH_SUB_MASTER. Any rejection or exception returns an empty list.
        /// </summary>
        public List<EXEC_DEPT_MASTER_SUB> GET_EXECH_SUB_MASTER(TRX_IN_PARAM oParam)
        {
            List<EXEC_DEPT_MASTER_SUB> lstExecSub = new List<EXEC_DEPT_MASTER_SUB>();

            try
            {
                if (oParam == null) return lstExecSub;

                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                int ExecID = Convert.ToInt32(oParam.Reserve1);
                int SubID = Convert.ToInt32(oParam.Reserve2);
                int CreatedBy = Convert.ToInt32(oParam.Reserve3);

                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oRetSes = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (CreatedBy != oRetSes.Login)
                    {
                        oLogMsg.logMsg("GET_EXECH_SUB_MASTER: Invalid sesson #" + oRetSes.Login.ToString(), LogItemSeverity.Error);
                        return lstExecSub;
                    }
                }
                
                // The session key and both ids are forwarded; the library's list becomes the
                // result.
                lstExecSub = oExecutiveLib.GET_EXECH_SUB_MASTER(oParam.Key,ExecID, SubID);

            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("GET_EXECH_SUB_MASTER: " + Ex.Message.ToString(), LogItemSeverity.Error);
            }

            return lstExecSub;
        }

        #endregion
    }
}
