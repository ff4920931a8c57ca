-- The access-control database's tables that the Jalvaro service reads and writes: the columns
-- that the model maps for them and that the service's SQL reads. Plain SQL that SQL Server and
-- SQLite both take. [Jalvaro.Settings] has no ReportPort: the service adds it on start.

CREATE TABLE [Keycards] (
    [KeyCardID] int NOT NULL PRIMARY KEY,
    [TenantID] int NOT NULL DEFAULT 0,
    [KeyNumber] numeric(18, 0) NULL,
    [Site] int NULL,
    [FacilityCode] int NULL,
    [IssueCode] int NULL,
    [PIN] int NULL,
    [Cardtype] int NULL,
    [StartDate] datetime NULL,
    [StopDate] datetime NULL,
    [UserID] int NULL,
    [APBMode] int NULL,
    [ADAMode] bit NOT NULL DEFAULT 0,
    [DisabledReason] int NULL,
    [DisabledDescription] nvarchar(255) NULL,
    [UseCount] int NULL,
    [VacationDate] datetime NULL,
    [UpgradeDate] datetime NULL,
    [VacationDuration] int NULL,
    [UpgradeDuration] int NULL,
    [Active] bit NOT NULL DEFAULT 0,
    [FreePass] bit NOT NULL DEFAULT 0,
    [VIP] bit NOT NULL DEFAULT 0,
    [DisableAPB] bit NOT NULL DEFAULT 0,
    [DisableUseCount] bit NOT NULL DEFAULT 0,
    [PinExempt] bit NOT NULL DEFAULT 0,
    [AssetGroup] int NULL,
    [TriggerCode] int NULL,
    [Flags] int NULL,
    [RightsMask] int NULL,
    [FCMode] int NULL,
    [HostMacro] int NULL,
    [PIN2] nvarchar(20) NULL,
    [ThreatManager] int NULL,
    [LastUsedAddress] int NULL,
    [LastUsedTime] datetime NULL,
    [DNAUSN] int NULL,
    [EscortCode] int NULL,
    [AutoFlags] int NULL,
    [DNAReserved1] int NULL,
    [DNAReserved2] int NULL,
    [CreateDate] datetime NULL,
    [LastChangeDate] datetime NULL,
    [LastAccessDate] datetime NULL,
    [LastAccessEvent] int NULL,
    [LastAccessAddr] int NULL,
    [LastPrintDate] datetime NULL,
    [ASSAFacCode] int NOT NULL DEFAULT 0,
    [ASSACredentialFormat] int NOT NULL DEFAULT 0,
    [CardNumber] nvarchar(512) NULL,
    [Token] nvarchar(255) NULL,
    [AgencyCode] int NOT NULL DEFAULT 0,
    [SystemCode] int NOT NULL DEFAULT 0,
    [ISDownLoadDate] datetime NULL,
    [LastOperator] nvarchar(100) NULL,
    [EFlag1] bit NOT NULL DEFAULT 0,
    [EFlag2] bit NOT NULL DEFAULT 0,
    [EFlag3] bit NOT NULL DEFAULT 0,
    [EFlag4] bit NOT NULL DEFAULT 0,
    [EFlag5] bit NOT NULL DEFAULT 0,
    [EFlag6] bit NOT NULL DEFAULT 0,
    [DefaultFloorType] int NOT NULL DEFAULT 0,
    [CredentialFormat] int NOT NULL DEFAULT 0
);

CREATE TABLE [ExtCardFormats] (
    [ID] int NOT NULL PRIMARY KEY,
    [CredentialType] int NOT NULL,
    [Description] nvarchar(35) NOT NULL,
    [MaxCardValue] bigint NOT NULL DEFAULT 0,
    [MaxFacValue] int NOT NULL DEFAULT 0,
    [DefFacCode] int NOT NULL DEFAULT 0,
    [CardMask] nvarchar(128) NULL,
    [ParityMask1] nvarchar(128) NULL,
    [ParityMask2] nvarchar(128) NULL,
    [ParityMask3] nvarchar(128) NULL,
    [ReverseBits] int NOT NULL DEFAULT 0,
    [ReverseBytes] int NOT NULL DEFAULT 0
);

CREATE TABLE [Personnel] (
    [UserID] int NOT NULL PRIMARY KEY,
    [LastName] nvarchar(50) NULL,
    [FirstName] nvarchar(50) NULL,
    [Department] nvarchar(50) NULL
);

CREATE TABLE [Groups] (
    [GroupID] int NOT NULL PRIMARY KEY,
    [GroupType] int NULL,
    [GroupDescription] nvarchar(255) NULL,
    [GroupIcon] nvarchar(255) NULL,
    [GroupRestrictions] int NULL,
    [GroupOwnerMask] int NULL,
    [SubGroupType] int NOT NULL DEFAULT 0,
    [RightsMask] int NOT NULL DEFAULT 0,
    [EscortCode] int NOT NULL DEFAULT 0,
    [Activation] datetime NULL,
    [Deactivation] datetime NULL,
    [TSDefault] int NOT NULL DEFAULT 0,
    [GroupName] nvarchar(255) NULL,
    [External] int NOT NULL DEFAULT 0
);

CREATE TABLE [PersonnelGroupAccessLevels] (
    [KeyCardID] int NOT NULL,
    [GroupID] int NOT NULL,
    PRIMARY KEY ([KeyCardID], [GroupID])
);

CREATE TABLE [EventDescriptions] (
    [EventTypeIndex] int NOT NULL PRIMARY KEY,
    [TransactionDescription] nvarchar(255) NULL,
    [Group] int NOT NULL,
    [SubGroup] int NOT NULL,
    [LOG] bit NOT NULL,
    [Display] bit NOT NULL,
    [RTN] bit NOT NULL,
    [Alarm] bit NOT NULL,
    [Priority] int NULL,
    [EventFlags] int NULL,
    [SrcSystem] int NOT NULL
);

CREATE TABLE [Jalvaro.Settings] (
    [ID] int NOT NULL PRIMARY KEY,
    [SiteCode] int NOT NULL DEFAULT 1,
    [InterfaceID] int NOT NULL,
    [IPAddress] nvarchar(50) NULL,
    [Port] int NULL,
    [RetrySeconds] int NULL,
    [MaxAckSeconds] int NULL,
    [ImAliveSeconds] int NULL
);

CREATE TABLE [Jalvaro.MasterGroup] (
    [ID] int NOT NULL PRIMARY KEY,
    [PersonID] int NOT NULL DEFAULT 0,
    [GroupID] int NOT NULL DEFAULT 0,
    [CardPriority] int NOT NULL DEFAULT 0,
    [GroupName] nvarchar(40) NULL
);

CREATE TABLE [Jalvaro.Profiles] (
    [ID] int NOT NULL PRIMARY KEY,
    [GroupID] int NOT NULL,
    [ProfileID] int NOT NULL DEFAULT 0,
    [ProfileGroupName] nvarchar(40) NULL,
    [InterfaceId] int NOT NULL
);

CREATE TABLE [Jalvaro.Cards] (
    [ID] int NOT NULL PRIMARY KEY,
    [CardID] int NOT NULL DEFAULT 0,
    [UserId] int NOT NULL,
    [KeyCardId] int NOT NULL,
    [KeyNumber] numeric(18, 0) NULL,
    [FacilityCode] int NULL,
    [CredentialFormat] int NULL,
    [StartDate] datetime NULL,
    [StopDate] datetime NULL,
    [FF] nvarchar(1) NULL,
    [Country_Code] nvarchar(2) NULL,
    [Site_Code] nvarchar(4) NULL,
    [Card_Code] nvarchar(10) NULL,
    [Dynamic_Code] nvarchar(10) NULL,
    [OString] nvarchar(6) NULL,
    [Active_Inactive_Flag] nvarchar(1) NULL,
    [Issue_Level] nvarchar(1) NULL,
    [Expiration_Date] datetime NULL,
    [Version_Date] datetime NULL,
    [User_Flags1] nvarchar(2) NULL,
    [User_Flags2] nvarchar(2) NULL,
    [User_Flags3] nvarchar(2) NULL,
    [Country_Specific_Flags] nvarchar(1) NULL,
    [Tag_Code] nvarchar(1) NULL,
    [Holder_ID] nvarchar(52) NULL
);

CREATE TABLE [Jalvaro.Cards.Profiles] (
    [ID] int NOT NULL PRIMARY KEY,
    [Tenant_ID] int NOT NULL DEFAULT 0,
    [CardID] int NOT NULL DEFAULT 0,
    [KeyCardId] int NOT NULL,
    [InterfaceId] int NOT NULL,
    [Status] int NOT NULL DEFAULT 0,
    [MasterGroup] int NULL,
    [LastMasterGroup] int NULL,
    [FF] nvarchar(1) NULL,
    [Country_Code] nvarchar(2) NULL,
    [Site_Code] int NULL,
    [Card_Code] int NULL,
    [Dynamic_Code] int NULL,
    [OString] nvarchar(6) NULL,
    [Active_Inactive_Flag] nvarchar(1) NULL,
    [Issue_Level] nvarchar(1) NULL,
    [Expiration_Date] datetime NULL,
    [Version_Date] datetime NULL,
    [User_Flags1] nvarchar(2) NULL,
    [Country_Specific_Flags] nvarchar(1) NULL,
    [Tag_Code] nvarchar(1) NULL,
    [Holder_ID] nvarchar(52) NULL
);
