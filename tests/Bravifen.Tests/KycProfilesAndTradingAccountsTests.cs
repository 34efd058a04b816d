/*
 * Integration tests for the Bravifen service covering client KYC documents and bank details,
 * back-office profile search and MT5 account import, and opening, changing and funding trading
 * accounts. One fixture, shared by every test in the class through xUnit's IClassFixture, starts
 * the service twice on one database so that the manager and packages exist at the second start. A
 * dealer manager on the same MT5 server creates accounts outside the CRM and reads back what MT5
 * holds. Each test makes its own uniquely named profiles, waits for the reserve-account pool when
 * it opens accounts, and checks results through the service, the dealer and direct SQL reads.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using StructCRMLib;
using StructNxLib;
using STRUCT_MASTER;
using Xunit;

namespace Bravifen.Tests
{
    // The back office adds MT5 manager 101 and two packages; the reserve-account worker reads the default package when
    // the service starts, so the service the tests use is the next start on that database (as after a restart).
    public class KycProfilesAndTradingAccountsFixture
    {
        /// <summary>
        /// MT5 server name shared by the CRM manager (index 101) and the dealer manager (index 5),
        /// so both see the same accounts.
        /// </summary>
        public const string Server = "mt5-accounts";
        public readonly TestDb Db = new TestDb(false);
        public readonly Bravifen Service;
        // A dealer's own terminal on the same MT5 server: accounts made outside the CRM, and what MT5 holds.
        public readonly MT5ManagerAPI.MT5ManagerAPI Dealer;

        public KycProfilesAndTradingAccountsFixture()
        {
            // The first start only seeds the database; the tests use the second instance started
            // below.
            Bravifen oFirst = Db.Start();
            // its worker has looked for a default package (none yet) once it logs its first pool account
            Wait(() => File.Exists(Path.Combine(Db.Folder, "logs", "Bravifen.log"))
                && File.ReadAllText(Path.Combine(Db.Folder, "logs", "Bravifen.log")).Contains("PROCESS_PROC_USERS_DW: Account"));
            // Index 101 is the manager that both packages name in Pkg and that history and
            // password calls pass later.
            Assert.True(oFirst.ADD_CRM_MANAGER(new TRX_MANAGER { ManagerIndex = 101, ManagerID = 1001, Password = "pw", Server = Server, oDemo = DEMO_LIVE.DEMO }).Result);
            // Standard is added first and Pro second; the tests expect them as plan IDs 1 and 2,
            // with group real\std or real\pro deciding the plan on import.
            Assert.True(oFirst.ADD_CRM_PKG(Pkg("Standard", "real\\std")).Result);
            Assert.True(oFirst.ADD_CRM_PKG(Pkg("Pro", "real\\pro")).Result);
            // This second start finds the packages and manager already stored.
            Service = Db.Start();
            Dealer = new MT5ManagerAPI.MT5ManagerAPI(Db.Logger, Db.DB, Db.MT, "Dealer.log");
            // Manager_Index 5 is the index the tests pass to ADD_USER_BASIC, VERIFY_ACCOUNT and
            // GET_USER_INFO on the dealer.
            Dealer.INITIAL_ADD_MANAGER(new MT_MANAGER_INFO { ManagerID = 2002, Manager_Index = 5, Password = "pw", ServerConfig = Server });
        }

        /// <summary>
        /// Builds a package on manager 101 with leverage 100, a 10 to 10000 range and MaxAllow 5;
        /// only the name and MT5 group differ between the two packages.
        /// </summary>
        private static TRX_ACCOUNT_PKG_ADD Pkg(string Name, string Group)
        {
            return new TRX_ACCOUNT_PKG_ADD { oPkg = new TRX_ACCOUNT_PKG { Pkg = Name, AccountType = 1, Manager = 101, Group = Group, Leverage = 100, Min = 10, Max = 10000, MaxAllow = 5 } };
        }

        /// <summary>
        /// Polls up to 300 times at 100 ms, about 30 seconds, then asserts once more so a condition
        /// that never comes true fails the test.
        /// </summary>
        public static void Wait(Func<bool> Done)
        {
            for (int i = 0; i < 300 && !Done(); i++)
                Thread.Sleep(100);
            Assert.True(Done());
        }

        /// <summary>
        /// Runs one SQL query on the test database through a connection that is opened and disposed
        /// on each call, returning the first column of the first row.
        /// </summary>
        public object Scalar(string Sql)
        {
            using (SqlConnection oConnection = new SqlConnection("Data Source=" + Db.DB.DataSource))
            {
                oConnection.Open();
                return new SqlCommand(Sql, oConnection).ExecuteScalar();
            }
        }
    }

    public class KycProfilesAndTradingAccountsTests : IClassFixture<KycProfilesAndTradingAccountsFixture>
    {
        /// <summary>
        /// Shared fixture, so the database and service live across every test in this class.
        /// </summary>
        private readonly KycProfilesAndTradingAccountsFixture F;
        private readonly Bravifen S;

        public KycProfilesAndTradingAccountsTests(KycProfilesAndTradingAccountsFixture oFixture)
        {
            F = oFixture;
            S = oFixture.Service;
        }

        /// <summary>
        /// Emails get six hex characters of a new Guid, so repeated names like Ann stay distinct in
        /// the shared database; the returned Profile is cast to int for the service calls.
        /// </summary>
        private int SignUp(string Name)
        {
            string Email = Name.ToLower() + "." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            return (int)S.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = Name, Email = Email, Phone = "555", Country = "IN" }).Profile;
        }

        // OPEN_ACCOUNT hands out the pool's next reserve account: wait until the worker has one ready.
        private void WaitPool()
        {
            // The test treats a reserve row with Status 1 as ready to hand out; TradingAccounts
            // expects Status 2 once an opening has gone through.
            KycProfilesAndTradingAccountsFixture.Wait(() => Convert.ToInt32(F.Scalar("select count(*) from tbl_Reserve_Account where Status = 1")) > 0);
        }

        /// <summary>
        /// Admin openings use CreatedBy 9 and a demo balance of 500, which TradingAccounts reads
        /// back from the reserve row; a zero MT4Account fails the test here.
        /// </summary>
        private MT_USER_CREDENTIALS Open(int Profile, int Plan, int Leverage, bool Admin = false)
        {
            WaitPool();
            TRX_OPEN_ACCOUNT oOpen = new TRX_OPEN_ACCOUNT { Profile = Profile, Plan = Plan, Leverage = Leverage, CreatedBy = Admin ? 9 : 0, Balance_DM = Admin ? 500 : 0 };
            MT_USER_CREDENTIALS oCreds = Admin ? S.OPEN_ACCOUNT_ADM(oOpen) : S.OPEN_ACCOUNT(oOpen);
            Assert.True(oCreds.MT4Account > 0);
            return oCreds;
        }

        /// <summary>
        /// Pads the values with three nulls and keeps the first three as Reserve1 to Reserve3, e.g.
        /// P(Hal, 9) gives Hal's ID, "9" and null.
        /// </summary>
        private static TRX_IN_PARAM P(params object[] Values)
        {
            string[] s = Values.Select(v => Convert.ToString(v)).Concat(new string[3]).ToArray();
            return new TRX_IN_PARAM { Reserve1 = s[0], Reserve2 = s[1], Reserve3 = s[2] };
        }

        [Fact]
        public void KycDocumentsAndBankDetails()
        {
            int Ann = SignUp("Ann"), Bob = SignUp("Bob");
            // Before any upload the document status is DISABLE; two uploads for Ann turn it to
            // ENABLE.
            Assert.Equal(ENABLE_DISABLE.DISABLE, S.GET_USER_KYC_DOC_STATUS(Ann));
            Assert.True(S.UPLOAD_KYC_DOC(new KYC_DOC { oKYC_DOC = new KYC_DOC_INFO { ProfileId = Ann, DocType = 1, Path = "/kyc/ann-id.png" } }).Result);
            Assert.True(S.UPLOAD_KYC_DOC(new KYC_DOC { oKYC_DOC = new KYC_DOC_INFO { ProfileId = Ann, DocType = 2, Path = "/kyc/ann-addr.png" } }).Result);
            Assert.True(S.UPLOAD_KYC_DOC(new KYC_DOC { oKYC_DOC = new KYC_DOC_INFO { ProfileId = Bob, DocType = 1, Path = "/kyc/bob-id.png" } }).Result);
            Assert.Equal(ENABLE_DISABLE.ENABLE, S.GET_USER_KYC_DOC_STATUS(Ann));

            KYC_DOC oKyc = S.GET_USER_KYC_INFO(new KYC_INFO { ProfileId = Ann });
            // Documents come back in upload order, ID first then address.
            Assert.Equal(new[] { "/kyc/ann-id.png", "/kyc/ann-addr.png" }, oKyc.lstDoc.Select(d => d.Path));
            Assert.Equal(KYC_STATUS.PENDING, oKyc.oKYC_DOC.oStatus);

            // the back office approves both of Ann's documents one by one, Bob's all at once
            foreach (KYC_DOC_INFO oDoc in oKyc.lstDoc)
                Assert.True(S.UPDATE_KYC_DOC_STATUS(new KYC_DOC_INFO { ProfileId = Ann, DocID = oDoc.DocID, oStatus = KYC_STATUS.APPROVED, Remarks = "ok" }).Result);
            // No DocID is given for Bob, so the rejection and its remark apply to all of his
            // documents.
            Assert.True(S.UPDATE_KYC_DOC_STATUS(new KYC_DOC_INFO { ProfileId = Bob, oStatus = KYC_STATUS.REJECTED, Remarks = "blurred" }).Result);
            // CreatedBy = 9 reads Ann's KYC as the back office; the overall status is APPROVED
            // once every document is.
            Assert.Equal(KYC_STATUS.APPROVED, S.GET_USER_KYC_INFO(new KYC_INFO { ProfileId = Ann, CreatedBy = 9 }).oKYC_DOC.oStatus);
            KYC_DOC oBob = S.GET_USER_KYC_INFO(new KYC_INFO { ProfileId = Bob });
            Assert.Equal(KYC_STATUS.REJECTED, oBob.oKYC_DOC.oStatus);
            Assert.Equal("blurred", oBob.oKYC_DOC.Remarks);
            // Status_KYC is compared as an int because it is not declared as KYC_STATUS.
            Assert.Equal((int)KYC_STATUS.REJECTED, (int)S.GET_USER_INFO(Bob).Status_KYC);

            // bank details: the KYC form (ADD_USER_BANK) and the client's bank list (ADD_USER_BNK) share tbl_User_BNK
            Assert.True(S.ADD_USER_BANK(new KYC_BANK_INFO { ProfileId = Ann, Account = "111", Account_Name = "Ann", Bank_Name = "SBI", BankAddr = "Delhi", IBAN_IFSC = "SBIN1", SWIFT = "SW1" }).Result);
            // ADD_USER_BNK carries bank name, address, IFSC, SWIFT and holder name in Reserve1 to
            // Reserve5.
            Assert.True(S.ADD_USER_BNK(new PG_MRCT_CONFIG { UserID = Ann, Account = "222", Reserve1 = "HDFC", Reserve2 = "Pune", Reserve3 = "HDFC1", Reserve4 = "SW2", Reserve5 = "Ann B" }).Result);
            Assert.True(S.ADD_USER_BNK(new PG_MRCT_CONFIG { UserID = Bob, Account = "333", Reserve1 = "ICICI" }).Result);
            // GET_USER_BANK is expected to report the later row, 222 at HDFC, while both exist.
            Assert.Equal("HDFC", S.GET_USER_BANK("", Ann).Bank_Name);
            Assert.Equal(new[] { "111", "222" }, S.GET_USER_BNK(new CMT_MERCHANT_INFO_REQ { UserID = Ann }).Select(b => b.Account));
            // The KYC-form row shows its Bank_Name in Reserve1 when read through the bank list.
            Assert.Equal("SBI", S.GET_USER_BNK(new CMT_MERCHANT_INFO_REQ { UserID = Ann })[0].Reserve1);
            // The admin list (CreatedBy 9) spans profiles, so Bob's row appears.
            Assert.Contains(S.GET_USER_BNK_ADM(new CMT_MERCHANT_INFO_REQ { CreatedBy = 9 }), b => b.UserID == Bob && b.Account == "333");

            Assert.True(S.DELETE_USER_BNK(new TRX_IN_PARAM { Reserve1 = Ann.ToString(), Reserve2 = "222" }).Result);
            // Account 111 belongs to Ann, so deleting it under Bob's profile fails and leaves it
            // in place.
            Assert.False(S.DELETE_USER_BNK(new TRX_IN_PARAM { Reserve1 = Bob.ToString(), Reserve2 = "111" }).Result);
            Assert.Equal(new[] { "111" }, S.GET_USER_BNK(new CMT_MERCHANT_INFO_REQ { UserID = Ann }).Select(b => b.Account));
            // With 222 deleted, GET_USER_BANK falls back to the remaining KYC-form row.
            Assert.Equal("SBI", S.GET_USER_BANK("", Ann).Bank_Name);
        }

        [Fact]
        public void KycRulesAndMistakes()
        {
            int Cat = SignUp("Cat");
            KYC_DOC Upload(string Path) => new KYC_DOC { oKYC_DOC = new KYC_DOC_INFO { ProfileId = Cat, DocType = 1, Path = Path } };
            // A null request, an unknown profile and a blank path each fail before anything is
            // stored.
            Assert.False(S.UPLOAD_KYC_DOC(null).Result);
            Assert.False(S.UPLOAD_KYC_DOC(new KYC_DOC { oKYC_DOC = new KYC_DOC_INFO { ProfileId = 99999, DocType = 1, Path = "/x" } }).Result);
            Assert.False(S.UPLOAD_KYC_DOC(Upload(" ")).Result);
            Assert.True(S.UPLOAD_KYC_DOC(Upload("/kyc/old.png")).Result);
            // Single() holds because only one document of type 1 exists for Cat so far.
            int DocID = S.GET_USER_KYC_INFO(new KYC_INFO { ProfileId = Cat }).lstDoc.Single().DocID;
            // A single document's RE_KYC_SUBMIT status is carried onto the profile's KYC status.
            Assert.True(S.UPDATE_KYC_DOC_STATUS(new KYC_DOC_INFO { ProfileId = Cat, DocID = DocID, oStatus = KYC_STATUS.RE_KYC_SUBMIT, Remarks = "again" }).Result);
            Assert.Equal((int)KYC_STATUS.RE_KYC_SUBMIT, (int)S.GET_USER_INFO(Cat).Status_KYC);

            // a new upload of the same type replaces the document and puts the profile back to pending
            Assert.True(S.UPLOAD_KYC_DOC(Upload("/kyc/new.png")).Result);
            KYC_DOC_INFO oDoc = S.GET_USER_KYC_INFO(new KYC_INFO { ProfileId = Cat }).lstDoc.Single();
            Assert.Equal(("/kyc/new.png", KYC_STATUS.PENDING), (oDoc.Path, oDoc.oStatus));
            Assert.Equal((int)KYC_STATUS.PENDING, (int)S.GET_USER_INFO(Cat).Status_KYC);

            // An unknown DocID and an undefined status value 9 are both refused.
            Assert.False(S.UPDATE_KYC_DOC_STATUS(new KYC_DOC_INFO { ProfileId = Cat, DocID = DocID + 1000, oStatus = KYC_STATUS.APPROVED }).Result);
            Assert.False(S.UPDATE_KYC_DOC_STATUS(new KYC_DOC_INFO { ProfileId = Cat, oStatus = (KYC_STATUS)9 }).Result);
            // An unknown profile yields an empty record with ProfileId 0 instead of an error, and
            // so does a profile with no bank row.
            Assert.Equal(0, S.GET_USER_KYC_INFO(new KYC_INFO { ProfileId = 99999 }).oKYC_DOC.ProfileId);
            Assert.False(S.ADD_USER_BANK(new KYC_BANK_INFO { ProfileId = 99999, Account = "1" }).Result);
            Assert.Equal(0, S.GET_USER_BANK("", Cat).ProfileId);
        }

        [Fact]
        public void BackOfficeProfilesSearchAndImport()
        {
            // The tag goes into names and emails so the filters below match only this test's
            // profiles in the shared database.
            string Tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            int Dora = (int)S.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Dora" + Tag, Email = "dora@" + Tag + ".org", Phone = "1", Country = "IN" }).Profile;
            int Eli = (int)S.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Eli" + Tag, Email = "eli@" + Tag + ".org", Phone = "2", Country = "IN" }).Profile;
            // Approves Eli with no DocID and no uploaded documents; the result is not checked,
            // only its effect on the filters.
            S.UPDATE_KYC_DOC_STATUS(new KYC_DOC_INFO { ProfileId = Eli, oStatus = KYC_STATUS.APPROVED });
            // Filter spans a wide date range, starts at item 1 with up to 50 rows, and passes the
            // status selector in Reserve1.
            FILTER_INFO Filter(string Type, FILTER_TYPE oType, string Value) =>
                new FILTER_INFO { dtFrom = "2020-01-01", dtTo = "2099-01-01", Initial = 1, MaxCount = 50, Reserve1 = Type, oType = oType, Value = Value };

            TRX_PROFILE_ALL oAll = S.GET_ADM__PROFILES(Filter("0", FILTER_TYPE.EMAIL_FILTER, Tag));
            Assert.Equal(new[] { Dora, Eli }, oAll.lstProfile.Select(p => p.Profile).OrderBy(p => p));
            Assert.Equal(2, oAll.Count);
            // Users split into approved and pending only, e.g. Eli approved plus Dora pending.
            Assert.Equal(oAll.TotalUsers, oAll.TotalApprove + oAll.TotalPending);
            // Selector "2" gives only approved Eli and "3" only pending Dora, on either profile
            // listing.
            Assert.Equal(new[] { Eli }, S.GET_ADM__PROFILES(Filter("2", FILTER_TYPE.EMAIL_FILTER, Tag)).lstProfile.Select(p => p.Profile));
            Assert.Equal(new[] { Dora }, S.GET_ADM_PROFILES_v2(Filter("3", FILTER_TYPE.FIRST_OR_EMAIL_FILTER, Tag)).lstProfile.Select(p => p.Profile));
            Assert.Equal("dora@" + Tag + ".org", S.GET_ADM_PROFILES_v2(Filter("0", FILTER_TYPE.NAME_FILTER, "Dora" + Tag)).lstProfile.Single().Email);
            // A null filter gives an empty list.
            Assert.Empty(S.GET_ADM__PROFILES(null).lstProfile);
            // a partner with no clients yet sees none, in the list and in the counts
            Assert.True(S.ADD_PARTNER(new TRX_PARTNER_ADD { oPartner = new TRX_PARTNER_ADD_IN { Name = "Pat", Email = "pat@" + Tag + ".org" } }).Result);
            FILTER_INFO oPat = Filter("0", FILTER_TYPE.NOTHING, "");
            // The partner's ExecID, looked up by its unique email, limits the listing to that
            // partner's clients.
            oPat.ExecID = S.GET_PARTNERS(new TRX_IN_PARAM()).Single(p => p.oPartner.Email == "pat@" + Tag + ".org").oPartner.ExecID;
            TRX_PROFILE_ALL oNone = S.GET_ADM_PROFILES_v2(oPat);
            Assert.Equal((0, 0, 0), (oNone.lstProfile.Count, oNone.Count, oNone.TotalUsers));

            // The email search ignores case, and an unmatched email returns 0.
            Assert.Equal(Eli, S.SEARCH_USERS_BYEMAIL(new MXGNx_IN_PARAM { Reserve1 = "ELI@" + Tag + ".org" }).Result);
            Assert.Equal(0, S.SEARCH_USERS_BYEMAIL(new MXGNx_IN_PARAM { Reserve1 = "nobody@" + Tag + ".org" }).Result);
            List<TRX_WLT_FILTER_USER> lstWlt = S.SEARCH_WLT_PROFILES(new TRX_IN_PARAM { Reserve1 = Tag });
            Assert.Equal(new long[] { Dora, Eli }, lstWlt.Select(w => w.Profile).OrderBy(p => p));
            // The wallet search also matches an account number, here Dora's as returned by the tag
            // search.
            Assert.Equal(Dora, S.SEARCH_WLT_PROFILES(new TRX_IN_PARAM { Reserve1 = lstWlt.First(w => w.Profile == Dora).Account }).Single().Profile);

            // accounts the dealer opened on MT5 outside the CRM: one client with two accounts in the packages' groups
            string Fay = "fay@" + Tag + ".org";
            long Acc1 = 800001, Acc2 = 800002;
            // Both accounts share Fay's email, so the import puts them on one profile.
            F.Dealer.ADD_USER_BASIC(new MT_USER_INFO_BASIC { MTAccount = Acc1, ManagerIndex = 5, GroupName = "real\\std", First = "Fay", EmailID = Fay });
            F.Dealer.ADD_USER_BASIC(new MT_USER_INFO_BASIC { MTAccount = Acc2, ManagerIndex = 5, GroupName = "real\\pro", First = "Fay", EmailID = Fay });
            // The import reports two accounts; group real\std maps to plan 1 and real\pro to plan
            // 2.
            Assert.Equal(2, S.IMPORT_USERS_RPT().Result);
            int Profile = S.SEARCH_USERS_BYEMAIL(new MXGNx_IN_PARAM { Reserve1 = Fay }).Result;
            Assert.Equal(new[] { (Acc1, 1), (Acc2, 2) }, S.GET_PROFILE_ACCOUNT(P(Profile)).Select(a => (a.Account, a.PlanID)).OrderBy(a => a.Item1));
            // Running the import again adds nothing, as both accounts are already linked.
            Assert.Equal(0, S.IMPORT_USERS_RPT().Result);
        }

        [Fact]
        public void TradingAccounts()
        {
            int Gus = SignUp("Gus"), Hal = SignUp("Hal");
            // Gus opens as a client on plan 1 at leverage 300, Hal as an admin on plan 2 at
            // leverage 200.
            MT_USER_CREDENTIALS oGus = Open(Gus, 1, 300);
            MT_USER_CREDENTIALS oHal = Open(Hal, 2, 200, true);
            // the worker finishes the opening on MT5 (name, leverage, group, demo balance) from the reserve row
            Assert.Equal(2, Convert.ToInt32(F.Scalar("select Status from tbl_Reserve_Account where Account = " + oGus.MT4Account)));
            // Reads plan, leverage and balance from Hal's reserve row as one string, e.g. "2 200
            // 500".
            Assert.Equal("2 200 500", F.Scalar("select PlanID || ' ' || Leverage || ' ' || CAST(Balance AS INTEGER) from tbl_Reserve_Account where Account = " + oHal.MT4Account));
            // The master password the CRM returned works on MT5 through the dealer's manager.
            Assert.True(F.Dealer.VERIFY_ACCOUNT(oGus.MT4Account, oGus.Master_Pwd, 5).Result);

            TRX_PROFILE_ACCOUNT oAcc = S.GET_PROFILE_ACCOUNT(P(Gus)).Single();
            Assert.Equal((oGus.MT4Account, 1, "Standard", ENABLE_DISABLE.ENABLE), (oAcc.Account, oAcc.PlanID, oAcc.Plan, oAcc.sTrade));
            // P(Hal, 9) puts 9 in Reserve2 as the admin ID for the admin account listing.
            Assert.Equal(oHal.MT4Account, S.GET_ADM_PROFILE_ACCOUNT(P(Hal, 9)).Single().Account);

            Assert.True(S.UPDATE_ACCOUNT_STATUS(new ACCOUNT_STATUS { ProfileID = Gus, Account = oGus.MT4Account, sTrade = ENABLE_DISABLE.DISABLE, sDept = ENABLE_DISABLE.ENABLE, sWDraw = ENABLE_DISABLE.DISABLE, sAccount = ENABLE_DISABLE.ENABLE }).Result);
            // Trading and withdrawals were disabled while deposits and the account stay enabled.
            Assert.Equal((ENABLE_DISABLE.DISABLE, ENABLE_DISABLE.DISABLE), S.GET_PROFILE_ACCOUNT(P(Gus)).Select(a => (a.sTrade, a.sWDraw)).Single());

            // Reserve2 picks the password: 1 for master, 2 for investor.
            Assert.True(S.CHANGE_ACCOUNT_PWD(P(oGus.MT4Account, 1, "Mast3r#1")).Result);
            Assert.True(S.CHANGE_ACCOUNT_PWD(P(oGus.MT4Account, 2, "Inv3st#1")).Result);
            // CHANGE_ACCT_PWD on manager 101 returns the new password as its result string.
            Assert.Equal("Inv3st#2", S.CHANGE_ACCT_PWD(oHal.MT4Account, "Inv3st#2", 2, 101).Result);
            Assert.True(F.Dealer.VERIFY_ACCOUNT(oGus.MT4Account, "Mast3r#1", 5).Result);

            Assert.True(S.CHANGE_CLIENT_PLAN(P(oGus.MT4Account, 2)).Result);
            // Hal goes to plan 1 through the admin call and back to plan 2 through
            // CHANGE_CLIENT_PLAN_IN, which the plan check further on relies on.
            Assert.True(S.CHANGE_CLIENT_PLAN_ADM(P(oHal.MT4Account, 1, 9)).Result);
            Assert.True(S.CHANGE_CLIENT_PLAN_IN(oHal.MT4Account, 2).Result);
            // A plan change moves the account into the package's MT5 group, so MT5 shows real\pro.
            Assert.Equal("real\\pro", F.Dealer.GET_USER_INFO(oGus.MT4Account, 5).GroupName);
            Assert.Equal("Pro", S.GET_PROFILE_ACCOUNT(P(Gus)).Single().Plan);

            Assert.True(S.CHANGE_ACCOUNT_LEVERAGE(P(oGus.MT4Account, 500)).Result);
            Assert.True(S.CHANGE_ACCOUNT_LEVERAGE_ADM(P(oHal.MT4Account, 50, 9)).Result);
            Assert.Equal(500, S.GET_PROFILE_ACCOUNT(P(Gus)).Single().Leverage);
            // Leverage changes show in the client and admin listings, 500 for Gus and 50 for Hal.
            Assert.Equal(50, S.GET_ADM_PROFILE_ACCOUNT(P(Hal, 9)).Single().Leverage);

            // a client brings an MT5 account the dealer opened: verified by its master password
            MT_USER_CREDENTIALS oOwn = F.Dealer.ADD_USER_BASIC(new MT_USER_INFO_BASIC { MTAccount = 700001, ManagerIndex = 5, GroupName = "real\\std", First = "Gus" });
            F.Dealer.ADD_USER_BASIC(new MT_USER_INFO_BASIC { MTAccount = 700002, ManagerIndex = 5, GroupName = "real\\pro", First = "Hal" });
            // The client route proves ownership with the account's master password; the admin
            // route below needs none.
            Assert.True(S.CONFIGURE_USER_ACCOUNT(new TRX_CFG_ACCOUNT { Profile = Gus, Account = 700001, Password = oOwn.Master_Pwd, PlanID = 1 }).Result);
            Assert.True(S.CONFIGURE_USER_ACCOUNT_ADM(new TRX_CFG_ACCOUNT { Profile = Hal, Account = 700002, PlanID = 2 }).Result);
            // Configured accounts list after the opened one, in the order added.
            Assert.Equal(new long[] { oGus.MT4Account, 700001 }, S.GET_PROFILE_ACCOUNT(P(Gus)).Select(a => a.Account));
            // Both of Hal's accounts sit on plan 2: the opened one after the plan changes and the
            // configured one by PlanID.
            Assert.Equal(new[] { 2, 2 }, S.GET_ADM_PROFILE_ACCOUNT(P(Hal, 9)).Select(a => a.PlanID));

            // the API sign-up: a profile, approved, with an account in the default package
            WaitPool();
            MT_USER_CREDENTIALS oApi = S.a_MAKE_SIGNUP(new TRX_API_SIGNUP { Name = "Ivy", Email = "ivy@example.com", Phone = "9", Country = "IN", Leverage = 100 });
            Assert.True(oApi.MT4Account > 0);
            int Ivy = S.SEARCH_USERS_BYEMAIL(new MXGNx_IN_PARAM { Reserve1 = "ivy@example.com" }).Result;
            // The API sign-up gives an approved login and KYC stage 6 without documents.
            Assert.Equal((STATUS.APPROVED, 6), (S.GET_USER_INFO(Ivy).Status_Login, S.GET_USER_INFO(Ivy).KYC_Stage));
            // No plan is passed, so the account lands in plan 1, Standard, with a zero balance.
            Assert.Equal(1, S.GET_PROFILE_ACCOUNT(P(Ivy)).Single().PlanID);
            Assert.Equal(0.0, S.a_GET_ACCOUNT_INFO(new TRX_ACCOUNT_INFO { Account = oApi.MT4Account }).Balance);
            WaitPool();
            Assert.True(S.a_CREATE_ACCOUNT(new TRX_API_SIGNUP { First = "Jon", Email = "jon@example.com", Leverage = 100 }).MT4Account > 0);

            // Deleting the account removes it from the profile and from MT5, which then reports
            // MT_RET_ERR_NOTFOUND.
            Assert.True(S.DELETE_ACCOUNT(new MQ_MGR_DATA_REQ_BY_ID_MID { Account = oApi.MT4Account }).Result);
            Assert.Empty(S.GET_PROFILE_ACCOUNT(P(Ivy)));
            Assert.StartsWith("MT_RET_ERR_NOTFOUND", S.GET_ACCOUNT_INFO(oApi.MT4Account).ERR_MSG);
        }

        [Fact]
        public void AccountMistakes()
        {
            int Kim = SignUp("Kim");
            // Unknown plan 77, unknown profile 99999 and a null admin request all return
            // MT4Account 0 without opening.
            Assert.Equal(0, S.OPEN_ACCOUNT(new TRX_OPEN_ACCOUNT { Profile = Kim, Plan = 77, Leverage = 100 }).MT4Account);
            Assert.Equal(0, S.OPEN_ACCOUNT(new TRX_OPEN_ACCOUNT { Profile = 99999, Plan = 1, Leverage = 100 }).MT4Account);
            Assert.Equal(0, S.OPEN_ACCOUNT_ADM(null).MT4Account);
            long Acc = Open(Kim, 1, 100).MT4Account;

            // A wrong master password is refused with this message.
            Assert.Equal("Failed to verify account", S.CONFIGURE_USER_ACCOUNT(new TRX_CFG_ACCOUNT { Profile = Kim, Account = Acc, Password = "wrong", PlanID = 1 }).MSG_USER);
            // Kim's opened account is already linked, so the admin route fails with this message,
            // trailing space included.
            Assert.Equal("Failed to add account ", S.CONFIGURE_USER_ACCOUNT_ADM(new TRX_CFG_ACCOUNT { Profile = Kim, Account = Acc, PlanID = 1 }).MSG_USER);
            Assert.False(S.CONFIGURE_USER_ACCOUNT_ADM(new TRX_CFG_ACCOUNT { Profile = Kim, Account = Acc + 1, PlanID = 77 }).Result);
            // The status change fails when the account does not belong to the given profile.
            Assert.False(S.UPDATE_ACCOUNT_STATUS(new ACCOUNT_STATUS { ProfileID = Kim + 1, Account = Acc }).Result);

            // Account 4242 was never opened, so calls on it fail with "Invalid account " or a
            // failure text.
            Assert.Equal("Invalid account ", S.CHANGE_ACCOUNT_PWD(P(4242, 1, "x")).MSG_USER);
            // An empty new password is refused.
            Assert.False(S.CHANGE_ACCOUNT_PWD(P(Acc, 1, "")).Result);
            Assert.Equal("Failed to change master password", S.CHANGE_ACCT_PWD(4242, "Mast3r#1", 1, 101).Result);
            Assert.False(S.CHANGE_CLIENT_PLAN(P(Acc, 77)).Result);
            Assert.Equal("Invalid account ", S.CHANGE_CLIENT_PLAN_IN(4242, 1).MSG_USER);
            Assert.False(S.CHANGE_ACCOUNT_LEVERAGE(P(Acc, 0)).Result);
            Assert.Equal("Invalid account ", S.CHANGE_ACCOUNT_LEVERAGE_ADM(P(4242, 100, 9)).MSG_USER);
            // None of the failed plan changes altered Kim's plan, which stays at 1.
            Assert.Equal(1, S.GET_PROFILE_ACCOUNT(P(Kim)).Single().PlanID);

            Assert.False(S.DELETE_ACCOUNT(new MQ_MGR_DATA_REQ_BY_ID_MID { Account = 4242 }).Result);
            // P("") sends an empty profile ID, which gives an empty list.
            Assert.Empty(S.GET_PROFILE_ACCOUNT(P("")));
        }

        [Fact]
        public void AccountMoneyAndHistory()
        {
            int Lea = SignUp("Lea"), Max = SignUp("Max");
            long A = Open(Lea, 1, 100).MT4Account, B = Open(Max, 2, 100).MT4Account;
            // Balances end at 1000 - 300 = 700 for A and 250.5 + 100 - 50.5 = 300 for B.
            Assert.True(S.MAKE_DEPOIST_BALANCE(A, 1000, "dep A", 0).Ticket > 0);
            Assert.True(S.MAKE_DEPOIST_BALANCE(B, 250.5, "dep B", 0).Ticket > 0);
            Assert.True(S.MAKE_WITHDRAW_BALANCE(A, 300, "wd A", 0).Ticket > 0);
            Assert.True(S.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = B, Amt = 100, Comm = "api dep" }).Ticket > 0);
            Assert.True(S.a_USER_TRANS_WDRAW(new TRX_API_DW_TRANS { Account = B, Amt = 50.5, Comm = "api wd" }).Ticket > 0);

            Assert.Equal(700.0, S.GET_ACCOUNT_INFO(A).Balance);
            Assert.Equal(300.0, S.GET_PROFILE_ACCOUNT(P(Max)).Single().oAccount.Balance);
            CLOSED_ALL oHistA = S.GET_CLOSED_ALL(A, "", "", 0);
            // A's history totals deposits and withdrawals separately, with deals in the order
            // made.
            Assert.Equal((1000.0, 300.0), (oHistA.Deposit, oHistA.Withdraw));
            Assert.Equal(new[] { "dep A", "wd A" }, oHistA.lstDeals.Select(d => d.Comment));
            CLOSED_ALL oHistB = S.a_GET_POSITION_HISTORY(B, "2020-01-01 00:00:00", "2099-01-01 00:00:00");
            // Withdrawals appear as negative Profit on the deals, e.g. -50.5.
            Assert.Equal(new[] { 250.5, 100.0, -50.5 }, oHistB.lstDeals.Select(d => d.Profit));
            // The manager's history for login A on manager 101 lists the same tickets as the
            // client history.
            Assert.Equal(oHistA.lstDeals.Select(d => d.Ticket), S.GET_MGR_POS_USERID_HIS(new MQ_ADM_POD_PARAM { Login = A, ManagerIndex = 101 }).lstDeals.Select(d => d.Ticket));
            // Balance operations open no positions, so A has none.
            Assert.Empty(S.GET_OPENED_BY_USER(A, 101).lstPositions);
        }

        [Fact]
        public void MoneyMistakes()
        {
            long A = Open(SignUp("Ned"), 1, 100).MT4Account;
            // A fresh account has no balance, so a withdrawal of 10 gets no ticket, and so does a
            // deposit to an unknown account.
            Assert.Equal(0, S.MAKE_WITHDRAW_BALANCE(A, 10, "no money", 0).Ticket);
            Assert.Equal(0, S.MAKE_DEPOIST_BALANCE(4242, 10, "unknown", 0).Ticket);
            // The API deposit reports an unknown account in ERR_MSG and a null request with ticket
            // 0.
            Assert.Equal("No such account exists ", S.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = 4242, Amt = 10 }).ERR_MSG);
            Assert.Equal(0, S.a_USER_TRANS_DEPOSIT(null).Ticket);
            // a withdrawal MT5 refuses is queued for the worker to try again
            Assert.Equal(0, S.a_USER_TRANS_WDRAW(new TRX_API_DW_TRANS { Account = A, Amt = 5000, Comm = "retry" }).Ticket);
            // The queued row is Type 2, Status 1, for the full 5000 on account A.
            Assert.Equal(5000.0, Convert.ToDouble(F.Scalar("select Amount from tbl_Reserve_Finance where Type = 2 and Status = 1 and Account = " + A)));
            // An unparseable date, manager index 7 (never added) and unknown account 4242 each set
            // ERR_MSG.
            Assert.NotNull(S.a_GET_POSITION_HISTORY(A, "not a date", "").ERR_MSG);
            Assert.NotNull(S.GET_MGR_POS_USERID_HIS(new MQ_ADM_POD_PARAM { Login = A, ManagerIndex = 7 }).ERR_MSG);
            Assert.NotNull(S.GET_OPENED_BY_USER(4242, 101).ERR_MSG);
        }
    }
}
