/*
 * Back office users add, edit, list and delete messages; clients list their own and mark them
 * read; a profile can be looked up by email. tbl_Message_Read holds one row per message and
 * reading profile, and editing or deleting a message clears its rows there. Every listing goes
 * through READ_MESSAGES, which wraps the caller's where clause and works out Read for one reader
 * or for anyone. Numbers arrive as strings and pass through TO_INT, so missing or bad values
 * become 0.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using StructNxLib;

namespace MessageNxLib
{
    // The message center: the back office writes messages to one profile (ProfileId > 0) or to every profile
    // (ProfileId 0) in tbl_Message_Center; clients read theirs and mark them read (tbl_Message_Read).
    // MXGNx_IN_PARAM.Reserve1 names the message (or, for SEARCH_USERS_BYEMAIL, the email), Reserve4 the client's
    // profile where a client reads or marks read, Reserve2 the admin where the back office asks.
    public class MessageNxLib
    {
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        private readonly SqlConnection oConnection;
        /// <summary>
        /// Used for a null CreatedOn and as the zero point of Tm_Secs.
        /// </summary>
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public MessageNxLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("MessageNxLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // MessageID 0: a new message from CreatedBy to ProfileId (0 every profile); MessageID > 0: that message's new
        // title, text and addressee, unread again for everyone.
        public Ret_BOOL ADD_EDIT_MESSAGE_CENTER(MXGNx_INFO oMessage)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oMessage == null)
                    return oRet;
                if (string.IsNullOrWhiteSpace(oMessage.Message))
                {
                    oRet.MSG_USER = "The message is empty";
                    return oRet;
                }
                // 0 is allowed and means every profile; only negative values are refused.
                if (oMessage.ProfileId < 0)
                {
                    oRet.MSG_USER = "Invalid profile " + oMessage.ProfileId;
                    return oRet;
                }
                // A single addressee must have a row in tbl_Users. For example, ProfileId 57 with
                // no user row is refused before anything is written.
                if (oMessage.ProfileId > 0)
                {
                    using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Users with (nolock) where [ProfileId] = @Profile", oConnection))
                    {
                        cmd.Parameters.Add("@Profile", oMessage.ProfileId);
                        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                        {
                            oRet.MSG_USER = "Unknown profile " + oMessage.ProfileId;
                            return oRet;
                        }
                    }
                }

                // Insert uses one timestamp for both columns, so a new message has CreatedOn equal
                // to UpdatedOn.
                DateTime dtNow = DateTime.UtcNow;
                // An edit keeps CreatedBy and CreatedOn and may change the addressee, for example
                // from one profile to 0.
                if (oMessage.MessageID > 0)
                {
                    using (SqlCommand cmd = new SqlCommand("update tbl_Message_Center set [ProfileID] = @Profile, [Title] = @Title, [Message] = @Message, [UpdatedOn] = @Now where [ID] = @ID", oConnection))
                    {
                        cmd.Parameters.Add("@Profile", oMessage.ProfileId);
                        cmd.Parameters.Add("@Title", oMessage.Title ?? "");
                        cmd.Parameters.Add("@Message", oMessage.Message);
                        cmd.Parameters.Add("@Now", dtNow);
                        cmd.Parameters.Add("@ID", oMessage.MessageID);
                        // When no row matches, nothing is changed and the read marks are left
                        // alone.
                        if (cmd.ExecuteNonQuery() == 0)
                        {
                            oRet.MSG_USER = "Unknown message " + oMessage.MessageID;
                            return oRet;
                        }
                    }
                    // Without this, profiles that read the old text would still see the edited
                    // message as read.
                    using (SqlCommand cmd = new SqlCommand("delete from tbl_Message_Read where [MessageID] = @ID", oConnection))
                    {
                        cmd.Parameters.Add("@ID", oMessage.MessageID);
                        cmd.ExecuteNonQuery();
                    }
                    oRet.MSG_USER = "Message updated";
                }
                else
                {
                    // A negative MessageID also ends up here and adds a new message, because only
                    // a value above 0 selects an edit.
                    using (SqlCommand cmd = new SqlCommand("insert into tbl_Message_Center ([CreatedBy], [ProfileID], [Title], [Message], [CreatedOn], [UpdatedOn]) values (@CreatedBy, @Profile, @Title, @Message, @Now, @Now)", oConnection))
                    {
                        cmd.Parameters.Add("@CreatedBy", oMessage.CreatedBy);
                        cmd.Parameters.Add("@Profile", oMessage.ProfileId);
                        cmd.Parameters.Add("@Title", oMessage.Title ?? "");
                        cmd.Parameters.Add("@Message", oMessage.Message);
                        cmd.Parameters.Add("@Now", dtNow);
                        cmd.ExecuteNonQuery();
                    }
                    oRet.MSG_USER = "Message added";
                }
                oRet.Result = true;
            }
            catch (Exception ex)
            {
                // ERR_DEV passes the exception text back to the caller as well as to the log.
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("ADD_EDIT_MESSAGE_CENTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // One message by its id (Reserve1), Read when its addressee (anyone, for a message to every profile) has read
        // it; MessageID 0 when there is no such message.
        public MXGNx_INFO GET_ADMIN_MESSAGE(MXGNx_IN_PARAM oParam)
        {
            MXGNx_INFO oRet = new MXGNx_INFO();
            try
            {
                if (oParam == null)
                    return oRet;
                // nReader 0 makes Read mean read by any profile. Reserve1 text that is not a
                // number becomes 0.
                List<MXGNx_INFO> lst = READ_MESSAGES(" where m.[ID] = @ID", "@ID", TO_INT(oParam.Reserve1), 0);
                // Only the first row is used; with no rows, oRet stays a fresh MXGNx_INFO.
                if (lst.Count > 0)
                    oRet = lst[0];
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADMIN_MESSAGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The messages of the client Reserve4 (its own and those to every profile), newest first, each Read as that
        // client marked it.
        public List<MXGNx_INFO> GET_LOGIN_PROFILE_MESSAGES(MXGNx_IN_PARAM oParam)
        {
            List<MXGNx_INFO> lstRet = new List<MXGNx_INFO>();
            try
            {
                if (oParam == null)
                    return lstRet;
                int nProfile = TO_INT(oParam.Reserve4);
                // A profile that is zero, negative or not a number returns an empty list without
                // touching the database.
                if (nProfile <= 0)
                    return lstRet;
                // The profile is also passed as nReader, so Read is per client. A message to
                // everyone that another profile read still shows as unread here.
                lstRet = READ_MESSAGES(" where m.[ProfileID] = @Profile or m.[ProfileID] = 0", "@Profile", nProfile, nProfile);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_LOGIN_PROFILE_MESSAGES(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        // The back office's list: every message, or those to profile Reserve1 (and to every profile) when it is
        // given, newest first, with their count.
        public MXGNx_INFO_ALL GET_ADM_PROFILE_MESSAGES(MXGNx_IN_PARAM oParam)
        {
            MXGNx_INFO_ALL oRet = new MXGNx_INFO_ALL();
            oRet.lstMessage = new List<MXGNx_INFO>();
            try
            {
                if (oParam == null)
                    return oRet;
                int nProfile = TO_INT(oParam.Reserve1);
                // Reader 0 means Read is true when any profile has read the message, unlike in the
                // client's list.
                if (nProfile > 0)
                    oRet.lstMessage = READ_MESSAGES(" where m.[ProfileID] = @Profile or m.[ProfileID] = 0", "@Profile", nProfile, 0);
                else
                    oRet.lstMessage = READ_MESSAGES("", null, 0, 0);
                // Count is the length of the returned list, not a separate total.
                oRet.Count = oRet.lstMessage.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_PROFILE_MESSAGES(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The client Reserve4 has read message Reserve1 (a message to it or to every profile).
        public Ret_BOOL UPDATE_USER_READ(MXGNx_IN_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oParam == null)
                    return oRet;
                int nMessage = TO_INT(oParam.Reserve1);
                int nProfile = TO_INT(oParam.Reserve4);
                // Only messages addressed to this profile or to every profile qualify; profile 7
                // cannot mark a message sent to profile 8.
                using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Message_Center with (nolock) where [ID] = @ID and ([ProfileID] = @Profile or [ProfileID] = 0)", oConnection))
                {
                    cmd.Parameters.Add("@ID", nMessage);
                    cmd.Parameters.Add("@Profile", nProfile);
                    // The profile check runs first, so for a profile of 0 or less the query never
                    // executes.
                    if (nProfile <= 0 || Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        oRet.MSG_USER = "Message " + nMessage + " is not a message of profile " + nProfile;
                        return oRet;
                    }
                }
                using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Message_Read with (nolock) where [MessageID] = @ID and [ProfileID] = @Profile", oConnection))
                {
                    cmd.Parameters.Add("@ID", nMessage);
                    cmd.Parameters.Add("@Profile", nProfile);
                    // A mark is inserted only when none exists. Marking twice keeps the first
                    // ReadOn and still returns true.
                    if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        using (SqlCommand ins = new SqlCommand("insert into tbl_Message_Read ([MessageID], [ProfileID], [ReadOn]) values (@ID, @Profile, @Now)", oConnection))
                        {
                            ins.Parameters.Add("@ID", nMessage);
                            ins.Parameters.Add("@Profile", nProfile);
                            ins.Parameters.Add("@Now", DateTime.UtcNow);
                            ins.ExecuteNonQuery();
                        }
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Message read";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_USER_READ(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Deletes message Reserve1 and its read marks.
        public Ret_BOOL DELETE_EDIT_MESSAGE(MXGNx_IN_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oParam == null)
                    return oRet;
                int nMessage = TO_INT(oParam.Reserve1);
                // The message is deleted first; if no row matched, the read marks are not touched.
                using (SqlCommand cmd = new SqlCommand("delete from tbl_Message_Center where [ID] = @ID", oConnection))
                {
                    cmd.Parameters.Add("@ID", nMessage);
                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        oRet.MSG_USER = "Unknown message " + nMessage;
                        return oRet;
                    }
                }
                using (SqlCommand cmd = new SqlCommand("delete from tbl_Message_Read where [MessageID] = @ID", oConnection))
                {
                    cmd.Parameters.Add("@ID", nMessage);
                    cmd.ExecuteNonQuery();
                }
                oRet.Result = true;
                oRet.MSG_USER = "Message deleted";
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("DELETE_EDIT_MESSAGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The profile whose email is Reserve1 (case and surrounding blanks ignored): its ProfileId, 0 when none.
        public Ret_INT SEARCH_USERS_BYEMAIL(MXGNx_IN_PARAM oParam)
        {
            Ret_INT oRet = new Ret_INT();
            oRet.Result = 0;
            try
            {
                // A null parameter or blank email returns 0 without a query.
                if (oParam == null || string.IsNullOrWhiteSpace(oParam.Reserve1))
                    return oRet;
                // Both the stored column and the trimmed input are lower-cased, so mixed-case
                // input with blanks around it still matches. If several rows match, the smallest
                // ProfileId wins.
                using (SqlCommand cmd = new SqlCommand("select top 1 [ProfileId] from tbl_Users with (nolock) where LOWER([Email]) = @Email order by [ProfileId]", oConnection))
                {
                    cmd.Parameters.Add("@Email", oParam.Reserve1.Trim().ToLowerInvariant());
                    object o = cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches and DBNull for a null
                    // ProfileId; both leave Result at 0.
                    if (o != null && !(o is DBNull))
                        oRet.Result = Convert.ToInt32(o);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("SEARCH_USERS_BYEMAIL(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Messages matching szWhere, newest first. Read: read by nReader when nReader > 0, else read by anyone.
        private List<MXGNx_INFO> READ_MESSAGES(string szWhere, string szParam, int nValue, int nReader)
        {
            List<MXGNx_INFO> lstRet = new List<MXGNx_INFO>();
            // Column 6 is the read count, which a subquery works out for each message row.
            string sql = "select m.[ID], m.[CreatedBy], m.[ProfileID], m.[Title], m.[Message], m.[CreatedOn], ";
            // With a reader, only that profile's marks are counted; without one, every mark on the
            // message counts.
            sql += nReader > 0
                ? "(select count(*) from tbl_Message_Read r where r.[MessageID] = m.[ID] and r.[ProfileID] = @Reader)"
                : "(select count(*) from tbl_Message_Read r where r.[MessageID] = m.[ID])";
            // szWhere is pasted into the SQL text, so it must be empty or start with a space, and
            // its values must go in as parameters. Messages with the same CreatedOn are ordered by
            // ID, newest first.
            sql += " from tbl_Message_Center m with (nolock)" + szWhere + " order by m.[CreatedOn] desc, m.[ID] desc";
            using (SqlCommand cmd = new SqlCommand(sql, oConnection))
            {
                // A null name means the where clause takes no parameter.
                if (szParam != null)
                    cmd.Parameters.Add(szParam, nValue);
                if (nReader > 0)
                    cmd.Parameters.Add("@Reader", nReader);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        MXGNx_INFO oInfo = new MXGNx_INFO();
                        oInfo.MessageID = Convert.ToInt32(dr.GetValue(0));
                        oInfo.CreatedBy = dr.IsDBNull(1) ? 0 : Convert.ToInt32(dr.GetValue(1));
                        oInfo.ProfileId = dr.IsDBNull(2) ? 0 : Convert.ToInt32(dr.GetValue(2));
                        oInfo.Title = dr.IsDBNull(3) ? "" : Convert.ToString(dr.GetValue(3));
                        oInfo.Message = dr.IsDBNull(4) ? "" : Convert.ToString(dr.GetValue(4));
                        // A null CreatedOn shows as 1970-01-01 00:00:00, with Tm_Secs 0.
                        DateTime dtCreated = dr.IsDBNull(5) ? dtEpoch : Convert.ToDateTime(dr.GetValue(5));
                        oInfo.Tm = new TIMESTAMP_INFO();
                        oInfo.Tm.Tm_Str = dtCreated.ToString("yyyy-MM-dd HH:mm:ss");
                        // Whole seconds since the epoch, counting the stored time as UTC, which is
                        // how the writers here store it. For example, 1970-01-02 00:00:00 gives
                        // 86400.
                        oInfo.Tm.Tm_Secs = (long)(dtCreated - dtEpoch).TotalSeconds;
                        // Any count above 0 means read.
                        oInfo.Read = Convert.ToInt32(dr.GetValue(6)) > 0;
                        lstRet.Add(oInfo);
                    }
                }
            }
            return lstRet;
        }

        /// <summary>
        /// Surrounding blanks are trimmed. Null, blank or non-numeric text and values outside the
        /// int range all give 0.
        /// </summary>
        private static int TO_INT(string szValue)
        {
            int nValue;
            return int.TryParse((szValue ?? "").Trim(), out nValue) ? nValue : 0;
        }
    }
}
