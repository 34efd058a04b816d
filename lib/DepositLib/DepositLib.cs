/*
 * Records client deposit receipts against a per-user snapshot row and a deposit source.
 * ADD_USER_SNAP_SINGLE must have stored a row for a UserID before ADD_CLNT_RECEIPT accepts a
 * receipt for that user. ADD_CLNT_RECEIPT then reads the source, falling back to a second table
 * when needed, and refuses a UTR that is already in use. It works out the net and converted
 * amounts, inserts the PENDING row and adds it to the source's pending totals. Both methods use
 * the one connection opened in the constructor, and they report through Ret_BOOL instead of
 * throwing.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using StructNxLib;

namespace DepositLib
{
    // Client deposits by receipt: keeps the snapshot of the users that receipts refer to (tbl_Dept_User_Snap) and
    // stores a client's deposit receipt, pending review, in src/'s receipt table tbl_Trans_Manual_Recpt_v2.
    public class DepositLib
    {
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        /// <summary>
        /// Opened once in the constructor and used as-is by every command, with no reopen. It stays
        /// null when opening fails, so each later call fails inside its own try and returns Result
        /// false with ERR_DEV set.
        /// </summary>
        private readonly SqlConnection oConnection;

        public DepositLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            // The logger is built before the connection is opened so that a failure to connect can
            // still be logged.
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DepositLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Adds or refreshes the snapshot (name, email) of one user.
        public Ret_BOOL ADD_USER_SNAP_SINGLE(DEPT_USER_SNAP oSnap)
        {
            // Result starts false so that every early return reports failure.
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                // A null snapshot or a UserID of zero or less returns false with no message.
                if (oSnap == null || oSnap.UserID <= 0)
                    return oRet;
                // One timestamp is shared by the update and the insert, so either path stores the
                // same UpdatedOn.
                DateTime dtNow = DateTime.UtcNow;
                int nRows;
                // This is an upsert in two steps: the update runs first, and the insert below runs
                // only when no row matched. A null Name or Email is stored as "".
                using (SqlCommand cmd = new SqlCommand("update tbl_Dept_User_Snap set [Name] = @Name, [Email] = @Email, [UpdatedOn] = @Now where [UserID] = @UserID", oConnection))
                {
                    cmd.Parameters.Add("@Name", oSnap.Name ?? "");
                    cmd.Parameters.Add("@Email", oSnap.Email ?? "");
                    cmd.Parameters.Add("@Now", dtNow);
                    cmd.Parameters.Add("@UserID", oSnap.UserID);
                    nRows = cmd.ExecuteNonQuery();
                }
                // Zero rows updated means this is the first snapshot for the user.
                if (nRows == 0)
                {
                    using (SqlCommand cmd = new SqlCommand("insert into tbl_Dept_User_Snap ([UserID], [Name], [Email], [UpdatedOn]) values (@UserID, @Name, @Email, @Now)", oConnection))
                    {
                        cmd.Parameters.Add("@UserID", oSnap.UserID);
                        cmd.Parameters.Add("@Name", oSnap.Name ?? "");
                        cmd.Parameters.Add("@Email", oSnap.Email ?? "");
                        cmd.Parameters.Add("@Now", dtNow);
                        cmd.ExecuteNonQuery();
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "User snapshot saved";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_USER_SNAP_SINGLE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Stores a client's deposit receipt as PENDING with a new reference, the deposit source's exchange rate (1 for a
        // source without one) and the amount after the source's fee at that rate (AmountUSD), as src/'s
        // ADD_DEPT_MANUAL_RECEIPT does, and adds it to the source's pending totals. Refused: a user with no snapshot, an
        // unknown source, an amount <= 0, and a UTR that the same source already holds on a receipt that is not rejected.
        public Ret_BOOL ADD_CLNT_RECEIPT(DEPT_TRANS_RECEIPT_ADD oReceiptObj)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                // A null request or a null receipt returns false with no message.
                if (oReceiptObj == null || oReceiptObj.oReceipt == null)
                    return oRet;
                StructCRMLib.TRX_TRANS_RECEIPT oReceipt = oReceiptObj.oReceipt;
                // Zero and negative amounts are refused before any database read.
                if (!(oReceipt.Amount > 0))
                {
                    oRet.MSG_USER = "Invalid amount";
                    return oRet;
                }

                string sName = null;
                // Only the existence of a row matters here. A NULL name reads as "" and still
                // counts as a known user, so sName stays null only when there is no snapshot row.
                // The name is used only in the final log line.
                using (SqlCommand cmd = new SqlCommand("select [Name] from tbl_Dept_User_Snap with (nolock) where [UserID] = @UserID", oConnection))
                {
                    cmd.Parameters.Add("@UserID", oReceipt.UserID);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                            sName = dr.IsDBNull(0) ? "" : Convert.ToString(dr.GetValue(0));
                    }
                }
                if (sName == null)
                {
                    oRet.MSG_USER = "Unknown user " + oReceipt.UserID;
                    return oRet;
                }

                bool bSource = false;
                double ExchRate = 0;
                double FeePer = 0;
                string sCurr = "";
                // tbl_Dept_Source_v2 is tried first because it carries an exchange rate. NULL
                // columns read as 0 or "".
                using (SqlCommand cmd = new SqlCommand("select [ExchRate], [Fee], [Currency] from tbl_Dept_Source_v2 with (nolock) where [DeptID] = @DeptID", oConnection))
                {
                    cmd.Parameters.Add("@DeptID", oReceipt.DeptSourceID);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            bSource = true;
                            ExchRate = dr.IsDBNull(0) ? 0 : Convert.ToDouble(dr.GetValue(0));
                            FeePer = dr.IsDBNull(1) ? 0 : Convert.ToDouble(dr.GetValue(1));
                            sCurr = dr.IsDBNull(2) ? "" : Convert.ToString(dr.GetValue(2));
                        }
                    }
                }
                // The fallback table has no rate column, so ExchRate stays 0 on this path and
                // becomes 1 below.
                if (!bSource)
                {
                    using (SqlCommand cmd = new SqlCommand("select [Fee], [Currency] from tbl_Dept_Source with (nolock) where [DeptID] = @DeptID", oConnection))
                    {
                        cmd.Parameters.Add("@DeptID", oReceipt.DeptSourceID);
                        using (SqlDataReader dr = cmd.ExecuteReader())
                        {
                            if (dr.Read())
                            {
                                bSource = true;
                                FeePer = dr.IsDBNull(0) ? 0 : Convert.ToDouble(dr.GetValue(0));
                                sCurr = dr.IsDBNull(1) ? "" : Convert.ToString(dr.GetValue(1));
                            }
                        }
                    }
                }
                if (!bSource)
                {
                    oRet.MSG_USER = "Unknown deposit source " + oReceipt.DeptSourceID;
                    return oRet;
                }
                // This also covers a zero or negative stored rate, so the division that gives
                // AmtUSD never divides by zero.
                if (!(ExchRate > 0))
                    ExchRate = 1;

                // A blank UTR falls back to Refer, and the result is trimmed. An empty result
                // skips the duplicate check and is stored as "".
                string sUTR = !string.IsNullOrWhiteSpace(oReceipt.UTR) ? oReceipt.UTR.Trim() : (oReceipt.Refer ?? "").Trim();
                if (sUTR.Length > 0)
                {
                    // The duplicate check is per source. The same UTR under another DeptSourceID
                    // passes, and receipts whose Status is 2 or 3 do not block it.
                    using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Trans_Manual_Recpt_v2 with (nolock) where [DeptSourceID] = @DeptID and [UTR] = @UTR and [Status] not in (2, 3)", oConnection))
                    {
                        cmd.Parameters.Add("@DeptID", oReceipt.DeptSourceID);
                        cmd.Parameters.Add("@UTR", sUTR);
                        if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                        {
                            oRet.MSG_USER = "A receipt with UTR " + sUTR + " is already submitted";
                            return oRet;
                        }
                    }
                }

                // Worked example: Amount 1000, Fee 2.5 and ExchRate 83 give a fee of round(25.00,
                // 2) = 25, so AmtNet is 975. AmtUSD is round(975 / 83 ≈ 11.747, 2) = 11.75. The
                // Amount column keeps the gross 1000.
                double AmtNet = oReceipt.Amount;
                if (FeePer > 0)
                    AmtNet -= Math.Round(oReceipt.Amount * FeePer / 100, 2);
                double AmtUSD = Math.Round(AmtNet / ExchRate, 2);
                // The new reference goes into the row and into the success message.
                string sRef = GENERATE_REFERENCE();
                // A currency on the receipt takes precedence over the source's currency.
                string sCurrency = !string.IsNullOrWhiteSpace(oReceipt.Curr) ? oReceipt.Curr : sCurr;

                // RemarkID and LedgerID start at 0. select @@IDENTITY returns the new row's id as
                // nPayID, which is used only in the log.
                string sql = "insert into tbl_Trans_Manual_Recpt_v2 ([RemarkID], [UserID], [DeptSourceID], [Status], [Amount], [Currency], [UTR], [Receipt], [Reference], [Timestamp], [LedgerID], [ExchRate], [AmountUSD])";
                sql += " values (0, @UserID, @DeptID, @Status, @Amount, @Currency, @UTR, @Receipt, @Reference, @Now, 0, @ExchRate, @AmountUSD); select @@IDENTITY";
                int nPayID;
                using (SqlCommand cmd = new SqlCommand(sql, oConnection))
                {
                    cmd.Parameters.Add("@UserID", oReceipt.UserID);
                    cmd.Parameters.Add("@DeptID", oReceipt.DeptSourceID);
                    cmd.Parameters.Add("@Status", (int)STATUS.PENDING);
                    cmd.Parameters.Add("@Amount", oReceipt.Amount);
                    cmd.Parameters.Add("@Currency", sCurrency ?? "");
                    cmd.Parameters.Add("@UTR", sUTR);
                    cmd.Parameters.Add("@Receipt", oReceipt.Receipt ?? "");
                    cmd.Parameters.Add("@Reference", sRef);
                    cmd.Parameters.Add("@Now", DateTime.UtcNow);
                    cmd.Parameters.Add("@ExchRate", ExchRate);
                    cmd.Parameters.Add("@AmountUSD", AmtUSD);
                    nPayID = Convert.ToInt32(cmd.ExecuteScalar());
                }

                // the pending totals of the source, as src/'s statistics worker counts a PENDING receipt (Type 1)
                // (the receipt is stored: a failure here is logged, not returned)
                try
                {
                    int nRows;
                    using (SqlCommand cmd = new SqlCommand("update tbl_Stat_Dept_Source set [Pending_Amt] = [Pending_Amt] + @Amt, [Pending_Cnt] = [Pending_Cnt] + 1 where [DeptID] = @DeptID", oConnection))
                    {
                        // The totals grow by AmtNet, the net amount in the deposit currency, not
                        // by the gross Amount or by AmountUSD. A source with no stats row gets a
                        // new row with count 1 and zero success and rejected figures.
                        cmd.Parameters.Add("@Amt", AmtNet);
                        cmd.Parameters.Add("@DeptID", oReceipt.DeptSourceID);
                        nRows = cmd.ExecuteNonQuery();
                    }
                    if (nRows == 0)
                    {
                        using (SqlCommand cmd = new SqlCommand("insert into tbl_Stat_Dept_Source ([DeptID], [Pending_Amt], [Pending_Cnt], [Success_Amt], [Success_Cnt], [Rejected_Amt], [Rejected_Cnt]) values (@DeptID, @Amt, 1, 0, 0, 0, 0)", oConnection))
                        {
                            cmd.Parameters.Add("@DeptID", oReceipt.DeptSourceID);
                            cmd.Parameters.Add("@Amt", AmtNet);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception exStat)
                {
                    oLogMsg.logMsg("ADD_CLNT_RECEIPT(): pending totals of source " + oReceipt.DeptSourceID + ": " + exStat.Message, LogItemSeverity.ERROR);
                }

                oRet.Result = true;
                oRet.MSG_USER = "Thanks for the deposit, your receipt for " + oReceipt.Amount + " " + sCurrency + " is pending review, reference " + sRef;
                oLogMsg.logMsg("ADD_CLNT_RECEIPT(): PayID " + nPayID + " user " + oReceipt.UserID + " (" + sName + ") source " + oReceipt.DeptSourceID + " amount " + oReceipt.Amount, LogItemSeverity.INFO);
            }
            catch (Exception ex)
            {
                // Result is reset here because Result is already true at this point if the INFO
                // log call after it is what threw.
                oRet.Result = false;
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_CLNT_RECEIPT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Builds ten characters, each drawn with RandomNumberGenerator.GetInt32 from the
        /// 32-character set. That gives 32^10, or 2^50, possible references.
        /// </summary>
        private static string GENERATE_REFERENCE()
        {
            const string chars = "abcdefghijkmnpqrstuvwxyz23456789";
            char[] ref_ = new char[10];
            for (int i = 0; i < ref_.Length; i++)
                ref_[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            return new string(ref_);
        }
    }
}
