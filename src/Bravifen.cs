/*
 * Sets up a back-office service object and runs its background work. The constructor creates the
 * logger, the MT5 manager and the SQL connection string, builds the domain libraries and
 * subscribes to their events. It then seeds the reference-number generators and starts
 * long-running worker threads. Commission credits raised by the commission library come back
 * through Evt_IB_WLT_Trans, which finds the master's wallet account and posts an IB commission
 * wallet transaction. Two polling loops, one for leverage and one for spread, compare MT5 server
 * time with daily windows stored in the database, apply a rule when its window opens, log the
 * previous value, and restore it once the window closes. All of this work shares instance fields,
 * including the SQL connection the loops run their commands on.
 */
using System;
using System.Data;
using LoggerNxLib;
using MailerNxLib;
using StructCRMLib;
using WalletAPI;
using StructNxLib;
using System.Collections.Concurrent;
using UserKYCAPI;
using STRUCT_MASTER;
using AuthenticationAPI;
using System.Data.SqlClient;
using GenerateRefLib;
using System.Collections.Generic;
using System.Collections;
using VerificationAPI;

using MT5ManagerAPI;
using ExecutiveLib;
using CommissionLib;
using DepositLib;
using System.Threading;
using System.Text.RegularExpressions;

using MessageNxLib;
using SupportTicketNxLib;
using System.Linq;
using CoupanNx;


namespace Bravifen
{

    public partial class Bravifen
    {

        /// <summary>
        /// Stays empty when the database config has no DataSource, because the constructor assigns
        /// it only on that branch.
        /// </summary>
        private string connString = "";

        /// <summary>
        /// Created first in the constructor so that every later step, and the constructor's catch
        /// block, can write to Bravifen.log.
        /// </summary>
        LoggerNxLib.LoggerNxLib oLogMsg = null;
        MailerNxLib.MailerNxLib oMailer = null;
        WalletAPI.WalletAPI oWalletAPI = null;
        TRX_MST_SETTINGS oSettings = new TRX_MST_SETTINGS();
        UserKYCAPI.UserKYCAPI oUserKYC = null;
        VerificationAPI.VerificationAPI oVerificationAPI = null;

        /// <summary>
        /// Both polling loops issue every read, insert, update and delete on this one connection,
        /// from whichever thread runs the loop.
        /// </summary>
        SqlConnection oConnection = null;
        MT5ManagerAPI.MT5ManagerAPI oMT5Manager = null;
        /// <summary>
        /// These Hashtables are instance state reachable from every worker thread the constructor
        /// starts; Hashtable allows many concurrent readers with a single writer, so writes from
        /// more than one thread need outside locking.
        /// </summary>
        Hashtable ht_User_Pkg = new Hashtable();

        Hashtable ht_User_Info = new Hashtable();
        Hashtable ht_User_Accounts = new Hashtable();
        /// <summary>
        /// Unix epoch: GET_SERVER_TIME returns seconds since this instant, so for example 86400
        /// seconds becomes 1970-01-02 00:00:00.
        /// </summary>
        DateTime dtConstant = new DateTime(1970, 1, 1, 0, 0, 0);
         ExecutiveLib.ExecutiveLib  oExecutiveLib = null;

        CommissionLib.CommissionLib oCommissionLib = null;

        Hashtable ht_Dept_Info = new Hashtable();

        Hashtable ht_ReferCode_Info = new Hashtable();

        Hashtable ht_All_Users = new Hashtable();
        Hashtable ht_Coupan = new Hashtable();
       

        DepositLib.DepositLib oDepositObj = null;

        SupportTicketNxLib.SupportTicketNxLib oTicketObj = null;
        MessageNxLib.MessageNxLib oMessageObj = null;
        private AuthenticationAPI.AuthenticationAPI oAuthenticateObj = null;

        GenerateRefLib.GenerateRefLib oGenerateRef = null;
        CoupanNx.CoupanNx oCoupanObj = null;
        Hashtable ht_User_Account_Info = new Hashtable();
        Hashtable ht_User_Account_Rsk = new Hashtable();
        Hashtable ht_Wallet_Users = new Hashtable();
        Hashtable ht_User_Account_BY_ID = new Hashtable();
        Hashtable ht_User_Account_BY_EMAIL = new Hashtable();
        /// <summary>
        /// With the default DISABLED the constructor starts the PROCESS_PROC_USERS_DW thread;
        /// ENABLED skips only that thread, while the finance and CRM stat threads still start.
        /// </summary>
        private ENABLE_DISABLE oDebug = ENABLE_DISABLE.DISABLED;
        private ENABLE_DISABLE oPartnerAllow = ENABLE_DISABLE.ENABLED;


        Hashtable ht_PartnerInfo = new Hashtable();
        Hashtable ht_PartnerCode_Info = new Hashtable();

        int ManagerIndexADM = 0;

        Hashtable ht_Profile_Partner = new Hashtable();


        ENABLE_DISABLE oAuthenticate = ENABLE_DISABLE.DISABLED;
        private int nTransRefSeq = 1000;
        TC_BROKER_INFO oBrok = new TC_BROKER_INFO();

        System.Collections.Queue quCRM_Stat = new System.Collections.Queue();

        /// <summary>
        /// Builds dependencies in a fixed order: logger, MT5 manager, database, then the libraries,
        /// event subscriptions, initial loads, reference generators and finally the worker threads.
        /// </summary>
        public Bravifen(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, MTDLLPATHINI oMTConfigINI)
        {

            // An exception at any step ends the rest of initialization and is only logged, so
            // later libraries, event hookups and threads may not exist, yet the object is still
            // returned to the caller.
            try
            {

                oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, "Bravifen.log");
                // The MT5 manager is created before the database and libraries so its connect
                // event can be subscribed further down.
                oMT5Manager = new MT5ManagerAPI.MT5ManagerAPI(oLoggerINI, oDBConfig, oMTConfigINI, "BravifenMT5.log");
                oLogMsg.logMsg("MT5Manager object initalized ", StructNxLib.LogItemSeverity.INFO);
                if (oDBConfig.DataSource != null)
                {






                    // MultipleActiveResultSets lets a reader stay open while other commands run on
                    // the same connection, and ConnectTimeout is the number of seconds allowed for
                    // opening it.
                    connString = (new SqlConnectionStringBuilder()
                    {

                        DataSource = oDBConfig.DataSource,
                        UserID = oDBConfig.UserID,
                        Password = oDBConfig.Password,
                        InitialCatalog = oDBConfig.InitialCataLog,
                        IntegratedSecurity = false,
                        ConnectTimeout = 30,
                        MultipleActiveResultSets = true,
                        AsynchronousProcessing = true
                    }).ConnectionString;

                    oLogMsg.logMsg("Initialize(): " + oDBConfig.DataSource + ", " + oDBConfig.InitialCataLog, StructNxLib.LogItemSeverity.INFO);
                    // InitializeDB is called only on this branch, after connString has been
                    // assigned, so without a DataSource it never runs.
                    InitializeDB();
                }
                oMailer = new MailerNxLib.MailerNxLib(oLoggerINI, oDBConfig, "MailerCRM.log");
                oUserKYC = new UserKYCAPI.UserKYCAPI(oLoggerINI, oDBConfig, "UserKYC_CRM.log");
                oVerificationAPI = new VerificationAPI.VerificationAPI(oLoggerINI, oDBConfig, "Verification_CRM.log");
                oExecutiveLib = new ExecutiveLib.ExecutiveLib(oLoggerINI, oDBConfig, "Executive.log");


                oWalletAPI = new WalletAPI.WalletAPI(oLoggerINI, oDBConfig, "WalletAPI.log");

                oCommissionLib = new CommissionLib.CommissionLib(oLoggerINI, oDBConfig, oMTConfigINI, "CommisisonLib.log");
                // Wallet-transfer events from the commission library are routed to
                // Evt_IB_WLT_Trans; the subscription happens before INITIALIZE_IB_COMM and
                // INITIALIZE_USR_STAT, so any event those calls raise already has a handler.
                oCommissionLib.Evt_WLT_Trans += new CommissionLib.IBWLT_Trans_Hdlr(Evt_IB_WLT_Trans);

                oDepositObj = new DepositLib.DepositLib(oLoggerINI, oDBConfig, "DepositLib.log");
                oTicketObj = new SupportTicketNxLib.SupportTicketNxLib(oLoggerINI, oDBConfig, "TicketLib.log");
                oMessageObj = new MessageNxLib.MessageNxLib(oLoggerINI, oDBConfig, "MessageNxLib.log");

                // MT5 connect status changes are routed to Evt_MTConnect_Status.
                oMT5Manager.Evt_Connect += new MT5ManagerAPI.MT5ConnectHdlr(Evt_MTConnect_Status);

                oGenerateRef = new GenerateRefLib.GenerateRefLib(oLoggerINI, oDBConfig, "GenerateRefLib.log");
                oAuthenticateObj = new AuthenticationAPI.AuthenticationAPI(oLoggerINI, oDBConfig, "AuthenticationAPI.log", 30, 15);
                oCoupanObj = new CoupanNx.CoupanNx(oLoggerINI, oDBConfig, "oCoupanObj.log");

                
                // Runs once every library object exists and before the commission initialization
                // and the worker threads.
                PROCESS_UPLOAD_INITIAL();

                oCommissionLib.INITIALIZE_IB_COMM();
                oCommissionLib.INITIALIZE_USR_STAT();

                // Each config registers one reference type, enabled, with its length: USER 6,
                // APPROVAL 8, BANK 12 and COUPAN_CODE 12.
                StructNxLib.GENERATE_REF_CFG oReq;
                oReq = new GENERATE_REF_CFG();
                oReq.oStatus = ENABLE_DISABLE.ENABLED;
                oReq.oType = REF_TYPE.USER;
                oReq.Len = 6;
                oGenerateRef.INITIAL_REFER(oReq);

                StructNxLib.GENERATE_REF_CFG oReq1;
                oReq1 = new GENERATE_REF_CFG();
                oReq1.oStatus = ENABLE_DISABLE.ENABLED;
                oReq1.oType = REF_TYPE.APPROVAL;
                oReq1.Len = 8;
                oGenerateRef.INITIAL_REFER(oReq1);
                // A 100 ms pause follows the APPROVAL and BANK registrations; none follows USER or
                // COUPAN_CODE.
                Thread.Sleep(100);

                StructNxLib.GENERATE_REF_CFG oReq2;
                oReq2 = new GENERATE_REF_CFG();
                oReq2.oStatus = ENABLE_DISABLE.ENABLED;
                oReq2.oType = REF_TYPE.BANK;
                oReq2.Len = 12;
                oGenerateRef.INITIAL_REFER(oReq2);
                Thread.Sleep(100);

                StructNxLib.GENERATE_REF_CFG oReq3;
                oReq3 = new GENERATE_REF_CFG();
                oReq3.oStatus = ENABLE_DISABLE.ENABLED;
                oReq3.oType = REF_TYPE.COUPAN_CODE;
                oReq3.Len = 12;
                
                oGenerateRef.INITIAL_REFER(oReq3);

                // Only this thread depends on oDebug; the other two always start.
                if (oDebug == ENABLE_DISABLE.DISABLED)
                {
                    ThreadStart oStarter = delegate { this.PROCESS_PROC_USERS_DW(); };
                    // Threads made with new Thread are foreground by default, so these endless
                    // loops keep the process alive.
                    Thread oThread = new Thread(oStarter);
                    oThread.Start();
                }
               
               
                // The finance thread starts whether or not the users thread did.
                ThreadStart oStarterA = delegate { this.PROCESS_PROC_FINANCE(); };
                Thread oThreadA = new Thread(oStarterA);
                oThreadA.Start();

                ThreadStart oStarterB = delegate { this.PROCESS_STAT_CRM(); };
                Thread oThreadB = new Thread(oStarterB);
                oThreadB.Start();    


            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("Bravifen(): " + ex.Message.ToString(), StructNxLib.LogItemSeverity.INFO);

            }
        }


        /// <summary>
        /// Handles the commission library's wallet-transfer event by looking up the master's
        /// account with tag "0" and, if that account is present, posting an IB_COMM wallet
        /// transaction for the event's amount and remarks through MAKE_WALLET_TRANS_IT.
        /// </summary>
        private void Evt_IB_WLT_Trans(object e, IB_WLTDEPT_Args oDeptArgs)
        {
            try
            {

                oLogMsg.logMsg("Evt_IB_WLT_Trans: Tragger for " + oDeptArgs.oTrans.MasterID.ToString()
                    + "," + oDeptArgs.oTrans.Amt.ToString(),
                     StructNxLib.LogItemSeverity.ERROR);
                CMT_TRANS_REQ oReq1 = new CMT_TRANS_REQ();

                

                // MasterID is cast to int for the lookup; "0" is passed as the tag.
                CMT_USER_ACCOUNT_INFO oIBWallet = GET_USER_ACCOUNT_BY_TAG_v2((int)oDeptArgs.oTrans.MasterID,"0");
                // A null Account and an empty Account each log their own message and post nothing.
                if (oIBWallet.Account != null)
                {
                    if (oIBWallet.Account.Length > 0)
                    {
                        // The wallet account goes in SenderID; no other party is set on the
                        // request here.
                        oReq1.SenderID = oIBWallet.Account;
                        oReq1.Type = CMT_TRANS_TYPE.IB_COMM;

                        oReq1.Amount = oDeptArgs.oTrans.Amt;
                        oReq1.Remarks = oDeptArgs.oTrans.Remarks;
                        CMT_TRANS_RESP oIBTransResp = MAKE_WALLET_TRANS_IT(oReq1);

                        // A non-empty TransRef counts as success; an empty one is logged as a
                        // failure and is not retried.
                        if (oIBTransResp.TransRef.Length > 0)
                            oLogMsg.logMsg("Evt_IB_WLT_Trans: Credit IB Commission to Wallet " + oIBTransResp.TransRef +
                                ", [Wallet: " + oReq1.SenderID + "], Amt: " + oDeptArgs.oTrans.Amt.ToString(), StructNxLib.LogItemSeverity.INFO);
                        else
                            oLogMsg.logMsg("Evt_IB_WLT_Trans: Failed to credit IB Commission to Wallet ",
                                 StructNxLib.LogItemSeverity.ERROR);

                    }
                    else
                        oLogMsg.logMsg("Evt_IB_WLT_Trans: Invalid Wallet for " + oDeptArgs.oTrans.MasterID.ToString(),
                            StructNxLib.LogItemSeverity.ERROR);
                }
                else
                    oLogMsg.logMsg("Evt_IB_WLT_Trans: Failed to fetch wallet " + oDeptArgs.oTrans.MasterID.ToString(),
                        StructNxLib.LogItemSeverity.ERROR);


            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed so they do not propagate back into the
                // commission library's event call.
                oLogMsg.logMsg("Evt_IB_WLT_Trans(): " + ex.Message.ToString(), StructNxLib.LogItemSeverity.INFO);

            }

        }

        /// <summary>
        /// Handler for the MT5 manager's connect event; it copies MakeConnect into a local and
        /// changes no field.
        /// </summary>
        private void Evt_MTConnect_Status(object e, MT5ManagerAPI.MT5ConnectArgs oTradeArgs)
        {
            bool bConnected = oTradeArgs.MakeConnect;
        }

        /// <summary>
        /// Endless loop for one MT5 manager index. Once a second it reads server time, loads the
        /// dynamic leverage rules and, for each rule, applies or restores leverage depending on
        /// whether server time is inside the rule's daily window. The rule's Active flag, which
        /// this loop flips, decides which action applies.
        /// </summary>
        private void PROCESS_PGX_LEVE(int MGRIndex)
        {

            while (true)
            {
                try
                {
                    double dSecs = oMT5Manager.GET_SERVER_TIME(MGRIndex);
                    // Converts the server's epoch seconds into a DateTime, which is used for every
                    // window test in this pass.
                    DateTime dt = dtConstant.AddSeconds(dSecs);



                    TRX_IN_PARAM oReq = new TRX_IN_PARAM();
                    oReq.Reserve1 = "";
                    oReq.Reserve2 = "";
                    oReq.Reserve3 = "";
                    oReq.Reserve4 = "";

                    PGX_DYNAMIC_LEVERAGE_GET oLevRules = GET_PGX_DYNAMIC_LEVERAGE(oReq);
                    for (int a = 0; a < oLevRules.lstPGX.Count; a++)
                    {

                        PGX_DYNAMIC_LEVERAGE_INFO oInfo = oLevRules.lstPGX[a];
                        DateTime dT1 = Convert.ToDateTime(oInfo.oLev.dtFrom);
                        // Only the hour and minute of the rule times are kept, placed on the
                        // server's current date. For example, a from time of 09:30 and a to time
                        // of 17:00, checked at server time 10:15, gives dT1 09:30 and dT2 17:00 on
                        // that day, so the rule is inside its window; the inside test can only
                        // hold when from is earlier than to.
                        dT1 = new DateTime(dt.Year, dt.Month, dt.Day, dT1.Hour, dT1.Minute, 0);

                        DateTime dT2 = Convert.ToDateTime(oInfo.oLev.dtTo);
                        dT2 = new DateTime(dt.Year, dt.Month, dt.Day, dT2.Hour, dT2.Minute, 0);
                        // DISABLED here means the rule is not yet applied, so this branch applies
                        // it when the window is open.
                        if (oInfo.oLev.Active == ENABLE_DISABLE.DISABLED)
                        {
                            // The window is half-open: the from minute counts as inside and the to
                            // minute counts as outside.
                            if (dt >= dT1 && dt < dT2)
                            {
                                // A null list skips both the changes and the flag update, so the
                                // rule is checked again on the next pass.
                                if (oInfo.oLev.lstStr != null)
                                {

                                    string sqlx1;
                                    // With GRP_ACCOUNT 1, entries are group names that are
                                    // expanded to accounts through GET_USERS_BYGRP_1; with 2,
                                    // entries are parsed as account numbers; any other value
                                    // changes no account, but the rule is still flagged ENABLED
                                    // below.
                                    if (oInfo.oLev.GRP_ACCOUNT == 1)
                                    {

                                        for (int b = 0; b < oInfo.oLev.lstStr.Count; b++)
                                        {
                                            string sGroup = oInfo.oLev.lstStr[b];

                                            List<MT_USERS> lstGroupUsers = oMT5Manager.GET_USERS_BYGRP_1(sGroup, MGRIndex);


                                            for (int c = 0; c < lstGroupUsers.Count; c++)
                                            {
                                                MT_USERS oMTUser = lstGroupUsers[c];
                                               
                                                // Every account in the group is set to the rule's
                                                // leverage.
                                                Ret_BOOL oRespLEv = oMT5Manager.CHANGE_LEVERAGE(oMTUser.AC, oInfo.oLev.Leverage, MGRIndex);

                                                // A log row is written only when the change
                                                // succeeds, and the restore branch reads only these
                                                // rows, so an account whose change failed is never
                                                // restored.
                                                if (oRespLEv.Result == true)
                                                {
                                                    // save
                                                    string sql4 = "Insert into tbl_PGX_Dynamic_Leverage_Log ([DynamicID], [Leverage], [Account] ) values (@ID, @Lever, @Account)";
                                                    using (SqlCommand ocmd = new SqlCommand(sql4, oConnection))
                                                    {
                                                        ocmd.Parameters.Add("@Account", SqlDbType.BigInt).Value = oMTUser.AC;
                                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                                        // The logged leverage is LV from the group listing,
                                                        // which was read before the change.
                                                        ocmd.Parameters.Add("@Lever", SqlDbType.Int).Value = oMTUser.LV;
                                                        ocmd.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    if (oInfo.oLev.GRP_ACCOUNT == 2)
                                    {
                                        for (int b = 0; b < oInfo.oLev.lstStr.Count; b++)
                                        {
                                            // Convert.ToInt64 throws on a non-numeric entry, which
                                            // ends this whole pass in the catch; the remaining
                                            // rules wait for the next pass.
                                            long nAc = Convert.ToInt64(oInfo.oLev.lstStr[b]);
                                            // The user info is read before the change, so its
                                            // Leverage is the value in effect beforehand, and that
                                            // value is logged for the later restore.
                                            MT_USER_INFO oMTUser = oMT5Manager.GET_USER_INFO(nAc, MGRIndex);

                                            Ret_BOOL oRespLEv = oMT5Manager.CHANGE_LEVERAGE(nAc, oInfo.oLev.Leverage, MGRIndex);

                                            if (oRespLEv.Result == true)
                                            {
                                                // save
                                                string sql4 = "Insert into tbl_PGX_Dynamic_Leverage_Log ([DynamicID], [Leverage], [Account] ) values (@ID, @Lever, @Account)";
                                                using (SqlCommand ocmd = new SqlCommand(sql4, oConnection))
                                                {
                                                    ocmd.Parameters.Add("@Account", SqlDbType.BigInt).Value = nAc;
                                                    ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                                    ocmd.Parameters.Add("@Lever", SqlDbType.Int).Value = oMTUser.Leverage;
                                                    ocmd.ExecuteNonQuery();
                                                }
                                            }
                                        }
                                    }

                                    // The rule is flagged ENABLED after the loops whatever the
                                    // per-account results were, so accounts that failed are not
                                    // retried while the window stays open.
                                    sqlx1 = "Update tbl_PGX_Dynamic_Leverage set [Active] = @Active where DynamicID = @ID ";
                                    using (SqlCommand ocmd = new SqlCommand(sqlx1, oConnection))
                                    {
                                        ocmd.Parameters.Add("@Active", SqlDbType.Int).Value = ENABLE_DISABLE.ENABLED;
                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                        ocmd.ExecuteNonQuery();
                                    }

                                }
                            }
                        }

                        if (oInfo.oLev.Active == ENABLE_DISABLE.ENABLED)
                        {
                            // Outside means at or after the to minute, or before the from minute,
                            // on the server's current date.
                            if (dt >= dT2 || dt < dT1)
                            {
                                string sqlx1;
                                if (oInfo.oLev.GRP_ACCOUNT == 1)
                                {
                                    for (int b = 0; b < oInfo.oLev.lstStr.Count; b++)
                                    {
                                        // Empty entries are skipped in the restore branch.
                                        if (oInfo.oLev.lstStr[b].Length > 0)
                                        {
                                            string sGroup = oInfo.oLev.lstStr[b];
                                            List<MT_USERS> lstGroupUsers = oMT5Manager.GET_USERS_BYGRP_1(sGroup, MGRIndex);
                                            for (int c = 0; c < lstGroupUsers.Count; c++)
                                            {
                                                MT_USERS oMTUser = lstGroupUsers[c];
                                                int Leve = 0;

                                                // Fetches the leverage that was logged for this rule
                                                // and account when the rule was applied.
                                                string sqlx21 = "Select [Leverage] from [tbl_PGX_Dynamic_Leverage_Log] where [DynamicID] = @ID and [Account] = @Account";
                                                using (SqlCommand ocmd1 = new SqlCommand(sqlx21, oConnection))
                                                {
                                                    ocmd1.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                                    ocmd1.Parameters.Add("@Account", SqlDbType.BigInt).Value = oMTUser.AC;

                                                    using (SqlDataReader oDR = ocmd1.ExecuteReader())
                                                    {
                                                        if (oDR.Read())
                                                        {
                                                            Leve = Convert.ToInt32(oDR.GetValue(0));
                                                        }
                                                    }
                                                }
                                                // With no log row, or a stored 0, Leve stays 0 and
                                                // the account is left untouched.
                                                if (Leve == 0)
                                                    continue;

                                                // Restores the logged leverage.
                                                Ret_BOOL oRespLEv = oMT5Manager.CHANGE_LEVERAGE(oMTUser.AC, Leve, MGRIndex);

                                                if (oRespLEv.Result == true)
                                                {
                                                    // save

                                                    string sql4 = "delete from [tbl_PGX_Dynamic_Leverage_Log]  where [DynamicID] = @ID and [Account] = @Account ";
                                                    // The log row is removed only after a successful
                                                    // restore; after a failed restore the row stays.
                                                    using (SqlCommand ocmd = new SqlCommand(sql4, oConnection))
                                                    {
                                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                                        ocmd.Parameters.Add("@Account", SqlDbType.BigInt).Value = oMTUser.AC;
                                                        ocmd.ExecuteNonQuery();
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                if (oInfo.oLev.GRP_ACCOUNT == 2)
                                {
                                    for (int b = 0; b < oInfo.oLev.lstStr.Count; b++)
                                    {
                                        if (oInfo.oLev.lstStr[b].Length > 0)
                                        {
                                            long nAc = Convert.ToInt64(oInfo.oLev.lstStr[b]);
                                            int Leve = 0;

                                            string sqlx21 = "Select [Leverage] from [tbl_PGX_Dynamic_Leverage_Log] where [DynamicID] = @ID and [Account] = @Account";
                                            using (SqlCommand ocmd1 = new SqlCommand(sqlx21, oConnection))
                                            {
                                                ocmd1.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                                ocmd1.Parameters.Add("@Account", SqlDbType.BigInt).Value = nAc;

                                                using (SqlDataReader oDR = ocmd1.ExecuteReader())
                                                {
                                                    if (oDR.Read())
                                                    {
                                                        Leve = Convert.ToInt32(oDR.GetValue(0));
                                                    }
                                                }
                                            }
                                            if (Leve == 0)
                                                continue;

                                            Ret_BOOL oRespLEv = oMT5Manager.CHANGE_LEVERAGE(nAc, Leve, MGRIndex);

                                            if (oRespLEv.Result == true)
                                            {
                                                string sql4 = "delete from [tbl_PGX_Dynamic_Leverage_Log]  where [DynamicID] = @ID and [Account] = @Account ";
                                                using (SqlCommand ocmd = new SqlCommand(sql4, oConnection))
                                                {
                                                    ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                                    ocmd.Parameters.Add("@Account", SqlDbType.BigInt).Value = nAc;
                                                    ocmd.ExecuteNonQuery();
                                                }
                                            }
                                        }

                                    }
                                }
                                // The rule is flagged DISABLED unconditionally, so it is applied
                                // again the next time its window opens.
                                sqlx1 = "Update tbl_PGX_Dynamic_Leverage set [Active] = @Active where DynamicID = @ID ";
                                using (SqlCommand ocmd = new SqlCommand(sqlx1, oConnection))
                                {
                                    ocmd.Parameters.Add("@Active", SqlDbType.Int).Value = ENABLE_DISABLE.DISABLED;
                                    ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                    ocmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // One exception ends the current pass, including any rules not yet processed;
                    // the loop itself carries on after the sleep.
                    oLogMsg.logMsg("PROCESS_PGX_LEVE(): " + ex.Message.ToString(), StructNxLib.LogItemSeverity.INFO);

                }
                // One second between passes.
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Same apply-and-restore cycle for group symbol spreads, run every 10 seconds. Unlike the
        /// leverage loop, the log row and the Active flag change only when the MT5 call succeeds.
        /// </summary>
        private void PROCESS_PGX_SPRD(int MGRIndex)
        {
            int oInterval = 10000;
            while (true)
            {
                try
                {
                    double dSecs = oMT5Manager.GET_SERVER_TIME(MGRIndex);
                    DateTime dt = dtConstant.AddSeconds(dSecs);

                    TRX_IN_PARAM oReq = new TRX_IN_PARAM();
                    oReq.Reserve1 = "";
                    oReq.Reserve2 = "";
                    oReq.Reserve3 = "";
                    oReq.Reserve4 = "";


                    List<PGX_DYNAMIC_SPREAD_GET> lstSpreadRules = GET_PGX_DYNAMIC_SPREAD(oReq);

                    for (int a = 0; a < lstSpreadRules.Count; a++)
                    {
                        PGX_DYNAMIC_SPREAD_GET oInfo = lstSpreadRules[a];

                        DateTime dT1 = Convert.ToDateTime(oInfo.oSpread.dtFrom);
                        // As in the leverage loop, the rule's hour and minute are placed on the
                        // server's current date, and the window is half-open.
                        dT1 = new DateTime(dt.Year, dt.Month, dt.Day, dT1.Hour, dT1.Minute, 0);

                        DateTime dT2 = Convert.ToDateTime(oInfo.oSpread.dtTo);
                        dT2 = new DateTime(dt.Year, dt.Month, dt.Day, dT2.Hour, dT2.Minute, 0);
                        if (oInfo.oSpread.oActive == ENABLE_DISABLE.DISABLED)
                        {
                            if (dt >= dT1 && dt < dT2)
                            {


                                // BalanceDiff and SpreadDiff are both set to the rule's Spread
                                // value.
                                MTM_GRP_SYMBOL_SPREAD oMX = new MTM_GRP_SYMBOL_SPREAD();
                                oMX.BalanceDiff = oInfo.oSpread.Spread;
                                oMX.SpreadDiff = oInfo.oSpread.Spread;
                                oMX.Group = oInfo.oSpread.Group;
                                oMX.Symbol = oInfo.oSpread.Symbol;

                                MT_PARAM oSymbolParam = new MT_PARAM();
                                oSymbolParam.Reserve1 = oMX.Group;
                                oSymbolParam.Reserve2 = oMX.Symbol;

                                // The group symbol info is read before the change, so sSpread_Diff
                                // holds the spread in effect beforehand, and that value is what
                                // gets logged.
                                MQ_GRP_SYMBOL_INFO oSymbolInfo = oMT5Manager.GET_GRP_SYMBOL_INFO(oSymbolParam);

                                Ret_BOOL oRespSPX = oMT5Manager.ADD_EDIT_MGR_GRP_SYMBOL_SPREAD_ONLY(oMX);

                                // On failure neither the log row nor the flag is written, so the
                                // rule stays DISABLED and is tried again on the next pass.
                                if (oRespSPX.Result == true)
                                {
                                    // The log stores the spread and symbol under DynamicID, and
                                    // the restore branch looks rows up by DynamicID alone.
                                    string sql1 = "Insert into tbl_PGX_Dynamic_Spread_Logs ([DynamicID], [Spread], [Symbol]) values (@ID, @Sprd, @Symbol)";
                                    using (SqlCommand ocmd = new SqlCommand(sql1, oConnection))
                                    {
                                        ocmd.Parameters.Add("@Sprd", SqlDbType.Int).Value = oSymbolInfo.sSpread_Diff;
                                        ocmd.Parameters.Add("@Symbol", SqlDbType.VarChar).Value = oMX.Symbol;
                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                        ocmd.ExecuteNonQuery();

                                    }
                                    string sqlx1 = "Update tbl_PGX_Dynamic_Spread set [Active] = @Active where DynamicID = @ID ";
                                    using (SqlCommand ocmd = new SqlCommand(sqlx1, oConnection))
                                    {
                                        ocmd.Parameters.Add("@Active", SqlDbType.Int).Value = ENABLE_DISABLE.ENABLED;
                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                        ocmd.ExecuteNonQuery();
                                    }
                                }
                            }
                        }

                        if (oInfo.oSpread.oActive == ENABLE_DISABLE.ENABLED)
                        {
                            if (dt >= dT2 || dt < dT1)
                            {
                                // Revert Spread

                                int nSprd = 0;
                                // Reads the first logged row for the rule; with no row, nSprd
                                // stays 0 and 0 is written as the spread.
                                string sqlx21 = "Select [Spread] from tbl_PGX_Dynamic_Spread_Logs where [DynamicID] = @ID ";
                                using (SqlCommand ocmd1 = new SqlCommand(sqlx21, oConnection))
                                {
                                    ocmd1.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;

                                    using (SqlDataReader oDR = ocmd1.ExecuteReader())
                                    {
                                        if (oDR.Read())
                                        {
                                            nSprd = Convert.ToInt32(oDR.GetValue(0));
                                        }
                                    }
                                }
                                // The restore sends the logged value as both BalanceDiff and
                                // SpreadDiff for the rule's group and symbol.
                                MTM_GRP_SYMBOL_SPREAD oMX = new MTM_GRP_SYMBOL_SPREAD();
                                oMX.BalanceDiff = nSprd;
                                oMX.SpreadDiff = nSprd;
                                oMX.Group = oInfo.oSpread.Group;
                                oMX.Symbol = oInfo.oSpread.Symbol;

                                Ret_BOOL oRespSPX = oMT5Manager.ADD_EDIT_MGR_GRP_SYMBOL_SPREAD_ONLY(oMX);

                                // If the restore fails, the log row and the ENABLED flag stay, so
                                // the restore is retried on the next pass.
                                if (oRespSPX.Result == true)
                                {
                                    string sql4 = "delete from tbl_PGX_Dynamic_Spread_Logs  where [DynamicID] = @ID ";
                                    using (SqlCommand ocmd = new SqlCommand(sql4, oConnection))
                                    {
                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                        ocmd.ExecuteNonQuery();
                                    }

                                    string sqlx1 = "Update tbl_PGX_Dynamic_Spread set [Active] = @Active where DynamicID = @ID ";
                                    using (SqlCommand ocmd = new SqlCommand(sqlx1, oConnection))
                                    {
                                        ocmd.Parameters.Add("@Active", SqlDbType.Int).Value = ENABLE_DISABLE.DISABLED;
                                        ocmd.Parameters.Add("@ID", SqlDbType.BigInt).Value = oInfo.DynamicID;
                                        ocmd.ExecuteNonQuery();
                                    }
                                }

                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the current pass; the loop resumes after the interval.
                    oLogMsg.logMsg("PROCESS_PGX_SPRD(): " + ex.Message.ToString(),
                        StructNxLib.LogItemSeverity.ERROR);

                }
                // Passes run 10000 ms apart.
                Thread.Sleep(oInterval);

            }
        }


    }
}
