/*
 * Drives the support ticket library directly on a TestDb with the schema applied, without starting
 * the service. Two profiles are inserted by SQL and each raises a ticket. The test then checks
 * messages, threads and read flags through the library's client and admin views.
 */
using System.Data.SqlClient;
using StructCRMLib;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class SupportTicketNxLibTests
    {
        private static void AddProfile(TestDb db, string email)
        {
            // Inserts a bare profile row. On this fresh database the test expects the first two
            // inserts to get ids 1 and 2, which it uses as ProfileId and SenderID.
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            SqlCommand cmd = new SqlCommand("insert into tbl_Users ([First], [Email]) values ('x', @Email)", oConnection);
            cmd.Parameters.Add("@Email", email);
            cmd.ExecuteNonQuery();
            oConnection.Close();
        }

        // A ticket's thread holds its own messages only, a client writes only on its own tickets, and a message
        // marked read by the other side reads back read (and leaves the ticket's unread count).
        [Fact]
        public void ThreadIsPerTicketAndReadFlagsStick()
        {
            TestDb db = new TestDb();
            AddProfile(db, "a@example.com");
            AddProfile(db, "b@example.com");
            var lib = new SupportTicketNxLib.SupportTicketNxLib(db.Logger, db.DB, "TicketLib.log");

            // A ticket's opening message becomes the first message of its thread.
            int t1 = lib.MAKE_SUPPORT_TICKET(new TKTNx_RAISE_TKT { ProfileId = 1, Subject = "deposit", Message = "where is it" }).Result;
            int t2 = lib.MAKE_SUPPORT_TICKET(new TKTNx_RAISE_TKT { ProfileId = 2, Subject = "login", Message = "locked out" }).Result;
            Assert.True(t1 > 0 && t2 > 0 && t1 != t2);

            Assert.True(lib.MAKE_SUPPORT_MESSAGE(new TKTNx_MESSAGE { TicketID = t1, SenderID = 7, FromAdmin = true, Message = "checking" }).Result);
            // Sender 2 raised t2, not t1, so this message is refused and never enters t1's thread.
            Assert.False(lib.MAKE_SUPPORT_MESSAGE(new TKTNx_MESSAGE { TicketID = t1, SenderID = 2, Message = "not my ticket" }).Result);

            var thread = lib.GET_CLNT_TKT_MESSAGE(t1).lstMessage;
            Assert.Equal(new[] { "where is it", "checking" }, thread.ConvertAll(m => m.Message).ToArray());
            Assert.All(thread, m => Assert.Equal(t1, m.TicketID));
            Assert.Single(lib.GET_CLNT_TKT_MESSAGE(t2).lstMessage);

            // The client's view of ticket t1 counts the admin's reply as its one unread message.
            Assert.Equal(1, lib.GET_CLNT_TKT(1, 0).lstTicket[0].Unread);
            // Reserve1 carries the ticket id as a string. After this call only the admin's message
            // reads back as read.
            Assert.True(lib.UPDATE_SUPPORT_TICKET_READ_STATUS(new TKTNx_PARAM { Reserve1 = t1.ToString(), Reserve2 = "1" }).Result);
            thread = lib.GET_CLNT_TKT_MESSAGE(t1).lstMessage;
            Assert.True(thread[1].Read);
            Assert.False(thread[0].Read);
            Assert.Equal(0, lib.GET_CLNT_TKT(1, 0).lstTicket[0].Unread);
            // The admin view still counts one unread message, the client's opening one, which was
            // never marked.
            Assert.Equal(1, lib.GET_ADM_TKT(new TKTNx_PARAM { Reserve1 = "1" }).lstTicket[0].Unread);
        }
    }
}
