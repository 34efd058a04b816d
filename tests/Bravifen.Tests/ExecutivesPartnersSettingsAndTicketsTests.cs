/*
 * Runs the back office and client portal calls against one Bravifen service that the class fixture
 * starts once and every test in the class shares. Because the database is shared, each test puts a
 * number suffix into its emails and names (17, 17b, 18, 19, 21) and looks up what it added by that
 * name or email. The small helpers pack arguments into the string Reserve fields that many calls
 * read. They also add an executive, department, package or partner and read back its id, and they
 * sign a client up and ask which partner that client's login reports. Receive plays a
 * one-connection SMTP server so the password-reset mail can be seen on the wire.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using StructCRMLib;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    /// <summary>
    /// xUnit creates this fixture once for the test class, so every test sees one started service
    /// and whatever the earlier tests left in it.
    /// </summary>
    public class ExecutivesPartnersSettingsAndTicketsService
    {
        public readonly Bravifen Service = new TestDb(false).Start();
    }

    // Executives, partners, settings, bonuses and coupons, and support tickets as the back office and the client portal call them, on one service.
    public class ExecutivesPartnersSettingsAndTicketsTests : IClassFixture<ExecutivesPartnersSettingsAndTicketsService>
    {
        /// <summary>
        /// The server name given to every manager; the same name is passed again to delete a
        /// manager.
        /// </summary>
        private const string Srv = "mt5-back-office";
        private const EXEC_ROLE_TYPE EXEC = EXEC_ROLE_TYPE.EXECUTIVE;
        private const ENABLE_DISABLE OFF = ENABLE_DISABLE.DISABLED;
        private readonly Bravifen S;

        public ExecutivesPartnersSettingsAndTicketsTests(ExecutivesPartnersSettingsAndTicketsService oFixture)
        {
            S = oFixture.Service;
        }

        /// <summary>
        /// Converts each argument with ToString and leaves null as null; for example In(fin, 0)
        /// gives Reserve1 as the id text, Reserve2 as "0" and Reserve3 as null.
        /// </summary>
        private static TRX_IN_PARAM In(object r1, object r2 = null, object r3 = null)
        {
            return new TRX_IN_PARAM { Reserve1 = r1?.ToString(), Reserve2 = r2?.ToString(), Reserve3 = r3?.ToString() };
        }

        /// <summary>
        /// Works like In for ticket calls, which read two Reserve fields.
        /// </summary>
        private static TKTNx_PARAM Tk(object r1, object r2 = null)
        {
            return new TKTNx_PARAM { Reserve1 = r1?.ToString(), Reserve2 = r2?.ToString() };
        }

        private static LOGIN_INFO Login(string login, string pwd)
        {
            return new LOGIN_INFO { Login = login, Password = pwd };
        }

        /// <summary>
        /// Builds one department permit with the given sub ids; with no subs the list is empty, as
        /// in Permit(desk).
        /// </summary>
        private static List<EXEC_PERMITs> Permit(int master, params int[] subs)
        {
            return new List<EXEC_PERMITs> { new EXEC_PERMITs { MasterID = master, SubMasters = subs.ToList() } };
        }

        /// <summary>
        /// Every executive gets the password "pw". ADD_EXECUTVE returns only a bool, so the id is
        /// taken from logging in with that password.
        /// </summary>
        private int AddExec(string email, EXEC_ROLE_TYPE oRole, int createdBy, List<EXEC_PERMITs> lstPermit = null)
        {
            Assert.True(S.ADD_EXECUTVE(new EXECUTIVE_INFO { Email = email, Password = "pw", oRole = oRole, CreatedBy = createdBy, lstPermit = lstPermit }).Result);
            return S.LOGIN_EXECUTIVE1(Login(email, "pw")).Result;
        }

        private EXECUTIVE_INFO_RO ExecById(int actor, int exec)
        {
            return S.GET_EXECUTIVE_BYID(new LOGIN_PERMIT_INFO { CreatedBy = actor, ExecID = exec });
        }

        private int AddMaster(string name)
        {
            Assert.True(S.ADD_EXECH_MASTER(new EXEC_DEPT_MASTER { Name = name }).Result);
            // The department is looked up by name among all of them (In(0)), so names must not
            // repeat anywhere in the shared service.
            return S.GET_EXECH_MASTER(In(0)).Single(m => m.Name == name).MasterID;
        }

        /// <summary>
        /// Every package uses manager index 101 and the group "real\" plus its name. Lookup by name
        /// means adding the same name again must update the package rather than add a second one,
        /// which the test at 327 relies on.
        /// </summary>
        private int AddPkg(string name, int leverage = 100)
        {
            var oPkg = new TRX_ACCOUNT_PKG { Pkg = name, AccountType = 1, Max = 1000, Manager = 101, Group = "real\\" + name, Leverage = leverage };
            Assert.True(S.ADD_CRM_PKG(new TRX_ACCOUNT_PKG_ADD { oPkg = oPkg }).Result);
            return S.GET_CRM_PKG(new TRX_PARAM()).Single(p => p.oPkg.Pkg == name).PkgID;
        }

        private TRX_PARTNER_GET AddPartner(string email, params int[] pkgs)
        {
            // Packages are sent as id strings in lstGrp; the commission type and value are the
            // same for every partner.
            TRX_PARTNER_ADD_IN oIn = new TRX_PARTNER_ADD_IN { Name = email, Email = email, lstGrp = pkgs.Select(p => p.ToString()).ToList(), CommType = 1, CommVal = 2.5 };
            Assert.True(S.ADD_PARTNER(new TRX_PARTNER_ADD { oPartner = oIn }).Result);
            return S.GET_PARTNERS(In("")).Single(p => p.oPartner.Email == email);
        }

        private int SignUp(string email, string partnerCode = null, string agentCode = null)
        {
            // The profile id is returned as a long and kept as an int, as the other calls take.
            long profile = S.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Ann", Email = email, PartnerCode = partnerCode, AgentCode = agentCode }).Profile;
            Assert.True(profile > 0);
            return (int)profile;
        }

        // The partner (its executive id) that LOGIN_USER gives the client.
        private int AccessOf(int profile)
        {
            TRX_PROFILE oUser = S.GET_USER_INFO(profile);
            // Logs the client in with the stored profile password and returns the AccessID the
            // login reports.
            return S.LOGIN_USER(new TRX_USER_LOGIN { Email = oUser.Email, Password = oUser.Passwerd }).AccessID;
        }

        [Fact]
        public void ExecutivesDepartmentsAndPermits()
        {
            int admin = AddExec("root@17", EXEC_ROLE_TYPE.ADMIN, 0);
            int fin = AddMaster("Finance17"), sup = AddMaster("Support17");
            // Each tuple is (department id, sub-department name).
            foreach (var s in new[] { (fin, "Deposits"), (fin, "Withdrawals"), (sup, "Tickets") })
                Assert.True(S.ADD_EXEC_SUB_MASTER(new EXEC_DEPT_MASTER_SUB { MasterID = s.Item1, Name = s.Item2 }).Result);
            var lstFin = S.GET_EXECH_SUB_MASTER(In(fin, 0));
            // The sub-departments are expected back in the order they were added.
            Assert.Equal(new[] { "Deposits", "Withdrawals" }, lstFin.Select(s => s.Name));
            int dep = lstFin[0].SubMasterID, wd = lstFin[1].SubMasterID, tkt = S.GET_EXECH_SUB_MASTER(In(sup, 0)).Single().SubMasterID;

            int bob = AddExec("bob@17", EXEC, admin, Permit(fin, dep));
            int cat = AddExec("cat@17", EXEC, admin);
            Assert.True(S.ADD_EXEC_PERMIT(new EXEC_USER_PR { CreatedBy = admin, ExecID = cat, lstPermit = Permit(sup, tkt) }).Result);
            var lstAll = S.GET_EXECUTIVE(In(admin, admin));
            Assert.Equal(dep, lstAll.Single(e => e.ExecID == bob).lstPermit.Single().SubMasters.Single().SubMasterID);
            Assert.Equal(tkt, lstAll.Single(e => e.ExecID == cat).lstPermit.Single().SubMasters.Single().SubMasterID);

            var oLogin = S.LOGIN_EXECUTIVE(Login("bob@17", "pw"));
            // The login reports the id, the creator, the numeric role and a key of 64 characters.
            Assert.Equal(new object[] { bob, admin, (int)EXEC, 64 }, new object[] { oLogin.ExecId, oLogin.CreatedBy, oLogin.RoleType, oLogin.Key.Length });
            Assert.Equal(EXEC_ROLE_TYPE.ADMIN, S.LOGIN_EXECUTIVE_v2(Login("root@17", "pw")).oRole);
            Assert.True(S.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = bob, ExecID = bob, Old_Pwd = "pw", New_Pwd = "new" }).Result);
            Assert.Equal(bob, S.LOGIN_EXECUTIVE1(Login("bob@17", "new")).Result);
            // After the change the old password fails with this exact message, trailing space
            // included.
            Assert.Equal("Failed to make login ", S.LOGIN_EXECUTIVE(Login("bob@17", "pw")).ERR_MSG);

            Assert.True(S.ADD_HIER_PERMIT(new EXEC_ROLE_PR { oRole = EXEC, lstPermit = Permit(fin, dep, wd) }).Result);
            // The single role returned must carry dep then wd, as stored just above.
            Assert.Equal(new[] { dep, wd }, S.GET_HIER_DEFAULT_ROLES(In(3)).Single().lstPermit.Single().SubMasters.Select(s => s.SubMasterID));

            // A disabled department and a withheld sub-department read back so; their permits are no longer in force.
            Assert.True(S.UPDATE_EXECH_MASTER(new EXEC_DEPT_MASTER_STATUS { MasterID = sup, Status = OFF }).Result);
            Assert.Equal(OFF, S.GET_EXECH_MASTER(In(sup)).Single().Status);
            // cat's only permit was under sup, so disabling sup leaves cat with none in force.
            Assert.Empty(ExecById(admin, cat).lstPermit);
            Assert.True(S.UPDATE_EXECH_SUB_PERMIT(new EXEC_SUB_PERMIT { MasterID = fin, SubMasterID = wd, Permit = OFF }).Result);
            // In(fin, wd) reads that single sub-department.
            Assert.Equal(OFF, S.GET_EXECH_SUB_MASTER(In(fin, wd)).Single().Permit);

            // Deleting a sub-department or a department takes the permits that name it.
            Assert.True(S.DEL_EXECH_SUB_MASTER(In(fin, dep)).Result);
            // bob's only permit named dep, so deleting dep leaves bob with none.
            Assert.Empty(ExecById(admin, bob).lstPermit);
            Assert.True(S.DEL_EXECH_MASTER(In(sup)).Result);
            Assert.DoesNotContain(S.GET_EXECH_MASTER(In(0)), m => m.MasterID == sup);
            // A second delete of the same department finds nothing and fails.
            Assert.False(S.DEL_EXECH_MASTER(In(sup)).Result);
        }

        // A non-admin sees, reads and resets only the executives they created; permits name known departments.
        [Fact]
        public void AnExecutiveManagesOnlyTheTeamTheyCreated()
        {
            int admin = AddExec("root@17b", EXEC_ROLE_TYPE.ADMIN, 0);
            int lead = AddExec("lead@17b", EXEC, admin), member = AddExec("member@17b", EXEC, lead), other = AddExec("other@17b", EXEC, admin);

            // Called by lead alone, the list holds only member, whom lead created.
            Assert.Equal(new[] { member }, S.GET_EXECUTIVE(In(lead)).Select(e => e.ExecID));
            // The third Reserve field names the creator to list by.
            Assert.Equal(new[] { member }, S.GET_EXECUTIVE(In(admin, null, lead)).Select(e => e.ExecID));
            // other was created by admin, not lead, so lead listing by other gets nothing.
            Assert.Empty(S.GET_EXECUTIVE(In(lead, null, other)));
            // A read that the actor may not make comes back with ExecID 0 rather than failing.
            Assert.Equal(new[] { 0, member }, new[] { ExecById(lead, other).ExecID, ExecById(lead, member).ExecID });

            Assert.True(S.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = lead, ExecID = member, New_Pwd = "reset" }).Result);
            Assert.Equal(member, S.LOGIN_EXECUTIVE1(Login("member@17b", "reset")).Result);
            // lead did not create other, so the reset is refused and other's password stays "pw".
            Assert.False(S.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = lead, ExecID = other, New_Pwd = "reset" }).Result);
            Assert.Equal(other, S.LOGIN_EXECUTIVE1(Login("other@17b", "pw")).Result);

            // 987654 is not the id of any department, so both calls are refused.
            Assert.False(S.ADD_EXEC_PERMIT(new EXEC_USER_PR { CreatedBy = admin, ExecID = member, lstPermit = Permit(987654) }).Result);
            Assert.False(S.ADD_EXEC_SUB_MASTER(new EXEC_DEPT_MASTER_SUB { MasterID = 987654, Name = "Nowhere" }).Result);
        }

        [Fact]
        public void PartnersTheirPackagesExecutivesAndClients()
        {
            int admin = AddExec("root@18", EXEC_ROLE_TYPE.ADMIN, 0);
            int gold = AddPkg("Gold18"), silver = AddPkg("Silver18"), desk = AddMaster("Desk18");
            Assert.True(S.ADD_HIER_PERMIT(new EXEC_ROLE_PR { oRole = EXEC_ROLE_TYPE.PARTNER, lstPermit = Permit(desk) }).Result);

            TRX_PARTNER_GET p1 = AddPartner("p1@18", gold, silver), p2 = AddPartner("p2@18", silver);
            Assert.Equal(new[] { "Gold18", "Silver18" }, p1.oPartner.lstGrp.Select(g => g.Pkg));
            // The creation time must be set, the commission kept, and each partner must get its
            // own code.
            Assert.True(p1.oCreated.Tm_Secs > 0 && p1.oPartner.CommVal == 2.5 && p1.oPartner.Partner_Code != p2.oPartner.Partner_Code);
            // Each partner is an executive of role PARTNER with the role's default permits.
            var oExec = ExecById(admin, p2.oPartner.ExecID);
            Assert.Equal(new[] { (int)EXEC_ROLE_TYPE.PARTNER, desk }, new[] { (int)oExec.oRole, oExec.lstPermit.Single().MasterID });

            // The partner code given at sign-up links the client to the partner.
            Assert.Equal(p2.oPartner.ExecID, AccessOf(SignUp("client@18", p2.oPartner.Partner_Code)));

            // The partner logs in (once a password is set) with its code and sees only its packages.
            Assert.True(S.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = admin, ExecID = p2.oPartner.ExecID, New_Pwd = "ppw" }).Result);
            var oLogin = S.LOGIN_EXECUTIVE(Login("p2@18", "ppw"));
            // Logging in reports the partner's code and the numeric role 1.
            Assert.Equal(p2.oPartner.Partner_Code + " 1", oLogin.Code + " " + oLogin.RoleType);
            // Passing the partner's executive id in Reserve3 limits the package list to the
            // packages given to that partner.
            Assert.Equal(new[] { silver }, S.GET_CRM_PKG(new TRX_PARAM { Reserve3 = p2.oPartner.ExecID.ToString() }).Select(p => p.PkgID));

            Assert.True(S.DEL_PARTNER(In(p1.PartnerId)).Result);
            Assert.DoesNotContain(S.GET_PARTNERS(In("")), p => p.PartnerId == p1.PartnerId);
            // The partner is already gone, so a second delete fails.
            Assert.False(S.DEL_PARTNER(In(p1.PartnerId)).Result);
        }

        // No partner for an unknown code; a client referred by a partner's client joins that partner.
        [Fact]
        public void AReferredClientJoinsItsReferrersPartner()
        {
            var p = AddPartner("p3@18");
            int first = SignUp("first@18", p.oPartner.Partner_Code);
            // The second client gives no partner code, only the first client's ReferCode as agent
            // code, and still gets the first client's partner.
            Assert.Equal(p.oPartner.ExecID, AccessOf(SignUp("second@18", null, S.GET_USER_INFO(first).ReferCode)));
            // An unknown partner code links to no partner, so AccessOf gives 0.
            Assert.Equal(0, AccessOf(SignUp("third@18", "NO-SUCH-CODE")));
        }

        [Fact]
        public async Task SettingsManagersPackagesAndMailServer()
        {
            // Alerts are values cast from numbers; the reads below compare them again as shorts.
            var oSet = new TRX_MST_SETTINGS { oSignupMode = SIGNUP_MODE.NO_OTP_SIGNUP, SeriesACC = 500000, FT_W2W = ENABLE_DISABLE.ENABLED, oWLT_URL = "https://w", oAlerts = new List<ALERT_INFO> { (ALERT_INFO)1, (ALERT_INFO)3 }, DEPO_Comm = 1.5 };
            Assert.True(S.ADD_CRM_SETTINGS(oSet).Result);
            oSet.SeriesACC = 600000;
            // Saving again overwrites the settings, so 600000 is read back.
            Assert.True(S.ADD_CRM_SETTINGS(oSet).Result);
            // A settings object with nothing filled in is refused.
            Assert.False(S.ADD_CRM_SETTINGS(new TRX_MST_SETTINGS()).Result);
            var oGot = S.GET_CRM_SETTINGS(In(0));
            Assert.Equal(new object[] { 600000L, ENABLE_DISABLE.ENABLED, "https://w", 1.5, SIGNUP_MODE.NO_OTP_SIGNUP }, new object[] { oGot.SeriesACC, oGot.FT_W2W, oGot.oWLT_URL, oGot.DEPO_Comm, oGot.oSignupMode });
            Assert.Equal(new short[] { 1, 3 }, oGot.oAlerts.Select(a => (short)a));
            // Clearing the alerts and saving must read back an empty list; a null list would count
            // as -1 and fail the check, while the other fields stay as saved.
            oSet.oAlerts.Clear();
            Assert.True(S.ADD_CRM_SETTINGS(oSet).Result);
            oGot = S.GET_CRM_SETTINGS(In(0));
            Assert.Equal((0, 1.5, 600000L), (oGot.oAlerts?.Count ?? -1, oGot.DEPO_Comm, oGot.SeriesACC));

            // Builds a manager on the shared server name.
            Func<int, int, string, TRX_MANAGER> Mgr = (index, id, pwd) => new TRX_MANAGER { ManagerIndex = index, ManagerID = id, Password = pwd, Server = Srv };
            Assert.True(S.ADD_CRM_MANAGER(Mgr(101, 1001, "pw")).Result);
            Assert.True(S.ADD_CRM_MANAGER(Mgr(102, 1002, "pw")).Result);
            // The same index and id again updates the password and returns this exact message,
            // spelled as the service sends it.
            Assert.Equal("Manager Updated Sucecssfully", S.ADD_CRM_MANAGER(Mgr(102, 1002, "pw2")).MSG_USER);
            // A manager with an empty password is refused.
            Assert.False(S.ADD_CRM_MANAGER(Mgr(103, 1003, "")).Result);
            Assert.Equal("pw2", S.GET_CRM_MANAGER(new TRX_PARAM()).Single(m => m.ManagerID == 1002).Password);
            // Deletes by manager id and server name, which reach the service through In.
            Assert.True(S.DEL_CRM_MANAGER(In(1002, Srv)).Result);
            Assert.Equal(new[] { 101 }, S.GET_CRM_MANAGER(new TRX_PARAM()).Select(m => m.ManagerIndex));

            Assert.True(S.ADD_CRM_ADM_MANAGER(Mgr(201, 2001, "apw")).Result);
            Assert.True(S.ADD_CRM_ADM_MANAGER(Mgr(202, 2002, "apw")).Result);
            Assert.True(S.DEL_CRM_ADM_MANAGER(In(2002, Srv)).Result);
            Assert.Equal(new[] { 2001 }, S.GET_CRM_ADM_MANAGER(new TRX_PARAM()).Select(m => m.ManagerID));
            // INITIAL_ADD_MANAGER returns the manager index in Result.
            Assert.Equal(105, S.INITIAL_ADD_MANAGER(new MT_MANAGER_INFO { ManagerID = 1005, Manager_Index = 105, Password = "x", ServerConfig = Srv }).Result);

            int silver = AddPkg("Silver19");
            // Adding Silver19 again keeps its id and takes the new leverage of 300.
            Assert.Equal(silver, AddPkg("Silver19", 300));
            var oPkg = S.GET_CRM_PKG(new TRX_PARAM { Reserve1 = silver }).Single().oPkg;
            Assert.Equal(new object[] { "Silver19", 300, "real\\Silver19" }, new object[] { oPkg.Pkg, oPkg.Leverage, oPkg.Group });

            // Mail goes to the SMTP server saved last.
            var sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            // The fake server starts listening on a background task before any mail is sent.
            var mail = Task.Run(() => Receive(sink));
            // A null SMTP setting is refused.
            Assert.False(S.ADD_MAILER_SMTP(null).Result);
            Assert.True(S.ADD_MAILER_SMTP(new SMTP_INFO_v2 { Host = "127.0.0.1", Port = ((IPEndPoint)sink.LocalEndpoint).Port, Email = "crm@example.com" }).Result);
            SignUp("mail@19.com");
            // The reset request sends a mail to the client. WaitAsync throws if no conversation
            // finishes within 10 seconds, and the log must contain the client as recipient.
            Assert.True(S.FORGOT_USER_PWD(new TRX_RST_FRWD { Email = "mail@19.com" }).Result);
            Assert.Contains("RCPT TO:<mail@19.com>", await mail.WaitAsync(TimeSpan.FromSeconds(10)));
            sink.Stop();
        }

        // A package added while the service runs is known by its id: an account configured on it keeps it.
        [Fact]
        public void APackageWithAccountsIsNotDeleted()
        {
            int kept = AddPkg("Kept19"), gone = AddPkg("Gone19");
            // Account 719001 is configured on the kept package, so that package is in use.
            Assert.True(S.CONFIGURE_USER_ACCOUNT_ADM(new TRX_CFG_ACCOUNT { Profile = SignUp("owner@19"), Account = 719001, PlanID = kept }).Result);
            // A package with an account is not deleted, while the unused one is.
            Assert.False(S.DEL_CRM_PKG(new TRX_PARAM { Reserve1 = kept }).Result);
            Assert.True(S.DEL_CRM_PKG(new TRX_PARAM { Reserve1 = gone }).Result);
            var lstNames = S.GET_CRM_PKG(new TRX_PARAM()).Select(p => p.oPkg.Pkg).ToList();
            Assert.Contains("Kept19", lstNames);
            Assert.DoesNotContain("Gone19", lstNames);
        }

        [Fact]
        public void BonusRulesAndCoupons()
        {
            // MAX is ten times MIN and Value is half of MIN, so Flat at 60 reads back as 60, 600
            // and 30.
            Func<string, double, TRX_RL_BONUS> Bonus = (name, min) => new TRX_RL_BONUS { Name = name, MIN = min, MAX = min * 10, Type = PERC_FIXED.FIXED, Value = min / 2 };
            Assert.True(S.ADD_TRN_BONUS(new TRX_RL_BONUS_ADD { Bonus = Bonus("Welcome", 100) }).Result);
            Assert.True(S.ADD_TRN_BONUS(new TRX_RL_BONUS_ADD { Bonus = Bonus("Flat", 50) }).Result);
            var lst = S.GET_TRN_BONUS(new TRX_PARAM());
            int welcome = lst.Single(b => b.Bonus.Name == "Welcome").BonusID, flat = lst.Single(b => b.Bonus.Name == "Flat").BonusID;
            // An existing BonusID updates the rule.
            Assert.True(S.ADD_TRN_BONUS(new TRX_RL_BONUS_ADD { BonusID = flat, Bonus = Bonus("Flat", 60) }).Result);
            var oFlat = S.GET_TRN_BONUS(new TRX_PARAM()).Single(b => b.BonusID == flat).Bonus;
            Assert.Equal(new[] { 60.0, 600, 30 }, new[] { oFlat.MIN, oFlat.MAX, oFlat.Value });
            Assert.True(S.DEL_TRN_BONUS(new TRX_PARAM { Reserve1 = welcome }).Result);
            Assert.Equal(new[] { flat }, S.GET_TRN_BONUS(new TRX_PARAM()).Select(b => b.BonusID));
            // The rule is already deleted, so a second delete fails.
            Assert.False(S.DEL_TRN_BONUS(new TRX_PARAM { Reserve1 = welcome }).Result);

            // The code is lowercase and the valid dates are strings on either side of today.
            var oCoupon = new COUPANx_INFO { Coupan = "save20", Type = PERC_FIXED.PERCENT, Value = 10, MinAmount = 100, dtFrom = "2020-01-01", dtTo = "2099-01-01" };
            Assert.True(S.ADD_TRN_COUPAN(new COUPANx_ADD { Coupan = oCoupon }).Result);
            // The same code again is refused as a duplicate.
            Assert.False(S.ADD_TRN_COUPAN(new COUPANx_ADD { Coupan = oCoupon }).Result);
            oCoupon.Coupan = "";
            // With an empty code the service makes one up, which the test expects to be 12
            // characters long.
            Assert.True(S.ADD_TRN_COUPAN(new COUPANx_ADD { Coupan = oCoupon }).Result);
            var lstC = S.GET_TRN_COUPAN(new CPUx_PARAM());
            // The given code is stored uppercased as SAVE20.
            Assert.Equal(new[] { "SAVE20", "12" }, new[] { lstC[0].Coupan.Coupan, lstC[1].Coupan.Coupan.Length.ToString() });
            // A mixed-case lookup finds the coupon, so codes are matched without regard to case.
            Assert.Equal(100, S.GET_TRN_COUPAN_INFO(new CPUx_PARAM { Coupan = "Save20" }).Coupan.MinAmount);
            var oAfter = S.GENERATE_AFTER_COUPAN_VALUE(new COUPANx_VALIDATE { Coupan = "save20", Amount = 250 });
            // 10 percent of 250 is a discount of 25, leaving 225.
            Assert.Equal(new[] { 25.0, 225 }, new[] { oAfter.Discount, oAfter.AfterValue });

            Assert.True(S.DEL_TRN_COUPAN(new CPUx_PARAM { Coupan = "save20" }).Result);
            Assert.Null(S.GET_TRN_COUPAN_INFO(new CPUx_PARAM { Coupan = "SAVE20" }).Coupan);
            Assert.False(S.GENERATE_AFTER_COUPAN_VALUE(new COUPANx_VALIDATE { Coupan = "SAVE20", Amount = 250 }).Result);
            // Deleting by the id of the coupon already removed fails.
            Assert.False(S.DEL_TRN_COUPAN(new CPUx_PARAM { CoupanID = lstC[0].CoupanID }).Result);
        }

        [Fact]
        public void SupportTickets()
        {
            int ann = SignUp("ann@21"), ben = SignUp("ben@21");
            // MAKE_SUPPORT_TICKET returns the ticket id in Result, and 0 for a profile that does
            // not exist.
            Func<int, string, int> Raise = (profile, subject) => S.MAKE_SUPPORT_TICKET(new TKTNx_RAISE_TKT { ProfileId = profile, Subject = subject, Message = subject + "?" }).Result;
            int t1 = Raise(ann, "Deposit"), t2 = Raise(ann, "KYC"), t3 = Raise(ben, "Login");
            Assert.Equal(0, Raise(987654, "Nobody"));

            // Sender 1, marked FromAdmin, stands for the back office answering.
            Assert.True(S.MAKE_SUPPORT_MESSAGE(new TKTNx_MESSAGE { TicketID = t1, SenderID = 1, FromAdmin = true, Message = "Checking" }).Result);
            Assert.True(S.MAKE_SUPPORT_MESSAGE(new TKTNx_MESSAGE { TicketID = t1, SenderID = ann, Message = "Thanks" }).Result);
            var oAnn = S.GET_CLNT_TKT(Tk(ann, 0));
            Assert.Equal(new[] { t1, t2 }, oAnn.lstTicket.Select(t => t.TicketID).OrderBy(t => t));
            // The client side counts one unread message on t1, the single admin reply.
            Assert.Equal(1, oAnn.lstTicket.Single(t => t.TicketID == t1).Unread);
            // The subject plus "?" is the ticket's opening message, followed by the replies in the
            // order they were sent.
            Assert.Equal(new[] { "Deposit?", "Checking", "Thanks" }, S.GET_CLNT_TKT_MESSAGE(Tk(t1)).lstMessage.Select(m => m.Message));
            // Empty filters list every ticket; ids are sorted because the list order is not
            // checked.
            var oAdm = S.GET_ADM_TKT(Tk("", ""));
            Assert.Equal(new[] { t1, t2, t3 }, oAdm.lstTicket.Select(t => t.TicketID).OrderBy(t => t));
            // The back office counts two unread on t1: the opening message and "Thanks".
            Assert.Equal(2, oAdm.lstTicket.Single(t => t.TicketID == t1).Unread);

            // Marks t1 as read with read status 2; filtered to ann's tickets, t1 then shows no
            // unread.
            Assert.True(S.UPDATE_SUPPORT_TICKET_READ_STATUS(Tk(t1, 2)).Result);
            Assert.Equal(0, S.GET_ADM_TKT(Tk(ann)).lstTicket.Single(t => t.TicketID == t1).Unread);
            // An unknown ticket id is refused.
            Assert.False(S.UPDATE_SUPPORT_TICKET_READ_STATUS(Tk("987654", 2)).Result);

            // A closed ticket is listed under its status and takes no more messages.
            Assert.True(S.UPDATE_SUPPORT_TICKET(Tk(t1, 3)).Result);
            // Filtering by the status just set finds only t1.
            Assert.Equal(new[] { t1 }, S.GET_ADM_TKT(Tk(null, 3)).lstTicket.Select(t => t.TicketID));
            Assert.False(S.MAKE_SUPPORT_MESSAGE(new TKTNx_MESSAGE { TicketID = t1, SenderID = ann, Message = "again" }).Result);
            // An unknown ticket cannot have its status changed.
            Assert.False(S.UPDATE_SUPPORT_TICKET(Tk("987654", 3)).Result);
        }

        // A one-mail SMTP server: answers every command and returns the whole conversation.
        private static string Receive(TcpListener sink)
        {
            using (TcpClient client = sink.AcceptTcpClient())
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true })
            {
                StringBuilder log = new StringBuilder();
                // Sends the greeting that opens an SMTP session.
                writer.WriteLine("220 sink");
                bool data = false;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    // Between DATA and the lone "." line, body lines are only logged; the "." line
                    // itself gets the 250 reply.
                    if (data && line != ".") continue;
                    writer.WriteLine(line.StartsWith("DATA") ? "354 go on" : line.StartsWith("QUIT") ? "221 bye" : "250 OK");
                    // The flag turns on only after DATA has been answered and turns off at the
                    // next answered line, which is the "." line.
                    data = line.StartsWith("DATA");
                    if (line.StartsWith("QUIT")) break;
                }
                // Returns the log after QUIT, or when the client closes the connection first.
                return log.ToString();
            }
        }
    }
}
