/*
 * Checks that a key from GENERATE_USER_SESSION maps back to its login, while an altered, empty or
 * expired key maps to login 0, and that a key used near its end gets a later expiry. Expiry is
 * moved by writing tbl_Session directly.
 */
using System;
using System.Data.SqlClient;
using Xunit;

namespace Bravifen.Tests
{
    public class AuthenticationAPITests
    {
        /// <summary>
        /// Sets ExpiresOn on every row of tbl_Session, since the update has no where clause. Each
        /// test makes only one session, so that is the one it moves.
        /// </summary>
        private static void SetExpiry(TestDb db, DateTime expires)
        {
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            SqlCommand cmd = new SqlCommand("update tbl_Session set [ExpiresOn] = @Expires", oConnection);
            cmd.Parameters.Add("@Expires", expires);
            cmd.ExecuteNonQuery();
            oConnection.Close();
        }

        [Fact]
        public void ExpiredOrUnknownSessionHasNoLogin()
        {
            TestDb db = new TestDb();
            var oAuth = new AuthenticationAPI.AuthenticationAPI(db.Logger, db.DB, "auth.log", 30, 15);
            string key = oAuth.GENERATE_USER_SESSION(7).Session;

            Assert.Equal(7, oAuth.VALIDATE_USER_SESSION(key).Login);
            Assert.Equal(0, oAuth.VALIDATE_USER_SESSION(key + "0").Login);
            Assert.Equal(0, oAuth.VALIDATE_USER_SESSION("").Login);

            // One second in the past, the same key that passed above now gives login 0, so expiry
            // alone decides it.
            SetExpiry(db, DateTime.UtcNow.AddSeconds(-1));
            Assert.Equal(0, oAuth.VALIDATE_USER_SESSION(key).Login);
        }

        [Fact]
        public void SessionUsedInItsLastMinutesIsRenewed()
        {
            TestDb db = new TestDb();
            var oAuth = new AuthenticationAPI.AuthenticationAPI(db.Logger, db.DB, "auth.log", 30, 15);
            string key = oAuth.GENERATE_USER_SESSION(9).Session;

            // With five minutes left, validating now must push the expiry out, which the read
            // below checks.
            SetExpiry(db, DateTime.UtcNow.AddMinutes(5));
            Assert.Equal(9, oAuth.VALIDATE_USER_SESSION(key).Login);

            // Renewed to 30 minutes from now: 20 minutes on, it still lives.
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            DateTime expires = Convert.ToDateTime(new SqlCommand("select [ExpiresOn] from tbl_Session", oConnection).ExecuteScalar());
            oConnection.Close();
            Assert.True(expires > DateTime.UtcNow.AddMinutes(20));
        }
    }
}
