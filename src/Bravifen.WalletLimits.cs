/*
 * Checks and records per-account wallet limits, works out transfer fees and processing type, loads
 * limit rows and account-tag lookups, searches wallet profiles, and runs a background refresh of
 * trading-account figures. Most methods read or write shared in-memory Hashtables:
 * ht_User_Account_Rsk maps an account to its limit record, ht_User_Account_BY_ID maps a profile to
 * its account list, ht_User_Account_Info maps an account to its details, and ht_User_Pkg maps a
 * plan to its package. Database work uses the shared oConnection, which several methods reopen
 * through InitializeDB when it is not open. Failures are logged through oLogMsg and swallowed, so
 * callers get an empty or default result instead of an exception.
 */
using LoggerNxLib;
using StructNxLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Bravifen
{
    public partial class Bravifen
    {
        #region Quick Triangle

        /// <summary>
        /// Builds a transaction reference by joining two decimal strings: the whole milliseconds
        /// elapsed from dtConstant to the current UTC time, then the current value of the shared
        /// counter nTransRefSeq. The counter is then advanced, so two calls in the same millisecond
        /// still differ in their trailing digits as long as the counter has not wrapped between
        /// them.
        /// </summary>
        private string GET_TRANS_REFERENCE()
        {
            string _ref = "";
            try
            {
                DateTime _nowTime = DateTime.Now.ToUniversalTime();
                // Worked example: if 123456789 ms have elapsed and nTransRefSeq is 1000, the
                // result is "1234567891000". The milliseconds are cast to long before ToString, so
                // the fraction is dropped and no decimal point appears.
                _ref = ((long)(_nowTime - dtConstant).TotalMilliseconds).ToString() + nTransRefSeq.ToString();
                nTransRefSeq++;
                // The counter is reset only after it passes 9900. Starting from 1000, it hands out
                // 1000 through 9900, and then 9901 is replaced by 1000. While it stays in that
                // range, the suffix is always four digits.
                if (nTransRefSeq > 9900)
                {
                    nTransRefSeq = 1000;
                }
            }
            catch (Exception ex)
            {
                // If anything throws before _ref is assigned, the method logs the error and
                // returns the empty string.
                oLogMsg.logMsg("GET_REFERENCE: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return _ref;
        }

        /// <summary>
        /// Checks whether Amount fits the account's limits for one kind of movement, chosen by
        /// Send_Recv. It applies three tests in order, each inclusive: the per-transaction limit,
        /// then the current daily total plus Amount against the daily limit, then the current
        /// overall total plus Amount against the overall limit. The first test that fails sets
        /// ERR_MSG, logs it, and stops the checks. The stored running totals are not changed here,
        /// and the returned Daily and Overall are only projected totals.
        /// </summary>
        private STRUCT_MASTER.CMT_TRANS_LIMIT_VALIDATE VALIDATE_TRANS_LIMIT(string Account, double Amount, int Send_Recv)
        {
            STRUCT_MASTER.CMT_TRANS_LIMIT_VALIDATE oVal = new STRUCT_MASTER.CMT_TRANS_LIMIT_VALIDATE();
            // Valid starts false, so it stays false with ERR_MSG unset when the account is not in
            // ht_User_Account_Rsk, when Send_Recv is not 1 to 4, or when the selected limit set is
            // not enabled.
            oVal.Valid = false;
            try
            {
                if (ht_User_Account_Rsk.Contains(Account))
                {
                    STRUCT_MASTER.CMT_USER_RISK_LMT oUserInfo = (STRUCT_MASTER.CMT_USER_RISK_LMT)ht_User_Account_Rsk[Account];
                    string Desc = "";

                    // Send_Recv codes: 1 checks oSend, 2 checks oRecv, 3 checks oWithdraw and 4
                    // checks oDeposit. Only one branch can match a given value.
                    if (Send_Recv == 1)
                    {
                        Desc = "Sender ";
                        // A limit set whose Status is anything other than ENABLE gives an invalid
                        // result with no error message. It is not treated as unlimited.
                        if (oUserInfo.oSend.Lmt_Stat.Status == ENABLE_DISABLE.ENABLE)
                        {
                            // The comparison uses <=, so an amount exactly equal to the
                            // per-transaction limit passes.
                            if (Amount <= oUserInfo.oSend.Lmt_Stat.Lmt_PerTrans)
                            {
                                // Example: Lmt_PerTrans 500, Lmt_Daily 1000, Curr_Daily 700. An
                                // Amount of 300 gives 1000, which passes because the test is
                                // inclusive. An Amount of 301 gives 1001 and fails with the
                                // daily-limit message.
                                double _dailyVal = Amount + oUserInfo.oSend.Curr_Daily;
                                if (_dailyVal <= oUserInfo.oSend.Lmt_Stat.Lmt_Daily)
                                {
                                    double _overall = Amount + oUserInfo.oSend.Curr_Overall;
                                    if (_overall <= oUserInfo.oSend.Lmt_Stat.Lmt_Overall)
                                    {
                                        // On success the caller receives the projected totals
                                        // (Amount already added) in Daily and Overall. These are
                                        // the values a caller would store as the new running
                                        // totals once the transaction is committed.
                                        oVal.Valid = true;
                                        oVal.Daily = _dailyVal;
                                        oVal.Overall = _overall;
                                        // The record is stored back unchanged, under its own
                                        // AccountID rather than under the Account argument.
                                        ht_User_Account_Rsk[oUserInfo.AccountID] = oUserInfo;
                                    }
                                    else
                                    {
                                        // The message reports the stored total before this Amount,
                                        // not the projected total that actually failed the test.
                                        oVal.ERR_MSG = Desc + "Overall Limit Reached: [Curr Value: " + oUserInfo.oSend.Curr_Overall.ToString() + ", Max Limit: " + oUserInfo.oSend.Lmt_Stat.Lmt_Overall.ToString();
                                        oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                    }
                                }
                                else
                                {
                                    oVal.ERR_MSG = Desc + "Daily Limit Reached: [Curr Value: " + oUserInfo.oSend.Curr_Daily.ToString() + ", Max Limit: " + oUserInfo.oSend.Lmt_Stat.Lmt_Daily.ToString();
                                    oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                }
                            }
                            else
                            {
                                oVal.ERR_MSG = Desc + "Transaction Limit Reached: [Curr Value: " + Amount.ToString() + ", Exp Limit: " + oUserInfo.oSend.Lmt_Stat.Lmt_PerTrans.ToString();
                                oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                            }
                        }
                    }

                    // Same three inclusive checks as case 1, applied to the receive limits in
                    // oRecv.
                    if (Send_Recv == 2)
                    {
                        Desc = "Receipt ";
                        if (oUserInfo.oRecv.Lmt_Stat.Status == ENABLE_DISABLE.ENABLE)
                        {
                            if (Amount <= oUserInfo.oRecv.Lmt_Stat.Lmt_PerTrans)
                            {
                                double _dailyVal = Amount + oUserInfo.oRecv.Curr_Daily;
                                if (_dailyVal <= oUserInfo.oRecv.Lmt_Stat.Lmt_Daily)
                                {
                                    double _overall = Amount + oUserInfo.oRecv.Curr_Overall;
                                    if (_overall <= oUserInfo.oRecv.Lmt_Stat.Lmt_Overall)
                                    {
                                        oVal.Valid = true;
                                        oVal.Daily = _dailyVal;
                                        oVal.Overall = _overall;
                                        ht_User_Account_Rsk[oUserInfo.AccountID] = oUserInfo;
                                    }
                                    else
                                    {
                                        oVal.ERR_MSG = Desc + "Overall Limit Reached: [Curr Value: " + oUserInfo.oRecv.Curr_Overall.ToString() + ", Max Limit: " + oUserInfo.oRecv.Lmt_Stat.Lmt_Overall.ToString();
                                        oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                    }
                                }
                                else
                                {
                                    oVal.ERR_MSG = Desc + "Daily Limit Reached: [Curr Value: " + oUserInfo.oRecv.Curr_Daily.ToString() + ", Max Limit: " + oUserInfo.oRecv.Lmt_Stat.Lmt_Daily.ToString();
                                    oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                }
                            }
                            else
                            {
                                oVal.ERR_MSG = Desc + "Transaction Limit Reached: [Curr Value: " + Amount.ToString() + ", Exp Limit: " + oUserInfo.oRecv.Lmt_Stat.Lmt_PerTrans.ToString();
                                oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                            }
                        }
                    }

                    // Same checks applied to oWithdraw. The messages in this branch use the same
                    // "Receipt " prefix as case 2.
                    if (Send_Recv == 3)
                    {
                        Desc = "Receipt ";
                        if (oUserInfo.oWithdraw.Lmt_Stat.Status == ENABLE_DISABLE.ENABLE)
                        {
                            if (Amount <= oUserInfo.oWithdraw.Lmt_Stat.Lmt_PerTrans)
                            {
                                double _dailyVal = Amount + oUserInfo.oWithdraw.Curr_Daily;
                                if (_dailyVal <= oUserInfo.oWithdraw.Lmt_Stat.Lmt_Daily)
                                {
                                    double _overall = Amount + oUserInfo.oWithdraw.Curr_Overall;
                                    if (_overall <= oUserInfo.oWithdraw.Lmt_Stat.Lmt_Overall)
                                    {
                                        oVal.Valid = true;
                                        oVal.Daily = _dailyVal;
                                        oVal.Overall = _overall;
                                        ht_User_Account_Rsk[oUserInfo.AccountID] = oUserInfo;
                                    }
                                    else
                                    {
                                        oVal.ERR_MSG = Desc + "Overall Limit Reached: [Curr Value: " + oUserInfo.oWithdraw.Curr_Overall.ToString() + ", Max Limit: " + oUserInfo.oWithdraw.Lmt_Stat.Lmt_Overall.ToString();
                                        oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                    }
                                }
                                else
                                {
                                    oVal.ERR_MSG = Desc + "Daily Limit Reached: [Curr Value: " + oUserInfo.oWithdraw.Curr_Daily.ToString() + ", Max Limit: " + oUserInfo.oWithdraw.Lmt_Stat.Lmt_Daily.ToString();
                                    oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                }
                            }
                            else
                            {
                                oVal.ERR_MSG = Desc + "Transaction Limit Reached: [Curr Value: " + Amount.ToString() + ", Exp Limit: " + oUserInfo.oWithdraw.Lmt_Stat.Lmt_PerTrans.ToString();
                                oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                            }
                        }
                    }

                    // Same checks applied to oDeposit, again with the "Receipt " prefix in its
                    // messages.
                    if (Send_Recv == 4)
                    {
                        Desc = "Receipt ";
                        if (oUserInfo.oDeposit.Lmt_Stat.Status == ENABLE_DISABLE.ENABLE)
                        {
                            if (Amount <= oUserInfo.oDeposit.Lmt_Stat.Lmt_PerTrans)
                            {
                                double _dailyVal = Amount + oUserInfo.oDeposit.Curr_Daily;
                                if (_dailyVal <= oUserInfo.oDeposit.Lmt_Stat.Lmt_Daily)
                                {
                                    double _overall = Amount + oUserInfo.oDeposit.Curr_Overall;
                                    if (_overall <= oUserInfo.oDeposit.Lmt_Stat.Lmt_Overall)
                                    {
                                        oVal.Valid = true;
                                        oVal.Daily = _dailyVal;
                                        oVal.Overall = _overall;
                                        ht_User_Account_Rsk[oUserInfo.AccountID] = oUserInfo;
                                    }
                                    else
                                    {
                                        oVal.ERR_MSG = Desc + "Overall Limit Reached: [Curr Value: " + oUserInfo.oDeposit.Curr_Overall.ToString() + ", Max Limit: " + oUserInfo.oDeposit.Lmt_Stat.Lmt_Overall.ToString();
                                        oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                    }
                                }
                                else
                                {
                                    oVal.ERR_MSG = Desc + "Daily Limit Reached: [Curr Value: " + oUserInfo.oDeposit.Curr_Daily.ToString() + ", Max Limit: " + oUserInfo.oDeposit.Lmt_Stat.Lmt_Daily.ToString();
                                    oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                                }
                            }
                            else
                            {
                                oVal.ERR_MSG = Desc + "Transaction Limit Reached: [Curr Value: " + Amount.ToString() + ", Exp Limit: " + oUserInfo.oDeposit.Lmt_Stat.Lmt_PerTrans.ToString();
                                oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + oVal.ERR_MSG, LogItemSeverity.ERROR);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure here, such as a stored entry that is not a CMT_USER_RISK_LMT, leaves
                // Valid false.
                oLogMsg.logMsg("VALIDATE_TRANS_LIMIT: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oVal;
        }

        /// <summary>
        /// Overwrites the send-side running totals of an account with the given values; it does not
        /// add to them. Passing the Daily and Overall projections returned by VALIDATE_TRANS_LIMIT
        /// for case 1 sets the counters to include that transaction. Unknown accounts are ignored
        /// silently, and receive, withdraw and deposit totals are never touched here.
        /// </summary>
        private void UPDATE_RL_TRANS_LIMIT(string Account, double Overall, double CurrDaily)
        {
            try
            {
                if (ht_User_Account_Rsk.Contains(Account))
                {
                    STRUCT_MASTER.CMT_USER_RISK_LMT oUserInfo = (STRUCT_MASTER.CMT_USER_RISK_LMT)ht_User_Account_Rsk[Account];
                    oUserInfo.oSend.Curr_Overall = Overall;
                    oUserInfo.oSend.Curr_Daily = CurrDaily;
                    // Storing the record back is what makes the new totals persist in the table if
                    // CMT_USER_RISK_LMT is a value type, because the cast then yields a copy.
                    ht_User_Account_Rsk[Account] = oUserInfo;
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("UPDATE_RL_TRANS_LIMIT: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
        }

        /// <summary>
        /// Finds the fees and the processing route for a transaction from the accounts' limit
        /// records. For a transfer it reads the receiver's Info_Recv and the sender's Info_Send.
        /// For a withdrawal it reads only the receiver side. The route is INTERNAL unless any
        /// record consulted is marked EXTERNAL. Accounts missing from ht_User_Account_Rsk add no
        /// fee and do not affect the route. There is no try/catch, so a failed cast propagates to
        /// the caller.
        /// </summary>
        private STRUCT_MASTER.CMT_USER_VALIDATE_FEE_PROCESS GET_USER_PROCESS_TYPE(string _AccountTo, string _AccountFrom, STRUCT_MASTER.CMT_TRANS_TYPE oType)
        {
            STRUCT_MASTER.CMT_USER_VALIDATE_FEE_PROCESS oRsp = new STRUCT_MASTER.CMT_USER_VALIDATE_FEE_PROCESS();

            if (oType == STRUCT_MASTER.CMT_TRANS_TYPE.TRANSFER_ACTIVE)
            {
                STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE oPtype;
                // INTERNAL is the starting value, so a transfer between two unknown accounts is
                // reported as INTERNAL with both fees left at their defaults.
                oPtype = STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.INTERNAL;

                if (ht_User_Account_Rsk.Contains(_AccountTo))
                {
                    STRUCT_MASTER.CMT_USER_RISK_LMT oTo_det = (STRUCT_MASTER.CMT_USER_RISK_LMT)ht_User_Account_Rsk[_AccountTo];
                    oRsp.Fee_Recv = oTo_det.Info_Recv.Fee;

                    // The receiver alone can force the EXTERNAL route, whatever the sender's
                    // setting.
                    if (oTo_det.Info_Recv.Type == STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.EXTERNAL)
                    {
                        oPtype = STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.EXTERNAL;
                    }
                }


                if (ht_User_Account_Rsk.Contains(_AccountFrom))
                {
                    STRUCT_MASTER.CMT_USER_RISK_LMT oFrom_det = (STRUCT_MASTER.CMT_USER_RISK_LMT)ht_User_Account_Rsk[_AccountFrom];
                    oRsp.Fee_Send = oFrom_det.Info_Send.Fee;

                    // This check only ever raises the route to EXTERNAL and never lowers it.
                    // Example: receiver INTERNAL and sender EXTERNAL gives EXTERNAL, and both
                    // INTERNAL gives INTERNAL.
                    if (oFrom_det.Info_Send.Type == STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.EXTERNAL)
                    {
                        oPtype = STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.EXTERNAL;
                    }
                }

                oRsp.Type = oPtype;

            }

            // Withdrawals look only at _AccountTo and its receive-side settings. _AccountFrom is
            // not read, and Fee_Send keeps its default.
            if (oType == STRUCT_MASTER.CMT_TRANS_TYPE.WITHDRAW_ACTIVE)
            {
                STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE oPtype;
                oPtype = STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.INTERNAL;
                if (ht_User_Account_Rsk.Contains(_AccountTo))
                {
                    STRUCT_MASTER.CMT_USER_RISK_LMT oTo_det = (STRUCT_MASTER.CMT_USER_RISK_LMT)ht_User_Account_Rsk[_AccountTo];
                    oRsp.Fee_Recv = oTo_det.Info_Recv.Fee;

                    if (oTo_det.Info_Recv.Type == STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.EXTERNAL)
                    {
                        oPtype = STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE.EXTERNAL;
                    }
                }
                oRsp.Type = oPtype;
            }

            // For any transaction type other than TRANSFER_ACTIVE or WITHDRAW_ACTIVE, the response
            // is returned as constructed, with no fees or Type set.
            return oRsp;
        }

        #endregion

        #region New Optimized

        /// <summary>
        /// Loads every limit row for the filter's profile from tbl_User_Account_Lmt, optionally
        /// narrowed to one currency. Each row becomes a fully built CMT_USER_RISK_LMT with its four
        /// limit sets, four fee and process entries, flags, timestamp and tag. The result is built
        /// straight from the database, and neither ht_User_Account_Rsk nor any other table is
        /// touched.
        /// </summary>
        public List<STRUCT_MASTER.CMT_USER_RISK_LMT> GET_USER_RISK_BY_CURR_v2(STRUCT_MASTER.CMT_ADM_PARAM_FILTER oFilterObj)
        {

            List<STRUCT_MASTER.CMT_USER_RISK_LMT> _LMT = new List<STRUCT_MASTER.CMT_USER_RISK_LMT>();

            try
            {

                // A null filter yields an empty list without touching the database.
                if (oFilterObj == null) return _LMT;
                // The connection is reopened first when needed. If it still cannot be used,
                // ExecuteReader throws and the catch returns the empty list.
                if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                int _profile = oFilterObj.Profile;

                // The reader below reads columns by position, so this column order must stay in
                // step with the GetValue indexes. CreatedOn appears twice, at positions 30 and 42,
                // and UpdatedOn is at 31. WITH (NOLOCK) reads without shared locks, so rows may
                // include changes that are not yet committed.
                string selCmd = "Select oLmt.[LoginId], oLmt.[Account], oLmt.[Currency], oLmt.[Status], oLmt.[Balance], oLmt.[Pending], oLmt.[Status_PerTrans_Recv], oLmt.[Lmt_PerTrans_Recv], oLmt.[Lmt_Daily_Recv], oLmt.[Curr_Daily_Recv], oLmt.[Lmt_Overall_Recv], oLmt.[Curr_Overall_Recv], oLmt.[Status_PerTrans_Send], ";
                selCmd += " oLmt.[Lmt_PerTrans_Send], oLmt.[Lmt_Daily_Send], oLmt.[Curr_Daily_Send], oLmt.[Lmt_Overall_Send], oLmt.[Curr_Overall_Send], oLmt.[Status_PerTrans_Dept], oLmt.[Lmt_PerTrans_Dept], oLmt.[Lmt_Daily_Dept], oLmt.[Curr_Daily_Dept], oLmt.[Lmt_Overall_Dept], oLmt.[Curr_Overall_Dept], ";
                selCmd += "oLmt.[Status_PerTrans_WDraw], oLmt.[Lmt_PerTrans_WDraw], oLmt.[Lmt_Daily_WDraw], oLmt.[Curr_Daily_WDraw], oLmt.[Lmt_Overall_WDraw], oLmt.[Curr_Overall_WDraw],  oLmt.[CreatedOn], oLmt.[UpdatedOn], oLmt.[Fee_Dept], oLmt.[Fee_WDraw], oLmt.[Fee_Send], oLmt.[Fee_Recv], oLmt.[Process_Dept], ";
                selCmd += " oLmt.[Process_WDraw], oLmt.[Process_Send], oLmt.[Process_Recv], oLmt.Debit, oLmt.Credit,oLmt.[CreatedOn], oLmt.[Tag]  from tbl_User_Account_Lmt oLmt with(nolock)  where oLmt.LoginId =  @Profile ";


                // An empty Currency string means all currencies for the profile. A null Currency
                // throws here and ends in the catch with an empty list.
                if (oFilterObj.Currency.Length > 0)
                {
                    selCmd += " and oLmt.[Currency] = @Currency ";
                }

                using (SqlCommand cmd = new SqlCommand(selCmd, oConnection))
                {
                    cmd.Parameters.Add("@Profile", _profile);
                    if (oFilterObj.Currency.Length > 0)
                    {
                        cmd.Parameters.Add("@Currency", oFilterObj.Currency);
                    }

                    using (System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // Rows with a NULL LoginId are skipped. Any other NULL numeric column
                            // makes Convert throw and ends the whole read.
                            if (!dr.IsDBNull(0))
                            {
                                STRUCT_MASTER.CMT_USER_RISK_LMT _LmtRsk = new STRUCT_MASTER.CMT_USER_RISK_LMT();
                                _LmtRsk.oRecv = new STRUCT_MASTER.CMT_LMT_CURR();
                                _LmtRsk.oRecv.Lmt_Stat = new STRUCT_MASTER.CMT_ADM_LMT();

                                _LmtRsk.oSend = new STRUCT_MASTER.CMT_LMT_CURR();
                                _LmtRsk.oSend.Lmt_Stat = new STRUCT_MASTER.CMT_ADM_LMT();

                                _LmtRsk.oDeposit = new STRUCT_MASTER.CMT_LMT_CURR();
                                _LmtRsk.oDeposit.Lmt_Stat = new STRUCT_MASTER.CMT_ADM_LMT();

                                _LmtRsk.oWithdraw = new STRUCT_MASTER.CMT_LMT_CURR();
                                _LmtRsk.oWithdraw.Lmt_Stat = new STRUCT_MASTER.CMT_ADM_LMT();

                                _LmtRsk.Info_Dept = new STRUCT_MASTER.CMT_ADM_ACT_TRANS();
                                _LmtRsk.Info_Recv = new STRUCT_MASTER.CMT_ADM_ACT_TRANS();
                                _LmtRsk.Info_Send = new STRUCT_MASTER.CMT_ADM_ACT_TRANS();
                                _LmtRsk.Info_WDraw = new STRUCT_MASTER.CMT_ADM_ACT_TRANS();
                                _LmtRsk.oTimestamp = new TIMESTAMP_INFO();
                                _LmtRsk.Profile = Convert.ToInt32(dr.GetValue(0));
                                _LmtRsk.AccountID = dr.GetValue(1).ToString();
                                _LmtRsk.Curr = dr.GetValue(2).ToString();
                                // Enum.Parse on the column's text accepts either an ENABLE_DISABLE
                                // member name or its numeric value written as a string.
                                _LmtRsk.Risk_Status = (ENABLE_DISABLE)Enum.Parse(typeof(ENABLE_DISABLE), dr.GetValue(3).ToString());
                                _LmtRsk.Balance = Convert.ToDouble(dr.GetValue(4));
                                _LmtRsk.Pending = Convert.ToDouble(dr.GetValue(5));

                                _LmtRsk.oRecv.Lmt_Stat.Status = (ENABLE_DISABLE)Enum.Parse(typeof(ENABLE_DISABLE), dr.GetValue(6).ToString());
                                _LmtRsk.oRecv.Lmt_Stat.Lmt_PerTrans = Convert.ToDouble(dr.GetValue(7));
                                _LmtRsk.oRecv.Lmt_Stat.Lmt_Daily = Convert.ToDouble(dr.GetValue(8));
                                _LmtRsk.oRecv.Curr_Daily = Convert.ToDouble(dr.GetValue(9));
                                _LmtRsk.oRecv.Lmt_Stat.Lmt_Overall = Convert.ToDouble(dr.GetValue(10));
                                _LmtRsk.oRecv.Curr_Overall = Convert.ToDouble(dr.GetValue(11));


                                _LmtRsk.oSend.Lmt_Stat.Status = (ENABLE_DISABLE)Enum.Parse(typeof(ENABLE_DISABLE), dr.GetValue(12).ToString());
                                _LmtRsk.oSend.Lmt_Stat.Lmt_PerTrans = Convert.ToDouble(dr.GetValue(13));
                                _LmtRsk.oSend.Lmt_Stat.Lmt_Daily = Convert.ToDouble(dr.GetValue(14));
                                _LmtRsk.oSend.Curr_Daily = Convert.ToDouble(dr.GetValue(15));
                                _LmtRsk.oSend.Lmt_Stat.Lmt_Overall = Convert.ToDouble(dr.GetValue(16));
                                _LmtRsk.oSend.Curr_Overall = Convert.ToDouble(dr.GetValue(17));


                                _LmtRsk.oDeposit.Lmt_Stat.Status = (ENABLE_DISABLE)Enum.Parse(typeof(ENABLE_DISABLE), dr.GetValue(18).ToString());
                                _LmtRsk.oDeposit.Lmt_Stat.Lmt_PerTrans = Convert.ToDouble(dr.GetValue(19));
                                _LmtRsk.oDeposit.Lmt_Stat.Lmt_Daily = Convert.ToDouble(dr.GetValue(20));
                                _LmtRsk.oDeposit.Curr_Daily = Convert.ToDouble(dr.GetValue(21));
                                _LmtRsk.oDeposit.Lmt_Stat.Lmt_Overall = Convert.ToDouble(dr.GetValue(22));
                                _LmtRsk.oDeposit.Curr_Overall = Convert.ToDouble(dr.GetValue(23));

                                _LmtRsk.oWithdraw.Lmt_Stat.Status = (ENABLE_DISABLE)Enum.Parse(typeof(ENABLE_DISABLE), dr.GetValue(24).ToString());
                                _LmtRsk.oWithdraw.Lmt_Stat.Lmt_PerTrans = Convert.ToDouble(dr.GetValue(25));
                                _LmtRsk.oWithdraw.Lmt_Stat.Lmt_Daily = Convert.ToDouble(dr.GetValue(26));
                                _LmtRsk.oWithdraw.Curr_Daily = Convert.ToDouble(dr.GetValue(27));
                                _LmtRsk.oWithdraw.Lmt_Stat.Lmt_Overall = Convert.ToDouble(dr.GetValue(28));
                                _LmtRsk.oWithdraw.Curr_Overall = Convert.ToDouble(dr.GetValue(29));

                                // Indexes 30 and 31, the first CreatedOn and UpdatedOn, are not
                                // read. The fees start at 32 and the process types at 36, in the
                                // order deposit, withdraw, send, receive.
                                _LmtRsk.Info_Dept.Fee = Convert.ToDouble(dr.GetValue(32));
                                _LmtRsk.Info_WDraw.Fee = Convert.ToDouble(dr.GetValue(33));
                                _LmtRsk.Info_Send.Fee = Convert.ToDouble(dr.GetValue(34));
                                _LmtRsk.Info_Recv.Fee = Convert.ToDouble(dr.GetValue(35));

                                _LmtRsk.Info_Dept.Type = (STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE)Convert.ToInt32(dr.GetValue(36));
                                _LmtRsk.Info_WDraw.Type = (STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE)Convert.ToInt32(dr.GetValue(37));
                                _LmtRsk.Info_Send.Type = (STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE)Convert.ToInt32(dr.GetValue(38));
                                _LmtRsk.Info_Recv.Type = (STRUCT_MASTER.CMT_TRANS_PROCESS_TYPE)Convert.ToInt32(dr.GetValue(39));

                                _LmtRsk.Debit = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(40));
                                _LmtRsk.Credit = (ENABLE_DISABLE)Convert.ToInt32(dr.GetValue(41));
                                // This is the second CreatedOn column, at index 42. It is kept
                                // only as the formatted string in oTimestamp.Tm_Str.
                                DateTime _cTime = Convert.ToDateTime(dr.GetValue(42));

                                _LmtRsk.oTimestamp.Tm_Str = _cTime.ToString("yyyy-MM-dd HH:mm:ss");
                                _LmtRsk.Tag = Convert.ToString(dr.GetValue(43));
                                _LMT.Add(_LmtRsk);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // An exception part-way through the rows stops the loop, but the rows already
                // added are still returned. A caller cannot tell a truncated list from a complete
                // one.
                oLogMsg.logMsg("GET_USER_RISK_BY_CURR_v2 " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return _LMT;
        }

        /// <summary>
        /// Finds the account details for a profile's account with the given tag. It walks the
        /// profile's account list in ht_User_Account_BY_ID and, for each tag match, takes the
        /// details from ht_User_Account_Info. The loop does not stop at the first match, so with
        /// duplicate tags the last match found in ht_User_Account_Info wins. When nothing matches,
        /// the result is a newly constructed, unfilled CMT_USER_ACCOUNT_INFO.
        /// </summary>
        public STRUCT_MASTER.CMT_USER_ACCOUNT_INFO GET_USER_ACCOUNT_BY_TAG_v2(int Profile, string Tag)
        {
            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oRsp = new STRUCT_MASTER.CMT_USER_ACCOUNT_INFO();


            try
            {
                if (ht_User_Account_BY_ID.Contains(Profile))
                {
                    ArrayList oAccounts = (ArrayList)ht_User_Account_BY_ID[Profile];

                    for (int i = 0; i < oAccounts.Count; i++)
                    {
                        STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAcc = (STRUCT_MASTER.CMT_USER_ACCOUNT_INFO)oAccounts[i];
                        // Only the argument is upper-cased, so a stored tag holding lower-case
                        // letters never matches. A null Tag throws, and the catch returns the
                        // empty result.
                        if (oAcc.Tag == Tag.ToUpper())
                        {
                            if (ht_User_Account_Info.Contains(oAcc.Account))
                            {
                                // The result comes from ht_User_Account_Info, not from the list
                                // entry, so a tagged account missing from that table is skipped.
                                oRsp = (STRUCT_MASTER.CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oAcc.Account];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_ACCOUNT_BY_TAG " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }



            return oRsp;
        }

        /// <summary>
        /// Searches users and their wallet accounts for the term in oParam.Reserve1, matching it as
        /// a substring of either the user's email or the account. The search returns one entry per
        /// matching user-account pair, so a user with three matching accounts appears three times.
        /// An empty term returns an empty list without querying.
        /// </summary>
        public List<StructCRMLib.TRX_WLT_FILTER_USER> SEARCH_WLT_PROFILES(StructCRMLib.TRX_IN_PARAM oParam)
        {
            List<StructCRMLib.TRX_WLT_FILTER_USER> CurrList = new List<StructCRMLib.TRX_WLT_FILTER_USER>();
            try
            {
                string Email = oParam.Reserve1;
                if (Email.Length > 0)
                {
                    string selCmd = " Select oUser.Email, oUser.[First], oUser.ProfileId, oUserLmt.Account, oUserLmt.[Balance], oUserLmt.[Pending] from tbl_Users oUser with (nolock), tbl_User_Account_Lmt oUserLmt ";
                    // The term is passed as a parameter but is not escaped, so any % or _ it
                    // contains keeps its LIKE wildcard meaning. For example, the term "a_b" also
                    // matches "axb".
                    selCmd = selCmd + " where oUser.ProfileId = oUserLmt.LoginId and (oUser.Email LIKE '%' + @Search + '%' OR oUserLmt.Account LIKE '%' + @Search + '%')";
                    // Only the SQL text is logged. The search value sits in the parameter and does
                    // not appear in the log.
                    oLogMsg.logMsg("SEARCH_WLT_PROFILES " + selCmd, LogItemSeverity.DEBUG);
                    using (SqlCommand cmdC = new SqlCommand(selCmd, oConnection))
                    {
                        cmdC.Parameters.AddWithValue("@Search", Email);
                        using (System.Data.SqlClient.SqlDataReader dr = cmdC.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                // Rows with a NULL email are left out of the result.
                                if (!dr.IsDBNull(0))
                                {
                                    StructCRMLib.TRX_WLT_FILTER_USER oFilterUsr = new StructCRMLib.TRX_WLT_FILTER_USER();
                                    oFilterUsr.Email = Convert.ToString(dr.GetValue(0));
                                    oFilterUsr.First = Convert.ToString(dr.GetValue(1));
                                    oFilterUsr.Profile = Convert.ToInt64(dr.GetValue(2));
                                    oFilterUsr.Account = Convert.ToString(dr.GetValue(3));
                                    oFilterUsr.Balance = Convert.ToDouble(dr.GetValue(4));
                                    oFilterUsr.Pending = Convert.ToDouble(dr.GetValue(5));
                                    CurrList.Add(oFilterUsr);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("SEARCH_WLT_PROFILES " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }

            return CurrList;

        }

        #endregion

        #region New_Query_Balances

        /// <summary>
        /// Has the same body as GET_USER_ACCOUNT_BY_TAG_v2: tags are compared against the
        /// upper-cased argument, the last match wins, and an unfilled object is returned when no
        /// account matches.
        /// </summary>
        public STRUCT_MASTER.CMT_USER_ACCOUNT_INFO GET_USER_ACCOUNT_BY_TAG_v3(int Profile, string Tag)
        {
            STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oRsp = new STRUCT_MASTER.CMT_USER_ACCOUNT_INFO();
            try
            {
                if (ht_User_Account_BY_ID.Contains(Profile))
                {
                    ArrayList oAccounts = (ArrayList)ht_User_Account_BY_ID[Profile];

                    for (int i = 0; i < oAccounts.Count; i++)
                    {
                        STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAcc = (STRUCT_MASTER.CMT_USER_ACCOUNT_INFO)oAccounts[i];
                        if (oAcc.Tag == Tag.ToUpper())
                        {
                            if (ht_User_Account_Info.Contains(oAcc.Account))
                            {
                                oRsp = (STRUCT_MASTER.CMT_USER_ACCOUNT_INFO)ht_User_Account_Info[oAcc.Account];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_ACCOUNT_BY_TAG " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRsp;
        }

        /// <summary>
        /// Runs forever, refreshing Credit, Equity, Balance and Margin in tbl_User_Accounts. Each
        /// pass groups all accounts by plan, fetches live figures for each known plan in bulk
        /// through oMT5Manager using that plan's Manager, and writes them back row by row. It never
        /// returns, so it has to run on a thread of its own.
        /// </summary>
        private void PROCESS_PROC_FINANCE()
        {
            // Pause between passes: 15 × 60000 = 900000 ms, or 15 minutes.
            int Inter = (15 * (60000));
            while (true)
            {
                try
                {
                    // The connection is checked at the start of every pass so that a connection
                    // dropped during the long sleep is reopened.
                    if (oConnection.State != System.Data.ConnectionState.Open) InitializeDB();

                    Hashtable htPkgAccounts = new Hashtable();
                    string selCmd = "select Account, PlanId from tbl_User_Accounts WITH (NOLOCK)  ";
                    using (SqlCommand cmd = new SqlCommand(selCmd, oConnection))
                    {
                        using (System.Data.SqlClient.SqlDataReader dr = cmd.ExecuteReader())
                        {
                            while (dr.Read())
                            {
                                long _acc = Convert.ToInt64(dr.GetValue(0));
                                int _pkg = Convert.ToInt32(dr.GetValue(1));

                                // The plan id maps to a list of distinct account numbers. A
                                // repeated account for the same plan is added only once.
                                if (!htPkgAccounts.Contains(_pkg))
                                {
                                    ArrayList aAccs = new ArrayList();
                                    aAccs.Add(_acc);
                                    htPkgAccounts.Add(_pkg, aAccs);
                                }
                                else
                                {
                                    ArrayList aAccs = (ArrayList)htPkgAccounts[_pkg];
                                    if (!aAccs.Contains(_acc))
                                    {
                                        aAccs.Add(_acc);
                                        htPkgAccounts[_pkg] = aAccs;
                                    }
                                }
                            }
                        }
                    }
                    // The reader has been disposed by this point. Without MARS, a second command
                    // on oConnection while a reader was still open would throw, so the grouping
                    // must be finished before any update runs.
                    string updCmd = " Update tbl_User_Accounts set [Credit] = @Credit, [Equity] = @Equity, [Balance] = @Balance, [Margin] = @Margin where [Account] = @Account  ";

                    foreach (DictionaryEntry de in htPkgAccounts)
                    {
                        int Pkg = (int)de.Key;
                        ArrayList Accounts = (ArrayList)de.Value;

                        // Pacing: 1 s per plan plus 10 ms per updated account, on top of the
                        // 15-minute pause. Example: 20 plans and 5000 accounts add 20 s and 50 s,
                        // so one cycle takes about 16 min 10 s.
                        System.Threading.Thread.Sleep(1000);
                        if (ht_User_Pkg.Contains(Pkg))
                        {
                            StructCRMLib.TRX_ACCOUNT_PKG_GET oPkgInfo = (StructCRMLib.TRX_ACCOUNT_PKG_GET)ht_User_Pkg[Pkg];
                            // Plans missing from ht_User_Pkg are skipped, so their accounts keep
                            // their stored figures. Only the accounts returned in _accInfo are
                            // updated.
                            List<MQ_ACCOUNT_INFO> _accInfo = oMT5Manager.GET_BULK_ACCOUNT_INFO(oPkgInfo.oPkg.Manager, Accounts);
                            for (int i = 0; i < _accInfo.Count; i++)
                            {
                                MQ_ACCOUNT_INFO cInfo = _accInfo[i];
                                // Each row gets its own command, with parameters matched to the
                                // row by account number through cInfo.MT4Accont.
                                using (SqlCommand cmdet = new SqlCommand(updCmd, oConnection))
                                {
                                    cmdet.Parameters.Add("@Credit", cInfo.Credit);
                                    cmdet.Parameters.Add("@Equity", cInfo.Equity);
                                    cmdet.Parameters.Add("@Balance", cInfo.Balance);
                                    cmdet.Parameters.Add("@Margin", cInfo.Margin);
                                    cmdet.Parameters.Add("@Account", cInfo.MT4Accont);
                                    cmdet.ExecuteNonQuery();
                                    System.Threading.Thread.Sleep(10);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the rest of the current pass, leaving later plans not
                    // updated until the next cycle. The loop itself keeps running.
                    oLogMsg.logMsg("PROCESS_PROC_ACCOUNT " + ex.Message.ToString(), LogItemSeverity.ERROR);
                }
                // This sleep also runs after a failed pass, so a retry happens only after the full
                // 15 minutes.
                System.Threading.Thread.Sleep(Inter);
            }
        }

        #endregion

    }

}
