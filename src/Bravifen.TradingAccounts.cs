/*
 * Links MT5 trading accounts to user profiles and then manages them: it records accounts in
 * tbl_User_Accounts, lists a profile's accounts with live data from the MT5 manager, and changes
 * status flags, passwords, plan (group) and leverage. When oAuthenticate is ENABLED, each public
 * entry point first checks the session through oAuthenticateObj. It then hands off to a private
 * helper that does the database and MT5 work. Two in-memory tables are shared: ht_User_Pkg maps a
 * plan ID to its package (manager index, group, account type), and ht_User_Accounts caches
 * TRX_PROFILE_ACCOUNT entries by account number. Password, plan and leverage changes look the
 * account up in ht_User_Accounts, so it must already have been put there, for example by
 * ADD_USER_ACCOUNT_DB or GET_PROFILE_ACCOUNT_INT. Failures are logged and reported through a false
 * Result rather than thrown.
 */
using LoggerNxLib;
using MailerNxLib;
using MT5ManagerAPI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using WalletAPI;

using StructCRMLib;
using CommissionLib;
using DepositLib;
using ExecutiveLib;
using AuthenticationAPI;
using UserKYCAPI;
using GenerateRefLib;
using VerificationAPI;
using MessageNxLib;
using SupportTicketNxLib;
using CoupanNx;


namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Inserts one account row and mirrors it into ht_User_Accounts, returning true only when
        /// the insert ran. If the account number already has a row, in any profile, it returns
        /// false without writing, and callers report that as "Failed to add account".
        /// </summary>
        private Boolean ADD_USER_ACCOUNT_DB(TRX_ACCOUNT_DB oAccountDB)
        {
            Boolean Ret = false;
        
            // Starting value for Credit, Equity, Balance and Margin, so a new row starts with all
            // four at zero. The live figures come from the MT5 manager when accounts are listed.
            double dFund = 0;
            try
            {

                // A null argument returns false before any database work.
                if (oAccountDB == null) return Ret;

                // Reopens the shared connection if it is not open, because every command below
                // runs on oConnection.
                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                int Cnt = 0;
                // The duplicate check matches the account number only; with (nolock) reads the
                // count without waiting on locks.
                string Search = "Select count(*) from tbl_User_Accounts with (nolock) where [Account] = @Account ";
                using (var cmd = new SqlCommand(Search, oConnection))
                {
                    cmd.Parameters.Add("@Account", oAccountDB.Account);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {

                        if (reader.Read())
                        {
                            // A NULL count leaves Cnt at 0, so the insert goes ahead.
                            if (reader.IsDBNull(0) == false)
                            {

                                Cnt = Convert.ToInt32(reader.GetValue(0));

                            }

                        }
                    }

                }
                // Any existing row with this account number stops the method here with false.
                if (Cnt > 0) return Ret;

                // The statement is split over two strings; the @sAccount parameter fills the
                // [Enable_Account] column, not [Account].
                string sSql = "Insert into tbl_User_Accounts ([ProfileId], [Account], [PlanId], [Enable_Trade], [Permission], [CreatedOn], [Enable_Dept], [Enable_WDraw],[Enable_Account], [Credit], [Equity], ";
                sSql += " [Balance], [Margin]) values (@ProfileId, @Account, @PlanId, @Enable_Trade, @Permission, @CreatedOn, @Enable_Dept, @Enable_WDraw, @sAccount, @Credit, @Equity, @Balance, @Margin )";
            
                using (var acmd = new SqlCommand(sSql, oConnection))
                {
                    acmd.Parameters.Add("@Credit", dFund);
                    acmd.Parameters.Add("@Equity", dFund);
                    acmd.Parameters.Add("@Balance", dFund);
                    acmd.Parameters.Add("@Margin", dFund);
                    acmd.Parameters.Add("@ProfileId", oAccountDB.Profile);
                    acmd.Parameters.Add("@Account", oAccountDB.Account);
                    acmd.Parameters.Add("@PlanId", oAccountDB.Plan);
                    // ENABLE_DISABLE flags are stored as their integer values, and
                    // GET_PROFILE_ACCOUNT_INT casts them back the same way when reading.
                    acmd.Parameters.Add("@Enable_Trade", (int)oAccountDB.Trade);
                    acmd.Parameters.Add("@Permission", oAccountDB.Permission);
                    acmd.Parameters.Add("@CreatedOn", oAccountDB.dtTm);
                    acmd.Parameters.Add("@Enable_Dept", (int)oAccountDB.Dept);
                    acmd.Parameters.Add("@Enable_WDraw", (int)oAccountDB.WDRaw);
                    acmd.Parameters.Add("@sAccount", (int)oAccountDB.sAccount);
               
                    // Any SQL error here jumps to the catch, so Ret stays false and the cache is
                    // not touched.
                    acmd.ExecuteNonQuery();
                    Ret = true;
                    if (Ret)
                    {
                       
                        //update cache
                        TRX_PROFILE_ACCOUNT odata = new TRX_PROFILE_ACCOUNT();
                        // The cache entry gets an empty MQ_ACCOUNT_INFO and no Leverage, Plan
                        // name, ManagerIndex or AccountType. Only the fields set below are filled,
                        // which covers the Account, ProfileId and PlanID lookups made elsewhere in
                        // this class.
                        odata.oAccount = new StructNxLib.MQ_ACCOUNT_INFO();
                        odata.Account = oAccountDB.Account;
                        odata.PlanID = oAccountDB.Plan;
                 
                        odata.sTrade = oAccountDB.Trade;
                        // The DateTime goes through GET_TIMESTAMP, the same call used when rows
                        // are read back, so cTm has one form in both paths.
                        odata.cTm = GET_TIMESTAMP(oAccountDB.dtTm);
                        odata.sDept = oAccountDB.Dept;
                        odata.sWDraw = oAccountDB.WDRaw;
                        odata.sAccount = oAccountDB.sAccount;
                        odata.ProfileId = (int)oAccountDB.Profile;
                        // An account already in the cache keeps its existing entry; it is not
                        // replaced.
                        if (!ht_User_Accounts.Contains(odata.Account))
                            ht_User_Accounts.Add(odata.Account, odata);
                
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged at FatalError and swallowed, so the caller only sees
                // false.
                oLogMsg.logMsg("ADD_USER_ACCOUNT_DB: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;

        }
        /// <summary>
        /// Admin variant of CONFIGURE_USER_ACCOUNT: the session must belong to an existing
        /// executive, and the account is added without verifying its password on the MT5 server.
        /// The plan must be a key of ht_User_Pkg, and the stored PlanId is that package's PkgID.
        /// </summary>
        public StructNxLib.Ret_BOOL CONFIGURE_USER_ACCOUNT_ADM(TRX_CFG_ACCOUNT oCfg)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            Ret.Result = false;
            try
            {
                if (oCfg == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();
                //Check Session
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                {
                    // When oAuthenticate is not ENABLED this block is skipped and no session is
                    // checked.
                    AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oCfg.Key);
                    // Passes when the session's login is a known executive; unlike
                    // CONFIGURE_USER_ACCOUNT, oCfg.Profile need not match the session here.
                    if (!oExecutiveLib.VALIDATE_EXEC_EXIST(oSession.Login))
                    {
                        Ret.ERR_DEV = "Inavlid Users session ";
                        oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT_ADM: Invalid sesson #" + oCfg.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                        return Ret;
                    }
                }

                if (ht_User_Pkg.Contains(oCfg.PlanID))
                {
                    TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oCfg.PlanID];

                    // Creation time is stored in UTC.
                    DateTime cTm = DateTime.Now.ToUniversalTime();
                    TRX_ACCOUNT_DB oCfgAcc = new TRX_ACCOUNT_DB();
                    // New accounts start with trading, deposit, withdrawal and the account itself
                    // all ENABLED; UPDATE_ACCOUNT_STATUS can change these later.
                    oCfgAcc.Trade = StructNxLib.ENABLE_DISABLE.ENABLED;
                    oCfgAcc.Dept = StructNxLib.ENABLE_DISABLE.ENABLED;
                    oCfgAcc.WDRaw = StructNxLib.ENABLE_DISABLE.ENABLED;
                    oCfgAcc.sAccount = StructNxLib.ENABLE_DISABLE.ENABLED;
                    oCfgAcc.Account = oCfg.Account;
                    oCfgAcc.dtTm = cTm;
                    oCfgAcc.Plan = oPkg.PkgID;
                    // Permission is stored as an empty string.
                    oCfgAcc.Permission = "";
                    oCfgAcc.Profile = oCfg.Profile;
                    // False here covers both a duplicate account number and a database error; the
                    // message does not tell them apart.
                    Boolean Fnd = ADD_USER_ACCOUNT_DB(oCfgAcc);
                    if (Fnd)
                    {
                        Ret.Result = true;
                        
                        oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT: Account #" + oCfg.Account.ToString(), StructNxLib.LogItemSeverity.Debug);
                    }
                    else
                    {
                        Ret.MSG_USER = "Failed to add account ";
                        oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT: Failed to add account " + oCfgAcc.Account.ToString(), StructNxLib.LogItemSeverity.Debug);
                    }
                }
                else
                {
                    // Reached when oCfg.PlanID is not a key of ht_User_Pkg.
                    Ret.MSG_USER = "Failed to verify account";
                    oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT: Failed to verify account #" + oCfg.Account.ToString(), StructNxLib.LogItemSeverity.Debug);
                }
             
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;

        }
        /// <summary>
        /// User-facing account link. The session login must equal oCfg.Profile, the plan must be
        /// known, and the MT5 manager for that plan must accept the account number and password
        /// before the row is added. Example: Profile 42 with a session of login 42 passes the first
        /// check, while a session of login 43 returns with ERR_DEV set and nothing written.
        /// </summary>
        public StructNxLib.Ret_BOOL CONFIGURE_USER_ACCOUNT(TRX_CFG_ACCOUNT oCfg)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            Ret.Result = false;
            try
            {
                if (oCfg == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();
                //Check Session
                if(oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED )
                {
                    AuthenticationAPI.SESSION_RET oSession   = oAuthenticateObj.VALIDATE_USER_SESSION(oCfg.Key);
                    if (oCfg.Profile != oSession.Login)
                    {
                        Ret.ERR_DEV = "Inavlid Users session ";
                        oLogMsg.logMsg("OPEN_ACCOUNT: Invalid sesson #" + oCfg.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                        return Ret;
                    }
                }


                // An unknown PlanID falls through with Result false and no MSG_USER, whereas the
                // admin variant sets "Failed to verify account".
                if (ht_User_Pkg.Contains(oCfg.PlanID))
                {
                    TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oCfg.PlanID];

                  
                    // The package's Manager value picks which MT5 manager connection checks the
                    // credentials.
                    StructNxLib.Ret_BOOL Chk = oMT5Manager.VERIFY_ACCOUNT(oCfg.Account, oCfg.Password,oPkg.oPkg.Manager);
                    
                    if(Chk.Result)
                    {
                     


                        DateTime cTm = DateTime.Now.ToUniversalTime();
                        TRX_ACCOUNT_DB oCfgAcc  = new TRX_ACCOUNT_DB();
                        oCfgAcc.Trade = StructNxLib.ENABLE_DISABLE.ENABLED;
                        oCfgAcc.Dept = StructNxLib.ENABLE_DISABLE.ENABLED;
                        oCfgAcc.WDRaw = StructNxLib.ENABLE_DISABLE.ENABLED;
                        oCfgAcc.sAccount = StructNxLib.ENABLE_DISABLE.ENABLED;
                        oCfgAcc.Account = oCfg.Account;
                        oCfgAcc.dtTm = cTm;
                        oCfgAcc.Plan = oPkg.PkgID;
                        oCfgAcc.Permission = "";
                        oCfgAcc.Profile = oCfg.Profile;
                        // Same insert and cache path as the admin variant, so a duplicate account
                        // number fails here even after the password was accepted.
                        Boolean Fnd = ADD_USER_ACCOUNT_DB(oCfgAcc);
                        if (Fnd)
                        {
                            Ret.Result = true;
                            oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT: Account #" + oCfg.Account.ToString(), StructNxLib.LogItemSeverity.Debug);
                        }
                        else
                        {
                            Ret.MSG_USER = "Failed to add account ";
                            oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT: Failed to add account " + oCfgAcc.Account.ToString(), StructNxLib.LogItemSeverity.Debug);
                        }
                   
                    
                    }
                    else
                    {
                        Ret.MSG_USER = "Failed to verify account";
                        oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT: Failed to verify account #" + oCfg.Account.ToString(), StructNxLib.LogItemSeverity.Debug);
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CONFIGURE_USER_ACCOUNT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;

        }
        /// <summary>
        /// Reads tbl_User_Accounts rows, fills each with live data from the MT5 manager, caches
        /// them in ht_User_Accounts and returns the list. A Profile of 0 or less drops the WHERE
        /// clause, so every row in the table is read. Rows whose PlanId is not in ht_User_Pkg are
        /// neither returned nor cached. Accounts the MT5 server reports as not found are gathered
        /// into RemList and logged.
        /// </summary>
        private List<StructCRMLib.TRX_PROFILE_ACCOUNT> GET_PROFILE_ACCOUNT_INT(int Profile)
        {
            List<StructCRMLib.TRX_PROFILE_ACCOUNT> oItems = new List<StructCRMLib.TRX_PROFILE_ACCOUNT>();
            try
            {
                // Comma-separated list of account numbers that MT5 did not find, built up while
                // the rows are read.
                String RemList = "";
                string sSql =
                "Select [Account], [PlanId], [Enable_Trade], [Permission], [CreatedOn], [Enable_Dept], [Enable_WDraw],[Enable_Account] from tbl_User_Accounts ";
                // Only a positive Profile adds the filter; both public callers in this class pass
                // a positive value.
                if(Profile > 0)
                    sSql += " where ProfileId = @ProfileId";

                using (var cmd = new SqlCommand(sSql, oConnection))
                {
                    
                    // The parameter is added in both cases; without the WHERE clause the statement
                    // simply does not reference it.
                    cmd.Parameters.Add("@ProfileId", Profile);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // A row with a NULL Account column is skipped.
                            if (reader.IsDBNull(0) == false)
                            {
                                TRX_PROFILE_ACCOUNT Item = new TRX_PROFILE_ACCOUNT();
                                Item.oAccount = new StructNxLib.MQ_ACCOUNT_INFO();
                                Item.Account = Convert.ToInt64(reader.GetValue(0));
                                Item.PlanID = Convert.ToInt32(reader.GetValue(1));
                                // Text form of the account number, kept alongside the numeric one.
                                Item.Account_Number = Convert.ToString(Item.Account);
                                if (ht_User_Pkg.Contains(Item.PlanID))
                                {
                                    TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[Item.PlanID];
                                    // Each row costs two MT5 calls on the plan's manager, made
                                    // while the data reader is still open, so listing time grows
                                    // with the row count.
                                    Item.oAccount = oMT5Manager.GET_ACCOUNT_INFO(Item.Account, oPkg.oPkg.Manager);
                                    // Only Leverage is taken from the user info.
                                    StructNxLib.MT_USER_INFO user_info  = oMT5Manager.GET_USER_INFO(Item.Account, oPkg.oPkg.Manager);
                                    Item.Leverage = user_info.Leverage;
                                    Item.Plan = oPkg.oPkg.Pkg;
                                    Item.ManagerIndex = oPkg.oPkg.Manager;
                                    Item.AccountType = oPkg.oPkg.AccountType;
                                    // Columns 2 to 7 follow the SELECT order: Enable_Trade,
                                    // Permission, CreatedOn, Enable_Dept, Enable_WDraw,
                                    // Enable_Account. Permission is read but not stored on the
                                    // item.
                                    Item.sTrade = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(reader.GetValue(2));
                                    string Permission = Convert.ToString(reader.GetValue(3));
                                    DateTime CreatedOn = Convert.ToDateTime(reader.GetValue(4));
                                    Item.cTm = GET_TIMESTAMP(CreatedOn);
                                    Item.sDept = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(reader.GetValue(5));
                                    Item.sWDraw = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(reader.GetValue(6));
                                    Item.sAccount = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(reader.GetValue(7));
                                    // ProfileId comes from the argument, not from the row, so with
                                    // Profile 0 every item carries 0.
                                    Item.ProfileId = Profile;
                                    oItems.Add(Item);

                                    //Add User Account to Dictionary for faster Access
                                    if (!ht_User_Accounts.Contains(Item.Account))
                                        ht_User_Accounts.Add(Item.Account, Item);
                                    // A null ERR_MSG skips the check. When it is set, only a
                                    // message containing MT_RET_ERR_NOTFOUND adds the account to
                                    // RemList, and the item stays returned and cached either way.
                                    if (Item.oAccount.ERR_MSG != null)
                                    {
                                        if (Item.oAccount.ERR_MSG.IndexOf("MT_RET_ERR_NOTFOUND") > -1)
                                            RemList = RemList + Item.Account.ToString() + ",";
                                    }
                                }



                            }
                        }
                    }
                }
                if (RemList.Length > 0)
                {
                    // Drops the trailing comma: for accounts 1001 and 1002 the list goes from
                    // "1001,1002," to "1001,1002".
                    RemList = RemList.Substring(0, RemList.Length - 1);
                    oLogMsg.logMsg("GET_PROFILE_ACCOUNT_INT: Account not exists " + RemList.ToString(), StructNxLib.LogItemSeverity.FatalError);
                    string Del = "delete from tbl_User_Accounts where tbl_User_Accounts in ( " + RemList + ")";
                    using(var tcmd = new SqlCommand (Del, oConnection ))
                    {

                    } 
                }

            }
            catch (Exception ex)
            {
                // An error partway through still returns the items read before it.
                oLogMsg.logMsg("GET_PROFILE_ACCOUNT_INT:" + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return oItems;
        }
        /// <summary>
        /// User-side listing. Reserve1 carries the profile number as text, and with authentication
        /// ENABLED the session login must equal it. Returns an empty list for a null parameter, a
        /// missing or non-positive profile, or a session mismatch.
        /// </summary>
        public List<StructCRMLib.TRX_PROFILE_ACCOUNT> GET_PROFILE_ACCOUNT(StructCRMLib.TRX_IN_PARAM oParam)
        {
            List<StructCRMLib.TRX_PROFILE_ACCOUNT> oItems = new List<StructCRMLib.TRX_PROFILE_ACCOUNT>();
            try
            {
                if (oParam == null)
                {
                    return oItems;
                }

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                int Profile = 0;
               
                // A null or empty Reserve1 leaves Profile at 0, so nothing is listed; a
                // non-numeric value throws FormatException, which the catch logs.
                if(oParam.Reserve1 != null )
                {
                    if (oParam.Reserve1.Length > 0)
                        Profile = Convert.ToInt32(oParam.Reserve1);
                }
                if(Profile > 0)
                {
                    //Check Session
                    if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                    {
                        AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                        if (Profile != oSession.Login)
                        {
                            oLogMsg.logMsg("GET_PROFILE_ACCOUNT: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                            return oItems;
                        }
                    }

                    // Profile is above zero here, so the helper always applies the ProfileId
                    // filter.
                    oItems = GET_PROFILE_ACCOUNT_INT(Profile);

                }
            
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_PROFILE_ACCOUNT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return oItems;
        }
        /// <summary>
        /// Listing used by both executives and users: Reserve1 is the profile to list, and
        /// Reserve2, when above zero, is the executive making the request. Example: Reserve1 "42"
        /// and Reserve2 "7" with a session of login 7 lists profile 42 if 7 is an executive. With
        /// Reserve2 empty, the session must be login 42.
        /// </summary>
        public List<StructCRMLib.TRX_PROFILE_ACCOUNT> GET_ADM_PROFILE_ACCOUNT(StructCRMLib.TRX_IN_PARAM oParam)
        {
            List<StructCRMLib.TRX_PROFILE_ACCOUNT> oItems = new List<StructCRMLib.TRX_PROFILE_ACCOUNT>();
            try
            {
                if (oParam == null)
                {
                    return oItems;
                }

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                int Profile = 0;
                // Admin stays 0 when Reserve2 is null or empty, which selects the user path below.
                int Admin = 0;
                if(oParam.Reserve1 != null )
                {
                    if (oParam.Reserve1.Length > 0)
                        Profile = Convert.ToInt32(oParam.Reserve1);
                }
                if (oParam.Reserve2 != null)
                {
                    if (oParam.Reserve2.Length > 0)
                        Admin = Convert.ToInt32(oParam.Reserve2);
                }
              
                if(Profile > 0)
                {
                    //Check Session
                    if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                    {
                        AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                        // Executive path: the session must be the executive's own and that
                        // executive must exist; the listed profile need not match the session.
                        if (Admin > 0)
                        {
                            if (Admin != oSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(Admin))
                            {
                                oLogMsg.logMsg("GET_ADM_PROFILE_ACCOUNT: Admin acces invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                                return oItems;
                            }
                        }
                        else
                        {
                            // User path: the session must belong to the profile being listed.
                            if (Profile != oSession.Login)
                            {
                                oLogMsg.logMsg("GET_ADM_PROFILE_ACCOUNT: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                                return oItems;
                            }
                        }
                    }

                    // Uses the same helper as GET_PROFILE_ACCOUNT, so the admin listing also fills
                    // ht_User_Accounts.
                    oItems = GET_PROFILE_ACCOUNT_INT(Profile);

                }
            
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_PROFILE_ACCOUNT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return oItems;
        }
        /// <summary>
        /// Sets the four enable flags of one account row. The session login must be
        /// oStatus.CreatedBy, and if the target ProfileID is not that login too, CreatedBy must
        /// also be an executive. Example: login 42 changing an account of profile 42 passes, while
        /// login 7 changing an account of profile 42 passes only if 7 is an executive. The profile
        /// and account pair must exist; otherwise Result stays false with no message.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_ACCOUNT_STATUS(ACCOUNT_STATUS oStatus)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            try
            {
                Ret.Result = false;
                if (oStatus == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oStatus.Key);
                    if (oStatus.CreatedBy != oSession.Login || (oStatus.ProfileID != oSession.Login && !oExecutiveLib.VALIDATE_EXEC_EXIST(oStatus.CreatedBy)))
                    {
                   
                        oLogMsg.logMsg("UPDATE_ACCOUNT_STATUS: Invalid sesson #" + oStatus.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                        return Ret;
                    }
                }
                //Change status
                //Check if User Exists

                int Cnt = 0;
                // The update proceeds only when the account belongs to the given profile, not
                // merely when the account number exists.
                string sSquery = "Select count(*) from tbl_User_Accounts with (nolock) where [ProfileId] = @ProfileID and [Account] =@Account";
                using (var cmd = new SqlCommand(sSquery, oConnection))
                {
                    cmd.Parameters.Add("@ProfileID", oStatus.ProfileID);
                    cmd.Parameters.Add("@Account", oStatus.Account);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {

                        if (reader.Read())
                        {
                            if (reader.IsDBNull(0) == false)
                            {

                                Cnt = Convert.ToInt32(reader.GetValue(0));

                            }

                        }
                    }
                }
                if (Cnt > 0)
                {
                    // Only the database row is written; no MT5 call is made for these flags.
                    string sSql = "Update tbl_User_Accounts set [Enable_Trade] = @sTrade,[Enable_Dept] = @sDept, [Enable_WDraw] = @sWDraw, [Enable_Account] = @sAccount where [ProfileId] = @ProfileID and [Account] =@Account";
                   
             
              
                  
                    using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                    {
                        cmd.Parameters.Add("@ProfileID", oStatus.ProfileID);
                        cmd.Parameters.Add("@Account", oStatus.Account);
                        cmd.Parameters.Add("@sTrade", (int)oStatus.sTrade);
                        cmd.Parameters.Add("@sDept", (int)oStatus.sDept);
                        cmd.Parameters.Add("@sWDraw", (int)oStatus.sWDraw);
                        cmd.Parameters.Add("@sAccount", (int)oStatus.sAccount);
                    
                        cmd.ExecuteNonQuery();

                        // Result is set once ExecuteNonQuery returns, whatever the affected row
                        // count.
                        Ret.Result = true;
                        Ret.MSG_USER = "Account Status Updated successfully";
                    }


                }

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("UPDATE_ACCOUNT_STATUS: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;
        }
        /// <summary>
        /// Changes the master or investor password on the MT5 server for an account found in
        /// ht_User_Accounts. With authentication ENABLED, the session login must equal the cached
        /// entry's ProfileId. The new password goes to the manager as given, and nothing is stored
        /// locally.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_ACCOUNT_PWD(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            try
            {
                /*                                Inputs

                                Reserved1 [long]:   Account Number
                                Reserved2 [Int ]:   Type 1 - Master (IS_MASTER_PASSWORD )
                                                    Type 2 - Investor (IS_INVESTOR_PASSWORD)                 
                                Reserved 3 [ string]  New Password

                    */


                Ret.Result = false;
                if (oParam == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                // Reserve1 to Reserve3 follow the layout in the comment above; a non-numeric
                // Reserve1 or Reserve2 throws, and the catch logs it with Result false.
                long Account = Convert.ToInt64(oParam.Reserve1);
                int Type = Convert.ToInt32(oParam.Reserve2);
                string NewPassword = oParam.Reserve3;
            //Check if Account exists

            if (ht_User_Accounts.Contains(Account))
                    { 
                    TRX_PROFILE_ACCOUNT Item = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];


                    if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                    {
                        AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                        // Ownership comes from the cached entry's ProfileId, not from anything in
                        // the request.
                        if (Item.ProfileId != oSession.Login)
                        {
                            Ret.ERR_DEV= "Invalid/Expired session ";
                            oLogMsg.logMsg("CHANGE_ACCOUNT_PWD: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                            return Ret;
                        }
                    }

                    // A cached account whose PlanID is not a known package falls through with
                    // Result false and no message.
                    if (ht_User_Pkg.Contains(Item.PlanID))
                    {
                        TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[Item.PlanID];
                        // Type 1 and Type 2 are separate ifs, so any other Type changes nothing
                        // and returns Result false without a message.
                        if(Type == 1) //Change Master Password  
                        {
                            StructNxLib.Ret_STRING Chg = oMT5Manager.CHANGE_MASTER_PASSWORD(Item.Account, NewPassword, oPkg.oPkg.Manager);
                            // The manager returns a string result; any non-empty string counts as
                            // success and an empty one as failure.
                            if (Chg.Result.Length > 0)
                            {
                                Ret.Result = true;
                                Ret.MSG_USER = "Master password chnaged successfully";

                                oLogMsg.logMsg("Master password chnaged successfully ", StructNxLib.LogItemSeverity.Debug);
                            }
                            else
                                oLogMsg.logMsg("Failed to change master password", StructNxLib.LogItemSeverity.FatalError);

                        }
                        if (Type == 2) //Change Investor Password
                        {

                            StructNxLib.Ret_STRING Chg = oMT5Manager.CHANGE_INVESTOR_PASSWORD(Item.Account, NewPassword, oPkg.oPkg.Manager);
                            if (Chg.Result.Length > 0)
                            {
                                Ret.Result = true;
                                Ret.MSG_USER = "Investor password chnaged successfully";
                                oLogMsg.logMsg("Investor password chnaged successfully ", StructNxLib.LogItemSeverity.Debug);
                            }
                            else
                                oLogMsg.logMsg("Failed to change investor password", StructNxLib.LogItemSeverity.FatalError);
                        }
                    }
             

                   
                }
                else
                {
                    // The account number is not in the cache, whether or not it exists in the
                    // table.
                    oLogMsg.logMsg("CHANGE_PWD_M_ACCOUNT: Invalid account ", StructNxLib.LogItemSeverity.FatalError);
                    Ret.MSG_USER = "Invalid account ";

                }
                
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CHANGE_PWD_M_ACCOUNT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;
        }
        /// <summary>
        /// Moves an account to another plan. It first changes the MT5 group to the new package's
        /// Group through that package's Manager, then updates the PlanId column. The database is
        /// written only after the MT5 change succeeds, so a rejected group change leaves the row
        /// untouched. It does no session check itself; CHANGE_CLIENT_PLAN_ADM and
        /// CHANGE_CLIENT_PLAN check before calling it.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_CLIENT_PLAN_IN(long Account, int PlanID)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            try
            {
                //Check if Account exists

                if (ht_User_Accounts.Contains(Account))
                {
                    // The cached entry is what makes the account valid here; its Account value is
                    // what goes to MT5.
                    TRX_PROFILE_ACCOUNT Item = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];
                    //Change PKG
                    if (ht_User_Pkg.Contains(PlanID))
                    {
                        // A PlanID missing from ht_User_Pkg leaves Result false with no message.
                        TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[PlanID];
                        StructNxLib.Ret_BOOL Chg = oMT5Manager.CHANGE_GROUP(Item.Account, oPkg.oPkg.Group, oPkg.oPkg.Manager);
                        if (Chg.Result)
                        {
                            // The UPDATE matches on Account alone.
                            string sSql = "UPDATE tbl_User_Accounts SET [PlanId] = @PlanID WHERE [Account] = @Account";
                            using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                            {
                                cmd.Parameters.Add("@Account", Account);
                                cmd.Parameters.Add("@PlanID", PlanID);
                                cmd.ExecuteNonQuery();
                                Ret.Result = true;
                                Ret.MSG_USER = "Pkg Updated Successfully";
                            }

                            oLogMsg.logMsg("Group changed successfully ", StructNxLib.LogItemSeverity.Debug);
                        }
                        else
                            oLogMsg.logMsg("Failed to change group", StructNxLib.LogItemSeverity.FatalError);

                    }
                }
                else
                {
                    oLogMsg.logMsg("CHANGE_CLIENT_PLAN_IN: Invalid account ", StructNxLib.LogItemSeverity.FatalError);
                    Ret.MSG_USER = "Invalid account ";

                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CHANGE_CLIENT_PLAN_IN:" + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;
        }
        /// <summary>
        /// Executive path for plan changes: Reserve3 names the executive, who must match the
        /// session login and exist as an executive. Reserve1 and Reserve2 carry the account and the
        /// plan.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_CLIENT_PLAN_ADM(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            Ret.Result = false;
            try
            {
                /*                                Inputs

                                Reserved1 [long]:   Account Number
                                Reserved2 [int]:    Plan ID
                    */

                Ret.Result = false;
                if (oParam == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                long Account = Convert.ToInt64(oParam.Reserve1);
                int PlanID = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                {
                    // Reserve3 is read only when authentication is ENABLED; otherwise it is
                    // ignored.
                    int Admin = Convert.ToInt32(oParam.Reserve3);
                    AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (Admin != oSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(Admin))
                    {
                        
                        oLogMsg.logMsg("CHANGE_CLIENT_PLAN_ADM: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                        return Ret;
                    }
                }

                // The helper's Ret replaces the local one, so its Result and MSG_USER are what the
                // caller sees.
                Ret = CHANGE_CLIENT_PLAN_IN( Account,  PlanID);

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CHANGE_CLIENT_PLAN_ADM " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;
        }
        /// <summary>
        /// User path for plan changes: when the account is cached, the session login must equal its
        /// ProfileId before CHANGE_CLIENT_PLAN_IN runs.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_CLIENT_PLAN(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            Ret.Result = false;
            try
            {
                /*                                Inputs

                                Reserved1 [long]:   Account Number
                                Reserved2 [int]:    Plan ID
                    */

                Ret.Result = false;
                if (oParam == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                long Account = Convert.ToInt64(oParam.Reserve1);
                int PlanID = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                {
                    // An account not in the cache skips this check, and the helper then reports
                    // "Invalid account" for it.
                    if (ht_User_Accounts.Contains(Account))
                    {
                        TRX_PROFILE_ACCOUNT Item = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];
                        AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                        if (Item.ProfileId != oSession.Login)
                        {
                            oLogMsg.logMsg("CHANGE_CLIENT_PLAN: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                            return Ret;
                        }
                    }
                }

                Ret = CHANGE_CLIENT_PLAN_IN(Account, PlanID);

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CHANGE_CLIENT_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;
        }
        /// <summary>
        /// Changes leverage on the MT5 server through the manager of the account's current plan; no
        /// database row is written. Result is true only when the MT5 call reports success.
        /// </summary>
        private StructNxLib.Ret_BOOL CHANGE_ACCOUNT_LEVERAGE_IN(long Account, int Leverage)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            try
            {
                // The lookup uses the account-number cache filled by the add and list paths.
                if (ht_User_Accounts.Contains(Account))
                {
                    TRX_PROFILE_ACCOUNT Item = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];
                    if (ht_User_Pkg.Contains(Item.PlanID))
                    {
                        TRX_ACCOUNT_PKG_GET oPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[Item.PlanID];
                        StructNxLib.Ret_BOOL Chg = oMT5Manager.CHANGE_LEVERAGE(Item.Account, Leverage, oPkg.oPkg.Manager);
                        // A false MT5 result leaves Result false and MSG_USER empty.
                        if (Chg.Result)
                        {
                          
                            Ret.Result = true;
                            Ret.MSG_USER = "Leverage changed successfully ";

                            oLogMsg.logMsg("Leverage changed successfully ", StructNxLib.LogItemSeverity.Debug);
                        }
                        else
                            oLogMsg.logMsg("Failed to change leverage", StructNxLib.LogItemSeverity.FatalError);

                    }
                }
                else
                {
                    oLogMsg.logMsg("CHANGE_ACCOUNT_LEVERAGE_IN: Invalid account ", StructNxLib.LogItemSeverity.FatalError);
                    Ret.MSG_USER = "Invalid account ";

                }
            }
            catch (Exception)
            {
                // The exception is discarded and logged with the same text as an unknown account.
                oLogMsg.logMsg("CHANGE_ACCOUNT_LEVERAGE_IN: Invalid account ", StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;


        }
        /// <summary>
        /// User path for leverage: Reserve1 is the account and Reserve2 the leverage level. The
        /// session check mirrors CHANGE_CLIENT_PLAN, and an uncached account gets "Invalid account"
        /// from the helper.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_ACCOUNT_LEVERAGE(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL Ret = new StructNxLib.Ret_BOOL();
            try
            {
                /*                                Inputs

                                Reserved1 [long]:   Account Number
                                Reserved2 [int]:    Leverage Levels
                    */


                Ret.Result = false;
                if (oParam == null) return Ret;

                if (!(oConnection.State == ConnectionState.Open))
                    InitializeDB();

                long Account = Convert.ToInt64(oParam.Reserve1);
                // The level goes to the MT5 manager as given, with no range check here.
                int Lev = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
                {
                    if (ht_User_Accounts.Contains(Account))
                    {
                        TRX_PROFILE_ACCOUNT Item = (TRX_PROFILE_ACCOUNT)ht_User_Accounts[Account];
                        AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                        if (Item.ProfileId != oSession.Login)
                        {
                            oLogMsg.logMsg("CHANGE_ACCOUNT_PWD: Invalid sesson #" + oParam.Key + " " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.FatalError);
                            return Ret;
                        }
                    }
                }
                // Result and message come straight from the helper.
                Ret = CHANGE_ACCOUNT_LEVERAGE_IN(Account, Lev);
               
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CHANGE_PWD_M_ACCOUNT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FatalError);
            }
            return Ret;
        }
    }
}
