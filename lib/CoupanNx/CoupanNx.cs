/*
 * Manages discount coupons stored in tbl_Coupan over one SQL connection opened when the object is
 * built, with every outcome logged. ADD_TRN_COUPAN validates and inserts a coupon, making up a
 * random code when none is given. DEL_TRN_COUPAN and GET_TRN_COUPAN delete or read rows by id or
 * by code. GENERATE_AFTER_COUPAN_VALUE looks a code up through GET_TRN_COUPAN_INFO, checks it
 * against the current UTC time and the amount, and returns the discounted amount. Codes are
 * trimmed and upper-cased on every path, so lookups ignore case and surrounding spaces.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Security.Cryptography;
using StructNxLib;

namespace CoupanNx
{
    // Discount coupons (tbl_Coupan): a code, a percent or fixed value, a minimum amount and a validity
    // period (UTC); GENERATE_AFTER_COUPAN_VALUE says whether a code applies to an amount and what is left.
    public class CoupanNx
    {
        /// <summary>
        /// 32 characters, so a random byte taken modulo 32 maps 8 of its 256 values onto each
        /// character and every character is equally likely.
        /// </summary>
        private const string ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// The column order here must match the reader indices 0 to 9 used in GET_TRN_COUPAN.
        /// </summary>
        private const string SELECT_COUPAN = "select [ID], [Coupan], [Name], [Type], [Value], [MinAmount], [ValidFrom], [ValidTo], [CreatedBy], [CreatedOn] from tbl_Coupan with (nolock)";
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        private readonly SqlConnection oConnection;

        public CoupanNx(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                // If opening fails, the error is logged and oConnection stays null; later calls
                // then throw inside their own try blocks and return their default results.
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CoupanNx(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        private static bool ParseTime(string text, out DateTime dt)
        {
            // Text without a zone is read as UTC and text with an offset is converted to UTC, so
            // every parsed time has UTC kind.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt);
        }

        // Adds a coupon; an empty code gets a new 12 character one. Codes are kept upper case and unique.
        public Ret_BOOL ADD_TRN_COUPAN(COUPANx_ADD oAdd)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                if (oAdd == null || oAdd.Coupan == null)
                    return oRet;
                COUPANx_INFO oInfo = oAdd.Coupan;
                // For example " save10 " becomes "SAVE10", the same form DEL and GET use when
                // matching by code.
                string code = (oInfo.Coupan ?? "").Trim().ToUpperInvariant();
                if (code.Length == 0)
                {
                    char[] chars = new char[12];
                    byte[] bytes = RandomNumberGenerator.GetBytes(chars.Length);
                    for (int i = 0; i < chars.Length; i++)
                        chars[i] = ALPHABET[bytes[i] % ALPHABET.Length];
                    code = new string(chars);
                }
                DateTime dtFrom = DateTime.UtcNow, dtTo;
                // An empty start keeps the UtcNow default; the out argument is only overwritten
                // when the text is present.
                if (!string.IsNullOrEmpty(oInfo.dtFrom) && !ParseTime(oInfo.dtFrom, out dtFrom))
                    oRet.MSG_USER = "Invalid start date";
                else if (!ParseTime(oInfo.dtTo, out dtTo) || dtTo <= dtFrom)
                    oRet.MSG_USER = "End date must be after the start date";
                else if (oInfo.Type != PERC_FIXED.PERCENT && oInfo.Type != PERC_FIXED.FIXED)
                    oRet.MSG_USER = "Invalid coupon type";
                else if (oInfo.Value <= 0 || (oInfo.Type == PERC_FIXED.PERCENT && oInfo.Value > 100) || oInfo.MinAmount < 0)
                    oRet.MSG_USER = "Invalid coupon value";
                else
                {
                    // The insert only happens when no row has this code, so a duplicate affects 0
                    // rows and is reported instead of failing.
                    string sSql = "insert into tbl_Coupan ([Coupan], [Name], [Type], [Value], [MinAmount], [ValidFrom], [ValidTo], [CreatedBy], [CreatedOn]) select @Coupan, @Name, @Type, @Value, @MinAmount, @From, @To, @CreatedBy, @Now where not exists (select 1 from tbl_Coupan where [Coupan] = @Coupan)";
                    using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                    {
                        cmd.Parameters.Add("@Coupan", code);
                        cmd.Parameters.Add("@Name", oInfo.Name ?? "");
                        cmd.Parameters.Add("@Type", oInfo.Type);
                        cmd.Parameters.Add("@Value", (decimal)oInfo.Value);
                        cmd.Parameters.Add("@MinAmount", (decimal)oInfo.MinAmount);
                        cmd.Parameters.Add("@From", dtFrom);
                        cmd.Parameters.Add("@To", dtTo);
                        cmd.Parameters.Add("@CreatedBy", oInfo.CreatedBy);
                        cmd.Parameters.Add("@Now", DateTime.UtcNow);
                        if (cmd.ExecuteNonQuery() == 1)
                        {
                            oRet.Result = true;
                            oRet.MSG_USER = "Coupon " + code + " added";
                        }
                        else
                            oRet.MSG_USER = "Coupon " + code + " exists already";
                    }
                }
                // Validation failures and duplicate codes are logged as errors; a success is not
                // logged.
                if (!oRet.Result)
                    oLogMsg.logMsg("ADD_TRN_COUPAN(): " + oRet.MSG_USER, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to add coupon";
                oLogMsg.logMsg("ADD_TRN_COUPAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Deletes the coupon of CoupanID, or of the code when no id is given.
        public Ret_BOOL DEL_TRN_COUPAN(CPUx_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                if (oParam == null)
                    return oRet;
                // A nonzero CoupanID deletes by id alone and ignores the code; only an id of 0
                // falls back to the code. A negative id with no matching row deletes nothing.
                using (SqlCommand cmd = new SqlCommand("delete from tbl_Coupan where [ID] = @ID or (@ID = 0 and [Coupan] = @Coupan)", oConnection))
                {
                    cmd.Parameters.Add("@ID", oParam.CoupanID);
                    cmd.Parameters.Add("@Coupan", (oParam.Coupan ?? "").Trim().ToUpperInvariant());
                    oRet.Result = cmd.ExecuteNonQuery() > 0;
                }
                oRet.MSG_USER = oRet.Result ? "Coupon deleted" : "No such coupon";
                if (!oRet.Result)
                    oLogMsg.logMsg("DEL_TRN_COUPAN(): " + oRet.MSG_USER + " #" + oParam.CoupanID + " " + oParam.Coupan, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_TRN_COUPAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The coupons: all of them for an empty param, else the one of CoupanID or of the code.
        public List<COUPANx_GET> GET_TRN_COUPAN(CPUx_PARAM oParam)
        {
            List<COUPANx_GET> lst = new List<COUPANx_GET>();
            try
            {
                // A null param leaves both id and code empty, so the query gets no where clause
                // and lists every coupon.
                int id = oParam == null ? 0 : oParam.CoupanID;
                string code = (oParam?.Coupan ?? "").Trim().ToUpperInvariant();
                string sSql = SELECT_COUPAN;
                // The id wins over the code; a negative id is treated like no id and the code is
                // used if present.
                if (id > 0)
                    sSql += " where [ID] = @ID";
                else if (code.Length > 0)
                    sSql += " where [Coupan] = @Coupan";
                sSql += " order by [ID]";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    // Both parameters are always added, even though the chosen query may use only
                    // one or neither.
                    cmd.Parameters.Add("@ID", id);
                    cmd.Parameters.Add("@Coupan", code);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            COUPANx_GET oGet = new COUPANx_GET();
                            oGet.CoupanID = Convert.ToInt32(reader.GetValue(0));
                            oGet.Coupan = new COUPANx_INFO();
                            oGet.Coupan.Coupan = Convert.ToString(reader.GetValue(1));
                            oGet.Coupan.Name = Convert.ToString(reader.GetValue(2));
                            oGet.Coupan.Type = (PERC_FIXED)Convert.ToInt32(reader.GetValue(3));
                            oGet.Coupan.Value = Convert.ToDouble(reader.GetValue(4));
                            oGet.Coupan.MinAmount = Convert.ToDouble(reader.GetValue(5));
                            // Stored times are UTC and are written without a zone, which is the
                            // format GENERATE_AFTER_COUPAN_VALUE parses back.
                            oGet.Coupan.dtFrom = Convert.ToDateTime(reader.GetValue(6)).ToString("yyyy-MM-dd HH:mm:ss");
                            oGet.Coupan.dtTo = Convert.ToDateTime(reader.GetValue(7)).ToString("yyyy-MM-dd HH:mm:ss");
                            oGet.Coupan.CreatedBy = Convert.ToInt32(reader.GetValue(8));
                            // Timestamp carries the CreatedOn column.
                            oGet.Timestamp = Convert.ToDateTime(reader.GetValue(9)).ToString("yyyy-MM-dd HH:mm:ss");
                            lst.Add(oGet);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_TRN_COUPAN(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lst;
        }

        // One coupon by CoupanID or code; an empty COUPANx_GET (no Coupan) when there is none.
        public COUPANx_GET GET_TRN_COUPAN_INFO(CPUx_PARAM oParam)
        {
            // Without this check an empty param would reach GET_TRN_COUPAN as "all coupons" and
            // return the first coupon in the table.
            if (oParam == null || (oParam.CoupanID <= 0 && string.IsNullOrWhiteSpace(oParam.Coupan)))
                return new COUPANx_GET();
            List<COUPANx_GET> lst = GET_TRN_COUPAN(oParam);
            return lst.Count > 0 ? lst[0] : new COUPANx_GET();
        }

        // Whether the code applies to the amount now (known, inside its validity, amount at least its
        // minimum) and the amount after its discount (never below 0).
        public COUPANx_VALIDATE_GET GENERATE_AFTER_COUPAN_VALUE(COUPANx_VALIDATE oValidate)
        {
            COUPANx_VALIDATE_GET oRet = new COUPANx_VALIDATE_GET();
            try
            {
                if (oValidate == null)
                    return oRet;
                // Amount and AfterValue start as the input amount, so every rejected case reports
                // the amount unchanged with no discount.
                oRet.Amount = oValidate.Amount;
                oRet.AfterValue = oValidate.Amount;
                // Lookup is by code only; a blank code skips the database and yields an empty
                // result with no Coupan.
                COUPANx_GET oGet = string.IsNullOrWhiteSpace(oValidate.Coupan) ? new COUPANx_GET() : GET_TRN_COUPAN_INFO(new CPUx_PARAM { Coupan = oValidate.Coupan });
                DateTime dtNow = DateTime.UtcNow;
                if (oGet.Coupan == null)
                    oRet.MSG_USER = "Invalid coupon";
                else if (dtNow < DateTime.Parse(oGet.Coupan.dtFrom, CultureInfo.InvariantCulture))
                    oRet.MSG_USER = "Coupon not valid yet";
                else if (dtNow >= DateTime.Parse(oGet.Coupan.dtTo, CultureInfo.InvariantCulture))
                    oRet.MSG_USER = "Coupon expired";
                else if (oValidate.Amount <= 0 || oValidate.Amount < oGet.Coupan.MinAmount)
                    oRet.MSG_USER = "Amount below the coupon minimum of " + oGet.Coupan.MinAmount.ToString(CultureInfo.InvariantCulture);
                else
                {
                    // A percent discount is rounded to 2 decimals, for example 15 percent of 80
                    // gives 12.00; a fixed discount is taken as stored.
                    double discount = oGet.Coupan.Type == PERC_FIXED.PERCENT ? Math.Round(oValidate.Amount * oGet.Coupan.Value / 100, 2) : oGet.Coupan.Value;
                    // The discount is capped at the amount: a fixed 50 on an amount of 30 gives a
                    // discount of 30 and an AfterValue of 0.
                    oRet.Discount = Math.Min(discount, oValidate.Amount);
                    oRet.AfterValue = oValidate.Amount - oRet.Discount;
                    oRet.Result = true;
                    oRet.MSG_USER = "Coupon applied";
                }
                // Rejections are logged as warnings with the code as given; exceptions are logged
                // as errors and leave Result false.
                if (!oRet.Result)
                    oLogMsg.logMsg("GENERATE_AFTER_COUPAN_VALUE(): " + oRet.MSG_USER + " " + oValidate.Coupan, LogItemSeverity.Warning);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GENERATE_AFTER_COUPAN_VALUE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }
    }
}
