/*
 * Provides MT5 account operations and commission, referral, reward and dashboard calls on the
 * partial Bravifen class, mostly by delegating to the shared members oMT5Manager, oCommissionLib
 * and the SQL connection oConnection. The commission-plan, referral and IB-earning wrappers share
 * one sequence: return the empty result on null input, call InitializeDB when the connection is
 * not open, and, when oAuthenticate is ENABLED, validate the session key and compare its login
 * with an id taken from the request before delegating. Where a method has a try block, failures
 * are logged at CRITICAL through oLogMsg and the default or partly filled result is returned
 * instead of an exception. IMPORT_USERS_RPT and GET_ADM_STAT_DSH_v2 do more work of their own. The
 * first builds profiles from MT5 users grouped by email, and the second assembles an admin
 * dashboard from one aggregate SQL query, per-account MT5 deal history and recent daily snapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Data.SqlClient;
using System.Net.Security;
using System.Net.Mail;
using StructNxLib;
using StructCRMLib;
using LoggerNxLib;
using MT5ManagerAPI;
using AuthenticationAPI;
using UserKYCAPI;
using CommissionLib;
using DepositLib;
using MessageNxLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Newtonsoft.Json.Serialization;
using ExecutiveLib;
using MailerNxLib;
using WalletAPI;
using SupportTicketNxLib;
using VerificationAPI;
using CoupanNx;
using GenerateRefLib;


namespace Bravifen
{
    public partial class Bravifen
    {
        #region MT5 Calls

        #region MAKE_DEPOIST_BALANCE
        /// <summary>
        /// Credits an MT5 account through oMT5Manager. The ManagerIndex argument is not forwarded,
        /// and the call always uses index 101. The same holds for every MT5 wrapper here except
        /// CHANGE_ACCT_PWD. If the manager throws, the error is logged and the freshly constructed
        /// receipt is returned, so callers must inspect the receipt rather than wait for an
        /// exception.
        /// </summary>
        public StructNxLib.TRANS_RECEIPT MAKE_DEPOIST_BALANCE(long MT4Account, Double Amount, string Comment, int ManagerIndex)
        {
            // Returned unchanged when the manager call throws, so a failed call yields an empty
            // receipt rather than null.
            TRANS_RECEIPT TrRcpt = new TRANS_RECEIPT();
            try
            {
                int MT5ManagerIndex = 101;
                TrRcpt = oMT5Manager.MAKE_DEPOIST_BALANCE(MT4Account, Amount, Comment, MT5ManagerIndex);
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("MAKE_DEPOIST_BALANCE " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return TrRcpt;
        }
        #endregion MAKE_DEPOIST_BALANCE

        #region MAKE_WITHDRAW_BALANCE
        /// <summary>
        /// Debit counterpart of MAKE_DEPOIST_BALANCE. It uses the same fixed index 101, ignores
        /// ManagerIndex, and logs failures and returns an empty receipt in the same way.
        /// </summary>
        public StructNxLib.TRANS_RECEIPT MAKE_WITHDRAW_BALANCE(long MT4Account, Double Amount, string Comment, int ManagerIndex)
        {
            TRANS_RECEIPT TrRcpt = new TRANS_RECEIPT();
            try
            {
                int MT5ManagerIndex = 101;
                TrRcpt = oMT5Manager.MAKE_WITHDRAW_BALANCE(MT4Account, Amount, Comment, MT5ManagerIndex);
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("MAKE_WITHDRAW_BALANCE " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return TrRcpt;
        }
        #endregion MAKE_WITHDRAW_BALANCE

        #region GET_POSITION_HISTORY
        /// <summary>
        /// Fetches closed deals for one account between the two time strings, which are passed
        /// through unparsed. It writes a UTC-stamped trace line to the console first. A manager
        /// exception is caught and leaves the empty CLOSED_ALL as the result.
        /// </summary>
        public StructNxLib.CLOSED_ALL a_GET_POSITION_HISTORY(long Account, string _StartTm, string _EndTm)
        {
            CLOSED_ALL oMT5ClosedPL = new CLOSED_ALL();
            try
            {
                DateTime Today = DateTime.Now;
                Today = Today.ToUniversalTime();
                Console.WriteLine(Today.ToString("yyyy-MM-dd HH:mm:ss") + " a_GET_POSITION_HISTORY ");

                int MT5ManagerIndex = 101;
                oMT5ClosedPL = oMT5Manager.GET_CLOSED_ALL(Account, _StartTm, _EndTm, MT5ManagerIndex);
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("a_GET_POSITION_HISTORY " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return oMT5ClosedPL;
        }
        /// <summary>
        /// Unlike a_GET_POSITION_HISTORY, this has no try block, so manager exceptions reach the
        /// caller, and ManagerIndex is ignored in favour of 101. GET_ADM_STAT_DSH_v2 calls it once
        /// per account, so a throw here ends that dashboard build early.
        /// </summary>
        public StructNxLib.CLOSED_ALL GET_CLOSED_ALL(long MT4Accont, string _StartTm, string _EndTm, int ManagerIndex)
        {
            int MT5ManagerIndex = 101;
            return oMT5Manager.GET_CLOSED_ALL(MT4Accont, _StartTm, _EndTm, MT5ManagerIndex);
        }
        #endregion GET_POSITION_HISTORY

        #region CHANGE_ACCT_PWD
        /// <summary>
        /// Master_Invest selects the password to change: 1 for master, 2 for investor. On success
        /// Result carries the new password and MSG_USER a confirmation. On failure Result carries a
        /// failure text. Any other Master_Invest value makes no manager call and returns Result as
        /// "". Unlike the other MT5 wrappers, ManagerIndex is passed through as given.
        /// </summary>
        public StructNxLib.Ret_STRING CHANGE_ACCT_PWD(Int64 Account, string Password, int Master_Invest, int ManagerIndex)
        {
            Ret_STRING Ret = new Ret_STRING();
            try
            {
                Ret.Result = "";
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();
                if (Master_Invest == 1)
                {
                    Ret_STRING ret = oMT5Manager.CHANGE_MASTER_PASSWORD(Account, Password, ManagerIndex);

                    // A non-empty Result from the manager counts as success and an empty one as
                    // failure. A null Result throws here, and the catch logs it, leaving
                    // Ret.Result as "".
                    if (ret.Result.Length > 0)
                    {
                        Ret.Result = Password;
                        Ret.MSG_USER = "Master password chnaged successfully";
                        oLogMsg.logMsg("Master password chnaged successfully ", StructNxLib.LogItemSeverity.NORMAL);
                    }
                    else
                    {
                        Ret.Result = "Failed to change master password";
                        oLogMsg.logMsg("CHANGE_ACCT_PWD: " + Ret.Result, StructNxLib.LogItemSeverity.CRITICAL);
                    }
                }

                if (Master_Invest == 2)
                {
                    Ret_STRING ret = oMT5Manager.CHANGE_INVESTOR_PASSWORD(Account, Password, ManagerIndex);

                    if (ret.Result.Length > 0)
                    {
                        Ret.Result = Password;
                        Ret.MSG_USER = "Investor password changed successfully";
                        oLogMsg.logMsg("Investor password changed successfully ", StructNxLib.LogItemSeverity.NORMAL);
                    }
                    else
                    {
                        Ret.Result = "Failed to change investor password";
                        oLogMsg.logMsg("CHANGE_ACCT_PWD: " + Ret.Result, StructNxLib.LogItemSeverity.CRITICAL);
                    }
                }
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("CHANGE_ACCT_PWD " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }
            return Ret;
        }
        #endregion CHANGE_ACCT_PWD
        #endregion MT5 Calls

        #region Client_App_API

        #region IMPORT_USERS_RPT
        /// <summary>
        /// Imports MT5 users of every package cached in ht_User_Pkg into profiles, creating one
        /// signup per distinct email and then attaching each of that email's accounts to the new
        /// profile. The returned count is accounts configured, not profiles created.
        /// </summary>
        public StructNxLib.Ret_INT IMPORT_USERS_RPT()
        {
            Ret_INT Ret = new Ret_INT();
            Ret.Result = 0;

            try
            {
                Hashtable htEmail = new Hashtable();

                // The first pass walks each cached package, loads its group's users from the
                // package's manager, and collects them under their lower-cased, trimmed email.
                foreach (DictionaryEntry objDictionaryEntry in ht_User_Pkg)
                {
                    TRX_ACCOUNT_PKG_GET GetPkg = (TRX_ACCOUNT_PKG_GET)objDictionaryEntry.Value;

                    List<MT_USERS> Get = oMT5Manager.GET_USERS_BYGRP_1(GetPkg.oPkg.Group, GetPkg.oPkg.Manager);
                    for (int J = 0; J < Get.Count; J++)
                    {
                        MT_USERS User = Get[J];
                        string Email = User.E.ToLower().Trim();
                        if (Email.IndexOf("@") > 0)
                        {
                            if (Email.Length > 0)
                            {
                                // The first account seen for an email starts its list. Later
                                // accounts with the same email, for example the same client in two
                                // packages, are appended, so one profile later owns them all, each
                                // keeping its own PlanID.
                                if (!htEmail.Contains(Email))
                                {
                                    ArrayList ListInfo = new ArrayList();
                                    TRX_IMPORT_INFO Info = new TRX_IMPORT_INFO();
                                    Info.PlanID = GetPkg.PkgID;
                                    Info.oUserInfo = User;
                                    ListInfo.Add(Info);
                                    htEmail.Add(Email, ListInfo);
                                }
                                else
                                {
                                    ArrayList ListInfo = (ArrayList)htEmail[Email];
                                    TRX_IMPORT_INFO Info = new TRX_IMPORT_INFO();
                                    Info.PlanID = GetPkg.PkgID;
                                    Info.oUserInfo = User;
                                    ListInfo.Add(Info);
                                    htEmail[Email] = ListInfo;
                                }
                            }
                        }
                    }
                }

                // The second pass makes one signup per email. Hashtable enumeration order is not
                // defined, so profiles are created in no fixed order.
                foreach (DictionaryEntry objDictionaryEntry in htEmail)
                {
                    string Email = (string)objDictionaryEntry.Key;
                    ArrayList ListInfo = (ArrayList)objDictionaryEntry.Value;

                    TRX_USER_SIGNUP NewSignup = new TRX_USER_SIGNUP();
                    NewSignup.Email = Email;
                    NewSignup.Phone = "";
                    NewSignup.First = "";
                    NewSignup.Last = "";
                    // Only the first collected account supplies name, phone and country. Country
                    // stays unset when that account has no first name.
                    if (ListInfo.Count > 0)
                    {
                        TRX_IMPORT_INFO _info = (TRX_IMPORT_INFO)ListInfo[0];
                        if (_info.oUserInfo.NF != null)
                        {
                            if (_info.oUserInfo.NF.Length > 0)
                            {
                                NewSignup.First = _info.oUserInfo.NF;
                                NewSignup.Last = _info.oUserInfo.LA;
                                NewSignup.Phone = _info.oUserInfo.P;
                                NewSignup.Country = _info.oUserInfo.CY;
                            }
                        }
                    }

                    // An email whose first account has an empty first name is logged as invalid
                    // and skipped. None of its accounts are configured, even if a later account
                    // has a name.
                    if (NewSignup.First.Length > 0)
                    {
                        TRX_USER_SIGNUP_RET SignupRet = MAKE_USER_SIGNUP(NewSignup);
                        // A positive Profile from MAKE_USER_SIGNUP is taken as a created profile.
                        // Otherwise no account of this email is configured.
                        if (SignupRet.Profile > 0)
                        {
                            for (int J = 0; J < ListInfo.Count; J++)
                            {
                                TRX_IMPORT_INFO _info = (TRX_IMPORT_INFO)ListInfo[J];
                                TRX_CFG_ACCOUNT CFG = new TRX_CFG_ACCOUNT();
                                // Each imported account is configured with this fixed literal in
                                // its Password field, its own package's PlanID, and the profile
                                // just created.
                                CFG.Password = "No password";
                                CFG.PlanID = _info.PlanID;
                                CFG.Profile = SignupRet.Profile;
                                CFG.Account = _info.oUserInfo.AC;

                                Ret_BOOL RetBool = CONFIGURE_USER_ACCOUNT_ADM(CFG);
                                if (RetBool.Result)
                                {
                                    Console.WriteLine(Email + ", " + CFG.Account.ToString() + " configured ");
                                    oLogMsg.logMsg("IMPORT_USERS_RPT - Profile: " + SignupRet.Profile.ToString() + ", Account: " + CFG.Account.ToString(), StructNxLib.LogItemSeverity.NORMAL);
                                    // The counter grows once per configured account. For example,
                                    // one email with two accounts that both configure adds 2.
                                    Ret.Result++;
                                }
                                else oLogMsg.logMsg("IMPORT_USERS_RPT - Failed to configure Profile: " + SignupRet.Profile.ToString() + ", Account: " + CFG.Account.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                            }
                        }
                        else oLogMsg.logMsg("IMPORT_USERS_RPT - Failed to create profile: " + Email.ToString() , StructNxLib.LogItemSeverity.CRITICAL);
                    }
                    else oLogMsg.logMsg("IMPORT_USERS_RPT - Invalid Profile: " + Email.ToString() , StructNxLib.LogItemSeverity.CRITICAL);
                }

            }
            catch (Exception Err)
            {
                // An exception anywhere, such as a null email on an MT5 user, stops the whole
                // import. Ret.Result keeps the count reached so far.
                oLogMsg.logMsg("IMPORT_USERS_RPT - " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Ret;
        }
        #endregion IMPORT_USERS_RPT


        #region UPDATE_REFERAL_COMM_PLAN
        /// <summary>
        /// Reserve3 carries the caller's profile, which must equal the session login when
        /// authentication is enabled. Non-numeric text makes Convert throw, which is logged, and
        /// the default Ret is returned.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_REFERAL_COMM_PLAN(StructCRMLib.TRX_IN_PARAM oParam)
        {
            Ret_BOOL Ret = new Ret_BOOL();

            try
            {
                if (oParam == null)
                    return Ret;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    int Profile = Convert.ToInt32(oParam.Reserve3);
                    if (Profile != s.Login)
                    {
                        oLogMsg.logMsg("UPDATE_REFERAL_COMM_PLAN: Invalid sesson #" + oParam.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Ret;
                    }
                }

                Ret.Result = false;

                Ret = oCommissionLib.UPDATE_REFERAL_COMM_PLAN(oParam);
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("UPDATE_REFERAL_COMM_PLAN  " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Ret;
        }
        #endregion UPDATE_REFERAL_COMM_PLAN

        #region IB_PACKAGE COMM

        #region DEL_ADM_DEF_PKG_COMM
        /// <summary>
        /// The request's CreatedBy must equal the session login when authentication is enabled. The
        /// actual delete is done by oCommissionLib.
        /// </summary>
        public StructNxLib.Ret_BOOL DEL_ADM_DEF_PKG_COMM(StructCRMLib.IB_PKG_COMM_ADD oPkgCommAdd)
        {
            Ret_BOOL Ret = new Ret_BOOL();
            try
            {
                if (oPkgCommAdd == null)
                    return Ret;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oPkgCommAdd.Key);
                    if (oPkgCommAdd.CreatedBy != s.Login)
                    {
                        oLogMsg.logMsg("DEL_ADM_DEF_PKG_COMM: Invalid sesson #" + oPkgCommAdd.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Ret;
                    }
                }

                Ret = oCommissionLib.DEL_ADM_DEF_PKG_COMM(oPkgCommAdd);
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("DEL_ADM_DEF_PKG_COMM " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Ret;
        }
        #endregion DEL_ADM_DEF_PKG_COMM

        #region GET_ADM_DEF_PLG_COMM
        /// <summary>
        /// Reserve1 is parsed as the caller's profile before the authentication check, so
        /// non-numeric text yields an empty list even when authentication is disabled.
        /// </summary>
        public List<StructCRMLib.IB_PKG_COMM_GET> GET_ADM_DEF_PLG_COMM(StructCRMLib.TRX_IN_PARAM oParam)
        {
            List<StructCRMLib.IB_PKG_COMM_GET> Ret = new List<IB_PKG_COMM_GET>();

            try
            {
                if (oParam == null)
                    return Ret;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                int Profile = Convert.ToInt32(oParam.Reserve1);

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (Profile != s.Login)
                    {
                        oLogMsg.logMsg("GET_ADM_DEF_PLG_COMM: Invalid sesson #" + oParam.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Ret;
                    }
                }

                List<IB_PKG_COMM_GET> get = oCommissionLib.GET_ADM_DEF_PLG_COMM(oParam);
                // Keeps only rows whose PkgID is a key in ht_User_Pkg and copies that package's
                // name into Pkg. For example, if the library returns rows for packages 3 and 9 but
                // only 3 is cached, the result holds just the row for 3 with its name filled.
                for(int I = 0; I < get.Count; I++)
                {
                    IB_PKG_COMM_GET PkgComm = get[I];
                    if (ht_User_Pkg.Contains(PkgComm.PkgID))
                    {
                        TRX_ACCOUNT_PKG_GET GetPkg = (TRX_ACCOUNT_PKG_GET)ht_User_Pkg[PkgComm.PkgID];
                        PkgComm.Pkg = GetPkg.oPkg.Pkg;
                        Ret.Add(PkgComm);
                    }
                }
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("GET_ADM_DEF_PLG_COMM " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Ret;
        }
        #endregion GET_ADM_DEF_PLG_COMM

        #region ADD_ADM_DEF_PKG_COMM
        /// <summary>
        /// Uses the same gate as DEL_ADM_DEF_PKG_COMM: CreatedBy must match the session login
        /// before oCommissionLib adds the entry.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_ADM_DEF_PKG_COMM(StructCRMLib.IB_PKG_COMM_ADD oPkgCommAdd)
        {
            Ret_BOOL Ret = new Ret_BOOL();
            try
            {
                if (oPkgCommAdd == null)
                    return Ret;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oPkgCommAdd.Key);
                    if (oPkgCommAdd.CreatedBy != s.Login)
                    {
                        oLogMsg.logMsg("ADD_ADM_DEF_PKG_COMM: Invalid sesson #" + oPkgCommAdd.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Ret;
                    }
                }

                Ret = oCommissionLib.ADD_ADM_DEF_PKG_COMM(oPkgCommAdd);
            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("ADD_ADM_DEF_PKG_COMM " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Ret;
        }
        #endregion ADD_ADM_DEF_PKG_COMM
        #endregion IB_PACKAGE COMM

        #region UPDATE_REFER_BY
        /// <summary>
        /// Reserve1 is the profile to change, Reserve2 the new referrer and Reserve3 the caller's
        /// login checked against the session. The first two are parsed before the check, so bad
        /// text in either ends the call with Result false.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_REFER_BY(StructCRMLib.TRX_IN_PARAM oParam)
        {
            Ret_BOOL Ret = new Ret_BOOL();
            Ret.Result = false;

            try
            {
                if (oParam == null)
                    return Ret;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                Int64 Profile = Convert.ToInt64(oParam.Reserve1);
                Int64 Refer_By = Convert.ToInt64(oParam.Reserve2);

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    int Login = Convert.ToInt32(oParam.Reserve3);
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (Login != s.Login)
                    {
                        oLogMsg.logMsg("UPDATE_REFER_BY: Invalid sesson #" + oParam.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Ret;
                    }
                }

                Ret = oCommissionLib.UPDATE_REFER_BY(oParam);

                // tbl_users is updated only after oCommissionLib reports success. If this SQL step
                // throws, the catch logs it but Ret already holds true, so the caller sees success
                // while tbl_users keeps the old Refer_By.
                if (Ret.Result)
                {
                    // Both values go in as SQL parameters, and the row is matched on ProfileID.
                    string SQL = "Update tbl_users set Refer_By = @Refer where ProfileID = @Profile ";
                    using (SqlCommand UpdateCmd = new SqlCommand(SQL, oConnection))
                    {
                        UpdateCmd.Parameters.Add("@Refer", Refer_By);
                        UpdateCmd.Parameters.Add("@Profile", Profile);
                        UpdateCmd.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("UPDATE_REFER_BY " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Ret;
        }

        #endregion UPDATE_REFER_BY

        #region GET_CLIENT_IB_COMM
        /// <summary>
        /// oFilter.Value carries the caller's profile, which must match the session login when
        /// authentication is enabled. The earnings themselves come from oCommissionLib unchanged.
        /// </summary>
        public StructCRMLib.TRX_IB_EARN_ALL_v2 GET_CLIENT_IB_COMM(StructNxLib.FILTER_INFO oFilter)
        {
            TRX_IB_EARN_ALL_v2 Earn = new TRX_IB_EARN_ALL_v2();
            try
            {
                if (oFilter == null)
                    return Earn;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                int Profile = Convert.ToInt32(oFilter.Value);

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                    if (Profile != s.Login)
                    {
                        oLogMsg.logMsg("GET_CLIENT_IB_COMM: Invalid sesson #" + oFilter.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Earn;
                    }
                }

                Earn = oCommissionLib.GET_CLIENT_IB_COMM(oFilter);

            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("GET_CLIENT_IB_COMM " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Earn;
        }

        #endregion GET_CLIENT_IB_COMM

        #region GET_CLIENT_ACCOUNT_BY_IB_COMM
        /// <summary>
        /// Follows the same gate as GET_CLIENT_IB_COMM, with oFilter.Value as the profile, then
        /// returns the library's referred-account result.
        /// </summary>
        public StructCRMLib.TRX_IB_BY_REFER_ACCOUNT_v2 GET_CLIENT_ACCOUNT_BY_IB_COMM(StructNxLib.FILTER_INFO oFilter)
        {
            TRX_IB_BY_REFER_ACCOUNT_v2 Account = new TRX_IB_BY_REFER_ACCOUNT_v2();
            try
            {
                if (oFilter == null)
                    return Account;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                int Profile = Convert.ToInt32(oFilter.Value);

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                    if (Profile != s.Login)
                    {
                        oLogMsg.logMsg("GET_CLIENT_ACCOUNT_BY_IB_COMM: Invalid sesson #" + oFilter.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Account;
                    }
                }

                Account = oCommissionLib.GET_CLIENT_ACCOUNT_BY_IB_COMM(oFilter);

            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("GET_CLIENT_ACCOUNT_BY_IB_COMM " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Account;
        }

        #endregion GET_CLIENT_ACCOUNT_BY_IB_COMM

        #region GET_ADM_IB_COMM_BY_RANGE
        /// <summary>
        /// The admin variant compares oFilter.UserID, not Value, with the session login.
        /// </summary>
        public StructCRMLib.TRX_IB_ADM_EARN_ALL GET_ADM_IB_COMM_BY_RANGE(StructNxLib.FILTER_INFO oFilter)
        {
            TRX_IB_ADM_EARN_ALL Earn = new TRX_IB_ADM_EARN_ALL();
            try
            {
                if (oFilter == null)
                    return Earn;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oFilter.Key);
                    if (oFilter.UserID != s.Login)
                    {
                        oLogMsg.logMsg("GET_ADM_IB_COMM_BY_RANGE: Invalid sesson #" + oFilter.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Earn;
                    }
                }


                Earn = oCommissionLib.GET_ADM_IB_COMM_BY_RANGE(oFilter);

            }
            catch (Exception Err)
            {
                oLogMsg.logMsg("GET_ADM_IB_COMM_BY_RANGE " + Err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }

            return Earn;
        }
        #endregion GET_ADM_IB_COMM_BY_RANGE

        #region GET_ADM_IB_PROFILE_COMM_BY_RANGE
        /// <summary>
        /// Passes the filter straight to oCommissionLib with no null check, session gate or try
        /// block. Null input and exceptions are left to the library and the caller.
        /// </summary>
        public StructCRMLib.TRX_IB_ADM_PRO_EARN_DAILY_ALL GET_ADM_IB_PROFILE_COMM_BY_RANGE(StructNxLib.FILTER_INFO oFilter)
        {
            TRX_IB_ADM_PRO_EARN_DAILY_ALL Earn = new TRX_IB_ADM_PRO_EARN_DAILY_ALL();
            Earn = oCommissionLib.GET_ADM_IB_PROFILE_COMM_BY_RANGE(oFilter);
            return Earn;
        }
        #endregion GET_ADM_IB_PROFILE_COMM_BY_RANGE

        #region AUTOMATED_REWARD
        #region INPUT ACTION
        #region ADD_ADM_AFL_REWARD
        /// <summary>
        /// The reward configuration and trigger calls from here through ADD_REWARD_TRIGGER are
        /// direct pass-throughs to oCommissionLib, without the session gate or exception handling
        /// used above.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_ADM_AFL_REWARD(StructCRMLib.AFL_REWARD_CFG_ADD oRwrd)
        {
            return oCommissionLib.ADD_ADM_AFL_REWARD(oRwrd);
        }
        #endregion ADD_ADM_AFL_REWARD

        #region GET_ADM_AFL_REWARD
        public List<StructCRMLib.AFL_REWARD_CFG_GET> GET_ADM_AFL_REWARD(StructCRMLib.TRX_IN_PARAM oParam)
        {
            return oCommissionLib.GET_ADM_AFL_REWARD(oParam);
        }
        #endregion GET_ADM_AFL_REWARD

        #region DEL_AFL_REWARD
        public StructNxLib.Ret_BOOL DEL_AFL_REWARD(StructCRMLib.TRX_IN_PARAM oParam)
        {
            return oCommissionLib.DEL_AFL_REWARD(oParam);
        }
        #endregion DEL_AFL_REWARD
        #endregion INPUT ACTION

        #region REWARD TRIGGER ACTION
        #region GET_CLNT_REWARD_TRIGGER
        /// <summary>
        /// Returns the library's trigger list for the client named in oParam. Nothing is filtered
        /// here.
        /// </summary>
        public List<AFL_REWARD_USER_TRG> GET_CLNT_REWARD_TRIGGER(StructCRMLib.TRX_IN_PARAM oParam)
        {
            return oCommissionLib.GET_CLNT_REWARD_TRIGGER(oParam);
        }
        #endregion GET_CLNT_REWARD_TRIGGER


        #region GET_ADM_REWARD_TRIGGER_USERS
        /// <summary>
        /// Admin listing of triggered users, returned as built by the library from the
        /// AFL_FILTER_REWRDA_TRG filter.
        /// </summary>
        public StructCRMLib.AFL_REWARD_USER_GET_ALL GET_ADM_REWARD_TRIGGER_USERS(StructCRMLib.AFL_FILTER_REWRDA_TRG oParam)
        {
            return oCommissionLib.GET_ADM_REWARD_TRIGGER_USERS(oParam);
        }
        #endregion GET_ADM_REWARD_TRIGGER_USERS

        #region ADD_REWARD_TRIGGER
        public StructNxLib.Ret_BOOL ADD_REWARD_TRIGGER(StructCRMLib.AFL_REWARD_USER_ADD oReward)
        {
            return oCommissionLib.ADD_REWARD_TRIGGER(oReward);
        }
        #endregion ADD_REWARD_TRIGGER
        #endregion REWARD TRIGGER ACTION


        #endregion AUTOMATED_REWARD

        #region IB_BOARD
        #region GET_ADM_STAT_DSH_v2
        /// <summary>
        /// Builds the admin dashboard in four steps: one aggregate SQL row, a count of deals closed
        /// today across all accounts via MT5, a current timestamp, and the five newest daily
        /// snapshots.
        /// </summary>
        public StructCRMLib.ADM_STAT_DSH_v2 GET_ADM_STAT_DSH_v2(StructCRMLib.TRX_IN_PARAM oParam)
        {
            // Both lists are created before any check, so the returned object has non-null lists
            // even when the session check fails or a query throws.
            ADM_STAT_DSH_v2 Dsh = new ADM_STAT_DSH_v2();
            Dsh.lstDpt_WDraw = new List<ADM_STAT_DSH_D_W>();
            Dsh.lstLot = new List<ADM_STAT_DSH_Lot>();
            try
            {
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    AuthenticationAPI.SESSION_RET s = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // This gate compares no id from the request. Any session login that
                    // VALIDATE_EXEC_EXIST accepts as an existing executive passes.
                    if (!oExecutiveLib.VALIDATE_EXEC_EXIST(s.Login))
                    {
                        oLogMsg.logMsg("GET_ADM_STAT_DSH_v2: Invalid sesson #" + oParam.Key + " " + s.Login.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
                        return Dsh;
                    }
                }

                // UTC midnight is the boundary for every "today" figure. A row created at 23:59
                // UTC yesterday counts only in the totals, while one at 00:01 UTC today counts in
                // both.
                DateTime dtToday = DateTime.UtcNow.Date;

                // wallet ledger: credits (Trans_Source 1) and debits (2) done (CMT_STATUS APPROVED, APPROVED_PAY, APPROVED_PAY_CREDIT); KYC as GET_ADM__PROFILES counts it
                string sQry = "Select * from (Select CAST(COALESCE(SUM(CASE WHEN [Trans_Source] = 1 THEN [Amount] ELSE 0 END), 0) AS FLOAT) AS ttlDept, CAST(COALESCE(SUM(CASE WHEN [Trans_Source] = 2 THEN [Amount] ELSE 0 END), 0) AS FLOAT) AS ttlWDraw, ";
                // The today columns repeat the ledger sums restricted to CreatedOn at or after
                // @dtToday.
                sQry += " CAST(COALESCE(SUM(CASE WHEN [Trans_Source] = 1 AND [CreatedOn] >= @dtToday THEN [Amount] ELSE 0 END), 0) AS FLOAT) AS tdyDept, CAST(COALESCE(SUM(CASE WHEN [Trans_Source] = 2 AND [CreatedOn] >= @dtToday THEN [Amount] ELSE 0 END), 0) AS FLOAT) AS tdyWDraw ";
                // Each comma-joined derived table is an aggregate without GROUP BY, so each yields
                // exactly one row. Their cross join is therefore a single row, read once below.
                sQry += " from tbl_WLT_Ledger with (nolock) where [Status] in (2, 3, 4)) oLed, ";
                // Commission totals come from tbl_IB_Earn. The today figure is keyed on TradeOn,
                // not on a creation time.
                sQry += " (Select CAST(COALESCE(SUM([Amt]), 0) AS FLOAT) AS ttlComm, CAST(COALESCE(SUM(CASE WHEN [TradeOn] >= @dtToday THEN [Amt] ELSE 0 END), 0) AS FLOAT) AS tdyComm from tbl_IB_Earn with (nolock)) oIB, ";
                // IBs counts distinct referrers in tbl_IB_Referal, so a referrer with many
                // referrals counts once.
                sQry += " (Select COUNT(DISTINCT [ReferBy]) AS IBs from tbl_IB_Referal with (nolock)) oRef, ";
                // Business sums a_Deposit over every row of tbl_Stat_Overall_Snap.
                sQry += " (Select CAST(COALESCE(SUM([a_Deposit]), 0) AS FLOAT) AS Business from tbl_Stat_Overall_Snap with (nolock)) oSnap, ";
                // KYC statuses 1, 3 and 4 count as pending and 2 as approved. Users with any other
                // status appear only in the total.
                sQry += " (Select COUNT(*) AS ttlUsr, COUNT(CASE WHEN [CreatedOn] >= @dtToday THEN 1 END) AS tdyUsr, COUNT(CASE WHEN [Status_KYC] in (1, 3, 4) THEN 1 END) AS Pending, COUNT(CASE WHEN [Status_KYC] = 2 THEN 1 END) AS Approve from tbl_Users with (nolock)) oUsr, ";
                sQry += " (Select COUNT(*) AS tdyOpen from tbl_User_Accounts with (nolock) where [CreatedOn] >= @dtToday) oAcc ";
                using (SqlCommand cmd = new SqlCommand(sQry, oConnection))
                {
                    cmd.Parameters.Add("@dtToday", dtToday);
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        // COALESCE and CAST give zero rather than NULL on empty tables, so these
                        // Convert calls do not meet DBNull. An empty ledger, for example, yields 0
                        // for all four ledger figures.
                        if (rdr.Read())
                        {
                            Dsh.ttlDept_W = Convert.ToDouble(rdr["ttlDept"]);
                            Dsh.ttlWDraw_W = Convert.ToDouble(rdr["ttlWDraw"]);
                            Dsh.tdyDept_W = Convert.ToDouble(rdr["tdyDept"]);
                            Dsh.tdyWDraw_W = Convert.ToDouble(rdr["tdyWDraw"]);
                            Dsh.TtlComm = Convert.ToDouble(rdr["ttlComm"]);
                            Dsh.TdyComm = Convert.ToDouble(rdr["tdyComm"]);
                            Dsh.TtlIBs = Convert.ToInt32(rdr["IBs"]);
                            Dsh.TtlBusiness = Convert.ToDouble(rdr["Business"]);
                            Dsh.TtlUsers = Convert.ToInt32(rdr["ttlUsr"]);
                            Dsh.TdyUsr = Convert.ToInt32(rdr["tdyUsr"]);
                            Dsh.PendingUsr = Convert.ToInt32(rdr["Pending"]);
                            Dsh.ActiveUsr = Convert.ToInt32(rdr["Approve"]);
                            Dsh.TdyOpen = Convert.ToInt32(rdr["tdyOpen"]);
                        }
                    }
                }

                // positions closed today: the trade deals (not balance deals, Action 2) of each account since 00:00 UTC
                string sFrom = dtToday.ToString("yyyy-MM-dd HH:mm:ss");
                // Makes one MT5 history request per account while this reader is open, so the time
                // grows with the number of accounts. Null account values are skipped, and the 0
                // passed as ManagerIndex has no effect because GET_CLOSED_ALL uses 101.
                using (SqlCommand cmd = new SqlCommand("Select [Account] from tbl_User_Accounts with (nolock)", oConnection))
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            if (rdr.IsDBNull(0))
                                continue;
                            // GET_CLOSED_ALL has no catch of its own. A throw jumps to the outer
                            // catch, leaving TdyClose partly summed and the snapshot lists empty.
                            CLOSED_ALL oClosed = GET_CLOSED_ALL(Convert.ToInt64(rdr.GetValue(0)), sFrom, "", 0);
                            if (oClosed != null && oClosed.lstDeals != null)
                                Dsh.TdyClose += oClosed.lstDeals.Count(d => d.Action != 2);
                        }
                    }
                }

                // Stamps the dashboard with the current UTC time through GET_TIMESTAMP.
                Dsh.oLst = GET_TIMESTAMP(DateTime.Now.ToUniversalTime());

                // Reads the five newest daily snapshots, newest first. Each row adds one entry to
                // both lists that share the same oTmL, so index i in lstDpt_WDraw and lstLot
                // describes the same snapshot.
                using (SqlCommand cmd = new SqlCommand("Select top 5 [Timestamp], [a_Deposit], [a_Withdraw], [Lots] from tbl_Stat_Daily_Snap with (nolock) order by [Timestamp] desc", oConnection))
                {
                    using (SqlDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // A row with a null timestamp is skipped for both lists, which keeps
                            // them aligned. A null amount or lot value makes Convert throw, ending
                            // the loop through the catch with the rows read so far.
                            if (rdr.IsDBNull(0))
                                continue;
                            ADM_STAT_DSH_D_W dpt_wdrw = new ADM_STAT_DSH_D_W();
                            dpt_wdrw.oTmL = GET_TIMESTAMP(Convert.ToDateTime(rdr.GetValue(0)));
                            dpt_wdrw.Dept = Convert.ToDouble(rdr.GetValue(1));
                            dpt_wdrw.WDraw = Convert.ToDouble(rdr.GetValue(2));
                            Dsh.lstDpt_WDraw.Add(dpt_wdrw);

                            ADM_STAT_DSH_Lot lt = new ADM_STAT_DSH_Lot();
                            lt.oTmL = dpt_wdrw.oTmL;
                            lt.Lt = Convert.ToDouble(rdr.GetValue(3));
                            Dsh.lstLot.Add(lt);
                        }
                    }
                }
            }
            catch(Exception err)
            {
                // Errors from any step are logged, and the dashboard is returned with whatever was
                // filled before the failure.
                oLogMsg.logMsg("GET_ADM_STAT_DSH_v2 " + err.Message.ToString(), StructNxLib.LogItemSeverity.CRITICAL);
            }
            return Dsh;
        }
        #endregion GET_ADM_STAT_DSH_v2
        #endregion IB_BOARD

        #endregion Client_App_API
    }


}
