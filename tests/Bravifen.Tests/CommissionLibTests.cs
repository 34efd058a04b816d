/*
 * Runs CommissionLib against a fresh TestDb. Profiles and trading accounts are written straight
 * into the tables, while referrals and plans go through the library and trades go through
 * ADD_IB_COMM. Each test builds the library, then adds referrals, then a default plan, then
 * trades, and checks earning totals, the default-plan switch and the wallet events raised on
 * payout.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using StructCRMLib;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class CommissionLibTests
    {
        // A profile as MAKE_USER_SIGNUP stores it, with one trading account as OPEN_ACCOUNT stores it (Account 0: none).
        private static int AddProfile(TestDb db, string first, long account)
        {
            SqlConnection oConnection = new SqlConnection("Data Source=" + db.DB.DataSource);
            oConnection.Open();
            // The batch inserts the profile and selects @@IDENTITY, so ExecuteScalar returns the
            // new profile's id. The first name doubles as its ReferCode and builds its email.
            SqlCommand cmd = new SqlCommand("insert into tbl_Users ([First], [Email], [CreatedOn], [Refer_By], [ReferCode]) values (@First, @Email, @Now, 0, @First); select @@IDENTITY", oConnection);
            cmd.Parameters.Add("@First", first);
            cmd.Parameters.Add("@Email", first + "@example.com");
            cmd.Parameters.Add("@Now", DateTime.UtcNow);
            int profile = Convert.ToInt32(cmd.ExecuteScalar());
            if (account > 0)
            {
                cmd = new SqlCommand("insert into tbl_User_Accounts ([ProfileId], [Account], [PlanId], [CreatedOn]) values (@Profile, @Account, 1, @Now)", oConnection);
                cmd.Parameters.Add("@Profile", profile);
                cmd.Parameters.Add("@Account", account);
                cmd.Parameters.Add("@Now", DateTime.UtcNow);
                cmd.ExecuteNonQuery();
            }
            oConnection.Close();
            return profile;
        }

        private static CommissionLib.CommissionLib NewLib(TestDb db)
        {
            // All three tests build the library here, so INITIALIZE_IB_COMM and
            // INITIALIZE_USR_STAT run before any referral, plan or trade.
            var oLib = new CommissionLib.CommissionLib(db.Logger, db.DB, db.MT, "CommisisonLib.log");
            oLib.INITIALIZE_IB_COMM();
            oLib.INITIALIZE_USR_STAT();
            return oLib;
        }

        // As MAKE_USER_SIGNUP adds a referral made with an agent code.
        private static void Refer(CommissionLib.CommissionLib oLib, int client, int ib)
        {
            // CommissionID 0 leaves the client on no plan of its own, so its trades are priced by
            // the plan that is the default when they are added.
            Assert.True(oLib.ADD_IBNx_REFERAL(new IBNx_REFERAL_ADD { MasterID = client, ReferBy = ib, CommissionID = 0 }).Result);
        }

        private static Ret_BOOL Trade(CommissionLib.CommissionLib oLib, long account, long ticket, double lot, string time)
        {
            // Symbol is always EURUSD, and time is passed through as dtTrade. Tests that do not
            // filter by date pass an empty string.
            return oLib.ADD_IB_COMM(new TRX_IB_EARN_ADD { Account = account, Ticket = ticket, Symbol = "EURUSD", Lot = lot, dtTrade = time });
        }

        [Fact]
        public void EarningsAreSummedPerIbWithinTheTradeDateRange()
        {
            TestDb db = new TestDb();
            var oLib = NewLib(db);
            int ib1 = AddProfile(db, "ib1", 0), ib2 = AddProfile(db, "ib2", 0);
            int c1 = AddProfile(db, "c1", 5001), c2 = AddProfile(db, "c2", 5002);
            Refer(oLib, c1, ib1);
            Refer(oLib, c2, ib2);
            // At 10 a lot, ticket 1 earns 10, ticket 2 earns 5, ticket 3 earns 20, and ticket 4,
            // from ib2's client, earns 10.
            Assert.True(oLib.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "Std", Comm = 10, oDefault = ENABLE_DISABLE.ENABLE }).Result);

            Assert.True(Trade(oLib, 5001, 1, 1, "2024-03-01 00:00:00").Result);
            Assert.True(Trade(oLib, 5001, 2, 0.5, "2024-03-31 23:59:59").Result);
            Assert.True(Trade(oLib, 5001, 3, 2, "2024-04-01 00:00:00").Result);
            Assert.True(Trade(oLib, 5002, 4, 1, "2024-03-10 12:00:00").Result);

            // March, the end given as a date: the whole of the 31st, not April 1st, and nothing of ib2.
            TRX_IB_EARN_ALL oMine = oLib.GET_CLNT_IB_COMM(new FILTER_INFO { Value = ib1.ToString(), dtFrom = "2024-03-01", dtTo = "2024-03-31" });
            // Only tickets 1 and 2 count: 10 + 5 = 15 over 1 + 0.5 = 1.5 lots. Ticket 3, at
            // midnight of April 1st, falls outside.
            Assert.Equal(2, oMine.Count);
            Assert.Equal(15, oMine.TtlAmt);
            Assert.Equal(1.5, oMine.TtlLot);

            // A page of one row still carries the totals of the whole range.
            TRX_IB_EARN_ALL oPage = oLib.GET_CLNT_IB_COMM(new FILTER_INFO { Value = ib1.ToString(), dtFrom = "2024-03-01", dtTo = "2024-03-31", Initial = 1, MaxCount = 1 });
            Assert.Single(oPage.lstEarn);
            Assert.Equal(2, oPage.lstEarn[0].Ticket);
            // 15 is the unpaged total, so the totals are summed over the range and not over the
            // page's one row.
            Assert.Equal(15, oPage.TtlAmt);

            TRX_IB_ADM_EARN_ALL oAll = oLib.GET_ADM_IB_COMM_BY_RANGE(new FILTER_INFO { dtFrom = "2024-03-01", dtTo = "2024-03-31" });
            // ib1's 15 plus ib2's 10 from ticket 4 gives 25, and lstSum holds one sum per IB.
            Assert.Equal(25, oAll.TtlAmt);
            Assert.Equal(15, oAll.lstSum.Find(s => s.IBID == ib1).Amt);
            Assert.Equal(10, oAll.lstSum.Find(s => s.IBID == ib2).Amt);

            // Through April 30th, ticket 3 counts too. lstSum holds one entry per trade day in
            // date order, and 10 + 5 + 20 = 35.
            TRX_IB_ADM_PRO_EARN_DAILY_ALL oDaily = oLib.GET_ADM_IB_PROFILE_COMM_BY_RANGE(new FILTER_INFO { Value = ib1.ToString(), dtFrom = "2024-03-01", dtTo = "2024-04-30" });
            Assert.Equal(new[] { "2024-03-01", "2024-03-31", "2024-04-01" }, oDaily.lstSum.ConvertAll(s => s.Day).ToArray());
            Assert.Equal(35, oDaily.TtlAmt);
        }

        [Fact]
        public void NewDefaultPlanReplacesTheOldOneAndPricesTrades()
        {
            TestDb db = new TestDb();
            var oLib = NewLib(db);
            int ib = AddProfile(db, "ib", 0), client = AddProfile(db, "client", 6001);
            Refer(oLib, client, ib);
            Assert.True(oLib.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "Old", Comm = 5, oDefault = ENABLE_DISABLE.ENABLE }).Result);
            Assert.True(oLib.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "New", Comm = 8 }).Result);
            // The plan's id is looked up by name so it can be passed, as text in Reserve1, to the
            // default switch.
            int idNew = oLib.GET_IBNx_COMMISSION_PLAN(new TRX_IN_PARAM()).Find(p => p.Name == "New").CommissionID;

            Assert.True(oLib.UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(new TRX_IN_PARAM { Reserve1 = idNew.ToString() }).Result);

            List<IBNx_COMISSION_ADD_GET> lstPlan = oLib.GET_IBNx_COMMISSION_PLAN(new TRX_IN_PARAM());
            // Exactly one plan stays default after the switch, so Old lost the flag when New took
            // it.
            IBNx_COMISSION_ADD_GET oDefault = Assert.Single(lstPlan.FindAll(p => p.oDefault == ENABLE_DISABLE.ENABLE));
            Assert.Equal("New", oDefault.Name);

            // The client signed up on no plan of its own: the default prices its trade.
            Assert.True(Trade(oLib, 6001, 1, 2, "").Result);
            // 2 lots at New's 8 gives 16, where Old's 5 would have given 10.
            Assert.Equal(16, oLib.GET_CLNT_IB_COMM(new FILTER_INFO { Value = ib.ToString() }).TtlAmt);
        }

        [Fact]
        public void PayoutRaisesTheWalletEventOnceWithTheEarningIbAndAmount()
        {
            TestDb db = new TestDb();
            var oLib = NewLib(db);
            var lstPaid = new List<CommissionLib.IB_WLT_TRANS>();
            // The handler is attached before any trade, so each payout lands in lstPaid in order.
            oLib.Evt_WLT_Trans += (sender, e) => lstPaid.Add(e.oTrans);
            int top = AddProfile(db, "top", 0), ib = AddProfile(db, "ib", 0), client = AddProfile(db, "client", 7001);
            Refer(oLib, ib, top);
            // This builds a chain: top referred ib, and ib referred the client, so the client's
            // direct referrer is ib.
            Refer(oLib, client, ib);
            Assert.True(oLib.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "Std", Comm = 10, oDefault = ENABLE_DISABLE.ENABLE }).Result);

            Assert.True(Trade(oLib, 7001, 42, 1.5, "").Result);
            CommissionLib.IB_WLT_TRANS oPaid = Assert.Single(lstPaid);
            Assert.Equal(ib, (int)oPaid.MasterID);
            // 1.5 lots at 10 gives 15, paid to ib as the client's direct referrer and not to top.
            Assert.Equal(15, oPaid.Amt);

            // The same ticket again is neither recorded nor paid twice.
            Assert.False(Trade(oLib, 7001, 42, 1.5, "").Result);
            Assert.Single(lstPaid);

            // The IB's referrer earns its sharing level on the same trade.
            int sharing = oLib.ADD_IBNx_ADM_SHARING_PLAN(new IBNx_ADM_SHARING_PLAN_ADD { Name = "FX", Category = "FOREX" }).Result;
            Assert.True(oLib.ADD_IBNx_SHARING_PLAN(new IBNx_SHARING_PLAN_ADD { SharingID = sharing, Level = 1, Comm = 2 }).Result);
            Assert.True(oLib.ADD_IB_SUBIB_COMM(new TRX_IB_SUBIB_EARN_ADD { Account = 7001, Ticket = 42, Symbol = "EURUSD", Category = "FOREX", Lot = 1.5 }).Result);
            Assert.Equal(2, lstPaid.Count);
            Assert.Equal(top, (int)lstPaid[1].MasterID);
            // 1.5 lots at level 1's 2 gives 3, paid to top as the second event.
            Assert.Equal(3, lstPaid[1].Amt);
        }
    }
}
