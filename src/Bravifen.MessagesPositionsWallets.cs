/*
 * Message-center, trading-position and wallet operations of the Bravifen service. Most message
 * methods follow one pattern: reopen the database connection if needed, and when authentication is
 * enabled, check that the session key maps to the login carried in the request. They then delegate
 * to oMessageObj, logging any exception and returning the default result. The admin wallet
 * transaction writes a ledger row first, then applies it through MAKE_TRANS_ENTRY, deleting the
 * row if that fails. Account caches keyed by account, upper-cased email and profile are filled in
 * bulk by INITIAL_WALLET_PR_v2 and refreshed per profile by SYNC_WALLET_CACHE.
 */
using MailerNxLib;
using MT5ManagerAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using STRUCT_MASTER;
using StructNxLib;
using AuthenticationAPI;
using LoggerNxLib;
using static StructCRMLib.CRMAPI_STRUCT;
using static StructCRMLib.CRMAPI_STRUCT_MAILER;
using static StructCRMLib.CRMAPI_USER_STRUCT;
using MessageNxLib;
using GenerateRefLib;
namespace Bravifen
{
    public partial class Bravifen
    {
        


        #region CRMADMINMESSAGE

        /// <summary>
        /// Saves or edits a message-center entry. When authentication is on, the request's
        /// CreatedBy must equal the login that VALIDATE_USER_SESSION returns for oMessage.Key. On a
        /// null request, a mismatch or an exception, the caller gets a freshly constructed Ret_BOOL
        /// rather than an exception.
        /// </summary>
        public Ret_BOOL ADD_EDIT_MESSAGE_CENTER(MXGNx_INFO oMessage)
        {
            Ret_BOOL Ret = new Ret_BOOL();
            try
            {
                if (oMessage == null)
                    return Ret;
                // Reopens the shared connection before delegating, since the message object's
                // calls depend on it being open.
                if (this.oConnection.State != ConnectionState.Open)
                    this.InitializeDB();

                if (this.oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oSessResp = this.oAuthenticateObj.VALIDATE_USER_SESSION(oMessage.Key);
                    if (oMessage.CreatedBy != oSessResp.Login)
                    {
                        this.oLogMsg.logMsg("ADD_EDIT_MESSAGE_CENTER: Invalid sesson #" + oMessage.Key + " " + oSessResp.Login.ToString(), LogItemSeverity.ERROR);
                        return Ret;
                    }                    
                }

                Ret = this.oMessageObj.ADD_EDIT_MESSAGE_CENTER(oMessage);
            }
            catch (Exception ex)
            {
                this.oLogMsg.logMsg("ADD_EDIT_MESSAGE_CENTER: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return Ret;
        }

        /// <summary>
        /// Fetches one admin message. Here the login to match against the session is read from
        /// Reserve2 rather than a dedicated field.
        /// </summary>
        public MXGNx_INFO GET_ADMIN_MESSAGE(MXGNx_IN_PARAM oParam)
        {
            MXGNx_INFO oInfo = new MXGNx_INFO();
            try
            {
                if (oParam == null)
                    return oInfo;
                if (this.oConnection.State != ConnectionState.Open)
                    this.InitializeDB();
                if (this.oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oSessResp = this.oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Convert.ToInt32 throws on a non-numeric Reserve2, which lands in the catch
                    // and returns the empty MXGNx_INFO.
                    int iLogin = Convert.ToInt32(oParam.Reserve2);
                    if (iLogin != oSessResp.Login)
                    {
                        this.oLogMsg.logMsg("ADD_CRM_MANAGER: Invalid sesson #" + oParam.Key + " " + oSessResp.Login.ToString(), LogItemSeverity.ERROR);
                        return oInfo;
                    }                   
                }
                oInfo = this.oMessageObj.GET_ADMIN_MESSAGE(oParam);
            }
            catch (Exception ex)
            {
                this.oLogMsg.logMsg("GET_ADMIN_MESSAGE: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oInfo;
        }

        /// <summary>
        /// Passes straight through, with no null check, connection reopen, session check or
        /// exception handling of its own.
        /// </summary>
        public List<MXGNx_INFO> GET_LOGIN_PROFILE_MESSAGES(MXGNx_IN_PARAM oParam)
        {
            return this.oMessageObj.GET_LOGIN_PROFILE_MESSAGES(oParam);
        }

        /// <summary>
        /// Lists a profile's messages for the admin view, checking the session against the login
        /// parsed from Reserve4.
        /// </summary>
        public MXGNx_INFO_ALL GET_ADM_PROFILE_MESSAGES(MXGNx_IN_PARAM oParam)
        {
            MXGNx_INFO_ALL ret = new MXGNx_INFO_ALL();
            try
            {
                if (oParam == null)
                    return ret;
                if (this.oConnection.State != ConnectionState.Open)
                    this.InitializeDB();

                if (this.oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oSessResp = this.oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    int iLogin = Convert.ToInt32(oParam.Reserve4);
                    if (iLogin != oSessResp.Login)
                    {
                        this.oLogMsg.logMsg("GET_ADM_PROFILE_MESSAGES: Invalid sesson #" + oParam.Key + " " + oSessResp.Login.ToString(), LogItemSeverity.ERROR);
                        return ret;
                    }
                }
                ret = this.oMessageObj.GET_ADM_PROFILE_MESSAGES(oParam);
            }
            catch (Exception ex)
            {
                this.oLogMsg.logMsg("GET_ADM_PROFILE_MESSAGES " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return ret;
        }

        /// <summary>
        /// Marks messages as read for a user. It applies the same Reserve4 login check as
        /// GET_ADM_PROFILE_MESSAGES before delegating.
        /// </summary>
        public Ret_BOOL UPDATE_USER_READ(MXGNx_IN_PARAM oParam)
        {
            Ret_BOOL Ret = new Ret_BOOL();
            try
            {
                if (oParam == null)
                    return Ret;
                if (this.oConnection.State != ConnectionState.Open)
                    this.InitializeDB();

                if (this.oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oSessResp = this.oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    int iLogin = Convert.ToInt32(oParam.Reserve4);
                    if (iLogin != oSessResp.Login)
                    {
                        this.oLogMsg.logMsg("UPDATE_USER_READ: Invalid sesson #" + oParam.Key + " " + oSessResp.Login.ToString(), LogItemSeverity.ERROR);
                        return Ret;
                    }
                }
                Ret = this.oMessageObj.UPDATE_USER_READ(oParam);
            }
            catch (Exception ex)
            {
                this.oLogMsg.logMsg("UPDATE_USER_READ " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return Ret;
        }

        /// <summary>
        /// Direct pass-through to the message object, without the session check the neighbouring
        /// methods apply.
        /// </summary>
        public Ret_INT SEARCH_USERS_BYEMAIL(MXGNx_IN_PARAM oParam)
        {
            return this.oMessageObj.SEARCH_USERS_BYEMAIL(oParam);
        }

        #endregion

        /// <summary>
        /// Returns the open positions for an MT5 account, delegating to the manager connection
        /// picked by ManagerIndex.
        /// </summary>
        public OPENED_ALL GET_OPENED_BY_USER(long Account, int ManagerIndex)
        {
            return this.oMT5Manager.GET_OPENED_BY_USER(Account, ManagerIndex);
        }

        /// <summary>
        /// Closed-position history; this public name forwards to the manager's
        /// GET_MGR_POS_USERID_HIS_ALT method.
        /// </summary>
        public MQ_MGR_CLOSED_POS_BY_USERID GET_MGR_POS_USERID_HIS(MQ_ADM_POD_PARAM oParam)
        {
            return this.oMT5Manager.GET_MGR_POS_USERID_HIS_ALT(oParam);
        }


        #region WALLET
    
        #region REDIS_REPLACE

        /// <summary>
        /// Books an admin deposit or withdrawal on a wallet in two writes. ADD_USER_LEDGER records
        /// an already APPROVED ledger row with a new reference. MAKE_TRANS_ENTRY then moves the
        /// amount. A successful call is recognisable by TransRef and LedgerID being set in the
        /// response; every failure path returns the empty response.
        /// </summary>
        public STRUCT_MASTER.CMT_TRANS_RESP MAKE_WALLET_ADMIN_TRANS(StructCRMLib.TRX_ADM_TRANS oReq)
        {
            STRUCT_MASTER.CMT_TRANS_RESP oResp = new STRUCT_MASTER.CMT_TRANS_RESP();
            try
            {
                if (oReq == null)
                {
                    return oResp;
                }

                if (this.oConnection.State != ConnectionState.Open)
                    this.InitializeDB();

                if (this.oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    SESSION_RET oSessResp = this.oAuthenticateObj.VALIDATE_USER_SESSION(oReq.Key);
                    // The creator must both match the session's login and be positive, so a zero
                    // CreatedBy is refused even if the session also resolves to zero.
                    if (oReq.CreatedBy != oSessResp.Login || !(oReq.CreatedBy > 0))
                    {
                        this.oLogMsg.logMsg("MAKE_WALLET_ADMIN_TRANS: Invalid sesson #" + oReq.Key + " " + oSessResp.Login.ToString(), LogItemSeverity.ERROR);
                        return oResp;
                    }
                }

                CMT_USER_TRANS oLedger = new CMT_USER_TRANS();
                oLedger.Account = oReq.SenderID;
                oLedger.Amount = oReq.Amt;
                oLedger.Status = CMT_STATUS.APPROVED;
                oLedger.Reference = this.GET_TRANS_REFERENCE();
                oLedger.LoginId = (int)oReq.Profile;
                oLedger.Remarks_Admin = oReq.Remarks;
                oLedger.Remarks_Trans = oReq.Remarks;
                oLedger.Remarks_Client = "";
                oLedger.Source = CMT_SOURCE.MT4;

                // Dept_Wdraw selects the direction: 1 is a credit/deposit, 2 is a
                // debit/withdrawal. For any other value neither branch runs, and the ledger keeps
                // whatever Trans_Source and Trans_type it was constructed with.
                if (oReq.Dept_Wdraw == 1)
                {
                    oLedger.Trans_Source = CMT_DEBIT_CREDIT.CREDIT;
                    oLedger.Trans_type = CMT_TRANS_TYPE.DEPOSIT;
                }
                if (oReq.Dept_Wdraw == 2)
                {
                    oLedger.Trans_Source = CMT_DEBIT_CREDIT.DEBIT;
                    oLedger.Trans_type = CMT_TRANS_TYPE.WITHDRAW;
                }

                Ret_BIGINT_W iRet = this.ADD_USER_LEDGER(oLedger);
                // A positive Result is the new ledger ID. Otherwise nothing further is written and
                // no error is logged here.
                if (iRet.Result > 0)
                {
                    CMT_PARAM_USER_TRANS param = new CMT_PARAM_USER_TRANS();
                    param.Accouunt = oReq.SenderID;
                    param.Amount = oLedger.Amount;

                    // Deposits are applied as APPROVED_PAY, while withdrawals go in as
                    // MONEY_IN_TRANSIT.
                    if (oReq.Dept_Wdraw == 1)
                        param.Status = CMT_STATUS.APPROVED_PAY;
                    if (oReq.Dept_Wdraw == 2)
                        param.Status = CMT_STATUS.MONEY_IN_TRANSIT;
                    param.Profile = (int)oReq.Profile;

                    string logStr = "DEPOSIT";
                    if (oReq.Dept_Wdraw == 1)
                        param.Trans_Type = CMT_DEBIT_CREDIT.CREDIT;
                    if (oReq.Dept_Wdraw == 2)
                    {
                        param.Trans_Type = CMT_DEBIT_CREDIT.DEBIT;
                        logStr = "WITHDRAW";
                    }

                    // Fee is copied from the ledger object, which this method never assigns.
                    param.Fee = oLedger.Fee;
                    var retMake = this.MAKE_TRANS_ENTRY(param);
                    if (retMake.Result == true)
                    {
                        this.oLogMsg.logMsg("MAKE_WALLET_ADMIN_TRANS: " + logStr + " " + oReq.SenderID + "," + oLedger.Amount + "", LogItemSeverity.MESSAGE);
                        oResp.TransRef = oLedger.Reference;
                        // The response reports a zero fee and takes its timestamp and ledger ID
                        // from the ledger insert, not from MAKE_TRANS_ENTRY.
                        oResp.Fee = 0;
                        oResp.Amount = oLedger.Amount;
                        oResp.oTransTime = new TIMESTAMP_INFO();
                        oResp.oTransTime.Tm_Str = iRet.Timestamp;
                        oResp.LedgerID = iRet.Result;
                    }
                    else
                    {
                        // Rolls back the ledger row written above, so a failed balance update does
                        // not leave an approved entry behind.
                        this.DEL_LEDGER_ENTRY(oReq.Key, (int)iRet.Result);
                        this.oLogMsg.logMsg("MAKE_WALLET_ADMIN_TRANS: Failed to make " + logStr + " " + oReq.SenderID + "," + oLedger.Amount + " " + retMake.MSG_USER, LogItemSeverity.ERROR);
                    }
                }



            }
            catch (Exception ex)
            {
                this.oLogMsg.logMsg("MAKE_WALLET_ADMIN_TRANS " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oResp;
        }

        /// <summary>
        /// Loads the wallet caches at start-up from a table of CMT_USER_INFO values. For each user
        /// it reads that profile's wallets across all currencies (empty Currency filter). It then
        /// indexes each wallet by account in two tables and appends it to per-email and per-profile
        /// lists. One try wraps the whole loop, so an exception, such as a user with no contact
        /// email, stops loading every user after it.
        /// </summary>
        public void INITIAL_WALLET_PR_v2(Hashtable ht_Users)
        {
            try
            {
                // Replaces the stored user table with the caller's instance rather than copying
                // it.
                this.ht_Wallet_Users = ht_Users;
                foreach (DictionaryEntry entry in this.ht_Wallet_Users)
                {
                    CMT_USER_INFO oUser = (CMT_USER_INFO)entry.Value;
                    CMT_ADM_PARAM_FILTER param = new CMT_ADM_PARAM_FILTER();
                    param.Profile = oUser.LoginID;
                    param.Key = "";
                    param.Currency = "";
                    List<CMT_USER_RISK_LMT> otWalUserRisk = this.GET_USER_RISK_BY_CURR_v2(param);
                    for (int j = 0; j < otWalUserRisk.Count; j++)
                    {
                        CMT_USER_RISK_LMT oRsk = otWalUserRisk[j];
                        CMT_USER_ACCOUNT_INFO oInfo = new CMT_USER_ACCOUNT_INFO();
                        oInfo.Balance = oRsk.Balance;
                        oInfo.Pending = oRsk.Pending;
                        oInfo.Account = oRsk.AccountID;
                        oInfo.Currency = oRsk.Curr;
                        // Login takes the risk row's Profile, while Profile takes the user's
                        // LoginID; SYNC_WALLET_CACHE fills the two fields the same way.
                        oInfo.Login = oRsk.Profile;
                        oInfo.Profile = oUser.LoginID;
                        oInfo.Email = oUser.oContact.Email;
                        oInfo.Tag = oRsk.Tag;

                      
                          // Account-keyed entries are overwritten, so a repeated account keeps
                          // only the latest wallet object.
                          if (!this.ht_User_Account_Info.Contains(oInfo.Account))
                        {
                            this.ht_User_Account_Info.Add(oInfo.Account, oInfo);
                        }
                        else
                        {
                            this.ht_User_Account_Info[oInfo.Account] = oInfo;
                        }

                        if (!this.ht_User_Account_Rsk.Contains(oInfo.Account))
                        {
                            this.ht_User_Account_Rsk.Add(oInfo.Account, oRsk);
                        }
                        else
                        {
                            this.ht_User_Account_Rsk[oInfo.Account] = oRsk;
                        }
                        // Email keys are upper-cased, so lookups in ht_User_Account_BY_EMAIL must
                        // upper-case too. The stored oInfo keeps the original casing.
                        string email = oUser.oContact.Email.ToUpper();
                        // Unlike the account-keyed tables, the email and profile lists are
                        // appended to. A second load adds the same accounts again rather than
                        // replacing them.
                        if (!this.ht_User_Account_BY_EMAIL.Contains(email))
                        {
                            ArrayList aEmail = new ArrayList();
                            aEmail.Add(oInfo);
                            this.ht_User_Account_BY_EMAIL.Add(email, aEmail);
                        }
                        else
                        {
                            ArrayList aEmail = (ArrayList)this.ht_User_Account_BY_EMAIL[email];
                            aEmail.Add(oInfo);
                            this.ht_User_Account_BY_EMAIL[email] = aEmail;
                        }
                        if (!this.ht_User_Account_BY_ID.Contains(oInfo.Profile))
                        {
                            ArrayList aAcc = new ArrayList();
                            aAcc.Add(oInfo);
                            this.ht_User_Account_BY_ID.Add(oInfo.Profile, aAcc);
                        }
                        else
                        {
                            ArrayList aAcc = (ArrayList)this.ht_User_Account_BY_ID[oInfo.Profile];
                            aAcc.Add(oInfo);
                            this.ht_User_Account_BY_ID[oInfo.Profile] = aAcc;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this.oLogMsg.logMsg("INITIAL_WALLET_PR " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
        }

        // The wallet cache takes a profile's wallets as the database holds them when another writer than MAKE_TRANS_ENTRY
        // moved them (WalletAPI's transfers, UPDATE_REQ_AMOUNT) or WalletAPI opened one: MAKE_TRANS_ENTRY writes from the cache.
        private void SYNC_WALLET_CACHE(int Profile)
        {
            foreach (CMT_USER_RISK_LMT oRsk in this.GET_USER_RISK_BY_CURR_v2(new CMT_ADM_PARAM_FILTER { Profile = Profile, Key = "", Currency = "" }))
            {
                // A Hashtable indexer returns null for a missing key, so a wallet opened since the
                // initial load comes out here as null.
                CMT_USER_ACCOUNT_INFO oInfo = this.ht_User_Account_Info[oRsk.AccountID] as CMT_USER_ACCOUNT_INFO;
                if (oInfo == null)
                {
                    // A new wallet takes its email from the cached profile, or "" when the profile
                    // is not cached, in which case it is listed under the empty email key.
                    StructCRMLib.TRX_PROFILE oPro = this.ht_User_Info[Profile] as StructCRMLib.TRX_PROFILE;
                    oInfo = new CMT_USER_ACCOUNT_INFO { Account = oRsk.AccountID, Currency = oRsk.Curr, Login = oRsk.Profile, Profile = Profile, Tag = oRsk.Tag, Email = oPro == null ? "" : oPro.Email };
                    this.ht_User_Account_Info[oRsk.AccountID] = oInfo;
                    if (!this.ht_User_Account_BY_ID.Contains(Profile))
                        this.ht_User_Account_BY_ID[Profile] = new ArrayList();
                    ((ArrayList)this.ht_User_Account_BY_ID[Profile]).Add(oInfo);
                    if (!this.ht_User_Account_BY_EMAIL.Contains(oInfo.Email.ToUpper()))
                        this.ht_User_Account_BY_EMAIL[oInfo.Email.ToUpper()] = new ArrayList();
                    ((ArrayList)this.ht_User_Account_BY_EMAIL[oInfo.Email.ToUpper()]).Add(oInfo);
                }
                // Balance and Pending are updated on the existing object. Every list entry sharing
                // that instance, by profile or by email, sees the new values without being
                // re-added.
                oInfo.Balance = oRsk.Balance;
                oInfo.Pending = oRsk.Pending;
                this.ht_User_Account_Rsk[oRsk.AccountID] = oRsk;
            }
        }

        /// <summary>
        /// Refreshes the wallets of the profiles owning either account, such as the two sides of a
        /// transfer.
        /// </summary>
        private void SYNC_WALLET_CACHE(string Account1, string Account2)
        {
            // Null accounts become "" because a Hashtable indexer throws on a null key. Accounts
            // not in the cache are skipped, and if both accounts belong to one profile it is
            // refreshed twice.
            foreach (string sAccount in new string[] { Account1 ?? "", Account2 ?? "" })
                if (this.ht_User_Account_Info[sAccount] is CMT_USER_ACCOUNT_INFO oInfo)
                    SYNC_WALLET_CACHE(oInfo.Profile);
        }

        #endregion

        #endregion


    }
}
