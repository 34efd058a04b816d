// Stand-in for the MT5 trade server reached through the maker's manager library (MT5ManagerAPI),
// which can't be had here: it keeps what a trade server keeps, one server per ServerConfig (shared by
// every manager connected to it): accounts with their passwords, name and contact, group, leverage,
// balance, credit, deals and positions; group symbol spreads; ticks and M1 bars; routing rules; the last
// ticket. A trade server outlives the CRM's restarts, so each server's state is one plain JSON file,
// "mt5-<ServerConfig>.json" in the folder of the database file (DBConfigNxINI.DataSource): read the first
// time a manager or admin connects to that ServerConfig in the process, written after each change. That
// file is the trade server's own record: an account, a closed deal or an open position written into it
// while the program is stopped stands for what traders and the server did outside the CRM, and is read
// at the next start. Managers and admins connect by index; a call through an index that nobody
// connected fails, and calls without an index (routing, charts, group symbols) go through the admin
// connected last. Times are seconds since 1970 (UTC).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using StructNxLib;

namespace MT5ManagerAPI
{
    public class MT5ConnectArgs : EventArgs
    {
        public bool MakeConnect;
    }

    public delegate void MT5ConnectHdlr(object sender, MT5ConnectArgs e);

    public class MT5ManagerAPI
    {
        private const int DEAL_BALANCE = 2;

        private class Account
        {
            public long Login;
            public string Master;
            public string Investor;
            public string Group;
            public int Leverage;
            public string First, Last, Email, Phone, Country, State, City, Address, ZipCode, Comment;
            public double Balance;
            public double Credit;
            public List<MQ_DEAL> Deals = new List<MQ_DEAL>();
            public List<MQ_POSITION> Positions = new List<MQ_POSITION>();

            [JsonIgnore] public double Equity { get { return Balance + Credit + Positions.Sum(p => p.Profit); } }
            [JsonIgnore] public double Margin { get { return Positions.Sum(p => p.Margin); } }
        }

        private class Server
        {
            public Dictionary<long, Account> Accounts = new Dictionary<long, Account>();
            public long LastTicket;
            public Dictionary<string, int[]> Spreads = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<MQ_ADM_TICK>> Ticks = new Dictionary<string, List<MQ_ADM_TICK>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, SortedDictionary<long, MQ_ADM_OHLC>> Bars = new Dictionary<string, SortedDictionary<long, MQ_ADM_OHLC>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, MQ_ROUTING_GET> Routes = new Dictionary<string, MQ_ROUTING_GET>(StringComparer.OrdinalIgnoreCase);
            [JsonIgnore] public string File;
        }

        private class Connection
        {
            public MT_MANAGER_INFO Info;
            public Server Srv;
        }

        // By the server's file: one server per ServerConfig and database folder.
        private static readonly Dictionary<string, Server> servers = new Dictionary<string, Server>(StringComparer.OrdinalIgnoreCase);
        private static readonly JsonSerializerOptions oJson = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        private readonly string sFolder;
        private readonly Dictionary<int, Connection> managers = new Dictionary<int, Connection>();
        private readonly Dictionary<int, Connection> admins = new Dictionary<int, Connection>();
        private Connection lastAdmin = null;
        private readonly LoggerNxLib.LoggerNxLib oLogMsg = null;
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public event MT5ConnectHdlr Evt_Connect;

        public MT5ManagerAPI(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, MTDLLPATHINI oMTConfigINI, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            sFolder = Path.GetDirectoryName(Path.GetFullPath(oDBConfig.DataSource));
            new StatService.StatService(oLoggerINI, oDBConfig, this);
            oLogMsg.logMsg("MT5ManagerAPI(): stand-in for the manager library in " + (oMTConfigINI?.DLLPath ?? ""), LogItemSeverity.INFO);
        }

        #region Connections

        public Ret_INT INITIAL_ADD_MANAGER(MT_MANAGER_INFO oInfo)
        {
            return Connect(oInfo, managers, false);
        }

        public Ret_INT INITIAL_ADD_ADMIN(MT_MANAGER_INFO oInfo)
        {
            return Connect(oInfo, admins, true);
        }

        private Ret_INT Connect(MT_MANAGER_INFO oInfo, Dictionary<int, Connection> table, bool bAdmin)
        {
            Ret_INT oRet = new Ret_INT();
            string sName = bAdmin ? "INITIAL_ADD_ADMIN" : "INITIAL_ADD_MANAGER";
            try
            {
                if (oInfo == null || oInfo.Manager_Index <= 0 || oInfo.ManagerID <= 0 || string.IsNullOrWhiteSpace(oInfo.ServerConfig)
                    || string.IsNullOrEmpty(oInfo.Password) || oInfo.oStatus == ENABLE_DISABLE.DISABLED)
                {
                    oLogMsg.logMsg(sName + "(): invalid manager info", LogItemSeverity.ERROR);
                    return oRet;
                }
                Server oSrv;
                lock (servers)
                {
                    string sFile = Path.Combine(sFolder, "mt5-" + string.Join("_", oInfo.ServerConfig.Trim().Split(Path.GetInvalidFileNameChars())) + ".json");
                    if (!servers.TryGetValue(sFile, out oSrv))
                        servers[sFile] = oSrv = Load(sFile);
                }
                Connection oConn = new Connection { Info = CopyManager(oInfo), Srv = oSrv };
                lock (managers)
                {
                    table[oInfo.Manager_Index] = oConn;
                    if (bAdmin) lastAdmin = oConn;
                }
                oRet.Result = oInfo.Manager_Index;
                oLogMsg.logMsg(sName + "(): " + oInfo.ManagerID + " connected to " + oInfo.ServerConfig + " as #" + oRet.Result, LogItemSeverity.INFO);
                Evt_Connect?.Invoke(this, new MT5ConnectArgs { MakeConnect = true });
            }
            catch (Exception ex)
            {
                oRet.Result = 0;
                oLogMsg.logMsg(sName + "(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        public MT_MANAGER_INFO GET_MANAGER_INFO(int ManagerIndex)
        {
            Connection oConn = Find(ManagerIndex);
            return oConn == null ? new MT_MANAGER_INFO() : CopyManager(oConn.Info);
        }

        public double GET_SERVER_TIME(int ManagerIndex)
        {
            if (Find(ManagerIndex) == null)
            {
                oLogMsg.logMsg("GET_SERVER_TIME(): manager #" + ManagerIndex + " not connected", LogItemSeverity.ERROR);
                return 0;
            }
            return (DateTime.UtcNow - dtEpoch).TotalSeconds;
        }

        private static MT_MANAGER_INFO CopyManager(MT_MANAGER_INFO o)
        {
            return new MT_MANAGER_INFO { ManagerID = o.ManagerID, Manager_Index = o.Manager_Index, Password = o.Password, ServerConfig = o.ServerConfig,
                ServerCODE = o.ServerCODE, oStatus = o.oStatus, oDemo = o.oDemo };
        }

        // The server's file as a trade server left it (a new server where there is none); dictionaries keep matching without case,
        // and the next ticket follows every ticket the file holds.
        private static Server Load(string sFile)
        {
            Server oSrv = System.IO.File.Exists(sFile) ? JsonSerializer.Deserialize<Server>(System.IO.File.ReadAllText(sFile), oJson) : new Server();
            oSrv.File = sFile;
            oSrv.Spreads = new Dictionary<string, int[]>(oSrv.Spreads, StringComparer.OrdinalIgnoreCase);
            oSrv.Ticks = new Dictionary<string, List<MQ_ADM_TICK>>(oSrv.Ticks, StringComparer.OrdinalIgnoreCase);
            oSrv.Bars = new Dictionary<string, SortedDictionary<long, MQ_ADM_OHLC>>(oSrv.Bars, StringComparer.OrdinalIgnoreCase);
            oSrv.Routes = new Dictionary<string, MQ_ROUTING_GET>(oSrv.Routes, StringComparer.OrdinalIgnoreCase);
            foreach (Account a in oSrv.Accounts.Values)
                oSrv.LastTicket = a.Deals.Select(d => d.Ticket).Concat(a.Positions.Select(p => p.Ticket)).Append(oSrv.LastTicket).Max();
            return oSrv;
        }

        // Called under the server's lock after each change.
        private static void Save(Server oSrv)
        {
            System.IO.File.WriteAllText(oSrv.File, JsonSerializer.Serialize(oSrv, oJson));
        }

        // The manager connected under the index, else the admin.
        private Connection Find(int ManagerIndex)
        {
            lock (managers)
            {
                Connection oConn;
                if (managers.TryGetValue(ManagerIndex, out oConn) || admins.TryGetValue(ManagerIndex, out oConn))
                    return oConn;
                return null;
            }
        }

        private Server AdminServer(string sName)
        {
            lock (managers)
            {
                if (lastAdmin == null)
                    oLogMsg.logMsg(sName + "(): no admin connected", LogItemSeverity.ERROR);
                return lastAdmin?.Srv;
            }
        }

        // Runs fn on the account under the server's lock; the error is an MT5 return code's name.
        private T OnAccount<T>(string sName, int ManagerIndex, long Login, T oFail, Func<Server, Account, T> fn, Action<string> onErr)
        {
            try
            {
                Connection oConn = Find(ManagerIndex);
                string sErr;
                if (oConn == null)
                    sErr = "MT_RET_ERR_CONNECTION: manager #" + ManagerIndex + " not connected";
                else
                {
                    lock (oConn.Srv)
                    {
                        Account oAcc;
                        if (oConn.Srv.Accounts.TryGetValue(Login, out oAcc))
                            return fn(oConn.Srv, oAcc);
                    }
                    sErr = "MT_RET_ERR_NOTFOUND: account " + Login;
                }
                onErr(sErr);
                oLogMsg.logMsg(sName + "(): " + sErr, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                onErr(ex.Message);
                oLogMsg.logMsg(sName + "(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oFail;
        }

        private static Ret_BOOL Fail(Ret_BOOL oRet, string sMsg)
        {
            oRet.Result = false;
            oRet.MSG_USER = sMsg;
            oRet.ERR_DEV = sMsg;
            return oRet;
        }

        private static Ret_BOOL Done(Ret_BOOL oRet, string sMsg)
        {
            oRet.Result = true;
            oRet.MSG_USER = sMsg;
            return oRet;
        }

        #endregion

        #region Accounts

        public MT_USER_CREDENTIALS ADD_USER_BASIC(MT_USER_INFO_BASIC oInfo)
        {
            MT_USER_CREDENTIALS oCreds = new MT_USER_CREDENTIALS();
            try
            {
                if (oInfo == null || oInfo.MTAccount <= 0 || string.IsNullOrWhiteSpace(oInfo.GroupName))
                {
                    oCreds.ERR_MSG = "MT_RET_ERR_PARAMS: login and group required";
                    oLogMsg.logMsg("ADD_USER_BASIC(): " + oCreds.ERR_MSG, LogItemSeverity.ERROR);
                    return oCreds;
                }
                Connection oConn = Find(oInfo.ManagerIndex);
                if (oConn == null)
                {
                    oCreds.ERR_MSG = "MT_RET_ERR_CONNECTION: manager #" + oInfo.ManagerIndex + " not connected";
                    oLogMsg.logMsg("ADD_USER_BASIC(): " + oCreds.ERR_MSG, LogItemSeverity.ERROR);
                    return oCreds;
                }
                lock (oConn.Srv)
                {
                    if (oConn.Srv.Accounts.ContainsKey(oInfo.MTAccount))
                    {
                        oCreds.ERR_MSG = "MT_RET_USR_LOGIN_EXIST: account " + oInfo.MTAccount;
                        oLogMsg.logMsg("ADD_USER_BASIC(): " + oCreds.ERR_MSG, LogItemSeverity.ERROR);
                        return oCreds;
                    }
                    Account oAcc = new Account
                    {
                        Login = oInfo.MTAccount, Group = oInfo.GroupName, Leverage = 100, Master = NewPassword(), Investor = NewPassword(),
                        First = oInfo.First ?? "", Last = oInfo.Last ?? "", Email = oInfo.EmailID ?? "", Phone = oInfo.Phone ?? "",
                        Country = "", State = "", City = "", Address = "", ZipCode = "", Comment = ""
                    };
                    oConn.Srv.Accounts[oAcc.Login] = oAcc;
                    Save(oConn.Srv);
                    oCreds.MT4Account = oAcc.Login;
                    oCreds.Master_Pwd = oAcc.Master;
                    oCreds.Investor_Pwd = oAcc.Investor;
                }
                oLogMsg.logMsg("ADD_USER_BASIC(): account " + oCreds.MT4Account + " opened in " + oInfo.GroupName, LogItemSeverity.INFO);
            }
            catch (Exception ex)
            {
                oCreds.MT4Account = 0;
                oCreds.ERR_MSG = ex.Message;
                oLogMsg.logMsg("ADD_USER_BASIC(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oCreds;
        }

        // Eight characters with a capital, a small letter, a digit and a sign, as MT5 asks of passwords.
        private static string NewPassword()
        {
            string[] sets = { "ABCDEFGHJKLMNPQRSTUVWXYZ", "abcdefghijkmnpqrstuvwxyz", "23456789", "#@$!" };
            char[] pwd = new char[8];
            for (int i = 0; i < pwd.Length; i++)
            {
                string set = sets[i < sets.Length ? i : RandomNumberGenerator.GetInt32(sets.Length)];
                pwd[i] = set[RandomNumberGenerator.GetInt32(set.Length)];
            }
            return new string(pwd.OrderBy(c => RandomNumberGenerator.GetInt32(1000)).ToArray());
        }

        public Ret_BOOL VERIFY_ACCOUNT(long Login, string Password, int ManagerIndex)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            return OnAccount("VERIFY_ACCOUNT", ManagerIndex, Login, oRet, (s, a) =>
                a.Master == Password ? Done(oRet, "Account verified") : Fail(oRet, "MT_RET_USR_INVALID_PASSWORD"),
                e => Fail(oRet, e));
        }

        public Ret_STRING CHANGE_MASTER_PASSWORD(long Login, string Password, int ManagerIndex)
        {
            return ChangePassword("CHANGE_MASTER_PASSWORD", Login, Password, ManagerIndex, true);
        }

        public Ret_STRING CHANGE_INVESTOR_PASSWORD(long Login, string Password, int ManagerIndex)
        {
            return ChangePassword("CHANGE_INVESTOR_PASSWORD", Login, Password, ManagerIndex, false);
        }

        // Result is the new password on success, empty on failure.
        private Ret_STRING ChangePassword(string sName, long Login, string Password, int ManagerIndex, bool bMaster)
        {
            Ret_STRING oRet = new Ret_STRING();
            if (string.IsNullOrWhiteSpace(Password))
            {
                oRet.MSG_USER = "MT_RET_ERR_PARAMS: empty password";
                oLogMsg.logMsg(sName + "(): " + oRet.MSG_USER, LogItemSeverity.ERROR);
                return oRet;
            }
            return OnAccount(sName, ManagerIndex, Login, oRet, (s, a) =>
            {
                if (bMaster) a.Master = Password;
                else a.Investor = Password;
                Save(s);
                oRet.Result = Password;
                oRet.MSG_USER = "Password changed";
                return oRet;
            }, e => oRet.MSG_USER = e);
        }

        public Ret_BOOL EDIT_USER_FINO(MT_USER_EDIT oEdit)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            if (oEdit == null) return Fail(oRet, "MT_RET_ERR_PARAMS");
            return OnAccount("EDIT_USER_FINO", oEdit.MI, oEdit.AC, oRet, (s, a) =>
            {
                a.First = oEdit.NF ?? a.First;
                a.Last = oEdit.NL ?? a.Last;
                a.Phone = oEdit.P ?? a.Phone;
                a.Email = oEdit.E ?? a.Email;
                a.Country = oEdit.CY ?? a.Country;
                a.State = oEdit.S ?? a.State;
                a.City = oEdit.C ?? a.City;
                a.Address = oEdit.A ?? a.Address;
                a.ZipCode = oEdit.Z ?? a.ZipCode;
                Save(s);
                return Done(oRet, "Account updated");
            }, e => Fail(oRet, e));
        }

        public Ret_BOOL CHANGE_LEVERAGE(long Login, int Leverage, int ManagerIndex)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            if (Leverage <= 0) return Fail(oRet, "MT_RET_ERR_PARAMS: leverage " + Leverage);
            return OnAccount("CHANGE_LEVERAGE", ManagerIndex, Login, oRet, (s, a) =>
            {
                a.Leverage = Leverage;
                Save(s);
                return Done(oRet, "Leverage changed");
            }, e => Fail(oRet, e));
        }

        public Ret_BOOL CHANGE_GROUP(long Login, string Group, int ManagerIndex)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            if (string.IsNullOrWhiteSpace(Group)) return Fail(oRet, "MT_RET_ERR_PARAMS: empty group");
            return OnAccount("CHANGE_GROUP", ManagerIndex, Login, oRet, (s, a) =>
            {
                a.Group = Group;
                Save(s);
                return Done(oRet, "Group changed");
            }, e => Fail(oRet, e));
        }

        public Ret_BOOL DELETE_ACCOUNT(MQ_MGR_DATA_REQ_BY_ID_MID oReq)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            if (oReq == null) return Fail(oRet, "MT_RET_ERR_PARAMS");
            return OnAccount("DELETE_ACCOUNT", oReq.ManagerIndex, oReq.Account, oRet, (s, a) =>
            {
                if (a.Positions.Count > 0) return Fail(oRet, "MT_RET_ERR_NOTMAIN: account has open positions");
                s.Accounts.Remove(a.Login);
                Save(s);
                return Done(oRet, "Account deleted");
            }, e => Fail(oRet, e));
        }

        public MT_USER_INFO GET_USER_INFO(long Login, int ManagerIndex)
        {
            // This stub always reports oEnable and oEnableTrade as ENABLE. An MT5 server gives the
            // account's own rights, which can have the account or its trading turned off.
            return OnAccount("GET_USER_INFO", ManagerIndex, Login, new MT_USER_INFO(), (s, a) => new MT_USER_INFO
            {
                ManagerIndex = ManagerIndex, Leverage = a.Leverage, GroupName = a.Group, First = a.First, Last = a.Last, EmailID = a.Email,
                Phone = a.Phone, Country = a.Country, State = a.State, Address = a.Address, City = a.City, ZipCode = a.ZipCode,
                Comment = a.Comment, Balance = a.Balance, oEnable = ENABLE_DISABLE.ENABLE, oEnableTrade = ENABLE_DISABLE.ENABLE
            }, e => { });
        }

        public MQ_ACCOUNT_INFO GET_ACCOUNT_INFO(long Login, int ManagerIndex)
        {
            MQ_ACCOUNT_INFO oFail = new MQ_ACCOUNT_INFO();
            return OnAccount("GET_ACCOUNT_INFO", ManagerIndex, Login, oFail, (s, a) => AccountInfo(a), e => oFail.ERR_MSG = e);
        }

        public List<MQ_ACCOUNT_INFO> GET_BULK_ACCOUNT_INFO(int ManagerIndex, ArrayList Accounts)
        {
            List<MQ_ACCOUNT_INFO> lst = new List<MQ_ACCOUNT_INFO>();
            try
            {
                Connection oConn = Find(ManagerIndex);
                if (oConn == null)
                {
                    oLogMsg.logMsg("GET_BULK_ACCOUNT_INFO(): manager #" + ManagerIndex + " not connected", LogItemSeverity.ERROR);
                    return lst;
                }
                lock (oConn.Srv)
                {
                    foreach (object o in Accounts ?? new ArrayList())
                    {
                        Account oAcc;
                        if (oConn.Srv.Accounts.TryGetValue(Convert.ToInt64(o), out oAcc))
                            lst.Add(AccountInfo(oAcc));
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_BULK_ACCOUNT_INFO(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lst;
        }

        private static MQ_ACCOUNT_INFO AccountInfo(Account a)
        {
            return new MQ_ACCOUNT_INFO { MT4Accont = a.Login, Balance = a.Balance, Credit = a.Credit, Equity = a.Equity, Margin = a.Margin };
        }

        // Group names match without case; '*' in the name stands for any characters, as MT5 group masks.
        public List<MT_USERS> GET_USERS_BYGRP_1(string Group, int ManagerIndex)
        {
            List<MT_USERS> lst = new List<MT_USERS>();
            try
            {
                Connection oConn = Find(ManagerIndex);
                if (oConn == null || string.IsNullOrEmpty(Group))
                {
                    oLogMsg.logMsg("GET_USERS_BYGRP_1(): manager #" + ManagerIndex + " not connected or no group", LogItemSeverity.ERROR);
                    return lst;
                }
                Regex oMask = new Regex("^" + Regex.Escape(Group).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
                lock (oConn.Srv)
                {
                    foreach (Account a in oConn.Srv.Accounts.Values.OrderBy(a => a.Login))
                    {
                        if (oMask.IsMatch(a.Group))
                            lst.Add(new MT_USERS { AC = a.Login, LV = a.Leverage, E = a.Email, NF = a.First, LA = a.Last, P = a.Phone, CY = a.Country });
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USERS_BYGRP_1(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lst;
        }

        #endregion

        #region Money and history

        public TRANS_RECEIPT MAKE_DEPOIST_BALANCE(long Login, double Amount, string Comment, int ManagerIndex)
        {
            return Balance("MAKE_DEPOIST_BALANCE", Login, Amount, Comment, ManagerIndex);
        }

        public TRANS_RECEIPT MAKE_WITHDRAW_BALANCE(long Login, double Amount, string Comment, int ManagerIndex)
        {
            return Balance("MAKE_WITHDRAW_BALANCE", Login, -Amount, Comment, ManagerIndex);
        }

        // A balance deal of dAmount (< 0 a withdrawal, which may take neither more than the balance nor more than the free margin).
        private TRANS_RECEIPT Balance(string sName, long Login, double dAmount, string Comment, int ManagerIndex)
        {
            TRANS_RECEIPT oRcpt = new TRANS_RECEIPT();
            oRcpt.MT4Accont = Login;
            dAmount = Math.Round(dAmount, 2);
            if (!(Math.Abs(dAmount) > 0) || double.IsInfinity(dAmount))
            {
                oRcpt.ERR_MSG = "MT_RET_ERR_PARAMS: amount " + Math.Abs(dAmount);
                oLogMsg.logMsg(sName + "(): " + oRcpt.ERR_MSG, LogItemSeverity.ERROR);
                return oRcpt;
            }
            return OnAccount(sName, ManagerIndex, Login, oRcpt, (s, a) =>
            {
                if (dAmount < 0 && (-dAmount > a.Balance || -dAmount > a.Equity - a.Margin))
                {
                    oRcpt.ERR_MSG = "MT_RET_REQUEST_NO_MONEY: free margin " + (a.Equity - a.Margin) + ", balance " + a.Balance;
                    oLogMsg.logMsg(sName + "(): " + Login + " " + oRcpt.ERR_MSG, LogItemSeverity.ERROR);
                    return oRcpt;
                }
                a.Balance = Math.Round(a.Balance + dAmount, 2);
                MQ_DEAL oDeal = new MQ_DEAL { Ticket = ++s.LastTicket, Login = Login, Tm = Now(), Action = DEAL_BALANCE, Profit = dAmount, Comment = Comment ?? "" };
                a.Deals.Add(oDeal);
                Save(s);
                oRcpt.Ticket = oDeal.Ticket;
                oLogMsg.logMsg(sName + "(): " + Login + " deal #" + oDeal.Ticket + " " + dAmount + ", balance " + a.Balance, LogItemSeverity.INFO);
                return oRcpt;
            }, e => oRcpt.ERR_MSG = e);
        }

        public CLOSED_ALL GET_CLOSED_ALL(long Login, string StartTm, string EndTm, int ManagerIndex)
        {
            CLOSED_ALL oRet = new CLOSED_ALL { Login = Login, lstDeals = new List<MQ_DEAL>() };
            long nFrom, nTo;
            if (!ToSeconds(StartTm, 0, out nFrom) || !ToSeconds(EndTm, long.MaxValue, out nTo))
            {
                oRet.ERR_MSG = "MT_RET_ERR_PARAMS: invalid time range " + StartTm + " - " + EndTm;
                oLogMsg.logMsg("GET_CLOSED_ALL(): " + oRet.ERR_MSG, LogItemSeverity.ERROR);
                return oRet;
            }
            return OnAccount("GET_CLOSED_ALL", ManagerIndex, Login, oRet, (s, a) =>
            {
                oRet.lstDeals = Deals(a, nFrom, nTo);
                oRet.Deposit = oRet.lstDeals.Where(d => d.Action == DEAL_BALANCE && d.Profit > 0).Sum(d => d.Profit);
                oRet.Withdraw = -oRet.lstDeals.Where(d => d.Action == DEAL_BALANCE && d.Profit < 0).Sum(d => d.Profit);
                return oRet;
            }, e => oRet.ERR_MSG = e);
        }

        public MQ_MGR_CLOSED_POS_BY_USERID GET_MGR_POS_USERID_HIS_ALT(MQ_ADM_POD_PARAM oParam)
        {
            MQ_MGR_CLOSED_POS_BY_USERID oRet = new MQ_MGR_CLOSED_POS_BY_USERID { lstDeals = new List<MQ_DEAL>() };
            if (oParam == null) return oRet;
            oRet.Login = oParam.Login;
            long nTo = oParam.To > 0 ? oParam.To : long.MaxValue;
            return OnAccount("GET_MGR_POS_USERID_HIS_ALT", oParam.ManagerIndex, oParam.Login, oRet, (s, a) =>
            {
                oRet.lstDeals = Deals(a, oParam.From, nTo);
                return oRet;
            }, e => oRet.ERR_MSG = e);
        }

        public OPENED_ALL GET_OPENED_BY_USER(long Login, int ManagerIndex)
        {
            OPENED_ALL oRet = new OPENED_ALL { Login = Login, lstPositions = new List<MQ_POSITION>() };
            return OnAccount("GET_OPENED_BY_USER", ManagerIndex, Login, oRet, (s, a) =>
            {
                oRet.lstPositions = a.Positions.Select(p => new MQ_POSITION { Ticket = p.Ticket, Login = p.Login, Tm = p.Tm, Symbol = p.Symbol,
                    Action = p.Action, Volume = p.Volume, PriceOpen = p.PriceOpen, Profit = p.Profit, Margin = p.Margin }).ToList();
                oRet.Profit = oRet.lstPositions.Sum(p => p.Profit);
                return oRet;
            }, e => oRet.ERR_MSG = e);
        }

        private static List<MQ_DEAL> Deals(Account a, long nFrom, long nTo)
        {
            return a.Deals.Where(d => d.Tm >= nFrom && d.Tm <= nTo).Select(d => new MQ_DEAL { Ticket = d.Ticket, Login = d.Login, Tm = d.Tm,
                Action = d.Action, Profit = d.Profit, Comment = d.Comment, Symbol = d.Symbol, Volume = d.Volume }).ToList();
        }

        private static long Now()
        {
            return (long)(DateTime.UtcNow - dtEpoch).TotalSeconds;
        }

        // A time given as seconds since 1970 or as a date ("yyyy-MM-dd HH:mm:ss", UTC); empty gives the default.
        private static bool ToSeconds(string sTm, long nDefault, out long nSecs)
        {
            DateTime dt;
            nSecs = nDefault;
            if (string.IsNullOrWhiteSpace(sTm) || long.TryParse(sTm.Trim(), out nSecs)) return true;
            if (!DateTime.TryParse(sTm, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                return false;
            nSecs = (long)(dt - dtEpoch).TotalSeconds;
            return true;
        }

        #endregion

        #region Group symbols

        public MQ_GRP_SYMBOL_INFO GET_GRP_SYMBOL_INFO(MT_PARAM oParam)
        {
            MQ_GRP_SYMBOL_INFO oInfo = new MQ_GRP_SYMBOL_INFO();
            Server oSrv = AdminServer("GET_GRP_SYMBOL_INFO");
            if (oSrv == null || oParam == null) return oInfo;
            lock (oSrv)
            {
                int[] aSpread;
                if (oSrv.Spreads.TryGetValue(oParam.Reserve1 + "|" + oParam.Reserve2, out aSpread))
                {
                    oInfo.sSpread_Diff = aSpread[0];
                    oInfo.sSpread_Balance = aSpread[1];
                }
            }
            return oInfo;
        }

        public Ret_BOOL ADD_EDIT_MGR_GRP_SYMBOL_SPREAD_ONLY(MTM_GRP_SYMBOL_SPREAD oSpread)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            Server oSrv = AdminServer("ADD_EDIT_MGR_GRP_SYMBOL_SPREAD_ONLY");
            if (oSrv == null) return Fail(oRet, "MT_RET_ERR_CONNECTION: no admin connected");
            if (oSpread == null || string.IsNullOrWhiteSpace(oSpread.Group) || string.IsNullOrWhiteSpace(oSpread.Symbol))
                return Fail(oRet, "MT_RET_ERR_PARAMS: group and symbol required");
            lock (oSrv)
            {
                oSrv.Spreads[oSpread.Group + "|" + oSpread.Symbol] = new int[] { oSpread.SpreadDiff, oSpread.BalanceDiff };
                Save(oSrv);
            }
            oLogMsg.logMsg("ADD_EDIT_MGR_GRP_SYMBOL_SPREAD_ONLY(): " + oSpread.Group + " " + oSpread.Symbol + " " + oSpread.SpreadDiff, LogItemSeverity.INFO);
            return Done(oRet, "Spread changed");
        }

        #endregion

        #region Ticks and bars

        // A tick also builds the symbol's M1 bar (on the bid), as the server does.
        public Ret_BOOL ADD_TICK(MQ_SYMBOL_TICK oTick)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            if (oTick == null || string.IsNullOrWhiteSpace(oTick.Symbol) || !(oTick.BID > 0) || oTick.ASK < oTick.BID)
                return Fail(oRet, "MT_RET_ERR_PARAMS: symbol, bid > 0 and ask >= bid required");
            Connection oConn = Find(oTick.ManagerIndex);
            if (oConn == null)
            {
                oLogMsg.logMsg("ADD_TICK(): manager #" + oTick.ManagerIndex + " not connected", LogItemSeverity.ERROR);
                return Fail(oRet, "MT_RET_ERR_CONNECTION: manager #" + oTick.ManagerIndex + " not connected");
            }
            long nTm = Now();
            lock (oConn.Srv)
            {
                List<MQ_ADM_TICK> lstTicks;
                if (!oConn.Srv.Ticks.TryGetValue(oTick.Symbol, out lstTicks))
                    oConn.Srv.Ticks[oTick.Symbol] = lstTicks = new List<MQ_ADM_TICK>();
                lstTicks.Add(new MQ_ADM_TICK { Tm = nTm, BID = oTick.BID, ASK = oTick.ASK });

                SortedDictionary<long, MQ_ADM_OHLC> bars = SymbolBars(oConn.Srv, oTick.Symbol);
                long nBar = nTm - nTm % 60;
                MQ_ADM_OHLC oBar;
                if (!bars.TryGetValue(nBar, out oBar))
                    bars[nBar] = new MQ_ADM_OHLC { Tm = nBar, O = oTick.BID, H = oTick.BID, L = oTick.BID, C = oTick.BID, V = 1 };
                else
                {
                    oBar.H = Math.Max(oBar.H, oTick.BID);
                    oBar.L = Math.Min(oBar.L, oTick.BID);
                    oBar.C = oTick.BID;
                    oBar.V++;
                }
                Save(oConn.Srv);
            }
            return Done(oRet, "Tick added");
        }

        private static SortedDictionary<long, MQ_ADM_OHLC> SymbolBars(Server oSrv, string sSymbol)
        {
            SortedDictionary<long, MQ_ADM_OHLC> bars;
            if (!oSrv.Bars.TryGetValue(sSymbol, out bars))
                oSrv.Bars[sSymbol] = bars = new SortedDictionary<long, MQ_ADM_OHLC>();
            return bars;
        }

        // Ticks of Sym from time St on, at most Ct of them (all when Ct <= 0).
        public List<MQ_ADM_TICK> GET_ADM_RPT_CHART_TICK(MQ_ADM_ORD_PARAM oParam)
        {
            Server oSrv = AdminServer("GET_ADM_RPT_CHART_TICK");
            if (oSrv == null || oParam == null || oParam.Sym == null) return new List<MQ_ADM_TICK>();
            lock (oSrv)
            {
                List<MQ_ADM_TICK> lstTicks;
                if (!oSrv.Ticks.TryGetValue(oParam.Sym, out lstTicks)) return new List<MQ_ADM_TICK>();
                IEnumerable<MQ_ADM_TICK> q = lstTicks.Where(t => t.Tm >= oParam.St);
                if (oParam.Ct > 0) q = q.Take(oParam.Ct);
                return q.Select(t => new MQ_ADM_TICK { Tm = t.Tm, BID = t.BID, ASK = t.ASK }).ToList();
            }
        }

        // M1 bars of Sym from time St on, at most Ct of them (all when Ct <= 0).
        public List<MQ_ADM_OHLC> GET_ADM_RPT_CHART_OHlC(MQ_ADM_ORD_PARAM oParam)
        {
            Server oSrv = AdminServer("GET_ADM_RPT_CHART_OHlC");
            if (oSrv == null || oParam == null || oParam.Sym == null) return new List<MQ_ADM_OHLC>();
            lock (oSrv)
            {
                IEnumerable<MQ_ADM_OHLC> q = SymbolBars(oSrv, oParam.Sym).Values.Where(b => b.Tm >= oParam.St);
                if (oParam.Ct > 0) q = q.Take(oParam.Ct);
                return q.Select(b => new MQ_ADM_OHLC { Tm = b.Tm, O = b.O, H = b.H, L = b.L, C = b.C, V = b.V }).ToList();
            }
        }

        // Adds or replaces the bars (by their minute); Result is how many were taken, -1 on failure.
        public Ret_INT ADD_ADM_RPT_CHART_OHlC(MQ_ADM_OHLC_ADD oAdd)
        {
            Ret_INT oRet = new Ret_INT();
            Server oSrv = AdminServer("ADD_ADM_RPT_CHART_OHlC");
            if (oSrv == null || oAdd == null || string.IsNullOrWhiteSpace(oAdd.Sy) || oAdd.lst == null)
            {
                oRet.Result = -1;
                return oRet;
            }
            lock (oSrv)
            {
                SortedDictionary<long, MQ_ADM_OHLC> bars = SymbolBars(oSrv, oAdd.Sy);
                foreach (MQ_ADM_OHLC b in oAdd.lst)
                {
                    if (b == null || b.Tm <= 0 || !(b.L > 0) || b.H < b.L || b.O < b.L || b.O > b.H || b.C < b.L || b.C > b.H)
                        continue;
                    long nBar = b.Tm - b.Tm % 60;
                    bars[nBar] = new MQ_ADM_OHLC { Tm = nBar, O = b.O, H = b.H, L = b.L, C = b.C, V = b.V };
                    oRet.Result++;
                }
                Save(oSrv);
            }
            oLogMsg.logMsg("ADD_ADM_RPT_CHART_OHlC(): " + oAdd.Sy + " " + oRet.Result + " of " + oAdd.lst.Count + " bars", LogItemSeverity.INFO);
            return oRet;
        }

        // Deletes the bars at the given times; Result is how many were deleted, -1 on failure.
        public Ret_INT DEL_ADM_RPT_CHART_OHLC(MQ_ADM_OHLC_DEL oDel)
        {
            Ret_INT oRet = new Ret_INT();
            Server oSrv = AdminServer("DEL_ADM_RPT_CHART_OHLC");
            if (oSrv == null || oDel == null || string.IsNullOrWhiteSpace(oDel.Sy) || oDel.lstDel == null)
            {
                oRet.Result = -1;
                return oRet;
            }
            lock (oSrv)
            {
                SortedDictionary<long, MQ_ADM_OHLC> bars = SymbolBars(oSrv, oDel.Sy);
                foreach (long nTm in oDel.lstDel)
                {
                    if (bars.Remove(nTm - nTm % 60))
                        oRet.Result++;
                }
                Save(oSrv);
            }
            return oRet;
        }

        #endregion

        #region Routing

        // The rule is kept under its name and the manager, "Name_ManagerID", the tag that GET and DEL name it by.
        public Ret_BOOL ADD_MODIFY_ADM_ROUTING(MQ_ROUTING_ADD oAdd)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            Server oSrv = AdminServer("ADD_MODIFY_ADM_ROUTING");
            if (oSrv == null) return Fail(oRet, "MT_RET_ERR_CONNECTION: no admin connected");
            if (oAdd == null || oAdd.oRouting == null || string.IsNullOrWhiteSpace(oAdd.oRouting.Name))
                return Fail(oRet, "MT_RET_ERR_PARAMS: routing name required");
            MQ_ROUTING_GET oRule = CopyRoute(oAdd.oRouting);
            oRule.Name = oAdd.oRouting.Name + "_" + oAdd.ManagerID;
            bool bNew;
            lock (oSrv)
            {
                bNew = !oSrv.Routes.ContainsKey(oRule.Name);
                oSrv.Routes[oRule.Name] = oRule;
                Save(oSrv);
            }
            oLogMsg.logMsg("ADD_MODIFY_ADM_ROUTING(): " + oRule.Name + (bNew ? " added" : " modified"), LogItemSeverity.INFO);
            return Done(oRet, bNew ? "Routing added" : "Routing modified");
        }

        // The rule named by the tag; Name stays null when there is none.
        public MQ_ROUTING_GET GET_ADM_ROUTING_TAG(MQ_MGR_DATA_REQ_BY_TAG oReq)
        {
            Server oSrv = AdminServer("GET_ADM_ROUTING_TAG");
            if (oSrv == null || oReq == null || oReq.Tag == null) return new MQ_ROUTING_GET();
            lock (oSrv)
            {
                MQ_ROUTING_GET oRule;
                return oSrv.Routes.TryGetValue(oReq.Tag, out oRule) ? CopyRoute(oRule) : new MQ_ROUTING_GET();
            }
        }

        public Ret_BOOL DEL_ADM_ROUTING_TAG(MQ_MGR_DATA_REQ_BY_TAG oReq)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            Server oSrv = AdminServer("DEL_ADM_ROUTING_TAG");
            if (oSrv == null) return Fail(oRet, "MT_RET_ERR_CONNECTION: no admin connected");
            if (oReq == null || oReq.Tag == null) return Fail(oRet, "MT_RET_ERR_PARAMS");
            bool bDel;
            lock (oSrv)
            {
                bDel = oSrv.Routes.Remove(oReq.Tag);
                Save(oSrv);
            }
            return bDel ? Done(oRet, "Routing deleted") : Fail(oRet, "MT_RET_ERR_NOTFOUND: routing " + oReq.Tag);
        }

        private static MQ_ROUTING_GET CopyRoute(MQ_ROUTING_GET o)
        {
            return new MQ_ROUTING_GET
            {
                Name = o.Name, oStatus = o.oStatus, oAction = o.oAction, Value = o.Value,
                lstLogin = o.lstLogin == null ? new List<long>() : new List<long>(o.lstLogin),
                lstCondition = (o.lstCondition ?? new List<MQ_ROUTING_CONDITION_IN>()).Where(c => c != null).Select(c => new MQ_ROUTING_CONDITION_IN
                    { Value = c.Value, oCondRule = c.oCondRule, oCond = c.oCond, oCondType = c.oCondType }).ToList(),
                lstReq = o.lstReq == null ? new List<int>() : new List<int>(o.lstReq),
                lstFlag = o.lstFlag == null ? new List<int>() : new List<int>(o.lstFlag)
            };
        }

        #endregion
    }
}
