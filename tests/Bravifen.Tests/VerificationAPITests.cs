/*
 * Exercises VerificationAPI's one-time codes against a TestDb database. The first test checks that
 * wrong, foreign, reused and expired codes are refused, setting expiry by direct SQL on tbl_OTP.
 * The second runs Receive on a background task as a loopback SMTP server and has VerificationAPI
 * mail a sign-up code through MailerNxLib. It then reads the code out of the captured conversation
 * and confirms it through UPDATE_USER_VERIFY_v2.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class VerificationAPITests
    {
        private static TDK_VALIDATE_OTP Check(long profile, string code)
        {
            return new TDK_VALIDATE_OTP { ProfileId = profile, Source = TDK_OTP_SOURCE.MT5_WITH, Type = TDK_OTP_TYPE.OTP, Code = code };
        }

        [Fact]
        public void OtpIsGoodOnceAndOnlyBeforeItExpires()
        {
            TestDb db = new TestDb();
            var oVerify = new VerificationAPI.VerificationAPI(db.Logger, db.DB, "verify.log");
            TDK_GENERATE_OTP oReq = new TDK_GENERATE_OTP { ProfileId = 5, Source = TDK_OTP_SOURCE.MT5_WITH, Type = TDK_OTP_TYPE.OTP };

            string code = oVerify.GENERATE_OTP(oReq).Result;
            Assert.Equal(6, code.Length);
            // Picks a code certain to differ from the real one: 000000, or 111111 when the real
            // code is 000000.
            Assert.False(oVerify.VALIDATE_OTP_v3(Check(5, code == "000000" ? "111111" : "000000")).Result);
            // The right code under profile 6 must fail, so a code only counts for the profile it
            // was generated for.
            Assert.False(oVerify.VALIDATE_OTP_v3(Check(6, code)).Result);
            Assert.True(oVerify.VALIDATE_OTP_v3(Check(5, code)).Result);
            // A second use is expected to fail, and the older VALIDATE_OTP must reject it too.
            Assert.False(oVerify.VALIDATE_OTP_v3(Check(5, code)).Result);
            Assert.False(oVerify.VALIDATE_OTP(Check(5, code)).Result);

            code = oVerify.GENERATE_OTP(oReq).Result;
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            // With no where clause, every tbl_OTP row, the fresh code's included, now expired one
            // second ago.
            SqlCommand cmd = new SqlCommand("update tbl_OTP set [ExpiresOn] = @Expires", oConnection);
            cmd.Parameters.Add("@Expires", DateTime.UtcNow.AddSeconds(-1));
            cmd.ExecuteNonQuery();
            oConnection.Close();
            Assert.False(oVerify.VALIDATE_OTP(Check(5, code)).Result);
        }

        [Fact]
        public async Task MailedSignupCodeVerifiesTheEmail()
        {
            TestDb db = new TestDb();
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            long profile = Convert.ToInt64(new SqlCommand("insert into tbl_Users ([First], [Email]) values ('Ann', 'ann@example.com'); select @@IDENTITY", oConnection).ExecuteScalar());

            // Port 0 lets the system choose a free loopback port, which is read back when the
            // mailer is registered.
            TcpListener sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            // Started before any mail is sent, so AcceptTcpClient is already waiting when the
            // mailer connects.
            Task<string> mail = Task.Run(() => Receive(sink));
            var oMailer = new MailerNxLib.MailerNxLib(db.Logger, db.DB, "mail.log");
            Assert.True(oMailer.ADD_MAILER_SMTP(new SMTP_INFO_v2 { Host = "127.0.0.1", Port = ((IPEndPoint)sink.LocalEndpoint).Port, Email = "crm@example.com" }).Result);

            var oVerify = new VerificationAPI.VerificationAPI(db.Logger, db.DB, "verify.log");
            Ret_STRING sent = oVerify.SEND_OTP_BY_EMAIL(new TDK_GENERATE_OTP { ProfileId = profile, Source = TDK_OTP_SOURCE.SIGNUP, Type = TDK_OTP_TYPE.EMAIL });
            Assert.True(sent.Result.Length > 0, sent.MSG_USER);
            // Fails with a timeout instead of hanging if the conversation has not ended within ten
            // seconds.
            string conversation = await mail.WaitAsync(TimeSpan.FromSeconds(10));
            sink.Stop();
            Assert.Contains("RCPT TO:<ann@example.com>", conversation);
            // The six digits after "verification code is" in the mailed body are the code to
            // confirm.
            string code = Regex.Match(conversation, @"verification code is (\d{6})").Groups[1].Value;

            Assert.False(oVerify.UPDATE_USER_VERIFY_v2(code == "000000" ? "111111" : "000000", (int)profile).Result);
            Assert.True(oVerify.UPDATE_USER_VERIFY_v2(code, (int)profile).Result);
            Assert.Equal("ann@example.com", Convert.ToString(new SqlCommand("select [Email] from tbl_User_Verify", oConnection).ExecuteScalar()));
            // Confirming the code is expected to set the user's Status_Login to 2.
            Assert.Equal(2, Convert.ToInt32(new SqlCommand("select [Status_Login] from tbl_Users", oConnection).ExecuteScalar()));
            oConnection.Close();
        }

        // A one-mail SMTP server: answers every command and returns the whole conversation.
        private static string Receive(TcpListener sink)
        {
            using (TcpClient client = sink.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                StringBuilder log = new StringBuilder();
                // The client waits for this greeting before sending its first command.
                writer.WriteLine("220 sink");
                // True from DATA until the lone "." that ends the body; body lines are logged but
                // get no reply.
                bool data = false;
                string line;
                // Ends on QUIT or when the client closes the connection and ReadLine returns null.
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    // Body lines are not read as commands, and outside the body every command but
                    // DATA and QUIT gets 250 OK.
                    if (data)
                    {
                        if (line == ".") { data = false; writer.WriteLine("250 queued"); }
                    }
                    else if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go on"); }
                    else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                    else writer.WriteLine("250 OK");
                }
                return log.ToString();
            }
        }
    }
}
