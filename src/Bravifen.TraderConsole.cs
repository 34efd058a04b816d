/*
 * Connects admin requests to an MT5 manager wrapper (oMT5Manager), to an executive library
 * (oExecutiveLib) and to three SQL Server tables: tbl_ManagerADM, tbl_PGX_Cfg and
 * tbl_PGX_Dynamic_Leverage. Each method takes a request object, calls the wrapper or runs SQL over
 * the shared oConnection, and returns a result object. No method lets an exception escape: it is
 * logged through oLogMsg and the default or partly filled result is returned. Routing tags follow
 * the pattern plugin_manager_broker, and GET_PGX_RGT and DEL_PGX_RTG build them the same way. Only
 * the admin-manager methods reopen the connection through InitializeDB; the others expect
 * oConnection to be open already.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using StructNxLib;
using StructCRMLib;
using MT5ManagerAPI;
using DepositLib;
using MessageNxLib;
using AuthenticationAPI;
using GenerateRefLib;
using CommissionLib;
using ExecutiveLib;
using SupportTicketNxLib;
using CoupanNx;
using UserKYCAPI;
using WalletAPI;

namespace Bravifen
{
    public partial class Bravifen
    {  
        /// <summary>
        /// Registers an admin manager with the MT5 wrapper, then mirrors it into tbl_ManagerADM. A
        /// positive return from INITIAL_ADD_ADMIN is taken as the manager's new index and drives an
        /// insert or update. A zero or negative return only allows a password update of a row that
        /// already matches both ID and the caller's index.
        /// </summary>
        public Ret_BOOL ADD_CRM_ADM_MANAGER(TRX_MANAGER oManager)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            try
            {
                // Result starts false, so the null-input return, an exception and the "Invalid
                // Admin Id" branch all report failure.
                oRes.Result = false;
                if (oManager == null) return oRes;
                // Any state other than Open (Closed, Broken, Connecting) triggers InitializeDB
                // before the SQL below runs.
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                MT_MANAGER_INFO oInfo = new MT_MANAGER_INFO();
                oInfo.ManagerID = oManager.ManagerID;
                oInfo.Manager_Index = oManager.ManagerIndex;
                // The manager is always registered as enabled, with a fixed server code; server,
                // password and demo/live come from the caller.
                oInfo.oStatus = ENABLE_DISABLE.ENABLE;
                oInfo.ServerCODE = "Manageradm";
                oInfo.ServerConfig = oManager.Server;
                oInfo.Password = oManager.Password;
                oInfo.oDemo = oManager.oDemo;
                // The returned Result doubles as a success flag and as the index stored in
                // ManagerIndex below, e.g. a return of 3 for ManagerID 5 leads to a row with
                // ManagerIndex 3.
                Ret_INT oRet = oMT5Manager.INITIAL_ADD_ADMIN(oInfo);
                oLogMsg.logMsg("ADD_CRM_ADM_MANAGER " + oRet.Result.ToString(), StructNxLib.LogItemSeverity.ERROR);
                if (oRet.Result > 0)
                {
                    int iCount = 0;
                    // The existence check looks at ManagerID alone, so a row with any index counts
                    // as existing.
                    string sQuery = "Select count(*) from tbl_ManagerADM with (nolock) where [ManagerID] = @ManagerID";
                    using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                    {
                        sqlComm.Parameters.Add("@ManagerID", SqlDbType.Int).Value = oManager.ManagerID;

                        using (SqlDataReader dbRdr = sqlComm.ExecuteReader())
                        {
                            // COUNT(*) always yields one row; iCount stays 0 only if it is 0 or,
                            // defensively, NULL.
                            if (dbRdr.Read())
                            {
                                if (!dbRdr.IsDBNull(0))
                                {
                                    iCount = Convert.ToInt32(dbRdr.GetValue(0)); 
                                }
                            }
                        }
                    }

                    // No row yet inserts the full record with the wrapper's index; an existing row
                    // gets the new password and the new index, so a re-registration that returns a
                    // different index overwrites the stored one.
                    if (iCount <= 0)
                    {
                        string sQuery2 = "Insert into tbl_ManagerADM ([ManagerIndex], [ManagerID], [Password], [ServerConfig], [DEMO_LIVE] ) values (@ManagerIndex, @ManagerID, @Password, @ServerConfig, @DEMO_LIVE)";
                        using (SqlCommand sqlComm = new SqlCommand(sQuery2, oConnection))
                        {
                            sqlComm.Parameters.Add("@ManagerIndex", SqlDbType.Int).Value = oRet.Result;
                            sqlComm.Parameters.Add("@ManagerID", SqlDbType.Int).Value = oInfo.ManagerID;
                            sqlComm.Parameters.Add("@Password", SqlDbType.VarChar, 250).Value = oInfo.Password;
                            sqlComm.Parameters.Add("@ServerConfig", SqlDbType.VarChar, 250).Value = oInfo.ServerConfig;
                            // The DEMO_LIVE enum is stored as its integer value and read back by
                            // casting in GET_CRM_ADM_MANAGER.
                            sqlComm.Parameters.Add("@DEMO_LIVE", SqlDbType.Int).Value = (int)oManager.oDemo;
                            sqlComm.ExecuteNonQuery();
                            oRes.Result = true;
                            oRes.MSG_USER = "Admin added sucecssfully";
                        }
                    }
                    else
                    {
                        string sQuery2 = "Update tbl_ManagerADM set [Password] = @Password,ManagerIndex = @ManagerIndex where [ManagerID] = @ManagerID ";
                        using (SqlCommand sqlComm = new SqlCommand(sQuery2, oConnection))
                        {
                            sqlComm.Parameters.Add("@ManagerIndex", SqlDbType.Int).Value = oRet.Result;
                            sqlComm.Parameters.Add("@ManagerID", SqlDbType.Int).Value = oInfo.ManagerID;
                            sqlComm.Parameters.Add("@Password", SqlDbType.VarChar, 250).Value = oInfo.Password;
                            sqlComm.Parameters.Add("@ServerConfig", SqlDbType.VarChar, 250).Value = oInfo.ServerConfig;
                            sqlComm.ExecuteNonQuery();
                            oRes.Result = true;
                            oRes.MSG_USER = "Admin updated sucecssfully";
                        }
                    }
                }
                else
                {
                    // Reached when INITIAL_ADD_ADMIN returns 0 or less. Here the caller's own
                    // ManagerIndex is used, and both ID and index must match an existing row.
                    int iCount = 0;
                    string sQuery = "Select count(*) from tbl_ManagerADM with (nolock) where [ManagerID] = @ManagerID and ManagerIndex = @ManagerIndex ";
                    using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                    {
                        sqlComm.Parameters.Add("@ManagerIndex", SqlDbType.Int).Value = oManager.ManagerIndex;
                        sqlComm.Parameters.Add("@ManagerID", SqlDbType.Int).Value = oManager.ManagerID;
                        using (SqlDataReader dbRdr = sqlComm.ExecuteReader())
                        {
                            if (dbRdr.Read())
                            {
                                if (!dbRdr.IsDBNull(0))
                                {
                                    iCount = Convert.ToInt32(dbRdr.GetValue(0));  
                                }
                            }
                        }
                    }

                    // A match updates the password only; no match returns false with "Invalid
                    // Admin Id", and nothing is written.
                    if (iCount > 0)
                    {
                        string sQuery2 = "Update tbl_ManagerADM set [Password] = @Password where [ManagerID] = @ManagerID and ManagerIndex = @ManagerIndex ";
                        using (SqlCommand sqlComm = new SqlCommand(sQuery2, oConnection))
                        {
                            sqlComm.Parameters.Add("@ManagerIndex", SqlDbType.Int).Value = oManager.ManagerIndex;
                            sqlComm.Parameters.Add("@ManagerID", SqlDbType.Int).Value = oInfo.ManagerID;
                            sqlComm.Parameters.Add("@Password", SqlDbType.VarChar, 250).Value = oInfo.Password;
                            sqlComm.Parameters.Add("@ServerConfig", SqlDbType.VarChar, 250).Value = oInfo.ServerConfig;
                            sqlComm.ExecuteNonQuery();
                            oRes.Result = true;
                            oRes.MSG_USER = "Admin Updated Sucecssfully";
                        }
                    }
                    else
                    {
                        oRes.Result = false;
                        oRes.MSG_USER = "Invalid Admin Id";
                    }
                }                
            }
            catch( Exception ex)
            {
                // Any exception leaves Result as it was. If it happens before a row is written,
                // Result is still false.
                oLogMsg.logMsg("ADD_CRM_MANAGER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Returns every row of tbl_ManagerADM as TRX_MANAGER objects. A null parameter gives an
        /// empty list, and an exception gives whatever was read before it.
        /// </summary>
        public List<TRX_MANAGER> GET_CRM_ADM_MANAGER(TRX_PARAM oParam)
        {
            List<TRX_MANAGER> lstManager = new List<TRX_MANAGER>();
            try
            {
                if (oParam == null) return lstManager;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                // Convert.ToInt32 on a null string returns 0; a non-numeric Reserve1 throws and
                // yields an empty list.
                int BrokerID = Convert.ToInt32(oParam.Reserve1);
                // The query has no WHERE clause, so all stored managers are returned.
                string sQuery = "Select [ManagerIndex], [ManagerID], [Password], [ServerConfig], [DEMO_LIVE] from tbl_ManagerADM with (nolock) ";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {
                    using (SqlDataReader dbRdr = sqlComm.ExecuteReader())
                    {
                        while (dbRdr.Read())
                        {
                            // Rows with a NULL ManagerIndex are skipped; the other columns are
                            // converted without null checks.
                            if (!dbRdr.IsDBNull(0))
                            {
                                TRX_MANAGER oManager = new TRX_MANAGER();
                                oManager.ManagerIndex = Convert.ToInt32(dbRdr.GetValue(0));
                                oManager.ManagerID = Convert.ToInt32(dbRdr.GetValue(1));
                                oManager.Password = Convert.ToString(dbRdr.GetValue(2));
                                oManager.Server = Convert.ToString(dbRdr.GetValue(3));
                                // The stored integer is cast straight to DEMO_LIVE, matching how
                                // ADD_CRM_ADM_MANAGER writes it.
                                oManager.oDemo = (DEMO_LIVE)Convert.ToInt32(dbRdr.GetValue(4));
                                lstManager.Add(oManager);
                            }
                        }
                    }
                }

            }
            catch( Exception ex)
            {
                oLogMsg.logMsg("GET_CRM_ADM_MANAGER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstManager;
        }

        /// <summary>
        /// Deletes the admin-manager rows matching a manager ID (Reserve1) and a server config
        /// string (Reserve2). Result is true whenever the statement runs, even if no row matched,
        /// because the affected-row count is not checked.
        /// </summary>
        public Ret_BOOL DEL_CRM_ADM_MANAGER(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            try
            {
                oRes.Result = false;
                if (oParam == null) return oRes;
                if (oConnection.State != ConnectionState.Open) InitializeDB();
                int ManagerID = Convert.ToInt32(oParam.Reserve1);
                string server = oParam.Reserve2;
                string sQuery = "Delete from tbl_ManagerADM where [ManagerID] = @Manager and [ServerConfig] = @ServerConfig";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {
                    sqlComm.Parameters.Add("@Manager", SqlDbType.Int).Value = ManagerID;
                    sqlComm.Parameters.Add("@ServerConfig", SqlDbType.VarChar, 250).Value = server;
                    sqlComm.ExecuteNonQuery();
                    oRes.Result = true;
                    oRes.MSG_USER = "Manager deleted succesfully ";
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_CRM_ADM_MANAGER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Lists the MT5 routing entries for one broker's configured plugins. Each plugin row in
        /// tbl_PGX_Cfg yields a tag, which is looked up through the wrapper. Reserve1 is the broker
        /// ID and Reserve2 the manager ID; a null string converts to 0.
        /// </summary>
        public PGX_RTG_GET GET_PGX_RGT(TRX_IN_PARAM oParam)
        {
            PGX_RTG_GET oRtg = new PGX_RTG_GET();
            oRtg.lstRTG = new List<MQ_ROUTING_GET>();
            try
            {
                int iBrokerID = Convert.ToInt32(oParam.Reserve1);
                int iManager = Convert.ToInt32(oParam.Reserve2);

                // No connection-state check here; the query relies on oConnection already being
                // open.
                string sQuery = "Select [Plugin] , [Action], [CreatedOn] from [tbl_PGX_Cfg] with (nolock) where BrokerID = @BrokerID ";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {                     
                    sqlComm.Parameters.Add("@BrokerID", SqlDbType.Int).Value = iBrokerID;
                    using (SqlDataReader dbRdr = sqlComm.ExecuteReader())
                    {
                        while (dbRdr.Read())
                        {
                            if (!dbRdr.IsDBNull(0))
                            {
                                string sPlugin = Convert.ToString(dbRdr.GetValue(0));

                                MQ_MGR_DATA_REQ_BY_TAG oReq = new MQ_MGR_DATA_REQ_BY_TAG();
                                oReq.ManagerID = iManager;
                                // Tag pattern is plugin_manager_broker, e.g. plugin "ABC", manager
                                // 7, broker 2 gives "ABC_7_2"; DEL_PGX_RTG builds the same shape.
                                string sTag = sPlugin + "_" + iManager.ToString() + "_" + iBrokerID.ToString();
                                oReq.Tag = sTag;
                                MQ_ROUTING_GET oRTG = oMT5Manager.GET_ADM_ROUTING_TAG(oReq);

                                // A null or empty Name from the wrapper skips this plugin.
                                if (oRTG.Name != null)
                                {
                                    if (oRTG.Name.Length > 0)
                                    {
                                        // Only names that split on '_' into exactly three parts
                                        // are returned, with Name cut to the first part, e.g.
                                        // "ABC_7_2" becomes "ABC". Any other count, such as a
                                        // plugin name that itself contains '_', leaves the entry
                                        // out.
                                        string[] sPlugs = oRTG.Name.Split('_');
                                        if (sPlugs.Length == 3)
                                        {
                                            oRTG.Name = sPlugs[0];
                                            oRtg.lstRTG.Add(oRTG);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop; routes collected before it are still returned in
                // lstRTG.
                oLogMsg.logMsg("GET_PGX_RGT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRtg;
        }

        /// <summary>
        /// Removes one routing entry from MT5 and then its config row. Reserve1 is the plugin,
        /// Reserve2 the manager and Reserve3 the broker. The table row is deleted only after the
        /// wrapper reports success, so a failed MT5 delete leaves the config row in place.
        /// </summary>
        public Ret_BOOL DEL_PGX_RTG(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            oRes.Result = false;
            try
            {
                string sPlugin = oParam.Reserve1;
                int iManager = Convert.ToInt32(oParam.Reserve2);
                int iBroker = Convert.ToInt32(oParam.Reserve3);

                MQ_MGR_DATA_REQ_BY_TAG oReq = new MQ_MGR_DATA_REQ_BY_TAG();
                oReq.ManagerID = iManager;
                string sTag = sPlugin + "_" + iManager.ToString() + "_" + iBroker.ToString();
                oReq.Tag = sTag;
              
                oLogMsg.logMsg("DEL_PGX_RTG " + sTag, StructNxLib.LogItemSeverity.INFO);
                // oRes is replaced by the wrapper's result, so its Result and message are what the
                // caller sees on both success and failure.
                oRes = oMT5Manager.DEL_ADM_ROUTING_TAG(oReq);
                if (oRes.Result)
                {
                    oLogMsg.logMsg("DEL_PGX_RTG: deleted" + sTag, StructNxLib.LogItemSeverity.INFO);
                    // Deletes every tbl_PGX_Cfg row for this plugin and broker, regardless of
                    // Action or CreatedOn.
                    string sQuery = "Delete from tbl_PGX_Cfg  where [Plugin] = @Plugin and BrokerID = @BrokerID ";
                    using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                    {
                        sqlComm.Parameters.Add("@Plugin", SqlDbType.VarChar,50).Value = sPlugin;
                        sqlComm.Parameters.Add("@BrokerID", SqlDbType.Int).Value = iBroker;
                        sqlComm.ExecuteNonQuery();
                    }
                }
                else oLogMsg.logMsg("DEL_PGX_RTG: Failed to delete " + sTag, StructNxLib.LogItemSeverity.INFO);
            }
            catch( Exception ex)
            {
                // Forces false even if the MT5 delete already succeeded and only the SQL delete
                // threw.
                oRes.Result = false;
                oLogMsg.logMsg("DEL_PGX_RTG " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Creates or modifies an MT5 routing rule from a plugin description and records the plugin
        /// in tbl_PGX_Cfg once. The existence count is taken first, the route is sent to the
        /// wrapper, and only a successful call with no prior row inserts a config row. Repeated
        /// calls therefore update the route without adding duplicate rows.
        /// </summary>
        public Ret_BOOL ADD_PGX_RTG(PGX_RTG_ADD oAdd)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            oRes.Result = false;
            try
            {
                // Fixed value used both as the only entry of lstLogin and as the suffix of the
                // route name.
                Int64 orgId = 1002;

                int iCount = 0;
                // Counts existing config rows for this plugin name and broker; the count decides
                // the insert after the wrapper call.
                string sQuery = "Select count(*) from tbl_PGX_Cfg with (nolock) where [Plugin] = @Plugin and BrokerID = @BrokerID ";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {
                    sqlComm.Parameters.Add("@Plugin", SqlDbType.VarChar, 50).Value = oAdd.oInfo.Name;
                    sqlComm.Parameters.Add("@BrokerID", SqlDbType.Int).Value = oAdd.BrokerID;

                    using (SqlDataReader dbRdr = sqlComm.ExecuteReader())
                    {
                        if (dbRdr.Read())
                        {
                            if (!dbRdr.IsDBNull(0))
                                iCount = Convert.ToInt32(dbRdr.GetValue(0));
                        }
                    }
                }

                MQ_ROUTING_ADD oRtg = new MQ_ROUTING_ADD();
                oRtg.ManagerID = oAdd.BrokerID;
                // New routes are always sent enabled; action and value come from the request.
                oRtg.oRouting = new MQ_ROUTING_GET();
                oRtg.oRouting.oStatus = ENABLE_DISABLE.ENABLE;
                oRtg.oRouting.oAction = oAdd.oInfo.oAction;
                oRtg.oRouting.Value = oAdd.oInfo.Value;

                oRtg.oRouting.lstLogin = new List<long>();
                oRtg.oRouting.lstLogin.Add(orgId);

                // The route name is the plugin name plus "_" and the fixed value, e.g. "ABC"
                // becomes "ABC_1002".
                oRtg.oRouting.Name = oAdd.oInfo.Name + "_" + orgId.ToString();
                oRtg.oRouting.lstCondition = new List<MQ_ROUTING_CONDITION_IN>();
                // Each sub-rule is copied field for field into a routing condition. A null lstSub
                // throws, which is caught and returns false before anything reaches MT5.
                for (int i = 0; i < oAdd.oInfo.lstSub.Count; i++)
                {
                    PGX_RTG_SUB_INFO oCo = oAdd.oInfo.lstSub[i];
                    MQ_ROUTING_CONDITION_IN oIn = new MQ_ROUTING_CONDITION_IN();
                    oIn.Value = oCo.Value;
                    oIn.oCondRule = oCo.oCondRule;
                    oIn.oCond = oCo.oCond;
                    oIn.oCondType = oCo.oCondType;
                    oRtg.oRouting.lstCondition.Add(oIn);
                }
                // Request and flag lists each get one fixed value, the same on every call.
                oRtg.oRouting.lstReq = new List<int>();
                oRtg.oRouting.lstReq.Add(33554431);

                oRtg.oRouting.lstFlag = new List<int>();
                oRtg.oRouting.lstFlag.Add(255);
                oRes = oMT5Manager.ADD_MODIFY_ADM_ROUTING(oRtg);
                if (oRes.Result)
                {
                    oLogMsg.logMsg("ADD_PGX_RTG: added " + iCount.ToString(), StructNxLib.LogItemSeverity.ERROR);

                    // Only the first successful add for a plugin and broker inserts a row; later
                    // calls leave the table unchanged.
                    if (iCount <= 0)
                    {
                        // CreatedOn is stored in UTC.
                        DateTime dt = DateTime.Now.ToUniversalTime();
                        string sQueryN = "Insert into tbl_PGX_Cfg ([Plugin], [BrokerID], [Action], [CreatedOn] ) values (@Plugin, @Broker, @Action, @Created )";
                        using (SqlCommand sqlComm = new SqlCommand(sQueryN, oConnection))
                        {
                            sqlComm.Parameters.Add("@Plugin", SqlDbType.VarChar, 50).Value = oAdd.oInfo.Name;
                            sqlComm.Parameters.Add("@Broker", SqlDbType.Int).Value = oAdd.BrokerID;
                            sqlComm.Parameters.Add("@Action", SqlDbType.Int).Value = oAdd.oInfo.oAction;
                            sqlComm.Parameters.Add("@Created", SqlDbType.DateTime2).Value = dt;
                            sqlComm.ExecuteNonQuery();
                        }
                    }
                }
                else oLogMsg.logMsg("ADD_PGX_RTG: Not added ", StructNxLib.LogItemSeverity.ERROR);
            }
            catch( Exception ex)
            {
                // If the wrapper call succeeded but the insert threw, the route exists in MT5
                // while the caller gets false.
                oRes.Result = false;
                oLogMsg.logMsg("ADD_PGX_RTG: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Pushes one bid/ask tick to MT5. Manager index and symbol are fixed, so only Bid and Ask
        /// come from the request. Result is true only when ADD_TICK succeeds; a null oTick throws
        /// and returns false.
        /// </summary>
        public Ret_BOOL ADD_MQ_SYMBOL_TICK(PGX_SYMBOL_TICK oTick)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            try
            {
                oRes.Result = false;
                MQ_SYMBOL_TICK oAdd = new MQ_SYMBOL_TICK();
                oAdd.ManagerIndex = 102;
                oAdd.Symbol = "XAUUSD.TEST1";
                oAdd.BID = oTick.Bid;
                oAdd.ASK = oTick.Ask;
                Ret_BOOL ret = oMT5Manager.ADD_TICK(oAdd);
                if (ret.Result)
                {
                    oLogMsg.logMsg("ADD_MQ_SYMBOL_TICK: Tick added for " + oAdd.Symbol.ToString() + "," + oAdd.BID.ToString(), StructNxLib.LogItemSeverity.INFO);
                    oRes.Result = true;
                    // The user message echoes symbol, bid and ask, e.g. "Tick for X added
                    // [1.5,1.6]".
                    oRes.MSG_USER = "Tick for " + oAdd.Symbol + " added [" + oAdd.BID.ToString() + "," + oAdd.ASK.ToString() + "]"; 
                }
                else oLogMsg.logMsg("ADD_MQ_SYMBOL_TICK: Failed to add " + oAdd.Symbol.ToString() + "," + oAdd.BID.ToString(), StructNxLib.LogItemSeverity.INFO);
            }
            catch( Exception ex)
            {
                oLogMsg.logMsg("ADD_MQ_SYMBOL_TICK " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Fetches chart ticks for the fixed symbol, passing the request's Ct and St through
        /// unchanged. An exception returns the empty list created above; otherwise the wrapper's
        /// list is returned as is.
        /// </summary>
        public List<MQ_ADM_TICK> GET_ADM_RPT_CHART_TICK(PGX_SYMBOL_TICK_GET oParamObj )
        {
            List<MQ_ADM_TICK> lstTick = new List<MQ_ADM_TICK>();
            try
            {
                MQ_ADM_ORD_PARAM oORD = new MQ_ADM_ORD_PARAM();
                oORD.Sym = "XAUUSD.TEST1";
                oORD.Ct = oParamObj.Ct;
                oORD.St = oParamObj.St;
                lstTick = oMT5Manager.GET_ADM_RPT_CHART_TICK(oORD);
            }
            catch( Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_RPT_CHART_TICK " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstTick;
        }

        /// <summary>
        /// Same shape as GET_ADM_RPT_CHART_TICK, but returns OHLC bars from the wrapper for the
        /// fixed symbol.
        /// </summary>
        public List<MQ_ADM_OHLC> GET_ADM_RPT_CHART_OHlC(PGX_SYMBOL_TICK_GET oParamObj)
        {
            List<MQ_ADM_OHLC> lstOhLC = new List<MQ_ADM_OHLC>();
            try
            {
                MQ_ADM_ORD_PARAM oORD = new MQ_ADM_ORD_PARAM();
                oORD.Sym = "XAUUSD.TEST1";
                oORD.Ct = oParamObj.Ct;
                oORD.St = oParamObj.St;
                lstOhLC = oMT5Manager.GET_ADM_RPT_CHART_OHlC(oORD);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_RPT_CHART_OHlC " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstOhLC; 
        }

        /// <summary>
        /// Forwards a list of OHLC bars to the wrapper under the fixed symbol and returns its
        /// Ret_INT. A default Ret_INT is returned if anything throws.
        /// </summary>
        public Ret_INT ADD_ADM_RPT_CHART_OHlC(ADD_MQ_ADM_OHLC oHLCObj)
        {
            Ret_INT oRes = new Ret_INT();
            try
            {
                MQ_ADM_OHLC_ADD oAdd = new MQ_ADM_OHLC_ADD();
                oAdd.Sy = "XAUUSD.TEST1";
                oAdd.lst = oHLCObj.lst;
                oRes = oMT5Manager.ADD_ADM_RPT_CHART_OHlC(oAdd);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_RPT_CHART_OHlC " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Forwards the request's deletion list to the wrapper for the fixed symbol and returns its
        /// Ret_INT, or a default one on an exception.
        /// </summary>
        public Ret_INT DEL_ADM_RPT_CHART_OHLC(DEL_MQ_ADM_OHLC oDelReq)
        {
            Ret_INT oRes = new Ret_INT();
            try
            {
                MQ_ADM_OHLC_DEL oReq = new MQ_ADM_OHLC_DEL();
                oReq.Sy = "XAUUSD.TEST1";
                oReq.lstDel = oDelReq.lstDel;
                oRes = oMT5Manager.DEL_ADM_RPT_CHART_OHLC(oReq);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_ADM_RPT_CHART_OHLC " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Reserve1 is parsed as an integer and cast to EXEC_ROLE_TYPE. An enum cast accepts any
        /// integer, so out-of-range values reach the library unchecked; a null Reserve1 becomes 0.
        /// </summary>
        public  List<EXECUTIVE_HIER_GET> GET_HIER_DEFAULT_ROLES(TRX_IN_PARAM oParam)
        {
            List<EXECUTIVE_HIER_GET> lstRoles = new List<EXECUTIVE_HIER_GET>();
            try
            {
                EXEC_ROLE_TYPE iType = (EXEC_ROLE_TYPE)Convert.ToInt32(oParam.Reserve1);
                lstRoles = oExecutiveLib.GET_HIER_DEFAULT_ROLES(iType);
            }
            catch( Exception ex)
            {
                oLogMsg.logMsg("GET_HIER_DEFAULT_ROLES " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstRoles;
        }

        /// <summary>
        /// Delegates straight to oExecutiveLib; an exception returns a new Ret_BOOL with default
        /// fields.
        /// </summary>
        public Ret_BOOL ADD_HIER_PERMIT(EXEC_ROLE_PR oExecPermit)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            try
            {
                oRes = oExecutiveLib.ADD_HIER_PERMIT(oExecPermit);
            }
            catch( Exception ex)
            {
                oLogMsg.logMsg("ADD_HIER_PERMIT " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Delegates the login to oExecutiveLib; an exception returns an empty EXEC_LOGIN_RESP
        /// rather than throwing.
        /// </summary>
        public  EXEC_LOGIN_RESP LOGIN_EXECUTIVE_v2(LOGIN_INFO oLogin)
        {
            EXEC_LOGIN_RESP oLoginRes = new EXEC_LOGIN_RESP();
            try
            {
                oLoginRes = oExecutiveLib.LOGIN_EXECUTIVE_v2(oLogin);
            }
            catch( Exception ex)
            {
                oLogMsg.logMsg("LOGIN_EXECUTIVE_v2 " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oLoginRes;
        }

        /// <summary>
        /// Deletes one dynamic-leverage rule by DynamicID from Reserve1. A null or empty Reserve1
        /// leaves the ID at 0. Result is true whenever the statement runs, since the affected-row
        /// count is not checked.
        /// </summary>
        public Ret_BOOL DEL_PGX_DYNAMIC_LEVERAGE(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            try
            {
                oRes.Result = false;
                int DynID = 0;
                if (oParam.Reserve1 != null)
                {
                    if (oParam.Reserve1.Length > 0)
                        DynID = Convert.ToInt32(oParam.Reserve1);
                }
                string sQuery = "delete from tbl_PGX_Dynamic_Leverage where [DynamicID] = @ID ";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {
                    sqlComm.Parameters.Add("@ID", SqlDbType.Int).Value = DynID;
                    sqlComm.ExecuteNonQuery();
                    oRes.Result = true;
                    oRes.MSG_USER = "Dynamic Leverage Rule deleted ";
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_PGX_DYNAMIC_LEVERAGE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }

        /// <summary>
        /// Reads dynamic-leverage rules and reshapes each row into PGX_DYNAMIC_LEVERAGE_INFO. Times
        /// become "HH:mm:ss" strings, CreatedOn goes through GET_TIMESTAMP, and the stored comma
        /// list becomes lstStr. A positive executive ID in Reserve1 limits the result to that
        /// creator's rules; 0 or a missing value returns all rules.
        /// </summary>
        public  PGX_DYNAMIC_LEVERAGE_GET GET_PGX_DYNAMIC_LEVERAGE(TRX_IN_PARAM oParam)
        {
            PGX_DYNAMIC_LEVERAGE_GET oLeverage = new PGX_DYNAMIC_LEVERAGE_GET();
            oLeverage.lstPGX = new List<PGX_DYNAMIC_LEVERAGE_INFO>();
            try
            {
                int iExecId = 0;
                if (oParam.Reserve1 != null)
                {
                    if (oParam.Reserve1.Length > 0)
                        iExecId = Convert.ToInt32(oParam.Reserve1);
                }
                string sQuery = "Select [DynamicID], [CreatedBy], [StartTm], [EndTm], [Leverage], [Group_Account], [CreatedOn], [Value], Active from tbl_PGX_Dynamic_Leverage with (nolock) ";
                // The filter is appended only for a positive ID; @Exec is still added below, and
                // an unused parameter does not affect the query.
                if (iExecId > 0) sQuery += " where [CreatedBy] = @Exec ";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {
                    sqlComm.Parameters.Add("@Exec", SqlDbType.Int).Value = iExecId;
                    using (SqlDataReader dbRdr = sqlComm.ExecuteReader())
                    {
                        while (dbRdr.Read())
                        {
                            if (!dbRdr.IsDBNull(0))
                            {
                                PGX_DYNAMIC_LEVERAGE_INFO oInfo = new PGX_DYNAMIC_LEVERAGE_INFO();
                                oInfo.oLev = new PGX_DYNAMIC_LEVERAGE();
                                oInfo.DynamicID = Convert.ToInt32(dbRdr.GetValue(0));
                                oInfo.oLev.CreatedBy = Convert.ToInt32(dbRdr.GetValue(1));

                                // Only the time of day is kept, e.g. a stored start at 09:05:00
                                // becomes "09:05:00"; the date part is dropped.
                                DateTime dt1 = Convert.ToDateTime(dbRdr.GetValue(2));
                                oInfo.oLev.dtFrom = dt1.ToString("HH:mm:ss");

                                DateTime dt2 = Convert.ToDateTime(dbRdr.GetValue(3));
                                oInfo.oLev.dtTo = dt2.ToString("HH:mm:ss");

                                oInfo.oLev.Leverage = Convert.ToInt32(dbRdr.GetValue(4));
                                oInfo.oLev.GRP_ACCOUNT = Convert.ToInt32(dbRdr.GetValue(5));
                                oInfo.oLev.lstStr = new List<string>();
                                oInfo.dtCreated = GET_TIMESTAMP(Convert.ToDateTime(dbRdr.GetValue(6)));
                                // Value holds the list as written by ADD_PGX_DYNAMIC_LEVERAGE,
                                // which ends in a comma. "G1,G2," splits into "G1", "G2" and "",
                                // and the trimmed empty entry is dropped, leaving two items.
                                string sFromDb = Convert.ToString(dbRdr.GetValue(7));
                                string[] sGrps = sFromDb.Split(',');
                                if (sGrps.Length > 0)
                                {
                                    for (int i = 0; i < sGrps.Length; i++)
                                    {
                                        string sGrp = sGrps[i].Trim();
                                        if (sGrp.Length > 0) oInfo.oLev.lstStr.Add(sGrp);
                                    }
                                }
                                // Active is stored as an integer and cast back to ENABLE_DISABLE.
                                oInfo.oLev.Active = (ENABLE_DISABLE)Convert.ToInt32(dbRdr.GetValue(8));
                                oLeverage.lstPGX.Add(oInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_PGX_DYNAMIC_LEVERAGE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oLeverage;
        }

        /// <summary>
        /// Stores a new dynamic-leverage rule. The "HH:mm:ss" start and end strings are turned into
        /// today's UTC date at that hour and minute, and the account list is packed into one comma
        /// string. Every new rule is written as DISABLED.
        /// </summary>
        public Ret_BOOL ADD_PGX_DYNAMIC_LEVERAGE(PGX_DYNAMIC_LEVERAGE_ADD oAdd)
        {
            Ret_BOOL oRes = new Ret_BOOL();
            try
            {
                oRes.Result = false;
                // A null dtFrom or dtTo throws and returns false. A string without exactly three
                // ':' parts keeps the current UTC time instead.
                string[] sFrom = oAdd.oInfo.dtFrom.Split(':');
                string[] sTo = oAdd.oInfo.dtTo.Split(':');

                DateTime dtFrom = DateTime.Now.ToUniversalTime();
                DateTime dtT = DateTime.Now.ToUniversalTime();
                // Hours and minutes are used and seconds are set to 0, e.g. "14:30:15" becomes
                // today's UTC date at 14:30:00. A non-numeric part throws and returns false.
                if (sFrom.Length == 3)
                    dtFrom = new DateTime(dtFrom.Year, dtFrom.Month, dtFrom.Day, Convert.ToInt32(sFrom[0]), Convert.ToInt32(sFrom[1]), 0);
                if (sTo.Length == 3)
                    dtT = new DateTime(dtT.Year, dtT.Month, dtT.Day, Convert.ToInt32(sTo[0]), Convert.ToInt32(sTo[1]), 0);

                // Each entry gets a trailing comma, e.g. ["G1","G2"] becomes "G1,G2,"; a null or
                // empty list stores "". GET_PGX_DYNAMIC_LEVERAGE splits this back.
                string sVal = "";
                if (oAdd.oInfo.lstStr != null)
                {
                    for (int i = 0; i < oAdd.oInfo.lstStr.Count; i++)
                    {
                        string sNo = oAdd.oInfo.lstStr[i];
                        sVal = sVal + sNo + ",";
                    }
                }
                string sQuery = "Insert into tbl_PGX_Dynamic_Leverage ([CreatedBy], [StartTm], [EndTm], [Leverage], [Group_Account], [CreatedOn], [Value], Active) values (@CreatedBy, @dtStart, @dtTo, @Leverage, @Grp_Acc, @CreatedOn, @Value, @Active)";
                using (SqlCommand sqlComm = new SqlCommand(sQuery, oConnection))
                {
                    sqlComm.Parameters.Add("@CreatedBy", SqlDbType.Int).Value = oAdd.oInfo.CreatedBy;
                    sqlComm.Parameters.Add("@dtStart", SqlDbType.DateTime2).Value = dtFrom;
                    sqlComm.Parameters.Add("@dtTo", SqlDbType.DateTime2).Value = dtT;
                    sqlComm.Parameters.Add("@Leverage", SqlDbType.Int).Value = oAdd.oInfo.Leverage;
                    sqlComm.Parameters.Add("@Grp_Acc", SqlDbType.Int).Value = oAdd.oInfo.GRP_ACCOUNT;
                    sqlComm.Parameters.Add("@Value", SqlDbType.VarChar, 250).Value = sVal;
                    sqlComm.Parameters.Add("@CreatedOn", SqlDbType.DateTime2).Value = DateTime.Now.ToUniversalTime();
                    // New rules always start DISABLED, whatever Active the request carries.
                    sqlComm.Parameters.Add("@Active", SqlDbType.Int).Value = (int)ENABLE_DISABLE.DISABLED;
                    sqlComm.ExecuteNonQuery();
                    oRes.Result = true;
                    oRes.MSG_USER = "Dynamic Leverage Rule been configured ";
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_PGX_DYNAMIC_LEVERAGE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRes;
        }
    }
}
