/*
 * Tests that the message center keeps read marks per profile: a broadcast (ProfileId 0) reaches
 * every profile, a targeted message reaches only its profile, and a profile can only mark messages
 * it can see. Two profiles are inserted directly into tbl_Users, and the test relies on a fresh
 * database giving them IDs 1 and 2.
 */
using System.Data.SqlClient;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class MessageNxLibTests
    {
        /// <summary>
        /// Inserts a bare user row with only a name and email, enough for the message library to
        /// find it by email.
        /// </summary>
        private static void AddProfile(TestDb db, string email)
        {
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            SqlCommand cmd = new SqlCommand("insert into tbl_Users ([First], [Email]) values ('x', @Email)", oConnection);
            cmd.Parameters.Add("@Email", email);
            cmd.ExecuteNonQuery();
            oConnection.Close();
        }

        // A message is read per profile: one client's read mark doesn't mark it for another, and a message to one
        // profile reaches no other.
        [Fact]
        public void MessageCenterReadIsPerProfile()
        {
            TestDb db = new TestDb();
            AddProfile(db, "a@example.com");
            AddProfile(db, "b@example.com");
            var lib = new MessageNxLib.MessageNxLib(db.Logger, db.DB, "MessageNxLib.log");

            // ProfileId 0 sends the message to every profile; the second message goes only to
            // profile 2.
            Assert.True(lib.ADD_EDIT_MESSAGE_CENTER(new MXGNx_INFO { CreatedBy = 9, ProfileId = 0, Title = "all", Message = "maintenance" }).Result);
            Assert.True(lib.ADD_EDIT_MESSAGE_CENTER(new MXGNx_INFO { CreatedBy = 9, ProfileId = 2, Title = "b", Message = "kyc" }).Result);
            // The email search ignores case and surrounding spaces, matching profile 2.
            Assert.Equal(2, lib.SEARCH_USERS_BYEMAIL(new MXGNx_IN_PARAM { Reserve1 = " B@Example.com" }).Result);

            // Reserve4 is the profile whose messages are listed or marked.
            var forA = lib.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "1" });
            Assert.Single(forA);
            int nAll = forA[0].MessageID;
            Assert.True(lib.UPDATE_USER_READ(new MXGNx_IN_PARAM { Reserve1 = nAll.ToString(), Reserve4 = "1" }).Result);
            Assert.True(lib.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "1" })[0].Read);

            var forB = lib.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "2" });
            Assert.Equal(2, forB.Count);
            // Profile 1 reading the broadcast leaves it unread for profile 2.
            Assert.All(forB, m => Assert.False(m.Read));
            int nToB = forB.Find(m => m.ProfileId == 2).MessageID;
            // Profile 1 cannot mark profile 2's message as read.
            Assert.False(lib.UPDATE_USER_READ(new MXGNx_IN_PARAM { Reserve1 = nToB.ToString(), Reserve4 = "1" }).Result);
        }
    }
}
