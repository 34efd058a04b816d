/*
 * Stores SMTP settings and sends plain-text mails built from stored templates. ADD_MAILER_SMTP
 * appends a row on every call. MAKE_EMAIL reads the newest row, loads the template for the
 * MailType, replaces each htTemplate key in the subject and body, adds recipients through AddAll
 * and sends over SMTP. Both methods use the connection opened in the constructor and log failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Net;
using System.Net.Mail;
using StructNxLib;

namespace MailerNxLib
{
    // Sends the CRM's mails: the template of a MailType (tbl_Mailer_Template) with the caller's values
    // filled in, through the SMTP server last saved by ADD_MAILER_SMTP (tbl_Mailer_SMTP).
    public class MailerNxLib
    {
        /// <summary>
        /// 15 seconds, given in milliseconds as SmtpClient.Timeout expects.
        /// </summary>
        private const int SEND_TIMEOUT_MS = 15000;
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        private readonly SqlConnection oConnection;

        public MailerNxLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("MailerNxLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        public Ret_BOOL ADD_MAILER_SMTP(SMTP_INFO_v2 oInfo)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                if (oInfo == null)
                    return oRet;
                // The port must be 1 to 65535; a value of 0 or 70000 is refused before anything is
                // stored.
                if (string.IsNullOrWhiteSpace(oInfo.Host) || oInfo.Port <= 0 || oInfo.Port > 65535 || string.IsNullOrWhiteSpace(oInfo.Email))
                {
                    oRet.MSG_USER = "SMTP host, port and sender email are required";
                    return oRet;
                }
                // The address is built only to check the sender's format. A malformed address
                // throws FormatException, and the catch reports "Failed to save the SMTP server".
                new MailAddress(oInfo.Email);
                // This always inserts and never updates. Earlier servers stay in the table, and
                // MAKE_EMAIL uses the one with the highest ID.
                string sSql = "insert into tbl_Mailer_SMTP ([Host], [Port], [Email], [UserName], [Password], [SSL], [CreatedOn]) values (@Host, @Port, @Email, @UserName, @Password, @SSL, @Now)";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@Host", oInfo.Host.Trim());
                    cmd.Parameters.Add("@Port", oInfo.Port);
                    cmd.Parameters.Add("@Email", oInfo.Email.Trim());
                    cmd.Parameters.Add("@UserName", oInfo.UserName ?? "");
                    // A null username or password is stored as empty, and MAKE_EMAIL treats an
                    // empty password as no login.
                    cmd.Parameters.Add("@Password", oInfo.Password ?? "");
                    cmd.Parameters.Add("@SSL", oInfo.SSL);
                    cmd.Parameters.Add("@Now", DateTime.UtcNow);
                    cmd.ExecuteNonQuery();
                }
                oRet.Result = true;
                oRet.MSG_USER = "SMTP server saved";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to save the SMTP server";
                oLogMsg.logMsg("ADD_MAILER_SMTP(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        public Ret_BOOL MAKE_EMAIL(MAILER_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                // Without a MailType nothing is read or sent, and Result stays false with no
                // message.
                if (oParam == null || string.IsNullOrEmpty(oParam.MailType))
                    return oRet;

                SMTP_INFO_v2 oSmtp = null;
                using (SqlCommand cmd = new SqlCommand("select top 1 [Host], [Port], [Email], [UserName], [Password], [SSL] from tbl_Mailer_SMTP with (nolock) order by [ID] desc", oConnection))
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                        oSmtp = new SMTP_INFO_v2
                        {
                            Host = Convert.ToString(reader.GetValue(0)),
                            Port = Convert.ToInt32(reader.GetValue(1)),
                            Email = Convert.ToString(reader.GetValue(2)),
                            UserName = Convert.ToString(reader.GetValue(3)),
                            Password = Convert.ToString(reader.GetValue(4)),
                            SSL = Convert.ToBoolean(reader.GetValue(5))
                        };
                }
                if (oSmtp == null)
                {
                    oRet.MSG_USER = "No SMTP server saved";
                    oLogMsg.logMsg("MAKE_EMAIL(): " + oRet.MSG_USER + ", " + oParam.MailType + " not sent", LogItemSeverity.ERROR);
                    return oRet;
                }

                string subject = null, body = null;
                // If several templates share a MailType, the first row the reader returns is used.
                using (SqlCommand cmd = new SqlCommand("select [Subject], [Body] from tbl_Mailer_Template with (nolock) where [MailType] = @MailType", oConnection))
                {
                    cmd.Parameters.Add("@MailType", oParam.MailType);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            subject = Convert.ToString(reader.GetValue(0));
                            body = Convert.ToString(reader.GetValue(1));
                        }
                    }
                }
                // subject is null only when no row was found, because Convert.ToString turns
                // DBNull into "".
                if (subject == null)
                {
                    oRet.MSG_USER = "No template for " + oParam.MailType;
                    oLogMsg.logMsg("MAKE_EMAIL(): " + oRet.MSG_USER, LogItemSeverity.ERROR);
                    return oRet;
                }
                if (oParam.htTemplate != null)
                {
                    // Keys are replaced as plain text, in Hashtable order. For example, key
                    // "{CODE}" with value "42" turns "Your code {CODE}" into "Your code 42". A
                    // value that contains another key can be replaced again by a later entry.
                    foreach (DictionaryEntry entry in oParam.htTemplate)
                    {
                        // Invariant culture keeps the format of numbers and dates the same
                        // whatever the server's locale; a null value becomes "".
                        string value = Convert.ToString(entry.Value, CultureInfo.InvariantCulture) ?? "";
                        subject = subject.Replace(Convert.ToString(entry.Key), value);
                        body = body.Replace(Convert.ToString(entry.Key), value);
                    }
                }

                using (MailMessage oMessage = new MailMessage())
                {
                    oMessage.From = new MailAddress(oSmtp.Email);
                    // Line breaks in the subject become spaces, because a header line cannot hold
                    // them.
                    oMessage.Subject = subject.Replace("\r", " ").Replace("\n", " ");
                    // CRLF first becomes LF, and then every LF becomes CRLF. Mixed line endings
                    // therefore end up as CRLF without doubled CRs.
                    oMessage.Body = body.Replace("\r\n", "\n").Replace("\n", "\r\n");
                    oMessage.IsBodyHtml = false;
                    AddAll(oMessage.To, oParam.lstTo);
                    AddAll(oMessage.CC, oParam.lstCc);
                    AddAll(oMessage.Bcc, oParam.lstBcc);
                    // AddAll skipped blank entries, so lists that hold only blanks count as no
                    // recipient.
                    if (oMessage.To.Count + oMessage.CC.Count + oMessage.Bcc.Count == 0)
                    {
                        oRet.MSG_USER = "No recipient";
                        oLogMsg.logMsg("MAKE_EMAIL(): " + oRet.MSG_USER + " for " + oParam.MailType, LogItemSeverity.ERROR);
                        return oRet;
                    }
                    using (SmtpClient oClient = new SmtpClient(oSmtp.Host, oSmtp.Port))
                    {
                        oClient.EnableSsl = oSmtp.SSL;
                        oClient.Timeout = SEND_TIMEOUT_MS;
                        oClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                        // A login is sent only when a password is saved; an empty username falls
                        // back to the sender address.
                        if (!string.IsNullOrEmpty(oSmtp.Password))
                            oClient.Credentials = new NetworkCredential(string.IsNullOrEmpty(oSmtp.UserName) ? oSmtp.Email : oSmtp.UserName, oSmtp.Password);
                        oClient.Send(oMessage);
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Mail sent";
                // The INFO line names only the To list as given, not CC or BCC.
                oLogMsg.logMsg("MAKE_EMAIL(): " + oParam.MailType + " sent to " + string.Join(",", oParam.lstTo ?? new List<string>()), LogItemSeverity.INFO);
            }
            catch (Exception ex)
            {
                oRet.Result = false;
                oRet.MSG_USER = "Failed to send mail";
                oLogMsg.logMsg("MAKE_EMAIL(): " + oParam?.MailType + ": " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Adds each non-blank address after trimming it. A malformed address throws
        /// FormatException, which ends MAKE_EMAIL in its catch before anything is sent.
        /// </summary>
        private static void AddAll(MailAddressCollection oTo, List<string> lst)
        {
            if (lst == null)
                return;
            foreach (string addr in lst)
                if (!string.IsNullOrWhiteSpace(addr))
                    oTo.Add(addr.Trim());
        }
    }
}
