/*
 * Manages bonus rules, coupons, account packages and trading-manager records through parameterized
 * SQL on the shared oConnection. Most database methods call InitializeDB first unless the
 * connection is already Open. Coupon methods hand their work to oCoupanObj and only add exception
 * logging. When oAuthenticate is ENABLE, the package and manager methods check the caller's
 * session Key before running any SQL. The add methods are upserts: a count query chooses between
 * INSERT and UPDATE. Exceptions are caught and logged, so callers get an empty or partial list, or
 * a result object with whatever was set before the failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Sockets;
using StructCRMLib;
using UserKYCAPI;
using VerificationAPI;
using ExecutiveLib;
using CommissionLib;
using DepositLib;
using SupportTicketNxLib;
using MessageNxLib;
using AuthenticationAPI;
using WalletAPI;
using MailerNxLib;
using System.Runtime.CompilerServices;
using System.Timers;
using GenerateRefLib;
using CoupanNx;
using System.Text.RegularExpressions;

namespace Bravifen
{
    public partial class Bravifen
    {
        #region <<<<--------------------------------------  BONUS MGMT  ----------------------------------->>>>
        /// <summary>
        /// Returns every row of tbl_Rule_Bonus with no filter, mapping each row to a
        /// TRX_RL_BONUS_GET whose Bonus holds the range, type, value and name. If an exception
        /// happens while rows are being read, the rows already added stay in the returned list. A
        /// caller therefore cannot tell a partial list from a complete one.
        /// </summary>
        public List<TRX_RL_BONUS_GET> GET_TRN_BONUS(StructCRMLib.TRX_PARAM oGet)
        {
            List<TRX_RL_BONUS_GET> lst = new List<TRX_RL_BONUS_GET>();

            try
            {
                oLogMsg.logMsg("GET_TRN_BONUS: Request 111", StructNxLib.LogItemSeverity.INFORMATIONAL);

                // Only the Open state is left alone. Closed, Broken, Connecting or any other state
                // sends the code through InitializeDB before the query runs.
                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();

                oLogMsg.logMsg("GET_TRN_BONUS: Request ", StructNxLib.LogItemSeverity.INFORMATIONAL);

                // The nolock hint reads without taking shared locks, so rows that another
                // transaction is still writing can appear before they are committed.
                string sqlCmd = "Select [BonusFID], [Min], [Max], [Type], [Value], [CreatedOn],[Name] from [dbo].[tbl_Rule_Bonus] with (nolock)";

                using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                using (SqlDataReader sqlReader = cmd.ExecuteReader())
                {
                    while (sqlReader.Read())
                    {
                        if (!(sqlReader.IsDBNull(0)))
                        {
                            TRX_RL_BONUS_GET o = new TRX_RL_BONUS_GET();
                            o.Bonus = new TRX_RL_BONUS();

                            o.BonusID = Convert.ToInt32(sqlReader.GetValue(0));
                            o.Bonus.MIN = Convert.ToDouble(sqlReader.GetValue(1));
                            o.Bonus.MAX = Convert.ToDouble(sqlReader.GetValue(2));
                            // Column 3 holds the integer value of the PERC_FIXED enum. The cast
                            // succeeds even for a number that has no named member.
                            o.Bonus.Type = (StructNxLib.PERC_FIXED)Convert.ToInt32(sqlReader.GetValue(3));
                            o.Bonus.Value = Convert.ToDouble(sqlReader.GetValue(4));
                            DateTime dt = Convert.ToDateTime(sqlReader.GetValue(5));
                            // The stored time becomes fixed-width, 24-hour, year-first text with
                            // no time-zone mark. Callers receive text, not a DateTime.
                            o.Timestamp = dt.ToString("yyyy-MM-dd HH:mm:ss");
                            o.Bonus.Name = Convert.ToString(sqlReader.GetValue(6));
                            oLogMsg.logMsg("GET_TRN_BONUS: Recv 1 ", StructNxLib.LogItemSeverity.INFORMATIONAL);
                            lst.Add(o);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("GET_TRN_BONUS " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }

            // This log line sits after the catch, so the count is also logged when reading stopped
            // part-way.
            oLogMsg.logMsg("GET_TRN_BONUS: Recv  total " + lst.Count.ToString(), StructNxLib.LogItemSeverity.INFORMATIONAL);
            return lst;
        }
        /// <summary>
        /// Deletes the bonus rule whose BonusFID equals oGet.Reserve1. It counts matches first, so
        /// an unknown id returns Result false with a "not valid" message instead of running a
        /// DELETE that removes nothing.
        /// </summary>
        public StructNxLib.Ret_BOOL DEL_TRN_BONUS(StructCRMLib.TRX_PARAM oGet)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            try
            {
                oBool.Result = false;

                // A null request returns the default object: Result is false and MSG_USER is not
                // set.
                if (oGet == null)
                    return oBool;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();
                int count = 0;
                string sqlCmdI = "Select count(*) from tbl_Rule_Bonus with (nolock) where [BonusFID] =@BonusID ";
                using (SqlCommand cmd = new SqlCommand(sqlCmdI, oConnection))
                {
                    cmd.Parameters.Add("@BonusID", oGet.Reserve1);
                    using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!(sqlReader.IsDBNull(0)))
                            {
                                count = Convert.ToInt32(sqlReader.GetValue(0));
                            }
                        }
                    }
                }
                // The DELETE runs only when the count is above zero. A count of zero keeps Result
                // false, sets the user message and logs it at error level. The count query and the
                // delete are separate commands.
                if (count > 0)
                {
                    string cmd = " DELETE FROM tbl_Rule_Bonus  WHERE [BonusFID] =@BonusID";
                    using (SqlCommand sqlCommand = new SqlCommand(cmd, oConnection))
                    {
                        sqlCommand.Parameters.Add("@BonusID", oGet.Reserve1);
                        sqlCommand.ExecuteNonQuery();
                        oBool.Result = true;
                        oBool.MSG_USER = "Bonus Deleted successfully ";
                    }
                }
                else
                {
                    oBool.MSG_USER = "Bonus Id Not Valid ";
                    oLogMsg.logMsg("DEL_TRN_BONUS " + oBool.MSG_USER.ToString(), StructNxLib.LogItemSeverity.ERROR);
                }

            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("GET_TRN_BONUS " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }

            return oBool;
        }


        #endregion


        #region <<<<--------------------------------------  Coupan MGMT  ----------------------------------->>>>

        /// <summary>
        /// Passes the add request to oCoupanObj and returns its Ret_BOOL unchanged. The local
        /// object with Result false is returned only if that call throws.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_TRN_COUPAN(StructNxLib.COUPANx_ADD oCoupanAdd)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            oBool.Result = false;
            try
            {
                oBool = oCoupanObj.ADD_TRN_COUPAN(oCoupanAdd);
            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("ADD_TRN_COUPAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oBool;
        }

        /// <summary>
        /// Passes the delete request to oCoupanObj. A thrown exception is logged, and the caller
        /// then gets a Ret_BOOL with Result false and no message.
        /// </summary>
        public StructNxLib.Ret_BOOL DEL_TRN_COUPAN(StructNxLib.CPUx_PARAM oGet)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            oBool.Result = false;
            try
            {
                oBool = oCoupanObj.DEL_TRN_COUPAN(oGet);
            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("DEL_TRN_COUPAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oBool;
        }

        /// <summary>
        /// Asks oCoupanObj to compute the value after a coupon is applied. If that call throws, the
        /// caller receives a new COUPANx_VALIDATE_GET with default field values.
        /// </summary>
        public StructNxLib.COUPANx_VALIDATE_GET GENERATE_AFTER_COUPAN_VALUE(StructNxLib.COUPANx_VALIDATE oValidate)
        {
            StructNxLib.COUPANx_VALIDATE_GET oBool = new StructNxLib.COUPANx_VALIDATE_GET();

            try
            {
                oBool = oCoupanObj.GENERATE_AFTER_COUPAN_VALUE(oValidate);
            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("GENERATE_AFTER_COUPAN_VALUE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oBool;
        }

        /// <summary>
        /// Fetches one coupon's details from oCoupanObj. On an exception the caller gets a default
        /// COUPANx_GET, not null.
        /// </summary>
        public StructNxLib.COUPANx_GET GET_TRN_COUPAN_INFO(StructNxLib.CPUx_PARAM oGet)
        {
            StructNxLib.COUPANx_GET oBool = new StructNxLib.COUPANx_GET();
            try
            {
                oBool = oCoupanObj.GET_TRN_COUPAN_INFO(oGet);
            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("GET_TRN_COUPAN_INFO " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oBool;
        }
        /// <summary>
        /// Fetches the coupon list from oCoupanObj. On an exception an empty list is returned, so
        /// callers can iterate the result without a null check.
        /// </summary>
        public List<StructNxLib.COUPANx_GET> GET_TRN_COUPAN(StructNxLib.CPUx_PARAM oGet)
        {
            List<StructNxLib.COUPANx_GET> LstOut = new List<StructNxLib.COUPANx_GET>();
            try
            {
                LstOut = oCoupanObj.GET_TRN_COUPAN(oGet);
            }
            catch (System.Exception ex)
            {
                oLogMsg.logMsg("GET_TRN_COUPAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return LstOut;
        }



        #endregion


        #region<<-------------------------------- Account PACKAGE ----------------------> >
        /// <summary>
        /// Upserts an account package keyed by its plan name, oPkg.oPkg.Pkg. If no tbl_AccountPkg
        /// row has that AccountPlan, a row is inserted and the new package is cached in ht_User_Pkg
        /// under its identity id. Otherwise every column of the matching rows is overwritten, and
        /// the update branch does not touch ht_User_Pkg.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_CRM_PKG(StructCRMLib.TRX_ACCOUNT_PKG_ADD oPkg)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            try
            {
                oBool.Result = false;
                if (oPkg == null)
                    return oBool;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();

                // With authentication enabled, the session behind oPkg.Key must resolve to the
                // same login as CreatedBy. A mismatch logs and returns Result false before any SQL
                // runs.
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET ret = oAuthenticateObj.VALIDATE_USER_SESSION(oPkg.Key);
                    if (oPkg.CreatedBy != ret.Login)
                    {
                        oLogMsg.logMsg("ADD_CRM_PKG: Invalid sesson #" + oPkg.Key + " " + ret.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oBool;
                    }
                }


                // The time is read once so the stored Timestamp and the cached Timestamp text
                // describe the same UTC instant.
                DateTime currTime = DateTime.Now.ToUniversalTime();

                int pkgCount = 0;

                // AccountPlan is matched by name, so this method keeps at most one package per
                // plan name. A count of one or more sends the request to the UPDATE branch.
                string sqlCmdI = "Select count(*) from tbl_AccountPkg with (nolock) where AccountPlan = @oPkg ";
                using (SqlCommand cmd = new SqlCommand(sqlCmdI, oConnection))
                {
                    cmd.Parameters.Add("@oPkg", oPkg.oPkg.Pkg);


                    using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!(sqlReader.IsDBNull(0)))
                            {
                                pkgCount = Convert.ToInt32(sqlReader.GetValue(0));
                            }
                        }
                    }
                }
                // Insert branch: the batch runs the INSERT and then SELECT @@IDENTITY, so one
                // ExecuteScalar call both writes the row and reads back its new id.
                if (pkgCount <= 0)
                {
                    string sqlCmd = "Insert into tbl_AccountPkg ([AccountPlan], [AccountType], [BonusPlan], [MinDepoist], [MaxDepoist], [Manager], [Group], [Leverage], [Timestamp], [MaxAllowOpen], [Rule_Dept], [Rule_WDraw])";
                    // The INSERT returns no result set, so the SELECT is the first one and
                    // ExecuteScalar reads its single value, the last identity value created on
                    // this connection.
                    sqlCmd += " values (@Pkg,@AccountType,@BonusPlan,@Min,@Max,@Manager,@Group,@Leverage,@dtTime,@MaxAllow,@Rule_Dept,@Rule_WDraw); SELECT @@IDENTITY as PkgId ";

                    using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                    {
                        cmd.Parameters.Add("@Pkg", oPkg.oPkg.Pkg);
                        cmd.Parameters.Add("@AccountType", oPkg.oPkg.AccountType);
                        cmd.Parameters.Add("@BonusPlan", oPkg.oPkg.BonusPlan);
                        cmd.Parameters.Add("@Min", oPkg.oPkg.Min);
                        cmd.Parameters.Add("@Max", oPkg.oPkg.Max);
                        cmd.Parameters.Add("@Manager", oPkg.oPkg.Manager);
                        cmd.Parameters.Add("@Group", oPkg.oPkg.Group);
                        cmd.Parameters.Add("@Leverage", oPkg.oPkg.Leverage);
                        cmd.Parameters.Add("@dtTime", currTime);
                        cmd.Parameters.Add("@MaxAllow", oPkg.oPkg.MaxAllow);
                        cmd.Parameters.Add("@Rule_Dept", oPkg.oPkg.Rule_Dept); 
                        cmd.Parameters.Add("@Rule_WDraw", oPkg.oPkg.Rule_WDraw); 

                        object insertId = cmd.ExecuteScalar();
                        // @@IDENTITY comes back as a numeric value, and Convert.ToInt32 turns it
                        // into the id. A DBNull here would throw, and the success flags below
                        // would never be set.
                        int PkgId = Convert.ToInt32(insertId);

                        // Only a positive id is cached. The cached entry copies each request field
                        // and adds the id and the formatted UTC time, so ht_User_Pkg matches the
                        // row just written.
                        if (PkgId > 0)
                        {
                            TRX_ACCOUNT_PKG_GET oG = new TRX_ACCOUNT_PKG_GET();
                            oG.PkgID = PkgId;
                            oG.oPkg = new TRX_ACCOUNT_PKG();
                            oG.oPkg.Pkg = oPkg.oPkg.Pkg;
                            oG.oPkg.BonusPlan = oPkg.oPkg.BonusPlan;
                            oG.oPkg.AccountType = oPkg.oPkg.AccountType;
                            oG.oPkg.Min = oPkg.oPkg.Min;
                            oG.oPkg.Max = oPkg.oPkg.Max;
                            oG.oPkg.Manager = oPkg.oPkg.Manager;
                            oG.oPkg.Leverage = oPkg.oPkg.Leverage;
                            oG.oPkg.Rule_Dept = oPkg.oPkg.Rule_Dept;
                            oG.oPkg.Rule_WDraw = oPkg.oPkg.Rule_WDraw;
                            oG.oPkg.MaxAllow = oPkg.oPkg.MaxAllow;
                            oG.oPkg.Group = oPkg.oPkg.Group;
                            oG.oPkg.Timestamp = currTime.ToString("yyyy-MM-dd HH:mm:ss");
                            // The Contains guard keeps Add from failing on a duplicate key. If an
                            // entry for this id already exists, the older cached entry stays.
                            if (!ht_User_Pkg.Contains(PkgId))
                                ht_User_Pkg.Add(PkgId, oG);
                        }
                        // Result becomes true whatever PkgId is. Only the caching step depends on
                        // the id being positive.
                        oBool.Result = true;
                        oBool.MSG_USER = "Pakage Added Sucecssfully ";
                    }
                }
                else
                {
                    // Update branch: the WHERE clause uses the same @oPkg value that is written to
                    // AccountPlan, so the name stays the same. Every row with that name gets the
                    // new values, and Timestamp is reset to the current UTC time.
                    string sqlCmd = "Update tbl_AccountPkg set [AccountPlan] = @oPkg, [AccountType] = @AccountType, [BonusPlan] = @BonusPlan, [MinDepoist] = @Min, [MaxDepoist] = @Max, [Manager] = @Manager,";
                    sqlCmd += " [Group] = @Group, [Leverage] = @Leverage, [Timestamp] = @dtTime, [MaxAllowOpen] = @MaxAllow, [Rule_Dept] = @Rule_Dept, [Rule_WDraw] = @Rule_WDraw Where AccountPlan =@oPkg";

                    using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                    {
                        cmd.Parameters.Add("@oPkg", oPkg.oPkg.Pkg);
                        cmd.Parameters.Add("@AccountType", oPkg.oPkg.AccountType);
                        cmd.Parameters.Add("@BonusPlan", oPkg.oPkg.BonusPlan);
                        cmd.Parameters.Add("@Min", oPkg.oPkg.Min);
                        cmd.Parameters.Add("@Max", oPkg.oPkg.Max);
                        cmd.Parameters.Add("@Manager", oPkg.oPkg.Manager);
                        cmd.Parameters.Add("@Group", oPkg.oPkg.Group);
                        cmd.Parameters.Add("@Leverage", oPkg.oPkg.Leverage);
                        cmd.Parameters.Add("@dtTime", currTime);
                        cmd.Parameters.Add("@MaxAllow", oPkg.oPkg.MaxAllow);
                        cmd.Parameters.Add("@Rule_Dept", oPkg.oPkg.Rule_Dept);
                        cmd.Parameters.Add("@Rule_WDraw", oPkg.oPkg.Rule_WDraw);

                        cmd.ExecuteNonQuery();
                        oBool.Result = true;
                        oBool.MSG_USER = "Pakage Updated Sucecssfully ";


                    }
                }

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_CRM_PKG " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }

            return oBool;
        }


        /// <summary>
        /// Lists account packages. When Reserve1 is above zero, the list narrows to that one
        /// AccountPlanId. When partner filtering is enabled and Reserve3 names a partner in
        /// ht_PartnerInfo, it narrows further to the package ids in that partner's group list.
        /// Reserve2 carries the caller's login for the session check.
        /// </summary>
        public List<StructCRMLib.TRX_ACCOUNT_PKG_GET> GET_CRM_PKG(StructCRMLib.TRX_PARAM oParam)
        {
            List<StructCRMLib.TRX_ACCOUNT_PKG_GET> lst = new List<StructCRMLib.TRX_ACCOUNT_PKG_GET>();
            try
            {
                if (oParam == null)
                    return lst;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();

                // Reserve2 is converted before the session check. If it cannot be converted, the
                // exception lands in the catch and the empty list is returned.
                int User = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET ret = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (User != ret.Login)
                    { 
                        oLogMsg.logMsg("GET_CRM_PKG: Invalid sesson #" + oParam.Key + " " + ret.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return lst ;
                    }
                }
                //  LOAD PACKAGE INFO
                string sPkgList = "";
                // Partner narrowing is considered only when oPartnerAllow is ENABLE. Otherwise
                // sPkgList stays empty and no IN clause is added.
                if (oPartnerAllow == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    int Partner = 0;

                    // Reserve3 holds the partner id as text. Null or empty text leaves Partner at
                    // 0, and zero or a negative id skips the lookup.
                    if (oParam.Reserve3 != null)
                    {
                        if (oParam.Reserve3.Length > 0)
                            Partner = Convert.ToInt32(oParam.Reserve3);
                    }

                    if (Partner > 0)
                    {
                        //  this will meant iLb , so filter based on pkg reg to thiis iLb. 
                        if (ht_PartnerInfo.ContainsKey(Partner))
                        {
                            // Each PkgID in the partner's lstGrp is appended with a trailing
                            // comma. For ids 3 and 7 the text becomes "3,7,", and the trim below
                            // turns it into "3,7" for the IN list.
                            TRX_PARTNER_GET oPar = (TRX_PARTNER_GET)ht_PartnerInfo[Partner];
                            if (oPar.oPartner.lstGrp != null)
                            {
                                for (int x = 0; x < oPar.oPartner.lstGrp.Count; x++)
                                {
                                    string PackId = oPar.oPartner.lstGrp[x].PkgID.ToString();
                                    sPkgList = sPkgList + PackId + ",";
                                }
                            }
                        }
                    }
                }
                // The last comma is removed only when at least one id was appended. A partner with
                // a null or empty lstGrp leaves the text empty, so no partner filter is applied.
                if (sPkgList.Length > 0)
                    sPkgList = sPkgList.Substring(0, sPkgList.Length - 1);

                string sqlCmd = "Select [AccountPlanId], [AccountPlan], [AccountType], [BonusPlan], [MinDepoist], [MaxDepoist], [Manager], [Group], [Leverage], [Timestamp], [MaxAllowOpen], [Rule_Dept], [Rule_WDraw] from tbl_AccountPkg with (nolock)";
                bool bFilter = false;
                // A Reserve1 above zero adds an id filter. Zero or a negative value means every
                // package is considered.
                if (oParam.Reserve1 > 0)
                {
                    sqlCmd += "where [AccountPlanId] = @Reserve1";
                    bFilter = true;
                }
                // The partner IN list joins with AND when the id filter is present. Otherwise it
                // starts the WHERE clause itself.
                if (sPkgList.Length > 0)
                {
                    if (bFilter)
                        sqlCmd = sqlCmd + " and  [AccountPlanId] IN (" + sPkgList + ")";
                    else
                        sqlCmd = sqlCmd + " where  [AccountPlanId] IN (" + sPkgList + ")";
                }

                using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                {
                    // The @Reserve1 parameter is added only under the same condition that put it
                    // into the SQL text, so the two conditions must change together.
                    if (oParam.Reserve1 > 0)
                        cmd.Parameters.Add("@Reserve1", oParam.Reserve1);

                    using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            // Rows are mapped by column position, so the SELECT column order above
                            // must match indexes 0 to 12 used here.
                            if (!(sqlReader.IsDBNull(0)))
                            {
                                TRX_ACCOUNT_PKG_GET oG = new TRX_ACCOUNT_PKG_GET();
                                oG.oPkg = new TRX_ACCOUNT_PKG();
                                oG.PkgID = Convert.ToInt32(sqlReader.GetValue(0));
                                oG.oPkg.Pkg = Convert.ToString(sqlReader.GetValue(1));
                                oG.oPkg.AccountType = Convert.ToInt32(sqlReader.GetValue(2));
                                oG.oPkg.BonusPlan = Convert.ToInt32(sqlReader.GetValue(3));
                                oG.oPkg.Min = Convert.ToDouble(sqlReader.GetValue(4));
                                oG.oPkg.Max = Convert.ToDouble(sqlReader.GetValue(5));
                                oG.oPkg.Manager = Convert.ToInt32(sqlReader.GetValue(6));
                                oG.oPkg.Group = Convert.ToString(sqlReader.GetValue(7));
                                oG.oPkg.Leverage = Convert.ToInt32(sqlReader.GetValue(8));
                                DateTime dt = Convert.ToDateTime(sqlReader.GetValue(9));
                                oG.oPkg.Timestamp = dt.ToString("yyyy-MM-dd HH:mm:ss");
                                oG.oPkg.MaxAllow = Convert.ToInt32(sqlReader.GetValue(10));
                                oG.oPkg.Rule_Dept = Convert.ToInt32(sqlReader.GetValue(11));
                                oG.oPkg.Rule_WDraw = Convert.ToInt32(sqlReader.GetValue(12));
                                lst.Add(oG);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CRM_PKG " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lst;
        }
        /// <summary>
        /// Deletes a package by AccountPlanId, taken from Reserve1, but only when no
        /// tbl_User_Accounts row still points to it through PlanId. Reserve2 carries the caller's
        /// login for the session check.
        /// </summary>
        public StructNxLib.Ret_BOOL DEL_CRM_PKG(StructCRMLib.TRX_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            try
            {
                oBool.Result = false;

                if (oParam == null) return oBool;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();

                // As in GET_CRM_PKG, the login comes from Reserve2. A mismatch with the session
                // login returns Result false before the account count runs.
                int User = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET ret = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (User != ret.Login)
                    {
                        oLogMsg.logMsg("DEL_CRM_PKG: Invalid sesson #" + oParam.Key + " " + ret.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oBool;
                    }
                }

                int pkgCount = 0;

                // Counts the user accounts on this plan. The count, not any package lookup,
                // decides whether the delete may run, so an id with no package and no accounts
                // still reaches the DELETE.
                string sqlCmdI = "Select count(*)  from tbl_User_Accounts with (nolock) where [PlanId] = @Reserve1 ";
                using (SqlCommand cmd = new SqlCommand(sqlCmdI, oConnection))
                {
                    cmd.Parameters.Add("@Reserve1", oParam.Reserve1);

                    using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!(sqlReader.IsDBNull(0)))
                            {
                                pkgCount = Convert.ToInt32(sqlReader.GetValue(0));
                            }
                        }
                    }
                }
                // Zero accounts allows the DELETE. Any positive count keeps Result false and
                // returns the "still active accounts" message, which is also logged.
                if (pkgCount <= 0)
                {
                    string cmd = " DELETE FROM tbl_AccountPkg WHERE AccountPlanId =@Reserve1";


                    using (SqlCommand sqlCommand = new SqlCommand(cmd, oConnection))
                    {
                        sqlCommand.Parameters.Add("@Reserve1", oParam.Reserve1);

                        sqlCommand.ExecuteNonQuery();
                        oBool.Result = true;
                        oBool.MSG_USER = "Pakage Deleted successfully ";
                    }
                }
                else
                {
                    oBool.MSG_USER = "There are still active acccounts in this pakage ";
                    oLogMsg.logMsg("DEL_CRM_PKG " + oBool.MSG_USER.ToString(), StructNxLib.LogItemSeverity.ERROR);
                }

            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_CRM_PKG " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oBool;
        }

        #endregion

        #region<<-------------------------------- MANAGER ----------------------> >
        /// <summary>
        /// Registers a manager through oMT5Manager.INITIAL_ADD_MANAGER, then records it in
        /// tbl_Manager. A positive result from that call is used as the manager index, and the row
        /// keyed by ManagerID is inserted or has its password and index replaced. Otherwise, only
        /// an existing row matching both ManagerID and the caller's ManagerIndex gets a new
        /// password; if there is no such row, Result is false with an "Invalid Manager Id" message.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_CRM_MANAGER(StructCRMLib.TRX_MANAGER oManager)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            try
            {
                oBool.Result = false;

                if (oManager == null)
                    return oBool;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();
                // CreatedBy must equal the login behind oManager.Key before the manager layer is
                // called. A mismatch therefore stops the method before anything is registered.
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET ret = oAuthenticateObj.VALIDATE_USER_SESSION(oManager.Key);
                    if (oManager.CreatedBy != ret.Login)
                    {
                        oLogMsg.logMsg("ADD_CRM_MANAGER: Invalid sesson #" + oManager.Key + " " + ret.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oBool;
                    }
                }

                // The info sent to the manager layer is always marked ENABLE and carries the fixed
                // ServerCODE text. ServerConfig comes from oManager.Server, and the DEMO or LIVE
                // flag is passed through unchanged.
                StructNxLib.MT_MANAGER_INFO oInfo = new StructNxLib.MT_MANAGER_INFO();
                oInfo.ManagerID = oManager.ManagerID;
                oInfo.Manager_Index = oManager.ManagerIndex;
                oInfo.oStatus = StructNxLib.ENABLE_DISABLE.ENABLE;
                oInfo.ServerCODE = "ManagerInd";
                oInfo.ServerConfig = oManager.Server;
                oInfo.Password = oManager.Password;
                oInfo.oDemo = oManager.oDemo;

                // The returned Result decides which branch runs below. A value above zero is
                // treated as a newly assigned manager index.
                StructNxLib.Ret_INT oRet = oMT5Manager.INITIAL_ADD_MANAGER(oInfo);

                oLogMsg.logMsg("ADD_CRM_MANAGER " + oRet.Result.ToString(), StructNxLib.LogItemSeverity.ERROR);
                // On the positive path the stored index is oRet.Result from the manager layer, not
                // the ManagerIndex the caller sent.
                if (oRet.Result > 0)
                {
                    #region <<==============
                    //  checn if Manager exist
                    int count = 0;

                    // This lookup uses ManagerID alone. The update below therefore changes every
                    // tbl_Manager row with that ManagerID, whatever its ServerConfig.
                    string sqlCmdI = "Select count(*) from tbl_Manager with (nolock) where [ManagerID] = @ManagerID";
                    using (SqlCommand cmd = new SqlCommand(sqlCmdI, oConnection))
                    {
                        cmd.Parameters.Add("@ManagerID", oManager.ManagerID);
                        using (SqlDataReader sqlReader = cmd.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                if (!(sqlReader.IsDBNull(0)))
                                {
                                    count = Convert.ToInt32(sqlReader.GetValue(0));
                                }
                            }
                        }
                    }
                    // No existing row: insert the index, id, password and server config, with
                    // oDemo stored as its integer value, which GET_CRM_MANAGER casts back.
                    if (count <= 0)
                    {
                        string sqlCmd = "Insert into tbl_Manager([ManagerIndex], [ManagerID], [Password], [ServerConfig], [DEMO_LIVE] ) values (@ManagerIndex, @ManagerID, @Password, @ServerConfig, @DEMO_LIVE)";

                        using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                        {
                            cmd.Parameters.Add("@ManagerIndex", oRet.Result);
                            cmd.Parameters.Add("@ManagerID", oInfo.ManagerID);
                            cmd.Parameters.Add("@Password", oInfo.Password);
                            cmd.Parameters.Add("@ServerConfig", oInfo.ServerConfig);
                            cmd.Parameters.Add("@DEMO_LIVE", (int)oManager.oDemo);

                            cmd.ExecuteNonQuery();

                            oBool.Result = true;
                            oBool.MSG_USER = "Manager Added Sucecssfully";
                        }
                    }
                    else
                    {
                        // Only Password and ManagerIndex change. ServerConfig and DEMO_LIVE keep
                        // their stored values.
                        string sqlCmd = "Update tbl_Manager set [Password] = @Password,ManagerIndex = @ManagerIndex where [ManagerID] = @ManagerID ";

                        using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                        {
                            cmd.Parameters.Add("@ManagerIndex", oRet.Result);
                            cmd.Parameters.Add("@ManagerID", oInfo.ManagerID);
                            cmd.Parameters.Add("@Password", oInfo.Password);
                            cmd.Parameters.Add("@ServerConfig", oInfo.ServerConfig);
                            cmd.ExecuteNonQuery();

                            oBool.Result = true;
                            oBool.MSG_USER = "Manager Updated Sucecssfully";
                        }

                    }
                    #endregion
                }
                else
                {
                    //  Check if Manager exist
                    #region << ==========
                    int count = 0;

                    // Path when the result is not positive: match on both ManagerID and the
                    // ManagerIndex the caller supplied. A password change then needs that exact
                    // pair to be stored already.
                    string sqlCmdI = "Select count(*) from tbl_Manager with (nolock) where [ManagerID] = @ManagerID and ManagerIndex = @ManagerIndex ";
                    using (SqlCommand cmd = new SqlCommand(sqlCmdI, oConnection))
                    {
                        cmd.Parameters.Add("@ManagerIndex", oManager.ManagerIndex);
                        cmd.Parameters.Add("@ManagerID", oInfo.ManagerID);
                        using (SqlDataReader sqlReader = cmd.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                if (!(sqlReader.IsDBNull(0)))
                                {
                                    count = Convert.ToInt32(sqlReader.GetValue(0));
                                }
                            }
                        }
                    }
                    // A matching pair gets the new password with Result true. With no match,
                    // nothing is written and the caller gets Result false.
                    if (count > 0)
                    {
                        string sqlCmd = "Update tbl_Manager set [Password] = @Password where [ManagerID] = @ManagerID and ManagerIndex = @ManagerIndex ";

                        using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                        {
                            cmd.Parameters.Add("@ManagerIndex", oManager.ManagerIndex);
                            cmd.Parameters.Add("@ManagerID", oInfo.ManagerID);
                            cmd.Parameters.Add("@Password", oInfo.Password);
                            cmd.Parameters.Add("@ServerConfig", oInfo.ServerConfig);
                            cmd.ExecuteNonQuery();

                            oBool.Result = true;
                            oBool.MSG_USER = "Manager Updated Sucecssfully";
                        }
                    }
                    else
                    {
                        oBool.Result = false;
                        oBool.MSG_USER = "Invalid Manager Id";
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_CRM_MANAGER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }

            return oBool;
        }

        //  GET MT5 Manager
        public List<StructCRMLib.TRX_MANAGER> GET_CRM_MANAGER(StructCRMLib.TRX_PARAM oParam)
        {
            // Returns every tbl_Manager row as TRX_MANAGER objects, with Server filled from
            // ServerConfig. In this method the caller's login comes from Reserve1, not Reserve2.
            List<StructCRMLib.TRX_MANAGER> lst = new List<StructCRMLib.TRX_MANAGER>();
            try
            {
                if (oParam == null)
                    return lst;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();

                // A non-numeric Reserve1 throws here, and the catch then returns the empty list.
                int User = Convert.ToInt32(oParam.Reserve1);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET ret = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Both conditions must hold: the session login equals Reserve1, and
                    // oExecutiveLib.VALIDATE_EXEC_EXIST accepts it. If either fails, the empty
                    // list is returned and the key is logged.
                    if (User != ret.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(User))
                    {
                        oLogMsg.logMsg("GET_CRM_MANAGER: Invalid sesson #" + oParam.Key, StructNxLib.LogItemSeverity.ERROR);
                        return lst;
                    }
                }

                // There is no WHERE clause, so every manager on every server is returned. Rows
                // with a NULL ManagerIndex are skipped by the check below.
                string sqlCmd = "Select [ManagerIndex], [ManagerID], [Password], [ServerConfig],[DEMO_LIVE] from tbl_Manager with (nolock) ";

                using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                {
                    using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    {
                        while (sqlReader.Read())
                        {
                            if (!(sqlReader.IsDBNull(0)))
                            {
                                StructCRMLib.TRX_MANAGER oG = new StructCRMLib.TRX_MANAGER();

                                oG.ManagerIndex = Convert.ToInt32(sqlReader.GetValue(0));
                                oG.ManagerID = Convert.ToInt32(sqlReader.GetValue(1));
                                oG.Password = Convert.ToString(sqlReader.GetValue(2));
                                oG.Server = Convert.ToString(sqlReader.GetValue(3));
                                // DEMO_LIVE holds the enum's integer, written by ADD_CRM_MANAGER
                                // as (int)oManager.oDemo and cast back here.
                                oG.oDemo = (StructNxLib.DEMO_LIVE)Convert.ToInt32(sqlReader.GetValue(4));
                                lst.Add(oG);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CRM_MANAGER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lst;
        }

        /// <summary>
        /// Deletes the tbl_Manager rows that match both the ManagerID in Reserve1 and the
        /// ServerConfig text in Reserve2. With authentication on, only the session login's
        /// executive status is checked, not a match to a supplied login. Result becomes true once
        /// the DELETE runs, even when no row matched.
        /// </summary>
        public StructNxLib.Ret_BOOL DEL_CRM_MANAGER(StructCRMLib.TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oBool = new StructNxLib.Ret_BOOL();
            try
            {
                oBool.Result = false;

                if (oParam == null)
                    return oBool;

                if (oConnection.State == ConnectionState.Open) { }
                else
                    InitializeDB();

                // Reserve1 must convert to the numeric ManagerID. Reserve2 is used as-is as the
                // server config text.
                int manager = Convert.ToInt32(oParam.Reserve1);
                string svr = oParam.Reserve2;
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET ret = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // The session login must belong to an existing executive. Otherwise the method
                    // returns Result false and logs the key.
                    if (!oExecutiveLib.VALIDATE_EXEC_EXIST(ret.Login))
                    {
                        oLogMsg.logMsg("DEL_CRM_MANAGER: Invalid sesson #" + oParam.Key, StructNxLib.LogItemSeverity.ERROR);
                        return oBool;
                    }
                }

                // ServerConfig is compared with the value ADD_CRM_MANAGER saved from
                // oManager.Server, so the same manager id on another server is kept.
                string sqlCmd = "Delete from tbl_Manager where [ManagerID] = @Manager and [ServerConfig] = @ServerConfig";

                using (SqlCommand cmd = new SqlCommand(sqlCmd, oConnection))
                {
                    cmd.Parameters.Add("@Manager", manager);
                    cmd.Parameters.Add("@ServerConfig", svr);

                    cmd.ExecuteNonQuery();
                    // ExecuteNonQuery's affected-row count is not read, so Result cannot show
                    // whether a row was actually removed.
                    oBool.Result = true;
                    oBool.MSG_USER = "Manager deleted succesfully ";
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CRM_MANAGER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }

            return oBool;
        }


        #endregion

        #region << ---- Private  -------->


        /// <summary>
        /// Reports ENABLE when the profile has at least one tbl_Kyc_Doc row with a non-empty Path,
        /// and DISABLE otherwise. Unlike the other database methods it does not check oConnection's
        /// state, so the connection must already be open. Any failure is logged and yields DISABLE.
        /// </summary>
        public StructNxLib.ENABLE_DISABLE GET_USER_KYC_DOC_STATUS(int Profil)
        {
            StructNxLib.ENABLE_DISABLE oRet = StructNxLib.ENABLE_DISABLE.DISABLE;
            try
            {
                int count = 0;
                oRet = StructNxLib.ENABLE_DISABLE.DISABLE;
                // LEN ignores trailing spaces, so a Path of only spaces counts as empty. A NULL
                // Path gives NULL and fails the greater-than-zero test.
                string sqlCmdI = "Select count(*) from tbl_Kyc_Doc where LEN([Path]) > 0 and [ProfileID] = @Profile ";
                using (SqlCommand cmd = new SqlCommand(sqlCmdI, oConnection))
                {
                    cmd.Parameters.Add("@Profile", Profil);

                    using (SqlDataReader sqlReader = cmd.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!(sqlReader.IsDBNull(0)))
                            {
                                count = Convert.ToInt32(sqlReader.GetValue(0));
                            }
                        }
                    }
                }
                // Any count of one or more turns the result to ENABLE. Zero, or a NULL count that
                // left count at 0, keeps DISABLE.
                if (count > 0)
                    oRet = StructNxLib.ENABLE_DISABLE.ENABLE;
            }
            catch (Exception exx)
            {
                oLogMsg.logMsg("GET_USER_KYC_DOC_STATUS " + exx.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRet;
        }
        #endregion
    }
}
