// Stand-in for the broker's statistics service, which can't be had here: beside the CRM it computes the
// trade figures of every trading account from the MT5 trade server and the CRM's database, and writes
// them into the tables the dashboards read: tbl_Stat_Overall_User and tbl_Stat_Daily_User (one row an
// account, and an account a UTC day), tbl_Stat_Daily_Snap (one row a day) and tbl_Stat_Overall_Snap (one
// row). The MT5 stand-in starts it with its own settings; it refreshes the tables at start and then every
// 5 s, asking the trade server through the manager calls (GET_ACCOUNT_INFO, GET_CLOSED_ALL) of the
// manager that each account's package names. Rows are updated in place; a day's rows carry the time of
// their last refresh.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using StructNxLib;

namespace StatService
{
    public class StatService
    {
        private const int DEAL_BALANCE = 2;
        private const int REFRESH_MS = 5000;
        // One refresh at a time in the process: every service started on a database refreshes the same rows.
        private static readonly object oRefresh = new object();
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly DBConfigNxINI oDBConfig;
        private readonly MT5ManagerAPI.MT5ManagerAPI oMT5;
        private readonly LoggerNxLib.LoggerNxLib oLogMsg;

        // Deposits and withdrawals (balance deals), lots, profit and loss (trade deals) of a set of deals.
        private class Figures
        {
            public double Dept, WDraw, Lot, Profit, Loss;
            public bool Traded;

            public void Add(MQ_DEAL d)
            {
                if (d.Action == DEAL_BALANCE)
                {
                    if (d.Profit > 0) Dept += d.Profit;
                    else WDraw -= d.Profit;
                    return;
                }
                Traded = true;
                Lot += d.Volume;
                if (d.Profit > 0) Profit += d.Profit;
                else Loss -= d.Profit;
            }

            public void Add(Figures f)
            {
                Dept += f.Dept;
                WDraw += f.WDraw;
                Lot += f.Lot;
                Profit += f.Profit;
                Loss += f.Loss;
            }

            public (string, object)[] Columns(string sDept, string sWDraw, string sLot)
            {
                return new (string, object)[] { (sDept, Dept), (sWDraw, WDraw), (sLot, Lot), ("Profit", Profit), ("Loss", Loss), ("NetPL", Profit - Loss) };
            }
        }

        public StatService(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, MT5ManagerAPI.MT5ManagerAPI oMT5)
        {
            this.oDBConfig = oDBConfig;
            this.oMT5 = oMT5;
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, "BravifenStat.log");
            new Thread(() =>
            {
                while (true)
                {
                    Refresh();
                    Thread.Sleep(REFRESH_MS);
                }
            }) { IsBackground = true }.Start();
        }

        private void Refresh()
        {
            try
            {
                lock (oRefresh)
                using (SqlConnection oConn = oDBConfig.OpenConnection())
                {
                    DateTime dtNow = DateTime.UtcNow, dtDay = dtNow.Date;
                    long nDay = (long)(dtDay - dtEpoch).TotalSeconds;
                    List<(int Profile, long Account, int Manager)> lstAccounts = new List<(int, long, int)>();
                    string sQry = "select a.[ProfileId], a.[Account], p.[Manager] from tbl_User_Accounts a with (nolock) left join tbl_AccountPkg p with (nolock) on p.[AccountPlanId] = a.[PlanId]";
                    using (SqlCommand cmd = new SqlCommand(sQry, oConn))
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        while (dr.Read())
                            if (!dr.IsDBNull(2))
                                lstAccounts.Add((Convert.ToInt32(dr.GetValue(0)), Convert.ToInt64(dr.GetValue(1)), Convert.ToInt32(dr.GetValue(2))));

                    Figures oAll = new Figures(), oToday = new Figures();
                    int nActive = 0, nInActive = 0;
                    foreach (var a in lstAccounts)
                    {
                        // An account whose manager is not connected yet waits for a later pass.
                        if (oMT5.GET_MANAGER_INFO(a.Manager).ManagerID == 0) continue;
                        MQ_ACCOUNT_INFO oInfo = oMT5.GET_ACCOUNT_INFO(a.Account, a.Manager);
                        if (oInfo.ERR_MSG != null) continue;
                        Figures fAll = new Figures(), fDay = new Figures();
                        foreach (MQ_DEAL d in oMT5.GET_CLOSED_ALL(a.Account, "", "", a.Manager).lstDeals)
                        {
                            fAll.Add(d);
                            if (d.Tm >= nDay) fDay.Add(d);
                        }
                        Upsert(oConn, "tbl_Stat_Overall_User", "[Account] = @Account", dtDay,
                            fAll.Columns("Dept", "WDraw", "TradedLot").Concat(new (string, object)[] { ("MasterID", a.Profile), ("Account", a.Account), ("LastUpdatedOn", dtNow) }).ToArray());

                        // Drawdown: how far equity stands below the highest equity seen for the account.
                        double dPeak = Math.Max(oInfo.Equity, Sum(oConn, "select max([Equity]) from tbl_Stat_Daily_User with (nolock) where [Account] = @Account", dtDay, a.Account));
                        Upsert(oConn, "tbl_Stat_Daily_User", "[Account] = @Account and [Timestamp] >= @Day", dtDay,
                            fDay.Columns("Dept", "WDraw", "TradedLot").Concat(new (string, object)[] { ("Profile", a.Profile), ("Account", a.Account), ("Timestamp", dtNow),
                                ("Balance", oInfo.Balance), ("Equity", oInfo.Equity), ("Drawdown", Math.Round(dPeak - oInfo.Equity, 2)) }).ToArray());
                        oAll.Add(fAll);
                        oToday.Add(fDay);
                        if (fAll.Traded) nActive++;
                        else nInActive++;
                    }

                    Upsert(oConn, "tbl_Stat_Daily_Snap", "[Timestamp] >= @Day", dtDay, oToday.Columns("a_Deposit", "a_Withdraw", "Lots").Concat(new (string, object)[] { ("Timestamp", dtNow),
                        ("Commission", Sum(oConn, "select sum([Amt]) from tbl_IB_Earn with (nolock) where [TradeOn] >= @Day", dtDay, 0)) }).ToArray());
                    // Wallet money: the ledger's credits (Trans_Source 1) and debits (2) that were approved (CMT_STATUS 2, 3, 4).
                    Upsert(oConn, "tbl_Stat_Overall_Snap", "1 = 1", dtDay, oAll.Columns("a_Deposit", "a_Withdraw", "Lots").Concat(new (string, object)[] {
                        ("w_Deposit", Sum(oConn, "select sum([Amount]) from tbl_WLT_Ledger with (nolock) where [Trans_Source] = 1 and [Status] in (2, 3, 4)", dtDay, 0)),
                        ("w_Withdraw", Sum(oConn, "select sum([Amount]) from tbl_WLT_Ledger with (nolock) where [Trans_Source] = 2 and [Status] in (2, 3, 4)", dtDay, 0)),
                        ("Commission", Sum(oConn, "select sum([Amt]) from tbl_IB_Earn with (nolock)", dtDay, 0)), ("ActiveTrader", nActive), ("InActiveTrader", nInActive) }).ToArray());
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("StatService.Refresh(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        // Updates the rows that sWhere finds with the columns' values, or inserts one when it finds none.
        private static void Upsert(SqlConnection oConn, string sTable, string sWhere, DateTime dtDay, (string Col, object Val)[] aCols)
        {
            string sSet = string.Join(", ", aCols.Select(c => "[" + c.Col + "] = @" + c.Col));
            using (SqlCommand cmd = new SqlCommand("update " + sTable + " set " + sSet + " where " + sWhere, oConn))
            {
                Bind(cmd, dtDay, aCols);
                if (cmd.ExecuteNonQuery() > 0) return;
            }
            string sInsert = "insert into " + sTable + " (" + string.Join(", ", aCols.Select(c => "[" + c.Col + "]")) + ") values (" + string.Join(", ", aCols.Select(c => "@" + c.Col)) + ")";
            using (SqlCommand cmd = new SqlCommand(sInsert, oConn))
            {
                Bind(cmd, dtDay, aCols);
                cmd.ExecuteNonQuery();
            }
        }

        private static void Bind(SqlCommand cmd, DateTime dtDay, (string Col, object Val)[] aCols)
        {
            cmd.Parameters.Add("@Day", dtDay);
            foreach (var c in aCols)
                cmd.Parameters.Add("@" + c.Col, c.Val);
        }

        // The first value that sQry selects (with @Day and @Account), 0 when it is null.
        private static double Sum(SqlConnection oConn, string sQry, DateTime dtDay, long nAccount)
        {
            using (SqlCommand cmd = new SqlCommand(sQry, oConn))
            {
                cmd.Parameters.Add("@Day", dtDay);
                cmd.Parameters.Add("@Account", nAccount);
                object o = cmd.ExecuteScalar();
                return o == null || o is DBNull ? 0 : Convert.ToDouble(o);
            }
        }
    }
}
