-- Private messages: topics, messages, users, folders and the mappings of topics into users' folders
CREATE TABLE [b_PrivateMessageTopics] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[StarterId] int NOT NULL,
	[FirstMessageId] bigint NOT NULL,
	CONSTRAINT [PK_b_PrivateMessageTopics] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_PrivateMessages] (
	[ID] bigint IDENTITY(1,1) NOT NULL,
	[FromId] int NOT NULL,
	[TopicId] int NOT NULL,
	[FileId] int NULL,
	[FromUserName] nvarchar(256) NOT NULL,
	[Body] nvarchar(max) NOT NULL,
	[SentDate] datetime NOT NULL,
	[IsSystem] bit NOT NULL,
	CONSTRAINT [PK_b_PrivateMessages] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_PrivateMessageUser] (
	[ID] int NOT NULL,
	[MessageCount] int NOT NULL,
	[LastMessageDate] datetime NOT NULL,
	[NotifyByEmail] bit NOT NULL,
	[LastNotifiedMessageId] bigint NULL,
	CONSTRAINT [PK_b_PrivateMessageUser] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_PrivateMessageFolders] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Title] nvarchar(256) NOT NULL,
	[TopicsCount] int NOT NULL,
	[UserId] int NOT NULL,
	[Sort] int NOT NULL,
	CONSTRAINT [PK_b_PrivateMessageFolders] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_PrivateMessageMappings] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UserId] int NOT NULL,
	[TopicId] int NOT NULL,
	[FolderId] int NOT NULL,
	[UnreadMessageCount] int NOT NULL,
	[ReadDate] datetime NOT NULL,
	[NotifySender] bit NOT NULL,
	[NotifyByEmail] bit NOT NULL,
	[Deleted] bit NOT NULL,
	CONSTRAINT [PK_b_PrivateMessageMappings] PRIMARY KEY ([ID])
)
GO
-- Rating votings (one per rated item), their votes, the bound units that chain an item to its owner, and group totals
CREATE TABLE [b_RatingVoting] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BoundEntityTypeHash] int NOT NULL,
	[BoundEntityHash] int NOT NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[BoundEntityId] nvarchar(64) NOT NULL,
	[CustomPropertyEntityId] nvarchar(64) NOT NULL,
	[Active] bit NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastCalculatedUtc] datetime NOT NULL,
	[TotalValue] float NOT NULL,
	[TotalVotes] int NOT NULL,
	[TotalPositiveVotes] int NOT NULL,
	[TotalNegativeVotes] int NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_RatingVoting] PRIMARY KEY ([ID])
)
GO
CREATE UNIQUE INDEX [IX_b_RatingVoting_BoundEntity] ON [b_RatingVoting]([BoundEntityTypeId], [BoundEntityId])
GO
CREATE TABLE [b_RatingVote] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[RatingVotingId] int NOT NULL,
	[Value] float NOT NULL,
	[Active] bit NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[UserId] int NOT NULL,
	[UserIP] varchar(64) NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_RatingVote] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_RatingVotingBoundUnit] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[ParentId] int NOT NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[BoundEntityId] nvarchar(64) NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_RatingVotingBoundUnit] PRIMARY KEY ([ID])
)
GO
CREATE UNIQUE INDEX [IX_b_RatingVotingBoundUnit_BoundEntity] ON [b_RatingVotingBoundUnit]([BoundEntityTypeId], [BoundEntityId])
GO
CREATE TABLE [b_RatingVotingGroupTotal] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BoundEntityTypeId] nvarchar(256) NOT NULL,
	[BoundEntityId] nvarchar(64) NOT NULL,
	[GroupingEntityTypeId] nvarchar(256) NOT NULL,
	[TotalValue] float NOT NULL,
	[TotalVotes] int NOT NULL,
	[TotalPositiveVotes] int NOT NULL,
	[TotalNegativeVotes] int NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_RatingVotingGroupTotal] PRIMARY KEY ([ID])
)
GO
-- Private message counters: a topic's first message, a folder's topics, a user's messages and last sent date, a mapping's unread messages
CREATE PROCEDURE [PrivateMessages_SynchronizeTopic]
	@TopicId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PrivateMessageTopics]
	SET [FirstMessageId] = ISNULL((SELECT MIN(pm.[ID]) FROM [b_PrivateMessages] pm WHERE pm.[TopicId] = @TopicId), 0)
	WHERE [ID] = @TopicId
END
GO
CREATE PROCEDURE [PrivateMessages_SynchronizeFolder]
	@FolderId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PrivateMessageFolders]
	SET [TopicsCount] = (SELECT COUNT(*) FROM [b_PrivateMessageMappings] m WHERE m.[FolderId] = @FolderId AND m.[Deleted] = 0)
	WHERE [ID] = @FolderId
END
GO
CREATE PROCEDURE [PrivateMessages_SynchronizeUser]
	@UserId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PrivateMessageUser]
	SET [MessageCount] = (
			SELECT COUNT(*) FROM [b_PrivateMessages] pm
			JOIN [b_PrivateMessageMappings] m ON m.[TopicId] = pm.[TopicId]
			WHERE m.[UserId] = @UserId AND m.[Deleted] = 0),
		[LastMessageDate] = ISNULL((SELECT MAX(pm.[SentDate]) FROM [b_PrivateMessages] pm WHERE pm.[FromId] = @UserId), [LastMessageDate])
	WHERE [ID] = @UserId
END
GO
CREATE PROCEDURE [PrivateMessages_SynchronizeMapping]
	@MappingId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @UserId int
	DECLARE @FolderId int
	UPDATE [b_PrivateMessageMappings]
	SET [UnreadMessageCount] = (
		SELECT COUNT(*) FROM [b_PrivateMessages] pm
		WHERE pm.[TopicId] = [b_PrivateMessageMappings].[TopicId]
			AND pm.[FromId] <> [b_PrivateMessageMappings].[UserId]
			AND pm.[SentDate] > [b_PrivateMessageMappings].[ReadDate])
	WHERE [ID] = @MappingId
	SELECT @UserId = [UserId], @FolderId = [FolderId] FROM [b_PrivateMessageMappings] WHERE [ID] = @MappingId
	IF @FolderId > 0
	BEGIN
		EXEC [PrivateMessages_SynchronizeFolder] @FolderId = @FolderId
	END
	IF @UserId > 0
	BEGIN
		EXEC [PrivateMessages_SynchronizeUser] @UserId = @UserId
	END
END
GO
CREATE PROCEDURE [PrivateMessages_SynchronizeMappingsByTopic]
	@TopicId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PrivateMessageMappings]
	SET [UnreadMessageCount] = (
		SELECT COUNT(*) FROM [b_PrivateMessages] pm
		WHERE pm.[TopicId] = [b_PrivateMessageMappings].[TopicId]
			AND pm.[FromId] <> [b_PrivateMessageMappings].[UserId]
			AND pm.[SentDate] > [b_PrivateMessageMappings].[ReadDate])
	WHERE [TopicId] = @TopicId
	UPDATE [b_PrivateMessageUser]
	SET [MessageCount] = (
		SELECT COUNT(*) FROM [b_PrivateMessages] pm
		JOIN [b_PrivateMessageMappings] m ON m.[TopicId] = pm.[TopicId]
		WHERE m.[UserId] = [b_PrivateMessageUser].[ID] AND m.[Deleted] = 0)
	WHERE [ID] IN (SELECT m.[UserId] FROM [b_PrivateMessageMappings] m WHERE m.[TopicId] = @TopicId)
END
GO
-- Moves a user's mappings (comma-separated ids) into a folder (0: none) and recounts the user's folders
CREATE PROCEDURE [PrivateMessages_MoveTopics]
	@UserId int,
	@FolderId int,
	@MappingIds nvarchar(max)
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_PrivateMessageMappings]
	SET [FolderId] = @FolderId, [Deleted] = 0
	WHERE [UserId] = @UserId
		AND ',' + @MappingIds + ',' LIKE '%,' + CAST([ID] AS nvarchar(20)) + ',%'
	UPDATE [b_PrivateMessageFolders]
	SET [TopicsCount] = (SELECT COUNT(*) FROM [b_PrivateMessageMappings] m WHERE m.[FolderId] = [b_PrivateMessageFolders].[ID] AND m.[Deleted] = 0)
	WHERE [UserId] = @UserId
END
GO
-- Moves the given folders (comma-separated ids) of a user one place up or down among the user's folders
CREATE PROCEDURE [PrivateMessages_FoldersChangeSort]
	@FolderIds nvarchar(max),
	@UserId int,
	@Up bit
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @f TABLE ([ID] int, [Sort] int, [Sel] bit)
	DECLARE @g TABLE ([ID] int, [Sort] int)
	INSERT INTO @f ([ID], [Sort], [Sel])
	SELECT f.[ID],
		10 * (SELECT COUNT(*) FROM [b_PrivateMessageFolders] f2
			WHERE f2.[UserId] = @UserId AND (f2.[Sort] < f.[Sort] OR (f2.[Sort] = f.[Sort] AND f2.[ID] <= f.[ID]))),
		CASE WHEN ',' + @FolderIds + ',' LIKE '%,' + CAST(f.[ID] AS nvarchar(20)) + ',%' THEN 1 ELSE 0 END
	FROM [b_PrivateMessageFolders] f
	WHERE f.[UserId] = @UserId
	IF @Up = 1
	BEGIN
		INSERT INTO @g ([ID], [Sort])
		SELECT x.[ID],
			(SELECT MAX(s.[Sort]) FROM @f s WHERE s.[Sel] = 1 AND s.[Sort] > x.[Sort]
				AND s.[Sort] < ISNULL((SELECT MIN(y.[Sort]) FROM @f y WHERE y.[Sel] = 0 AND y.[Sort] > x.[Sort]), 2147483647)) + 5
		FROM @f x
		WHERE x.[Sel] = 0 AND EXISTS (SELECT 1 FROM @f s WHERE s.[Sel] = 1 AND s.[Sort] = x.[Sort] + 10)
	END
	ELSE
	BEGIN
		INSERT INTO @g ([ID], [Sort])
		SELECT x.[ID],
			(SELECT MIN(s.[Sort]) FROM @f s WHERE s.[Sel] = 1 AND s.[Sort] < x.[Sort]
				AND s.[Sort] > ISNULL((SELECT MAX(y.[Sort]) FROM @f y WHERE y.[Sel] = 0 AND y.[Sort] < x.[Sort]), 0)) - 5
		FROM @f x
		WHERE x.[Sel] = 0 AND EXISTS (SELECT 1 FROM @f s WHERE s.[Sel] = 1 AND s.[Sort] = x.[Sort] - 10)
	END
	UPDATE b SET [Sort] = f.[Sort]
	FROM [b_PrivateMessageFolders] b JOIN @f f ON f.[ID] = b.[ID]
	UPDATE b SET [Sort] = g.[Sort]
	FROM [b_PrivateMessageFolders] b JOIN @g g ON g.[ID] = b.[ID]
END
GO
-- Votes: a user's votes on a voting, removal of a voting's votes
CREATE PROCEDURE [RatingVote_Count]
	@UserId int,
	@RatingVotingId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT COUNT(*) FROM [b_RatingVote] WHERE [UserId] = @UserId AND [RatingVotingId] = @RatingVotingId
END
GO
CREATE PROCEDURE [RatingVote_Delete]
	@RatingVotingId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_RatingVote] WHERE [RatingVotingId] = @RatingVotingId
END
GO
-- Recounts a voting from its active votes, then the group total of the item's owner unit; returns value, votes, positive, negative
CREATE PROCEDURE [RatingVoting_Synchronize]
	@RatingVotingId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Value float
	DECLARE @Votes int
	DECLARE @Positive int
	DECLARE @Negative int
	DECLARE @Type nvarchar(256)
	DECLARE @Entity nvarchar(64)
	DECLARE @ParentId int
	DECLARE @ParentType nvarchar(256)
	DECLARE @ParentEntity nvarchar(64)
	DECLARE @GValue float
	DECLARE @GVotes int
	DECLARE @GPositive int
	DECLARE @GNegative int
	SELECT @Type = [BoundEntityTypeId], @Entity = [BoundEntityId] FROM [b_RatingVoting] WHERE [ID] = @RatingVotingId
	IF @Type IS NULL
	BEGIN
		RETURN 0
	END
	SELECT @Value = ISNULL(SUM([Value]), 0),
		@Votes = COUNT(*),
		@Positive = ISNULL(SUM(CASE WHEN [Value] > 0 THEN 1 ELSE 0 END), 0),
		@Negative = ISNULL(SUM(CASE WHEN [Value] < 0 THEN 1 ELSE 0 END), 0)
	FROM [b_RatingVote]
	WHERE [RatingVotingId] = @RatingVotingId AND [Active] = 1
	UPDATE [b_RatingVoting]
	SET [TotalValue] = @Value, [TotalVotes] = @Votes, [TotalPositiveVotes] = @Positive, [TotalNegativeVotes] = @Negative,
		[LastCalculatedUtc] = GETDATE()
	WHERE [ID] = @RatingVotingId
	SELECT @ParentId = [ParentId] FROM [b_RatingVotingBoundUnit] WHERE [BoundEntityTypeId] = @Type AND [BoundEntityId] = @Entity
	IF @ParentId > 0
	BEGIN
		SELECT @ParentType = [BoundEntityTypeId], @ParentEntity = [BoundEntityId] FROM [b_RatingVotingBoundUnit] WHERE [ID] = @ParentId
		SELECT @GValue = ISNULL(SUM(v.[TotalValue]), 0),
			@GVotes = ISNULL(SUM(v.[TotalVotes]), 0),
			@GPositive = ISNULL(SUM(v.[TotalPositiveVotes]), 0),
			@GNegative = ISNULL(SUM(v.[TotalNegativeVotes]), 0)
		FROM [b_RatingVoting] v
		JOIN [b_RatingVotingBoundUnit] u ON u.[BoundEntityTypeId] = v.[BoundEntityTypeId] AND u.[BoundEntityId] = v.[BoundEntityId]
		WHERE u.[ParentId] = @ParentId AND v.[BoundEntityTypeId] = @Type AND v.[Active] = 1
		UPDATE [b_RatingVotingGroupTotal]
		SET [TotalValue] = @GValue, [TotalVotes] = @GVotes, [TotalPositiveVotes] = @GPositive, [TotalNegativeVotes] = @GNegative
		WHERE [BoundEntityTypeId] = @ParentType AND [BoundEntityId] = @ParentEntity AND [GroupingEntityTypeId] = @Type
	END
	SELECT @Value AS [TotalValue], @Votes AS [TotalVotes], @Positive AS [TotalPositiveVotes], @Negative AS [TotalNegativeVotes]
END
GO
-- Totals of the voting of an item, with whether the user has voted on it
CREATE PROCEDURE [RatingVoting_GetTotals]
	@BoundEntityTypeId nvarchar(256),
	@BoundEntityId nvarchar(64),
	@UserId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT v.[ID], v.[TotalValue], v.[TotalVotes], v.[TotalPositiveVotes], v.[TotalNegativeVotes], @UserId AS [UserId],
		CAST(CASE WHEN @UserId > 0 AND EXISTS (SELECT 1 FROM [b_RatingVote] r WHERE r.[RatingVotingId] = v.[ID] AND r.[UserId] = @UserId) THEN 1 ELSE 0 END AS bit) AS [UserHasVoted]
	FROM [b_RatingVoting] v
	WHERE v.[BoundEntityTypeId] = @BoundEntityTypeId AND v.[BoundEntityId] = @BoundEntityId
END
GO
