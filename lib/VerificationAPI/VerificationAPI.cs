/*
 * Issues, mails and checks six-digit one-time codes stored in tbl_OTP, and uses an accepted code
 * to record a profile's email as verified. GENERATE_OTP marks the live codes of a profile and
 * source dead and inserts a new live row. SEND_OTP_BY_EMAIL looks up the recipient, calls
 * GENERATE_OTP and hands the code to the mailer. VALIDATE_OTP, VALIDATE_OTP_v3 and VERIFY_EMAIL
 * all go through CHECK_OTP, which moves the newest live row to used or dead with a conditional
 * update. All queries run on the one connection opened in the constructor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography;
using StructNxLib;

namespace VerificationAPI
{
    // One-time codes (tbl_OTP): six digits per profile and source, the latest one only, good once and for
    // OTP_MINUTES, dead after MAX_ATTEMPTS wrong tries; mailing them; marking a profile's email verified (tbl_User_Verify).
    public class VerificationAPI
    {
        /// <summary>
        /// Lifetime of a code from its creation. CHECK_OTP compares ExpiresOn with UtcNow, so both
        /// sides are in UTC.
        /// </summary>
        private const int OTP_MINUTES = 10;
        /// <summary>
        /// A code dies when its wrong-try count reaches this value, so the fifth wrong try is its
        /// last.
        /// </summary>
        private const int MAX_ATTEMPTS = 5;
        /// <summary>
        /// Values of tbl_OTP.Status. CHECK_OTP reads only OTP_LIVE rows, and nothing in this class
        /// moves a USED or DEAD row back to live.
        /// </summary>
        private const int OTP_LIVE = 1, OTP_USED = 2, OTP_DEAD = 3;
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        private readonly SqlConnection oConnection;
        private readonly MailerNxLib.MailerNxLib oMailer;

        public VerificationAPI(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            oMailer = new MailerNxLib.MailerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("VerificationAPI(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // A new code for the profile and source (earlier live ones of that pair die); Result "" on failure.
        public Ret_STRING GENERATE_OTP(TDK_GENERATE_OTP oReq)
        {
            Ret_STRING oRet = new Ret_STRING();
            try
            {
                if (oReq == null || oReq.ProfileId <= 0)
                    return oRet;
                DateTime dtNow = DateTime.UtcNow;
                // GetInt32's upper bound is exclusive, so the value is 0 to 999999. D6 pads it to
                // six digits; for example, 4821 becomes "004821".
                string code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
                // Both statements go in one command: the earlier live codes of this profile and
                // source are marked dead before the new one is inserted, so normally only the new
                // code is live. CHECK_OTP also takes only the newest live row by ID.
                string sSql = "update tbl_OTP set [Status] = @Dead where [ProfileID] = @Profile and [Source] = @Source and [Status] = @Live; ";
                sSql += "insert into tbl_OTP ([ProfileID], [Source], [Type], [Code], [CreatedOn], [ExpiresOn], [Attempts], [Status]) values (@Profile, @Source, @Type, @Code, @Now, @Expires, 0, @Live)";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@Dead", OTP_DEAD);
                    cmd.Parameters.Add("@Live", OTP_LIVE);
                    cmd.Parameters.Add("@Profile", oReq.ProfileId);
                    cmd.Parameters.Add("@Source", oReq.Source);
                    // Type is stored only; no query in this class filters on it.
                    cmd.Parameters.Add("@Type", oReq.Type);
                    cmd.Parameters.Add("@Code", code);
                    cmd.Parameters.Add("@Now", dtNow);
                    // ExpiresOn is fixed at creation; later checks do not extend it.
                    cmd.Parameters.Add("@Expires", dtNow.AddMinutes(OTP_MINUTES));
                    cmd.ExecuteNonQuery();
                }
                // The plain code goes back to the caller. SEND_OTP_BY_EMAIL mails it and returns
                // only a masked address.
                oRet.Result = code;
                oRet.MSG_USER = "OTP generated, valid for " + OTP_MINUTES + " minutes";
            }
            catch (Exception ex)
            {
                oRet.Result = "";
                oRet.MSG_USER = "Failed to generate OTP";
                oLogMsg.logMsg("GENERATE_OTP(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Accepts the live code of the profile and source once, before it expires.
        private Ret_BOOL CHECK_OTP(long ProfileId, TDK_OTP_SOURCE Source, string Code, string caller)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                int id = 0, attempts = 0;
                string stored = "";
                DateTime dtExpires = DateTime.MinValue;
                // Newest live row of the profile and source; no row leaves id at 0.
                using (SqlCommand cmd = new SqlCommand("select top 1 [ID], [Code], [ExpiresOn], [Attempts] from tbl_OTP with (nolock) where [ProfileID] = @Profile and [Source] = @Source and [Status] = @Live order by [ID] desc", oConnection))
                {
                    cmd.Parameters.Add("@Profile", ProfileId);
                    cmd.Parameters.Add("@Source", Source);
                    cmd.Parameters.Add("@Live", OTP_LIVE);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            id = Convert.ToInt32(reader.GetValue(0));
                            stored = Convert.ToString(reader.GetValue(1));
                            dtExpires = Convert.ToDateTime(reader.GetValue(2));
                            attempts = Convert.ToInt32(reader.GetValue(3));
                        }
                    }
                }
                string sSql;
                // Each branch picks the follow-up statement: none when nothing is live, dead for
                // an expired code, an attempt count for a wrong code, and used for the right one.
                if (id == 0)
                {
                    oRet.MSG_USER = "No OTP pending, please request a new one";
                    sSql = null;
                }
                else if (dtExpires <= DateTime.UtcNow)
                {
                    // An expired code is marked dead without comparing the code given.
                    oRet.MSG_USER = "OTP expired, please request a new one";
                    sSql = "update tbl_OTP set [Status] = @Dead where [ID] = @ID";
                }
                else if (Code == null || !CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(Code.Trim()), System.Text.Encoding.UTF8.GetBytes(stored)))
                {
                    // The message uses the count read above: with 4 stored attempts, this wrong
                    // try makes 5 and the message asks for a new code. FixedTimeEquals takes the
                    // same time wherever the bytes differ. A null Code counts as wrong without a
                    // comparison.
                    oRet.MSG_USER = attempts + 1 >= MAX_ATTEMPTS ? "Invalid OTP, too many tries: please request a new one" : "Invalid OTP";
                    // The database adds to its own current count, not to the value read earlier,
                    // so concurrent wrong tries each count. The same statement marks the row dead
                    // once the count reaches @Max.
                    sSql = "update tbl_OTP set [Attempts] = [Attempts] + 1, [Status] = case when [Attempts] + 1 >= @Max then @Dead else [Status] end where [ID] = @ID";
                }
                else
                    sSql = "update tbl_OTP set [Status] = @Used where [ID] = @ID and [Status] = @Live";
                if (sSql != null)
                {
                    using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                    {
                        cmd.Parameters.Add("@ID", id);
                        cmd.Parameters.Add("@Dead", OTP_DEAD);
                        cmd.Parameters.Add("@Used", OTP_USED);
                        cmd.Parameters.Add("@Live", OTP_LIVE);
                        cmd.Parameters.Add("@Max", MAX_ATTEMPTS);
                        // Every statement gets the full parameter set and uses only the names it
                        // references.
                        int rows = cmd.ExecuteNonQuery();
                        // Only the matching-code branch leaves MSG_USER unset, so this block
                        // decides the result for that branch alone.
                        if (oRet.MSG_USER == null)
                        {
                            // The Status = Live condition makes a code usable once. If another
                            // check used or killed this row between the select and this update, 0
                            // rows change and the code is reported as used.
                            oRet.Result = rows == 1;
                            oRet.MSG_USER = oRet.Result ? "OTP verified" : "OTP used already";
                        }
                    }
                }
                // Every failure, including having no live code, is logged as a warning with the
                // caller's name, the profile and the source.
                if (!oRet.Result)
                    oLogMsg.logMsg(caller + "(): " + oRet.MSG_USER + ", profile #" + ProfileId + " " + Source, LogItemSeverity.Warning);
            }
            catch (Exception ex)
            {
                oRet.Result = false;
                oLogMsg.logMsg(caller + "(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Identical to VALIDATE_OTP_v3 except for the caller name written to the log. A null
        /// request returns a default Ret_BOOL without a query.
        /// </summary>
        public Ret_BOOL VALIDATE_OTP(TDK_VALIDATE_OTP oReq)
        {
            if (oReq == null)
                return new Ret_BOOL();
            return CHECK_OTP(oReq.ProfileId, oReq.Source, oReq.Code, "VALIDATE_OTP");
        }

        public Ret_BOOL VALIDATE_OTP_v3(TDK_VALIDATE_OTP oReq)
        {
            if (oReq == null)
                return new Ret_BOOL();
            return CHECK_OTP(oReq.ProfileId, oReq.Source, oReq.Code, "VALIDATE_OTP_v3");
        }

        // Generates a code and mails it with the template of its source: to the profile's email, or for a
        // gateway activation to the broker's support email. Result is the masked address, "" on failure.
        public Ret_STRING SEND_OTP_BY_EMAIL(TDK_GENERATE_OTP oReq)
        {
            Ret_STRING oRet = new Ret_STRING();
            try
            {
                // Same guard as GENERATE_OTP, so the GENERATE_OTP call below returns either a code
                // or an empty Result from its catch.
                if (oReq == null || oReq.ProfileId <= 0)
                    return oRet;
                string name = "", email = "";
                // For a gateway activation, the recipient is the first broker row's support
                // address and name, not the profile. @Profile is bound in both cases but
                // referenced only by the user query.
                string sSql = oReq.Source == TDK_OTP_SOURCE.Gateway_Activation_Email
                    ? "select top 1 [BrokerName], [Support_Email] from tbl_Broker_Info with (nolock)"
                    : "select [First], [Email] from tbl_Users with (nolock) where [ProfileId] = @Profile";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@Profile", oReq.ProfileId);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Convert.ToString turns a DBNull column into an empty string, so a
                            // null email reaches the check below as empty.
                            name = Convert.ToString(reader.GetValue(0));
                            email = Convert.ToString(reader.GetValue(1));
                        }
                    }
                }
                // Checked before a code is generated, so no code is created when there is no
                // address to mail it to.
                if (email.Length == 0)
                {
                    oRet.MSG_USER = "No email to send the OTP to";
                    oLogMsg.logMsg("SEND_OTP_BY_EMAIL(): " + oRet.MSG_USER + ", profile #" + oReq.ProfileId, LogItemSeverity.ERROR);
                    return oRet;
                }
                Ret_STRING oOtp = GENERATE_OTP(oReq);
                if (oOtp.Result.Length == 0)
                {
                    oRet.MSG_USER = oOtp.MSG_USER;
                    return oRet;
                }

                MAILER_PARAM oMail = new MAILER_PARAM();
                oMail.htTemplate = new Hashtable();
                // Each source selects a mail template and its placeholders; Reserve1 and Reserve2
                // carry the per-template values. Any source not listed gets the plain verification
                // template with [#CODE].
                if (oReq.Source == TDK_OTP_SOURCE.Email_Withdraw_Template)
                {
                    oMail.MailType = "VERIFY_WITHDRAW_EMAIL_OTP";
                    oMail.htTemplate.Add("[#WALLET_ID]", oReq.Reserve1);
                    oMail.htTemplate.Add("[#AMOUNT]", oReq.Reserve2);
                    oMail.htTemplate.Add("[#OTP]", oOtp.Result);
                }
                else if (oReq.Source == TDK_OTP_SOURCE.Email_Trading_Acc_Withdraw_Template)
                {
                    oMail.MailType = "VERIFY_ACCOUNT_WITHDRAW_EMAIL_OTP";
                    oMail.htTemplate.Add("[#TRADNIG_ACC]", oReq.Reserve1);
                    oMail.htTemplate.Add("[#AMOUNT]", oReq.Reserve2);
                    oMail.htTemplate.Add("[#OTP]", oOtp.Result);
                }
                else if (oReq.Source == TDK_OTP_SOURCE.Gateway_Activation_Email)
                {
                    oMail.MailType = "VERIFY_GATEWAY_EMAIL_OTP";
                    oMail.htTemplate.Add("[#GATEWAY_NAME]", oReq.Reserve1);
                    oMail.htTemplate.Add("[#OTP]", oOtp.Result);
                }
                else
                {
                    oMail.MailType = "VERIFY_EMAIL_OTP";
                    oMail.htTemplate.Add("[#CODE]", oOtp.Result);
                }
                // Added for every template after the source-specific keys. Hashtable.Add throws on
                // a repeated key, and none of the branches above adds [#USER_NAME].
                oMail.htTemplate.Add("[#USER_NAME]", name);
                oMail.lstTo = new List<string> { email };
                oMail.lstCc = new List<string>();
                oMail.lstBcc = new List<string>();
                oMail.Dealer = 1001;
                Ret_BOOL oSent = oMailer.MAKE_EMAIL(oMail);
                if (!oSent.Result)
                {
                    oRet.MSG_USER = "Failed to mail the OTP";
                    oLogMsg.logMsg("SEND_OTP_BY_EMAIL(): " + oRet.MSG_USER + " " + oSent.MSG_USER + ", profile #" + oReq.ProfileId, LogItemSeverity.ERROR);
                    return oRet;
                }
                int at = email.IndexOf('@');
                oRet.Result = at > 1 ? email.Substring(0, 2) + new string('*', at - 2) + email.Substring(at) : email;
                oRet.MSG_USER = "OTP sent to " + oRet.Result;
            }
            catch (Exception ex)
            {
                oRet.Result = "";
                oRet.MSG_USER = "Failed to send OTP";
                oLogMsg.logMsg("SEND_OTP_BY_EMAIL(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Key is the code that GENERATE_OTP / SEND_OTP_BY_EMAIL sent for the email source: a right code
        // (once, before it expires) marks the profile's current email verified.
        public Ret_BOOL UPDATE_USER_VERIFY(string Key, int Profile)
        {
            return VERIFY_EMAIL(Key, Profile, false, "UPDATE_USER_VERIFY");
        }

        // As UPDATE_USER_VERIFY, and the verified profile's login status becomes approved (2).
        public Ret_BOOL UPDATE_USER_VERIFY_v2(string Key, int Profile)
        {
            return VERIFY_EMAIL(Key, Profile, true, "UPDATE_USER_VERIFY_v2");
        }

        private Ret_BOOL VERIFY_EMAIL(string Key, int Profile, bool approveLogin, string caller)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                // A missing key or a non-positive profile returns Result false without a query or
                // a log entry.
                if (Profile <= 0 || string.IsNullOrEmpty(Key))
                    return oRet;
                // Only codes of the Email source are accepted. On failure, the caller gets
                // CHECK_OTP's result and message unchanged.
                oRet = CHECK_OTP(Profile, TDK_OTP_SOURCE.Email, Key, caller);
                if (!oRet.Result)
                    return oRet;
                // The verification row records the email as tbl_Users holds it at this moment; no
                // row is inserted when the profile has no tbl_Users row.
                string sSql = "insert into tbl_User_Verify ([ProfileID], [Email], [VerifiedOn]) select [ProfileId], [Email], @Now from tbl_Users where [ProfileId] = @Profile";
                // With approveLogin, the login update runs in the same batch. ExecuteNonQuery then
                // returns the rows of both statements added together, and both statements filter
                // on the same profile.
                if (approveLogin)
                    sSql += "; update tbl_Users set [Status_Login] = @Approved where [ProfileId] = @Profile";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@Profile", Profile);
                    cmd.Parameters.Add("@Now", DateTime.UtcNow);
                    // Bound on both paths, though the batch without the login update does not
                    // reference it.
                    cmd.Parameters.Add("@Approved", STATUS.APPROVED);
                    oRet.Result = cmd.ExecuteNonQuery() > 0;
                }
                // Zero rows means the profile has no tbl_Users row, even though its code was
                // accepted and is now marked used.
                oRet.MSG_USER = oRet.Result ? "Email verified" : "No such profile";
            }
            catch (Exception ex)
            {
                oRet.Result = false;
                oLogMsg.logMsg(caller + "(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }
    }
}
