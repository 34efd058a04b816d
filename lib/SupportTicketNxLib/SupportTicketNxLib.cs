/*
 * Every method works over one SqlConnection that the constructor opens, and each public method
 * catches any exception, logs it and returns its default result: 0, false or an empty list.
 * MAKE_SUPPORT_MESSAGE and UPDATE_SUPPORT_TICKET_READ_STATUS first load the ticket through
 * GET_TICKET, which is READ_TICKETS narrowed to one id, and refuse unknown ids before writing.
 * Each insert into a thread goes through ADD_MESSAGE, which also sets the ticket's UpdatedOn, so
 * the listings, ordered by UpdatedOn, put the most recently active ticket first. All times are
 * written as UTC, and GET_TIMESTAMP turns a stored time into a string plus whole seconds since the
 * Unix epoch.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using StructNxLib;
using StructCRMLib;

namespace SupportTicketNxLib
{
    // Support tickets: a client raises a ticket (tbl_Support_Ticket), the client and the back office write its message
    // thread (tbl_Support_Ticket_Msg), each side marks the other side's messages read, the back office sets its status.
    public class SupportTicketNxLib
    {
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        /// <summary>
        /// If opening fails in the constructor this stays null, and each later command then throws
        /// on execution; the method's catch logs the error and returns its default result.
        /// </summary>
        private readonly SqlConnection oConnection;
        /// <summary>
        /// This is the Unix epoch in UTC; it stands in for NULL dates read from the database and is
        /// the zero point of Tm_Secs.
        /// </summary>
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The logger is built first so that a failure to open the connection can still be logged.
        /// </summary>
        public SupportTicketNxLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("SupportTicketNxLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Opens a ticket of ProfileId with its Subject; Message, when given, is the thread's first message.
        // Result: the new ticket's id, 0 when refused.
        public Ret_INT MAKE_SUPPORT_TICKET(TKTNx_RAISE_TKT oTicket)
        {
            Ret_INT oRet = new Ret_INT();
            oRet.Result = 0;
            try
            {
                // A null ticket or a blank subject is refused before any database access; a
                // missing Message is allowed and just leaves the thread empty.
                if (oTicket == null || string.IsNullOrWhiteSpace(oTicket.Subject))
                    return oRet;
                using (SqlCommand cmd = new SqlCommand("select count(*) from tbl_Users with (nolock) where [ProfileId] = @Profile", oConnection))
                {
                    cmd.Parameters.Add("@Profile", oTicket.ProfileId);
                    // The short-circuit skips the lookup query entirely for a ProfileId of 0 or
                    // less.
                    if (oTicket.ProfileId <= 0 || Convert.ToInt32(cmd.ExecuteScalar()) == 0)
                    {
                        oLogMsg.logMsg("MAKE_SUPPORT_TICKET(): unknown profile " + oTicket.ProfileId, LogItemSeverity.ERROR);
                        return oRet;
                    }
                }
                // One UTC instant becomes the ticket's CreatedOn and UpdatedOn and the first
                // message's CreatedOn, so a new ticket's UpdatedOn equals its first message time.
                DateTime dtNow = DateTime.UtcNow;
                int nTicket;
                // select @@IDENTITY returns the last identity value made on this connection's
                // session, here the inserted ticket id.
                using (SqlCommand cmd = new SqlCommand("insert into tbl_Support_Ticket ([ProfileID], [Subject], [Status], [CreatedOn], [UpdatedOn]) values (@Profile, @Subject, @Status, @Now, @Now); select @@IDENTITY", oConnection))
                {
                    cmd.Parameters.Add("@Profile", oTicket.ProfileId);
                    cmd.Parameters.Add("@Subject", oTicket.Subject.Trim());
                    cmd.Parameters.Add("@Status", (int)TKTNx_TICKET_STATUS.OPEN);
                    cmd.Parameters.Add("@Now", dtNow);
                    nTicket = Convert.ToInt32(cmd.ExecuteScalar());
                }
                if (!string.IsNullOrWhiteSpace(oTicket.Message))
                    ADD_MESSAGE(nTicket, oTicket.ProfileId, false, oTicket.Message, dtNow);
                oRet.Result = nTicket;
            }
            catch (Exception ex)
            {
                oRet.Result = 0;
                oLogMsg.logMsg("MAKE_SUPPORT_TICKET(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Adds a message to the thread of TicketID, from the back office (FromAdmin) or from the ticket's own client
        // (SenderID must be its profile); a closed ticket takes no more messages.
        public Ret_BOOL MAKE_SUPPORT_MESSAGE(TKTNx_MESSAGE oMessage)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                // A null message returns false with MSG_USER left unset, unlike the checks below,
                // which all explain the refusal.
                if (oMessage == null)
                    return oRet;
                if (string.IsNullOrWhiteSpace(oMessage.Message))
                {
                    oRet.MSG_USER = "The message is empty";
                    return oRet;
                }
                TKTNx_RAISE_TKT oTicket = GET_TICKET(oMessage.TicketID);
                if (oTicket == null)
                {
                    oRet.MSG_USER = "Unknown ticket " + oMessage.TicketID;
                    return oRet;
                }
                // Back-office messages skip the ownership check, so any SenderID is accepted when
                // FromAdmin is true.
                if (!oMessage.FromAdmin && oMessage.SenderID != oTicket.ProfileId)
                {
                    oRet.MSG_USER = "Ticket " + oMessage.TicketID + " is not a ticket of profile " + oMessage.SenderID;
                    return oRet;
                }
                // A closed ticket refuses both sides, while OPEN and IN_PROGRESS both accept
                // messages; UPDATE_SUPPORT_TICKET can move a ticket back out of CLOSED.
                if (oTicket.Status == TKTNx_TICKET_STATUS.CLOSED)
                {
                    oRet.MSG_USER = "Ticket " + oMessage.TicketID + " is closed";
                    return oRet;
                }
                ADD_MESSAGE(oMessage.TicketID, oMessage.SenderID, oMessage.FromAdmin, oMessage.Message, DateTime.UtcNow);
                oRet.Result = true;
                oRet.MSG_USER = "Message sent";
            }
            catch (Exception ex)
            {
                // On an exception the error text goes to ERR_DEV and MSG_USER keeps whatever was
                // set before, here nothing.
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("MAKE_SUPPORT_MESSAGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The tickets of a profile, of one status (0: all), last active first; Unread counts the back office's
        // messages that the client has not read.
        public TKTNx_CLNT_ALL GET_CLNT_TKT(int Profile, int Status)
        {
            TKTNx_CLNT_ALL oRet = new TKTNx_CLNT_ALL();
            oRet.lstTicket = new List<TKTNx_RAISE_TKT>();
            try
            {
                // This guard matters because READ_TICKETS treats a profile of 0 as every profile;
                // without it a client call with 0 would list every ticket.
                if (Profile <= 0)
                    return oRet;
                // With bClient true, Unread counts the rows that have FromAdmin = 1 and IsRead =
                // 0.
                oRet.lstTicket = READ_TICKETS(Profile, Status, true);
                oRet.Count = oRet.lstTicket.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CLNT_TKT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The message thread of one ticket, oldest first.
        public TKTNx_CLNT_MESSAGE_ALL GET_CLNT_TKT_MESSAGE(int TicketID)
        {
            TKTNx_CLNT_MESSAGE_ALL oRet = new TKTNx_CLNT_MESSAGE_ALL();
            oRet.lstMessage = new List<TKTNx_MESSAGE>();
            try
            {
                // The ticket id is not checked against tbl_Support_Ticket, so an unknown id simply
                // yields no rows; ordering by ID gives insertion order.
                string sql = "select [ID], [TicketID], [SenderID], [FromAdmin], [Message], [IsRead], [CreatedOn] from tbl_Support_Ticket_Msg with (nolock) where [TicketID] = @Ticket order by [ID]";
                using (SqlCommand cmd = new SqlCommand(sql, oConnection))
                {
                    cmd.Parameters.Add("@Ticket", TicketID);
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            TKTNx_MESSAGE oMsg = new TKTNx_MESSAGE();
                            oMsg.MessageID = Convert.ToInt32(dr.GetValue(0));
                            oMsg.TicketID = Convert.ToInt32(dr.GetValue(1));
                            oMsg.SenderID = dr.IsDBNull(2) ? 0 : Convert.ToInt32(dr.GetValue(2));
                            // Only a stored 1 reads as true; NULL or any other value reads as
                            // false, and the same holds for IsRead below.
                            oMsg.FromAdmin = !dr.IsDBNull(3) && Convert.ToInt32(dr.GetValue(3)) == 1;
                            oMsg.Message = dr.IsDBNull(4) ? "" : Convert.ToString(dr.GetValue(4));
                            oMsg.Read = !dr.IsDBNull(5) && Convert.ToInt32(dr.GetValue(5)) == 1;
                            oMsg.Tm = GET_TIMESTAMP(dr.IsDBNull(6) ? dtEpoch : Convert.ToDateTime(dr.GetValue(6)));
                            oRet.lstMessage.Add(oMsg);
                        }
                    }
                }
                oRet.Count = oRet.lstMessage.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_CLNT_TKT_MESSAGE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The back office's tickets: those of profile Reserve1 (empty or 0: every profile) of status Reserve2
        // (empty or 0: all), last active first; Unread counts the client's messages that the back office has not read.
        public TKTNx_MESSAGE_ALL GET_ADM_TKT(TKTNx_PARAM oParam)
        {
            TKTNx_MESSAGE_ALL oRet = new TKTNx_MESSAGE_ALL();
            oRet.lstTicket = new List<TKTNx_RAISE_TKT>();
            try
            {
                if (oParam == null)
                    return oRet;
                // Unparsable or non-positive strings become 0 and so apply no filter; for example
                // Reserve1 "42" with Reserve2 "3" lists the CLOSED tickets of profile 42, while
                // Reserve1 "" with Reserve2 "3" lists the CLOSED tickets of every profile.
                oRet.lstTicket = READ_TICKETS(TO_INT(oParam.Reserve1), TO_INT(oParam.Reserve2), false);
                oRet.Count = oRet.lstTicket.Count;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_TKT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Ticket Reserve1 has been read by Reserve2 = "1" its client (the back office's messages become read) or
        // "2" the back office (the client's messages become read).
        public Ret_BOOL UPDATE_SUPPORT_TICKET_READ_STATUS(TKTNx_PARAM oParam)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oParam == null)
                    return oRet;
                int nTicket = TO_INT(oParam.Reserve1);
                int nReader = TO_INT(oParam.Reserve2);
                // Any reader value other than 1 or 2, including text that parses to 0, is refused
                // before the ticket lookup.
                if (nReader != 1 && nReader != 2)
                {
                    oRet.MSG_USER = "Reserve2 names the reader: 1 the client, 2 the back office";
                    return oRet;
                }
                if (GET_TICKET(nTicket) == null)
                {
                    oRet.MSG_USER = "Unknown ticket " + nTicket;
                    return oRet;
                }
                // Only rows still unread are updated, so nRows counts newly read messages;
                // repeating the call returns true with 0 rows.
                using (SqlCommand cmd = new SqlCommand("update tbl_Support_Ticket_Msg set [IsRead] = 1 where [TicketID] = @Ticket and [FromAdmin] = @FromAdmin and [IsRead] = 0", oConnection))
                {
                    cmd.Parameters.Add("@Ticket", nTicket);
                    // For example, Reserve2 "1" (the client reads) marks the back-office messages,
                    // those with FromAdmin = 1, and "2" marks the client's messages, those with
                    // FromAdmin = 0.
                    cmd.Parameters.Add("@FromAdmin", nReader == 1 ? 1 : 0);
                    int nRows = cmd.ExecuteNonQuery();
                    oRet.Result = true;
                    oRet.MSG_USER = nRows + " message(s) marked read";
                }
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_SUPPORT_TICKET_READ_STATUS(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Sets the status of a ticket.
        public Ret_BOOL UPDATE_SUPPORT_TICKET(int TicketID, TKTNx_TICKET_STATUS Status)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                // Enum.IsDefined refuses 0 and any value above 3; for example
                // (TKTNx_TICKET_STATUS)4 gets "Invalid ticket status 4".
                if (!Enum.IsDefined(typeof(TKTNx_TICKET_STATUS), Status))
                {
                    oRet.MSG_USER = "Invalid ticket status " + (int)Status;
                    return oRet;
                }
                // No status transition is restricted here, so CLOSED can return to OPEN; setting
                // UpdatedOn moves the ticket to the top of listings just as a new message does.
                using (SqlCommand cmd = new SqlCommand("update tbl_Support_Ticket set [Status] = @Status, [UpdatedOn] = @Now where [ID] = @Ticket", oConnection))
                {
                    cmd.Parameters.Add("@Status", (int)Status);
                    cmd.Parameters.Add("@Now", DateTime.UtcNow);
                    cmd.Parameters.Add("@Ticket", TicketID);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        oRet.Result = true;
                        // The status prints as its enum name, for example "Ticket 7 is CLOSED".
                        oRet.MSG_USER = "Ticket " + TicketID + " is " + Status;
                    }
                    else
                        oRet.MSG_USER = "Unknown ticket " + TicketID;
                }
            }
            catch (Exception ex)
            {
                oRet.ERR_DEV = ex.Message;
                oLogMsg.logMsg("UPDATE_SUPPORT_TICKET(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// The caller must pass a non-null Message, since Trim is called on it; both callers check
        /// for blank text first. The message row is inserted unread, and then the ticket's
        /// UpdatedOn is set to the same dtNow in a second, separate command.
        /// </summary>
        private void ADD_MESSAGE(int TicketID, int SenderID, bool FromAdmin, string Message, DateTime dtNow)
        {
            using (SqlCommand cmd = new SqlCommand("insert into tbl_Support_Ticket_Msg ([TicketID], [SenderID], [FromAdmin], [Message], [IsRead], [CreatedOn]) values (@Ticket, @Sender, @FromAdmin, @Message, 0, @Now)", oConnection))
            {
                cmd.Parameters.Add("@Ticket", TicketID);
                cmd.Parameters.Add("@Sender", SenderID);
                cmd.Parameters.Add("@FromAdmin", FromAdmin ? 1 : 0);
                cmd.Parameters.Add("@Message", Message.Trim());
                cmd.Parameters.Add("@Now", dtNow);
                cmd.ExecuteNonQuery();
            }
            using (SqlCommand cmd = new SqlCommand("update tbl_Support_Ticket set [UpdatedOn] = @Now where [ID] = @Ticket", oConnection))
            {
                cmd.Parameters.Add("@Now", dtNow);
                cmd.Parameters.Add("@Ticket", TicketID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// This passes no profile or status filter and bClient true, so Unread counts back-office
        /// messages; the callers use only ProfileId and Status of the result.
        /// </summary>
        private TKTNx_RAISE_TKT GET_TICKET(int TicketID)
        {
            List<TKTNx_RAISE_TKT> lst = READ_TICKETS(0, 0, true, TicketID);
            return lst.Count > 0 ? lst[0] : null;
        }

        // Tickets of nProfile (0: all) with status nStatus (0: all), or the one ticket nTicket, with the thread's first
        // message; Unread counts the unread messages of the other side than the viewer (bClient: the back office's).
        private List<TKTNx_RAISE_TKT> READ_TICKETS(int nProfile, int nStatus, bool bClient, int nTicket = 0)
        {
            List<TKTNx_RAISE_TKT> lstRet = new List<TKTNx_RAISE_TKT>();
            string sql = "select t.[ID], t.[ProfileID], t.[Subject], t.[Status], t.[CreatedOn], ";
            // @FromAdmin picks the other side from the viewer: 1 when bClient is true, so a client
            // sees how many back-office messages are unread.
            sql += "(select count(*) from tbl_Support_Ticket_Msg m where m.[TicketID] = t.[ID] and m.[FromAdmin] = @FromAdmin and m.[IsRead] = 0), ";
            // The thread's first message is the one with the smallest ID; a ticket without
            // messages yields NULL here, read below as "".
            sql += "(select m.[Message] from tbl_Support_Ticket_Msg m where m.[ID] = (select min(f.[ID]) from tbl_Support_Ticket_Msg f where f.[TicketID] = t.[ID])) ";
            // The always-true "1 = 1" lets each optional filter be appended as " and …" without
            // checking whether it comes first.
            sql += "from tbl_Support_Ticket t with (nolock) where 1 = 1";
            if (nTicket > 0)
                sql += " and t.[ID] = @Ticket";
            if (nProfile > 0)
                sql += " and t.[ProfileID] = @Profile";
            if (nStatus > 0)
                sql += " and t.[Status] = @Status";
            // Ties on UpdatedOn, such as tickets touched in the same instant, are broken by the
            // newer ticket id first.
            sql += " order by t.[UpdatedOn] desc, t.[ID] desc";
            using (SqlCommand cmd = new SqlCommand(sql, oConnection))
            {
                cmd.Parameters.Add("@FromAdmin", bClient ? 1 : 0);
                // Each parameter is added under exactly the condition that appended its filter, so
                // the SQL and the parameter list stay in step.
                if (nTicket > 0)
                    cmd.Parameters.Add("@Ticket", nTicket);
                if (nProfile > 0)
                    cmd.Parameters.Add("@Profile", nProfile);
                if (nStatus > 0)
                    cmd.Parameters.Add("@Status", nStatus);
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        TKTNx_RAISE_TKT oTicket = new TKTNx_RAISE_TKT();
                        oTicket.TicketID = Convert.ToInt32(dr.GetValue(0));
                        oTicket.ProfileId = dr.IsDBNull(1) ? 0 : Convert.ToInt32(dr.GetValue(1));
                        oTicket.Subject = dr.IsDBNull(2) ? "" : Convert.ToString(dr.GetValue(2));
                        // A NULL status reads as OPEN; any other int is cast without checking that
                        // it names a member.
                        oTicket.Status = dr.IsDBNull(3) ? TKTNx_TICKET_STATUS.OPEN : (TKTNx_TICKET_STATUS)Convert.ToInt32(dr.GetValue(3));
                        oTicket.Tm = GET_TIMESTAMP(dr.IsDBNull(4) ? dtEpoch : Convert.ToDateTime(dr.GetValue(4)));
                        // A count(*) subquery always returns a number, so no NULL check is needed
                        // here.
                        oTicket.Unread = Convert.ToInt32(dr.GetValue(5));
                        oTicket.Message = dr.IsDBNull(6) ? "" : Convert.ToString(dr.GetValue(6));
                        lstRet.Add(oTicket);
                    }
                }
            }
            return lstRet;
        }

        /// <summary>
        /// Subtracting the epoch ignores DateTime.Kind, so a stored time is treated as UTC; for
        /// example 1970-01-02 00:00:30 gives Tm_Secs 86430, and the long cast drops any fraction of
        /// a second.
        /// </summary>
        private static TIMESTAMP_INFO GET_TIMESTAMP(DateTime dtTime)
        {
            TIMESTAMP_INFO oTm = new TIMESTAMP_INFO();
            oTm.Tm_Str = dtTime.ToString("yyyy-MM-dd HH:mm:ss");
            oTm.Tm_Secs = (long)(dtTime - dtEpoch).TotalSeconds;
            return oTm;
        }

        /// <summary>
        /// Null becomes "", and surrounding spaces are trimmed before parsing; for example " 12 "
        /// gives 12, while "1.5", "abc" or a number beyond the int range give 0.
        /// </summary>
        private static int TO_INT(string szValue)
        {
            int nValue;
            return int.TryParse((szValue ?? "").Trim(), out nValue) ? nValue : 0;
        }
    }
}
