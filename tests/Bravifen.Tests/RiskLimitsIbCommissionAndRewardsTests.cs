/*
 * Tests of wallet risk limits, IB referral chains and trade commission, IB commission and sharing
 * plans, package commission and affiliate rewards, all against one service started on a fresh
 * database. The fixture signs up clients with a counter so each test gets its own profiles. It
 * reads wallets by tag and balances through the risk view, and writes trading accounts straight
 * into tbl_User_Accounts. Because the class shares that service, each test uses its own plan
 * names, categories and account numbers, and checks only the profiles it signed up. Commission
 * paid on a trade works out as lot times the rate of the plan that applies.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using StructCRMLib;
using StructNxLib;
using STRUCT_MASTER;
using Xunit;

namespace Bravifen.Tests
{
    // One service, as the start builds it, for wallet risk limits, IB referrals and commission, IB plans, affiliate rewards.
    public class RiskLimitsIbCommissionAndRewardsFixture
    {
        public readonly TestDb Db = new TestDb(false);
        public readonly Bravifen S;
        /// <summary>
        /// Last number handed to a signed-up client. The lock in SignUp makes each increment give a
        /// distinct number for the name, e-mail and phone.
        /// </summary>
        private int nUser = 0;

        public RiskLimitsIbCommissionAndRewardsFixture()
        {
            S = Db.Start();
        }

        // A client signed up from the portal (with another user's ReferCode as AgentCode, or none).
        public int SignUp(string agentCode = null, string partnerCode = null)
        {
            int n;
            lock (this)
                n = ++nUser;
            // A null agentCode signs up with no referrer; a code that matches no one leaves
            // ReferBy 0, as the referral test checks.
            TRX_USER_SIGNUP_RET oRet = S.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "U" + n, Email = "j4u" + n + "@example.com", Phone = "55" + n, Country = "IN", AgentCode = agentCode, PartnerCode = partnerCode });
            Assert.True(oRet.Profile > 0);
            // The returned profile is asserted positive before it is cast to int.
            return (int)oRet.Profile;
        }

        public string ReferCode(int profile) => S.GET_USER_INFO(profile).ReferCode;

        /// <summary>
        /// The wallet tagged "0", present from sign-up; its saved balance is the INR row that
        /// SavedBalance reads.
        /// </summary>
        public CMT_USER_ACCOUNT_INFO Wallet(int profile) => S.GET_USER_ACCOUNT_BY_TAG_v2(profile, "0");

        // The balance as saved (tbl_User_Account_Lmt), read through the back office's risk view.
        public double SavedBalance(int profile) => S.GET_USER_RISK_BY_CURR(new CMT_ADM_PARAM_FILTER { Profile = profile, Currency = "INR" })[0].Balance;

        // A trading account of the profile as OPEN_ACCOUNT stores it (the MT5 reserve pool is not part of these tests).
        public void AddTradingAccount(int profile, long account, int plan)
        {
            // Writes only the profile, account, plan and creation time; the commission tests need
            // no more than these to pay on the account's trades.
            SqlConnection oConnection = new SqlConnection("Data Source=" + Db.DB.DataSource);
            oConnection.Open();
            SqlCommand cmd = new SqlCommand("insert into tbl_User_Accounts ([ProfileId], [Account], [PlanId], [CreatedOn]) values (@Profile, @Account, @Plan, @Now)", oConnection);
            cmd.Parameters.Add("@Profile", profile);
            cmd.Parameters.Add("@Account", account);
            cmd.Parameters.Add("@Plan", plan);
            cmd.Parameters.Add("@Now", DateTime.UtcNow);
            cmd.ExecuteNonQuery();
            oConnection.Close();
        }
    }

    public class RiskLimitsIbCommissionAndRewardsTests : IClassFixture<RiskLimitsIbCommissionAndRewardsFixture>
    {
        private readonly RiskLimitsIbCommissionAndRewardsFixture F;
        private readonly Bravifen S;

        public RiskLimitsIbCommissionAndRewardsTests(RiskLimitsIbCommissionAndRewardsFixture f)
        {
            F = f;
            S = f.S;
        }

        /// <summary>
        /// A deposit into the given wallet; in the tests below, an empty TransRef is how a refused
        /// transfer shows.
        /// </summary>
        private CMT_TRANS_RESP Credit(string wallet, double amount) =>
            S.MAKE_WALLET_TRANS_INSTANT_v2(new CMT_TRANS_REQ { SenderID = wallet, Type = CMT_TRANS_TYPE.DEPOSIT, Amount = amount, Remarks = "test" });

        /// <summary>
        /// Reserve1 and Reserve2 built from any values as text, with null left null.
        /// </summary>
        private static TRX_IN_PARAM P(object r1, object r2 = null) => new TRX_IN_PARAM { Reserve1 = r1?.ToString(), Reserve2 = r2?.ToString() };

        [Fact]
        public void RiskLimitsAreSavedReadAndCheckedByWalletTransfers()
        {
            int ann = F.SignUp(), bob = F.SignUp();
            string wa = F.Wallet(ann).Account, wb = F.Wallet(bob).Account;
            CMT_USER_RISK_LMT oOpened = Assert.Single(S.GET_USER_RISK_BY_CURR(new CMT_ADM_PARAM_FILTER { Profile = ann, Currency = "INR" }));
            // A wallet opened at sign-up starts with a per-transaction limit of 1000000.
            Assert.Equal(1000000, oOpened.oSend.Lmt_Stat.Lmt_PerTrans);

            // Send_Recv 1 sets the send limits, as the oSend read-back shows.
            Assert.True(S.UPDATE_USER_RISK_LIMIT(new CMT_ADM_LMT { AccountID = wa, Send_Recv = 1, Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 100, Lmt_Daily = 150, Lmt_Overall = 1000 }).Result);
            CMT_USER_RISK_LMT oSaved = Assert.Single(S.GET_USER_RISK_BY_CURR_v2(new CMT_ADM_PARAM_FILTER { Profile = ann, Currency = "INR" }));
            Assert.Equal(new[] { 100.0, 150, 1000 }, new[] { oSaved.oSend.Lmt_Stat.Lmt_PerTrans, oSaved.oSend.Lmt_Stat.Lmt_Daily, oSaved.oSend.Lmt_Stat.Lmt_Overall });

            // The wallet transfer checks the limit just set: over the per-transaction limit, then over the day's.
            Assert.Equal("", Credit(wa, 500).TransRef);
            Assert.NotEqual("", Credit(wa, 60).TransRef);
            Assert.NotEqual("", Credit(wa, 60).TransRef);
            Assert.Equal("", Credit(wa, 60).TransRef);
            Assert.Equal(120, F.SavedBalance(ann));

            // Raised again through ADD_EDIT_USER_RISK, the limit lets the larger amount through.
            Assert.True(S.ADD_EDIT_USER_RISK(new CMT_USER_RISK_LMT { AccountID = wa, oSend = new CMT_LMT_CURR { Lmt_Stat = new CMT_ADM_LMT { Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 1000, Lmt_Daily = 5000, Lmt_Overall = 9000 } } }).Result);
            // 500 now fits under the 1000 per-transaction limit, taking the balance from 120 to
            // 620.
            Assert.NotEqual("", Credit(wa, 500).TransRef);
            Assert.Equal(620, F.SavedBalance(ann));

            // A second wallet added for Bob is known to the transfers at once, with its own limit.
            Assert.True(S.ADD_EDIT_USER_RISK(new CMT_USER_RISK_LMT { Profile = bob, Curr = "USD", Tag = "usd", oSend = new CMT_LMT_CURR { Lmt_Stat = new CMT_ADM_LMT { Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 50, Lmt_Daily = 100, Lmt_Overall = 1000 } } }).Result);
            string wUsd = F.S.GET_USER_ACCOUNT_BY_TAG_v2(bob, "usd").Account;
            // With a limit of 50 per transaction, 70 is refused and 40 passes, with no restart in
            // between.
            Assert.Equal("", Credit(wUsd, 70).TransRef);
            Assert.NotEqual("", Credit(wUsd, 40).TransRef);
            // An empty currency lists both of the profile's wallets.
            Assert.Equal(2, S.GET_USER_RISK(new CMT_ADM_PARAM_FILTER { Profile = bob, Currency = "" }).Count);

            // Disabling the status of the second profile's default wallet shows in its INR risk
            // row.
            Assert.True(S.UPDATE_USER_RISK_STATUS(new CMT_PARAM_USER_STATUS { AccountID = wb, Status = ENABLE_DISABLE.DISABLE }).Result);
            Assert.Equal(ENABLE_DISABLE.DISABLE, S.GET_USER_RISK_BY_CURR(new CMT_ADM_PARAM_FILTER { Profile = bob, Currency = "INR" })[0].Risk_Status);
        }

        [Fact]
        public void RiskRequestsTheCodeRefuses()
        {
            int ann = F.SignUp();
            string wa = F.Wallet(ann).Account;
            // Each of these is refused: an unknown account, a Send_Recv other than the one used
            // for sending, a negative limit and a null record.
            Assert.False(S.UPDATE_USER_RISK_STATUS(new CMT_PARAM_USER_STATUS { AccountID = "NOPE", Status = ENABLE_DISABLE.DISABLE }).Result);
            Assert.False(S.UPDATE_USER_RISK_LIMIT(new CMT_ADM_LMT { AccountID = wa, Send_Recv = 9, Status = ENABLE_DISABLE.ENABLE }).Result);
            Assert.False(S.UPDATE_USER_RISK_LIMIT(new CMT_ADM_LMT { AccountID = wa, Send_Recv = 1, Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = -1 }).Result);
            Assert.False(S.ADD_EDIT_USER_RISK(null).Result);
            // Profile 0 has no wallets, so the list is empty.
            Assert.Empty(S.GET_USER_RISK_BY_CURR(new CMT_ADM_PARAM_FILTER { Profile = 0, Currency = "" }));
            // With an empty currency, the v2 read still returns the default wallet's row with its
            // sign-up limit.
            Assert.Equal(1000000, F.S.GET_USER_RISK_BY_CURR_v2(new CMT_ADM_PARAM_FILTER { Profile = ann, Currency = "" })[0].oSend.Lmt_Stat.Lmt_PerTrans);
        }

        [Fact]
        public void ReferredClientsTradeIsPaidIntoItsIbsWalletsAndReported()
        {
            // A chain top → ib → client, each signing up with its referrer's ReferCode, plus
            // stray, whose code matches no one.
            int top = F.SignUp(), ib = F.SignUp(F.ReferCode(top)), client = F.SignUp(F.ReferCode(ib)), stray = F.SignUp("NO-SUCH-CODE");
            Assert.Equal(ib, S.GET_USER_INFO(client).ReferBy);
            Assert.Equal(0, S.GET_USER_INFO(stray).ReferBy);
            // The client's account 914001 is on plan 0; its trade is priced by the J14 commission
            // plan set on the client next.
            F.AddTradingAccount(client, 914001, 0);
            Assert.True(S.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "J14", Comm = 5 }).Result);
            int plan = S.GET_IBNx_COMMISSION_PLAN(P(0)).Find(p => p.Name == "J14").CommissionID;
            Assert.True(S.UPDATE_REFERAL_COMM_PLAN(P(client, plan)).Result);
            // A sharing plan for category J14FX that pays 1.5 a lot at level 1.
            int share = S.ADD_IBNx_ADM_SHARING_PLAN(new IBNx_ADM_SHARING_PLAN_ADD { Name = "J14", Category = "J14FX" }).Result;
            Assert.True(S.ADD_IBNx_SHARING_PLAN(new IBNx_SHARING_PLAN_ADD { SharingID = share, Level = 1, Comm = 1.5 }).Result);

            // Lot 2 at the J14 rate of 5 pays 10 into the client's direct IB.
            Assert.True(S.ADD_IB_COMM(new TRX_IB_EARN_ADD { Account = 914001, Ticket = 914101, Symbol = "EURUSD", Lot = 2, dtTrade = "2024-05-01 10:00:00" }).Result);
            // The sub-IB pass over J14FX pays level 1, the IB above the direct one, 2 × 1.5 = 3;
            // the direct IB's balance stays 10.
            Assert.True(S.ADD_IB_SUBIB_COMM(new TRX_IB_SUBIB_EARN_ADD { Account = 914001, Ticket = 914101, Symbol = "EURUSD", Category = "J14FX", Lot = 2, dtTrade = "2024-05-01 10:00:00" }).Result);
            Assert.Equal(10, F.Wallet(ib).Balance);
            Assert.Equal(10, F.SavedBalance(ib));
            Assert.Equal(3, F.SavedBalance(top));
            // The 3 reaches top's ledger as a single entry.
            Assert.Equal(3, Assert.Single(S.GET_USER_LEDGER_INSTANT(new CMT_FILTER_LEDGER { Profile = top }).lstLedger).oTrans.Amount);

            Assert.Equal(10, S.GET_CLNT_IB_COMM(new FILTER_INFO { Value = ib.ToString() }).TtlAmt);
            Assert.Equal(3, S.GET_CNLT_IB_SUBIB_COMM(new IBNx_SUBID_FILTER_INFO { Profile = top }).TtlAmt);
            // Two commission rows on the trade day, one for each pass.
            Assert.Equal(2, S.GET_ADM_IB_COMM(new FILTER_INFO { dtFrom = "2024-05-01", dtTo = "2024-05-01" }).Count);
            Assert.Equal(client, Assert.Single(S.GET_CLIENT_IB_COMM(new FILTER_INFO { Value = top.ToString() }).lstSum).ClientID);
            Assert.Equal(914001, Assert.Single(S.GET_CLIENT_ACCOUNT_BY_IB_COMM(new FILTER_INFO { Value = ib.ToString() }).lstSum).Account);
            // 10 + 3 = 13 across both rows.
            Assert.Equal(13, S.GET_ADM_IB_COMM_BY_RANGE(new FILTER_INFO { dtFrom = "2024-05-01", dtTo = "2024-05-01" }).TtlAmt);
            Assert.Equal("2024-05-01", Assert.Single(S.GET_ADM_IB_PROFILE_COMM_BY_RANGE(new FILTER_INFO { Value = top.ToString() }).lstSum).Day);

            IBNx_REFERAL_GET oRef = Assert.Single(S.GET_IBNx_REFERAL(P(ib)));
            // Commission holds the plan name J14, and TtlComm the 10 earned from this client.
            Assert.Equal((client, "J14", 10.0), (oRef.MasterID, oRef.Commission, oRef.TtlComm));
            Assert.Contains(S.GET_ADM_IBNx_REFERAL().lstRef, r => r.MasterID == ib && r.ReferBy == top);
            Assert.Contains(S.GET_ADM_IBNx_REFERAL_v2(P(0)).lstRef, r => r.MasterID == client);
            Assert.True(S.ADD_PARTNER(new TRX_PARTNER_ADD { oPartner = new TRX_PARTNER_ADD_IN { Name = "J14P", Email = "j14p@example.com" } }).Result);
            TRX_PARTNER_GET oPartner = Assert.Single(S.GET_PARTNERS(new TRX_IN_PARAM()), p => p.oPartner.Email == "j14p@example.com");
            // The new partner has no referrals yet; ExecID selects its list.
            Assert.Empty(S.GET_ADM_IBNx_REFERAL_v2(P(oPartner.oPartner.ExecID)).lstRef);
            // Signed up with both a referrer's code and the partner code, this profile then shows
            // under the partner.
            int partnered = F.SignUp(F.ReferCode(stray), oPartner.oPartner.Partner_Code);
            Assert.Equal(partnered, Assert.Single(S.GET_ADM_IBNx_REFERAL_v2(P(oPartner.oPartner.ExecID)).lstRef).MasterID);
            IB_REFERAL_CHART oChart = S.GET_VIEW_REFERAL_CHART(P(top));
            // Seen from top: one direct referral (ib), two in all, and client as the child of ib.
            Assert.Equal((1, 2, client), (oChart.Direct, oChart.Total, oChart.lstChild[0].lstChild[0].ProfileID));

            // The client moves under the top IB: the profile and the referral list follow.
            Assert.True(S.UPDATE_REFER_BY(P(client, top)).Result);
            Assert.Equal(top, S.GET_USER_INFO(client).ReferBy);
            // Top now refers both ib and client directly.
            Assert.Equal(2, S.GET_IBNx_REFERAL(P(top)).Count);
        }

        [Fact]
        public void CommissionAndReferralRequestsTheCodeRefuses()
        {
            int ib = F.SignUp(), client = F.SignUp(F.ReferCode(ib));
            // The client's account 914002 is priced by plan J14b at 1 a lot, so the first trade,
            // lot 1, pays 1.
            F.AddTradingAccount(client, 914002, 0);
            Assert.True(S.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "J14b", Comm = 1 }).Result);
            Assert.True(S.UPDATE_REFERAL_COMM_PLAN(P(client, S.GET_IBNx_COMMISSION_PLAN(P(0)).Find(p => p.Name == "J14b").CommissionID)).Result);
            Assert.True(S.ADD_IB_COMM(new TRX_IB_EARN_ADD { Account = 914002, Ticket = 914201, Lot = 1 }).Result);

            // Each of these is refused: the same ticket again, an account not in
            // tbl_User_Accounts, a null request and an unknown sharing category. The balance check
            // below shows that only the first trade was paid.
            Assert.False(S.ADD_IB_COMM(new TRX_IB_EARN_ADD { Account = 914002, Ticket = 914201, Lot = 1 }).Result);
            Assert.False(S.ADD_IB_COMM(new TRX_IB_EARN_ADD { Account = 914999, Ticket = 914202, Lot = 1 }).Result);
            Assert.False(S.ADD_IB_COMM(null).Result);
            Assert.False(S.ADD_IB_SUBIB_COMM(new TRX_IB_SUBIB_EARN_ADD { Account = 914002, Ticket = 914203, Category = "NONE", Lot = 1 }).Result);
            Assert.Equal(1, F.Wallet(ib).Balance);

            // Placing ib under its own client, or under itself, is refused, and ib keeps ReferBy
            // 0.
            Assert.False(S.UPDATE_REFER_BY(P(ib, client)).Result);
            Assert.False(S.UPDATE_REFER_BY(P(ib, ib)).Result);
            Assert.Equal(0, S.GET_USER_INFO(ib).ReferBy);
            Assert.False(S.UPDATE_REFERAL_COMM_PLAN(P(ib, 1)).Result);
            // Profile 0 has no earnings.
            Assert.Empty(S.GET_CLNT_IB_COMM(new FILTER_INFO { Value = "0" }).lstEarn);
        }

        [Fact]
        public void IbPlansAreSavedReadAndDeleted()
        {
            // J15a is added as the default; J15b, added without oDefault, becomes the default
            // later.
            Assert.True(S.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "J15a", Comm = 5, oDefault = ENABLE_DISABLE.ENABLE }).Result);
            Assert.True(S.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "J15b", Comm = 2 }).Result);
            // A plan name already in use is refused.
            Assert.False(S.ADD_IBNx_COMMISSION_PLAN(new IBNx_COMISSION_ADD_GET { Name = "J15b", Comm = 3 }).Result);
            int b = S.GET_IBNx_COMMISSION_PLAN(P(0)).Find(p => p.Name == "J15b").CommissionID;
            // Making J15b the default clears J15a's flag, so exactly one plan stays marked; an
            // unknown id is refused.
            Assert.True(S.UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(P(b)).Result);
            Assert.False(S.UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(P(999)).Result);
            List<IBNx_COMISSION_ADD_GET> lstPlan = S.GET_IBNx_COMMISSION_PLAN(P(0));
            Assert.Equal("J15b", Assert.Single(lstPlan, p => p.oDefault == ENABLE_DISABLE.ENABLE).Name);
            Assert.True(S.DEL_IBNx_COMMISSION_PLAN(P(lstPlan.Find(p => p.Name == "J15a").CommissionID)).Result);
            Assert.DoesNotContain(S.GET_IBNx_COMMISSION_PLAN(P(0)), p => p.Name == "J15a");

            // The add returns the new sharing plan's id, or -1 when the category is already taken.
            int fx = S.ADD_IBNx_ADM_SHARING_PLAN(new IBNx_ADM_SHARING_PLAN_ADD { Name = "FX", Category = "J15FX" }).Result;
            int metal = S.ADD_IBNx_ADM_SHARING_PLAN(new IBNx_ADM_SHARING_PLAN_ADD { Name = "Metal", Category = "J15METAL" }).Result;
            Assert.Equal(-1, S.ADD_IBNx_ADM_SHARING_PLAN(new IBNx_ADM_SHARING_PLAN_ADD { Name = "Again", Category = "J15FX" }).Result);
            Assert.True(S.ADD_IBNx_SHARING_PLAN(new IBNx_SHARING_PLAN_ADD { SharingID = fx, Level = 1, Comm = 1.5 }).Result);
            Assert.True(S.ADD_IBNx_SHARING_PLAN(new IBNx_SHARING_PLAN_ADD { SharingID = fx, Level = 2, Comm = 0.5 }).Result);
            Assert.True(S.ADD_IBNx_SHARING_PLAN(new IBNx_SHARING_PLAN_ADD { SharingID = metal, Level = 1, Comm = 3 }).Result);
            // Levels for an unknown sharing plan are refused.
            Assert.False(S.ADD_IBNx_SHARING_PLAN(new IBNx_SHARING_PLAN_ADD { SharingID = 999, Level = 1, Comm = 3 }).Result);
            IBNx_SHARING_PLAN_GET oFx = S.GET_IBNx_SHARING_PLAN(P(fx));
            Assert.Equal("J15FX", oFx.Category);
            // Levels come back in the order they were added.
            Assert.Equal(new[] { 1.5, 0.5 }, oFx.lstPlan.ConvertAll(l => l.Comm));
            // Looked up by category, the single METAL level is found, and its ID is used to delete
            // it.
            int metalLevel = Assert.Single(S.GET_IBNx_SHARING_PLAN_BY_CATEGORY(P(0, "J15METAL"))).ID;
            Assert.True(S.DEL_IBNx_SHARING_PLAN(P(metalLevel)).Result);
            Assert.Empty(S.GET_IBNx_SHARING_PLAN_BY_CATEGORY(P(0, "J15METAL")));
            Assert.True(S.DEL_IBNx_ADM_SHARING_PLAN(P(metal)).Result);
            // Deleting the same sharing plan a second time reports false.
            Assert.False(S.DEL_IBNx_ADM_SHARING_PLAN(P(metal)).Result);
            // Only the FX plan is left among the J15 categories, with its two levels.
            Assert.Equal(2, Assert.Single(S.GET_IBNx_ADM_SHARING_PLAN(P(0)), p => p.Category.StartsWith("J15")).lstLevel.Count);

            // A package's commission prices the trade of a referred client on no plan of its own.
            Assert.True(S.ADD_CRM_PKG(new TRX_ACCOUNT_PKG_ADD { oPkg = new TRX_ACCOUNT_PKG { Pkg = "J15", Manager = 101, Group = "real\\j15", Leverage = 100 } }).Result);
            int pkg = S.GET_CRM_PKG(new TRX_PARAM()).Find(p => p.oPkg.Pkg == "J15").PkgID;
            // A package commission of 4 a lot; an unknown PkgID is refused.
            Assert.True(S.ADD_ADM_DEF_PKG_COMM(new IB_PKG_COMM_ADD { PkgID = pkg, Comm = 4 }).Result);
            Assert.False(S.ADD_ADM_DEF_PKG_COMM(new IB_PKG_COMM_ADD { PkgID = 999, Comm = 4 }).Result);
            Assert.Equal(("J15", 4.0), S.GET_ADM_DEF_PLG_COMM(P(0)).ConvertAll(p => (p.Pkg, p.Comm)).Find(p => p.Pkg == "J15"));
            int ib = F.SignUp(), client = F.SignUp(F.ReferCode(ib));
            F.AddTradingAccount(client, 915001, pkg);
            // Lot 2 × 4 = 8 is paid to ib, since the client has no commission plan set and its
            // account is on package J15.
            Assert.True(S.ADD_IB_COMM(new TRX_IB_EARN_ADD { Account = 915001, Ticket = 915101, Lot = 2 }).Result);
            Assert.Equal(8, F.Wallet(ib).Balance);
            // Deleting the package commission a second time finds nothing and reports false.
            Assert.True(S.DEL_ADM_DEF_PKG_COMM(new IB_PKG_COMM_ADD { PkgID = pkg }).Result);
            Assert.False(S.DEL_ADM_DEF_PKG_COMM(new IB_PKG_COMM_ADD { PkgID = pkg }).Result);
            Assert.DoesNotContain(S.GET_ADM_DEF_PLG_COMM(P(0)), p => p.PkgID == pkg);
        }

        [Fact]
        public void AffiliateRewardIsMetOnceByAProfileWithEnoughReferrals()
        {
            // ib gets two referrals and loner gets none.
            int ib = F.SignUp(), loner = F.SignUp();
            F.SignUp(F.ReferCode(ib));
            F.SignUp(F.ReferCode(ib));
            // Rule "two" needs 2 referrals and pays 50. Rule "lots" needs 1 referral and 100 lots
            // and pays 500. A rule with no name is refused.
            Assert.True(S.ADD_ADM_AFL_REWARD(new AFL_REWARD_CFG_ADD { Name = "J16 two", Referals = 2, Reward = 50 }).Result);
            Assert.True(S.ADD_ADM_AFL_REWARD(new AFL_REWARD_CFG_ADD { Name = "J16 lots", Referals = 1, Lot = 100, Reward = 500 }).Result);
            Assert.False(S.ADD_ADM_AFL_REWARD(new AFL_REWARD_CFG_ADD { Name = "", Referals = 1, Reward = 5 }).Result);
            List<AFL_REWARD_CFG_GET> lstRule = S.GET_ADM_AFL_REWARD(P(0));
            int two = lstRule.Find(r => r.Name == "J16 two").RewardID, lots = lstRule.Find(r => r.Name == "J16 lots").RewardID;

            // A trigger is accepted once per profile and rule, and only when the rule's conditions
            // are met. ib meets "two" but has traded no lots for "lots", loner has no referrals,
            // and rule 999 does not exist.
            Assert.True(S.ADD_REWARD_TRIGGER(new AFL_REWARD_USER_ADD { ProfileID = ib, RewardID = two, Remarks = "met" }).Result);
            Assert.False(S.ADD_REWARD_TRIGGER(new AFL_REWARD_USER_ADD { ProfileID = ib, RewardID = two }).Result);
            Assert.False(S.ADD_REWARD_TRIGGER(new AFL_REWARD_USER_ADD { ProfileID = ib, RewardID = lots }).Result);
            Assert.False(S.ADD_REWARD_TRIGGER(new AFL_REWARD_USER_ADD { ProfileID = loner, RewardID = two }).Result);
            Assert.False(S.ADD_REWARD_TRIGGER(new AFL_REWARD_USER_ADD { ProfileID = ib, RewardID = 999 }).Result);

            AFL_REWARD_USER_TRG oMet = Assert.Single(S.GET_ADM_REWARD_TRIGGER_USERS(new AFL_FILTER_REWRDA_TRG { RewardID = two }).lstUser);
            // The met record keeps the referral count of 2 at trigger time and the reward of 50.
            Assert.Equal((ib, 2, 50.0), (oMet.ProfileID, oMet.CurReferals, oMet.Reward));
            List<AFL_REWARD_USER_TRG> lstMine = S.GET_CLNT_REWARD_TRIGGER(P(ib));
            // The client's view marks rule "two" as met and rule "lots" as not met.
            Assert.Equal(ENABLE_DISABLE.ENABLE, lstMine.Find(t => t.RewardID == two).oStatus);
            Assert.Equal(ENABLE_DISABLE.DISABLE, lstMine.Find(t => t.RewardID == lots).oStatus);
            // Users counts the one profile that met rule "two".
            Assert.Equal(1, S.GET_ADM_AFL_REWARD(P(0)).Find(r => r.RewardID == two).Users);

            // Deleting rule "lots" works once; the second attempt reports false.
            Assert.True(S.DEL_AFL_REWARD(P(lots)).Result);
            Assert.False(S.DEL_AFL_REWARD(P(lots)).Result);
            Assert.DoesNotContain(S.GET_ADM_AFL_REWARD(P(0)), r => r.RewardID == lots);
        }
    }
}
