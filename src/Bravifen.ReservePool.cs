/*
 * Keeps a pool of pre-created reserve trading accounts filled, applies profile data to reserve
 * accounts that have been put to use, and retries deposits and withdrawals that the server
 * rejected. PROCESS_PROC_USERS_DW loops forever, with a five-minute pause between passes. Each
 * pass replays Status 1 rows of tbl_Reserve_Finance, pushes Status 2 rows of tbl_Reserve_Account
 * to oMT5Manager, then creates accounts until ten rows have Status 1. a_USER_TRANS_DEPOSIT and
 * a_USER_TRANS_WDRAW call oMT5Manager directly and queue the request through MAKE_RESERVE_FINANCE
 * when no ticket comes back, so the loop picks it up. All methods share oConnection, oSettings,
 * ht_User_Pkg and ht_User_Accounts.
 */
using System;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Data;
using System.Threading;
using System.Collections.Generic;
using System.Security.Cryptography;

using LoggerNxLib;
using StructNxLib;
using StructCRMLib;
using MT5ManagerAPI;
using WalletAPI;
using AuthenticationAPI;
using VerificationAPI;
using ExecutiveLib;
using DepositLib;
using UserKYCAPI;
using MailerNxLib;
using CommissionLib;
using GenerateRefLib;
using SupportTicketNxLib;
using MessageNxLib;
using CoupanNx;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Never returns, so it has to run on its own thread. Before the loop it takes the group
        /// and manager index for new reserve accounts from the default plan. If that plan is not
        /// usable, it falls back to a plan id read from tbl_AccountPkg. The setup queries sit
        /// outside any try block, so an exception there ends the method. Inside the loop, an
        /// exception only ends the current pass.
        /// </summary>
        private void PROCESS_PROC_USERS_DW()
        {

            // Target count of unused (Status 1) rows in tbl_Reserve_Account. The refill loop near
            // the end of each pass creates accounts until the count reaches this value.
            int PoolSize = 10;
            
            // Group and Idx stay "" and 0 unless the default plan is cached in ht_User_Pkg with
            // PkgID > 0. Idx 0 is what sends setup into the fallback branch below.
            string Group = "";
            int Idx = 0;
            if (ht_User_Pkg.Contains(oSettings.DefPlaNid))
            {
                TRX_ACCOUNT_PKG_GET oPlan = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oSettings.DefPlaNid];
                if (oPlan.PkgID > 0)
                {
                    Group = oPlan.oPkg.Group;
                    Idx = oPlan.oPkg.Manager;
                }
            }
            // TotalAcc counts tbl_AccountPkg rows for the default plan id. It is queried only when
            // Idx > 0, so with Idx 0 it stays 0 and the fallback runs anyway.
            int TotalAcc = 0;
            if ( Idx > 0 )
            {
                string GetAcc = "select count(*) from tbl_AccountPkg with (nolock) where AccountPlanId = @Account ";
                using (SqlCommand cmd = new SqlCommand(GetAcc, oConnection))
                {
                    cmd.Parameters.Add("@Account", oSettings.DefPlaNid);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                                TotalAcc = Convert.ToInt32(dr.GetValue(0));
                        }
                    }

                }

            }
            // Fallback takes the first AccountPlanId the query returns. The query has no ORDER BY,
            // so which row comes first is up to the server. The id is written back as DefPlanID
            // and Group/Idx are reloaded from the cache. If tbl_AccountPkg is empty, DefPlaNid
            // keeps its old value and that value is written back. If the chosen plan is not cached
            // either, new reserve accounts are requested with Group "" and Idx 0.
            if (Idx <= 0 || TotalAcc == 0 )
            {
                string GetFAcc = "select top 1 AccountPlanId from tbl_AccountPkg with (nolock) ";
                using (SqlCommand cmd = new SqlCommand(GetFAcc, oConnection))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                                oSettings.DefPlaNid = Convert.ToInt32(dr.GetValue(0));
                        }
                    }
                }
                // Persists whichever id DefPlaNid now holds, so tbl_Settings matches the in-memory
                // setting used by a_CREATE_ACCOUNT.
                string cmdStr = "Update tbl_Settings set DefPlanID = " + oSettings.DefPlaNid.ToString();
                using (SqlCommand cmd = new SqlCommand(cmdStr, oConnection))
                {
                    cmd.ExecuteNonQuery();
                    if (ht_User_Pkg.Contains(oSettings.DefPlaNid))
                    {
                        TRX_ACCOUNT_PKG_GET oPlan = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oSettings.DefPlaNid];
                        if (oPlan.PkgID > 0)
                        {
                            Group = oPlan.oPkg.Group;
                            Idx = oPlan.oPkg.Manager;

                        }
                    }
                }
            }


            // 5 * 60 * 1000 = 300000 ms, the pause after every pass, including passes that hit an
            // exception.
            int Sleep_Time = 5 * 60 * 1000;

            while (1 > 0)
            {
                try
                {


                    // The connection is checked at the start of each pass. The helper methods that
                    // skip this check rely on it having been done here.
                    if (oConnection.State != ConnectionState.Open)
                        InitializeDB();
                    
                    //check the reserve
                    List<TRX_RESERVE_FINANCE> olist = GET_RESERVE_PENDING_FINANCE();
                    // Each queued request is replayed with the manager index of the default plan,
                    // not the plan of the account named in the request. If the default plan is not
                    // cached or has PkgID <= 0, the request is left untouched for a later pass.
                    for (int i = 0; i < olist.Count; i++)
                    {
                        TRX_RESERVE_FINANCE oFinance = olist[i];
                        if (ht_User_Pkg.Contains(oSettings.DefPlaNid))
                        {
                            TRX_ACCOUNT_PKG_GET oPlan = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oSettings.DefPlaNid];
                            if (oPlan.PkgID > 0)
                            {

                                // Type 1 is replayed as a deposit and type 2 as a withdrawal. Any
                                // other type makes no server call, so res keeps the freshly
                                // constructed receipt.
                                TRANS_RECEIPT res = new TRANS_RECEIPT();


                                if (oFinance.Dept_Wdraw == 1)
                                    res = oMT5Manager.MAKE_DEPOIST_BALANCE(oFinance.Account, oFinance.Amt, oFinance.Comment, oPlan.oPkg.Manager);
                                if (oFinance.Dept_Wdraw == 2)
                                    res = oMT5Manager.MAKE_WITHDRAW_BALANCE(oFinance.Account, oFinance.Amt, oFinance.Comment, oPlan.oPkg.Manager);
                                // A positive ticket means the server applied the operation. The
                                // queue row is deleted so it is not replayed again.
                                if ( res.Ticket > 0 )
                                {
                                    DELETE_RESERVE_PENDING_FINANCE( oFinance.ReqID);
                                }
                                else
                                {
                                    // Attempt comes from the stored row, and MAKE_RESERVE_FINANCE
                                    // stores 1 when it queues a request. Tracing one request:
                                    // stored 1 becomes 2, which is below 6, so the count is
                                    // written as 2. Stored 2, 3 and 4 go the same way. At stored 5
                                    // the local value reaches 6, so Status is set to 2 instead.
                                    // GET_RESERVE_PENDING_FINANCE no longer returns the row after
                                    // that, which makes five replays at most after the first
                                    // direct call.
                                    oFinance.Attempt = oFinance.Attempt + 1;
                                    if (oFinance.Attempt < 6)
                                        UPDATE_RESERVE_FINANCE_COUNT(oFinance.ReqID);
                                    else
                                        UPDATE_RESERVE_FINANCE( 2 , oFinance.ReqID);
                                }
                            }
                        }

                    }

                    //count the unused reserve accounts
                    int PendingAct = 0;
                    // PendingAct counts unused reserve accounts. The assignment step below only
                    // deletes Status 2 rows, so this count still holds when the refill loop uses
                    // it.
                    string GetRes = "Select count(*) from tbl_Reserve_Account with (nolock) where [Status] = 1 ";
                    using (SqlCommand cmd = new SqlCommand(GetRes, oConnection))
                    {
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                if (!dr.IsDBNull(0))
                                    PendingAct = Convert.ToInt32(dr.GetValue(0));
                                
                            }
                        }

                    }
                    
                    // Status 2 rows are accounts that ADD_ACCOUNT_RESERVE switched to use mode
                    // with a plan and profile data. A row whose PlanID is not cached is skipped. A
                    // row whose edit fails is kept. Both stay in the table and are retried on the
                    // next pass.
                    List<TRX_RESERVE_ACCOUNT> olistAccount = GET_ACCOUNT_RESERVE_ALL();
                    for ( int i = 0; i < olistAccount.Count; i++)
                    {
                        TRX_RESERVE_ACCOUNT oAct = olistAccount[i];
                        if ( ht_User_Pkg.Contains( oAct.PlanID ) )
                        {
                            TRX_ACCOUNT_PKG_GET oPlan = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oAct.PlanID];
                            // The manager index sent with the edit comes from the account's own
                            // plan, and the same index is reused for the follow-up calls.
                            MT_USER_EDIT oUser = new MT_USER_EDIT();
                            oUser.AC = oAct.Account;
                            oUser.NF = oAct.First;
                            oUser.NL = oAct.Last;
                            oUser.LV = oAct.Leverage;
                            oUser.P = oAct.Phone;
                            oUser.Z = oAct.ZipCode;
                            oUser.C = oAct.City;
                            oUser.S = oAct.State;
                            oUser.A = oAct.Addr;
                            oUser.CY = oAct.Country;
                            oUser.E = oAct.Email;
                            oUser.MI = oPlan.oPkg.Manager;
                            Ret_BOOL resp = oMT5Manager.EDIT_USER_FINO(oUser);
                            // Leverage, group and the optional initial balance are applied only
                            // after the edit succeeds. The row is deleted whatever those three
                            // calls return, so they are not repeated on later passes.
                            if ( resp.Result == true )
                            {
                                oMT5Manager.CHANGE_LEVERAGE( oAct.Account , oAct.Leverage, oUser.MI);
                                oMT5Manager.CHANGE_GROUP(oAct.Account, oPlan.oPkg.Group, oUser.MI);
                                // Only a positive stored balance is deposited. Zero or a negative
                                // value skips the deposit.
                                if (oAct.Bal > 0)
                                    oMT5Manager.MAKE_DEPOIST_BALANCE(oAct.Account, oAct.Bal, "Initial deposit - demo", oUser.MI);
                                DEL_ACCOUNT_RESERVE(oAct.Account);
                            }

                        }
                    }

                    //add to poolsize
                    while (PendingAct < PoolSize)
                    {
                        MT_USER_INFO_BASIC oInfo = new MT_USER_INFO_BASIC();
                        oInfo.First = "Reserve";
                        oInfo.Last = "";
                        oInfo.Phone = "Reserve";
                        oInfo.EmailID = "Reserve";
                        // The series number is pre-incremented in memory before the request, so a
                        // failed creation still uses up that number. It is written to tbl_Settings
                        // only after the server returns an account.
                        oInfo.MTAccount = ++oSettings.SeriesACC;
                        // Idx and Group were fixed during setup. They are not refreshed inside the
                        // loop, even if the default plan changes later.
                        oInfo.ManagerIndex = Idx;
                        oInfo.GroupName = Group;
                        oLogMsg.logMsg("PROCESS_PROC_USERS_DW: Account " + Idx.ToString() + "," + Group, LogItemSeverity.INFORMATIONAL);
                        MT_USER_CREDENTIALS resp = oMT5Manager.ADD_USER_BASIC(oInfo);
                        // A positive returned account number is taken as success.
                        if (resp.MT4Account > 0)
                        {
                            // Stores the requested number (oInfo.MTAccount), not the number the
                            // server returned, as the new AccountSeries.
                            string Update = "Update tbl_Settings set AccountSeries = " + oInfo.MTAccount.ToString();
                            using (SqlCommand cmd = new SqlCommand(Update, oConnection))
                                cmd.ExecuteNonQuery();

                            // The new row carries the placeholder profile values, balance 0 and
                            // PlanID 0. Because this account number is not yet in the table,
                            // ADD_ACCOUNT_RESERVE inserts it with Status 1 together with both
                            // passwords.
                            TRX_RESERVE_ACCOUNT oAccount = new TRX_RESERVE_ACCOUNT();
                            oAccount.Account = resp.MT4Account;
                            oAccount.Pass = resp.Master_Pwd;
                            oAccount.PassInv = resp.Investor_Pwd;
                            oAccount.First = oInfo.First;
                            oAccount.Last = oInfo.Last;
                            oAccount.Phone = oInfo.Phone;
                            oAccount.Email = oInfo.EmailID;
                            oAccount.Bal = 0;
                            oAccount.Addr = "";
                            oAccount.City = "";
                            oAccount.Country = "";
                            oAccount.State = "";
                            oAccount.ZipCode = "";
                            oAccount.PlanID = 0;

                            // If the insert fails, the server account already exists but no
                            // reserve row records it. The loop stops without raising PendingAct.
                            Ret_BOOL Res = ADD_ACCOUNT_RESERVE(oAccount);
                            if (Res.Result == false)
                            {
                                oLogMsg.logMsg("PROCESS_PROC_USERS: Failed to add to account ", LogItemSeverity.ERROR);
                                break;
                            }
                            else
                                PendingAct++;

                        }
                        else
                        {
                            oLogMsg.logMsg("PROCESS_PROC_USERS_DW: Failed to open an account req #" + oInfo.MTAccount.ToString() + " " + Group, LogItemSeverity.ERROR);
                            break;
                        }

                        // Spaces out consecutive account creations by two seconds.
                        Thread.Sleep(2000);
                    }


                }
                catch (Exception ex)
                {
                    // Logs the error and falls through to the sleep, so the next pass still runs.
                    oLogMsg.logMsg("PROCESS_PROC_USERS " + ex.Message.ToString(), LogItemSeverity.ERROR);
                }
                
                Thread.Sleep(Sleep_Time);

            }

        }

        /// <summary>
        /// Deletes the reserve row for one account number. Result is true whenever the statement
        /// runs, even if no row matched, because the affected-row count is not checked. It is false
        /// only when an exception is caught.
        /// </summary>
        private Ret_BOOL DEL_ACCOUNT_RESERVE(long Account )
        {
            Ret_BOOL SRet = new Ret_BOOL();
            SRet.Result = false;
            try
            {
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                string Chk = "delete from tbl_Reserve_Account where [Account] = @Account ";
                using (SqlCommand cmd = new SqlCommand(Chk, oConnection))
                {
                    cmd.Parameters.Add("@Account", Account);
                    
                    cmd.ExecuteNonQuery();
                    SRet.Result = true;
                    SRet.MSG_USER = "Reserve account deleted ";

                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_ACCOUNT_RESERVE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SRet;
        }

        /// <summary>
        /// Returns every Status 2 reserve row with plan, leverage, balance and profile fields.
        /// Convert.ToString turns a NULL text column into "". A NULL in a numeric column makes
        /// Convert throw. The exception is logged and the rows read so far are returned.
        /// </summary>
        private List<TRX_RESERVE_ACCOUNT> GET_ACCOUNT_RESERVE_ALL()
        {
            List<TRX_RESERVE_ACCOUNT> olist = new List<TRX_RESERVE_ACCOUNT>();


            try
            {
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();


                string GetBest = "Select [Account], [Password], [PasswordInvs], [PlanID], [Leverage], [Balance], [First], [Last], [Email], [Addr], [City], [State], [Country], [Phone] " + 
                    "from tbl_Reserve_Account with (nolock) where [Status] = 2";

                using (SqlCommand cmd = new SqlCommand(GetBest, oConnection))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            TRX_RESERVE_ACCOUNT oAccount = new TRX_RESERVE_ACCOUNT();
                            oAccount.Account = Convert.ToInt64( dr.GetValue(0) );             
                            oAccount.Pass = Convert.ToString( dr.GetValue(1) );
                            oAccount.PassInv = Convert.ToString(dr.GetValue(2));
                            oAccount.PlanID = Convert.ToInt32(dr.GetValue(3));
                            oAccount.Leverage = Convert.ToInt32(dr.GetValue(4));
                            oAccount.Bal = Convert.ToDouble(dr.GetValue(5));
                            oAccount.First = Convert.ToString( dr.GetValue(6) );
                            oAccount.Last = Convert.ToString(dr.GetValue(7));
                            oAccount.Email = Convert.ToString(dr.GetValue(8));
                            oAccount.Addr = Convert.ToString( dr.GetValue(9));
                            oAccount.City = Convert.ToString(dr.GetValue(10));
                            oAccount.State = Convert.ToString(dr.GetValue(11));
                            oAccount.Country = Convert.ToString( dr.GetValue(12) );
                            oAccount.Phone = Convert.ToString( dr.GetValue(13) );
                            olist.Add(oAccount);

                        }

                    }
                }





            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ACCOUNT_RESERVE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return olist;
        }

        /// <summary>
        /// Reads the credentials of the lowest-numbered unused (Status 1) reserve account. It only
        /// reads, so the row keeps Status 1. With no such row, or on error, the returned object is
        /// left as constructed.
        /// </summary>
        private MT_USER_CREDENTIALS GET_ACCOUNT_RESERVE()
        {
            MT_USER_CREDENTIALS SResp = new MT_USER_CREDENTIALS();

            try
            {
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                string GetBest = "Select [Account], [Password], [PasswordInvs] from tbl_Reserve_Account with (nolock) where [Status] = 1 order by [Account] asc";

                using (SqlCommand cmd = new SqlCommand(GetBest, oConnection))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if ( dr.Read() )
                        {
                            SResp.MT4Account = Convert.ToInt64( dr.GetValue(0) );
                            SResp.Master_Pwd = Convert.ToString( dr.GetValue(1) );
                            SResp.Investor_Pwd = Convert.ToString(dr.GetValue(2));

                            

                        }

                    }
                }





            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ACCOUNT_RESERVE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return SResp;
        }

        /// <summary>
        /// Upsert keyed on account number. An unknown account is inserted as a reserve row (Status
        /// 1) with its passwords. A known account is switched to use mode (Status 2) with plan,
        /// leverage, balance and profile data, and its stored passwords are left untouched. A null
        /// argument returns Result false without touching the database.
        /// </summary>
        private Ret_BOOL ADD_ACCOUNT_RESERVE(TRX_RESERVE_ACCOUNT oAccount)
        {
            Ret_BOOL SRet = new Ret_BOOL();
            SRet.Result = false;
            try
            {
                if (oAccount == null)
                    return SRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                // The count decides between insert and update. Any count above 0 takes the update
                // path.
                int Exists = 0;
                string Chk = "Select count(*) from tbl_Reserve_Account with (nolock) where [Account] = @Account ";
                using (SqlCommand cmd = new SqlCommand(Chk, oConnection))
                {
                    cmd.Parameters.Add("@Account", oAccount.Account);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                                Exists = Convert.ToInt32(dr.GetValue(0));

                        }
                    }
                }
                // Status starts at 1 for the insert path and is changed to 2 only when the account
                // already exists.
                int Status = 1;
                ///1 - Reserve Account 2 - use Account 
                string adStr = " Insert into tbl_Reserve_Account ([Account], [Password], [PasswordInvs], [Status], [PlanID], [Leverage], [Balance], [First], [Last], [Email], [Addr], [City], [State], [Country], [Phone]) values (";
                adStr += " @Account, @Password, @PasswordInvs, @Status, @PlanID, @Leverage, @Balance, @First, @Last, @Email, @Addr, @City, @State, @Country, @Phone ) ";

                if ( Exists > 0 )
                {
                    Status = 2;// use mode
                    adStr  = "Update tbl_Reserve_Account set [Status] = @Status, [Leverage] = @Leverage, [Balance] = @Balance, [First] = @First, [Last] = @Last, [Email] = @Email, [Addr] = @Addr, " ;
                    adStr += " [City] = @City, [State] = @State, [Country] = @Country, [Phone] = @Phone , [PlanID] = @Plan where [Account] = @Account ";
                }


                using (SqlCommand cmd = new SqlCommand(adStr, oConnection))
                {
                    cmd.Parameters.Add("@Account", oAccount.Account);
                    // The password parameters are bound only for the insert, because only the
                    // insert text references them.
                    if (Status == 1)
                    {
                        cmd.Parameters.Add("@Password", oAccount.Pass);
                        cmd.Parameters.Add("@PasswordInvs", oAccount.PassInv);
                    }
                    cmd.Parameters.Add("@Status", Status);
                    cmd.Parameters.Add("@PlanID", oAccount.PlanID);
                    cmd.Parameters.Add("@Leverage", oAccount.Leverage);
                    cmd.Parameters.Add("@Balance", oAccount.Bal);
                    cmd.Parameters.Add("@First", oAccount.First);
                    cmd.Parameters.Add("@Last", oAccount.Last);
                    cmd.Parameters.Add("@Email", oAccount.Email);
                    cmd.Parameters.Add("@Phone", oAccount.Phone);
                    cmd.Parameters.Add("@Plan", oAccount.PlanID);
                    cmd.Parameters.Add("@Addr", oAccount.Addr);
                    cmd.Parameters.Add("@City", oAccount.City);
                    cmd.Parameters.Add("@Country", oAccount.Country);
                    cmd.Parameters.Add("@State", oAccount.State);
                    cmd.ExecuteNonQuery();
                    SRet.Result = true;
                    SRet.MSG_USER = "Reserve account added";

                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_ACCOUNT_RESERVE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SRet;
        }

        /// <summary>
        /// Sets the Status of one queued finance request. The retry loop passes 2 to stop further
        /// replays, since only Status 1 rows are read. Result is false only when an exception is
        /// caught.
        /// </summary>
        private Ret_BOOL UPDATE_RESERVE_FINANCE( int Status , long ReqID)
        {
            Ret_BOOL SRet = new Ret_BOOL();
            SRet.Result = false;
            try
            {
                string cmdStr = "Update tbl_Reserve_Finance set [Status] = " + Status.ToString() + " where ReqID = " + ReqID.ToString() ;
                using (SqlCommand cmd = new SqlCommand(cmdStr, oConnection))
                {
                    cmd.ExecuteNonQuery();
                    SRet.Result = true;
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("UPDATE_RESERVE_FINANCE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SRet;
        }
        /// <summary>
        /// Increments the stored attempt count of one request. It rereads the value from the table
        /// rather than trusting the caller's object. A missing row or NULL is read as 0, so 1 would
        /// be written. For a missing row the update matches nothing.
        /// </summary>
        private Ret_BOOL UPDATE_RESERVE_FINANCE_COUNT( long ReqID)
        {
            Ret_BOOL SRet = new Ret_BOOL();
            SRet.Result = false;
            try
            {
                string cmdE = "Select [Attempt] from tbl_Reserve_Finance with (nolock) where ReqID = " + ReqID.ToString();
                int Attempt = 0;
                using (SqlCommand cmd = new SqlCommand(cmdE, oConnection))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                                Attempt = Convert.ToInt32(dr.GetValue(0));
                        }
                    }
                }

                // The increment happens after the read, so a stored 3 becomes 4.
                Attempt++;
                string cmdStr = "Update tbl_Reserve_Finance set [Attempt] = " + Attempt.ToString() + " where ReqID = " + ReqID.ToString();
                using (SqlCommand cmd = new SqlCommand(cmdStr, oConnection))
                {
                    cmd.ExecuteNonQuery();
                    SRet.Result = true;
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("UPDATE_RESERVE_FINANCE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SRet;
        }
        /// <summary>
        /// Removes a queued finance request once it has been applied. Result is true whenever the
        /// statement runs without an exception.
        /// </summary>
        private Ret_BOOL DELETE_RESERVE_PENDING_FINANCE(long ReqID)
        {
            Ret_BOOL SRet = new Ret_BOOL();
            SRet.Result = false;
            try
            {
                string cmdStr = "delete from tbl_Reserve_Finance where ReqID = " + ReqID.ToString();
                using (SqlCommand cmd = new SqlCommand(cmdStr, oConnection))
                {
                    cmd.ExecuteNonQuery();
                    SRet.Result = true;
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DELETE_RESERVE_PENDING_FINANCE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SRet;
        }


        /// <summary>
        /// Returns all Status 1 finance requests. Rows with a NULL account are skipped. The Type
        /// column becomes Dept_Wdraw, which the loop reads as 1 for deposit and 2 for withdrawal.
        /// On error, the requests read so far are returned.
        /// </summary>
        private List<TRX_RESERVE_FINANCE> GET_RESERVE_PENDING_FINANCE()
        {
            List<TRX_RESERVE_FINANCE> olist = new List<TRX_RESERVE_FINANCE>();
            
            try
            {
                string cmdStr = "Select [Account], [Amount], [Type], [Comment], ReqID, [Attempt] from tbl_Reserve_Finance with (nolock) where [Status] = 1 ";
                
                using (SqlCommand cmd = new SqlCommand(cmdStr, oConnection))
                {
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                TRX_RESERVE_FINANCE oFinance = new TRX_RESERVE_FINANCE();

                                oFinance.Account = Convert.ToInt64(dr.GetValue(0));
                                oFinance.Amt = Convert.ToDouble(dr.GetValue(1));
                                oFinance.Dept_Wdraw = Convert.ToInt32(dr.GetValue(2));
                                oFinance.Comment = Convert.ToString(dr.GetValue(3));
                                oFinance.ReqID = Convert.ToInt64(dr.GetValue(4));
                                oFinance.Attempt = Convert.ToInt32(dr.GetValue(5));


                                olist.Add(oFinance);
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_RESERVE_PENDING_FINANCE " + ex.Message.ToString(), LogItemSeverity.ERROR);

            }

            return olist;

        }

        /// <summary>
        /// Queues a deposit or withdrawal for retry, but only if the account appears in
        /// tbl_User_Accounts. The row is stored with Status 1 and Attempt 1 whatever the caller's
        /// object holds. Result is the new row's identity, or -1 when the account is unknown or an
        /// exception occurs.
        /// </summary>
        private Ret_BIGINT MAKE_RESERVE_FINANCE(TRX_RESERVE_FINANCE oFinance)
        {
            Ret_BIGINT Ret = new Ret_BIGINT();
            Ret.Result = -1;
            try
            {
                //first check whether the account exists 
                int Yes = 0;
                string Chk = "Select count(*) from tbl_User_Accounts with (nolock) where [Account] = @Account ";
                using (SqlCommand cmd = new SqlCommand(Chk, oConnection))
                {
                    cmd.Parameters.Add("@Account", oFinance.Account);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                                Yes = Convert.ToInt32(dr.GetValue(0));
                        }
                    }
                }

                if (Yes > 0)
                {
                    // The queue timestamp is stored in UTC.
                    DateTime T = DateTime.Now.ToUniversalTime();
                    int Status = 1;
                    int Attempt = 1;

                    string cmdStr = "Insert into tbl_Reserve_Finance ([Account], [Amount], [Type], [Status], [Comment], [Datetime], [Attempt] ) values (@Acount, @Amount, @Type, @Status, @Comment, @Timestamp, @Attempt)" +
                                     "; SELECT @@IDENTITY as UserId";
                        
                    using (SqlCommand cmd = new SqlCommand(cmdStr, oConnection))
                    {

                        cmd.Parameters.Add("@Attempt", Attempt);
                        cmd.Parameters.Add("@Acount", oFinance.Account );
                        cmd.Parameters.Add("@Amount", oFinance.Amt );
                        cmd.Parameters.Add("@Type", oFinance.Dept_Wdraw );
                            
                        cmd.Parameters.Add("@Status", Status);
                        cmd.Parameters.Add("@Comment", oFinance.Comment ?? "");
                        cmd.Parameters.Add("@Timestamp", T);
                        // The INSERT yields no result set, so ExecuteScalar returns the value of
                        // the trailing SELECT, which is the identity just generated.
                        object id = cmd.ExecuteScalar();
                        Ret.Result = Convert.ToInt64(id);
                    }
                    
                }
                else
                    Ret.MSG_USER = "Account does not exists ";
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("MAKE_RESERVE_FINANCE " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return Ret;
        }

        /// <summary>
        /// Deposits through the manager index of the account's own plan. Both the account and its
        /// plan must be cached, otherwise ERR_MSG explains which one is missing. On a non-positive
        /// ticket the request is queued for the retry loop, and the caller still receives the
        /// failed receipt. The queueing result is not reported. A null request returns an empty
        /// receipt.
        /// </summary>
        public TRANS_RECEIPT a_USER_TRANS_DEPOSIT(TRX_API_DW_TRANS oTrans)
        {
            TRANS_RECEIPT SResponse = new TRANS_RECEIPT();


            try
            {
                if (oTrans == null)
                    return SResponse;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                
                if (ht_User_Accounts.Contains(oTrans.Account))
                {

                        TRX_PROFILE_ACCOUNT oAc = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[oTrans.Account];
                        if ( ht_User_Pkg.Contains(oAc.PlanID))
                        {
                            TRX_ACCOUNT_PKG_GET oPlan = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oAc.PlanID];
                            int Idx = oPlan.oPkg.Manager;
                            SResponse = oMT5Manager.MAKE_DEPOIST_BALANCE(oTrans.Account, oTrans.Amt, oTrans.Comm , Idx );
                            if ( SResponse.Ticket <= 0 )
                            {
                                TRX_RESERVE_FINANCE oFinance = new TRX_RESERVE_FINANCE();
                                oFinance.Account = oTrans.Account;
                                oFinance.Amt = oTrans.Amt;
                                oFinance.Comment = oTrans.Comm;
                                oFinance.Dept_Wdraw = 1;
                                oFinance.Status = 1;
                                MAKE_RESERVE_FINANCE(oFinance);
                            }

                        }
                        else
                            SResponse.ERR_MSG = "Account assigned plan is invalid ";
                }
                else
                {
                    SResponse.ERR_MSG = "No such account exists ";
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("a_USER_TRANS_DEPOSIT " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return SResponse;
        }
        /// <summary>
        /// Same flow as the deposit method, but it withdraws and queues the failure with type 2, so
        /// the retry loop replays it through MAKE_WITHDRAW_BALANCE.
        /// </summary>
        public TRANS_RECEIPT a_USER_TRANS_WDRAW(TRX_API_DW_TRANS oTrans)
        {
            TRANS_RECEIPT SResponse = new TRANS_RECEIPT();


            try
            {
                if (oTrans == null)
                    return SResponse;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                

                if (ht_User_Accounts.Contains(oTrans.Account))
                {
                    
                    TRX_PROFILE_ACCOUNT oAc = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[oTrans.Account];
                    if (ht_User_Pkg.Contains(oAc.PlanID))
                    {
                        TRX_ACCOUNT_PKG_GET oPlan = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oAc.PlanID];
                        int Idx = oPlan.oPkg.Manager;
                        SResponse = oMT5Manager.MAKE_WITHDRAW_BALANCE(oTrans.Account, oTrans.Amt, oTrans.Comm, Idx);

                        if ( SResponse.Ticket <= 0 )
                        {
                            TRX_RESERVE_FINANCE oFinance = new TRX_RESERVE_FINANCE();
                            oFinance.Account = oTrans.Account;
                            oFinance.Amt = oTrans.Amt;
                            oFinance.Comment = oTrans.Comm;
                            oFinance.Dept_Wdraw = 2;
                            oFinance.Status = 1;
                            MAKE_RESERVE_FINANCE(oFinance);
                        }
                    }
                    else
                        SResponse.ERR_MSG = "Account assigned plan is invalid ";
                }
                else
                {
                    SResponse.ERR_MSG = "No such account exists ";
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("a_USER_TRANS_WDRAW " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return SResponse;
        }

        /// <summary>
        /// Creates a profile, opens an account on the current default plan with the requested
        /// leverage and zero demo balance, then forces the profile to an approved state. The
        /// approval update runs whether or not OPEN_ACCOUNT returned an account. Exceptions are
        /// logged, and whatever SResponse holds by then is returned.
        /// </summary>
        public MT_USER_CREDENTIALS a_CREATE_ACCOUNT(TRX_API_SIGNUP oSignup)
        {
            MT_USER_CREDENTIALS SResponse = new MT_USER_CREDENTIALS();
            try
            {


                if (oSignup == null)
                    return SResponse;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                TRX_USER_SIGNUP oUser = new TRX_USER_SIGNUP();
                oUser.AgentCode = "";
                oUser.Country = oSignup.Country;
                oUser.Email = oSignup.Email;
                // Name takes precedence over First. When both are null, First is not assigned.
                // Last is always "".
                if (oSignup.Name == null)
                {
                    if (oSignup.First != null)
                        oUser.First = oSignup.First;
                    oUser.Last = "";

                }
                else
                {
                    oUser.First = oSignup.Name;
                    oUser.Last = "";
                }
                oUser.Phone = oSignup.Phone;

                TRX_USER_SIGNUP_RET Ret = MAKE_USER_SIGNUP(oUser);
                // A profile id of 0 or less means signup failed, so no account is opened.
                if (Ret.Profile > 0)
                {
                    TRX_OPEN_ACCOUNT oAcCheck = new TRX_OPEN_ACCOUNT();
                    oAcCheck.Profile = (int)Ret.Profile;
                    oAcCheck.Plan = oSettings.DefPlaNid;
                    oAcCheck.Leverage = oSignup.Leverage;
                    oAcCheck.Balance_DM = 0;
                    SResponse = OPEN_ACCOUNT(oAcCheck);

                    //Override the profile 
                    TRX_USER_STATUS oStatus = new TRX_USER_STATUS();
                    oStatus.LoginID = oAcCheck.Profile;
                    oStatus.Status_KYC = STATUS.APPROVED;
                    oStatus.Status_Login = STATUS.APPROVED;

                    // Writes fixed values: login and KYC status 2 and stage 6. Only
                    // oStatus.LoginID is taken from oStatus for this statement.
                    string Update = "Update tbl_Users set [Status_Login] = 2 , Status_KYC = 2, Stage = 6 where [ProfileId] = @ProfileID ";
                    using (SqlCommand cmd = new SqlCommand(Update, oConnection))
                    {
                        cmd.Parameters.Add("@ProfileID", oStatus.LoginID);
                        cmd.ExecuteNonQuery();
                        oLogMsg.logMsg("a_CREATE_ACCOUNT: Profile updated for " + oStatus.LoginID.ToString(), LogItemSeverity.INFORMATIONAL);

                    }

                }

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("a_CREATE_ACCOUNT " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SResponse;
        }

        /// <summary>
        /// Thin wrapper with no null check or try block, so exceptions from the lookup reach the
        /// caller.
        /// </summary>
        public MQ_ACCOUNT_INFO a_GET_ACCOUNT_INFO(TRX_ACCOUNT_INFO oAccount)
        {
            return GET_USR_ACCOUNT_INFO(oAccount.Account);
        }
        /// <summary>
        /// Writes the UTC start time to the console and delegates to a_CREATE_ACCOUNT. Its own try
        /// block covers only the reconnect and logging, because a_CREATE_ACCOUNT catches its own
        /// errors.
        /// </summary>
        public MT_USER_CREDENTIALS a_MAKE_SIGNUP(TRX_API_SIGNUP oSignup)
        {
            MT_USER_CREDENTIALS SResponse = new MT_USER_CREDENTIALS();
            try
            {


                if (oSignup == null)
                    return SResponse;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

               
                DateTime Start = DateTime.Now;
                Start = Start.ToUniversalTime();
                Console.WriteLine(Start.ToString("yyyy-MM-dd HH:mm:ss") + " MT4_USER_CREDENTIALS ");
                SResponse = a_CREATE_ACCOUNT(oSignup);
                


            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("a_MAKE_SIGNUP " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return SResponse;
        }
        /// <summary>
        /// Always queries with the fixed manager index 101, regardless of the account's plan. On an
        /// exception it logs and returns the empty info object.
        /// </summary>
        public MQ_ACCOUNT_INFO GET_ACCOUNT_INFO(Int64 Account)
        {
            MQ_ACCOUNT_INFO oInfo = new MQ_ACCOUNT_INFO();
            try
            {
                int MT5ManagerIndex = 101;
                oInfo = oMT5Manager.GET_ACCOUNT_INFO(Account, MT5ManagerIndex);

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ACCOUNT_INFO " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return oInfo;
        }
    }
}
