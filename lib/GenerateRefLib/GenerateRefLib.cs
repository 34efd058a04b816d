/*
 * Hands out random reference codes and encrypts or decrypts stored text with one key per database.
 * INITIAL_REFER keeps a length per type in htRefLen, and GET_REF_ALPHA_NUMERIC_SHORT reads the
 * USER entry under the same lock before it draws codes and records them. Encrypt and Decrypt both
 * get their key from SecretKey, which loads it on first call and caches it for the life of the
 * object. All database work goes through the one connection opened by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using StructNxLib;

namespace GenerateRefLib
{
    // Reference codes (refer and partner codes) that are never handed out twice, kept in tbl_Ref_Code,
    // and the encryption of stored secrets (AES-GCM with a key made once per database, in tbl_Ref_Secret).
    public class GenerateRefLib
    {
        /// <summary>
        /// The alphabet has 32 characters and leaves out I, O, 0 and 1. Since 256 is a multiple of
        /// 32, b % 32 gives each character for exactly 8 byte values, so every character is equally
        /// likely.
        /// </summary>
        private const string ALPHABET = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Used for any type that INITIAL_REFER has not set or has disabled.
        /// </summary>
        private const int DEFAULT_LEN = 6;
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        private readonly SqlConnection oConnection;
        /// <summary>
        /// Callers share this map, so it is only read or written under a lock on itself.
        /// </summary>
        private readonly Dictionary<REF_TYPE, int> htRefLen = new Dictionary<REF_TYPE, int>();
        /// <summary>
        /// Null until SecretKey first loads the key; after that it holds the cached key bytes.
        /// </summary>
        private byte[] secretKey;

        public GenerateRefLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                // If opening fails, the error is only logged and the object is still built. Later
                // database calls then throw inside their own try blocks and return their failure
                // values.
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GenerateRefLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Sets the length of the references of one REF_TYPE; a disabled type goes back to the default length.
        public Ret_BOOL INITIAL_REFER(GENERATE_REF_CFG oCfg)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                if (oCfg == null)
                    return oRet;
                // Any status other than ENABLED removes the entry, so later codes use DEFAULT_LEN.
                // This succeeds even when no length was ever set.
                if (oCfg.oStatus != ENABLE_DISABLE.ENABLED)
                {
                    lock (htRefLen)
                        htRefLen.Remove(oCfg.oType);
                    oRet.Result = true;
                    oRet.MSG_USER = "Reference length of " + oCfg.oType + " back to " + DEFAULT_LEN;
                    return oRet;
                }
                // Only enabled configs are checked. A Len of 3 or 33 is refused with Result false,
                // and the stored length stays as it was.
                if (oCfg.Len < 4 || oCfg.Len > 32)
                {
                    oRet.MSG_USER = "Reference length must be 4 to 32";
                    oLogMsg.logMsg("INITIAL_REFER(): " + oRet.MSG_USER + ", got " + oCfg.Len, LogItemSeverity.ERROR);
                    return oRet;
                }
                lock (htRefLen)
                    htRefLen[oCfg.oType] = oCfg.Len;
                oRet.Result = true;
                oRet.MSG_USER = "Reference length of " + oCfg.oType + " set to " + oCfg.Len;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("INITIAL_REFER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // A new refer code of the USER length, recorded so that it is never handed out again; "" on failure.
        public string GET_REF_ALPHA_NUMERIC_SHORT()
        {
            try
            {
                int len;
                lock (htRefLen)
                    len = htRefLen.TryGetValue(REF_TYPE.USER, out int l) ? l : DEFAULT_LEN;
                // The row is inserted only when no row of any type already has this code.
                // ExecuteNonQuery therefore returns 1 for a fresh code and 0 for a taken one.
                string sSql = "insert into tbl_Ref_Code ([Type], [Code], [CreatedOn]) select @Type, @Code, @Now where not exists (select 1 from tbl_Ref_Code where [Code] = @Code)";
                // At most 50 draws are made. With 32 characters, a 6-character code has 32^6 =
                // 1,073,741,824 possible values.
                for (int attempt = 0; attempt < 50; attempt++)
                {
                    // Each random byte gives one character. For example, byte 200 gives index 200
                    // % 32 = 8, which is 'J'.
                    byte[] bytes = RandomNumberGenerator.GetBytes(len);
                    StringBuilder sb = new StringBuilder(len);
                    foreach (byte b in bytes)
                        sb.Append(ALPHABET[b % ALPHABET.Length]);
                    string code = sb.ToString();
                    using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                    {
                        cmd.Parameters.Add("@Type", REF_TYPE.USER);
                        cmd.Parameters.Add("@Code", code);
                        cmd.Parameters.Add("@Now", DateTime.UtcNow);
                        if (cmd.ExecuteNonQuery() == 1)
                            return code;
                    }
                }
                // This is reached only after 50 taken codes in a row, and the method then returns
                // "".
                oLogMsg.logMsg("GET_REF_ALPHA_NUMERIC_SHORT(): no free code of length " + len, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_REF_ALPHA_NUMERIC_SHORT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return "";
        }

        // The database's key: made on first use and stored, so that every start reads back what an earlier one wrote.
        private byte[] SecretKey()
        {
            if (secretKey != null)
                return secretKey;
            // In one batch, a key is inserted only when the table is empty, and then the oldest
            // row's key is read. The first key ever stored therefore stays the key for every later
            // call and start.
            string sSql = "insert into tbl_Ref_Secret ([Secret], [CreatedOn]) select @Secret, @Now where not exists (select 1 from tbl_Ref_Secret); select top 1 [Secret] from tbl_Ref_Secret order by [ID]";
            using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
            {
                // A new 32-byte key is generated on each first call, but it is kept only if the
                // table was empty.
                cmd.Parameters.Add("@Secret", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                cmd.Parameters.Add("@Now", DateTime.UtcNow);
                secretKey = Convert.FromBase64String(Convert.ToString(cmd.ExecuteScalar()));
            }
            return secretKey;
        }

        // Base64 of nonce (12 bytes), tag (16) and cipher text; "" for an empty text or on failure.
        public string Encrypt(string Text)
        {
            try
            {
                if (string.IsNullOrEmpty(Text))
                    return "";
                byte[] plain = Encoding.UTF8.GetBytes(Text);
                // Layout: bytes 0-11 hold the nonce, 12-27 the tag, and 28 onward the cipher text,
                // which is as long as the UTF-8 input. For example, "abc" gives 31 bytes, or 44
                // Base64 characters.
                byte[] output = new byte[28 + plain.Length];
                // A new random nonce on every call means the same text encrypts differently each
                // time; GCM must not reuse a nonce with one key.
                RandomNumberGenerator.Fill(output.AsSpan(0, 12));
                // The tag size of 16 must match the 16-byte slot at offset 12 and the tag length
                // Decrypt reads.
                using (AesGcm aes = new AesGcm(SecretKey(), 16))
                    aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(28), output.AsSpan(12, 16));
                return Convert.ToBase64String(output);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("Encrypt(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return "";
        }

        // The text that Encrypt was given; "" for an empty, foreign or altered cipher text.
        public string Decrypt(string Cipher)
        {
            try
            {
                if (string.IsNullOrEmpty(Cipher))
                    return "";
                byte[] input = Convert.FromBase64String(Cipher);
                // 28 bytes is only a nonce and a tag with no cipher text; anything shorter cannot
                // be split.
                if (input.Length < 28)
                    throw new CryptographicException("cipher text too short");
                byte[] plain = new byte[input.Length - 28];
                using (AesGcm aes = new AesGcm(SecretKey(), 16))
                    aes.Decrypt(input.AsSpan(0, 12), input.AsSpan(28), input.AsSpan(12, 16), plain);
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("Decrypt(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return "";
        }
    }
}
