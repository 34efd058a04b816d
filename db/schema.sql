-- Bravifen: the tables that the SQL in src/ reads and writes (SQL Server DDL).
-- src/Program.cs applies this file to a database that has no tables yet, the SqlClient stand-in
-- (stubs/SqlClient.cs) runs it on SQLite after rewriting the INT/BIGINT IDENTITY(1,1) PRIMARY KEY columns.
-- Column types follow what the readers in src/ do with the values: ids and enum values int, MT5 account
-- numbers bigint, amounts decimal(18,4), timestamps datetime, texts nvarchar.
-- The readers name their columns (the select * readers wrap a named list in ROW_NUMBER paging), so the
-- index each reader uses follows its own list, the column order here follows the main reader of each table.

-- src/Service/Func_Signup.cs, src/SQLAPIs/U2/Bravifen/Bravifen.cs, src/Structs_Finalv1/Bravifen.cs, src/Bravifen/Bravifen.3.cs, src/Bravifen/Struct/Class1.cs, src/Modules/Wallet/Bravifen/Bravifen.cs, src/Structure_WalletAPI/External_API/Bravifen.cs, src/Project_Bravifen/Broker/CRM/Bravifen_Deposit.cs, src/TRX_LIB_ACCOUNTS/Log/Constructor.cs
CREATE TABLE tbl_Users (
    [ProfileId] INT IDENTITY(1,1) PRIMARY KEY,
    [First] NVARCHAR(100),
    [Last] NVARCHAR(100),
    [Email] NVARCHAR(200),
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

-- src/Service/Func_Signup.cs (password reset codes)
CREATE TABLE tbl_Quick_Code (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [Code] NVARCHAR(50),
    [Type] INT,
    [CreatedOn] DATETIME,
    [Status] INT
);

-- src/Bravifen/Bravifen/Bravifen.cs (partners)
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

-- src/Service/Func_Signup.cs, src/Structs_Finalv1/Bravifen.cs, src/WebAPI/Bravifen.cs (clients of a partner)
CREATE TABLE tbl_EC_Partner_Clnts (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [PartnerID] INT,
    [ProfileID] INT
);

-- src/Bravifen/clBonus.cs, src/Bravifen/Bravifen.3.cs (account packages, AccountPlanId is the package id)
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

-- src/Bravifen/clBonus.cs (MT5 managers)
CREATE TABLE tbl_Manager (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ManagerIndex] INT,
    [ManagerID] INT,
    [Password] NVARCHAR(250),
    [ServerConfig] NVARCHAR(250),
    [DEMO_LIVE] INT
);

-- src/crm/NX_Trader/TraderConsole/Bravifen.cs (MT5 admin managers)
CREATE TABLE tbl_ManagerADM (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ManagerIndex] INT,
    [ManagerID] INT,
    [Password] NVARCHAR(250),
    [ServerConfig] NVARCHAR(250),
    [DEMO_LIVE] INT
);

-- src/Bravifen/clBonus.cs, src/SQLAPIs/U2/Bravifen/Bravifen.cs (bonus rules)
CREATE TABLE tbl_Rule_Bonus (
    [BonusFID] INT IDENTITY(1,1) PRIMARY KEY,
    [Name] NVARCHAR(100),
    [Min] DECIMAL(18,4),
    [Max] DECIMAL(18,4),
    [Type] INT,
    [Value] DECIMAL(18,4),
    [CreatedOn] DATETIME
);

-- src/Bravifen/clBonus.cs (only Path and ProfileID are read by src/, the other columns are for UserKYCAPI)
CREATE TABLE tbl_Kyc_Doc (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ProfileID] INT,
    [DocType] INT,
    [Path] NVARCHAR(1000),
    [Status] INT,
    [CreatedOn] DATETIME
);

-- src/Bravifen/Bravifen.3.cs, src/Bravifen/Bravifen/Bravifen.cs (one row: the CRM settings, see the seed at the end)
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

-- src/WebAPI/Bravifen.cs (broker contacts, read once at start)
CREATE TABLE tbl_Broker_Info (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [BrokerName] NVARCHAR(200),
    [Sales_Email] NVARCHAR(200),
    [Support_Email] NVARCHAR(200),
    [Sales_Phone] NVARCHAR(50),
    [Support_Phone] NVARCHAR(50)
);

-- src/Bravifen/Bravifen/Bravifen.2.cs, src/Bravifen/Bravifen.3.cs, src/Bravifen/clBonus.cs, src/AccMgmt/Bravifen.cs, src/Structs_Finalv1/Bravifen.cs, src/TRX_LIB_ACCOUNTS/Log/Constructor.cs, src/WebAPI/Bravifen.cs (MT5 trading accounts of a profile)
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

-- src/TRX_LIB_ACCOUNTS/Log/Constructor.cs, src/Bravifen/Bravifen.2.cs, src/Project_Bravifen/Broker/CRM/Bravifen_Deposit.cs, src/source-code/Bravifen/Bravifen.cs (wallet accounts and their limits, LoginId is the profile)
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
    [Tag] NVARCHAR(50)
);

-- src/AccMgmt/Bravifen.cs (client bank details)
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

-- src/Bravifen/Bravifen.cs, src/Project_Bravifen/Broker/CRM/Bravifen_Deposit.cs (deposit sources)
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

-- src/Bravifen/Bravifen.cs, src/Telletra/Program/Bravifen/Bravifen.cs, src/source-code/Bravifen/Bravifen.cs (deposit sources v2, Reserve1..5 hold encrypted texts)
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

-- src/WebAPI/Bravifen.cs, src/Project_Bravifen/Broker/CRM/Bravifen_Deposit.cs (deposit statistics per source, one row a DeptID)
CREATE TABLE tbl_Stat_Dept_Source (
    [DeptID] INT,
    [Pending_Amt] DECIMAL(18,4),
    [Pending_Cnt] INT,
    [Success_Amt] DECIMAL(18,4),
    [Success_Cnt] INT,
    [Rejected_Amt] DECIMAL(18,4),
    [Rejected_Cnt] INT
);

-- src/source-code/Bravifen/Bravifen.cs, src/Project_Bravifen/Broker/CRM/Bravifen_Deposit.cs (manual deposit receipts)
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

-- src/Modules/Wallet/Bravifen/Bravifen.cs, src/Structure_WalletAPI/External_API/Bravifen.cs (withdraw requests)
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

-- src/Modules/Wallet/Bravifen/Bravifen.cs, src/Structure_WalletAPI/External_API/Bravifen.cs (withdraw requests v2: WLT_BAL 1 wallet, 2 MT5 account)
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

-- src/Structure_WalletAPI/External_API/Bravifen.cs (confirmed withdraw requests)
CREATE TABLE tbl_WDraw_Confirm (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [ReqID] INT,
    [LedgerID] BIGINT,
    [Amount] DECIMAL(18,4),
    [Remarks] NVARCHAR(500),
    [Reference] NVARCHAR(100),
    [CreatedON] DATETIME
);

-- src/Bravifen/Bravifen.3.cs (reserve MT5 account pool: Status 1 reserve, 2 in use)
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

-- src/Bravifen/Bravifen.3.cs (pending MT5 deposits/withdrawals: Type 1 deposit, 2 withdraw, Status 1 pending)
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

-- src/AccMgmt/Bravifen.cs (dashboard: overall totals)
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

-- src/AccMgmt/Bravifen.cs (dashboard: daily totals)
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

-- src/AccMgmt/Bravifen.cs, src/CRMTool_Live_Nx/Bravifen/Bravifen.cs (per account overall statistics, MasterID is the profile)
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

-- src/AccMgmt/Bravifen.cs, src/CRMTool_Live_Nx/Bravifen/Bravifen.cs (per account daily statistics, Profile is the profile)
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

-- src/crm/NX_Trader/TraderConsole/Bravifen.cs (routing plugins per broker)
CREATE TABLE tbl_PGX_Cfg (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [Plugin] VARCHAR(50),
    [BrokerID] INT,
    [Action] INT,
    [CreatedOn] DATETIME
);

-- src/crm/NX_Trader/TraderConsole/Bravifen.cs, src/CommPack/Bravifen.cs (dynamic leverage rules: Value is a comma list of groups or accounts)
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

-- src/CommPack/Bravifen.cs (leverage each account had before a dynamic leverage rule changed it)
CREATE TABLE tbl_PGX_Dynamic_Leverage_Log (
    [ID] INT IDENTITY(1,1) PRIMARY KEY,
    [DynamicID] BIGINT,
    [Leverage] INT,
    [Account] BIGINT
);

-- src/CRMTool_Live_Nx/Bravifen/Bravifen.cs, src/CommPack/Bravifen.cs (dynamic spread rules)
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

-- src/CommPack/Bravifen.cs (spread a symbol had before a dynamic spread rule changed it)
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
