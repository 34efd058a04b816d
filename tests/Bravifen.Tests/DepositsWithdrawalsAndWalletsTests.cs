/*
 * Exercises Bravifen's deposit sources, client receipts, withdrawals, wallet accounts, ledgers and
 * fees against a test database. The xUnit class fixture shares one
 * DepositsWithdrawalsAndWalletsService among the tests of the class, so its Bravifen, admin
 * executive and sign-up counter carry over from test to test. For that reason each test gives its
 * deposit sources names of their own. Tests that need their own settings or numbering start a
 * separate TestDb. Several checks read one balance through two or three calls and expect them to
 * agree.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using StructNxLib;
using StructCRMLib;
using STRUCT_MASTER;
using Xunit;

namespace Bravifen.Tests
{
    // One service as the start builds it (deposit sources, receipts, withdrawals, wallets), with an admin executive.
    public class DepositsWithdrawalsAndWalletsService
    {
        /// <summary>
        /// Owns the database folder; Code opens test.db inside it directly, and a test may call
        /// Db.Start again to get a second Bravifen on the same data.
        /// </summary>
        public readonly TestDb Db = new TestDb(false);
        /// <summary>
        /// Built once by Db.Start in the constructor and reached by the tests as S.B.
        /// </summary>
        public readonly Bravifen B;
        /// <summary>
        /// Profile of the executive added in the constructor. Tests also write the literal 1
        /// (CreatedBy = 1, Code(1, …)), so this value and those must stay equal.
        /// </summary>
        public const int Admin = 1;
        /// <summary>
        /// Sign-up counter; each SignUp takes the next value, so emails and phones of users in the
        /// fixture do not clash.
        /// </summary>
        private int nUsers;

        public DepositsWithdrawalsAndWalletsService()
        {
            B = Db.Start();
            // The executive must exist before AddSourceV2 can ask for an admin OTP; the fixture
            // stops here if adding it fails.
            Assert.True(B.ADD_EXECUTVE(new EXECUTIVE_INFO { Name = "Boss", Email = "boss@j3.example", Country = "IN", Phone = "1", oRole = EXEC_ROLE_TYPE.ADMIN, Status = ENABLE_DISABLE.ENABLE, Password = "Adm1n!pw" }).Result);
        }

        /// <summary>
        /// Signs up a new client with a unique name, email and phone and returns its profile
        /// number.
        /// </summary>
        public int SignUp()
        {
            int n = Interlocked.Increment(ref nUsers);
            TRX_USER_SIGNUP_RET oRet = B.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "U" + n, Email = "u" + n + "@j3.example", Phone = "9" + n, Country = "IN" });
            Assert.True(oRet.Profile > 0);
            // The profile is narrowed to int for the helpers that take int.
            return (int)oRet.Profile;
        }

        /// <summary>
        /// Reads the wallet with the given tag; the default "0" gives the wallet a fresh sign-up
        /// already has, and other tags reach accounts opened later (the mail test passes "EUR").
        /// </summary>
        public CMT_USER_ACCOUNT_INFO Wallet(int Profile, string Tag = "0") => B.GET_USER_ACCOUNT_BY_TAG_v2(Profile, Tag);

        // The code the OTP mail carries, as tbl_OTP holds it.
        public string Code(long Profile, TDK_OTP_SOURCE Source)
        {
            // Reads the database file directly, outside Bravifen, to get the code that would have
            // been mailed.
            using (SqlConnection oConn = new SqlConnection("Data Source=" + Path.Combine(Db.Folder, "test.db")))
            {
                oConn.Open();
                // Newest row first, so after several codes for the same profile and source the
                // latest is returned; ExecuteScalar takes the first column of the first row.
                SqlCommand cmd = new SqlCommand("select [Code] from tbl_OTP where [ProfileID] = @P and [Source] = @S order by [ID] desc", oConn);
                cmd.Parameters.Add("@P", Profile);
                cmd.Parameters.Add("@S", (int)Source);
                // Convert.ToString turns a missing row (null) into an empty string.
                return Convert.ToString(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Adds a deposit source through the OTP-guarded v2 path and returns its id. An admin
        /// PAYMENT code is generated with the source name in Reserve1, read back with Code and
        /// passed as CODE. The id is then found by name among all sources, so Single fails if two
        /// sources in the fixture share a name.
        /// </summary>
        public int AddSourceV2(string Name, CMT_DEPT_SOURCE Type, double Fee, double Rate)
        {
            Assert.True(B.GENERATE_OTP_ADM(new TDK_GENERATE_OTP { ProfileId = Admin, Source = TDK_OTP_SOURCE.PAYMENT, Type = TDK_OTP_TYPE.NON_CRITICAL, Reserve1 = Name }).Result);
            // Fee and ExchRate drive the receipt arithmetic: with Fee 2 and Rate 80, a receipt of
            // 8000 is worth 8000 / 80 − 2 = 98 in USD.
            TRX_DEPT_SOURCE oSrc = new TRX_DEPT_SOURCE { Source = Type, DeptName = Name, Fee = Fee, Processing = "1 day", Currency = "INR", Reserve1 = "ACC-" + Name, Reserve2 = "IFSC", Reserve3 = "Holder", BaseCurr = "USD", ExchRate = Rate };
            Assert.True(B.ADD_ADM_DEPT_SOURCE_v2(new TRX_DEPT_SOURCE_ADD { CreatedBy = Admin, CODE = Code(Admin, TDK_OTP_SOURCE.PAYMENT), oSource = oSrc }).Result);
            return B.GET_ADM_DEPT_SOURCE_v2(new TRX_IN_PARAM { Reserve1 = "0" }).lstGet.Single(s => s.oSource.DeptName == Name).BankID;
        }

        /// <summary>
        /// Files a pending client receipt and returns only whether it was taken; the UTR must
        /// differ between receipts, as the duplicate-UTR test shows.
        /// </summary>
        public bool Receipt(int User, int Source, double Amount, string UTR) =>
            B.ADD_CLNT_RECEIPT(new DEPT_TRANS_RECEIPT_ADD { oReceipt = new TRX_TRANS_RECEIPT { UserID = User, DeptSourceID = Source, Amount = Amount, UTR = UTR, Status = STATUS.PENDING } }).Result;

        /// <summary>
        /// Admin wallet move made by the admin profile; the tests pass Dept_Wdraw 1 to credit and 2
        /// to debit (500 in and 120 out leave 380).
        /// </summary>
        public CMT_TRANS_RESP AdminTrans(string Account, int Profile, double Amount, int Dept_Wdraw) =>
            B.MAKE_WALLET_ADMIN_TRANS(new TRX_ADM_TRANS { CreatedBy = Admin, SenderID = Account, Amt = Amount, Profile = Profile, Remarks = "adm", Dept_Wdraw = Dept_Wdraw });
    }

    /// <summary>
    /// xUnit creates the fixture once for the class and hands it to each test's constructor.
    /// </summary>
    public class DepositsWithdrawalsAndWalletsTests : IClassFixture<DepositsWithdrawalsAndWalletsService>
    {
        private readonly DepositsWithdrawalsAndWalletsService S;
        private Bravifen B => S.B;

        public DepositsWithdrawalsAndWalletsTests(DepositsWithdrawalsAndWalletsService oService)
        {
            S = oService;
        }

        /// <summary>
        /// Builds the generic parameter: r1 becomes Reserve1 through ToString, so numbers and text
        /// go in alike; the tests pass "0" where they want every item, and r2 fills Reserve2, such
        /// as a new exchange rate.
        /// </summary>
        private static TRX_IN_PARAM Param(object r1, string r2 = null) => new TRX_IN_PARAM { Reserve1 = r1.ToString(), Reserve2 = r2 };
        /// <summary>
        /// A TRANSFER_ACTIVE move between two accounts; To is object so it takes an account number
        /// or a wallet string.
        /// </summary>
        private static CMT_TRANS_REQ Move(long From, object To, double Amount) => new CMT_TRANS_REQ { Type = CMT_TRANS_TYPE.TRANSFER_ACTIVE, SenderID = From.ToString(), ReceiptID = To.ToString(), Amount = Amount };
        /// <summary>
        /// Admin filter for one user over a wide date range, first 100 rows.
        /// </summary>
        private static ADM_USERID_FILTER Of(int User) => new ADM_USERID_FILTER { dtFrom = "2020-01-01", dtTo = "2100-01-01", Initial = 1, Maxcount = 100, lstProfile = new System.Collections.Generic.List<string> { User.ToString() } };

        /// <summary>
        /// Two v2 sources are added and read back through the client and admin reads; the bank
        /// source is repriced and the crypto source deleted, and the bank source must remain.
        /// </summary>
        [Fact]
        public void DepositSourcesAreAddedReadRepricedAndDeleted()
        {
            int nBank = S.AddSourceV2("J9Bank", CMT_DEPT_SOURCE.BANK, 2, 80);
            int nCrypto = S.AddSourceV2("J9Coin", CMT_DEPT_SOURCE.CRYPTO, 0, 1);

            TRX_DEPT_SOURCE oBank = B.GET_DEPT_SOURCE_v2(Param(nBank)).lstGet.Single().oSource;
            // The three reserve fields carry the account details AddSourceV2 gave.
            Assert.Equal(("J9Bank", CMT_DEPT_SOURCE.BANK, 2.0, "ACC-J9Bank", "IFSC", "Holder"), (oBank.DeptName, oBank.Source, oBank.Fee, oBank.Reserve1, oBank.Reserve2, oBank.Reserve3));
            Assert.Equal(CMT_DEPT_SOURCE.CRYPTO, B.GET_ADM_DEPT_SOURCE_v2(Param(nCrypto)).lstGet.Single().oSource.Source);

            // Reserve2 carries the new rate as text.
            Assert.True(B.UPDATE_ADM_DEPT_EXCH_RATE(Param(nBank, "82.5")).Result);
            Assert.Equal(82.5, B.GET_DEPT_SOURCE_v2(Param(nBank)).lstGet.Single().oSource.ExchRate);

            Assert.True(B.DEL_ADM_DEPT_SOURCE_v2(Param(nCrypto)).Result);
            Assert.Empty(B.GET_ADM_DEPT_SOURCE_v2(Param(nCrypto)).lstGet);
            Assert.Single(B.GET_ADM_DEPT_SOURCE_v2(Param(nBank)).lstGet);
        }

        [Fact]
        public void DepositSourceRules_OtpOnceV1AddOrUpdateAndUnknownIds()
        {
            // the v2 add asks for the executive's live payment code, once
            S.AddSourceV2("J9Once", CMT_DEPT_SOURCE.CASH, 0, 1);
            // The code AddSourceV2 has just consumed; presenting it again must fail, so a code
            // works only once.
            string sUsed = S.Code(1, TDK_OTP_SOURCE.PAYMENT);
            TRX_DEPT_SOURCE oSrc = new TRX_DEPT_SOURCE { Source = CMT_DEPT_SOURCE.CASH, DeptName = "J9Twice", ExchRate = 1 };
            Assert.False(B.ADD_ADM_DEPT_SOURCE_v2(new TRX_DEPT_SOURCE_ADD { CreatedBy = 1, CODE = sUsed, oSource = oSrc }).Result);
            // The refused add must leave no source behind.
            Assert.DoesNotContain(B.GET_ADM_DEPT_SOURCE_v2(Param("0")).lstGet, s => s.oSource.DeptName == "J9Twice");

            // v1: a second add of the same type and name updates the source
            Assert.Equal("Source Added successfully", B.ADD_ADM_DEPT_SOURCE(new TRX_DEPT_SOURCE_ADD { oSource = new TRX_DEPT_SOURCE { Source = CMT_DEPT_SOURCE.BANK, DeptName = "J9Sbi", Fee = 1, Currency = "INR", Reserve1 = "A1" } }).MSG_USER);
            // Same type and name as the previous add, so Fee and Reserve1 are updated instead of a
            // second source being added; the Single below relies on that.
            Assert.Equal("Source Updated successfully", B.ADD_ADM_DEPT_SOURCE(new TRX_DEPT_SOURCE_ADD { oSource = new TRX_DEPT_SOURCE { Source = CMT_DEPT_SOURCE.BANK, DeptName = "J9Sbi", Fee = 1.5, Currency = "INR", Reserve1 = "A2" } }).MSG_USER);
            TRX_DEPT_SOURCE_GET oV1 = B.GET_DEPT_SOURCE(Param("0")).lstGet.Single(s => s.oSource.DeptName == "J9Sbi");
            Assert.Equal((1.5, "A2"), (oV1.oSource.Fee, oV1.oSource.Reserve1));
            // The v1 delete takes the id as text in Reserve1.
            Assert.True(B.DEL_ADM_DEPT_SOURCE(Param(oV1.BankID.ToString())).Result);
            Assert.DoesNotContain(B.GET_DEPT_SOURCE(Param("0")).lstGet, s => s.oSource.DeptName == "J9Sbi");

            // A null request is expected to come back with Result false.
            Assert.False(B.ADD_ADM_DEPT_SOURCE(null).Result);
            // The expected messages end with a space, which the comparison must keep.
            Assert.Equal("Source Id Not Valid ", B.DEL_ADM_DEPT_SOURCE(Param("9999")).MSG_USER);
            Assert.Equal("Source Id Not Valid ", B.DEL_ADM_DEPT_SOURCE_v2(Param("9999")).MSG_USER);
            Assert.Equal("Deposit source not configured ", B.UPDATE_ADM_DEPT_EXCH_RATE(Param("9999", "2")).MSG_USER);
        }

        [Fact]
        public void ReceiptsAcceptedCreditTheWalletAndCountInTheSourceStatistics()
        {
            int nSrc = S.AddSourceV2("J10Bank", CMT_DEPT_SOURCE.BANK, 2, 80);
            int nSrc2 = S.AddSourceV2("J10Coin", CMT_DEPT_SOURCE.CRYPTO, 0, 1);
            // Two fresh users: the bank receipt goes to nAnn, the crypto receipt to nBob.
            int nAnn = S.SignUp(), nBob = S.SignUp();

            // 8000 on the bank source with Fee 2 and rate 80.
            Assert.True(S.Receipt(nAnn, nSrc, 8000, "J10-1"));
            // A manual receipt for nBob on the crypto source, carrying its own currency.
            Assert.True(B.ADD_DEPT_MANUAL_RECEIPT(new TRX_TRANS_RECEIPT_ADD { oReceipt = new TRX_TRANS_RECEIPT { UserID = nBob, DeptSourceID = nSrc2, Amount = 100, Curr = "USDT", UTR = "J10-2" } }).Result);
            // Before any decision the receipt amount sits in Pending, not in Balance.
            Assert.Equal(8000, S.Wallet(nAnn).Pending);

            TRX_TRANS_RECEIPT_GET oAnn = B.GET_CLNT_RECEIPT(Param(nAnn)).Single();
            // The stored rate is the source's 80, and AmountUSD = 8000 / 80 − 2 = 98.
            Assert.Equal((STATUS.PENDING, 80.0, 98.0), (oAnn.oReceipt.Status, oAnn.oReceipt.ExchRate, oAnn.oReceipt.AmountUSD));
            int nBobPay = B.GET_CLNT_RECEIPT(Param(nBob)).Single().PayID;

            // v2 acceptance into wallet account 1; Amount_Org 7840 equals 98 × 80.
            Assert.True(B.UPDATE_DEPT_RECEIPT_STATUS(new TRX_TRANS_RECEIPT_STATUS_v2 { CreatedBy = 1, PayID = oAnn.PayID, UserID = nAnn, Status = STATUS.ACCEPTED, Wallet_Account = 1, Amount = 8000, Amount_Org = 7840, Source = 0 }).Result);
            // v1 rejection of nBob's receipt.
            Assert.True(B.UPDATE_DEPT_RECEIPT(new TRX_TRANS_RECEIPT_STATUS { PayID = nBobPay, UserID = nBob, Status = STATUS.REJECTED, Amount = 100, Source = 1 }).Result);

            // Acceptance credits the full 8000, not the amount after the fee.
            Assert.Equal(8000, S.Wallet(nAnn).Balance);
            TRX_TRANS_RECEIPT_GET oAccepted = B.GET_CLNT_RECEIPT(Param(nAnn)).Single();
            Assert.Equal(STATUS.ACCEPTED, oAccepted.oReceipt.Status);
            // The accepted receipt is tied to a ledger entry.
            Assert.True(oAccepted.oReceipt.LedgerID > 0);
            Assert.Equal(STATUS.REJECTED, B.GET_CLNT_RECEIPT(Param(nBob)).Single().oReceipt.Status);

            // the back office sees each receipt with its source (the client receipt leaves the source cache whole)
            TRX_TRANS_RECEIPT_GET_ALL oAdm = B.GET_ADM_RECEIPT(new FILTER_INFO { Reserve1 = "0", dtFrom = "2020-01-01", dtTo = "2100-01-01", Initial = 1, MaxCount = 100 });
            // The back office row is matched by PayID.
            TRX_TRANS_RECEIPT_ADM_GET oAdmAnn = oAdm.lstTrans.Single(t => t.PayID == oAnn.PayID);
            Assert.Equal(("J10Bank", CMT_DEPT_SOURCE.BANK), (oAdmAnn.DeptName, oAdmAnn.oSource));
            Assert.Equal(("J10Coin", CMT_DEPT_SOURCE.CRYPTO), (oAdm.lstTrans.Single(t => t.PayID == nBobPay).DeptName, oAdm.lstTrans.Single(t => t.PayID == nBobPay).oSource));

            // a new start on the same database knows the v2 source of a receipt added after it
            Bravifen oAgain = S.Db.Start();
            // The new receipt is found again by its UTR, which the admin read returns as Refer.
            Assert.True(oAgain.ADD_CLNT_RECEIPT(new DEPT_TRANS_RECEIPT_ADD { oReceipt = new TRX_TRANS_RECEIPT { UserID = nBob, DeptSourceID = nSrc2, Amount = 5, UTR = "J10-3", Status = STATUS.PENDING } }).Result);
            Assert.Equal("J10Coin", oAgain.GET_ADM_RECEIPT(new FILTER_INFO { Reserve1 = "0", dtFrom = "2020-01-01", dtTo = "2100-01-01", Initial = 1, MaxCount = 100 }).lstTrans.Single(t => t.oReceipt.Refer == "J10-3").DeptName);

            // PROCESS_STAT_CRM: the pending receipt, then its success, land in the source's statistics
            TRX_IN_PARAM oBySrc = new TRX_IN_PARAM { Reserve1 = "0", Reserve2 = nSrc.ToString(), Reserve4 = "2020-01-01", Reserve5 = "2100-01-01", Reserve6 = "1", Reserve7 = "10" };
            // The statistics may lag behind the decision, so the read is retried every 100 ms, up
            // to 100 times (about 10 seconds), until a success is counted.
            TRX_STAT_DEPT_SRC_GET oStat = null;
            for (int i = 0; i < 100 && (oStat == null || oStat.SuccessCnt == 0); i++, Thread.Sleep(100))
                oStat = B.GET_ADM_CLNT_RECEIPT_BY_SRC(oBySrc);
            // Once counted as a success, the 8000 receipt no longer counts as pending.
            Assert.Equal((1, 8000.0, 0, 0.0), (oStat.SuccessCnt, oStat.SuccessAmt, oStat.PendingCnt, oStat.PendingAmt));
            Assert.Equal(oAnn.PayID, oStat.lstReceipt.Single().PayID);
        }

        // A receipt on an older source, which has no exchange rate of its own, takes no rate from the client.
        [Fact]
        public void AReceiptOnASourceWithoutARateKeepsItsAmount()
        {
            // A database of its own, so the single source and user are the only ones; the v1 add
            // sets no exchange rate.
            Bravifen oOwn = new TestDb(false).Start();
            Assert.True(oOwn.ADD_ADM_DEPT_SOURCE(new TRX_DEPT_SOURCE_ADD { oSource = new TRX_DEPT_SOURCE { Source = CMT_DEPT_SOURCE.BANK, DeptName = "J10Old", Currency = "INR" } }).Result);
            int nSrc = oOwn.GET_DEPT_SOURCE(Param("0")).lstGet.Single().BankID;
            int nUser = (int)oOwn.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Old", Email = "old@j10.example", Phone = "1", Country = "IN" }).Profile;
            // The client sends a rate of 0.0001, which must be ignored.
            Assert.True(oOwn.ADD_CLNT_RECEIPT(new DEPT_TRANS_RECEIPT_ADD { oReceipt = new TRX_TRANS_RECEIPT { UserID = nUser, DeptSourceID = nSrc, Amount = 100, UTR = "J10-OLD", ExchRate = 0.0001 } }).Result);
            TRX_TRANS_RECEIPT oReceipt = oOwn.GET_CLNT_RECEIPT(Param(nUser)).Single().oReceipt;
            // Rate 1 and AmountUSD 100: the amount is kept as filed, not 100 / 0.0001.
            Assert.Equal((1.0, 100.0), (oReceipt.ExchRate, oReceipt.AmountUSD));
        }

        // A commission, a wallet entry and an entry in transit read back as what they were stored as.
        [Fact]
        public void LedgerTellsCommissionAndWalletFromDepositAndInTransitFromApproved()
        {
            int nUser = S.SignUp();
            string sWallet = S.Wallet(nUser).Account;
            // Local helper: one approved credit of 1 of the given type on the user's wallet,
            // returning the new ledger id.
            long Entry(CMT_TRANS_TYPE Type) => B.ADD_USER_LEDGER(new CMT_USER_TRANS { Account = sWallet, LoginId = nUser, Amount = 1, Status = CMT_STATUS.APPROVED, Trans_Source = CMT_DEBIT_CREDIT.CREDIT, Trans_type = Type }).Result;
            long nDep = Entry(CMT_TRANS_TYPE.DEPOSIT), nComm = Entry(CMT_TRANS_TYPE.IB_COMM), nWlt = Entry(CMT_TRANS_TYPE.WALLET);
            // Only the wallet entry is moved to MONEY_IN_TRANSIT, so its status must read back
            // different from the approved deposit.
            Assert.True(B.UPDATE_LEDGER_ENTRY_STATUS("", (int)nWlt, CMT_STATUS.MONEY_IN_TRANSIT).Result);
            var lstLedger = B.GET_ADM_LEDGER(new WLT_FILTER_INFO { Account = sWallet }).lstLedger;
            CMT_USER_TRANS Read(long nLed) => lstLedger.Single(l => l.LedgerID == nLed).oTrans;
            // Three distinct types show that deposit, commission and wallet entries are not stored
            // as one type.
            Assert.Equal(3, new[] { Read(nDep).Trans_type, Read(nComm).Trans_type, Read(nWlt).Trans_type }.Distinct().Count());
            Assert.NotEqual(Read(nDep).Status, Read(nWlt).Status);
        }

        [Fact]
        public void ReceiptRules_UnknownSourceDuplicateUtrUnknownPaymentAndRejectReleasesPending()
        {
            int nSrc = S.AddSourceV2("J10Rules", CMT_DEPT_SOURCE.BANK, 0, 1);
            int nUser = S.SignUp();
            // Source 9999 does not exist, so the manual receipt is refused.
            Assert.False(B.ADD_DEPT_MANUAL_RECEIPT(new TRX_TRANS_RECEIPT_ADD { oReceipt = new TRX_TRANS_RECEIPT { UserID = nUser, DeptSourceID = 9999, Amount = 10 } }).Result);
            Assert.True(S.Receipt(nUser, nSrc, 300, "DUP"));
            // Same UTR as the previous receipt: refused.
            Assert.False(S.Receipt(nUser, nSrc, 300, "DUP"));
            Assert.False(B.ADD_CLNT_RECEIPT(null).Result);
            // PayID 9999 is unknown to both the v2 and the v1 decision.
            Assert.Equal("Invalid payment request ", B.UPDATE_DEPT_RECEIPT_STATUS(new TRX_TRANS_RECEIPT_STATUS_v2 { PayID = 9999, UserID = nUser, Status = STATUS.ACCEPTED, Wallet_Account = 1, Amount = 1 }).MSG_USER);
            Assert.Equal("Invalid payment request ", B.UPDATE_DEPT_RECEIPT(new TRX_TRANS_RECEIPT_STATUS { PayID = 9999, UserID = nUser, Status = STATUS.ACCEPTED, Amount = 1 }).MSG_USER);

            // a rejected receipt takes its amount off the pending (UPDATE_REQ_AMOUNT); src's next wallet write keeps that
            Assert.True(S.Receipt(nUser, nSrc, 200, "R2"));
            // The test takes ascending PayID as filing order: aPay[0] is the 300 receipt, aPay[1]
            // the 200 one.
            int[] aPay = B.GET_CLNT_RECEIPT(Param(nUser)).OrderBy(r => r.PayID).Select(r => r.PayID).ToArray();
            // 300 + 200 = 500 pending.
            Assert.Equal(500, S.Wallet(nUser).Pending);
            // Rejecting the 300 takes it off pending: 500 − 300 = 200.
            Assert.True(B.UPDATE_DEPT_RECEIPT(new TRX_TRANS_RECEIPT_STATUS { PayID = aPay[0], UserID = nUser, Status = STATUS.REJECTED, Amount = 300 }).Result);
            // Accepting the 200 credits the balance but leaves pending at 200.
            Assert.True(B.UPDATE_DEPT_RECEIPT(new TRX_TRANS_RECEIPT_STATUS { PayID = aPay[1], UserID = nUser, Status = STATUS.ACCEPTED, Amount = 200 }).Result);
            CMT_USER_ACCOUNT_INFO oDb = B.GET_USER_ACCOUNT_BY_ID(nUser).Single();
            // Both reads agree: balance 200, pending 200.
            Assert.Equal((200.0, 200.0), (oDb.Balance, oDb.Pending));
            Assert.Equal((200.0, 200.0), (S.Wallet(nUser).Balance, S.Wallet(nUser).Pending));
            // UPDATE_REQ_AMOUNT takes 200 off the user's pending, bringing it to 0.
            Assert.True(B.UPDATE_REQ_AMOUNT(200, nUser).Result);
            Assert.Equal(0, S.Wallet(nUser).Pending);
        }

        [Fact]
        public void WithdrawalsDebitAtAcceptanceV1AtRequestV2AndARefusedV2Refunds()
        {
            int nUser = S.SignUp();
            string sWallet = S.Wallet(nUser).Account;
            // Credits 1000 so the withdrawals have funds.
            Assert.True(S.AdminTrans(sWallet, nUser, 1000, 1).TransRef.Length > 0);

            // v1: nothing moves at request; acceptance debits and records the transfer
            Assert.True(B.MAKE_WITHDRAW_REQ(new WDRAW_REQ_ADD { oReq = new WDRAW_REQ_INFO { UserID = nUser, Source = DEPT_SOURCE_INDEX.BANK, Amount = 300, Reserve1 = "acc" } }).Result);
            WDRAW_REQ_GET oV1 = B.GET_CLNT_WITHDRAW_REQ(nUser).Single();
            Assert.Equal(1000, S.Wallet(nUser).Balance);
            // Accepting debits the 300: 1000 − 300 = 700.
            Assert.True(B.UPDATE_WDRAW_REQ_STATUS(new WDRAW_TRANS_STATUS { UserID = nUser, ReqID = oV1.ReqID, Status = STATUS.ACCEPT, Amount = 300 }).Result);
            Assert.Equal(700, S.Wallet(nUser).Balance);
            Assert.Equal(STATUS.ACCEPT, B.GET_CLNT_WITHDRAW_REQ(nUser).Single().Status);
            // The 300 transfer recorded for the request has a ledger entry.
            Assert.True(B.GET_WDRAW_REQ_TRANS(new WDRAW_TRANS_REQ_PARAM { ID = oV1.ReqID }).Single(t => t.Amount == 300).LedgerID > 0);
            Assert.Contains(B.GET_ADM_WDRAW_REQ(Of(nUser)).lst_Wdraw, w => w.oGet.ReqID == oV1.ReqID);

            // v2: the code from the withdrawal mail; the wallet is debited at request
            for (int i = 0; i < 2; i++)
            {
                // Each v2 request needs a fresh code; S.Code reads the newest, so the second round
                // does not reuse the first.
                Assert.True(B.GENERATE_OTP(new TDK_GENERATE_OTP { ProfileId = nUser, Source = TDK_OTP_SOURCE.WLT_WITH, Type = TDK_OTP_TYPE.OTP }).Result);
                // Amounts 200, then 100 (200 − 100 × i); each is debited when requested.
                Assert.True(B.MAKE_WITHDRAW_REQ_v2(new WDRAW_REQ_ADD { OTP = S.Code(nUser, TDK_OTP_SOURCE.WLT_WITH), oReq = new WDRAW_REQ_INFO { UserID = nUser, Source = DEPT_SOURCE_INDEX.CRYPTO, Amount = 200 - 100 * i, WLT_ACC = 1 } }).Result);
            }
            // 700 − 200 − 100 = 400.
            Assert.Equal(400, S.Wallet(nUser).Balance);
            WDRAW_REQ_GET[] aV2 = B.GET_CLNT_WITHDRAW_REQ_v2(Param(nUser)).OrderBy(w => w.ReqID).ToArray();
            Assert.Equal(new[] { 200.0, 100.0 }, aV2.Select(w => w.oReq.Amount));
            // Accepting the 200 moves nothing more, since it was debited at request.
            Assert.True(B.UPDATE_WDRAW_REQ_STATUS_v2(new WDRAW_TRANS_STATUS { UserID = nUser, ReqID = aV2[0].ReqID, Status = STATUS.ACCEPT, Amount = 200 }).Result);
            // Rejecting the 100 refunds it: 400 + 100 = 500.
            Assert.True(B.UPDATE_WDRAW_REQ_STATUS_v2(new WDRAW_TRANS_STATUS { UserID = nUser, ReqID = aV2[1].ReqID, Status = STATUS.REJECT, Amount = 100 }).Result);
            Assert.Equal(500, S.Wallet(nUser).Balance);
            // The by-id read agrees with the wallet read.
            Assert.Equal(500, B.GET_USER_ACCOUNT_BY_ID(nUser).Single().Balance);
            Assert.Equal(new[] { STATUS.ACCEPT, STATUS.REJECT }, B.GET_CLNT_WITHDRAW_REQ_v2(Param(nUser)).OrderBy(w => w.ReqID).Select(w => w.Status));
            Assert.Equal(2, B.GET_ADM_WDRAW_REQ_v2(Of(nUser)).lst_Wdraw.Count(w => w.oGet.oReq.UserID == nUser));
        }

        [Fact]
        public void WithdrawalRules_WrongCodeTooLargeAmountAndUnknownRequest()
        {
            int nUser = S.SignUp();
            // A balance of 50 for the amount check below.
            S.AdminTrans(S.Wallet(nUser).Account, nUser, 50, 1);
            B.GENERATE_OTP(new TDK_GENERATE_OTP { ProfileId = nUser, Source = TDK_OTP_SOURCE.WLT_WITH, Type = TDK_OTP_TYPE.OTP });
            string sCode = S.Code(nUser, TDK_OTP_SOURCE.WLT_WITH);
            WDRAW_REQ_INFO oReq = new WDRAW_REQ_INFO { UserID = nUser, Amount = 10, WLT_ACC = 1 };
            // Picks a six-digit code that cannot equal the real one.
            Assert.Equal("Invalid Withdraw Request OTP ", B.MAKE_WITHDRAW_REQ_v2(new WDRAW_REQ_ADD { OTP = sCode == "000000" ? "111111" : "000000", oReq = oReq }).MSG_USER);
            oReq.Amount = 51;
            // 51 exceeds the balance of 50, so it is refused even with the right code.
            Assert.StartsWith("Not enough wallet balance", B.MAKE_WITHDRAW_REQ_v2(new WDRAW_REQ_ADD { OTP = sCode, oReq = oReq }).MSG_USER);
            // Neither refusal debits the wallet or records a request.
            Assert.Equal(50, S.Wallet(nUser).Balance);
            Assert.Empty(B.GET_CLNT_WITHDRAW_REQ_v2(Param(nUser)));
            // Request 9999 is unknown to both the v1 and the v2 decision.
            Assert.Equal("Invalid Request Id ", B.UPDATE_WDRAW_REQ_STATUS(new WDRAW_TRANS_STATUS { UserID = nUser, ReqID = 9999, Status = STATUS.ACCEPT, Amount = 1 }).MSG_USER);
            Assert.Equal("Invalid Request Id ", B.UPDATE_WDRAW_REQ_STATUS_v2(new WDRAW_TRANS_STATUS { UserID = nUser, ReqID = 9999, Status = STATUS.REJECT, Amount = 1 }).MSG_USER);
            Assert.False(B.MAKE_WITHDRAW_REQ(null).Result);
        }

        [Fact]
        public void WalletsOpenedAndTransfersMoveBothSidesForSrcAndTheLibraryAlike()
        {
            // One limit set reused for send, receive, deposit and withdraw.
            CMT_ADM_LMT oLmt = new CMT_ADM_LMT { Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 5000, Lmt_Daily = 20000, Lmt_Overall = 100000 };
            // Account type 2012 with a send fee of 1; the 200 transfer below costs 2.
            Assert.True(B.ADD_ADM_ACCOUNT_TYPE(new CMT_ADM_ACT_TYPE { TypeID = 2012, Name = "USD", Currency = "USD", oSend = oLmt, oRecv = oLmt, oDeposit = oLmt, oWithdraw = oLmt, Info_Send = new CMT_ADM_ACT_TRANS { Fee = 1 } }).Result);
            // Looked up with "usd" against Currency "USD", so the match is expected to ignore
            // case.
            Assert.Equal(1.0, B.GET_ADM_ACCOUNT_TYPE(new CMT_ADM_ACT_TYPE_INFO { Currency = "usd" }).Single(t => t.TypeID == 2012).Info_Send.Fee);
            int nAnn = S.SignUp(), nBob = S.SignUp();
            // nAnn and nBob each open a USD account tagged usd.
            long nAnnUsd = B.OPEN_AN_ACCOUNT(new CMT_OPEN_ACCOUNT { Profile = nAnn, PkgID = 2012, Currency = "USD", Tag = "usd" }).AccountNo;
            long nBobUsd = B.OPEN_AN_ACCOUNT(new CMT_OPEN_ACCOUNT { Profile = nBob, PkgID = 2012, Currency = "USD", Tag = "usd" }).AccountNo;
            // A second account of the same type and tag for nBob is refused with account number 0.
            Assert.Equal(0, B.OPEN_AN_ACCOUNT(new CMT_OPEN_ACCOUNT { Profile = nBob, PkgID = 2012, Currency = "USD", Tag = "usd" }).AccountNo);
            // The v3 tag read with "USD" finds the account tagged "usd".
            Assert.Equal(nAnnUsd.ToString(), B.GET_USER_ACCOUNT_BY_TAG_v3(nAnn, "USD").Account);

            Assert.True(S.AdminTrans(nAnnUsd.ToString(), nAnn, 300, 1).TransRef.Length > 0);
            // nAnn sends 200 to nBob: fee 2, nBob receives 198.
            CMT_TRANS_RESP oResp = B.MAKE_TRX_WALLET_TRANS(new TRX_WLT_ITC { Profile = nAnn, oReq = Move(nAnnUsd, nBobUsd, 200) });
            Assert.Equal((198.0, 2.0), (oResp.Amount, oResp.Fee));
            // nAnn holds 300 − 200 = 100 and nBob 198; the v2 and v1 tag reads must agree.
            foreach ((int p, double bal) in new[] { (nAnn, 100.0), (nBob, 198.0) })
            {
                Assert.Equal(bal, B.GET_USER_ACCOUNT_BY_TAG_v2(p, "USD").Balance);
                Assert.Equal(bal, B.GET_USER_ACCOUNT_BY_TAG(p, "USD").Balance);
            }

            // src writes the balance it caches: after the library's transfer it starts from what the transfer left
            Assert.True(B.MAKE_WALLET_TRANS_INSTANT(Move(nBobUsd, nAnnUsd, 100)).TransRef.Length > 0);
            Assert.True(S.AdminTrans(nAnnUsd.ToString(), nAnn, 50, 1).TransRef.Length > 0);
            // nBob sends 100 and nAnn receives 99, then the admin adds 50: 100 + 99 + 50 = 249;
            // nBob keeps 198 − 100 = 98.
            Assert.Equal(249, B.GET_USER_ACCOUNT_BY_TAG(nAnn, "USD").Balance);
            Assert.Equal(249, B.GET_USER_ACCOUNT_BY_TAG_v2(nAnn, "USD").Balance);
            Assert.Equal(98, B.GET_USER_ACCOUNT_BY_TAG_v2(nBob, "USD").Balance);

            // The last entry listed for nBob's account is expected to be the 198 credit carrying
            // the transfer's TransRef.
            CMT_USER_LEDGER oCredit = B.GET_USER_LEDGER_INSTANT(new CMT_FILTER_LEDGER { Profile = nBob, Account = nBobUsd.ToString() }).lstLedger.Last();
            Assert.Equal((198.0, CMT_DEBIT_CREDIT.CREDIT, oResp.TransRef), (oCredit.oTrans.Amount, oCredit.oTrans.Trans_Source, oCredit.oTrans.Reference));
            // nAnn's usd ledger holds four entries: admin 300, transfer out 200, transfer in 99,
            // admin 50.
            Assert.Equal(4, B.GET_ADM_LEDGER_BY_TAG(new WLT_FILTER_INFO { Tag = "usd", Profile = nAnn }).Count);

            // nBob holds 98, so sending 99 is refused.
            Assert.StartsWith("Not enough balance", B.MAKE_WALLET_TRANS_INSTANT(Move(nBobUsd, nAnnUsd, 99)).MSG);
            // A USD account to the default wallet is refused for the currency mismatch.
            Assert.StartsWith("Wallets are in different currencies", B.MAKE_WALLET_TRANS_INSTANT(Move(nBobUsd, S.Wallet(nAnn).Account, 1)).MSG);
            // Deleting type 2012 succeeds once; the second delete finds nothing.
            Assert.True(B.DEL_ADM_ACCOUNT_TYPE(new CMT_PARAM_INFO { ID = 2012 }).Result);
            Assert.False(B.DEL_ADM_ACCOUNT_TYPE(new CMT_PARAM_INFO { ID = 2012 }).Result);
        }

        [Fact]
        public void WalletMoves_AdminAndSingleWalletTransactionsMoveWhatTheirLedgerRecords()
        {
            int nUser = S.SignUp();
            string sWallet = S.Wallet(nUser).Account;
            // 500 credited and 120 debited leave 380, with nothing pending.
            Assert.True(S.AdminTrans(sWallet, nUser, 500, 1).TransRef.Length > 0);
            Assert.True(S.AdminTrans(sWallet, nUser, 120, 2).TransRef.Length > 0);
            Assert.Equal((380.0, 0.0), (B.GET_USER_ACCOUNT_BY_ID(nUser).Single().Balance, B.GET_USER_ACCOUNT_BY_ID(nUser).Single().Pending));
            // Single-wallet moves with no receiver: a deposit of 20 and a withdrawal of 50 take
            // 380 to 350.
            Assert.True(B.MAKE_WALLET_TRANS_INSTANT_v2(new CMT_TRANS_REQ { Type = CMT_TRANS_TYPE.DEPOSIT, SenderID = sWallet, Amount = 20 }).TransRef.Length > 0);
            Assert.True(B.MAKE_WALLET_TRANS_INSTANT_v2(new CMT_TRANS_REQ { Type = CMT_TRANS_TYPE.WITHDRAW, SenderID = sWallet, Amount = 50 }).TransRef.Length > 0);
            // Unknown wallet 999 gets no reference; ?? "" lets null and empty pass alike.
            Assert.Equal("", B.MAKE_WALLET_TRANS_INSTANT_v2(new CMT_TRANS_REQ { Type = CMT_TRANS_TYPE.DEPOSIT, SenderID = "999", Amount = 5 }).TransRef ?? "");
            Assert.Equal(350, B.GET_USER_ACCOUNT_BY_ID(nUser).Single().Balance);

            CMT_ADM_USER_TRANS_ALL oAll = B.GET_ADM_USER_TRANS(new WLT_FILTER_INFO { Profile = nUser });
            // Four moves: credits 500 + 20 = 520, debits 120 + 50 = 170.
            Assert.Equal((4, 520.0, 170.0), (oAll.Count, oAll.Total_Credit, oAll.Total_Debit));

            // ledger entries by hand: only the wallet's owner, then a status and a deletion the reads follow
            Assert.Equal(0, B.ADD_USER_LEDGER(new CMT_USER_TRANS { Account = sWallet, LoginId = nUser + 1000, Amount = 5 }).Result);
            // After the refused entry by a profile that does not own the wallet (Result 0), the
            // owner's entry starts as pending and is then approved.
            long nLed = B.ADD_USER_LEDGER(new CMT_USER_TRANS { Account = sWallet, LoginId = nUser, Amount = 5, Status = CMT_STATUS.PENDING, Trans_Source = CMT_DEBIT_CREDIT.CREDIT }).Result;
            Assert.True(B.UPDATE_LEDGER_ENTRY_STATUS("", (int)nLed, CMT_STATUS.APPROVED).Result);
            Assert.Equal(CMT_STATUS.APPROVED, B.GET_ADM_LEDGER(new WLT_FILTER_INFO { Account = sWallet }).lstLedger.Single(l => l.LedgerID == nLed).oTrans.Status);
            // The delete succeeds once; the second finds no entry.
            Assert.True(B.DEL_LEDGER_ENTRY("", (int)nLed).Result);
            Assert.False(B.DEL_LEDGER_ENTRY("", (int)nLed).Result);
            // The count is back to the four moves, and the balance stays 350: the hand entry never
            // changed it.
            Assert.Equal(4, B.GET_ADM_LEDGER(new WLT_FILTER_INFO { Account = sWallet }).Count);
            Assert.Equal(350, B.GET_USER_ACCOUNT_BY_ID(nUser).Single().Balance);
        }

        private static CMT_TRANS_REQ Instant(CMT_TRANS_TYPE Type, string Sender, double Amount, string Receipt = null, string CallBack = null) =>
            new CMT_TRANS_REQ { Type = Type, SenderID = Sender, ReceiptID = Receipt, Amount = Amount, CallBack = CallBack };

        [Fact]
        public void WalletFees_AManualFeeIsChargedOnceAndAnInstantDepositLeavesPendingAlone()
        {
            // A database of its own, so the settings and the first user (profile 1) belong to this
            // test alone.
            TestDb oDb = new TestDb(false);
            Bravifen A = oDb.Start();
            // Manual fee handling for deposits and withdrawals, commission 2 each.
            Assert.True(A.ADD_CRM_SETTINGS(new TRX_MST_SETTINGS { oFT_Dept = AUTO_MANUAL.MANUAL, oFT_WDRAW = AUTO_MANUAL.MANUAL, DEPO_Comm = 2, WDRAW_Comm = 2, oAlerts = new System.Collections.Generic.List<ALERT_INFO> { (ALERT_INFO)1 } }).Result);
            Assert.Equal(1, A.MAKE_USER_SIGNUP(new TRX_USER_SIGNUP { First = "Fee", Email = "fee@j3.example", Phone = "7", Country = "IN" }).Profile);
            // A new instance is started after the settings and the user were stored, and the calls
            // below run on it.
            A = oDb.Start();
            string sWallet = A.GET_USER_ACCOUNT_BY_TAG_v2(1, "0").Account;
            // A plain DEPOSIT of 1000 is credited in full.
            Assert.True(A.MAKE_WALLET_TRANS_INSTANT_v2(Instant(CMT_TRANS_TYPE.DEPOSIT, sWallet, 1000)).TransRef.Length > 0);
            // A DEPOSIT_INT of 100 pays fee 2 and credits 98.
            CMT_TRANS_RESP oDep = A.MAKE_WALLET_TRANS_INSTANT_v2(Instant(CMT_TRANS_TYPE.DEPOSIT_INT, sWallet, 100));
            Assert.Equal((98.0, 2.0), (oDep.Amount, oDep.Fee));
            // 1000 + 98 = 1098, and pending stays 0.
            Assert.Equal((1098.0, 0.0), (A.GET_USER_ACCOUNT_BY_ID(1).Single().Balance, A.GET_USER_ACCOUNT_BY_ID(1).Single().Pending));
            // Withdrawing 100 charges fee 2, yet the balance drops by exactly 100 (1098 → 998), so
            // the fee is taken inside the amount.
            Assert.True(A.MAKE_WALLET_TRANS_INSTANT_v2(Instant(CMT_TRANS_TYPE.WITHDRAW, sWallet, 100)).Fee == 2);
            Assert.Equal(998, A.GET_USER_ACCOUNT_BY_ID(1).Single().Balance);
        }

        [Fact]
        public void WalletToMT5_TheAccountGetsWhatTheWalletPaidOrTheWalletIsRefunded()
        {
            TestDb oDb = new TestDb(false);
            // Configures the service for the "mt5-wallet" server config; Open returns the trading
            // account number used below.
            Bravifen A = ServiceSetup.Configure(oDb, "mt5-wallet", false, null);
            long nAccount = ServiceSetup.Open(A, 1, 100);
            // A separate manager client on the same database reads and deletes the trading
            // account.
            MT5ManagerAPI.MT5ManagerAPI oMT5 = new MT5ManagerAPI.MT5ManagerAPI(oDb.Logger, oDb.DB, oDb.MT, "observer.log");
            // Registers manager 9 for the same server config; the calls below address it by index
            // 9.
            oMT5.INITIAL_ADD_ADMIN(new MT_MANAGER_INFO { ManagerID = 9, Manager_Index = 9, Password = "pw", ServerConfig = "mt5-wallet" });
            string sWallet = A.GET_USER_ACCOUNT_BY_TAG_v2(1, "0").Account;
            // Funds the wallet with 100.
            Assert.True(A.MAKE_WALLET_TRANS_INSTANT_v2(Instant(CMT_TRANS_TYPE.DEPOSIT, sWallet, 100)).TransRef.Length > 0);

            // the wallet pays 10 (CallBack): the account gets 10, not the 50 the request's Amount names
            Assert.Equal(10, A.MAKE_WALLET_TRANS_INSTANT_v2(Instant(CMT_TRANS_TYPE.CREDIT_MT5, sWallet, 50, nAccount.ToString(), "10")).Amount);
            // Wallet 100 − 10 = 90; the trading account holds 10.
            Assert.Equal((90.0, 10.0), (A.GET_USER_ACCOUNT_BY_ID(1).Single().Balance, oMT5.GET_ACCOUNT_INFO(nAccount, 9).Balance));

            // the trade server no longer has the account: the deposit fails and the wallet keeps its money and its ledger
            Assert.True(oMT5.DELETE_ACCOUNT(new MQ_MGR_DATA_REQ_BY_ID_MID { Account = nAccount, ManagerIndex = 9 }).Result);
            // LedgerID 0: no ledger entry was written for the failed deposit.
            Assert.Equal(0, A.MAKE_WALLET_TRANS_INSTANT_v2(Instant(CMT_TRANS_TYPE.CREDIT_MT5, sWallet, 10, nAccount.ToString(), "10")).LedgerID);
            Assert.Equal(90, A.GET_USER_ACCOUNT_BY_ID(1).Single().Balance);
            // Two entries: the 100 deposit and the first 10 transfer.
            Assert.Equal(2, A.GET_ADM_LEDGER(new WLT_FILTER_INFO { Account = sWallet }).Count);
        }

        [Fact]
        public void ReceiptDecisions_TakeEffectOnceAndOnlyWhenTheWalletIsCredited()
        {
            int nSrc = S.AddSourceV2("J10Once", CMT_DEPT_SOURCE.BANK, 0, 1);
            int nUser = S.SignUp(), nOther = S.SignUp();
            // Three receipts for nUser (100, 40, 500) and one for nOther (7); each UTR is built
            // from user and amount, so they differ.
            foreach ((int u, double a) in new[] { (nUser, 100.0), (nUser, 40.0), (nUser, 500.0), (nOther, 7.0) })
                Assert.True(S.Receipt(u, nSrc, a, "ONCE-" + u + "-" + a));
            // aPay[0..2] are the 100, 40 and 500 receipts, in filing order.
            int[] aPay = B.GET_CLNT_RECEIPT(Param(nUser)).OrderBy(r => r.PayID).Select(r => r.PayID).ToArray();
            // UserID names nOther, yet the money must go to the receipt's owner.
            TRX_TRANS_RECEIPT_STATUS_v2 oAccept = new TRX_TRANS_RECEIPT_STATUS_v2 { CreatedBy = 1, PayID = aPay[0], UserID = nOther, Status = STATUS.ACCEPTED, Wallet_Account = 1, Amount = 100 };
            Assert.True(B.UPDATE_DEPT_RECEIPT_STATUS(oAccept).Result);
            // A repeated v2 acceptance is refused, as is a v1 acceptance of the same receipt.
            Assert.False(B.UPDATE_DEPT_RECEIPT_STATUS(oAccept).Result);
            Assert.False(B.UPDATE_DEPT_RECEIPT(new TRX_TRANS_RECEIPT_STATUS { PayID = aPay[0], UserID = nUser, Status = STATUS.ACCEPTED, Amount = 100 }).Result);
            // nUser got the 100; nOther got nothing.
            Assert.Equal((100.0, 0.0), (S.Wallet(nUser).Balance, S.Wallet(nOther).Balance));
            // Rejecting the 40 succeeds the first time only.
            for (int i = 0; i < 2; i++)
                Assert.Equal(i == 0, B.UPDATE_DEPT_RECEIPT(new TRX_TRANS_RECEIPT_STATUS { PayID = aPay[1], UserID = nOther, Status = STATUS.REJECTED, Amount = 40 }).Result);
            // 100 + 40 + 500 = 640 filed, minus the rejected 40 = 600; the accepted 100 still
            // counts.
            Assert.Equal(600, S.Wallet(nUser).Pending);

            // a credit the wallet refuses (over its limit) leaves the receipt pending
            Assert.True(B.UPDATE_USER_RISK_LIMIT(new CMT_ADM_LMT { AccountID = S.Wallet(nUser).Account, Send_Recv = 1, Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 200, Lmt_Daily = 1000, Lmt_Overall = 1000 }).Result);
            // The 500 receipt exceeds the per-transaction limit of 200 just set.
            oAccept.PayID = aPay[2];
            oAccept.Amount = 500;
            Assert.False(B.UPDATE_DEPT_RECEIPT_STATUS(oAccept).Result);
            // The receipt stays pending and the balance stays 100.
            Assert.Equal((STATUS.PENDING, 100.0), (B.GET_CLNT_RECEIPT(Param(nUser)).Single(r => r.PayID == aPay[2]).oReceipt.Status, S.Wallet(nUser).Balance));

            // the back office count filtered by email counts what the page lists
            TRX_TRANS_RECEIPT_GET_ALL oAdm = B.GET_ADM_RECEIPT(new FILTER_INFO { Reserve1 = "0", oType = FILTER_TYPE.EMAIL, Value = "u" + nUser + "@", dtFrom = "2020-01-01", dtTo = "2100-01-01", Initial = 1, MaxCount = 100 });
            // Count must equal the rows listed, three of which belong to nUser.
            Assert.Equal((oAdm.lstTrans.Count, 3), (oAdm.Count, oAdm.lstTrans.Count(t => t.oReceipt.UserID == nUser)));
        }

        [Fact]
        public void WithdrawDecisions_TakeEffectOnceOnTheRequestersWalletForTheAmountAsked()
        {
            int nUser = S.SignUp(), nOther = S.SignUp();
            Assert.True(S.AdminTrans(S.Wallet(nUser).Account, nUser, 1000, 1).TransRef.Length > 0);
            Assert.True(B.GENERATE_OTP(new TDK_GENERATE_OTP { ProfileId = nUser, Source = TDK_OTP_SOURCE.WLT_WITH, Type = TDK_OTP_TYPE.OTP }).Result);
            // The v2 request for 300 is debited at once: 1000 → 700.
            Assert.True(B.MAKE_WITHDRAW_REQ_v2(new WDRAW_REQ_ADD { OTP = S.Code(nUser, TDK_OTP_SOURCE.WLT_WITH), oReq = new WDRAW_REQ_INFO { UserID = nUser, Amount = 300, WLT_ACC = 1 } }).Result);
            // The rejection names the wrong user and an amount of 900.
            WDRAW_TRANS_STATUS oReject = new WDRAW_TRANS_STATUS { UserID = nOther, ReqID = B.GET_CLNT_WITHDRAW_REQ_v2(Param(nUser)).Single().ReqID, Status = STATUS.REJECT, Amount = 900 };
            // The refund goes to the requester for the 300 asked, bringing 700 back to 1000;
            // nOther gains nothing.
            Assert.True(B.UPDATE_WDRAW_REQ_STATUS_v2(oReject).Result);
            // A second rejection, and then an acceptance, of the decided request are refused.
            Assert.False(B.UPDATE_WDRAW_REQ_STATUS_v2(oReject).Result);
            oReject.Status = STATUS.ACCEPT;
            Assert.False(B.UPDATE_WDRAW_REQ_STATUS_v2(oReject).Result);
            Assert.Equal((1000.0, 0.0), (S.Wallet(nUser).Balance, S.Wallet(nOther).Balance));

            // v1: accepted twice, debited once, from the requester
            Assert.True(B.MAKE_WITHDRAW_REQ(new WDRAW_REQ_ADD { oReq = new WDRAW_REQ_INFO { UserID = nUser, Amount = 200 } }).Result);
            // v1 acceptance under nOther's id; the 200 is still debited from nUser.
            WDRAW_TRANS_STATUS oAccept = new WDRAW_TRANS_STATUS { UserID = nOther, ReqID = B.GET_CLNT_WITHDRAW_REQ(nUser).Single().ReqID, Status = STATUS.ACCEPT, Amount = 200 };
            Assert.True(B.UPDATE_WDRAW_REQ_STATUS(oAccept).Result);
            Assert.False(B.UPDATE_WDRAW_REQ_STATUS(oAccept).Result);
            // 1000 − 200 = 800, debited once.
            Assert.Equal(800, S.Wallet(nUser).Balance);
        }

        [Fact]
        public void AdminWalletMove_ThatMovesNoWalletLeavesNoLedgerEntry()
        {
            int nUser = S.SignUp();
            string sWallet = S.Wallet(nUser).Account;
            // A trailing space makes the account match no wallet, so no reference comes back.
            Assert.Equal("", S.AdminTrans(sWallet + " ", nUser, 100, 1).TransRef ?? "");
            // No ledger entry is written and no balance moves.
            Assert.Equal((0, 0.0), (B.GET_ADM_LEDGER(new WLT_FILTER_INFO { Account = sWallet }).Count, S.Wallet(nUser).Balance));
        }

        [Fact]
        public void ReceiptMail_NamesOnlyTheWalletTheDepositGoesTo()
        {
            // Local SMTP sink that collects the mail Bravifen sends, for reading back.
            MailSink oMail = new MailSink();
            Assert.True(B.ADD_MAILER_SMTP(new SMTP_INFO_v2 { Host = "127.0.0.1", Port = oMail.Port, Email = "crm@example.com" }).Result);
            CMT_ADM_LMT oLmt = new CMT_ADM_LMT { Status = ENABLE_DISABLE.ENABLE, Lmt_PerTrans = 5000, Lmt_Daily = 20000, Lmt_Overall = 100000 };
            B.ADD_ADM_ACCOUNT_TYPE(new CMT_ADM_ACT_TYPE { TypeID = 2064, Name = "EUR", Currency = "EUR", oSend = oLmt, oRecv = oLmt, oDeposit = oLmt, oWithdraw = oLmt });
            int nUser = S.SignUp();
            // The user now has a EUR wallet besides the default one.
            Assert.True(B.OPEN_AN_ACCOUNT(new CMT_OPEN_ACCOUNT { Profile = nUser, PkgID = 2064, Currency = "EUR", Tag = "eur" }).AccountNo > 0);
            // A receipt of 50 on a new source, filed to the default wallet.
            Assert.True(S.Receipt(nUser, S.AddSourceV2("J10Mail", CMT_DEPT_SOURCE.BANK, 0, 1), 50, "MAIL-1"));
            string sTo = "u" + nUser + "@j3.example", sWallet = S.Wallet(nUser).Account;
            // The receipt mail names the default wallet after "to wallet".
            Assert.Equal(sWallet, oMail.Find(sTo, @"to wallet (\S+) by"));
            // The negative lookahead matches any "to wallet X by" whose X is not the default
            // wallet; the test expects no such text, given as an empty string.
            Assert.Equal("", oMail.Find(sTo, @"to wallet (?!" + sWallet + @" )(\S+) by"));
            // Pending 50 sits on the default wallet and none on the EUR one.
            Assert.Equal((50.0, 0.0), (S.Wallet(nUser).Pending, S.Wallet(nUser, "EUR").Pending));
        }
    }
}
