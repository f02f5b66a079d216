-- Modules and options
CREATE TABLE [b_Modules] ([ID] varchar(50) NOT NULL PRIMARY KEY, [Type] varchar(50) NULL, [DateAdd] datetime NULL)
CREATE TABLE [b_Options] ([EntityId] nvarchar(255) NOT NULL, [Name] nvarchar(255) NOT NULL, [SiteId] varchar(50) NULL, [Value] nvarchar(max) NULL, [Description] nvarchar(max) NULL)
GO
-- Users (BXUser scheme and the password columns of BXUserManager) and their tokens
CREATE TABLE [b_Users] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[UserName] nvarchar(255) NOT NULL,
	[ProviderName] nvarchar(255) NOT NULL,
	[Email] nvarchar(255) NULL,
	[FirstName] nvarchar(255) NULL,
	[SecondName] nvarchar(255) NULL,
	[LastName] nvarchar(255) NULL,
	[DisplayName] nvarchar(255) NULL,
	[BirthdayDate] datetime NULL,
	[Gender] int NOT NULL,
	[SiteID] varchar(50) NULL,
	[Comment] nvarchar(max) NULL,
	[PasswordQuestion] nvarchar(255) NULL,
	[IsApproved] bit NOT NULL,
	[IsLockedOut] bit NOT NULL,
	[CreationDate] datetime NOT NULL,
	[LastLoginDate] datetime NULL,
	[LastActivityDate] datetime NULL,
	[LastPasswordChangedDate] datetime NULL,
	[LastLockoutDate] datetime NULL,
	[Password] nvarchar(255) NULL,
	[PasswordSalt] nvarchar(255) NULL,
	[PasswordFormat] int NULL,
	[PasswordAnswer] nvarchar(255) NULL,
	[FailedPasswordAttemptCount] int NULL,
	[FailedPasswordAttemptWindowStart] datetime NULL,
	[CheckWord] nvarchar(255) NULL)
CREATE UNIQUE INDEX [IX_b_Users_UserName] ON [b_Users]([UserName], [ProviderName])
CREATE TABLE [b_UserToken] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [UserId] int NOT NULL, [Token] varchar(128) NOT NULL, [Type] int NOT NULL, [DateCreatedUtc] datetime NOT NULL, [DateExpiresUtc] datetime NOT NULL, [Info] nvarchar(max) NULL)
GO
-- Roles, tasks, operations and the grants between them
CREATE TABLE [b_Roles] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [RoleName] nvarchar(255) NOT NULL, [Title] nvarchar(255) NULL, [Comment] nvarchar(max) NULL, [Policy] nvarchar(max) NULL, [Active] bit NOT NULL)
CREATE UNIQUE INDEX [IX_b_Roles_RoleName] ON [b_Roles]([RoleName])
CREATE TABLE [b_UsersInRoles] ([UserID] int NOT NULL, [RoleID] int NOT NULL, [ActiveFrom] datetime NULL, [ActiveTo] datetime NULL, CONSTRAINT [PK_b_UsersInRoles] PRIMARY KEY ([UserID], [RoleID]))
CREATE TABLE [b_RolesInRoles] ([RoleID] int NOT NULL, [SubRoleID] int NOT NULL, CONSTRAINT [PK_b_RolesInRoles] PRIMARY KEY ([RoleID], [SubRoleID]))
CREATE TABLE [b_Tasks] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [TaskName] nvarchar(128) NOT NULL, [Title] nvarchar(255) NULL, [Comment] nvarchar(max) NULL)
CREATE UNIQUE INDEX [IX_b_Tasks_TaskName] ON [b_Tasks]([TaskName])
CREATE TABLE [b_TasksInTasks] ([ParentID] int NOT NULL, [TaskID] int NOT NULL, CONSTRAINT [PK_b_TasksInTasks] PRIMARY KEY ([ParentID], [TaskID]))
CREATE TABLE [b_Operations] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [OperationName] nvarchar(128) NOT NULL, [OperationType] nvarchar(255) NULL, [ModuleID] nvarchar(50) NULL, [Comment] nvarchar(max) NULL)
CREATE UNIQUE INDEX [IX_b_Operations_OperationName] ON [b_Operations]([OperationName])
CREATE TABLE [b_TasksOperations] ([TaskID] int NOT NULL, [OperationID] int NOT NULL, CONSTRAINT [PK_b_TasksOperations] PRIMARY KEY ([TaskID], [OperationID]))
CREATE TABLE [b_RolesTasks] ([RoleID] int NOT NULL, [TaskID] int NOT NULL, [ModuleID] nvarchar(50) NOT NULL, [ExternalID] nvarchar(255) NOT NULL, CONSTRAINT [PK_b_RolesTasks] PRIMARY KEY ([RoleID], [TaskID], [ModuleID], [ExternalID]))
CREATE TABLE [b_RolesOperations] ([RoleID] int NOT NULL, [OperationID] int NOT NULL, [ModuleID] nvarchar(50) NOT NULL, [ExternalID] nvarchar(255) NOT NULL, CONSTRAINT [PK_b_RolesOperations] PRIMARY KEY ([RoleID], [OperationID], [ModuleID], [ExternalID]))
CREATE TABLE [b_RolesOperationsCache] ([RoleID] int NOT NULL, [OperationID] int NOT NULL, [ModuleID] nvarchar(50) NOT NULL, [ExternalID] nvarchar(255) NOT NULL, CONSTRAINT [PK_b_RolesOperationsCache] PRIMARY KEY ([RoleID], [OperationID], [ModuleID], [ExternalID]))
GO
-- Languages, sites, domains and template conditions
CREATE TABLE [b_Language] ([ID] char(2) NOT NULL PRIMARY KEY, [Sort] int NOT NULL, [Default] bit NOT NULL, [Active] bit NOT NULL, [Name] nvarchar(50) NOT NULL, [Culture] varchar(50) NOT NULL)
CREATE TABLE [b_Site] (
	[ID] varchar(50) NOT NULL PRIMARY KEY,
	[Name] nvarchar(255) NOT NULL,
	[SiteName] nvarchar(255) NULL,
	[Sort] int NOT NULL,
	[Default] bit NOT NULL,
	[Active] bit NOT NULL,
	[LanguageId] char(2) NOT NULL,
	[Culture] varchar(50) NULL,
	[Directory] nvarchar(255) NOT NULL,
	[DocRoot] nvarchar(255) NOT NULL,
	[ServerName] nvarchar(255) NOT NULL,
	[DomainLimited] bit NOT NULL)
CREATE TABLE [b_SiteDomain] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [SiteId] varchar(50) NOT NULL, [Domain] nvarchar(255) NOT NULL)
CREATE TABLE [b_Template_Condition] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [SiteId] varchar(50) NOT NULL, [Condition] nvarchar(255) NOT NULL, [ConditionType] int NOT NULL, [Sort] int NOT NULL, [Template] nvarchar(255) NOT NULL)
GO
-- Files, log, undo
CREATE TABLE [b_File] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[OwnerModuleId] varchar(50) NULL,
	[Folder] nvarchar(255) NOT NULL,
	[FileName] nvarchar(255) NOT NULL,
	[FileNameOriginal] nvarchar(255) NULL,
	[ContentType] varchar(255) NULL,
	[FileSize] int NOT NULL,
	[Width] int NOT NULL,
	[Height] int NOT NULL,
	[Description] nvarchar(max) NULL)
CREATE TABLE [b_Log] ([id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [type] tinyint NOT NULL, [code] int NOT NULL, [source] nvarchar(256) NULL, [title] nvarchar(max) NULL, [message] nvarchar(max) NULL, [occured] datetime NOT NULL)
CREATE TABLE [b_Undo] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [UserId] int NOT NULL, [CreatedUtc] datetime NOT NULL, [OperationXml] xml NULL)
GO
-- Custom fields (the value tables b_cts_<entity> / b_ctm_<entity> are made by CustomField_Create)
CREATE TABLE [b_Custom_Field] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[OwnerEntityID] varchar(255) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[CustomTypeID] varchar(255) NOT NULL,
	[XmlID] nvarchar(255) NULL,
	[Sort] int NOT NULL,
	[Multiple] bit NOT NULL,
	[Mandatory] bit NOT NULL,
	[ShowInFilter] int NOT NULL,
	[EditInList] bit NOT NULL,
	[IsSearchable] bit NOT NULL,
	[Settings] nvarchar(max) NULL,
	[Localization] nvarchar(max) NULL)
CREATE TABLE [b_Custom_Field_Enum] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [FieldID] int NOT NULL, [FieldType] varchar(32) NOT NULL, [Value] nvarchar(255) NOT NULL, [Default] bit NOT NULL, [Sort] int NOT NULL, [XmlID] nvarchar(255) NULL)
GO
-- Mail templates and their sites
CREATE TABLE [b_MailerTemplates] (
	[id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[name] nvarchar(128) NOT NULL,
	[last_updated] datetime NOT NULL,
	[active] bit NOT NULL,
	[email_from] nvarchar(256) NOT NULL,
	[email_to] nvarchar(256) NOT NULL,
	[subject] nvarchar(256) NOT NULL,
	[message] nvarchar(max) NOT NULL,
	[body_type] char(4) NOT NULL,
	[bcc] nvarchar(256) NOT NULL)
CREATE TABLE [b_MailerTemplates_Sites] ([templateId] int NOT NULL, [siteId] varchar(50) NOT NULL, CONSTRAINT [PK_b_MailerTemplates_Sites] PRIMARY KEY ([templateId], [siteId]))
GO
-- Locations
CREATE TABLE [b_Region] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [CountryCode] char(2) NOT NULL, [NativeName] nvarchar(512) NOT NULL, [CreatedUtc] datetime NOT NULL, [LastUpdatedUtc] datetime NOT NULL, [XmlId] varchar(256) NULL)
CREATE TABLE [b_Location] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [CountryCode] char(2) NOT NULL, [RegionId] int NOT NULL, [PostalCode] nchar(9) NOT NULL, [NativeName] nvarchar(512) NOT NULL, [CreatedUtc] datetime NOT NULL, [LastUpdatedUtc] datetime NOT NULL, [XmlId] varchar(256) NULL)
CREATE TABLE [b_LocationGroup] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] nvarchar(512) NOT NULL, [CreatedUtc] datetime NOT NULL, [LastUpdatedUtc] datetime NOT NULL, [XmlId] varchar(256) NULL)
GO
-- BXUserInfo: the user's state and his roles given now, as <role name="..."/> elements
CREATE PROCEDURE [UserInfo_SelectById]
	@Id int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @roles nvarchar(max)
	DECLARE @name nvarchar(255)
	SET @roles = N''
	SELECT @name = MIN(R.RoleName) FROM b_Roles R INNER JOIN b_UsersInRoles UIR ON UIR.RoleID = R.ID
	WHERE UIR.UserID = @Id AND (UIR.ActiveFrom IS NULL OR UIR.ActiveFrom <= GETDATE()) AND (UIR.ActiveTo IS NULL OR UIR.ActiveTo >= GETDATE())
	WHILE @name IS NOT NULL
	BEGIN
		SET @roles = @roles + N'<role name="' + REPLACE(REPLACE(REPLACE(@name, N'&', N'&amp;'), N'<', N'&lt;'), N'"', N'&quot;') + N'"/>'
		SELECT @name = MIN(R.RoleName) FROM b_Roles R INNER JOIN b_UsersInRoles UIR ON UIR.RoleID = R.ID
		WHERE UIR.UserID = @Id AND (UIR.ActiveFrom IS NULL OR UIR.ActiveFrom <= GETDATE()) AND (UIR.ActiveTo IS NULL OR UIR.ActiveTo >= GETDATE())
			AND R.RoleName > @name
	END
	SELECT U.ID, U.UserName, U.ProviderName, U.IsApproved, U.IsLockedOut, @roles AS Roles FROM b_Users U WHERE U.ID = @Id
END
GO
-- BXCustomEntityManager.AddField: makes the entity's value tables when missing and adds the field's column
CREATE PROCEDURE [CustomField_Create]
	@entityId nvarchar(255),
	@columnName nvarchar(255),
	@columnType nvarchar(50),
	@columnTypeMax bit = 0
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @cts nvarchar(300)
	DECLARE @ctm nvarchar(300)
	DECLARE @sql nvarchar(max)
	SET @cts = N'b_cts_' + @entityId
	SET @ctm = N'b_ctm_' + @entityId
	IF OBJECT_ID(@cts, 'U') IS NULL
	BEGIN
		SET @sql = N'CREATE TABLE [' + @cts + N'] ([ValueId] int NOT NULL PRIMARY KEY)'
		EXEC (@sql)
	END
	IF OBJECT_ID(@ctm, 'U') IS NULL
	BEGIN
		SET @sql = N'CREATE TABLE [' + @ctm + N'] ([ValueId] int NOT NULL, [FieldId] int NOT NULL, [Value] nvarchar(max) NULL, [ValueInt] int NULL, [ValueDouble] float NULL, [ValueDate] datetime NULL)'
		EXEC (@sql)
	END
	IF COL_LENGTH(@cts, @columnName) IS NULL
	BEGIN
		SET @sql = N'ALTER TABLE [' + @cts + N'] ADD [' + @columnName + N'] ' + @columnType + CASE WHEN @columnTypeMax = 1 THEN N'(max)' ELSE N'' END + N' NULL'
		EXEC (@sql)
	END
END
GO
-- BXCustomEntityManager.RemoveField: drops the field's column and its multiple values
CREATE PROCEDURE [CustomField_Delete]
	@entityId nvarchar(255),
	@columnName nvarchar(255),
	@fieldId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @cts nvarchar(300)
	DECLARE @ctm nvarchar(300)
	DECLARE @sql nvarchar(max)
	SET @cts = N'b_cts_' + @entityId
	SET @ctm = N'b_ctm_' + @entityId
	IF COL_LENGTH(@cts, @columnName) IS NOT NULL
	BEGIN
		SET @sql = N'ALTER TABLE [' + @cts + N'] DROP COLUMN [' + @columnName + N']'
		EXEC (@sql)
	END
	IF OBJECT_ID(@ctm, 'U') IS NOT NULL
	BEGIN
		SET @sql = N'DELETE FROM [' + @ctm + N'] WHERE [FieldId] = @fieldId'
		EXEC sp_executesql @sql, N'@fieldId int', @fieldId = @fieldId
	END
END
GO
-- Mailer events, scheduler agents, component event listeners
CREATE TABLE [b_MailerEvents] (
	[id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[template] nvarchar(128) NOT NULL,
	[site] nvarchar(128) NOT NULL,
	[parameters] nvarchar(max) NOT NULL,
	[duplicate] char(1) NOT NULL,
	[template_id] int NOT NULL,
	[status] char(1) NOT NULL DEFAULT ('N'),
	[last_updated] datetime NOT NULL DEFAULT (getdate()))
CREATE TABLE [b_Scheduler] (
	[id] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[name] nvarchar(128) NOT NULL,
	[classname] nvarchar(128) NOT NULL,
	[assembly] nvarchar(128) NOT NULL,
	[parameters] nvarchar(max) NOT NULL,
	[starttime] datetime NOT NULL,
	[periodic] bit NOT NULL,
	[period] int NOT NULL,
	[active] bit NOT NULL,
	[last_updated] datetime NOT NULL)
CREATE UNIQUE INDEX [IX_b_Scheduler_name] ON [b_Scheduler]([name])
CREATE TABLE [b_ComponentEvents] ([message] nvarchar(255) NOT NULL, [siteId] varchar(50) NULL, [path] nvarchar(1024) NULL, [componentName] varchar(255) NULL, [parameters] nvarchar(max) NULL)
GO
-- File cache tags
CREATE TABLE [b_FileCacheTag] ([SiteId] varchar(50) NOT NULL, [Path] nvarchar(512) NOT NULL, [PathHash] int NOT NULL, [Tag] nvarchar(128) NOT NULL, [CreatedUtc] datetime NOT NULL)
GO
-- Ratings, their counters and the counters' components (SynchronizerId: the agent holding the calculation)
CREATE TABLE [b_Rating] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Active] bit NOT NULL,
	[Name] nvarchar(512) NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[BoundEntityTypeHash] int NOT NULL,
	[CustomPropertyEntityId] nvarchar(64) NOT NULL,
	[CurValCustomFieldName] nvarchar(255) NOT NULL,
	[PrevValCustomFieldName] nvarchar(255) NOT NULL,
	[CalculationMethod] tinyint NOT NULL,
	[RefreshMethod] tinyint NOT NULL,
	[ComponentConfigXml] xml NULL,
	[Created] datetime NOT NULL,
	[LastModified] datetime NOT NULL,
	[LastCalculationStarted] datetime NOT NULL,
	[LastCalculated] datetime NOT NULL,
	[IsUnderCalculation] bit NOT NULL,
	[XmlId] varchar(256) NULL,
	[SynchronizerId] int NULL)
CREATE TABLE [b_RatingCounter] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[RatingId] int NOT NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[BoundEntityId] nvarchar(64) NOT NULL,
	[CustomPropertyEntityId] nvarchar(64) NOT NULL,
	[BoundEntityHash] int NOT NULL,
	[CurValCustomFieldName] nvarchar(255) NOT NULL,
	[PrevValCustomFieldName] nvarchar(255) NOT NULL,
	[CalculationMethod] tinyint NOT NULL,
	[RefreshMethod] tinyint NOT NULL,
	[CurrentValue] float NOT NULL,
	[PreviousValue] float NOT NULL,
	[Created] datetime NOT NULL,
	[LastModified] datetime NOT NULL,
	[LastCalculated] datetime NOT NULL,
	[IsCalculated] bit NOT NULL,
	[IsBuilt] bit NOT NULL,
	[IsLockedOut] bit NOT NULL,
	[LockOutStarted] datetime NULL,
	[LastCalculationError] nvarchar(max) NULL,
	[XmlId] varchar(256) NULL)
CREATE UNIQUE INDEX [IX_b_RatingCounter_Item] ON [b_RatingCounter]([RatingId], [BoundEntityHash])
CREATE TABLE [b_RatingCounterComponent] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [RatingCounterId] int NOT NULL, [ComponentTypeName] nvarchar(256) NOT NULL)
GO
-- Promo rules (LockoutedUtc: the lock of the agent applying the rule) and their vettings
CREATE TABLE [b_PromoRule] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Name] nvarchar(256) NOT NULL,
	[Active] bit NOT NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[ConditionTypeFullName] nvarchar(1024) NOT NULL,
	[ConditionXml] xml NOT NULL,
	[ActionTypeFullName] nvarchar(1024) NOT NULL,
	[ActionXml] xml NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastModifiedUtc] datetime NOT NULL,
	[LastAppliedUtc] datetime NULL,
	[XmlId] varchar(256) NULL,
	[LockoutedUtc] datetime NULL)
CREATE TABLE [b_PromoVetting] (
	[ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[RuleId] int NOT NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[BoundEntityId] nvarchar(64) NOT NULL,
	[Result] bit NOT NULL,
	[IsUpToDate] bit NOT NULL,
	[IsActionTaken] bit NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastModifiedUtc] datetime NOT NULL,
	[LastProcessedUtc] datetime NULL)
GO
-- Ratings: activity checks (a component is enabled when an active rating's config holds its XML tag)
CREATE PROCEDURE [Rating_IsAnyActive]
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_Rating] WHERE [Active] = 1
END
GO
CREATE PROCEDURE [Rating_IsComponentEnabled] @ConfigXmlTagName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_Rating]
	WHERE [Active] = 1
		AND (CAST([ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N' %'
			OR CAST([ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N'/>%'
			OR CAST([ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N'>%')
END
GO
-- Ratings: the calculation lock, held by one synchronizer agent (taken over when that agent is gone)
CREATE PROCEDURE [Rating_CheckUnderCalculation] @RatingId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_Rating] WHERE [ID] = @RatingId AND [IsUnderCalculation] = 1
END
GO
CREATE PROCEDURE [Rating_CheckUnderSpecifiedCalculation] @RatingId int, @SynchronizerId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_Rating] WHERE [ID] = @RatingId AND [IsUnderCalculation] = 1 AND [SynchronizerId] = @SynchronizerId
END
GO
CREATE PROCEDURE [Rating_PutUnderCalculation] @RatingId int, @SynchronizerId int, @Started datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @busy bit
	DECLARE @holder int
	SELECT @busy = [IsUnderCalculation], @holder = [SynchronizerId] FROM [b_Rating] WHERE [ID] = @RatingId
	IF @busy = 0 OR @holder IS NULL OR @holder = @SynchronizerId OR NOT EXISTS (SELECT 1 FROM [b_Scheduler] WHERE [id] = @holder)
	BEGIN
		UPDATE [b_Rating] SET [IsUnderCalculation] = 1, [SynchronizerId] = @SynchronizerId, [LastCalculationStarted] = @Started
		WHERE [ID] = @RatingId
	END
	SELECT COUNT(*) FROM [b_Rating] WHERE [ID] = @RatingId AND [IsUnderCalculation] = 1 AND [SynchronizerId] = @SynchronizerId
END
GO
CREATE PROCEDURE [Rating_PutOutOfCalculation] @RatingId int, @SynchronizerId int, @Completed datetime
AS
BEGIN
	SET NOCOUNT ON
	IF EXISTS (SELECT 1 FROM [b_Rating] WHERE [ID] = @RatingId AND [IsUnderCalculation] = 1 AND [SynchronizerId] = @SynchronizerId)
	BEGIN
		UPDATE [b_Rating] SET [IsUnderCalculation] = 0, [SynchronizerId] = NULL, [LastCalculated] = @Completed
		WHERE [ID] = @RatingId AND [SynchronizerId] = @SynchronizerId
		SELECT 1
	END
	ELSE
	BEGIN
		SELECT 0
	END
END
GO
-- Ratings: what the synchronizer has to calculate (counters not built or not calculated, not locked out)
CREATE PROCEDURE [Rating_GetRequiredForCalculation] @MaxCount int, @LockOutExpiried datetime
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@MaxCount) R.[ID] FROM [b_Rating] R
	WHERE R.[Active] = 1
		AND (R.[IsUnderCalculation] = 0 OR R.[SynchronizerId] IS NULL
			OR NOT EXISTS (SELECT 1 FROM [b_Scheduler] S WHERE S.[id] = R.[SynchronizerId]))
		AND EXISTS (SELECT 1 FROM [b_RatingCounter] C WHERE C.[RatingId] = R.[ID]
			AND (C.[IsBuilt] = 0 OR C.[IsCalculated] = 0)
			AND (C.[IsLockedOut] = 0 OR C.[LockOutStarted] IS NULL OR C.[LockOutStarted] < @LockOutExpiried))
	ORDER BY R.[LastCalculated], R.[ID]
END
GO
CREATE PROCEDURE [Rating_GetCountersToProcess] @RatingId int, @MaxCount int, @LockOutExpiried datetime
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@MaxCount) [ID] FROM [b_RatingCounter]
	WHERE [RatingId] = @RatingId
		AND ([IsBuilt] = 0 OR [IsCalculated] = 0)
		AND ([IsLockedOut] = 0 OR [LockOutStarted] IS NULL OR [LockOutStarted] < @LockOutExpiried)
	ORDER BY [ID]
END
GO
-- Ratings: periodic refresh marks the counters of active ratings for recalculation
CREATE PROCEDURE [Rating_Refresh] @UtcNow datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_RatingCounter] SET [IsCalculated] = 0
	WHERE [IsCalculated] = 1 AND [RatingId] IN (SELECT [ID] FROM [b_Rating] WHERE [Active] = 1)
END
GO
-- Ratings: an item engaged (counters created) or disengaged (counters deleted) for the ratings whose config holds the component's tag
CREATE PROCEDURE [Rating_EngageRatings] @BoundEntityId nvarchar(64), @BoundEntityTypeHash int, @BoundEntityHash int, @ConfigXmlTagName nvarchar(256), @Now datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @n int
	DECLARE @t TABLE ([RatingId] int)
	INSERT INTO @t ([RatingId])
	SELECT R.[ID] FROM [b_Rating] R
	WHERE R.[Active] = 1 AND R.[BoundEntityTypeHash] = @BoundEntityTypeHash
		AND (CAST(R.[ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N' %'
			OR CAST(R.[ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N'/>%'
			OR CAST(R.[ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N'>%')
		AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] C WHERE C.[RatingId] = R.[ID] AND C.[BoundEntityHash] = @BoundEntityHash)
	INSERT INTO [b_RatingCounter] ([RatingId], [BoundEntityTypeId], [BoundEntityId], [CustomPropertyEntityId], [BoundEntityHash],
		[CurValCustomFieldName], [PrevValCustomFieldName], [CalculationMethod], [RefreshMethod], [CurrentValue], [PreviousValue],
		[Created], [LastModified], [LastCalculated], [IsCalculated], [IsBuilt], [IsLockedOut])
	SELECT R.[ID], R.[BoundEntityTypeId], @BoundEntityId, R.[CustomPropertyEntityId], @BoundEntityHash,
		R.[CurValCustomFieldName], R.[PrevValCustomFieldName], R.[CalculationMethod], R.[RefreshMethod], 0, 0,
		@Now, @Now, @Now, 0, 0, 0
	FROM @t T JOIN [b_Rating] R ON R.[ID] = T.[RatingId]
	SELECT @n = COUNT(*) FROM @t
	SELECT @n
END
GO
CREATE PROCEDURE [Rating_DisengageRatings] @BoundEntityTypeHash int, @BoundEntityHash int, @ConfigXmlTagName nvarchar(256)
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @n int
	DECLARE @t TABLE ([ID] int)
	INSERT INTO @t ([ID])
	SELECT C.[ID] FROM [b_RatingCounter] C JOIN [b_Rating] R ON R.[ID] = C.[RatingId]
	WHERE C.[BoundEntityHash] = @BoundEntityHash AND R.[BoundEntityTypeHash] = @BoundEntityTypeHash
		AND (CAST(R.[ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N' %'
			OR CAST(R.[ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N'/>%'
			OR CAST(R.[ComponentConfigXml] AS nvarchar(max)) LIKE N'%<' + @ConfigXmlTagName + N'>%')
	DELETE FROM [b_RatingCounterComponent] WHERE [RatingCounterId] IN (SELECT [ID] FROM @t)
	DELETE FROM [b_RatingCounter] WHERE [ID] IN (SELECT [ID] FROM @t)
	SELECT @n = COUNT(*) FROM @t
	SELECT @n
END
GO
-- Rating counters: components, the rating's settings copied, rebuild marks, removal, presence by item hash
CREATE PROCEDURE [RatingCounterComponent_Delete] @RatingCounterId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_RatingCounterComponent] WHERE [RatingCounterId] = @RatingCounterId
END
GO
CREATE PROCEDURE [RatingCounter_SynchronizeRating] @RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @cp nvarchar(64)
	DECLARE @cur nvarchar(255)
	DECLARE @prev nvarchar(255)
	DECLARE @calc tinyint
	DECLARE @refresh tinyint
	SELECT @cp = [CustomPropertyEntityId], @cur = [CurValCustomFieldName], @prev = [PrevValCustomFieldName],
		@calc = [CalculationMethod], @refresh = [RefreshMethod]
	FROM [b_Rating] WHERE [ID] = @RatingId
	IF @calc IS NOT NULL
	BEGIN
		UPDATE [b_RatingCounter] SET [CustomPropertyEntityId] = @cp, [CurValCustomFieldName] = @cur, [PrevValCustomFieldName] = @prev,
			[CalculationMethod] = @calc, [RefreshMethod] = @refresh
		WHERE [RatingId] = @RatingId
	END
END
GO
CREATE PROCEDURE [RatingCounter_MarkForRebuild] @RatingId int, @BoundEntityId nvarchar(64) = NULL
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_RatingCounter] SET [IsBuilt] = 0, [IsCalculated] = 0, [IsLockedOut] = 0
	WHERE [RatingId] = @RatingId AND (@BoundEntityId IS NULL OR [BoundEntityId] = @BoundEntityId)
END
GO
CREATE PROCEDURE [RatingCounter_Delete] @RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_RatingCounterComponent] WHERE [RatingCounterId] IN (SELECT [ID] FROM [b_RatingCounter] WHERE [RatingId] = @RatingId)
	DELETE FROM [b_RatingCounter] WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [RatingVoting_CheckPresence] @RatingId int, @BoundEntityHash int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @id int
	SELECT @id = MAX([ID]) FROM [b_RatingCounter] WHERE [RatingId] = @RatingId AND [BoundEntityHash] = @BoundEntityHash
	SELECT ISNULL(@id, 0)
END
GO
-- Users with an active voting (CommunicationUtility's b_RatingVoting) and no counter yet in the rating, best first
CREATE PROCEDURE [RatingVoting_GetEngagingUsers] @RatingId int, @Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) V.[BoundEntityId] FROM [b_RatingVoting] V
	WHERE V.[BoundEntityTypeId] = N'USER' AND V.[Active] = 1
		AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] C WHERE C.[RatingId] = @RatingId AND C.[BoundEntityTypeId] = N'USER' AND C.[BoundEntityId] = V.[BoundEntityId])
	ORDER BY V.[TotalValue] DESC, V.[ID]
END
GO
-- Promo rules: rules with vettings left to process, and the apply lock (taken over after an hour)
CREATE PROCEDURE [PromoRule_SelectRequiredToApply] @Top int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Top) R.[ID] FROM [b_PromoRule] R
	WHERE R.[Active] = 1
		AND EXISTS (SELECT 1 FROM [b_PromoVetting] V WHERE V.[RuleId] = R.[ID] AND (V.[IsUpToDate] = 0 OR V.[IsActionTaken] = 0))
	ORDER BY R.[ID]
END
GO
CREATE PROCEDURE [PromoRule_TryGetLock] @RuleId int, @LockoutedUtc datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PromoRule] SET [LockoutedUtc] = @LockoutedUtc
	WHERE [ID] = @RuleId AND ([LockoutedUtc] IS NULL OR [LockoutedUtc] < DATEADD(hour, -1, @LockoutedUtc))
	SELECT COUNT(*) FROM [b_PromoRule] WHERE [ID] = @RuleId AND [LockoutedUtc] = @LockoutedUtc
END
GO
CREATE PROCEDURE [PromoRule_CheckLock] @RuleId int, @LockoutedUtc datetime
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_PromoRule] WHERE [ID] = @RuleId AND [LockoutedUtc] = @LockoutedUtc
END
GO
CREATE PROCEDURE [PromoRule_TryUnlock] @RuleId int, @LockoutedUtc datetime, @LastAppliedUtc datetime
AS
BEGIN
	SET NOCOUNT ON
	IF EXISTS (SELECT 1 FROM [b_PromoRule] WHERE [ID] = @RuleId AND [LockoutedUtc] = @LockoutedUtc)
	BEGIN
		UPDATE [b_PromoRule] SET [LockoutedUtc] = NULL, [LastAppliedUtc] = @LastAppliedUtc
		WHERE [ID] = @RuleId AND [LockoutedUtc] = @LockoutedUtc
		SELECT 1
	END
	ELSE
	BEGIN
		SELECT 0
	END
END
GO
CREATE PROCEDURE [PromoRule_IsPending] @RuleId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @n int
	SELECT @n = COUNT(*) FROM [b_PromoVetting] WHERE [RuleId] = @RuleId AND ([IsUpToDate] = 0 OR [IsActionTaken] = 0)
	IF EXISTS (SELECT 1 FROM [b_PromoRule] WHERE [ID] = @RuleId AND [LockoutedUtc] IS NOT NULL)
	BEGIN
		SET @n = @n + 1
	END
	SELECT @n
END
GO
-- User vettings: one per user and active USER rule, made for a new user or for a rule's users
CREATE PROCEDURE [UserPromoSyncManager_CreateVettings] @UserId int, @UtcNow datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @n int
	DECLARE @t TABLE ([RuleId] int)
	INSERT INTO @t ([RuleId])
	SELECT R.[ID] FROM [b_PromoRule] R
	WHERE R.[Active] = 1 AND R.[BoundEntityTypeId] = N'USER'
		AND NOT EXISTS (SELECT 1 FROM [b_PromoVetting] V WHERE V.[RuleId] = R.[ID] AND V.[BoundEntityTypeId] = N'USER' AND V.[BoundEntityId] = CAST(@UserId AS nvarchar(64)))
	INSERT INTO [b_PromoVetting] ([RuleId], [BoundEntityTypeId], [BoundEntityId], [Result], [IsUpToDate], [IsActionTaken], [CreatedUtc], [LastModifiedUtc])
	SELECT [RuleId], N'USER', CAST(@UserId AS nvarchar(64)), 0, 0, 0, @UtcNow, @UtcNow FROM @t
	SELECT @n = COUNT(*) FROM @t
	SELECT @n
END
GO
CREATE PROCEDURE [UserPromoSyncManager_DeleteVettings] @UserId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_PromoVetting] WHERE [BoundEntityTypeId] = N'USER' AND [BoundEntityId] = CAST(@UserId AS nvarchar(64))
END
GO
CREATE PROCEDURE [UserPromoVettingSync_Create] @PromoRuleId int, @UtcNow datetime
AS
BEGIN
	SET NOCOUNT ON
	INSERT INTO [b_PromoVetting] ([RuleId], [BoundEntityTypeId], [BoundEntityId], [Result], [IsUpToDate], [IsActionTaken], [CreatedUtc], [LastModifiedUtc])
	SELECT @PromoRuleId, N'USER', CAST(U.[ID] AS nvarchar(64)), 0, 0, 0, @UtcNow, @UtcNow FROM [b_Users] U
	WHERE NOT EXISTS (SELECT 1 FROM [b_PromoVetting] V WHERE V.[RuleId] = @PromoRuleId AND V.[BoundEntityTypeId] = N'USER' AND V.[BoundEntityId] = CAST(U.[ID] AS nvarchar(64)))
END
GO
CREATE PROCEDURE [UserPromoVettingSync_Delete] @PromoRuleId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_PromoVetting] WHERE [RuleId] = @PromoRuleId AND [BoundEntityTypeId] = N'USER'
END
GO
CREATE PROCEDURE [UserPromoVettingSync_Invalidate] @PromoRuleId int, @UtcNow datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PromoVetting] SET [IsUpToDate] = 0, [LastModifiedUtc] = @UtcNow WHERE [RuleId] = @PromoRuleId AND [BoundEntityTypeId] = N'USER'
END
GO
-- Rating promo conditions: any active rule that has one, and the vettings of an item whose rating counter was recalculated
CREATE PROCEDURE [RatingPromoSyncManager_IsActive]
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_PromoRule] WHERE [Active] = 1 AND [ConditionTypeFullName] = N'Nordenex.Services.Promo.BXRatingPromoCondition'
END
GO
CREATE PROCEDURE [RatingPromoSyncManager_InvalidateVettings] @RatingId int, @BoundEntityTypeId nvarchar(256), @BoundEntityId nvarchar(64), @UtcNow datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @n int
	DECLARE @t TABLE ([ID] int)
	INSERT INTO @t ([ID])
	SELECT V.[ID] FROM [b_PromoVetting] V JOIN [b_PromoRule] R ON R.[ID] = V.[RuleId]
	WHERE R.[Active] = 1 AND R.[ConditionTypeFullName] = N'Nordenex.Services.Promo.BXRatingPromoCondition'
		AND CAST(R.[ConditionXml] AS nvarchar(max)) LIKE N'%ratingId="' + CAST(@RatingId AS nvarchar(20)) + N'"%'
		AND V.[BoundEntityTypeId] = @BoundEntityTypeId AND V.[BoundEntityId] = @BoundEntityId
	UPDATE [b_PromoVetting] SET [IsUpToDate] = 0, [LastModifiedUtc] = @UtcNow WHERE [ID] IN (SELECT [ID] FROM @t)
	SELECT @n = COUNT(*) FROM @t
	SELECT @n
END
GO
-- File cache tags: <fileCacheTags><fileCacheTag siteId path pathHash tag/></fileCacheTags>, <tags><tag/></tags>, <pathHashs><pathHash/></pathHashs>
CREATE PROCEDURE [FileCacheTag_Register] @Xml xml, @UtcNow datetime
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @t TABLE ([SiteId] varchar(50), [Path] nvarchar(512), [PathHash] int, [Tag] nvarchar(128))
	INSERT INTO @t ([SiteId], [Path], [PathHash], [Tag])
	SELECT DISTINCT T.c.value('@siteId', 'varchar(50)'), T.c.value('@path', 'nvarchar(512)'), T.c.value('@pathHash', 'int'), T.c.value('@tag', 'nvarchar(128)')
	FROM @Xml.nodes('/fileCacheTags/fileCacheTag') AS T(c)
	INSERT INTO [b_FileCacheTag] ([SiteId], [Path], [PathHash], [Tag], [CreatedUtc])
	SELECT N.[SiteId], N.[Path], N.[PathHash], N.[Tag], @UtcNow FROM @t N
	WHERE NOT EXISTS (SELECT 1 FROM [b_FileCacheTag] F WHERE F.[PathHash] = N.[PathHash] AND F.[Path] = N.[Path] AND F.[Tag] = N.[Tag])
END
GO
CREATE PROCEDURE [FileCacheTag_GetPaths] @TagsXml xml
AS
BEGIN
	SET NOCOUNT ON
	SELECT DISTINCT F.[Path] FROM [b_FileCacheTag] F
	WHERE F.[Tag] IN (SELECT T.c.value('.', 'nvarchar(128)') FROM @TagsXml.nodes('/tags/tag') AS T(c))
END
GO
CREATE PROCEDURE [FileCacheTag_Unregister] @PathHashXml xml
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_FileCacheTag]
	WHERE [PathHash] IN (SELECT T.c.value('.', 'int') FROM @PathHashXml.nodes('/pathHashs/pathHash') AS T(c))
END
GO
