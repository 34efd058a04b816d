/*
 * Reads, inserts and deletes dynamic spread rules in tbl_PGX_Dynamic_Spread, builds top-N
 * performer lists from the daily and overall user statistics tables, and passes SMTP settings on
 * to the mailer. The SQL methods all run on the shared oConnection field, so it must be open
 * before they are called. Each of them wraps a single SqlReader or non-query in using blocks,
 * which closes one reader before the next command can start on the same connection. The statistics
 * methods join rows to ht_User_Info, and the SQL methods log failures through oLogMsg instead of
 * throwing, returning a default or partial result.
 */
#define __WCF__
#define __CONSOL__

using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

using StructNxLib;
using STRUCT_MASTER;
using AuthenticationAPI;
using LoggerNxLib;
using MailerNxLib;
using MessageNxLib;
using ExecutiveLib;
using UserKYCAPI;
using WalletAPI;
using StructCRMLib;

using VerificationAPI;
using CommissionLib;
using DepositLib;
using SupportTicketNxLib;
using CoupanNx;
using GenerateRefLib;
namespace Bravifen
{
    public partial class Bravifen
    {
        #region "DYNAMIC SPREAD"
        public List<PGX_DYNAMIC_SPREAD_GET> GET_PGX_DYNAMIC_SPREAD(TRX_IN_PARAM oParam)
        {
            List<PGX_DYNAMIC_SPREAD_GET> Result = new List<PGX_DYNAMIC_SPREAD_GET>();
            try
            {

                // Reserve1 is an optional creator filter; null, empty or a value of zero or below
                // means no filter, and a non-numeric value throws FormatException, which the catch
                // turns into an empty list.
                int intCreatedBy = 0;
                if (null != oParam.Reserve1)
                {
                    if (oParam.Reserve1.Length > 0)
                        intCreatedBy = Convert.ToInt32(oParam.Reserve1);
                }
                string strSQL = "Select [DynamicID], [CreatedBy], [StartTm],[EndTm], [Spread], [Symbol], [Group], [Active] from tbl_PGX_Dynamic_Spread with (nolock) ";
                // Records whether a where clause exists yet, so the symbol filter joins with "and"
                // instead of opening a second "where".
                bool boolStrSeparator = false;
                bool boolSymbol = false;
                if (intCreatedBy > 0)
                {
                    strSQL = strSQL + " where [CreatedBy] = " + intCreatedBy.ToString();
                    boolStrSeparator = true;
                }
                if (null != oParam.Reserve2)
                {
                    if (oParam.Reserve2.Length > 0)
                    {
                        if (boolStrSeparator)
                            strSQL = strSQL + " and [Symbol] = @Symbol";
                        else
                            strSQL = strSQL + " where [Symbol] = @Symbol";
                        // The parameter is added later only when this flag is set, so the SQL text
                        // and the parameter list stay in step.
                        boolSymbol = true;
                    }
                }
                strSQL = strSQL + " order by [Symbol] asc";
                using (SqlCommand cmd = new SqlCommand(strSQL, oConnection))
                {
                    if (boolSymbol)
                        cmd.Parameters.Add("@Symbol", oParam.Reserve2);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Rows whose DynamicID column is null are skipped entirely.
                            if (!dr.IsDBNull(0))
                            {
                                PGX_DYNAMIC_SPREAD_GET oSpread = new PGX_DYNAMIC_SPREAD_GET();
                                oSpread.DynamicID = Convert.ToInt32(dr.GetValue(0));
                                oSpread.oSpread = new PGX_DYNAMIC_SPREAD();
                                oSpread.oSpread.CreatedBy = Convert.ToInt32(dr.GetValue(1));
                                DateTime dtVal = Convert.ToDateTime(dr.GetValue(2));
                                // Only the time of day is returned; the stored date part, which
                                // ADD_PGX_DYNAMIC_SPREAD sets to the UTC date of insertion, is
                                // dropped.
                                oSpread.oSpread.dtFrom = dtVal.ToString("HH:mm:ss");
                                DateTime dtToVal = Convert.ToDateTime(dr.GetValue(3));
                                oSpread.oSpread.dtTo = dtToVal.ToString("HH:mm:ss");
                                oSpread.oSpread.Spread = Convert.ToInt32(dr.GetValue(4));
                                oSpread.oSpread.Symbol = Convert.ToString(dr.GetValue(5));
                                oSpread.oSpread.Group = Convert.ToString(dr.GetValue(6));
                                oSpread.oSpread.oActive = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(7));
                                Result.Add(oSpread);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Rows read before a failure stay in Result, so a caller can receive a partial
                // list.
                oLogMsg.logMsg("GET_PGX_DYNAMIC_SYMBOL " + e.Message.ToString(), LogItemSeverity.Error);
            }
            return Result;
        }

        public Ret_BOOL ADD_PGX_DYNAMIC_SPREAD(PGX_DYNAMIC_SPREAD_ADD oAdd)
        {
            Ret_BOOL Result = new Ret_BOOL();
            try
            {
                Result.Result = false;
                // dtFrom and dtTo are expected as "HH:mm:ss"; a null string throws here and the
                // method returns false.
                string[] strTimes = oAdd.oInfo.dtFrom.Split(':');
                string[] strTimesExp = oAdd.oInfo.dtTo.Split(':');
                DateTime dtExp = DateTime.Now.ToUniversalTime();
                DateTime dtExpEnd = DateTime.Now.ToUniversalTime();
                // Only an exact three-part string is used: "09:30:45" becomes today's UTC date at
                // 09:30:00, because seconds are forced to zero. Any other shape leaves the current
                // UTC instant, seconds included. An hour of 25 throws and the add fails.
                if (strTimes.Length == 3)
                    dtExp = new DateTime(dtExp.Year, dtExp.Month, dtExp.Day, Convert.ToInt32(strTimes[0]), Convert.ToInt32(strTimes[1]), 0);
                if (strTimesExp.Length == 3)
                    dtExpEnd = new DateTime(dtExpEnd.Year, dtExpEnd.Month, dtExpEnd.Day, Convert.ToInt32(strTimesExp[0]), Convert.ToInt32(strTimesExp[1]), 0);

                string strSQL = "Insert into tbl_PGX_Dynamic_Spread ([CreatedBy], [StartTm], [EndTm], [Spread], [Symbol], [Group], [Active]) values (@CreatedBy, @StartTm, @EndTm, @Spread, @Symbol, @Group, @Active) ";

                using (SqlCommand cmd = new SqlCommand(strSQL, oConnection))
                {
                    cmd.Parameters.Add("@CreatedBy", oAdd.oInfo.CreatedBy);
                    cmd.Parameters.Add("@StartTm", dtExp);
                    cmd.Parameters.Add("@EndTm", dtExpEnd);
                    cmd.Parameters.Add("@Spread", oAdd.oInfo.Spread);
                    cmd.Parameters.Add("@Symbol", oAdd.oInfo.Symbol);
                    cmd.Parameters.Add("@Group", oAdd.oInfo.Group);
                    // New rules are always stored disabled, whatever oActive the caller supplied.
                    cmd.Parameters.Add("@Active", ENABLE_DISABLE.DISABLE);
                    cmd.ExecuteNonQuery();
                    // Set only after ExecuteNonQuery returns, so any database error leaves Result
                    // false.
                    Result.Result = true;
                    Result.MSG_USER = "Dynamic Spread Rule configured";
                }

            }
            catch (Exception e)
            {
                oLogMsg.logMsg("ADD_PGX_DYNAMIC_SYMBOL " + e.Message.ToString(), LogItemSeverity.Error);
            }
            return Result;
        }


        public Ret_BOOL DEL_PGX_DYNAMIC_SPREAD(TRX_IN_PARAM oParam)
        {
            Ret_BOOL Result = new Ret_BOOL();
            try
            {
                Result.Result = false;
                // A missing or empty Reserve1 leaves the ID at 0, and the delete then runs against
                // DynamicID 0.
                int intID = 0;
                if (null != oParam.Reserve1)
                {
                    if (oParam.Reserve1.Length > 0)
                        intID = Convert.ToInt32(oParam.Reserve1);
                }
                string strSQL = "delete from tbl_PGX_Dynamic_Spread where [DynamicID] = @ID ";

                using (SqlCommand cmd = new SqlCommand(strSQL, oConnection))
                {
                    cmd.Parameters.Add("@ID", intID);
                    // The affected-row count is ignored, so Result is true even when no rule had
                    // that ID.
                    cmd.ExecuteNonQuery();
                    Result.Result = true;
                    Result.MSG_USER = "Dynamic Spread Rule deleted ";
                }

            }
            catch (Exception e)
            {
                oLogMsg.logMsg("DEL_PGX_DYNAMIC_SPREAD " + e.Message.ToString(), LogItemSeverity.Error);
            }
            return Result;
        }
        #endregion

        #region "Statistics"

        public TRX_STAT_PERFORM_DAILY GET_RISK_MANAGER_PERFORMER_DAILY(TRX_PERFORMER_GET oRept)
        {
            TRX_STAT_PERFORM_DAILY oPerform = new TRX_STAT_PERFORM_DAILY();
            List<TRX_STAT_PERFORMER> lstPerformers = new List<TRX_STAT_PERFORMER>();
            // The list is attached before the try, so callers get an empty lPerform rather than
            // null when the query fails.
            oPerform.lPerform = lstPerformers;
            try
            {
                // The report type chooses both the selected value column and the sort column. If
                // oType matches none of the four checks, strFe stays empty, the SQL is malformed,
                // and the error is logged with an empty result.
                string strFe = "";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.Deposit)
                    strFe = " [Dept] ";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.PL)
                    strFe = " [NetPL] ";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.Withdraw)
                    strFe = " [WDraw] ";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.Volume)
                    strFe = " [TradedLot] ";
                DateTime dtNw = Convert.ToDateTime(oRept.dtTm);
                // The window covers one calendar day of dtTm. For 2 Mar, rows with Timestamp >
                // 00:00:01 and <= 23:59:59 match. Rows at exactly 00:00:00 or 00:00:01 fall
                // outside it.
                dtNw = new DateTime(dtNw.Year, dtNw.Month, dtNw.Day, 0, 0, 1);
                DateTime dtNw2 = new DateTime(dtNw.Year, dtNw.Month, dtNw.Day, 23, 59, 59);
                // Cnt is formatted straight into TOP, so it sets the maximum number of rows read.
                // The result can hold fewer because of the user lookup below.
                string strSQL = "select TOP " + oRept.Cnt.ToString() + " [Profile], [Account], " + strFe + " from tbl_Stat_Daily_User with (nolock) where [Timestamp] > @dtFrom and [Timestamp] <= @dtTo";
                strSQL = strSQL + " order by " + strFe + " desc ";

                using (SqlCommand dCmd = new SqlCommand(strSQL, oConnection))
                {
                    dCmd.Parameters.Add("@dtFrom", dtNw);
                    dCmd.Parameters.Add("@dtTo", dtNw2);
                    using (SqlDataReader dr = dCmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                TRX_STAT_PERFORMER oPf = new TRX_STAT_PERFORMER();
                                oPf.oUserSnap = new TRX_USER_SNAP();
                                int intUserID = Convert.ToInt32(dr.GetValue(0));
                                // Rows for users missing from the ht_User_Info cache are dropped,
                                // not returned with blank names. A TOP 10 query can therefore
                                // return fewer than 10 performers.
                                if (ht_User_Info.Contains(intUserID))
                                {
                                    TRX_PROFILE oPro = (TRX_PROFILE)ht_User_Info[intUserID];
                                    oPf.oUserSnap.Name = oPro.First + " " + oPro.Last;
                                    oPf.oUserSnap.Email = oPro.Email;
                                    oPf.oUserSnap.UserID = intUserID;
                                    oPf.Account = Convert.ToInt64(dr.GetValue(1));
                                    // Value1 holds whichever column strFe selected: deposit, net
                                    // P/L, withdrawal or traded lots, depending on oType.
                                    oPf.Value1 = Convert.ToDouble(dr.GetValue(2));

                                    // Rows are added in the query's descending order of the chosen
                                    // column, so the list is already ranked best first.
                                    oPerform.lPerform.Add(oPf);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("GET_RISK_MANAGER_PERFORMER_DAILY " + e.Message.ToString(), LogItemSeverity.Error);
            }
            return oPerform;
        }

        /// <summary>
        /// Works like the daily report but reads lifetime totals from tbl_Stat_Overall_User, with
        /// no time window.
        /// </summary>
        public List<TRX_STAT_PERFORMER> GET_RISK_MANAGER_PERFORMER(TRX_PERFORMER_GET oRept)
        {
            List<TRX_STAT_PERFORMER> lstPerformers = new List<TRX_STAT_PERFORMER>();
            try
            {
                // The column mapping matches the daily report, and an unmatched oType fails the
                // same way, with an empty, logged result.
                string strFe = "";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.Deposit)
                    strFe = " [Dept] ";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.PL)
                    strFe = " [NetPL] ";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.Withdraw)
                    strFe = " [WDraw] ";
                if (oRept.oType == TRX_STAT_PERFORM_TYPE.Volume)
                    strFe = " [TradedLot] ";
                string strSQL = "select TOP " + oRept.Cnt.ToString() + " [MasterID], [Account], " + strFe + " from tbl_Stat_Overall_User with (nolock) order by " + strFe + " desc ";

                using (SqlCommand dCmd = new SqlCommand(strSQL, oConnection))
                {
                    using (SqlDataReader dr = dCmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                TRX_STAT_PERFORMER oPf = new TRX_STAT_PERFORMER();
                                oPf.oUserSnap = new TRX_USER_SNAP();
                                // In this table the user key comes from [MasterID] rather than
                                // [Profile], and it is looked up in the same ht_User_Info cache.
                                int intUserID = Convert.ToInt32(dr.GetValue(0));
                                // Users absent from the cache are skipped, so the list may be
                                // shorter than Cnt.
                                if (ht_User_Info.Contains(intUserID))
                                {
                                    TRX_PROFILE oPro = (TRX_PROFILE)ht_User_Info[intUserID];
                                    oPf.oUserSnap.Name = oPro.First + " " + oPro.Last;
                                    oPf.oUserSnap.Email = oPro.Email;
                                    oPf.oUserSnap.UserID = intUserID;
                                    oPf.Account = Convert.ToInt64(dr.GetValue(1));
                                    oPf.Value1 = Convert.ToDouble(dr.GetValue(2));
                                    lstPerformers.Add(oPf);
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception e)
            {
                oLogMsg.logMsg("GET_RISK_MANAGER_PERFORMER " + e.Message.ToString(), LogItemSeverity.Error);
            }
            return lstPerformers;
        }
        #endregion
        #region "MAILER - SMTP"
        /// <summary>
        /// Passes the call straight to oMailer with no try/catch of its own, so any exception the
        /// mailer throws reaches the caller.
        /// </summary>
        public Ret_BOOL ADD_MAILER_SMTP(SMTP_INFO_v2 oInfo)
        {
            return oMailer.ADD_MAILER_SMTP(oInfo);
        }
        #endregion

    }
}
