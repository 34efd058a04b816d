/*
 * Runs WalletAPI against a TestDb database, opening wallets through SignUp and checking balances
 * with direct SQL on tbl_User_Account_Lmt. Tests set a starting balance with SrcSetBalance, move
 * money through Transfer, and expect a refused transfer to return an empty TransRef and move
 * nothing. Risk limits and account status are changed through the API between transfers. A ledger
 * entry is also written, read back and given a new status.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using StructNxLib;
using STRUCT_MASTER;
using Xunit;

namespace Bravifen.Tests
{
    // WalletAPI as Bravifen calls it: wallets opened the way sign-up opens them, balances written and read with src/'s own SQL.
    public class WalletAPITests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own TestDb and
        /// WalletAPI.
        /// </summary>
        private readonly TestDb oDb = new TestDb();
        private readonly WalletAPI.WalletAPI oWallet;
        /// <summary>
        /// Collects every user signed up in this test, and the whole table goes to
        /// INITIAL_WALLET_PR on each sign-up.
        /// </summary>
        private readonly Hashtable ht_All_Users = new Hashtable();

        public WalletAPITests()
        {
            oWallet = new WalletAPI.WalletAPI(oDb.Logger, oDb.DB, "WalletAPI.log");
        }

        // src/Bravifen.Signup.cs: INITIAL_WALLET_PR, OPEN_AN_ACCOUNT (INR, PkgID 1001, Tag "BALANCE"), INITIAL_WALLET_USER.
        private string SignUp(int Profile)
        {
            CMT_USER_INFO oUser = new CMT_USER_INFO { LoginID = Profile, First = "User" + Profile, oContact = new CMT_USER_CONTACT { Email = "u" + Profile + "@example.com" } };
            // Hashtable.Add throws on a duplicate key, so each SignUp within one test needs a
            // distinct profile.
            ht_All_Users.Add(Profile, oUser);
            oWallet.INITIAL_WALLET_PR(ht_All_Users);
            CMT_ACCOUNT_INFO oRet = oWallet.OPEN_AN_ACCOUNT(new CMT_OPEN_ACCOUNT { Currency = "INR", PkgID = 1001, Profile = Profile, Tag = "BALANCE" });
            Assert.True(oRet.AccountNo > 0);
            oWallet.INITIAL_WALLET_USER(oUser);
            // Returned as text because Transfer and the SQL helpers take the account number as a
            // string.
            return oRet.AccountNo.ToString();
        }

        // src/Bravifen.WalletTransfers.cs MAKE_TRANS_ENTRY's write.
        private void SrcSetBalance(string Account, int Profile, double Balance)
        {
            using (SqlConnection oConnection = Open())
            using (SqlCommand cmd = new SqlCommand("Update tbl_User_Account_Lmt set Balance = @Balance, Pending = @Pending where Account = @Account and LoginId = @LoginId ", oConnection))
            {
                cmd.Parameters.Add("@Balance", System.Data.SqlDbType.Money).Value = Balance;
                cmd.Parameters.Add("@Pending", System.Data.SqlDbType.Money).Value = 0.0;
                cmd.Parameters.Add("@Account", System.Data.SqlDbType.BigInt).Value = Account;
                cmd.Parameters.Add("@LoginId", System.Data.SqlDbType.BigInt).Value = Profile;
                // Exactly one row must change, so an account and profile that do not match fail
                // here instead of leaving the balance as it was.
                Assert.Equal(1, cmd.ExecuteNonQuery());
            }
        }

        // src/Bravifen.LedgerRiskReceipts.cs GET_USER_ACCOUNT_BY_ID's read.
        private double SrcBalance(string Account)
        {
            using (SqlConnection oConnection = Open())
            using (SqlCommand cmd = new SqlCommand("Select [Balance] from tbl_User_Account_Lmt with (nolock) where [Account] = @Account", oConnection))
            {
                cmd.Parameters.Add("@Account", Account);
                return Convert.ToDouble(cmd.ExecuteScalar());
            }
        }

        private SqlConnection Open()
        {
            SqlConnection oConnection = new SqlConnection("Data Source=" + oDb.DB.DataSource);
            oConnection.Open();
            return oConnection;
        }

        private CMT_TRANS_RESP Transfer(string From, string To, double Amount)
        {
            // Every transfer uses an empty Key, TRANSFER_ACTIVE and the same remarks, so only
            // sender, receiver and amount vary.
            return oWallet.MAKE_WALLET_TRANS_INSTANT(new CMT_TRANS_REQ { Key = "", Type = CMT_TRANS_TYPE.TRANSFER_ACTIVE, SenderID = From, ReceiptID = To, Amount = Amount, Remarks = "test" });
        }

        [Fact]
        public void TransferBeyondTheBalanceIsRefusedAndMovesNothing()
        {
            string A = SignUp(1);
            string B = SignUp(2);
            SrcSetBalance(A, 1, 100);

            // 150 exceeds A's 100, so nothing moves and profile 1 gets no ledger entry.
            CMT_TRANS_RESP oRefused = Transfer(A, B, 150);
            Assert.Equal("", oRefused.TransRef);
            Assert.Equal(100, SrcBalance(A));
            Assert.Equal(0, SrcBalance(B));
            Assert.Equal(0, oWallet.GET_USER_LEDGER_INSTANT(new CMT_FILTER_LEDGER { Profile = 1 }).Count);

            // 60 fits: A falls from 100 to 40, B rises from 0 to 60, and the tagged account read
            // through the API shows the same 40.
            CMT_TRANS_RESP oDone = Transfer(A, B, 60);
            Assert.NotEqual("", oDone.TransRef);
            Assert.Equal(40, SrcBalance(A));
            Assert.Equal(60, SrcBalance(B));
            Assert.Equal(40, oWallet.GET_USER_ACCOUNT_BY_TAG(1, "BALANCE").Balance);
        }

        [Fact]
        public void LimitsAndStatusStopATransfer()
        {
            string A = SignUp(1);
            string B = SignUp(2);
            SrcSetBalance(A, 1, 1000);
            Assert.True(oWallet.UPDATE_USER_RISK_LIMIT(new CMT_ADM_LMT { AccountID = A, Send_Recv = 1, Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 100, Lmt_Daily = 150, Lmt_Overall = 1000 }).Result);

            // 120 breaks the per-transfer limit of 100. 100 is allowed and uses 100 of the daily
            // 150, so a further 60 would reach 160 and is refused.
            Assert.Equal("", Transfer(A, B, 120).TransRef);
            Assert.NotEqual("", Transfer(A, B, 100).TransRef);
            Assert.Equal("", Transfer(A, B, 60).TransRef);

            // With the daily limit at 1000, B's disabled status is the only reason left to refuse
            // the 10.
            Assert.True(oWallet.UPDATE_USER_RISK_LIMIT(new CMT_ADM_LMT { AccountID = A, Send_Recv = 1, Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 100, Lmt_Daily = 1000, Lmt_Overall = 1000 }).Result);
            Assert.True(oWallet.UPDATE_USER_RISK_STATUS(new CMT_PARAM_USER_STATUS { AccountID = B, Status = ENABLE_DISABLE.DISABLE }).Result);
            Assert.Equal("", Transfer(A, B, 10).TransRef);

            // Only the 100 transfer went through: A has 1000 − 100 = 900 and B has 100.
            Assert.Equal(900, SrcBalance(A));
            Assert.Equal(100, SrcBalance(B));
            CMT_USER_RISK_LMT oRisk = oWallet.GET_USER_RISK_BY_CURR(new CMT_ADM_PARAM_FILTER { Profile = 1, Currency = "INR" })[0];
            // Refused transfers add nothing to the day's sent total, which stays at 100.
            Assert.Equal(100, oRisk.oSend.Curr_Daily);
        }

        [Fact]
        public void LedgerEntryAddedReadsBack()
        {
            string A = SignUp(1);
            // src/Bravifen.WalletTransfers.cs MAKE_WALLET_TRANS_IT's entry for a deposit.
            CMT_USER_TRANS oEntry = new CMT_USER_TRANS { Account = A, LoginId = 1, Amount = 25.5, Status = CMT_STATUS.APPROVED, Reference = "REF1", Remarks_Admin = "", Remarks_Trans = "dep", Remarks_Client = "", Source = CMT_SOURCE.MT4, Trans_Source = CMT_DEBIT_CREDIT.CREDIT, Trans_type = CMT_TRANS_TYPE.DEPOSIT_INT };
            Ret_BIGINT_W oAdded = oWallet.ADD_USER_LEDGER(oEntry);
            Assert.True(oAdded.Result > 0);
            Assert.NotEqual("", oAdded.Timestamp);
            // Account 999 was never opened, and an entry for it is expected to return 0.
            Assert.Equal(0, oWallet.ADD_USER_LEDGER(new CMT_USER_TRANS { Account = "999", LoginId = 1, Amount = 1 }).Result);

            CMT_USER_LEDGER_ALL oMine = oWallet.GET_USER_LEDGER_INSTANT(new CMT_FILTER_LEDGER { Profile = 1 });
            Assert.Equal(1, oMine.Count);
            Assert.Equal(oAdded.Result, oMine.lstLedger[0].LedgerID);
            Assert.Equal("REF1", oMine.lstLedger[0].oTrans.Reference);
            Assert.Equal(25.5, oMine.lstLedger[0].oTrans.Amount);
            Assert.Equal(CMT_TRANS_TYPE.DEPOSIT_INT, oMine.lstLedger[0].oTrans.Trans_type);

            // Changed by ledger id; the admin view by tag then shows the new status and the email
            // given at sign-up.
            Assert.True(oWallet.UPDATE_LEDGER_ENTRY_STATUS("", (int)oAdded.Result, CMT_STATUS.REVERSAL_CREDIT).Result);
            CMT_USER_LEDGER_ADM_ALL oAdm = oWallet.GET_ADM_LEDGER_BY_TAG(new WLT_FILTER_INFO { Tag = "BALANCE" });
            Assert.Equal(1, oAdm.Count);
            Assert.Equal(CMT_STATUS.REVERSAL_CREDIT, oAdm.lstLedger[0].oTrans.Status);
            Assert.Equal("u1@example.com", oAdm.lstLedger[0].Email);
            // Adding the entry and changing its status left A's stored balance at 0.
            Assert.Equal(0, SrcBalance(A));
        }
    }
}
