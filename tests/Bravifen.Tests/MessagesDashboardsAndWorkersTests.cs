/*
 * Integration tests that start the Bravifen service on a test database, sometimes more than once
 * so that a later start loads what an earlier one saved. They drive the service through its public
 * calls and check the results through further calls, direct SQL reads and the service log.
 * ServiceSetup holds the shared steps: Configure adds a manager, a package and two clients through
 * a first start and returns a second start. Open polls the reserve pool until it hands out an
 * account, and Until polls any condition that background workers make true later. Class fixtures
 * build one service per test class, so tests in a class share its profiles, accounts and tables.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using StructCRMLib;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    // What the tests share: a database, the services started on it, and the calls that set one up.
    public static class ServiceSetup
    {
        /// <summary>
        /// Polls fnDone every 250 ms until it returns true or nSeconds have passed, then asserts on
        /// the last result. The condition is evaluated before the clock is checked, so it runs at
        /// least once even with nSeconds 0, and a true result that arrives at the deadline still
        /// passes. Conditions may assign captured variables, which lets callers keep the value that
        /// satisfied them, as Open and the dashboard test do.
        /// </summary>
        public static void Until(Func<bool> fnDone, int nSeconds = 15)
        {
            DateTime dtEnd = DateTime.UtcNow.AddSeconds(nSeconds);
            bool bDone;
            while (!(bDone = fnDone()) && DateTime.UtcNow < dtEnd)
                Thread.Sleep(250);
            Assert.True(bDone, "not done within " + nSeconds + " s");
        }

        // A manager 101, a package in group real\std on it and two clients; then the restart that loads them.
        public static Bravifen Configure(TestDb oDb, string sServer, bool bAdmin, Action<Bravifen> fnBefore)
        {
            // The first start only writes the setup to the database; the instance returned at the
            // end comes from a second Start on the same database, so the manager, the package and
            // whatever fnBefore adds are loaded at start.
            Bravifen oFirst = oDb.Start();
            Assert.True(oFirst.ADD_CRM_MANAGER(new TRX_MANAGER { ManagerIndex = 101, ManagerID = 1001, Password = "pw", Server = sServer }).Result);
            // The demo admin manager 102, with ManagerID 1002, is the one the routing test
            // addresses as Reserve2 "1002".
            if (bAdmin)
                Assert.True(oFirst.ADD_CRM_ADM_MANAGER(new TRX_MANAGER { ManagerIndex = 102, ManagerID = 1002, Password = "pw", Server = sServer, oDemo = DEMO_LIVE.DEMO }).Result);
            Assert.True(oFirst.ADD_CRM_PKG(new TRX_ACCOUNT_PKG_ADD { oPkg = new TRX_ACCOUNT_PKG { Pkg = "Std", AccountType = 1, Manager = 101, Group = "real\\std", Leverage = 100, Min = 10, Max = 100000, MaxAllow = 5 } }).Result);
            // Profile numbers 1 and 2 are asserted, so Configure needs a database with no earlier
            // sign-ups; the tests then address these clients by those numbers.
            Assert.Equal(1, oFirst.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Ann", Email = "ann@example.com", Phone = "555", Country = "IN" }).Profile);
            Assert.Equal(2, oFirst.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Bob", Email = "bob@example.com", Phone = "556", Country = "IN" }).Profile);
            // fnBefore runs on the first instance, so what it adds is already saved when the
            // second start loads.
            fnBefore?.Invoke(oFirst);
            return oDb.Start();
        }

        // An account from the reserve pool, which the pool worker fills at start, one every 2 s.
        public static long Open(Bravifen oService, int nProfile, int nLeverage)
        {
            long nAccount = 0;
            // MT4Account stays 0 while the pool has no free account, so the call is repeated until
            // it returns a positive number; 25 s leaves room for several rounds of the pool's
            // fill.
            Until(() => (nAccount = oService.OPEN_ACCOUNT(new TRX_OPEN_ACCOUNT { Profile = nProfile, Plan = 1, Leverage = nLeverage }).MT4Account) > 0, 25);
            return nAccount;
        }

        /// <summary>
        /// Lists the profile's accounts, with the profile number passed as text in Reserve1, and
        /// picks the one numbered nAccount; Single throws if that account is missing or listed
        /// twice.
        /// </summary>
        public static TRX_PROFILE_ACCOUNT Account(Bravifen oService, int nProfile, long nAccount)
        {
            return oService.GET_PROFILE_ACCOUNT(new TRX_IN_PARAM { Reserve1 = nProfile.ToString() }).Single(a => a.Account == nAccount);
        }

        public static object Scalar(TestDb oDb, string sSql, params object[] aValues)
        {
            using (SqlConnection oConnection = new SqlConnection("Data Source=" + System.IO.Path.Combine(oDb.Folder, "test.db")))
            {
                oConnection.Open();
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    for (int i = 0; i < aValues.Length; i++)
                        cmd.Parameters.Add("@p" + i, aValues[i]);
                    return cmd.ExecuteScalar();
                }
            }
        }
    }

    // Started for a demo admin manager (102) and restarted, with two dynamic spread rules added before the restart.
    public class MessagesDashboardsSpreadsAndRoutingService
    {
        public readonly TestDb Db = new TestDb(false);
        public readonly Bravifen Service;

        /// <summary>
        /// xUnit builds this once for MessagesDashboardsSpreadsAndRoutingTests, so every test of
        /// that class reads the same restarted service and database.
        /// </summary>
        public MessagesDashboardsSpreadsAndRoutingService()
        {
            // The rules' windows are times of the UTC day: the one that covers the day ends at 23:59.
            while (DateTime.UtcNow.TimeOfDay > new TimeSpan(23, 58, 0))
                Thread.Sleep(1000);
            // The second rule's window starts two hours from now and ends three hours from now, so
            // it never covers the current time. At 10:15 UTC it runs from 12:15 to 13:15, and at
            // 22:30 it runs from 00:30 to 01:30. Seconds are set to 00 to match the HH:mm:ss form
            // the rules use.
            string sLater = DateTime.UtcNow.AddHours(2).ToString("HH:mm:00"), sLater2 = DateTime.UtcNow.AddHours(3).ToString("HH:mm:00");
            Service = ServiceSetup.Configure(Db, "mt5-spreads", true, o =>
            {
                // The EURUSD rule, created by 7, covers the whole day and is expected to be active
                // after the restart; the XAUUSD rule, created by 8, is expected to stay disabled.
                Assert.True(o.ADD_PGX_DYNAMIC_SPREAD(new PGX_DYNAMIC_SPREAD_ADD { oInfo = new PGX_DYNAMIC_SPREAD { CreatedBy = 7, dtFrom = "00:00:00", dtTo = "23:59:00", Spread = 25, Symbol = "EURUSD", Group = "real\\std" } }).Result);
                Assert.True(o.ADD_PGX_DYNAMIC_SPREAD(new PGX_DYNAMIC_SPREAD_ADD { oInfo = new PGX_DYNAMIC_SPREAD { CreatedBy = 8, dtFrom = sLater, dtTo = sLater2, Spread = 40, Symbol = "XAUUSD", Group = "real\\std" } }).Result);
            });
        }
    }

    /// <summary>
    /// Takes the fixture through xUnit's class fixture, so all tests of the class run against one
    /// service and its shared profiles 1 and 2.
    /// </summary>
    public class MessagesDashboardsSpreadsAndRoutingTests : IClassFixture<MessagesDashboardsSpreadsAndRoutingService>
    {
        private readonly MessagesDashboardsSpreadsAndRoutingService oFix;
        private Bravifen S { get { return oFix.Service; } }

        public MessagesDashboardsSpreadsAndRoutingTests(MessagesDashboardsSpreadsAndRoutingService oFix)
        {
            this.oFix = oFix;
        }

        [Fact]
        public void MessageCenterStoresMessagesThatClientsReadAndMark()
        {
            // ProfileId 1 addresses the message to the first client only; ProfileId 0 below
            // reaches both profiles, as the read checks show.
            Assert.True(S.ADD_EDIT_MESSAGE_CENTER(new MXGNx_INFO { CreatedBy = 7, ProfileId = 1, Title = "KYC", Message = "Upload your ID" }).Result);
            Assert.True(S.ADD_EDIT_MESSAGE_CENTER(new MXGNx_INFO { CreatedBy = 7, ProfileId = 0, Title = "Holiday", Message = "Closed Friday" }).Result);
            // The ids are looked up by text because the add calls return only a success flag.
            // Reserve1 empty lists the message addressed to all, and Reserve1 "1" lists the first
            // client's message.
            int nAll = S.GET_ADM_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve1 = "" }).lstMessage.Single(m => m.Message == "Closed Friday").MessageID;
            int nAnn = S.GET_ADM_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve1 = "1" }).lstMessage.Single(m => m.Message == "Upload your ID").MessageID;

            Assert.Equal("KYC", S.GET_ADMIN_MESSAGE(new MXGNx_IN_PARAM { Reserve1 = nAnn.ToString() }).Title);
            // The login list, keyed by the profile in Reserve4, shows a message addressed to
            // profile 1 to that profile only.
            Assert.Contains(S.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "1" }), m => m.MessageID == nAnn);
            Assert.DoesNotContain(S.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "2" }), m => m.MessageID == nAnn);

            // Read marks are kept per profile: profile 2 marks the shared message, and profile 1
            // still sees it unread.
            Assert.True(S.UPDATE_USER_READ(new MXGNx_IN_PARAM { Reserve1 = nAll.ToString(), Reserve4 = "2" }).Result);
            Assert.True(S.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "2" }).Single(m => m.MessageID == nAll).Read);
            Assert.False(S.GET_LOGIN_PROFILE_MESSAGES(new MXGNx_IN_PARAM { Reserve4 = "1" }).Single(m => m.MessageID == nAll).Read);

            // An edit is unread again; a deleted message is gone.
            Assert.True(S.ADD_EDIT_MESSAGE_CENTER(new MXGNx_INFO { CreatedBy = 7, MessageID = nAll, ProfileId = 0, Title = "Holiday", Message = "Closed Monday" }).Result);
            MXGNx_INFO oEdited = S.GET_ADMIN_MESSAGE(new MXGNx_IN_PARAM { Reserve1 = nAll.ToString() });
            Assert.Equal("Closed Monday", oEdited.Message);
            Assert.False(oEdited.Read);
            Assert.True(S.DELETE_EDIT_MESSAGE(new MXGNx_IN_PARAM { Reserve1 = nAnn.ToString() }).Result);
            // A message that is not found comes back as an object with MessageID 0 rather than
            // null.
            Assert.Equal(0, S.GET_ADMIN_MESSAGE(new MXGNx_IN_PARAM { Reserve1 = nAnn.ToString() }).MessageID);

            // The mistakes its code checks for.
            Assert.False(S.ADD_EDIT_MESSAGE_CENTER(new MXGNx_INFO { CreatedBy = 7, ProfileId = 99, Message = "x" }).Result);
            Assert.False(S.ADD_EDIT_MESSAGE_CENTER(null).Result);
            // Marking or deleting the message already deleted fails, so both calls report false.
            Assert.False(S.UPDATE_USER_READ(new MXGNx_IN_PARAM { Reserve1 = nAnn.ToString(), Reserve4 = "2" }).Result);
            Assert.False(S.DELETE_EDIT_MESSAGE(new MXGNx_IN_PARAM { Reserve1 = nAnn.ToString() }).Result);
        }

        // The statistics service (the stand-in started with MT5) fills the tables from the accounts' deals; only this test moves money here.
        [Fact]
        public void DashboardsShowTheMoneyMovedOnTradingAccounts()
        {
            // Both accounts are opened at leverage 100, for profiles 1 and 2. The money moved is
            // 1500 and 750 in, and 200 out of the first account.
            long nA = ServiceSetup.Open(S, 1, 100), nB = ServiceSetup.Open(S, 2, 100);
            Assert.True(S.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = nA, Amt = 1500, Comm = "dep" }).Ticket > 0);
            Assert.True(S.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = nB, Amt = 750, Comm = "dep" }).Ticket > 0);
            Assert.True(S.a_USER_TRANS_WDRAW(new TRX_API_DW_TRANS { Account = nA, Amt = 200, Comm = "wd" }).Ticket > 0);
            DateTime dtDay = DateTime.UtcNow.Date;
            // Today's range runs from midnight UTC to the next midnight, in the form yyyy-MM-dd
            // HH:mm:ss.
            ADM_DSH_CONFIG oToday = new ADM_DSH_CONFIG { dtFrom = dtDay.ToString("yyyy-MM-dd HH:mm:ss"), dtTo = dtDay.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss") };
            ADM_STAT_DSH oDsh = null;
            // The statistics are filled in the background, so the test polls until the 200
            // withdrawal shows and keeps that reading for the checks below.
            ServiceSetup.Until(() => (oDsh = S.GET_ADM_STAT_DSH(oToday)).a_WDraw_All == 200);
            // 1500 + 750 = 2250 deposited across both accounts, shown in a single row for the day.
            Assert.Equal(2250, oDsh.a_Dept_All);
            ADM_STAT_DW oDw = Assert.Single(oDsh.lst_DW);
            Assert.Equal((2250, 200), (oDw.DP, oDw.WD));
            // A range with no activity gives no day rows at all, not a row of zeros.
            Assert.Empty(S.GET_ADM_STAT_DSH(new ADM_DSH_CONFIG { dtFrom = "2001-01-01", dtTo = "2001-01-02" }).lst_DW);

            CLNT_STAT_CHRT_ALL oChart = S.GET_CLNT_DSH_CHRT(new CLNT_STAT_FILTER { Account = nA });
            // The first account's balance is 1500 − 200 = 1300, and the chart holds a single day.
            Assert.Equal(1300, oChart.Bl);
            Assert.Equal(1300, Assert.Single(oChart.lstChart).Bi);

            List<TRX_STAT_PERFORMER> lstTop = S.GET_RISK_MANAGER_PERFORMER(new TRX_PERFORMER_GET { oType = TRX_STAT_PERFORM_TYPE.Deposit, Cnt = 2 });
            // Top depositors come in descending order of amount, each with a snapshot of its
            // client that carries the e-mail.
            Assert.Equal(new[] { (nA, 1500.0), (nB, 750.0) }, lstTop.Select(p => (p.Account, p.Value1)));
            Assert.Equal("ann@example.com", lstTop[0].oUserSnap.Email);
            // The daily ranking takes the day as yyyy-MM-dd and gives the same order.
            TRX_STAT_PERFORM_DAILY oDaily = S.GET_RISK_MANAGER_PERFORMER_DAILY(new TRX_PERFORMER_GET { oType = TRX_STAT_PERFORM_TYPE.Deposit, dtTm = dtDay.ToString("yyyy-MM-dd"), Cnt = 2 });
            Assert.Equal(new[] { nA, nB }, oDaily.lPerform.Select(p => p.Account));
            // A null filter yields an empty list rather than an exception.
            Assert.Empty(S.GET_RISK_MANAGER_PERFORMER(null));

            ADM_STAT_DSH_v2 oV2 = S.GET_ADM_STAT_DSH_v2(new TRX_IN_PARAM());
            // Two users signed up, both today, and total business equals the 2250 deposited.
            Assert.Equal((2, 2, 2250.0), (oV2.TtlUsers, oV2.TdyUsr, oV2.TtlBusiness));
            // At least two, not exactly two, because the leverage test on the same fixture also
            // opens two accounts and xUnit does not fix the order of tests.
            Assert.True(oV2.TdyOpen >= 2);
            Assert.Equal(2250, oV2.lstDpt_WDraw[0].Dept);

            // A day the statistics service kept before today: the chart shows every day, newest first.
            ServiceSetup.Scalar(oFix.Db, "insert into tbl_Stat_Daily_User ([Profile], [Account], [Timestamp], [NetPL], [Balance], [Equity], [Drawdown], [Profit], [Loss], [TradedLot]) values (1, @p0, @p1, 0, 900, 900, 0, 0, 0, 0)", nA, dtDay.AddDays(-1));
            // The chart now lists today's 1300 before yesterday's 900.
            Assert.Equal(new[] { 1300.0, 900.0 }, S.GET_CLNT_DSH_CHRT(new CLNT_STAT_FILTER { Account = nA }).lstChart.Select(c => c.Bi));
        }

        [Fact]
        public void DynamicSpreadAndLeverageWorkersApplyTheRulesInTheirWindow()
        {
            // The spread rules added before the restart: the one whose window is now is applied at start, the other is not.
            ServiceSetup.Until(() => S.GET_PGX_DYNAMIC_SPREAD(new TRX_IN_PARAM { Reserve2 = "EURUSD" }).Single().oSpread.oActive == ENABLE_DISABLE.ENABLED);
            // Reserve1 "8" picks by creator, which matches the XAUUSD rule whose window lies hours
            // ahead.
            Assert.Equal(ENABLE_DISABLE.DISABLED, S.GET_PGX_DYNAMIC_SPREAD(new TRX_IN_PARAM { Reserve1 = "8" }).Single().oSpread.oActive);
            // A separate manager connection, with its own admin 9 on the same server config, reads
            // the group's symbol settings as MT5 holds them.
            MT5ManagerAPI.MT5ManagerAPI oMT5 = new MT5ManagerAPI.MT5ManagerAPI(oFix.Db.Logger, oFix.Db.DB, oFix.Db.MT, "observer.log");
            oMT5.INITIAL_ADD_ADMIN(new MT_MANAGER_INFO { ManagerID = 9, Manager_Index = 9, Password = "pw", ServerConfig = "mt5-spreads" });
            // The active rule's spread of 25 is set on EURUSD in real\std, while XAUUSD keeps a
            // difference of 0.
            Assert.Equal(25, oMT5.GET_GRP_SYMBOL_INFO(new MT_PARAM { Reserve1 = "real\\std", Reserve2 = "EURUSD" }).sSpread_Diff);
            Assert.Equal(0, oMT5.GET_GRP_SYMBOL_INFO(new MT_PARAM { Reserve1 = "real\\std", Reserve2 = "XAUUSD" }).sSpread_Diff);
            // The EURUSD log row holds 0, the difference before the rule, just as the leverage log
            // below keeps the earlier leverage of 100.
            Assert.Equal(0L, Convert.ToInt64(ServiceSetup.Scalar(oFix.Db, "select [Spread] from tbl_PGX_Dynamic_Spread_Logs where [Symbol] = 'EURUSD'")));

            // A leverage rule on two accounts, run by the leverage worker (every second).
            long nA = ServiceSetup.Open(S, 1, 100), nB = ServiceSetup.Open(S, 2, 100);
            // Both accounts were opened at 100; the rule, created by 17, covers the whole day and
            // sets 33 on each account listed in lstStr.
            Assert.True(S.ADD_PGX_DYNAMIC_LEVERAGE(new PGX_DYNAMIC_LEVERAGE_ADD { oInfo = new PGX_DYNAMIC_LEVERAGE { CreatedBy = 17, dtFrom = "00:00:00", dtTo = "23:59:00", Leverage = 33, GRP_ACCOUNT = 2, lstStr = new List<string> { nA.ToString(), nB.ToString() } } }).Result);
            ServiceSetup.Until(() => S.GET_PGX_DYNAMIC_LEVERAGE(new TRX_IN_PARAM { Reserve1 = "17" }).lstPGX.Single().oLev.Active == ENABLE_DISABLE.ENABLED);
            PGX_DYNAMIC_LEVERAGE_INFO oRule = S.GET_PGX_DYNAMIC_LEVERAGE(new TRX_IN_PARAM { Reserve1 = "17" }).lstPGX.Single();
            Assert.Equal(new[] { nA.ToString(), nB.ToString() }, oRule.oLev.lstStr);
            // Tm_Secs is the Unix time of the Tm_Str text, checked by converting one into the
            // other.
            Assert.Equal((long)(DateTime.Parse(oRule.dtCreated.Tm_Str) - DateTime.UnixEpoch).TotalSeconds, oRule.dtCreated.Tm_Secs);
            Assert.Equal(33, ServiceSetup.Account(S, 1, nA).Leverage);
            Assert.Equal(33, ServiceSetup.Account(S, 2, nB).Leverage);
            // The log keeps the leverage the account had before the rule.
            Assert.Equal(100L, Convert.ToInt64(ServiceSetup.Scalar(oFix.Db, "select [Leverage] from tbl_PGX_Dynamic_Leverage_Log where [Account] = @p0", nB)));

            // Deletion takes the rule's DynamicID, not its creator.
            Assert.True(S.DEL_PGX_DYNAMIC_LEVERAGE(new TRX_IN_PARAM { Reserve1 = oRule.DynamicID.ToString() }).Result);
            Assert.Empty(S.GET_PGX_DYNAMIC_LEVERAGE(new TRX_IN_PARAM { Reserve1 = "17" }).lstPGX);
            // Null parameters give empty lists for both kinds of rule.
            Assert.Empty(S.GET_PGX_DYNAMIC_LEVERAGE(null).lstPGX);
            Assert.Empty(S.GET_PGX_DYNAMIC_SPREAD(null));
        }

        [Fact]
        public void RoutingTicksAndChartsGoThroughTheAdminManager()
        {
            // Builds a rule with one sub-condition on XAUUSD and a Value of "LP" plus the action
            // number, so Rule("Gold", 3) carries LP3.
            PGX_RTG_INFO Rule(string sName, int nAction) => new PGX_RTG_INFO { Name = sName, oAction = nAction, Value = "LP" + nAction, lstSub = new List<PGX_RTG_SUB_INFO> { new PGX_RTG_SUB_INFO { Value = "XAUUSD", oCond = 2 } } };
            Assert.True(S.ADD_PGX_RTG(new PGX_RTG_ADD { BrokerID = 5, oInfo = Rule("Gold", 1) }).Result);
            Assert.True(S.ADD_PGX_RTG(new PGX_RTG_ADD { BrokerID = 5, oInfo = Rule("Fx", 2) }).Result);
            // Adding a second rule named Gold for broker 5 replaces the first in place. The list
            // keeps two names in first-added order, and Gold now carries LP3.
            Assert.True(S.ADD_PGX_RTG(new PGX_RTG_ADD { BrokerID = 5, oInfo = Rule("Gold", 3) }).Result);
            // Reserve1 is the broker and Reserve2 the admin manager's ManagerID 1002 from the
            // fixture.
            TRX_IN_PARAM oGet = new TRX_IN_PARAM { Reserve1 = "5", Reserve2 = "1002" };
            List<MQ_ROUTING_GET> lstRtg = S.GET_PGX_RGT(oGet).lstRTG;
            Assert.Equal(new[] { "Gold", "Fx" }, lstRtg.Select(r => r.Name));
            Assert.Equal("LP3", lstRtg[0].Value);
            Assert.True(S.DEL_PGX_RTG(new TRX_IN_PARAM { Reserve1 = "Fx", Reserve2 = "1002", Reserve3 = "5" }).Result);
            // Deleting the same name again finds nothing and reports false.
            Assert.False(S.DEL_PGX_RTG(new TRX_IN_PARAM { Reserve1 = "Fx", Reserve2 = "1002", Reserve3 = "5" }).Result);
            Assert.Equal("Gold", Assert.Single(S.GET_PGX_RGT(oGet).lstRTG).Name);
            // An add with no oInfo is refused.
            Assert.False(S.ADD_PGX_RTG(new PGX_RTG_ADD { BrokerID = 5 }).Result);

            Assert.True(S.ADD_MQ_SYMBOL_TICK(new PGX_SYMBOL_TICK { Bid = 1900.5, Ask = 1901 }).Result);
            Assert.True(S.ADD_MQ_SYMBOL_TICK(new PGX_SYMBOL_TICK { Bid = 1899, Ask = 1899.5 }).Result);
            // A tick with a zero bid is refused.
            Assert.False(S.ADD_MQ_SYMBOL_TICK(new PGX_SYMBOL_TICK { Bid = 0, Ask = 1 }).Result);
            // Ticks are listed in the order they were added, and Ct = 1 limits the list to one.
            Assert.Equal(new[] { 1900.5, 1899 }, S.GET_ADM_RPT_CHART_TICK(new PGX_SYMBOL_TICK_GET()).Select(t => t.BID));
            Assert.Single(S.GET_ADM_RPT_CHART_TICK(new PGX_SYMBOL_TICK_GET { Ct = 1 }));

            // Now, rounded down to the whole minute, less two hours. At Unix time 1000000 this is
            // 999960 − 7200 = 992760, so the bars below lie well before now.
            long nOld = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60 * 60 - 7200;
            // The high of 0.5 is below the low of 2, so this bar is not counted and the add
            // returns 2 for the other bars.
            MQ_ADM_OHLC oBad = new MQ_ADM_OHLC { Tm = nOld + 120, O = 1, H = 0.5, L = 2, C = 1 };
            Assert.Equal(2, S.ADD_ADM_RPT_CHART_OHlC(new ADD_MQ_ADM_OHLC { lst = new List<MQ_ADM_OHLC> { new MQ_ADM_OHLC { Tm = nOld, O = 1890, H = 1895, L = 1888, C = 1893, V = 10 }, new MQ_ADM_OHLC { Tm = nOld + 60, O = 1893, H = 1897, L = 1892, C = 1896, V = 12 }, oBad } }).Result);
            List<MQ_ADM_OHLC> lstBars = S.GET_ADM_RPT_CHART_OHlC(new PGX_SYMBOL_TICK_GET());
            Assert.Equal(new[] { nOld, nOld + 60 }, lstBars.Take(2).Select(b => b.Tm));
            // The two added bars come first, and the newest bar closes at 1899, the bid of the
            // latest tick.
            Assert.Equal(1899, lstBars.Last().C);
            // Of the two times given, only nOld has a bar, so one deletion is reported.
            Assert.Equal(1, S.DEL_ADM_RPT_CHART_OHLC(new DEL_MQ_ADM_OHLC { lstDel = new List<long> { nOld, 12345 } }).Result);
            Assert.DoesNotContain(S.GET_ADM_RPT_CHART_OHlC(new PGX_SYMBOL_TICK_GET()), b => b.Tm == nOld);
            Assert.Empty(S.GET_ADM_RPT_CHART_OHlC(null));
        }
    }

    public class ReservePoolTests
    {
        // With no package the pool can open no account: the worker tries once and goes on to its next round.
        [Fact]
        public void ThePoolWorkerGivesUpARoundItCannotFill()
        {
            // A fresh database with no manager or package added, started once.
            TestDb oDb = new TestDb(false);
            oDb.Start();
            string sLog = System.IO.Path.Combine(oDb.Folder, "logs", "Bravifen.log");
            // Counts the failure lines in the log by splitting on them: text holding the line
            // twice splits into three parts, giving 2. A log file that does not exist yet counts
            // as 0.
            Func<int> fnTries = () => System.IO.File.Exists(sLog) ? System.IO.File.ReadAllText(sLog).Split("PROCESS_PROC_USERS_DW: Failed to open").Length - 1 : 0;
            ServiceSetup.Until(() => fnTries() > 0);
            // Five seconds covers more than two rounds at the pool's 2 s pace, so any retry within
            // the round would raise the count.
            Thread.Sleep(5000);
            Assert.Equal(1, fnTries());
        }
    }

    // The background workers' first pass at start: started once to open accounts and move money, then restarted.
    public class WorkersAtStartFixture
    {
        public readonly TestDb Db = new TestDb(false);
        public readonly Bravifen Service;
        /// <summary>
        /// Accounts opened before the restart: A for profile 1 at leverage 300, and B and C for
        /// profile 2 at 200 and 50.
        /// </summary>
        public long A, B, C;
        /// <summary>
        /// True when the 800 withdrawal got ticket 0 and was left pending instead of being made.
        /// </summary>
        public bool bWithdrawQueued;

        public WorkersAtStartFixture()
        {
            // The second start, returned by Configure, opens the accounts and moves the money.
            // Starting a third time below makes the workers' first pass at that start what the
            // tests see.
            Bravifen oSecond = ServiceSetup.Configure(Db, "mt5-workers", false, null);
            A = ServiceSetup.Open(oSecond, 1, 300);
            B = ServiceSetup.Open(oSecond, 2, 200);
            C = ServiceSetup.Open(oSecond, 2, 50);
            oSecond.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = A, Amt = 500, Comm = "dep" });
            // A holds only 500 at this point, so the 800 withdrawal is expected to get no ticket
            // and wait.
            bWithdrawQueued = oSecond.a_USER_TRANS_WDRAW(new TRX_API_DW_TRANS { Account = A, Amt = 800, Comm = "wd" }).Ticket == 0;
            oSecond.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = A, Amt = 400, Comm = "dep" });
            oSecond.a_USER_TRANS_DEPOSIT(new TRX_API_DW_TRANS { Account = B, Amt = 250, Comm = "dep" });
            Service = Db.Start();
        }
    }

    public class WorkersAtStartTests : IClassFixture<WorkersAtStartFixture>
    {
        private readonly WorkersAtStartFixture oFix;

        public WorkersAtStartTests(WorkersAtStartFixture oFix)
        {
            this.oFix = oFix;
        }

        /// <summary>
        /// Reads a single number, such as a count, from the test database.
        /// </summary>
        private long Count(string sSql, params object[] aValues)
        {
            return Convert.ToInt64(ServiceSetup.Scalar(oFix.Db, sSql, aValues));
        }

        [Fact]
        public void WorkersSetUpReservedAccountsRetryPendingFinanceAndSyncBalances()
        {
            Bravifen S = oFix.Service;
            // Reserve pool: the accounts handed out are set up on MT5 as asked and leave the pool; the pool is filled again.
            ServiceSetup.Until(() => Count("select count(*) from tbl_Reserve_Account where [Status] = 2") == 0);
            TRX_PROFILE_ACCOUNT oB = ServiceSetup.Account(S, 2, oFix.B);
            Assert.Equal(200, oB.Leverage);
            Assert.Equal(50, ServiceSetup.Account(S, 2, oFix.C).Leverage);
            // Profile 2 holds exactly the two accounts B and C.
            Assert.Equal(2, Count("select count(*) from tbl_User_Accounts where ProfileId = 2"));

            // Pending finance: the withdrawal MT5 refused before the second deposit is made at start.
            Assert.True(oFix.bWithdrawQueued);
            ServiceSetup.Until(() => Count("select count(*) from tbl_Reserve_Finance") == 0);
            // 500 + 400 − 800 = 100 once the pending withdrawal goes through.
            Assert.Equal(100, ServiceSetup.Account(S, 1, oFix.A).oAccount.Balance);

            // Finance sync: tbl_User_Accounts takes the MT5 balance and equity.
            ServiceSetup.Until(() => Count("select count(*) from tbl_User_Accounts where [Account] = @p0 and [Balance] = 250 and [Equity] = 250", oFix.B) == 1);
        }
    }
}
