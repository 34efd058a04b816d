/*
 * Runs the signup, login, password reset, OTP, status, stage and restart flows of the Bravifen
 * service against a TestDb folder, with outgoing mail routed to an in-process SMTP sink. The class
 * fixture builds one service and one MailSink, and every test in the class shares them. So each
 * test signs up clients under names no other test uses, and reads mailed codes and passwords back
 * through MailSink.Find, which matches the newest mail to an address. The restart test builds its
 * own database and starts two services on it. Assertions check both the returned results and the
 * state read back through GET_USER_INFO and LOGIN_USER.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using StructCRMLib;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    // An SMTP sink on a free port: keeps every mail (envelope and decoded text) it is handed.
    public sealed class MailSink
    {
        /// <summary>
        /// Binding to port 0 lets the operating system pick a free port; Port reads it back from
        /// LocalEndpoint, so the value is only meaningful after the constructor has called Start.
        /// </summary>
        private readonly TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Each entry is one message: its RCPT envelope lines followed by its decoded data lines.
        /// Serve fills the list on a worker thread while Find reads it on the test thread, so both
        /// sides take a lock on it.
        /// </summary>
        private readonly List<string> lstMail = new List<string>();
        public int Port { get { return ((IPEndPoint)oListener.LocalEndpoint).Port; } }

        public MailSink()
        {
            oListener.Start();
            // Connections are accepted one at a time on a background task, and each is served to
            // completion before the next is taken; the using disposes each client when Serve
            // returns.
            Task.Run(() => { while (true) using (TcpClient c = oListener.AcceptTcpClient()) Serve(c); });
        }

        private void Serve(TcpClient c)
        {
            // Reader and writer share the one network stream. AutoFlush sends every reply at once,
            // and NewLine gives SMTP's CRLF line ends.
            StreamReader r = new StreamReader(c.GetStream(), Encoding.ASCII);
            StreamWriter w = new StreamWriter(c.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            StringBuilder sb = new StringBuilder();
            // True between the DATA command and the lone "." that ends the message body.
            bool data = false;
            // The client waits for this 220 greeting before it sends its first command.
            w.WriteLine("220 sink");
            for (string line; (line = r.ReadLine()) != null;)
            {
                if (data && line == ".")
                {
                    // Undoes quoted-printable encoding so the tests' regexes see plain text. Soft
                    // line breaks ("=" plus CRLF) are removed first, then each "=" followed by two
                    // upper-case hex digits becomes that character; for example "=3D" becomes "=".
                    string text = Regex.Replace(sb.ToString().Replace("=\r\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
                    lock (lstMail) lstMail.Add(text);
                    // Resets the state for another message on the same connection; 250 tells the
                    // client the message was accepted.
                    sb.Clear(); data = false; w.WriteLine("250 queued");
                }
                else if (data) sb.Append(line).Append("\r\n");
                else if (line.StartsWith("QUIT")) { w.WriteLine("221 bye"); return; }
                else
                {
                    // Only recipient lines are kept from the envelope, so Find can match "RCPT
                    // TO:<address>" in the stored text. HELO and MAIL FROM are answered but
                    // dropped.
                    if (line.StartsWith("RCPT")) sb.Append(line).Append("\r\n");
                    // Every command other than DATA is answered with 250 and leaves data false,
                    // whatever order the commands come in.
                    data = line.StartsWith("DATA");
                    w.WriteLine(data ? "354 go on" : "250 OK");
                }
            }
        }

        // The last mail to the address whose text has the pattern; the pattern's first group, or "" when none came.
        public string Find(string to, string pattern)
        {
            // Polls up to 50 times and sleeps 100 ms after each miss, giving mail sent from
            // another thread about five seconds to arrive. The sleep sits in the increment clause,
            // so the first look is immediate. Enumerable.Reverse is called explicitly because
            // List<T>.Reverse reverses the list in place and returns nothing. Walking newest first
            // matters when one address receives several mails.
            for (int i = 0; i < 50; i++, Thread.Sleep(100))
                lock (lstMail)
                    foreach (string m in Enumerable.Reverse(lstMail))
                        if (m.Contains("RCPT TO:<" + to + ">") && Regex.IsMatch(m, pattern))
                            return Regex.Match(m, pattern).Groups[1].Value;
            // Callers that expect a code assert against this empty result instead of catching a
            // timeout.
            return "";
        }
    }

    public class SignupOtpAndProfileStatusFixture
    {
        /// <summary>
        /// Built with applySchema false, so the tables must come from Program.Start, which reads
        /// the config.ini that TestDb.Start writes. xUnit creates this fixture once and hands the
        /// same instance to every test in the class.
        /// </summary>
        public readonly Bravifen Service = new TestDb(false).Start();
        /// <summary>
        /// Initialized before the constructor body runs, so its port is already bound when the
        /// mailer is registered below.
        /// </summary>
        public readonly MailSink Mail = new MailSink();

        public SignupOtpAndProfileStatusFixture()
        {
            Service.ADD_MAILER_SMTP(new SMTP_INFO_v2 { Host = "127.0.0.1", Port = Mail.Port, Email = "crm@example.com" });
        }

        // Signs up a client and returns the profile; the password comes back in NO_OTP_SIGNUP mode.
        public TRX_USER_SIGNUP_RET Signup(string name, string agentCode = null, string partnerCode = null)
        {
            // The email is built from the name. Because all tests share one database, each test
            // has to use names that no other test uses.
            return Service.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = name, Email = name + "@example.com", Phone = "555", Country = "IN", AgentCode = agentCode, PartnerCode = partnerCode });
        }
    }

    public class SignupOtpAndProfileStatusTests : IClassFixture<SignupOtpAndProfileStatusFixture>
    {
        private readonly SignupOtpAndProfileStatusFixture F;
        private readonly Bravifen S;

        public SignupOtpAndProfileStatusTests(SignupOtpAndProfileStatusFixture fixture)
        {
            F = fixture;
            S = fixture.Service;
        }

        /// <summary>
        /// Logs in by the email built from the name; callers treat a failed login as ProfileId 0.
        /// </summary>
        private TRX_USER_LOGIN_RESP Login(string name, string pwd)
        {
            return S.LOGIN_USER(new TRX_USER_LOGIN { Email = name + "@example.com", Password = pwd });
        }

        [Fact]
        public void SignupOpensWalletLogsInResetsPasswordAndUpdatesAddress()
        {
            TRX_USER_SIGNUP_RET ann = F.Signup("ann2");
            // With the settings a fresh start leaves, signup asks for no email OTP and returns the
            // password in the result.
            Assert.Equal(SIGN_UP_FLAGS.EMAIL_OTP_DISABLED, ann.oFlag);
            TRX_PROFILE info = S.GET_USER_INFO((int)ann.Profile);
            Assert.Equal("ann2@example.com", info.Email);
            // Passwerd holds the stored password, which is compared as plain text with the one
            // signup returned.
            Assert.Equal(ann.Password, info.Passwerd);
            Assert.Equal(STATUS.ENABLED, info.Status_Login);
            // The new client gets a six-character refer code that later signups can pass as
            // AgentCode.
            Assert.Equal(6, info.ReferCode.Length);
            // Tag "0" selects the wallet opened at signup, which the test expects in INR with a
            // non-empty account number.
            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO wallet = S.GET_USER_ACCOUNT_BY_TAG_v2((int)ann.Profile, "0");
            Assert.Equal("INR", wallet.Currency);
            Assert.False(string.IsNullOrEmpty(wallet.Account));

            TRX_USER_LOGIN_RESP login = Login("ann2", ann.Password);
            Assert.Equal((int)ann.Profile, login.ProfileId);
            Assert.Equal("ann2", login.Name);

            // Type 1 asks for a mailed reset code. The regex takes the code up to the full stop
            // that ends its sentence in the mail.
            Assert.True(S.FORGOT_USER_PWD(new TRX_RST_FRWD { Email = "ann2@example.com", Type = 1 }).Result);
            string code = F.Mail.Find("ann2@example.com", @"Dear ann2,\s+Your password reset code is (\S+)\.");
            Assert.NotEqual("", code);
            Assert.True(S.FORGOT_USER_PWD_REQ(new TRX_RST_FRWD_REQ { Code = code, Pwd = "Reset-1" }).Result);
            // A second mail to the same address states the new password; Find's newest-first order
            // picks it over the earlier reset-code mail.
            Assert.Equal("Reset-1", F.Mail.Find("ann2@example.com", @"ann2@example.com is now: (\S+)"));
            Assert.Equal((int)ann.Profile, Login("ann2", "Reset-1").ProfileId);
            // Once the reset is applied, the old password no longer logs in.
            Assert.Equal(0, Login("ann2", ann.Password).ProfileId);

            // Only City and Zipcode are set, and Addr then reads back as an empty string, not
            // null.
            DIGI_USER_ADDR_IN addr = new DIGI_USER_ADDR_IN { ProfileId = (int)ann.Profile, oUserAddr = new DIGI_USER_ADDR { City = "Pune", Zipcode = "411001" } };
            Assert.True(S.UPDATE_PROFILE_ADDR_DOB(addr).Result);
            info = S.GET_USER_INFO((int)ann.Profile);
            Assert.Equal("Pune", info.City);
            Assert.Equal("411001", info.ZipCode);
            Assert.Equal("", info.Addr);
        }

        [Fact]
        public void ReferCodeAndPartnerCodeBindTheNewClient()
        {
            Assert.True(S.ADD_PARTNER(new TRX_PARTNER_ADD { oPartner = new TRX_PARTNER_ADD_IN { Name = "Pat", Email = "pat2@example.com", Phone = "7" } }).Result);
            // Single throws unless exactly one partner has this email, so the address must be
            // unique in the shared database.
            TRX_PARTNER_GET partner = S.GET_PARTNERS(new TRX_IN_PARAM()).Single(p => p.oPartner.Email == "pat2@example.com");

            // Ivy binds to the partner by its code, jon by ivy's refer code, and kim passes a code
            // that matches nobody.
            TRX_USER_SIGNUP_RET ivy = F.Signup("ivy", null, partner.oPartner.Partner_Code);
            string ivyCode = S.GET_USER_INFO((int)ivy.Profile).ReferCode;
            TRX_USER_SIGNUP_RET jon = F.Signup("jon", ivyCode);
            TRX_USER_SIGNUP_RET kim = F.Signup("kim", "NOSUCH");

            Assert.Equal((int)ivy.Profile, S.GET_USER_INFO((int)jon.Profile).ReferBy);
            // An unknown refer code does not block the signup; the client just gets ReferBy 0.
            Assert.Equal(0, S.GET_USER_INFO((int)kim.Profile).ReferBy);
            // the partner's clients: by its code, and by the referrer who is its client
            Assert.Equal(partner.oPartner.ExecID, Login("ivy", ivy.Password).AccessID);
            Assert.Equal(partner.oPartner.ExecID, Login("jon", jon.Password).AccessID);
            // Kim has neither a partner nor a referrer, so AccessID is 0.
            Assert.Equal(0, Login("kim", kim.Password).AccessID);
        }

        [Fact]
        public void SignupMistakesAreRefused()
        {
            TRX_USER_SIGNUP_RET leo = F.Signup("leo");
            // Signing up again with the same email returns the existing profile, flagged IN_ACTIVE
            // and with a new password, instead of creating a second profile.
            TRX_USER_SIGNUP_RET again = F.Signup("leo");
            Assert.Equal(SIGN_UP_FLAGS.IN_ACTIVE, again.oFlag);
            Assert.Equal(leo.Profile, again.Profile);
            Assert.NotEqual(leo.Password, again.Password);
            // A null request yields Profile 0 instead of an exception.
            Assert.Equal(0, S.MAKE_USER_SIGNUP(null).Profile);

            Assert.Equal(0, Login("leo", "wrong").ProfileId);
            Assert.Equal(0, S.LOGIN_USER(null).ProfileId);
            Assert.Equal(0, S.GET_USER_INFO(99999).Profile);

            // An email with no profile is refused, while the known one gets a reset code mailed.
            Assert.False(S.FORGOT_USER_PWD(new TRX_RST_FRWD { Email = "nobody@example.com", Type = 1 }).Result);
            Assert.True(S.FORGOT_USER_PWD(new TRX_RST_FRWD { Email = "leo@example.com", Type = 1 }).Result);
            string code = F.Mail.Find("leo@example.com", @"reset code is (\S+)\.");
            // A reset code works only once. Reusing it fails, an unknown code fails, and the
            // stored password stays at the one set by the first use.
            Assert.True(S.FORGOT_USER_PWD_REQ(new TRX_RST_FRWD_REQ { Code = code, Pwd = "Once-1" }).Result);
            Assert.False(S.FORGOT_USER_PWD_REQ(new TRX_RST_FRWD_REQ { Code = code, Pwd = "Twice-2" }).Result);
            Assert.False(S.FORGOT_USER_PWD_REQ(new TRX_RST_FRWD_REQ { Code = "no-such", Pwd = "Twice-2" }).Result);
            Assert.Equal("Once-1", S.GET_USER_INFO((int)leo.Profile).Passwerd);

            DIGI_USER_ADDR_IN addr = new DIGI_USER_ADDR_IN { ProfileId = 99999, oUserAddr = new DIGI_USER_ADDR { City = "X" } };
            // No signup in these tests reaches profile 99999, so the update is refused with this
            // user message.
            Assert.Equal("This profile does not exists", S.UPDATE_PROFILE_ADDR_DOB(addr).MSG_USER);
        }

        [Fact]
        public void OtpsAreMailedGoodOnceAndVerifyTheEmail()
        {
            TRX_USER_SIGNUP_RET mia = F.Signup("mia");
            TRX_USER_SIGNUP_RET ned = F.Signup("ned");
            // An EMAIL OTP from the SIGNUP source is mailed as a six-digit email verification
            // code.
            TDK_GENERATE_OTP signupOtp = new TDK_GENERATE_OTP { ProfileId = mia.Profile, Type = TDK_OTP_TYPE.EMAIL, Source = TDK_OTP_SOURCE.SIGNUP };
            Assert.True(S.GENERATE_OTP(signupOtp).Result);
            string code = F.Mail.Find("mia@example.com", @"Dear mia,\s+Your email verification code is (\d{6})");
            // Picks a six-digit code that cannot equal the real one: 000000, or 111111 when the
            // real code happens to be 000000.
            Assert.False(S.UPDATE_USER_VERIFY_v2(code == "000000" ? "111111" : "000000", (int)mia.Profile).Result);
            Assert.True(S.UPDATE_USER_VERIFY_v2(code, (int)mia.Profile).Result);
            // Verifying with the same code again fails, so a code is good once. The successful v2
            // verify has also raised the login status to APPROVED.
            Assert.False(S.UPDATE_USER_VERIFY_v2(code, (int)mia.Profile).Result);
            Assert.Equal(STATUS.APPROVED, S.GET_USER_INFO((int)mia.Profile).Status_Login);

            // SEND_OTP_BY_EMAIL mails it itself; UPDATE_USER_VERIFY verifies without approving the login
            Assert.Equal("ne*@example.com", S.SEND_OTP_BY_EMAIL(new TDK_GENERATE_OTP { ProfileId = ned.Profile, Type = TDK_OTP_TYPE.EMAIL, Source = TDK_OTP_SOURCE.SIGNUP }).Result);
            // Find waits here for the mail that SEND_OTP_BY_EMAIL sent; the call itself only
            // returned the masked address.
            Assert.True(S.UPDATE_USER_VERIFY(F.Mail.Find("ned@example.com", @"verification code is (\d{6})"), (int)ned.Profile).Result);
            Assert.Equal(STATUS.ENABLED, S.GET_USER_INFO((int)ned.Profile).Status_Login);

            // A withdrawal OTP carries the trading account in Reserve1 and the amount in Reserve2,
            // and both appear in the mailed text matched below.
            TDK_GENERATE_OTP wdraw = new TDK_GENERATE_OTP { ProfileId = ned.Profile, Type = TDK_OTP_TYPE.OTP, Source = TDK_OTP_SOURCE.MT5_WITH, Reserve1 = "70001", Reserve2 = "250" };
            Assert.True(S.GENERATE_OTP(wdraw).Result);
            code = F.Mail.Find("ned@example.com", @"withdraw 250 from trading account 70001 is (\d{6})");
            // Validation is tied to the source. The same code checked as WLT_WITH fails, checked
            // as MT5_WITH it passes, and a second check fails because the code is spent.
            TDK_VALIDATE_OTP check = new TDK_VALIDATE_OTP { ProfileId = ned.Profile, Type = TDK_OTP_TYPE.OTP, Source = TDK_OTP_SOURCE.WLT_WITH, Code = code };
            Assert.False(S.VALIDATE_OTP(check).Result);
            check.Source = TDK_OTP_SOURCE.MT5_WITH;
            Assert.True(S.VALIDATE_OTP(check).Result);
            Assert.False(S.VALIDATE_OTP(check).Result);

            // the gateway code goes to the broker's support address that the start read
            Assert.True(S.GENERATE_OTP_ADM(new TDK_GENERATE_OTP { ProfileId = 1, Type = TDK_OTP_TYPE.OTP, Source = TDK_OTP_SOURCE.PAYMENT, Reserve1 = "PayGate" }).Result);
            Assert.Matches(@"^\d{6}$", F.Mail.Find("support@example.com", @"gateway PayGate is (\d{6})"));
        }

        [Fact]
        public void OtpMistakesAreRefused()
        {
            // Null requests, profile 0 and unknown profile 99999 are each refused through a false
            // Result, an empty Result or a user message, not an exception.
            Assert.False(S.GENERATE_OTP(null).Result);
            Assert.Equal("Invalid OTP Generated", S.GENERATE_OTP(new TDK_GENERATE_OTP { ProfileId = 0, Type = TDK_OTP_TYPE.EMAIL, Source = TDK_OTP_SOURCE.SIGNUP }).MSG_USER);
            Assert.False(S.GENERATE_OTP_ADM(new TDK_GENERATE_OTP { ProfileId = 0, Type = TDK_OTP_TYPE.OTP, Source = TDK_OTP_SOURCE.PAYMENT }).Result);
            Assert.False(S.VALIDATE_OTP(null).Result);
            Assert.Equal("", S.SEND_OTP_BY_EMAIL(new TDK_GENERATE_OTP { ProfileId = 99999, Type = TDK_OTP_TYPE.EMAIL, Source = TDK_OTP_SOURCE.SIGNUP }).Result);
            Assert.False(S.UPDATE_USER_VERIFY("123456", 99999).Result);
            // An empty code is refused even for an existing profile id.
            Assert.False(S.UPDATE_USER_VERIFY_v2("", 1).Result);
        }

        [Fact]
        public void StatusStageAndPasswordChange()
        {
            TRX_USER_SIGNUP_RET oli = F.Signup("oli");
            TRX_USER_SIGNUP_RET pia = F.Signup("pia");
            // Both statuses set here show up in the Login and KYC fields of the next login.
            Assert.True(S.UPDATE_USER_STATUS(new TRX_USER_STATUS { CreatedBy = 1, LoginID = (int)oli.Profile, Status_Login = STATUS.APPROVED, Status_KYC = STATUS.REJECTED }).Result);
            TRX_USER_LOGIN_RESP login = Login("oli", oli.Password);
            Assert.Equal(STATUS.APPROVED, login.Login);
            Assert.Equal(STATUS.REJECTED, login.KYC);

            // The WITHOUT_VERIFY variant also mails the client an activation notice that carries
            // the current password, which is matched against the one signup returned.
            Assert.True(S.UPDATE_STATUS_WITHOUT_VERIFY(new TRX_USER_STATUS { CreatedBy = 1, LoginID = (int)pia.Profile, Status_Login = STATUS.APPROVED, Status_KYC = STATUS.ENABLED }).Result);
            Assert.Equal(pia.Password, F.Mail.Find("pia@example.com", @"Dear pia,\s+Your account is active\. Login: pia@example.com\s+Password: (\S+)"));
            Assert.Equal(STATUS.APPROVED, S.GET_USER_INFO((int)pia.Profile).Status_Login);

            // The client change needs the correct old password, and the ADM call is given it here
            // too; each new password then logs in.
            Assert.True(S.CHANGE_USER_PASSWORD(new TRX_USER_PWD { LoginID = (int)oli.Profile, OldPwd = oli.Password, NewPwd = "Oli-2" }).Result);
            Assert.Equal((int)oli.Profile, Login("oli", "Oli-2").ProfileId);
            Assert.True(S.CHANGE_USER_PASSWORD_ADM(new TRX_USER_PWD { CreatedBy = 1, LoginID = (int)pia.Profile, OldPwd = pia.Password, NewPwd = "Pia-2" }).Result);
            Assert.Equal((int)pia.Profile, Login("pia", "Pia-2").ProfileId);

            // Stage updates take the profile id as a string in Reserve1 and the stage in Reserve2.
            // The client update is read back as the login's Stage, the ADM one as the profile's
            // KYC_Stage.
            Assert.True(S.UPDATE_USER_STAGE(new TRX_IN_PARAM { Reserve1 = oli.Profile.ToString(), Reserve2 = "3" }).Result);
            Assert.True(S.UPDATE_USER_STAGE_ADM(new TRX_IN_PARAM { Reserve1 = pia.Profile.ToString(), Reserve2 = "5", Reserve3 = "1" }).Result);
            Assert.Equal(3, Login("oli", "Oli-2").Stage);
            Assert.Equal(5, S.GET_USER_INFO((int)pia.Profile).KYC_Stage);
        }

        [Fact]
        public void StatusStageAndPasswordMistakesAreRefused()
        {
            TRX_USER_SIGNUP_RET quin = F.Signup("quin");
            // Unknown profiles and a null request are refused by both status updates.
            Assert.False(S.UPDATE_USER_STATUS(new TRX_USER_STATUS { LoginID = 99999, Status_Login = STATUS.APPROVED }).Result);
            Assert.False(S.UPDATE_USER_STATUS(null).Result);
            Assert.False(S.UPDATE_STATUS_WITHOUT_VERIFY(new TRX_USER_STATUS { LoginID = 99999, Status_Login = STATUS.APPROVED }).Result);

            // One request with a wrong old password goes to both the client and the admin change.
            // Neither call alters the stored password.
            TRX_USER_PWD wrong = new TRX_USER_PWD { CreatedBy = 1, LoginID = (int)quin.Profile, OldPwd = "wrong", NewPwd = "Quin-2" };
            Assert.Equal("Invalid old password", S.CHANGE_USER_PASSWORD(wrong).MSG_USER);
            Assert.Equal("Invalid old password", S.CHANGE_USER_PASSWORD_ADM(wrong).MSG_USER);
            Assert.Equal(quin.Password, S.GET_USER_INFO((int)quin.Profile).Passwerd);

            // Stage 0 is refused for a real profile, as are an unknown profile and a null request.
            // After all three refusals the stage is still 1.
            Assert.False(S.UPDATE_USER_STAGE(new TRX_IN_PARAM { Reserve1 = quin.Profile.ToString(), Reserve2 = "0" }).Result);
            Assert.False(S.UPDATE_USER_STAGE_ADM(new TRX_IN_PARAM { Reserve1 = "99999", Reserve2 = "2" }).Result);
            Assert.False(S.UPDATE_USER_STAGE(null).Result);
            Assert.Equal(1, S.GET_USER_INFO((int)quin.Profile).KYC_Stage);
        }

        // A command whose method fails answers one error line, and the next command is still read.
        [Fact]
        public void AFailingCommandAnswersAnErrorAndTheLoopGoesOn()
        {
            StringWriter output = new StringWriter();
            // Two commands, one per line: the first is expected to produce an error line, the
            // second asks for profile 0.
            Program.Run(S, new StringReader("a_GET_ACCOUNT_INFO [null]\nGET_USER_INFO [0]\n"), output);
            // Splitting on '\n' leaves an empty piece after the final newline; dropping it keeps
            // the count at one per answer.
            string[] lines = output.ToString().Split('\n').Where(l => l.Length > 0).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Contains("\"error\"", lines[0]);
            // Profile 0 matches no client, yet the lookup still answers with a profile object
            // whose Profile is 0.
            Assert.Contains("\"Profile\":0", lines[1]);
        }

        // What is added before a restart on the same database is loaded by the next start.
        [Fact]
        public void RestartLoadsSettingsManagersPackagesProfilesWalletsPartnersAndDepositSources()
        {
            // Uses a database of its own so the settings changed here cannot reach the shared
            // fixture. Services a and b are two starts on the same folder, and b must load what a
            // wrote.
            TestDb db = new TestDb(false);
            Bravifen a = db.Start();
            // The package below refers to this manager through Manager = 101, and that link is
            // used when an account is opened after the restart.
            Assert.True(a.ADD_CRM_MANAGER(new TRX_MANAGER { ManagerIndex = 101, ManagerID = 1001, Password = "pw", Server = "mt5-restart" }).Result);
            Assert.True(a.ADD_CRM_PKG(new TRX_ACCOUNT_PKG_ADD { oPkg = new TRX_ACCOUNT_PKG { Pkg = "Std", AccountType = 1, Manager = 101, Group = "real\\std", Leverage = 100, MaxAllow = 5 } }).Result);
            // This is the only deposit source in the new database; the receipt inserted below
            // refers to it as DeptSourceID 1.
            Assert.True(a.ADD_ADM_DEPT_SOURCE(new TRX_DEPT_SOURCE_ADD { oSource = new TRX_DEPT_SOURCE { Source = CMT_DEPT_SOURCE.CRYPTO, DeptName = "BTC", Currency = "USDT" } }).Result);
            Assert.True(a.ADD_PARTNER(new TRX_PARTNER_ADD { oPartner = new TRX_PARTNER_ADD_IN { Name = "Pat", Email = "pat@example.com" } }).Result);
            TRX_PARTNER_GET partner = a.GET_PARTNERS(new TRX_IN_PARAM()).Single();
            // Ann is bound to the partner by its code. Her wallet account number is kept so it can
            // be compared after the restart.
            TRX_USER_SIGNUP_RET ann = a.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Ann", Email = "ann@example.com", PartnerCode = partner.oPartner.Partner_Code });
            string annWallet = a.GET_USER_ACCOUNT_BY_TAG_v2((int)ann.Profile, "0").Account;
            TRX_MST_SETTINGS settings = a.GET_CRM_SETTINGS(new TRX_IN_PARAM());
            // The new signup mode is checked after the restart, through cat's flag and null
            // password.
            settings.oSignupMode = SIGNUP_MODE.EMAIL_SIGNUP;
            Assert.True(a.ADD_CRM_SETTINGS(settings).Result);
            using (SqlConnection c = new SqlConnection("Data Source=" + db.DB.DataSource))
            {
                // a client's receipt on that source, as the deposit library writes it
                c.Open();
                // Written directly with SQL. DeptSourceID 1 must be the crypto source added above
                // for the oSource check after the restart to hold.
                new SqlCommand("insert into tbl_Trans_Manual_Recpt_v2 ([RemarkID], [UserID], [DeptSourceID], [Status], [Amount], [Currency], [UTR], [Receipt], [Timestamp], [LedgerID], [ExchRate], [AmountUSD]) values (0, " + ann.Profile + ", 1, 1, 10, 'USDT', 'u', 'r', CURRENT_TIMESTAMP, 0, 1, 10)", c).ExecuteNonQuery();
            }

            // Start rewrites config.ini and recopies the schema into the same folder, while the
            // database file keeps what service a stored.
            Bravifen b = db.Start();
            Assert.Equal(annWallet, b.GET_USER_ACCOUNT_BY_TAG_v2((int)ann.Profile, "0").Account);
            Assert.Equal(CMT_DEPT_SOURCE.CRYPTO, b.GET_CLNT_RECEIPT(new TRX_IN_PARAM { Reserve1 = ann.Profile.ToString() }).Single().oSource);
            // Cat is referred by Ann's refer code and dan joins by partner code, both after the
            // restart, so both kinds of code must have been loaded.
            TRX_USER_SIGNUP_RET cat = b.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Cat", Email = "cat@example.com", AgentCode = b.GET_USER_INFO((int)ann.Profile).ReferCode });
            TRX_USER_SIGNUP_RET dan = b.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Dan", Email = "dan@example.com", PartnerCode = partner.oPartner.Partner_Code });
            Assert.Equal(SIGN_UP_FLAGS.REQUEST_EMAIL_OTP, cat.oFlag);
            Assert.Null(cat.Password);
            Assert.Equal((int)ann.Profile, b.GET_USER_INFO((int)cat.Profile).ReferBy);
            // Cat's signup returned no password, so both logins use the password read from the
            // profile. AccessID shows that each reached the partner, cat through Ann.
            Assert.Equal(partner.oPartner.ExecID, b.LOGIN_USER(new TRX_USER_LOGIN { Email = "cat@example.com", Password = b.GET_USER_INFO((int)cat.Profile).Passwerd }).AccessID);
            Assert.Equal(partner.oPartner.ExecID, b.LOGIN_USER(new TRX_USER_LOGIN { Email = "dan@example.com", Password = b.GET_USER_INFO((int)dan.Profile).Passwerd }).AccessID);

            // the profile, its package and manager 101 as loaded: the reserve worker's first account becomes Ann's
            MT_USER_CREDENTIALS acc = new MT_USER_CREDENTIALS();
            // Retries up to 50 times, 200 ms apart (about ten seconds in all), until OPEN_ACCOUNT
            // returns a non-zero account number.
            for (int i = 0; i < 50 && acc.MT4Account == 0; i++, Thread.Sleep(200))
                acc = b.OPEN_ACCOUNT(new TRX_OPEN_ACCOUNT { Profile = (int)ann.Profile, Plan = 1, Leverage = 100 });
            Assert.True(acc.MT4Account > 0);
            // The opened account is then looked up by its number and must come back with the same
            // one.
            Assert.Equal(acc.MT4Account, b.GET_ACCOUNT_INFO(acc.MT4Account).MT4Accont);
        }
    }
}
