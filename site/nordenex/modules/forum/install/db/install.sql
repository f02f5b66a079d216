-- Forums, their categories and sites
CREATE TABLE [b_ForumCategory] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Sort] int NOT NULL,
	[XmlId] varchar(255) NULL,
	CONSTRAINT [PK_b_ForumCategory] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_Forum] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Code] nvarchar(255) NULL,
	[CategoryId] int NOT NULL,
	[Sort] int NOT NULL,
	[Active] bit NOT NULL,
	[IndexContent] bit NOT NULL,
	[AllowBBCode] bit NOT NULL,
	[AllowSmiles] bit NOT NULL,
	CONSTRAINT [PK_b_Forum] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_ForumSite] (
	[ForumId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL
)
GO
-- Topics, posts, subscriptions and forum users
CREATE TABLE [b_ForumTopic] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[ForumId] int NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Description] nvarchar(255) NULL,
	[Replies] int NOT NULL,
	[QueuedReplies] int NOT NULL,
	[Views] bigint NOT NULL,
	[DateCreate] datetime NOT NULL,
	[AuthorId] int NOT NULL,
	[AuthorName] nvarchar(256) NOT NULL,
	[Closed] bit NOT NULL,
	[Approved] bit NOT NULL,
	[StickyIndex] int NOT NULL,
	[MovedTo] int NOT NULL,
	[FirstPostId] bigint NOT NULL,
	[LastPostId] bigint NOT NULL,
	[LastPostDate] datetime NULL,
	[LastPosterId] int NOT NULL,
	[LastPosterName] nvarchar(255) NULL,
	[XmlId] varchar(255) NULL,
	CONSTRAINT [PK_b_ForumTopic] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_ForumPost] (
	[ID] bigint IDENTITY(1,1) NOT NULL,
	[TopicId] int NOT NULL,
	[ForumId] int NOT NULL,
	[AuthorId] int NOT NULL,
	[ParentPostId] bigint NOT NULL,
	[AuthorName] nvarchar(256) NOT NULL,
	[AuthorEmail] nvarchar(256) NULL,
	[AuthorIp] varchar(255) NULL,
	[Post] nvarchar(max) NOT NULL,
	[Approved] bit NOT NULL,
	[DateCreate] datetime NOT NULL,
	[DateUpdate] datetime NOT NULL,
	[AllowSmiles] bit NOT NULL,
	[XmlId] varchar(255) NULL,
	CONSTRAINT [PK_b_ForumPost] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_ForumSubscription] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[TopicId] int NOT NULL,
	[ForumId] int NOT NULL,
	[SubscriberId] int NOT NULL,
	[DateStart] datetime NOT NULL,
	[OnlyTopic] bit NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	CONSTRAINT [PK_b_ForumSubscription] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_ForumUser] (
	[ID] int NOT NULL,
	[Posts] int NOT NULL,
	[Signature] nvarchar(400) NULL,
	[OwnPostNotification] bit NOT NULL,
	CONSTRAINT [PK_b_ForumUser] PRIMARY KEY ([ID])
)
GO
-- Rating component: a user's forum activity, one row per rating
CREATE TABLE [b_ForumActivity] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[RatingId] int NOT NULL,
	[Active] bit NOT NULL,
	[UserId] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastCalculatedUtc] datetime NOT NULL,
	[IsCalculated] bit NOT NULL,
	[Value] float NOT NULL,
	[TopicValue] float NOT NULL,
	[PostValue] float NOT NULL,
	[TodayTopicCoef] float NOT NULL,
	[WeekTopicCoef] float NOT NULL,
	[MonthTopicCoef] float NOT NULL,
	[TodayPostCoef] float NOT NULL,
	[WeekPostCoef] float NOT NULL,
	[MonthPostCoef] float NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_ForumActivity] PRIMARY KEY ([ID])
)
GO
CREATE UNIQUE INDEX [IX_b_ForumActivity_RatingUser] ON [b_ForumActivity]([RatingId], [UserId])
GO
-- Counters: a topic's replies, queued replies and last post; the same for every topic of a forum; posts of the listed users (comma-separated); views
CREATE PROCEDURE [ForumTopic_Synchronize]
	@TopicId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_ForumTopic]
	SET [Replies] = (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[TopicId] = @TopicId AND p.[Approved] = 1 AND p.[ID] <> [b_ForumTopic].[FirstPostId]),
		[QueuedReplies] = (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[TopicId] = @TopicId AND p.[Approved] = 0 AND p.[ID] <> [b_ForumTopic].[FirstPostId]),
		[LastPostId] = ISNULL((SELECT MAX(p.[ID]) FROM [b_ForumPost] p WHERE p.[TopicId] = @TopicId AND p.[Approved] = 1), 0)
	WHERE [ID] = @TopicId
	UPDATE t SET [LastPostDate] = p.[DateCreate], [LastPosterId] = p.[AuthorId], [LastPosterName] = p.[AuthorName]
	FROM [b_ForumTopic] t JOIN [b_ForumPost] p ON p.[ID] = t.[LastPostId]
	WHERE t.[ID] = @TopicId
	UPDATE [b_ForumTopic] SET [LastPostDate] = NULL, [LastPosterId] = 0, [LastPosterName] = NULL
	WHERE [ID] = @TopicId AND [LastPostId] = 0
END
GO
CREATE PROCEDURE [Forum_Synchronize]
	@ForumId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_ForumTopic]
	SET [Replies] = (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[TopicId] = [b_ForumTopic].[ID] AND p.[Approved] = 1 AND p.[ID] <> [b_ForumTopic].[FirstPostId]),
		[QueuedReplies] = (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[TopicId] = [b_ForumTopic].[ID] AND p.[Approved] = 0 AND p.[ID] <> [b_ForumTopic].[FirstPostId]),
		[LastPostId] = ISNULL((SELECT MAX(p.[ID]) FROM [b_ForumPost] p WHERE p.[TopicId] = [b_ForumTopic].[ID] AND p.[Approved] = 1), 0)
	WHERE [ForumId] = @ForumId AND [MovedTo] = 0
	UPDATE t SET [LastPostDate] = p.[DateCreate], [LastPosterId] = p.[AuthorId], [LastPosterName] = p.[AuthorName]
	FROM [b_ForumTopic] t JOIN [b_ForumPost] p ON p.[ID] = t.[LastPostId]
	WHERE t.[ForumId] = @ForumId AND t.[MovedTo] = 0
	UPDATE [b_ForumTopic] SET [LastPostDate] = NULL, [LastPosterId] = 0, [LastPosterName] = NULL
	WHERE [ForumId] = @ForumId AND [MovedTo] = 0 AND [LastPostId] = 0
END
GO
CREATE PROCEDURE [ForumUser_Synchronize]
	@UserIds nvarchar(max)
AS
BEGIN
	SET NOCOUNT ON
	INSERT INTO [b_ForumUser] ([ID], [Posts], [Signature], [OwnPostNotification])
	SELECT p.[AuthorId], 0, NULL, 0
	FROM [b_ForumPost] p
	WHERE p.[AuthorId] > 0 AND ',' + @UserIds + ',' LIKE '%,' + CAST(p.[AuthorId] AS nvarchar(20)) + ',%'
		AND NOT EXISTS (SELECT 1 FROM [b_ForumUser] u WHERE u.[ID] = p.[AuthorId])
	GROUP BY p.[AuthorId]
	UPDATE [b_ForumUser]
	SET [Posts] = (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumUser].[ID] AND p.[Approved] = 1)
	WHERE ',' + @UserIds + ',' LIKE '%,' + CAST([ID] AS nvarchar(20)) + ',%'
END
GO
CREATE PROCEDURE [ForumTopic_IncrementViews]
	@TopicId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_ForumTopic] SET [Views] = [Views] + 1 WHERE [ID] = @TopicId
END
GO
-- Reply tree of a post (@rootPostId), or of a topic whose top-level replies (parent 0 or the first post), numbered from 1 by id, are cut to @firstNumber..@lastNumber
CREATE PROCEDURE [Comments_GetTree]
	@firstPostId bigint,
	@topicId int,
	@firstNumber int,
	@lastNumber int,
	@showHidden bit,
	@rootPostId bigint
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @t TABLE ([PostId] bigint, [ParentPostId] bigint, [Depth] int, [Approved] bit, [Number] int)
	DECLARE @Depth int = 0
	IF @rootPostId > 0
	BEGIN
		INSERT INTO @t ([PostId], [ParentPostId], [Depth], [Approved], [Number])
		SELECT p.[ID], p.[ParentPostId], 0, p.[Approved], 1
		FROM [b_ForumPost] p
		WHERE p.[ID] = @rootPostId AND (@showHidden = 1 OR p.[Approved] = 1)
	END
	ELSE
	BEGIN
		INSERT INTO @t ([PostId], [ParentPostId], [Depth], [Approved], [Number])
		SELECT p.[ID], p.[ParentPostId], 0, p.[Approved], 0
		FROM [b_ForumPost] p
		WHERE p.[TopicId] = @topicId AND p.[ID] <> @firstPostId
			AND (p.[ParentPostId] = 0 OR p.[ParentPostId] = @firstPostId)
			AND (@showHidden = 1 OR p.[Approved] = 1)
		UPDATE r SET [Number] = (SELECT COUNT(*) FROM @t x WHERE x.[PostId] <= r.[PostId])
		FROM @t r
		IF @lastNumber > 0
		BEGIN
			DELETE FROM @t WHERE [Number] > @lastNumber
		END
		IF @firstNumber > 1
		BEGIN
			DELETE FROM @t WHERE [Number] < @firstNumber
		END
	END
	WHILE EXISTS (SELECT 1 FROM @t WHERE [Depth] = @Depth)
	BEGIN
		INSERT INTO @t ([PostId], [ParentPostId], [Depth], [Approved], [Number])
		SELECT p.[ID], p.[ParentPostId], @Depth + 1, p.[Approved], 0
		FROM [b_ForumPost] p JOIN @t t ON t.[PostId] = p.[ParentPostId]
		WHERE t.[Depth] = @Depth AND (@showHidden = 1 OR p.[Approved] = 1)
			AND NOT EXISTS (SELECT 1 FROM @t x WHERE x.[PostId] = p.[ID])
		SET @Depth = @Depth + 1
	END
	SELECT [PostId], [ParentPostId], [Depth], [Approved] FROM @t ORDER BY [Depth], [PostId]
END
GO
-- The top-level post (parent 0 or the topic's first post) of the tree a post belongs to
CREATE PROCEDURE [Comments_GetRootPostId]
	@postId bigint
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Id bigint = @postId
	DECLARE @ParentId bigint
	DECLARE @FirstPostId bigint = 0
	DECLARE @Steps int = 0
	SELECT @ParentId = p.[ParentPostId], @FirstPostId = t.[FirstPostId]
	FROM [b_ForumPost] p JOIN [b_ForumTopic] t ON t.[ID] = p.[TopicId]
	WHERE p.[ID] = @postId
	IF @ParentId IS NULL
	BEGIN
		RETURN 0
	END
	WHILE @ParentId > 0 AND @ParentId <> @FirstPostId AND @Steps < 10000
	BEGIN
		SET @Id = @ParentId
		SET @ParentId = NULL
		SELECT @ParentId = [ParentPostId] FROM [b_ForumPost] WHERE [ID] = @Id
		SET @ParentId = ISNULL(@ParentId, 0)
		SET @Steps = @Steps + 1
	END
	SELECT @Id
END
GO
-- Forum activity of a user: approved topics and replies weighted by age (today, week, month)
CREATE PROCEDURE [ForumActivity_Synchronize]
	@ForumActivityId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_ForumActivity]
	SET [TopicValue] =
			[TodayTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = [b_ForumActivity].[UserId] AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(day, -1, @Now) AND t.[DateCreate] <= @Now)
			+ [WeekTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = [b_ForumActivity].[UserId] AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(day, -7, @Now) AND t.[DateCreate] <= DATEADD(day, -1, @Now))
			+ [MonthTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = [b_ForumActivity].[UserId] AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(month, -1, @Now) AND t.[DateCreate] <= DATEADD(day, -7, @Now)),
		[PostValue] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumActivity].[UserId] AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(day, -1, @Now) AND p.[DateCreate] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumActivity].[UserId] AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(day, -7, @Now) AND p.[DateCreate] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumActivity].[UserId] AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(month, -1, @Now) AND p.[DateCreate] <= DATEADD(day, -7, @Now))
	WHERE [ID] = @ForumActivityId
	UPDATE [b_ForumActivity]
	SET [Value] = [TopicValue] + [PostValue], [IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [ID] = @ForumActivityId
	SELECT [Value] FROM [b_ForumActivity] WHERE [ID] = @ForumActivityId
END
GO
CREATE PROCEDURE [ForumActivity_SynchronizeByUser]
	@UserId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_ForumActivity]
	SET [TopicValue] =
			[TodayTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = @UserId AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(day, -1, @Now) AND t.[DateCreate] <= @Now)
			+ [WeekTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = @UserId AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(day, -7, @Now) AND t.[DateCreate] <= DATEADD(day, -1, @Now))
			+ [MonthTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = @UserId AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(month, -1, @Now) AND t.[DateCreate] <= DATEADD(day, -7, @Now)),
		[PostValue] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = @UserId AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(day, -1, @Now) AND p.[DateCreate] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = @UserId AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(day, -7, @Now) AND p.[DateCreate] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = @UserId AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(month, -1, @Now) AND p.[DateCreate] <= DATEADD(day, -7, @Now))
	WHERE [UserId] = @UserId
	UPDATE [b_ForumActivity]
	SET [Value] = [TopicValue] + [PostValue], [IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [UserId] = @UserId
END
GO
CREATE PROCEDURE [ForumActivity_SynchronizePostByUser]
	@UserId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	EXEC [ForumActivity_SynchronizeByUser] @UserId = @UserId, @Now = @Now
END
GO
CREATE PROCEDURE [ForumActivity_SynchronizeTopicByUser]
	@UserId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	EXEC [ForumActivity_SynchronizeByUser] @UserId = @UserId, @Now = @Now
END
GO
-- Calculates up to @Count uncalculated rows of the rating; returns how many are left
CREATE PROCEDURE [ForumActivity_Calculate]
	@RatingId int,
	@Now datetime,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @ids TABLE ([ID] int)
	INSERT INTO @ids ([ID])
	SELECT TOP (@Count) [ID] FROM [b_ForumActivity] WHERE [RatingId] = @RatingId AND [IsCalculated] = 0 ORDER BY [ID]
	UPDATE [b_ForumActivity]
	SET [TopicValue] =
			[TodayTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = [b_ForumActivity].[UserId] AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(day, -1, @Now) AND t.[DateCreate] <= @Now)
			+ [WeekTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = [b_ForumActivity].[UserId] AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(day, -7, @Now) AND t.[DateCreate] <= DATEADD(day, -1, @Now))
			+ [MonthTopicCoef] * (SELECT COUNT(*) FROM [b_ForumTopic] t WHERE t.[AuthorId] = [b_ForumActivity].[UserId] AND t.[Approved] = 1 AND t.[MovedTo] = 0
				AND t.[DateCreate] > DATEADD(month, -1, @Now) AND t.[DateCreate] <= DATEADD(day, -7, @Now)),
		[PostValue] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumActivity].[UserId] AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(day, -1, @Now) AND p.[DateCreate] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumActivity].[UserId] AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(day, -7, @Now) AND p.[DateCreate] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_ForumPost] p WHERE p.[AuthorId] = [b_ForumActivity].[UserId] AND p.[Approved] = 1
				AND NOT EXISTS (SELECT 1 FROM [b_ForumTopic] ft WHERE ft.[FirstPostId] = p.[ID])
				AND p.[DateCreate] > DATEADD(month, -1, @Now) AND p.[DateCreate] <= DATEADD(day, -7, @Now))
	WHERE [ID] IN (SELECT [ID] FROM @ids)
	UPDATE [b_ForumActivity]
	SET [Value] = [TopicValue] + [PostValue], [IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [ID] IN (SELECT [ID] FROM @ids)
	SELECT COUNT(*) FROM [b_ForumActivity] WHERE [RatingId] = @RatingId AND [IsCalculated] = 0
END
GO
-- Engaging: rows for every topic or post author of a rating (or for one user in every rating using the component), users without a counter, removal
CREATE PROCEDURE [ForumActivity_Engage]
	@RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Config xml = (SELECT [ComponentConfigXml] FROM [b_Rating] WHERE [ID] = @RatingId)
	DECLARE @TodayTopic float = ISNULL(@Config.value('(/forumActivityConfig/@todayTopicCoef)[1]', 'float'), 20),
		@WeekTopic float = ISNULL(@Config.value('(/forumActivityConfig/@weekTopicCoef)[1]', 'float'), 10),
		@MonthTopic float = ISNULL(@Config.value('(/forumActivityConfig/@monthTopicCoef)[1]', 'float'), 5),
		@TodayPost float = ISNULL(@Config.value('(/forumActivityConfig/@todayPostCoef)[1]', 'float'), 0.4),
		@WeekPost float = ISNULL(@Config.value('(/forumActivityConfig/@weekPostCoef)[1]', 'float'), 0.2),
		@MonthPost float = ISNULL(@Config.value('(/forumActivityConfig/@monthPostCoef)[1]', 'float'), 0.1)
	INSERT INTO [b_ForumActivity] ([RatingId], [Active], [UserId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value], [TopicValue], [PostValue],
		[TodayTopicCoef], [WeekTopicCoef], [MonthTopicCoef], [TodayPostCoef], [WeekPostCoef], [MonthPostCoef])
	SELECT @RatingId, 1, t.[AuthorId], GETDATE(), GETDATE(), 0, 0, 0, 0, @TodayTopic, @WeekTopic, @MonthTopic, @TodayPost, @WeekPost, @MonthPost
	FROM [b_ForumTopic] t
	WHERE t.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_ForumActivity] a WHERE a.[RatingId] = @RatingId AND a.[UserId] = t.[AuthorId])
	GROUP BY t.[AuthorId]
	INSERT INTO [b_ForumActivity] ([RatingId], [Active], [UserId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value], [TopicValue], [PostValue],
		[TodayTopicCoef], [WeekTopicCoef], [MonthTopicCoef], [TodayPostCoef], [WeekPostCoef], [MonthPostCoef])
	SELECT @RatingId, 1, p.[AuthorId], GETDATE(), GETDATE(), 0, 0, 0, 0, @TodayTopic, @WeekTopic, @MonthTopic, @TodayPost, @WeekPost, @MonthPost
	FROM [b_ForumPost] p
	WHERE p.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_ForumActivity] a WHERE a.[RatingId] = @RatingId AND a.[UserId] = p.[AuthorId])
	GROUP BY p.[AuthorId]
	UPDATE [b_ForumActivity] SET [IsCalculated] = 0 WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [ForumActivity_EngageForUser]
	@UserId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Now datetime = GETDATE()
	INSERT INTO [b_ForumActivity] ([RatingId], [Active], [UserId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value], [TopicValue], [PostValue],
		[TodayTopicCoef], [WeekTopicCoef], [MonthTopicCoef], [TodayPostCoef], [WeekPostCoef], [MonthPostCoef])
	SELECT r.[ID], 1, @UserId, @Now, @Now, 0, 0, 0, 0,
		ISNULL(r.[ComponentConfigXml].value('(/forumActivityConfig/@todayTopicCoef)[1]', 'float'), 20),
		ISNULL(r.[ComponentConfigXml].value('(/forumActivityConfig/@weekTopicCoef)[1]', 'float'), 10),
		ISNULL(r.[ComponentConfigXml].value('(/forumActivityConfig/@monthTopicCoef)[1]', 'float'), 5),
		ISNULL(r.[ComponentConfigXml].value('(/forumActivityConfig/@todayPostCoef)[1]', 'float'), 0.4),
		ISNULL(r.[ComponentConfigXml].value('(/forumActivityConfig/@weekPostCoef)[1]', 'float'), 0.2),
		ISNULL(r.[ComponentConfigXml].value('(/forumActivityConfig/@monthPostCoef)[1]', 'float'), 0.1)
	FROM [b_Rating] r
	WHERE r.[Active] = 1 AND CAST(r.[ComponentConfigXml] AS nvarchar(max)) LIKE '%<forumActivityConfig%'
		AND NOT EXISTS (SELECT 1 FROM [b_ForumActivity] a WHERE a.[RatingId] = r.[ID] AND a.[UserId] = @UserId)
	EXEC [ForumActivity_SynchronizeByUser] @UserId = @UserId, @Now = @Now
END
GO
CREATE PROCEDURE [ForumActivity_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) a.[UserId]
	FROM [b_ForumActivity] a
	WHERE a.[RatingId] = @RatingId AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(a.[UserId] AS nvarchar(64)))
	ORDER BY a.[UserId]
END
GO
CREATE PROCEDURE [ForumActivity_Disengage]
	@RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_ForumActivity] WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [ForumActivity_DisengageForUser]
	@UserId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_ForumActivity] WHERE [UserId] = @UserId
END
GO
-- Voting components: topic and post authors that have no counter in the rating yet
CREATE PROCEDURE [ForumTopicVoting_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) t.[AuthorId]
	FROM [b_ForumTopic] t
	WHERE t.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(t.[AuthorId] AS nvarchar(64)))
	GROUP BY t.[AuthorId]
	ORDER BY t.[AuthorId]
END
GO
CREATE PROCEDURE [ForumPostVoting_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) p.[AuthorId]
	FROM [b_ForumPost] p
	WHERE p.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(p.[AuthorId] AS nvarchar(64)))
	GROUP BY p.[AuthorId]
	ORDER BY p.[AuthorId]
END
GO
