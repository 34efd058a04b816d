/*
 * Issues and checks login session keys. GENERATE_USER_SESSION makes a random key, stores only its
 * SHA-256 hex hash in tbl_Session together with an expiry time, and hands the plain key back to
 * the caller. VALIDATE_USER_SESSION hashes a presented key, looks that hash up and, when the
 * session is close to its end, moves the expiry forward. Both methods use the one SqlConnection
 * opened in the constructor. Both log any failure and return an empty result instead of throwing.
 */
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using StructNxLib;

namespace AuthenticationAPI
{
    // Login sessions of clients and executives: a random key per login, kept in tbl_Session as its
    // SHA-256 hash. A session lives SessionMinutes after it was made or last renewed; a check in the
    // last RenewMinutes of its life renews it, so an active session goes on and an idle one ends.
    public class AuthenticationAPI
    {
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        private readonly SqlConnection oConnection;
        private readonly int SessionMinutes;
        private readonly int RenewMinutes;

        public AuthenticationAPI(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile, int SessionMinutes, int RenewMinutes)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            this.SessionMinutes = SessionMinutes;
            this.RenewMinutes = RenewMinutes;
            // If opening the connection fails, the error is only logged and oConnection stays
            // null. Each later call then fails inside its own try, logs the error and returns an
            // empty result.
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("AuthenticationAPI(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        /// <summary>
        /// Gives uppercase hex of SHA-256 over the key's UTF-8 bytes, always 64 characters.
        /// Creating and validating a session both go through this method, so a stored row matches
        /// only the key it was made from.
        /// </summary>
        private static string Hash(string key)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)));
        }

        public SESSION_CREATE GENERATE_USER_SESSION(int Login)
        {
            SESSION_CREATE oRet = new SESSION_CREATE();
            try
            {
                // A login of 0 or below gives back Session "" and writes nothing.
                if (Login <= 0)
                    return oRet;
                DateTime dtNow = DateTime.UtcNow;
                // 32 random bytes become a 64-character hex key. Only the hash of the key is
                // stored, so a copy of the table alone does not give a key that
                // VALIDATE_USER_SESSION would accept.
                string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
                // The batch first deletes every expired row of any login, so the table is pruned
                // on each login. Both the delete and the new expiry use the same UTC time.
                string sSql = "delete from tbl_Session where [ExpiresOn] < @Now; insert into tbl_Session ([Login], [SessionKey], [CreatedOn], [ExpiresOn]) values (@Login, @Key, @Now, @Expires)";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@Login", Login);
                    cmd.Parameters.Add("@Key", Hash(key));
                    cmd.Parameters.Add("@Now", dtNow);
                    cmd.Parameters.Add("@Expires", dtNow.AddMinutes(SessionMinutes));
                    cmd.ExecuteNonQuery();
                }
                // The key is handed out only after the insert has succeeded; a failed insert
                // leaves Session as "".
                oRet.Session = key;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GENERATE_USER_SESSION(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        public SESSION_RET VALIDATE_USER_SESSION(string Key)
        {
            SESSION_RET oRet = new SESSION_RET();
            try
            {
                // A null or empty key returns Login 0 without querying the database.
                if (string.IsNullOrEmpty(Key))
                    return oRet;
                string hash = Hash(Key);
                DateTime dtNow = DateTime.UtcNow;
                int login = 0;
                DateTime dtExpires = DateTime.MinValue;
                using (SqlCommand cmd = new SqlCommand("select [Login], [ExpiresOn] from tbl_Session with (nolock) where [SessionKey] = @Key", oConnection))
                {
                    cmd.Parameters.Add("@Key", hash);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            login = Convert.ToInt32(reader.GetValue(0));
                            dtExpires = Convert.ToDateTime(reader.GetValue(1));
                        }
                    }
                }
                // Login 0 means no row matched. An expiry equal to the current time already counts
                // as expired.
                if (login <= 0 || dtExpires <= dtNow)
                {
                    oLogMsg.logMsg("VALIDATE_USER_SESSION(): unknown or expired session", LogItemSeverity.Warning);
                    return oRet;
                }
                // Renews only in the last RenewMinutes. With SessionMinutes 30 and RenewMinutes 5,
                // a check at 12:00 on a session expiring at 12:04 sets the expiry to 12:30, while
                // a session expiring at 12:10 is left unchanged.
                if (dtExpires <= dtNow.AddMinutes(RenewMinutes))
                {
                    using (SqlCommand cmd = new SqlCommand("update tbl_Session set [ExpiresOn] = @Expires where [SessionKey] = @Key", oConnection))
                    {
                        cmd.Parameters.Add("@Expires", dtNow.AddMinutes(SessionMinutes));
                        cmd.Parameters.Add("@Key", hash);
                        cmd.ExecuteNonQuery();
                    }
                }
                // The login is set only after any renewal; if the update throws, the caller gets
                // Login 0.
                oRet.Login = login;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("VALIDATE_USER_SESSION(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }
    }

    public class SESSION_CREATE
    {
        // The session key to send with each request; empty when none was made.
        public string Session = "";
    }

    public class SESSION_RET
    {
        // The login (profile or executive id) of a live session; 0 for an unknown or expired key.
        public int Login;
    }
}
