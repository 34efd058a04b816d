/*
 * Keeps a profile's KYC status in step with its documents. Uploads and review updates write rows
 * in tbl_Kyc_Doc, then recompute tbl_Users.Status_KYC through SET_PROFILE_KYC, while reads
 * assemble the status and documents back into a KYC_DOC. Bank details are appended to tbl_User_BNK
 * and read back newest first, and the signup stage is a single update. All commands run one after
 * another on the connection opened in the constructor, and each reader is closed before the next
 * command runs. Public methods catch every exception, log it and return a failed or empty result;
 * the private helpers let their exceptions reach the calling method's catch.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using StructNxLib;

namespace UserKYCAPI
{
    // KYC of the CRM's profiles: the documents a client uploads (tbl_Kyc_Doc), their review status and the
    // profile's KYC status and signup stage (tbl_Users.Status_KYC, Stage), and the client's bank details (tbl_User_BNK).
    public class UserKYCAPI
    {
        /// <summary>
        /// Used by every method for error logging. It is built before the connection is opened, so
        /// a failed open can still be logged.
        /// </summary>
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        /// <summary>
        /// One connection for the instance's lifetime. It stays null if OpenConnection threw; every
        /// later command then fails, and the public method running it logs the exception.
        /// </summary>
        private readonly SqlConnection oConnection;
        /// <summary>
        /// Reference point for GET_TIMESTAMP's seconds count. It is also used as the creation time
        /// of a document whose CreatedOn is null, so such a document reports Tm_Secs 0.
        /// </summary>
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public UserKYCAPI(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("UserKYCAPI(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Stores one document (oKYC_DOC: ProfileId, DocType, Path) of a profile: a new upload of the same DocType
        // replaces the earlier one, and the document and the profile's KYC go (back) to pending review.
        public Ret_BOOL UPLOAD_KYC_DOC(KYC_DOC oKYC_DOC)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                // Both the wrapper and its oKYC_DOC item are required. lstDoc is not read here, so
                // one call stores one document.
                if (oKYC_DOC == null || oKYC_DOC.oKYC_DOC == null)
                {
                    oRet.MSG_USER = "No document";
                    return oRet;
                }
                KYC_DOC_INFO oDoc = oKYC_DOC.oKYC_DOC;
                int nProfile = (int)oDoc.ProfileId;
                if (string.IsNullOrWhiteSpace(oDoc.Path))
                {
                    oRet.MSG_USER = "The document has no file";
                    return oRet;
                }
                // Checked before anything is written, so no document row is created for a profile
                // that doesn't exist; a ProfileId of 0 or less fails here without a query.
                if (!PROFILE_EXISTS(nProfile))
                {
                    oRet.MSG_USER = "Unknown profile " + nProfile;
                    return oRet;
                }

                DateTime dtNow = DateTime.UtcNow;
                int nDocID = 0;
                // Looks for an existing row with this profile and DocType. ExecuteScalar takes the
                // first column of the first row returned; no row leaves nDocID at 0, which selects
                // the insert below.
                using (SqlCommand cmd = new SqlCommand("select [ID] from tbl_Kyc_Doc with (nolock) where [ProfileID] = @Profile and [DocType] = @DocType", oConnection))
                {
                    cmd.Parameters.Add("@Profile", nProfile);
                    cmd.Parameters.Add("@DocType", oDoc.DocType);
                    object o = cmd.ExecuteScalar();
                    if (o != null && !(o is DBNull))
                        nDocID = Convert.ToInt32(o);
                }

                // Both statements share the one parameter set bound below, and each uses only the
                // names it references: @ID is bound but unused on insert, and @Profile/@DocType on
                // update. A replacement resets Remarks to empty and CreatedOn to now, so the
                // earlier reviewer remark no longer shows in GET_USER_KYC_INFO.
                string sql = nDocID > 0
                    ? "update tbl_Kyc_Doc set [Path] = @Path, [Status] = @Status, [Remarks] = '', [CreatedOn] = @Now where [ID] = @ID"
                    : "insert into tbl_Kyc_Doc ([ProfileID], [DocType], [Path], [Status], [CreatedOn], [Remarks]) values (@Profile, @DocType, @Path, @Status, @Now, '')";
                using (SqlCommand cmd = new SqlCommand(sql, oConnection))
                {
                    cmd.Parameters.Add("@ID", nDocID);
                    cmd.Parameters.Add("@Profile", nProfile);
                    cmd.Parameters.Add("@DocType", oDoc.DocType);
                    // Stored trimmed; the whitespace check above guarantees something non-empty
                    // remains.
                    cmd.Parameters.Add("@Path", oDoc.Path.Trim());
                    cmd.Parameters.Add("@Status", (int)KYC_STATUS.PENDING);
                    cmd.Parameters.Add("@Now", dtNow);
                    cmd.ExecuteNonQuery();
                }

                // Every successful upload, even for a profile already approved, sends the
                // profile's KYC status back to PENDING.
                SET_PROFILE_KYC(nProfile, KYC_STATUS.PENDING);
                oRet.Result = true;
                oRet.MSG_USER = nDocID > 0 ? "Document replaced, KYC pending review" : "Document uploaded, KYC pending review";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPLOAD_KYC_DOC(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Sets the review status (and remark) of one document (DocID > 0) or of all the profile's documents, then the
        // profile's KYC status: what the documents add up to, or oStatus itself when the profile has no documents.
        public Ret_BOOL UPDATE_KYC_DOC_STATUS(KYC_DOC_INFO oStatus)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oStatus == null)
                    return oRet;
                int nProfile = (int)oStatus.ProfileId;
                // Rejects numbers outside KYC_STATUS, such as a cast from 99, before anything is
                // written.
                if (!Enum.IsDefined(typeof(KYC_STATUS), oStatus.oStatus))
                {
                    oRet.MSG_USER = "Invalid KYC status " + (int)oStatus.oStatus;
                    return oRet;
                }
                if (!PROFILE_EXISTS(nProfile))
                {
                    oRet.MSG_USER = "Unknown profile " + nProfile;
                    return oRet;
                }

                // With DocID 0 or less, every document of the profile gets the new status and
                // remark. The ProfileID filter also keeps a DocID from reaching another profile's
                // document.
                string sql = "update tbl_Kyc_Doc set [Status] = @Status, [Remarks] = @Remarks where [ProfileID] = @Profile";
                if (oStatus.DocID > 0)
                    sql += " and [ID] = @ID";
                int nRows;
                using (SqlCommand cmd = new SqlCommand(sql, oConnection))
                {
                    cmd.Parameters.Add("@Status", (int)oStatus.oStatus);
                    cmd.Parameters.Add("@Remarks", oStatus.Remarks ?? "");
                    cmd.Parameters.Add("@Profile", nProfile);
                    if (oStatus.DocID > 0)
                        cmd.Parameters.Add("@ID", oStatus.DocID);
                    nRows = cmd.ExecuteNonQuery();
                }
                // Zero rows for a given DocID means the document is not this profile's or does not
                // exist; nothing has changed, so the profile status is left as it was. Zero rows
                // without a DocID only means the profile has no documents, and the method goes on.
                if (oStatus.DocID > 0 && nRows == 0)
                {
                    oRet.MSG_USER = "Document " + oStatus.DocID + " is not a document of profile " + nProfile;
                    return oRet;
                }

                KYC_STATUS oProfileStatus = oStatus.oStatus;
                // Statuses are read into a list so the reader is closed before SET_PROFILE_KYC
                // runs on the same connection. A null Status counts as PENDING.
                List<KYC_STATUS> lstStatus = new List<KYC_STATUS>();
                using (SqlCommand cmd = new SqlCommand("select [Status] from tbl_Kyc_Doc with (nolock) where [ProfileID] = @Profile", oConnection))
                {
                    cmd.Parameters.Add("@Profile", nProfile);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                            lstStatus.Add(dr.IsDBNull(0) ? KYC_STATUS.PENDING : (KYC_STATUS)Convert.ToInt32(dr.GetValue(0)));
                    }
                }
                // Precedence: any RE_KYC_SUBMIT wins, then any REJECTED, then APPROVED only if
                // every document is approved, else PENDING. For example, [APPROVED, PENDING] gives
                // PENDING, [APPROVED, REJECTED, RE_KYC_SUBMIT] gives RE_KYC_SUBMIT, and [APPROVED,
                // APPROVED] gives APPROVED. With no documents, the requested oStatus is used as
                // is.
                if (lstStatus.Count > 0)
                {
                    if (lstStatus.Contains(KYC_STATUS.RE_KYC_SUBMIT))
                        oProfileStatus = KYC_STATUS.RE_KYC_SUBMIT;
                    else if (lstStatus.Contains(KYC_STATUS.REJECTED))
                        oProfileStatus = KYC_STATUS.REJECTED;
                    else if (lstStatus.TrueForAll(s => s == KYC_STATUS.APPROVED))
                        oProfileStatus = KYC_STATUS.APPROVED;
                    else
                        oProfileStatus = KYC_STATUS.PENDING;
                }
                SET_PROFILE_KYC(nProfile, oProfileStatus);
                oRet.Result = true;
                oRet.MSG_USER = "KYC status updated: " + oProfileStatus;
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_KYC_DOC_STATUS(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The profile's KYC: oKYC_DOC carries the profile's KYC status (tbl_Users.Status_KYC) and the last review
        // remark, lstDoc every document with its own status. An unknown profile gives ProfileId 0 and no documents.
        public KYC_DOC GET_USER_KYC_INFO(KYC_INFO oInfo)
        {
            // The result and its members are created before any query, so every failure path (null
            // oInfo, unknown profile, exception) returns non-null, empty members.
            KYC_DOC oRet = new KYC_DOC();
            oRet.oKYC_DOC = new KYC_DOC_INFO();
            oRet.lstDoc = new List<KYC_DOC_INFO>();
            try
            {
                if (oInfo == null)
                    return oRet;
                using (SqlCommand cmd = new SqlCommand("select [ProfileId], [Status_KYC] from tbl_Users with (nolock) where [ProfileId] = @Profile", oConnection))
                {
                    cmd.Parameters.Add("@Profile", oInfo.ProfileId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        // With no user row, the method returns at once with ProfileId 0 and an
                        // empty document list.
                        if (!dr.Read())
                            return oRet;
                        oRet.oKYC_DOC.ProfileId = Convert.ToInt64(dr.GetValue(0));
                        // A null Status_KYC reads as PENDING, the same default the documents get.
                        oRet.oKYC_DOC.oStatus = dr.IsDBNull(1) ? KYC_STATUS.PENDING : (KYC_STATUS)Convert.ToInt32(dr.GetValue(1));
                    }
                }

                // Creation time of the document whose remark has been taken so far. MinValue lets
                // the first non-empty remark win.
                DateTime dtLast = DateTime.MinValue;
                // Runs only after the first reader is disposed, because a SqlConnection allows a
                // single open reader unless MARS is enabled. Rows come in ID order.
                using (SqlCommand cmd = new SqlCommand("select [ID], [DocType], [Path], [Status], [Remarks], [CreatedOn] from tbl_Kyc_Doc with (nolock) where [ProfileID] = @Profile order by [ID]", oConnection))
                {
                    cmd.Parameters.Add("@Profile", oInfo.ProfileId);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            KYC_DOC_INFO oDoc = new KYC_DOC_INFO();
                            oDoc.ProfileId = oInfo.ProfileId;
                            oDoc.DocID = Convert.ToInt32(dr.GetValue(0));
                            oDoc.DocType = dr.IsDBNull(1) ? 0 : Convert.ToInt32(dr.GetValue(1));
                            oDoc.Path = dr.IsDBNull(2) ? "" : Convert.ToString(dr.GetValue(2));
                            oDoc.oStatus = dr.IsDBNull(3) ? KYC_STATUS.PENDING : (KYC_STATUS)Convert.ToInt32(dr.GetValue(3));
                            oDoc.Remarks = dr.IsDBNull(4) ? "" : Convert.ToString(dr.GetValue(4));
                            // A null CreatedOn becomes dtEpoch, so that document's remark loses to
                            // the remark of any dated document.
                            DateTime dtCreated = dr.IsDBNull(5) ? dtEpoch : Convert.ToDateTime(dr.GetValue(5));
                            oDoc.Tm = GET_TIMESTAMP(dtCreated);
                            oRet.lstDoc.Add(oDoc);
                            // Keeps the remark of the newest-created document that has one. With
                            // equal times, the later ID wins because of >= and the ID ordering.
                            // For example, remarks on documents created at 10:00 and 09:00 give
                            // the 10:00 remark.
                            if (oDoc.Remarks.Length > 0 && dtCreated >= dtLast)
                            {
                                dtLast = dtCreated;
                                oRet.oKYC_DOC.Remarks = oDoc.Remarks;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_KYC_INFO(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Sets the signup stage of a profile (tbl_Users.Stage).
        public Ret_BOOL UPDATE_USER_STAGE(string Key, int ProfileId, int Stage)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                // Only positive stages are written; 0 or less returns Result false without a
                // query.
                if (Stage <= 0)
                {
                    oRet.MSG_USER = "Invalid stage " + Stage;
                    return oRet;
                }
                using (SqlCommand cmd = new SqlCommand("update tbl_Users set [Stage] = @Stage, [UpdatedOn] = @Now where [ProfileId] = @Profile", oConnection))
                {
                    cmd.Parameters.Add("@Stage", Stage);
                    cmd.Parameters.Add("@Now", DateTime.UtcNow);
                    cmd.Parameters.Add("@Profile", ProfileId);
                    // The affected-row count doubles as the existence check, since no matching
                    // ProfileId gives 0 rows.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        oRet.Result = true;
                        oRet.MSG_USER = "Stage updated";
                    }
                    else
                        oRet.MSG_USER = "Unknown profile " + ProfileId;
                }
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_USER_STAGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Adds a profile's bank details to tbl_User_BNK (the table src/'s ADD_USER_BNK and GET_USER_BNK_ADM use).
        public Ret_BOOL ADD_USER_BANK(KYC_BANK_INFO oBank)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oBank == null)
                    return oRet;
                // The account number is the only required field; the other text fields are stored
                // as empty strings when null.
                if (string.IsNullOrWhiteSpace(oBank.Account))
                {
                    oRet.MSG_USER = "No account number";
                    return oRet;
                }
                if (!PROFILE_EXISTS(oBank.ProfileId))
                {
                    oRet.MSG_USER = "Unknown profile " + oBank.ProfileId;
                    return oRet;
                }
                // Always inserts and never updates, so earlier bank rows of the profile remain,
                // and GET_USER_BANK returns the newest.
                string sql = "insert into tbl_User_BNK ([ProfileID], [Account], [Bank_Name], [BankAddr], [IBAN_IFSC], [SWIFT], [Account_Name])";
                sql += " values (@Profile, @Account, @Bank_Name, @BankAddr, @IBAN_IFSC, @SWIFT, @Account_Name)";
                using (SqlCommand cmd = new SqlCommand(sql, oConnection))
                {
                    cmd.Parameters.Add("@Profile", oBank.ProfileId);
                    // Only Account is trimmed; the other fields are stored as given.
                    cmd.Parameters.Add("@Account", oBank.Account.Trim());
                    cmd.Parameters.Add("@Bank_Name", oBank.Bank_Name ?? "");
                    cmd.Parameters.Add("@BankAddr", oBank.BankAddr ?? "");
                    cmd.Parameters.Add("@IBAN_IFSC", oBank.IBAN_IFSC ?? "");
                    cmd.Parameters.Add("@SWIFT", oBank.SWIFT ?? "");
                    cmd.Parameters.Add("@Account_Name", oBank.Account_Name ?? "");
                    cmd.ExecuteNonQuery();
                }
                oRet.Result = true;
                oRet.MSG_USER = "Bank details added";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_USER_BANK(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The profile's bank details: the last ones added; ProfileId 0 when it has none.
        public KYC_BANK_INFO GET_USER_BANK(string Key, int Profile)
        {
            KYC_BANK_INFO oRet = new KYC_BANK_INFO();
            try
            {
                // Newest row by ID; a profile with several bank entries gets only the last one.
                string sql = "select top 1 [ProfileID], [Account], [Bank_Name], [BankAddr], [IBAN_IFSC], [SWIFT], [Account_Name] from tbl_User_BNK with (nolock) where [ProfileID] = @Profile order by [ID] desc";
                using (SqlCommand cmd = new SqlCommand(sql, oConnection))
                {
                    cmd.Parameters.Add("@Profile", Profile);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        if (dr.Read())
                        {
                            oRet.ProfileId = Convert.ToInt32(dr.GetValue(0));
                            // Null columns read as empty strings, so a found row yields no null
                            // text fields.
                            oRet.Account = dr.IsDBNull(1) ? "" : Convert.ToString(dr.GetValue(1));
                            oRet.Bank_Name = dr.IsDBNull(2) ? "" : Convert.ToString(dr.GetValue(2));
                            oRet.BankAddr = dr.IsDBNull(3) ? "" : Convert.ToString(dr.GetValue(3));
                            oRet.IBAN_IFSC = dr.IsDBNull(4) ? "" : Convert.ToString(dr.GetValue(4));
                            oRet.SWIFT = dr.IsDBNull(5) ? "" : Convert.ToString(dr.GetValue(5));
                            oRet.Account_Name = dr.IsDBNull(6) ? "" : Convert.ToString(dr.GetValue(6));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_BANK(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Returns false for ProfileId 0 or less without a query. There is no try here, so a
        /// database error propagates to the calling method's catch.
        /// </summary>
        private bool PROFILE_EXISTS(int ProfileId)
        {
            if (ProfileId <= 0)
                return false;
            using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Users with (nolock) where [ProfileId] = @Profile", oConnection))
            {
                cmd.Parameters.Add("@Profile", ProfileId);
                // count(*) always returns a number, so the conversion has a value to work on.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Writes the profile's KYC status and stamps UpdatedOn; a missing profile updates no rows
        /// and raises no error. Both callers run PROFILE_EXISTS first.
        /// </summary>
        private void SET_PROFILE_KYC(int ProfileId, KYC_STATUS oStatus)
        {
            using (SqlCommand cmd = new SqlCommand("update tbl_Users set [Status_KYC] = @Status, [UpdatedOn] = @Now where [ProfileId] = @Profile", oConnection))
            {
                cmd.Parameters.Add("@Status", (int)oStatus);
                cmd.Parameters.Add("@Now", DateTime.UtcNow);
                cmd.Parameters.Add("@Profile", ProfileId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Turns a time into a formatted string and whole seconds since dtEpoch; the cast drops the
        /// fraction. For example, 1970-01-02 00:00:30 gives "1970-01-02 00:00:30" and 86430. The
        /// subtraction ignores the Kind of dtTime, so a database time is counted as if it were UTC.
        /// </summary>
        private static TIMESTAMP_INFO GET_TIMESTAMP(DateTime dtTime)
        {
            TIMESTAMP_INFO oTm = new TIMESTAMP_INFO();
            oTm.Tm_Str = dtTime.ToString("yyyy-MM-dd HH:mm:ss");
            oTm.Tm_Secs = (long)(dtTime - dtEpoch).TotalSeconds;
            return oTm;
        }
    }
}
