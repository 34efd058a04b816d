-- Bravifen: the tables that the SQL in src/ reads and writes (SQL Server DDL).
-- src/Program.cs applies this file to a database that has no tables yet, the SqlClient stand-in
-- (stubs/SqlClient.cs) runs it on SQLite after rewriting the INT/BIGINT IDENTITY(1,1) PRIMARY KEY columns.
-- Column types follow what the readers in src/ do with the values: ids and enum values int, MT5 account
-- numbers bigint, amounts decimal(18,4), timestamps datetime, texts nvarchar.
-- The readers name their columns (the select * readers wrap a named list in ROW_NUMBER paging), so the
-- index each reader uses follows its own list, the column order here follows the main reader of each table.

-- src/Bravifen.Signup.cs, src/Bravifen.VerificationKyc.cs, src/Bravifen.AccountOpening.cs, src/Bravifen.ReservePool.cs, src/Bravifen.CommissionRewardsHistory.cs, src/Bravifen.WalletAccounts.cs, src/Bravifen.WalletWithdrawals.cs, src/Bravifen.Receipts.cs, src/Bravifen.WalletLimits.cs
CREATE TABLE tbl_Users (
    [ProfileId] INT IDENTITY(1,1) PRIMARY KEY,
    [First] NVARCHAR(100),
    [Last] NVARCHAR(100),
    [Email] NVARCHAR(200) COLLATE SQL_Latin1_General_CP1_CI_AS,
    [Password] NVARCHAR(200),
    [ProfilePic] NVARCHAR(500),
    [Phone] NVARCHAR(50),
    [Addr] NVARCHAR(500),
    [City] NVARCHAR(100),
    [Country] NVARCHAR(100),
    [State] NVARCHAR(100),
    [ZipCode] NVARCHAR(20),
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME,
    [Refer_By] INT,
    [Stage] INT,
    [Plan] INT,
    [Status_Login] INT,
    [Status_KYC] INT,
    [ReferCode] NVARCHAR(50)
);

-- src/Bravifen.Signup.cs (password reset codes)
CREATE TABLE tbl_Quick_Code (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [Code] NVARCHAR(50),
    [Type] INT,
    [CreatedOn] DATETIME,
    [Status] INT
);

-- src/Bravifen.ExecutivesPartnersSettings.cs (partners)
CREATE TABLE tbl_EC_Partners (
    [PartnerID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(200),
    [Email] NVARCHAR(200),
    [Phone] NVARCHAR(50),
    [Group_Assigned] NVARCHAR(1000),
    [CommType] INT,
    [ExecID] INT,
    [CommValue] DECIMAL(18,4),
    [CreatedOn] DATETIME,
    [PartnerCode] NVARCHAR(50)
);

-- src/Bravifen.Signup.cs, src/Bravifen.AccountOpening.cs, src/Bravifen.Startup.cs (clients of a partner)
CREATE TABLE tbl_EC_Partner_Clnts (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [PartnerID] INT,
    [ProfileID] INT
);

-- src/Bravifen.ManagersPackagesBonuses.cs, src/Bravifen.ReservePool.cs (account packages, AccountPlanId is the package id)
CREATE TABLE tbl_AccountPkg (
    [AccountPlanId] INT IDENTITY(1,1) PRIMARY KEY,
    [AccountPlan] NVARCHAR(100),
    [AccountType] INT,
    [BonusPlan] INT,
    [MinDepoist] DECIMAL(18,4),
    [MaxDepoist] DECIMAL(18,4),
    [Manager] INT,
    [Group] NVARCHAR(200),
    [Leverage] INT,
    [Timestamp] DATETIME,
    [MaxAllowOpen] INT,
    [Rule_Dept] INT,
    [Rule_WDraw] INT
);

-- src/Bravifen.ManagersPackagesBonuses.cs (MT5 managers)
CREATE TABLE tbl_Manager (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ManagerIndex] INT,
    [ManagerID] INT,
    [Password] NVARCHAR(250),
    [ServerConfig] NVARCHAR(250),
    [DEMO_LIVE] INT
);

-- src/Bravifen.TraderConsole.cs (MT5 admin managers)
CREATE TABLE tbl_ManagerADM (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ManagerIndex] INT,
    [ManagerID] INT,
    [Password] NVARCHAR(250),
    [ServerConfig] NVARCHAR(250),
    [DEMO_LIVE] INT
);

-- src/Bravifen.ManagersPackagesBonuses.cs, src/Bravifen.VerificationKyc.cs (bonus rules)
CREATE TABLE tbl_Rule_Bonus (
    [BonusFID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(100),
    [Min] DECIMAL(18,4),
    [Max] DECIMAL(18,4),
    [Type] INT,
    [Value] DECIMAL(18,4),
    [CreatedOn] DATETIME
);

-- src/Bravifen.ManagersPackagesBonuses.cs (only Path and ProfileID are read by src/, the other columns are for UserKYCAPI: DocType, Status as KYC_STATUS, Remarks of the review)
CREATE TABLE tbl_Kyc_Doc (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [DocType] INT,
    [Path] NVARCHAR(1000),
    [Status] INT,
    [CreatedOn] DATETIME,
    [Remarks] NVARCHAR(1000)
);

-- src/Bravifen.ReservePool.cs, src/Bravifen.ExecutivesPartnersSettings.cs (one row: the CRM settings, see the seed at the end)
CREATE TABLE tbl_Settings (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [KycID] INT,
    [SignupID] INT,
    [WhatsAppID] INT,
    [AgentID] INT,
    [AccountSeries] BIGINT,
    [FT_W2W] INT,
    [FT_A2A] INT,
    [FT_DEPT] INT,
    [FT_WDRAW] INT,
    [FT_OPENPOS] INT,
    [IB_ReferURLID] INT,
    [WT_URL] NVARCHAR(500),
    [WT_URL_KEY] NVARCHAR(500),
    [Alert] NVARCHAR(200),
    [CreatedOn] DATETIME,
    [DEPO_Comm] DECIMAL(18,4),
    [WDRAW_Comm] DECIMAL(18,4),
    [W2W_Comm] DECIMAL(18,4),
    [A2A_Comm] DECIMAL(18,4),
    [oA2A_ExecType] INT,
    [oW2W_ExecType] INT,
    [oWLT_PWD] NVARCHAR(200),
    [oWLT_ID] NVARCHAR(200),
    -- ADD_CRM_SETTINGS inserts without DefPlanID and GET_CRM_SETTINGS converts it to int: it needs a default
    [DefPlanID] INT DEFAULT 0
);

-- src/Bravifen.Startup.cs (broker contacts, read once at start)
CREATE TABLE tbl_Broker_Info (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [BrokerName] NVARCHAR(200),
    [Sales_Email] NVARCHAR(200),
    [Support_Email] NVARCHAR(200),
    [Sales_Phone] NVARCHAR(50),
    [Support_Phone] NVARCHAR(50)
);

-- src/Bravifen.TradingAccounts.cs, src/Bravifen.ReservePool.cs, src/Bravifen.ManagersPackagesBonuses.cs, src/Bravifen.TicketsBanksDashboards.cs, src/Bravifen.AccountOpening.cs, src/Bravifen.WalletLimits.cs, src/Bravifen.Startup.cs (MT5 trading accounts of a profile)
CREATE TABLE tbl_User_Accounts (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileId] INT,
    [Account] BIGINT,
    [PlanId] INT,
    [Enable_Trade] INT,
    [Permission] NVARCHAR(500),
    [CreatedOn] DATETIME,
    [Enable_Dept] INT,
    [Enable_WDraw] INT,
    [Enable_Account] INT,
    [Credit] DECIMAL(18,4),
    [Equity] DECIMAL(18,4),
    [Balance] DECIMAL(18,4),
    [Margin] DECIMAL(18,4)
);

-- src/Bravifen.WalletLimits.cs, src/Bravifen.WalletTransfers.cs, src/Bravifen.Receipts.cs, src/Bravifen.LedgerRiskReceipts.cs (wallet accounts and their limits, LoginId is the profile; WalletAPI opens the rows and keeps PkgID, the account type, and Curr_Daily_On, the UTC day the Curr_Daily_* counters count)
CREATE TABLE tbl_User_Account_Lmt (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [LoginId] INT,
    [Account] NVARCHAR(50),
    [Currency] NVARCHAR(20),
    [Status] INT,
    [Balance] DECIMAL(18,4),
    [Pending] DECIMAL(18,4),
    [Status_PerTrans_Recv] INT,
    [Lmt_PerTrans_Recv] DECIMAL(18,4),
    [Lmt_Daily_Recv] DECIMAL(18,4),
    [Curr_Daily_Recv] DECIMAL(18,4),
    [Lmt_Overall_Recv] DECIMAL(18,4),
    [Curr_Overall_Recv] DECIMAL(18,4),
    [Status_PerTrans_Send] INT,
    [Lmt_PerTrans_Send] DECIMAL(18,4),
    [Lmt_Daily_Send] DECIMAL(18,4),
    [Curr_Daily_Send] DECIMAL(18,4),
    [Lmt_Overall_Send] DECIMAL(18,4),
    [Curr_Overall_Send] DECIMAL(18,4),
    [Status_PerTrans_Dept] INT,
    [Lmt_PerTrans_Dept] DECIMAL(18,4),
    [Lmt_Daily_Dept] DECIMAL(18,4),
    [Curr_Daily_Dept] DECIMAL(18,4),
    [Lmt_Overall_Dept] DECIMAL(18,4),
    [Curr_Overall_Dept] DECIMAL(18,4),
    [Status_PerTrans_WDraw] INT,
    [Lmt_PerTrans_WDraw] DECIMAL(18,4),
    [Lmt_Daily_WDraw] DECIMAL(18,4),
    [Curr_Daily_WDraw] DECIMAL(18,4),
    [Lmt_Overall_WDraw] DECIMAL(18,4),
    [Curr_Overall_WDraw] DECIMAL(18,4),
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME,
    [Fee_Dept] DECIMAL(18,4),
    [Fee_WDraw] DECIMAL(18,4),
    [Fee_Send] DECIMAL(18,4),
    [Fee_Recv] DECIMAL(18,4),
    [Process_Dept] INT,
    [Process_WDraw] INT,
    [Process_Send] INT,
    [Process_Recv] INT,
    [Debit] INT,
    [Credit] INT,
    [Tag] NVARCHAR(50),
    [PkgID] INT,
    [Curr_Daily_On] DATETIME
);

-- src/Bravifen.TicketsBanksDashboards.cs (client bank details)
CREATE TABLE tbl_User_BNK (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [Account] NVARCHAR(100),
    [Bank_Name] NVARCHAR(200),
    [BankAddr] NVARCHAR(500),
    [IBAN_IFSC] NVARCHAR(100),
    [SWIFT] NVARCHAR(50),
    [Account_Name] NVARCHAR(200)
);

-- src/Bravifen.DepositSources.cs, src/Bravifen.Receipts.cs (deposit sources)
CREATE TABLE tbl_Dept_Source (
    [DeptID] INT IDENTITY(1,1) PRIMARY KEY,
    [Type] INT,
    [Fee] DECIMAL(18,4),
    [Processing] NVARCHAR(100),
    [Currency] NVARCHAR(20),
    [Reserve1] NVARCHAR(1000),
    [Reserve2] NVARCHAR(1000),
    [Reserve3] NVARCHAR(1000),
    [Reserve4] NVARCHAR(1000),
    [Reserve5] NVARCHAR(1000),
    [Reserve6] NVARCHAR(1000),
    [Reserve7] NVARCHAR(1000),
    [CreatedOn] DATETIME,
    [DeptName] NVARCHAR(200)
);

-- src/Bravifen.DepositSources.cs, src/Bravifen.IBPlans.cs, src/Bravifen.LedgerRiskReceipts.cs (deposit sources v2, Reserve1..5 hold encrypted texts)
CREATE TABLE tbl_Dept_Source_v2 (
    [DeptID] INT IDENTITY(1,1) PRIMARY KEY,
    [Type] INT,
    [Fee] DECIMAL(18,4),
    [Processing] NVARCHAR(100),
    [Currency] NVARCHAR(20),
    [Reserve1] NVARCHAR(1000),
    [Reserve2] NVARCHAR(1000),
    [Reserve3] NVARCHAR(1000),
    [Reserve4] NVARCHAR(1000),
    [Reserve5] NVARCHAR(1000),
    [Reserve6] NVARCHAR(1000),
    [Reserve7] NVARCHAR(1000),
    [CreatedOn] DATETIME,
    [DeptName] NVARCHAR(200),
    [BaseCurr] NVARCHAR(20),
    [ExchRate] DECIMAL(18,6),
    [Createdby] INT
);

-- src/Bravifen.Startup.cs, src/Bravifen.Receipts.cs (deposit statistics per source, one row a DeptID)
CREATE TABLE tbl_Stat_Dept_Source (
    [DeptID] INT,
    [Pending_Amt] DECIMAL(18,4),
    [Pending_Cnt] INT,
    [Success_Amt] DECIMAL(18,4),
    [Success_Cnt] INT,
    [Rejected_Amt] DECIMAL(18,4),
    [Rejected_Cnt] INT
);

-- src/Bravifen.LedgerRiskReceipts.cs, src/Bravifen.Receipts.cs (manual deposit receipts)
CREATE TABLE tbl_Trans_Manual_Recpt_v2 (
    [PayID] INT IDENTITY(1,1) PRIMARY KEY,
    [RemarkID] INT,
    [UserID] INT,
    [DeptSourceID] INT,
    [Status] INT,
    [Amount] DECIMAL(18,4),
    [Currency] NVARCHAR(20),
    [UTR] NVARCHAR(200),
    [Receipt] NVARCHAR(1000),
    [Reference] NVARCHAR(50),
    [Timestamp] DATETIME,
    [LedgerID] BIGINT,
    [ExchRate] DECIMAL(18,6),
    [AmountUSD] DECIMAL(18,4)
);

-- src/Bravifen.WalletAccounts.cs, src/Bravifen.WalletWithdrawals.cs (withdraw requests)
CREATE TABLE tbl_WDraw_Manual_Req (
    [WD_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Source] INT,
    [UserID] INT,
    [Amount] DECIMAL(18,4),
    [Amount_WDraw] DECIMAL(18,4),
    [Reserve1] NVARCHAR(500),
    [Reserve2] NVARCHAR(500),
    [Reserve3] NVARCHAR(500),
    [Reserve4] NVARCHAR(500),
    [Reserve5] NVARCHAR(500),
    [Reserve6] NVARCHAR(500),
    [Reserve7] NVARCHAR(500),
    [Reserve8] NVARCHAR(500),
    [Status] INT,
    [CreatedOn] DATETIME,
    [Reference] NVARCHAR(50)
);

-- src/Bravifen.WalletAccounts.cs, src/Bravifen.WalletWithdrawals.cs (withdraw requests v2: WLT_BAL 1 wallet, 2 MT5 account)
CREATE TABLE tbl_WDraw_Manual_Req2 (
    [WD_ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Source] INT,
    [UserID] INT,
    [Amount] DECIMAL(18,4),
    [Amount_WDraw] DECIMAL(18,4),
    [Reserve1] NVARCHAR(500),
    [Reserve2] NVARCHAR(500),
    [Reserve3] NVARCHAR(500),
    [Reserve4] NVARCHAR(500),
    [Reserve5] NVARCHAR(500),
    [Reserve6] NVARCHAR(500),
    [Reserve7] NVARCHAR(500),
    [Reserve8] NVARCHAR(500),
    [Status] INT,
    [CreatedOn] DATETIME,
    [Reference] NVARCHAR(50),
    [WLT_BAL] INT,
    [Account] BIGINT
);

-- src/Bravifen.WalletWithdrawals.cs (confirmed withdraw requests)
CREATE TABLE tbl_WDraw_Confirm (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ReqID] INT,
    [LedgerID] BIGINT,
    [Amount] DECIMAL(18,4),
    [Remarks] NVARCHAR(500),
    [Reference] NVARCHAR(100),
    [CreatedON] DATETIME
);

-- src/Bravifen.ReservePool.cs (reserve MT5 account pool: Status 1 reserve, 2 in use)
CREATE TABLE tbl_Reserve_Account (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Account] BIGINT,
    [Password] NVARCHAR(100),
    [PasswordInvs] NVARCHAR(100),
    [Status] INT,
    [PlanID] INT,
    [Leverage] INT,
    [Balance] DECIMAL(18,4),
    [First] NVARCHAR(100),
    [Last] NVARCHAR(100),
    [Email] NVARCHAR(200),
    [Addr] NVARCHAR(500),
    [City] NVARCHAR(100),
    [State] NVARCHAR(100),
    [Country] NVARCHAR(100),
    [Phone] NVARCHAR(50)
);

-- src/Bravifen.ReservePool.cs (pending MT5 deposits/withdrawals: Type 1 deposit, 2 withdraw, Status 1 pending)
CREATE TABLE tbl_Reserve_Finance (
    [ReqID] BIGINT IDENTITY(1,1) PRIMARY KEY,
    [Account] BIGINT,
    [Amount] DECIMAL(18,4),
    [Type] INT,
    [Status] INT,
    [Comment] NVARCHAR(500),
    [Datetime] DATETIME,
    [Attempt] INT
);

-- src/Bravifen.TicketsBanksDashboards.cs (dashboard: overall totals)
CREATE TABLE tbl_Stat_Overall_Snap (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [w_Deposit] DECIMAL(18,4),
    [w_Withdraw] DECIMAL(18,4),
    [a_Deposit] DECIMAL(18,4),
    [a_Withdraw] DECIMAL(18,4),
    [Lots] DECIMAL(18,4),
    [Profit] DECIMAL(18,4),
    [Loss] DECIMAL(18,4),
    [NetPL] DECIMAL(18,4),
    [Commission] DECIMAL(18,4),
    [ActiveTrader] INT,
    [InActiveTrader] INT
);

-- src/Bravifen.TicketsBanksDashboards.cs (dashboard: daily totals)
CREATE TABLE tbl_Stat_Daily_Snap (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Timestamp] DATETIME,
    [a_Deposit] DECIMAL(18,4),
    [a_Withdraw] DECIMAL(18,4),
    [Lots] DECIMAL(18,4),
    [Profit] DECIMAL(18,4),
    [Loss] DECIMAL(18,4),
    [NetPL] DECIMAL(18,4),
    [Commission] DECIMAL(18,4)
);

-- src/Bravifen.TicketsBanksDashboards.cs, src/Bravifen.SpreadAndRiskReports.cs (per account overall statistics, MasterID is the profile)
CREATE TABLE tbl_Stat_Overall_User (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [MasterID] INT,
    [Account] BIGINT,
    [Dept] DECIMAL(18,4),
    [WDraw] DECIMAL(18,4),
    [TradedLot] DECIMAL(18,4),
    [Profit] DECIMAL(18,4),
    [Loss] DECIMAL(18,4),
    [NetPL] DECIMAL(18,4),
    [LastUpdatedOn] DATETIME
);

-- src/Bravifen.TicketsBanksDashboards.cs, src/Bravifen.SpreadAndRiskReports.cs (per account daily statistics, Profile is the profile)
CREATE TABLE tbl_Stat_Daily_User (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Profile] INT,
    [Account] BIGINT,
    [Timestamp] DATETIME,
    [Dept] DECIMAL(18,4),
    [WDraw] DECIMAL(18,4),
    [TradedLot] DECIMAL(18,4),
    [Profit] DECIMAL(18,4),
    [Loss] DECIMAL(18,4),
    [NetPL] DECIMAL(18,4),
    [Balance] DECIMAL(18,4),
    [Equity] DECIMAL(18,4),
    [Drawdown] DECIMAL(18,4)
);

-- src/Bravifen.TraderConsole.cs (routing plugins per broker)
CREATE TABLE tbl_PGX_Cfg (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Plugin] VARCHAR(50),
    [BrokerID] INT,
    [Action] INT,
    [CreatedOn] DATETIME
);

-- src/Bravifen.TraderConsole.cs, src/Bravifen.cs (dynamic leverage rules: Value is a comma list of groups or accounts)
CREATE TABLE tbl_PGX_Dynamic_Leverage (
    [DynamicID] INT IDENTITY(1,1) PRIMARY KEY,
    [CreatedBy] INT,
    [StartTm] DATETIME,
    [EndTm] DATETIME,
    [Leverage] INT,
    [Group_Account] INT,
    [CreatedOn] DATETIME,
    [Value] NVARCHAR(2000),
    [Active] INT
);

-- src/Bravifen.cs (leverage each account had before a dynamic leverage rule changed it)
CREATE TABLE tbl_PGX_Dynamic_Leverage_Log (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [DynamicID] BIGINT,
    [Leverage] INT,
    [Account] BIGINT
);

-- src/Bravifen.SpreadAndRiskReports.cs, src/Bravifen.cs (dynamic spread rules)
CREATE TABLE tbl_PGX_Dynamic_Spread (
    [DynamicID] INT IDENTITY(1,1) PRIMARY KEY,
    [CreatedBy] INT,
    [StartTm] DATETIME,
    [EndTm] DATETIME,
    [Spread] INT,
    [Symbol] NVARCHAR(50),
    [Group] NVARCHAR(200),
    [Active] INT
);

-- src/Bravifen.cs (spread a symbol had before a dynamic spread rule changed it)
CREATE TABLE tbl_PGX_Dynamic_Spread_Logs (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [DynamicID] BIGINT,
    [Spread] INT,
    [Symbol] NVARCHAR(50)
);

-- The rows a new database needs.

-- The one settings row that GET_CRM_SETTINGS reads at start and ADD_CRM_SETTINGS / PROCESS_PROC_USERS_DW update.
-- Enum columns hold the enum numbers (the maker counts from 1: ENABLE_DISABLE ENABLED 1 / DISABLED 2, AUTO_MANUAL AUTO 1 / MANUAL 2).
-- SignupID 2 = SIGNUP_MODE.NO_OTP_SIGNUP (EMAIL_SIGNUP 1): MAKE_USER_SIGNUP then answers EMAIL_OTP_DISABLED with the password, no OTP needed.
-- KycID 1 and IB_ReferURLID 1 = the first member of KYC_REQUIRE_MODE / IB_REFER_URL (src/ only stores and returns them).
-- Disabled (2): WhatsAppID, FT_OPENPOS. Enabled (1): AgentID, FT_W2W, FT_A2A. AUTO (1), so no fee is taken: FT_DEPT, FT_WDRAW and both exec types.
-- AccountSeries 100000: the reserve pool numbers new MT5 accounts from 100001 up.
-- Alert '1': a comma list of ALERT_INFO numbers that GET_CRM_SETTINGS must be able to parse (an empty text fails the read).
-- DefPlanID 0: no package yet, the reserve worker takes the first package of tbl_AccountPkg and writes its id here.
INSERT INTO tbl_Settings ([KycID], [SignupID], [WhatsAppID], [AgentID], [AccountSeries], [FT_W2W], [FT_A2A], [FT_DEPT], [FT_WDRAW], [FT_OPENPOS], [IB_ReferURLID], [WT_URL], [WT_URL_KEY], [Alert], [CreatedOn], [DEPO_Comm], [WDRAW_Comm], [W2W_Comm], [A2A_Comm], [oA2A_ExecType], [oW2W_ExecType], [oWLT_PWD], [oWLT_ID], [DefPlanID])
VALUES (1, 2, 2, 1, 100000, 1, 1, 1, 1, 2, 1, '', '', '1', CURRENT_TIMESTAMP, 0, 0, 0, 0, 1, 1, '', '', 0);

-- The broker row that the start reads: Support_Email receives the deposit source mails.
INSERT INTO tbl_Broker_Info ([BrokerName], [Sales_Email], [Support_Email], [Sales_Phone], [Support_Phone])
VALUES ('Bravifen', 'sales@example.com', 'support@example.com', '', '');

-- UserKYCAPI
-- (documents in tbl_Kyc_Doc, the KYC status and stage in tbl_Users.Status_KYC and Stage, bank details in tbl_User_BNK)

-- DepositLib
-- (client receipts go to tbl_Trans_Manual_Recpt_v2, their pending totals to tbl_Stat_Dept_Source)
-- the user snapshot that receipts refer to, one row a profile
CREATE TABLE tbl_Dept_User_Snap (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [UserID] INT,
    [Name] NVARCHAR(200),
    [Email] NVARCHAR(200),
    [UpdatedOn] DATETIME
);

-- MessageNxLib
-- back office messages: ProfileID 0 is every profile
CREATE TABLE tbl_Message_Center (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [CreatedBy] INT,
    [ProfileID] INT,
    [Title] NVARCHAR(500),
    [Message] NVARCHAR(4000),
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME
);

-- a profile has read a message (one row a message and profile)
CREATE TABLE tbl_Message_Read (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [MessageID] INT,
    [ProfileID] INT,
    [ReadOn] DATETIME
);

-- SupportTicketNxLib
-- tickets: Status is TKTNx_TICKET_STATUS (1 open, 2 in progress, 3 closed)
CREATE TABLE tbl_Support_Ticket (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [Subject] NVARCHAR(500),
    [Status] INT,
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME
);

-- the message thread of a ticket: FromAdmin 1 the back office wrote it, 0 the client; IsRead 1 the other side has read it
CREATE TABLE tbl_Support_Ticket_Msg (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [TicketID] INT,
    [SenderID] INT,
    [FromAdmin] INT,
    [Message] NVARCHAR(4000),
    [IsRead] INT,
    [CreatedOn] DATETIME
);

-- ExecutiveLib
-- The back office's executives: Email is the login name, Password a salted PBKDF2 hash ("PBKDF2$iterations$salt$hash", NULL: no login until one is set),
-- Role an EXEC_ROLE_TYPE number (PARTNER 1, ADMIN 2, EXECUTIVE 3), Status an ENABLE_DISABLE number, CreatedBy the creating executive (0: none).
CREATE TABLE tbl_Executives (
    [ExecID] INT IDENTITY(1,1) PRIMARY KEY,
    [CreatedBy] INT,
    [Name] NVARCHAR(200),
    [Email] NVARCHAR(200),
    [Country] NVARCHAR(100),
    [Phone] NVARCHAR(50),
    [Role] INT,
    [Status] INT,
    [Reserve1] NVARCHAR(500),
    [Reserve2] NVARCHAR(500),
    [Reserve3] NVARCHAR(500),
    [Password] NVARCHAR(300),
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME
);

-- Departments; Status an ENABLE_DISABLE number (a disabled department's permits are not in force).
CREATE TABLE tbl_Exec_Dept_Master (
    [MasterID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(200),
    [Status] INT,
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- Sub-departments of a department; Permit an ENABLE_DISABLE number (a withheld sub-department's permits are not in force).
CREATE TABLE tbl_Exec_Dept_Sub (
    [SubMasterID] INT IDENTITY(1,1) PRIMARY KEY,
    [MasterID] INT,
    [Name] NVARCHAR(200),
    [Permit] INT,
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- What each executive may use: one row per department and sub-department (SubMasterID 0: the department without a sub).
CREATE TABLE tbl_Exec_Permit (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ExecID] INT,
    [MasterID] INT,
    [SubMasterID] INT
);

-- The default permits of each role (Role an EXEC_ROLE_TYPE number), rows as in tbl_Exec_Permit.
CREATE TABLE tbl_Exec_Hier_Permit (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Role] INT,
    [MasterID] INT,
    [SubMasterID] INT
);

-- AuthenticationAPI (login sessions: SessionKey is the SHA-256 hex of the key handed out, Login a profile or executive id)
CREATE TABLE tbl_Session (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Login] INT,
    [SessionKey] NVARCHAR(64) UNIQUE,
    [CreatedOn] DATETIME,
    [ExpiresOn] DATETIME
);

-- GenerateRefLib (every reference code handed out, Type a REF_TYPE; the database's encryption key, base64, made on first use)
CREATE TABLE tbl_Ref_Code (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Type] INT,
    [Code] NVARCHAR(50) UNIQUE,
    [CreatedOn] DATETIME
);

CREATE TABLE tbl_Ref_Secret (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Secret] NVARCHAR(100),
    [CreatedOn] DATETIME
);

-- MailerNxLib (SMTP servers saved by ADD_MAILER_SMTP, the last one is used; a plain template per MailType that src/ sends,
-- its [#KEY] words replaced by the htTemplate values)
CREATE TABLE tbl_Mailer_SMTP (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Host] NVARCHAR(200),
    [Port] INT,
    [Email] NVARCHAR(200),
    [UserName] NVARCHAR(200),
    [Password] NVARCHAR(200),
    [SSL] BIT,
    [CreatedOn] DATETIME
);

CREATE TABLE tbl_Mailer_Template (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [MailType] NVARCHAR(100) UNIQUE,
    [Subject] NVARCHAR(300),
    [Body] NVARCHAR(4000)
);

INSERT INTO tbl_Mailer_Template ([MailType], [Subject], [Body]) VALUES
('USER_RESET_LINK', 'Your password reset code', 'Dear [#User_Name],

Your password reset code is [#Reset_Code]. If you did not ask for it, ignore this mail.'),
('USER_RESET_PWD', 'Your password has been changed', 'Dear [#User_Name],

The password of [#Email] is now: [#NewPass]'),
('WITHOUT_VERIFY_SIGNUP', 'Your account is active', 'Dear [#User_Name],

Your account is active. Login: [#Email]
Password: [#Pass]'),
('VERIFY_EMAIL_OTP', 'Your email verification code', 'Dear [#USER_NAME],

Your email verification code is [#CODE]. It is valid for 10 minutes.'),
('VERIFY_WITHDRAW_EMAIL_OTP', 'Your withdrawal code', 'Dear [#USER_NAME],

Your code to withdraw [#AMOUNT] from wallet [#WALLET_ID] is [#OTP]. It is valid for 10 minutes.'),
('VERIFY_ACCOUNT_WITHDRAW_EMAIL_OTP', 'Your withdrawal code', 'Dear [#USER_NAME],

Your code to withdraw [#AMOUNT] from trading account [#TRADNIG_ACC] is [#OTP]. It is valid for 10 minutes.'),
('VERIFY_GATEWAY_EMAIL_OTP', 'Payment gateway activation code', 'The code to add or change the payment gateway [#GATEWAY_NAME] is [#OTP]. It is valid for 10 minutes.'),
('OPEN_ACCOUNT', 'Your new trading account [#Account]', 'Your trading account [#Account] is open.
Master password: [#Master]
Investor password: [#Investor]'),
('WALLET_DEP_REQ', 'Deposit request received', 'Your [#TRANS_TYPE] of [#AMOUNT] to wallet [#Walletid] by [#SOURCE] is received. Status: [#STATUS]'),
('WALLET_DEP_RESP', 'Deposit request [#STATUS]', 'Your [#TRANS_TYPE] of [#AMOUNT] to wallet [#Walletid] by [#SOURCE]: [#STATUS]'),
('WALLET_WITHDRAW_REQ', 'Withdrawal request received', 'Your withdrawal of [#AMOUNT] from [#Walletid] to [#SOURCE] is received. Status: [#STATUS]'),
('WALLET_WITHDRAW_RESP', 'Withdrawal request [#STATUS]', 'Your withdrawal ([#TRANS_TYPE]) of [#AMOUNT] from [#Walletid] to [#SOURCE]: [#STATUS]'),
('KYC_RE_SUBMIT', 'KYC: [#STATUS]', 'Profile [#USER_NAME]: [#STATUS]
Message: [#ADMIN_MSG]'),
('DEPT_SRC_ADD', 'Deposit source added: [#DEPT_NAME]', 'Deposit source [#DEPT_NAME] ([#SOURCE]) was added at [#CHANGE_TM] by [#CREATED_BY] from [#IP_ADDR].
Fee: [#FEE], currency: [#CURRENCY], base currency: [#BASE_CURR], exchange rate: [#EXCH_RATE]'),
('DEPT_SRC_EXCH_UPDT', 'Exchange rate changed: [#DEPT_NAME]', 'The exchange rate of deposit source [#DEPT_NAME] ([#CURRENCY]) changed from [#OLD_EXCH_RATE] to [#NEW_EXCH_RATE].');

-- CoupanNx (discount coupons: Type a PERC_FIXED, PERCENT 1 or FIXED 2; Coupan upper case; valid from ValidFrom up to ValidTo, UTC)
CREATE TABLE tbl_Coupan (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Coupan] NVARCHAR(50) UNIQUE,
    [Name] NVARCHAR(200),
    [Type] INT,
    [Value] DECIMAL(18,4),
    [MinAmount] DECIMAL(18,4),
    [ValidFrom] DATETIME,
    [ValidTo] DATETIME,
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- VerificationAPI (one-time codes: Source a TDK_OTP_SOURCE, Status 1 live, 2 used, 3 dead; profiles whose email was verified)
CREATE TABLE tbl_OTP (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [Source] INT,
    [Type] INT,
    [Code] NVARCHAR(10),
    [CreatedOn] DATETIME,
    [ExpiresOn] DATETIME,
    [Attempts] INT,
    [Status] INT
);

CREATE TABLE tbl_User_Verify (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [Email] NVARCHAR(200),
    [VerifiedOn] DATETIME
);

-- WalletAPI
-- Wallet account types: the limits, fees and switches that OPEN_AN_ACCOUNT copies into a new tbl_User_Account_Lmt row.
-- TypeID is the PkgID the opener names. Status_* 1 enabled / 2 disabled, Fee_* a percent of the amount, Process_* 1 internal / 2 external.
CREATE TABLE tbl_WLT_Account_Type (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [TypeID] INT,
    [Name] NVARCHAR(100),
    [Currency] NVARCHAR(20),
    [Status_Recv] INT,
    [Lmt_PerTrans_Recv] DECIMAL(18,4),
    [Lmt_Daily_Recv] DECIMAL(18,4),
    [Lmt_Overall_Recv] DECIMAL(18,4),
    [Status_Send] INT,
    [Lmt_PerTrans_Send] DECIMAL(18,4),
    [Lmt_Daily_Send] DECIMAL(18,4),
    [Lmt_Overall_Send] DECIMAL(18,4),
    [Status_Dept] INT,
    [Lmt_PerTrans_Dept] DECIMAL(18,4),
    [Lmt_Daily_Dept] DECIMAL(18,4),
    [Lmt_Overall_Dept] DECIMAL(18,4),
    [Status_WDraw] INT,
    [Lmt_PerTrans_WDraw] DECIMAL(18,4),
    [Lmt_Daily_WDraw] DECIMAL(18,4),
    [Lmt_Overall_WDraw] DECIMAL(18,4),
    [Fee_Dept] DECIMAL(18,4),
    [Fee_WDraw] DECIMAL(18,4),
    [Fee_Send] DECIMAL(18,4),
    [Fee_Recv] DECIMAL(18,4),
    [Process_Dept] INT,
    [Process_WDraw] INT,
    [Process_Send] INT,
    [Process_Recv] INT,
    [Debit] INT,
    [Credit] INT,
    [CreatedOn] DATETIME
);

-- Wallet ledger: one row an entry. Status is CMT_STATUS, Source CMT_SOURCE, Trans_Source CMT_DEBIT_CREDIT (1 credit, 2 debit), Trans_Type CMT_TRANS_TYPE.
CREATE TABLE tbl_WLT_Ledger (
    [ID] BIGINT IDENTITY(1,1) PRIMARY KEY,
    [LoginId] INT,
    [Account] NVARCHAR(50),
    [Amount] DECIMAL(18,4),
    [Fee] DECIMAL(18,4),
    [Status] INT,
    [Reference] NVARCHAR(50),
    [Remarks_Admin] NVARCHAR(500),
    [Remarks_Trans] NVARCHAR(500),
    [Remarks_Client] NVARCHAR(500),
    [Source] INT,
    [Trans_Source] INT,
    [Trans_Type] INT,
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME
);

-- The account type that sign-up opens every wallet with (src/Bravifen.Signup.cs: PkgID 1001, INR): all four ways enabled,
-- 1,000,000 a transaction, 10,000,000 a day, 1,000,000,000,000 overall, no fees, internal processing, debit and credit allowed.
INSERT INTO tbl_WLT_Account_Type ([TypeID], [Name], [Currency], [Status_Recv], [Lmt_PerTrans_Recv], [Lmt_Daily_Recv], [Lmt_Overall_Recv], [Status_Send], [Lmt_PerTrans_Send], [Lmt_Daily_Send], [Lmt_Overall_Send], [Status_Dept], [Lmt_PerTrans_Dept], [Lmt_Daily_Dept], [Lmt_Overall_Dept], [Status_WDraw], [Lmt_PerTrans_WDraw], [Lmt_Daily_WDraw], [Lmt_Overall_WDraw], [Fee_Dept], [Fee_WDraw], [Fee_Send], [Fee_Recv], [Process_Dept], [Process_WDraw], [Process_Send], [Process_Recv], [Debit], [Credit], [CreatedOn])
VALUES (1001, 'Standard', 'INR', 1, 1000000, 10000000, 1000000000000, 1, 1000000, 10000000, 1000000000000, 1, 1000000, 10000000, 1000000000000, 1, 1000000, 10000000, 1000000000000, 0, 0, 0, 0, 1, 1, 1, 1, 1, 1, CURRENT_TIMESTAMP);

-- CommissionLib
-- A profile's referrer: MasterID was referred by ReferBy (both tbl_Users.ProfileId); CommissionID is the referral's
-- commission plan (tbl_IB_Comm_Plan.ID), 0 when it follows the package's commission or else the default plan.
CREATE TABLE tbl_IB_Referal (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [MasterID] INT,
    [ReferBy] INT,
    [CommissionID] INT,
    [CreatedOn] DATETIME,
    [UpdatedOn] DATETIME
);

-- Commission plans: what an IB earns per lot its referred clients trade; IsDefault 1 on at most one plan.
CREATE TABLE tbl_IB_Comm_Plan (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(100),
    [Comm] DECIMAL(18,4),
    [IsDefault] INT,
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- Each package's default commission per lot (PkgID is tbl_AccountPkg.AccountPlanId).
CREATE TABLE tbl_IB_Pkg_Comm (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [PkgID] INT,
    [Comm] DECIMAL(18,4),
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- The admin's sharing plans, one a symbol category: what the IBs above a client's IB earn per lot.
CREATE TABLE tbl_IB_Adm_Sharing_Plan (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(100),
    [Category] NVARCHAR(50),
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- A sharing plan's levels: Level 1 is the referrer of the client's IB, 2 the one above, ...; Comm per lot.
CREATE TABLE tbl_IB_Sharing_Plan (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [SharingID] INT,
    [Level] INT,
    [Comm] DECIMAL(18,4),
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- Earnings: IBID earned Amt on ClientID's trade (Ticket on Account); Level 0 the client's own IB (SubIB), 1.. the IBs above it.
CREATE TABLE tbl_IB_Earn (
    [ID] BIGINT IDENTITY(1,1) PRIMARY KEY,
    [IBID] INT,
    [ClientID] INT,
    [SubIB] INT,
    [Level] INT,
    [Account] BIGINT,
    [Ticket] BIGINT,
    [Symbol] NVARCHAR(50),
    [Lot] DECIMAL(18,4),
    [Amt] DECIMAL(18,4),
    [CommissionID] INT,
    [Remarks] NVARCHAR(500),
    [TradeOn] DATETIME,
    [CreatedOn] DATETIME
);

-- Affiliate reward rules: Reward is due to a profile with at least Referals direct referrals and Lot lots traded by them.
CREATE TABLE tbl_AFL_Reward (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(200),
    [Referals] INT,
    [Lot] DECIMAL(18,4),
    [Reward] DECIMAL(18,4),
    [CreatedBy] INT,
    [CreatedOn] DATETIME
);

-- The profiles that met a reward rule (the rule's name, targets and reward as they were then).
CREATE TABLE tbl_AFL_Reward_User (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [RewardID] INT,
    [ProfileID] INT,
    [Name] NVARCHAR(200),
    [Referals] INT,
    [Lot] DECIMAL(18,4),
    [Reward] DECIMAL(18,4),
    [Remarks] NVARCHAR(500),
    [CreatedOn] DATETIME
);
