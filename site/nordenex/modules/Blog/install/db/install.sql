-- Blogs, their settings, categories and the links of blogs and categories
CREATE TABLE [b_Blog] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Description] nvarchar(2048) NULL,
	[OwnerId] int NOT NULL,
	[Active] bit NOT NULL,
	[DateCreated] datetime NOT NULL,
	[DateLastPosted] datetime NOT NULL,
	[PostCount] int NOT NULL,
	[CommentCount] int NOT NULL,
	[Slug] nvarchar(128) NOT NULL,
	[Sort] int NOT NULL,
	[XmlId] varchar(256) NULL,
	[IndexContent] int NOT NULL,
	[NotifyOfComments] bit NOT NULL,
	CONSTRAINT [PK_b_Blog] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_BlogSettings] (
	[BlogId] int NOT NULL,
	[EnableCommentModeration] bit NOT NULL,
	[CommentModerationMode] int NOT NULL,
	[CommentModerationFilterXml] xml NULL,
	CONSTRAINT [PK_b_BlogSettings] PRIMARY KEY ([BlogId])
)
GO
CREATE TABLE [b_BlogCategory] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Sort] int NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_BlogCategory] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_BlogCategoryInSite] (
	[CategoryId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL
)
GO
CREATE TABLE [b_BlogInCategory] (
	[BlogId] int NOT NULL,
	[CategoryId] int NOT NULL
)
GO
-- Posts, comments, blog users and the files attached to posts
CREATE TABLE [b_BlogPost] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BlogId] int NOT NULL,
	[AuthorId] int NOT NULL,
	[AuthorName] nvarchar(256) NOT NULL,
	[AuthorEmail] nvarchar(320) NULL,
	[AuthorIP] nvarchar(64) NULL,
	[Title] nvarchar(512) NULL,
	[Contents] nvarchar(max) NULL,
	[DateCreated] datetime NOT NULL,
	[IsPublished] bit NOT NULL,
	[DatePublished] datetime NOT NULL,
	[DateUpdated] datetime NOT NULL,
	[CommentCount] int NOT NULL,
	[ViewCount] int NOT NULL,
	[NotifyOfComments] bit NOT NULL,
	[XmlId] varchar(256) NULL,
	[Tags] nvarchar(1024) NULL,
	[ContentType] int NOT NULL,
	[Flags] int NOT NULL,
	CONSTRAINT [PK_b_BlogPost] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_BlogComment] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[BlogId] int NOT NULL,
	[PostId] int NOT NULL,
	[AuthorId] int NOT NULL,
	[AuthorIP] nvarchar(64) NULL,
	[Contents] nvarchar(max) NULL,
	CONSTRAINT [PK_b_BlogComment] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_BlogUser] (
	[ID] int NOT NULL,
	[PostCount] int NOT NULL,
	CONSTRAINT [PK_b_BlogUser] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_BlogFile] (
	[ID] int NOT NULL,
	[UserId] int NOT NULL,
	[BlogId] int NOT NULL,
	[PostId] int NULL,
	[FileName] nvarchar(255) NULL,
	[Folder] nvarchar(255) NULL,
	[FileSize] int NULL,
	CONSTRAINT [PK_b_BlogFile] PRIMARY KEY ([ID])
)
GO
-- Syndication: a blog's imported feed and the imported posts
CREATE TABLE [b_BlogSyndication] (
	[BlogId] int NOT NULL,
	[Enabled] bit NOT NULL,
	[FeedUrl] nvarchar(2083) NOT NULL,
	[Updateable] bit NOT NULL,
	[RedirectToComments] bit NOT NULL,
	CONSTRAINT [PK_b_BlogSyndication] PRIMARY KEY ([BlogId])
)
GO
CREATE TABLE [b_BlogPostSyndication] (
	[PostId] int NOT NULL,
	[BlogId] int NOT NULL,
	[Hash] int NOT NULL,
	[Guid] nvarchar(max) NOT NULL,
	[IsPermaLinkGuid] bit NOT NULL,
	[PostUrl] nvarchar(2083) NOT NULL,
	[CommentsUrl] nvarchar(2083) NOT NULL,
	CONSTRAINT [PK_b_BlogPostSyndication] PRIMARY KEY ([PostId])
)
GO
-- Rating components: a user's blogging activity and a blog's posting activity, one row per rating
CREATE TABLE [b_BloggingActivity] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[RatingId] int NOT NULL,
	[Active] bit NOT NULL,
	[UserId] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastCalculatedUtc] datetime NOT NULL,
	[IsCalculated] bit NOT NULL,
	[Value] float NOT NULL,
	[PostValue] float NOT NULL,
	[CommentValue] float NOT NULL,
	[TodayPostCoef] float NOT NULL,
	[WeekPostCoef] float NOT NULL,
	[MonthPostCoef] float NOT NULL,
	[TodayCommentCoef] float NOT NULL,
	[WeekCommentCoef] float NOT NULL,
	[MonthCommentCoef] float NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_BloggingActivity] PRIMARY KEY ([ID])
)
GO
CREATE UNIQUE INDEX [IX_b_BloggingActivity_RatingUser] ON [b_BloggingActivity]([RatingId], [UserId])
GO
CREATE TABLE [b_BlogPostingActivity] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[RatingId] int NOT NULL,
	[Active] bit NOT NULL,
	[BlogId] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastCalculatedUtc] datetime NOT NULL,
	[IsCalculated] bit NOT NULL,
	[Value] float NOT NULL,
	[TodayPostCoef] float NOT NULL,
	[WeekPostCoef] float NOT NULL,
	[MonthPostCoef] float NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_BlogPostingActivity] PRIMARY KEY ([ID])
)
GO
CREATE UNIQUE INDEX [IX_b_BlogPostingActivity_RatingBlog] ON [b_BlogPostingActivity]([RatingId], [BlogId])
GO
-- Counters: a blog's published posts, comments and last post date; a post's comments and views; a blog user's published posts
CREATE PROCEDURE [Blog_SynchronizeBlog]
	@BlogId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_Blog]
	SET [PostCount] = (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = @BlogId AND p.[IsPublished] = 1),
		[CommentCount] = (SELECT COUNT(*) FROM [b_BlogComment] c WHERE c.[BlogId] = @BlogId),
		[DateLastPosted] = ISNULL((SELECT MAX(p.[DatePublished]) FROM [b_BlogPost] p WHERE p.[BlogId] = @BlogId AND p.[IsPublished] = 1), [DateLastPosted])
	WHERE [ID] = @BlogId
	UPDATE [b_BlogUser]
	SET [PostCount] = (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BlogUser].[ID] AND p.[IsPublished] = 1)
END
GO
CREATE PROCEDURE [BlogPost_SynchronizePost]
	@PostId int,
	@BlogId int = NULL
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BlogPost]
	SET [CommentCount] = (SELECT COUNT(*) FROM [b_BlogComment] c WHERE c.[PostId] = @PostId)
	WHERE [ID] = @PostId
	IF @BlogId > 0
	BEGIN
		EXEC [Blog_SynchronizeBlog] @BlogId = @BlogId
	END
END
GO
CREATE PROCEDURE [BlogPost_IncrementViewCount]
	@PostId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BlogPost] SET [ViewCount] = [ViewCount] + 1 WHERE [ID] = @PostId
END
GO
CREATE PROCEDURE [BlogUser_Synchronize]
	@UserId int,
	@BlogId int = NULL
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BlogUser]
	SET [PostCount] = (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = @UserId AND p.[IsPublished] = 1)
	WHERE [ID] = @UserId
END
GO
-- Removes a category's links to blogs and sites
CREATE PROCEDURE [BlogCategory_DeleteBlogInCategory]
	@CategoryId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BlogInCategory] WHERE [CategoryId] = @CategoryId
	DELETE FROM [b_BlogCategoryInSite] WHERE [CategoryId] = @CategoryId
END
GO
-- Post files: copy of the file's name, folder and size, save of a link, removal of links, unlinking from posts
CREATE PROCEDURE [BlogFile_Synchronize]
	@Id int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE bf SET [FileName] = f.[FileName], [Folder] = f.[Folder], [FileSize] = f.[FileSize]
	FROM [b_BlogFile] bf JOIN [b_File] f ON f.[ID] = bf.[ID]
	WHERE bf.[ID] = @Id
END
GO
CREATE PROCEDURE [BlogFile_Save]
	@Id int,
	@UserId int = NULL,
	@BlogId int = NULL,
	@PostId int = NULL,
	@Synchronize int = 0
AS
BEGIN
	SET NOCOUNT ON
	IF EXISTS (SELECT 1 FROM [b_BlogFile] WHERE [ID] = @Id)
	BEGIN
		UPDATE [b_BlogFile]
		SET [UserId] = ISNULL(@UserId, [UserId]), [BlogId] = ISNULL(@BlogId, [BlogId]), [PostId] = @PostId
		WHERE [ID] = @Id
	END
	ELSE
	BEGIN
		INSERT INTO [b_BlogFile] ([ID], [UserId], [BlogId], [PostId])
		VALUES (@Id, ISNULL(@UserId, 0), ISNULL(@BlogId, 0), @PostId)
	END
	IF @Synchronize = 1
	BEGIN
		EXEC [BlogFile_Synchronize] @Id = @Id
	END
END
GO
CREATE PROCEDURE [BlogFile_Delete]
	@Id int = NULL,
	@PostId int = NULL,
	@BlogId int = NULL
AS
BEGIN
	SET NOCOUNT ON
	IF @Id > 0
	BEGIN
		DELETE FROM [b_BlogFile] WHERE [ID] = @Id
	END
	ELSE
	BEGIN
		IF @PostId > 0
		BEGIN
			DELETE FROM [b_BlogFile] WHERE [PostId] = @PostId
		END
		ELSE
		BEGIN
			DELETE FROM [b_BlogFile] WHERE [BlogId] = @BlogId AND @BlogId > 0
		END
	END
END
GO
CREATE PROCEDURE [BlogFile_DeleteFiles]
	@PostId int = NULL,
	@BlogId int = NULL,
	@IdXml xml = NULL
AS
BEGIN
	SET NOCOUNT ON
	IF @IdXml IS NOT NULL
	BEGIN
		UPDATE [b_BlogFile] SET [PostId] = NULL
		WHERE [ID] IN (SELECT T.c.value('@id', 'int') FROM @IdXml.nodes('/file') AS T(c))
	END
	ELSE
	BEGIN
		IF @PostId > 0
		BEGIN
			UPDATE [b_BlogFile] SET [PostId] = NULL WHERE [PostId] = @PostId
		END
		ELSE
		BEGIN
			UPDATE [b_BlogFile] SET [PostId] = NULL WHERE [BlogId] = @BlogId AND @BlogId > 0
		END
	END
END
GO
-- Syndication: keeps an imported post's blog in step with the post, finds an imported post by its feed GUID, removes records
CREATE PROCEDURE [BlogPostSyndication_Synchronize]
	@PostId int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE s SET [BlogId] = p.[BlogId]
	FROM [b_BlogPostSyndication] s JOIN [b_BlogPost] p ON p.[ID] = s.[PostId]
	WHERE s.[PostId] = @PostId
END
GO
CREATE PROCEDURE [BlogPostSyndication_FindByGuidAndBlogId]
	@BlogId int,
	@Guid nvarchar(max)
AS
BEGIN
	SET NOCOUNT ON
	SELECT [PostId], [BlogId], [Hash], [Guid], [IsPermaLinkGuid], [PostUrl], [CommentsUrl]
	FROM [b_BlogPostSyndication]
	WHERE [BlogId] = @BlogId AND [Guid] = @Guid
END
GO
CREATE PROCEDURE [BlogPostSyndication_Delete]
	@BlogId int,
	@PostId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BlogPostSyndication] WHERE [BlogId] = @BlogId AND (@PostId <= 0 OR [PostId] = @PostId)
END
GO
CREATE PROCEDURE [BlogSyndication_Delete]
	@BlogId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BlogSyndication] WHERE [BlogId] = @BlogId
END
GO
-- Voting components: users (blog owners, post and comment authors) and blogs that have no counter in the rating yet
CREATE PROCEDURE [BlogVoting_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) b.[OwnerId]
	FROM [b_Blog] b
	WHERE b.[OwnerId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(b.[OwnerId] AS nvarchar(64)))
	GROUP BY b.[OwnerId]
	ORDER BY b.[OwnerId]
END
GO
CREATE PROCEDURE [BlogPostVoting_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) p.[AuthorId]
	FROM [b_BlogPost] p
	WHERE p.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(p.[AuthorId] AS nvarchar(64)))
	GROUP BY p.[AuthorId]
	ORDER BY p.[AuthorId]
END
GO
CREATE PROCEDURE [BlogCommentVoting_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) c.[AuthorId]
	FROM [b_BlogComment] c
	WHERE c.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(c.[AuthorId] AS nvarchar(64)))
	GROUP BY c.[AuthorId]
	ORDER BY c.[AuthorId]
END
GO
CREATE PROCEDURE [RatingVoting_GetEngagingBlogs]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) b.[ID]
	FROM [b_Blog] b
	WHERE NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'BLOG' AND rc.[BoundEntityId] = CAST(b.[ID] AS nvarchar(64)))
	ORDER BY b.[ID]
END
GO
-- Blogging activity of a user: published posts weighted by age (today, week, month) plus comments (no date kept: month weight)
CREATE PROCEDURE [BloggingActivity_Synchronize]
	@BloggingActivityId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BloggingActivity]
	SET [PostValue] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BloggingActivity].[UserId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -1, @Now) AND p.[DatePublished] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BloggingActivity].[UserId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -7, @Now) AND p.[DatePublished] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BloggingActivity].[UserId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(month, -1, @Now) AND p.[DatePublished] <= DATEADD(day, -7, @Now)),
		[CommentValue] = [MonthCommentCoef] * (SELECT COUNT(*) FROM [b_BlogComment] c WHERE c.[AuthorId] = [b_BloggingActivity].[UserId])
	WHERE [ID] = @BloggingActivityId
	UPDATE [b_BloggingActivity]
	SET [Value] = [PostValue] + [CommentValue], [IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [ID] = @BloggingActivityId
	SELECT [Value] FROM [b_BloggingActivity] WHERE [ID] = @BloggingActivityId
END
GO
CREATE PROCEDURE [BloggingActivity_SynchronizeByUser]
	@UserId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BloggingActivity]
	SET [PostValue] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = @UserId AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -1, @Now) AND p.[DatePublished] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = @UserId AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -7, @Now) AND p.[DatePublished] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = @UserId AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(month, -1, @Now) AND p.[DatePublished] <= DATEADD(day, -7, @Now)),
		[CommentValue] = [MonthCommentCoef] * (SELECT COUNT(*) FROM [b_BlogComment] c WHERE c.[AuthorId] = @UserId)
	WHERE [UserId] = @UserId
	UPDATE [b_BloggingActivity]
	SET [Value] = [PostValue] + [CommentValue], [IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [UserId] = @UserId
END
GO
CREATE PROCEDURE [BloggingActivity_SynchronizePostByUser]
	@UserId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	EXEC [BloggingActivity_SynchronizeByUser] @UserId = @UserId, @Now = @Now
END
GO
CREATE PROCEDURE [BloggingActivity_SynchronizeCommentByUser]
	@UserId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	EXEC [BloggingActivity_SynchronizeByUser] @UserId = @UserId, @Now = @Now
END
GO
-- Calculates up to @Count uncalculated rows of the rating; returns how many are left
CREATE PROCEDURE [BloggingActivity_Calculate]
	@RatingId int,
	@Now datetime,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @ids TABLE ([ID] int)
	INSERT INTO @ids ([ID])
	SELECT TOP (@Count) [ID] FROM [b_BloggingActivity] WHERE [RatingId] = @RatingId AND [IsCalculated] = 0 ORDER BY [ID]
	UPDATE [b_BloggingActivity]
	SET [PostValue] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BloggingActivity].[UserId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -1, @Now) AND p.[DatePublished] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BloggingActivity].[UserId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -7, @Now) AND p.[DatePublished] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[AuthorId] = [b_BloggingActivity].[UserId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(month, -1, @Now) AND p.[DatePublished] <= DATEADD(day, -7, @Now)),
		[CommentValue] = [MonthCommentCoef] * (SELECT COUNT(*) FROM [b_BlogComment] c WHERE c.[AuthorId] = [b_BloggingActivity].[UserId])
	WHERE [ID] IN (SELECT [ID] FROM @ids)
	UPDATE [b_BloggingActivity]
	SET [Value] = [PostValue] + [CommentValue], [IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [ID] IN (SELECT [ID] FROM @ids)
	SELECT COUNT(*) FROM [b_BloggingActivity] WHERE [RatingId] = @RatingId AND [IsCalculated] = 0
END
GO
-- Engaging: rows for every post or comment author of a rating (or for one user in every rating using the component), users without a counter, removal
CREATE PROCEDURE [BloggingActivity_Engage]
	@RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Config xml = (SELECT [ComponentConfigXml] FROM [b_Rating] WHERE [ID] = @RatingId)
	DECLARE @TodayPost float = ISNULL(@Config.value('(/bloggingActivityConfig/@todayPostCoef)[1]', 'float'), 20),
		@WeekPost float = ISNULL(@Config.value('(/bloggingActivityConfig/@weekPostCoef)[1]', 'float'), 10),
		@MonthPost float = ISNULL(@Config.value('(/bloggingActivityConfig/@monthPostCoef)[1]', 'float'), 5),
		@TodayComment float = ISNULL(@Config.value('(/bloggingActivityConfig/@todayCommentCoef)[1]', 'float'), 0.4),
		@WeekComment float = ISNULL(@Config.value('(/bloggingActivityConfig/@weekCommentCoef)[1]', 'float'), 0.2),
		@MonthComment float = ISNULL(@Config.value('(/bloggingActivityConfig/@monthCommentCoef)[1]', 'float'), 0.1)
	INSERT INTO [b_BloggingActivity] ([RatingId], [Active], [UserId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value], [PostValue], [CommentValue],
		[TodayPostCoef], [WeekPostCoef], [MonthPostCoef], [TodayCommentCoef], [WeekCommentCoef], [MonthCommentCoef])
	SELECT @RatingId, 1, p.[AuthorId], GETDATE(), GETDATE(), 0, 0, 0, 0, @TodayPost, @WeekPost, @MonthPost, @TodayComment, @WeekComment, @MonthComment
	FROM [b_BlogPost] p
	WHERE p.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_BloggingActivity] a WHERE a.[RatingId] = @RatingId AND a.[UserId] = p.[AuthorId])
	GROUP BY p.[AuthorId]
	INSERT INTO [b_BloggingActivity] ([RatingId], [Active], [UserId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value], [PostValue], [CommentValue],
		[TodayPostCoef], [WeekPostCoef], [MonthPostCoef], [TodayCommentCoef], [WeekCommentCoef], [MonthCommentCoef])
	SELECT @RatingId, 1, c.[AuthorId], GETDATE(), GETDATE(), 0, 0, 0, 0, @TodayPost, @WeekPost, @MonthPost, @TodayComment, @WeekComment, @MonthComment
	FROM [b_BlogComment] c
	WHERE c.[AuthorId] > 0 AND NOT EXISTS (SELECT 1 FROM [b_BloggingActivity] a WHERE a.[RatingId] = @RatingId AND a.[UserId] = c.[AuthorId])
	GROUP BY c.[AuthorId]
	UPDATE [b_BloggingActivity] SET [IsCalculated] = 0 WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [BloggingActivity_EngageForUser]
	@UserId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Now datetime = GETDATE()
	INSERT INTO [b_BloggingActivity] ([RatingId], [Active], [UserId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value], [PostValue], [CommentValue],
		[TodayPostCoef], [WeekPostCoef], [MonthPostCoef], [TodayCommentCoef], [WeekCommentCoef], [MonthCommentCoef])
	SELECT r.[ID], 1, @UserId, @Now, @Now, 0, 0, 0, 0,
		ISNULL(r.[ComponentConfigXml].value('(/bloggingActivityConfig/@todayPostCoef)[1]', 'float'), 20),
		ISNULL(r.[ComponentConfigXml].value('(/bloggingActivityConfig/@weekPostCoef)[1]', 'float'), 10),
		ISNULL(r.[ComponentConfigXml].value('(/bloggingActivityConfig/@monthPostCoef)[1]', 'float'), 5),
		ISNULL(r.[ComponentConfigXml].value('(/bloggingActivityConfig/@todayCommentCoef)[1]', 'float'), 0.4),
		ISNULL(r.[ComponentConfigXml].value('(/bloggingActivityConfig/@weekCommentCoef)[1]', 'float'), 0.2),
		ISNULL(r.[ComponentConfigXml].value('(/bloggingActivityConfig/@monthCommentCoef)[1]', 'float'), 0.1)
	FROM [b_Rating] r
	WHERE r.[Active] = 1 AND CAST(r.[ComponentConfigXml] AS nvarchar(max)) LIKE '%<bloggingActivityConfig%'
		AND NOT EXISTS (SELECT 1 FROM [b_BloggingActivity] a WHERE a.[RatingId] = r.[ID] AND a.[UserId] = @UserId)
	EXEC [BloggingActivity_SynchronizeByUser] @UserId = @UserId, @Now = @Now
END
GO
CREATE PROCEDURE [BloggingActivity_GetEngagingUsers]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) a.[UserId]
	FROM [b_BloggingActivity] a
	WHERE a.[RatingId] = @RatingId AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'USER' AND rc.[BoundEntityId] = CAST(a.[UserId] AS nvarchar(64)))
	ORDER BY a.[UserId]
END
GO
CREATE PROCEDURE [BloggingActivity_Disengage]
	@RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BloggingActivity] WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [BloggingActivity_DisengageForUser]
	@UserId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BloggingActivity] WHERE [UserId] = @UserId
END
GO
-- Posting activity of a blog: its published posts weighted by age (today, week, month)
CREATE PROCEDURE [BlogPostingActivity_Synchronize]
	@BlogPostingActivityId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BlogPostingActivity]
	SET [Value] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = [b_BlogPostingActivity].[BlogId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -1, @Now) AND p.[DatePublished] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = [b_BlogPostingActivity].[BlogId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -7, @Now) AND p.[DatePublished] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = [b_BlogPostingActivity].[BlogId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(month, -1, @Now) AND p.[DatePublished] <= DATEADD(day, -7, @Now)),
		[IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [ID] = @BlogPostingActivityId
	SELECT [Value] FROM [b_BlogPostingActivity] WHERE [ID] = @BlogPostingActivityId
END
GO
CREATE PROCEDURE [BlogPostingActivity_SynchronizeByBlog]
	@BlogId int,
	@Now datetime
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_BlogPostingActivity]
	SET [Value] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = @BlogId AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -1, @Now) AND p.[DatePublished] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = @BlogId AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -7, @Now) AND p.[DatePublished] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = @BlogId AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(month, -1, @Now) AND p.[DatePublished] <= DATEADD(day, -7, @Now)),
		[IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [BlogId] = @BlogId
END
GO
-- Calculates up to @Count uncalculated rows of the rating; returns how many are left
CREATE PROCEDURE [BlogPostingActivity_Calculate]
	@RatingId int,
	@Now datetime,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @ids TABLE ([ID] int)
	INSERT INTO @ids ([ID])
	SELECT TOP (@Count) [ID] FROM [b_BlogPostingActivity] WHERE [RatingId] = @RatingId AND [IsCalculated] = 0 ORDER BY [ID]
	UPDATE [b_BlogPostingActivity]
	SET [Value] =
			[TodayPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = [b_BlogPostingActivity].[BlogId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -1, @Now) AND p.[DatePublished] <= @Now)
			+ [WeekPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = [b_BlogPostingActivity].[BlogId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(day, -7, @Now) AND p.[DatePublished] <= DATEADD(day, -1, @Now))
			+ [MonthPostCoef] * (SELECT COUNT(*) FROM [b_BlogPost] p WHERE p.[BlogId] = [b_BlogPostingActivity].[BlogId] AND p.[IsPublished] = 1
				AND p.[DatePublished] > DATEADD(month, -1, @Now) AND p.[DatePublished] <= DATEADD(day, -7, @Now)),
		[IsCalculated] = 1, [LastCalculatedUtc] = GETDATE()
	WHERE [ID] IN (SELECT [ID] FROM @ids)
	SELECT COUNT(*) FROM [b_BlogPostingActivity] WHERE [RatingId] = @RatingId AND [IsCalculated] = 0
END
GO
-- Engaging: rows for every blog of a rating (or for one blog in every rating using the component), blogs without a counter, removal
CREATE PROCEDURE [BlogPostingActivity_Engage]
	@RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Config xml = (SELECT [ComponentConfigXml] FROM [b_Rating] WHERE [ID] = @RatingId)
	DECLARE @TodayPost float = ISNULL(@Config.value('(/blogPostingActivityConfig/@todayPostCoef)[1]', 'float'), 20),
		@WeekPost float = ISNULL(@Config.value('(/blogPostingActivityConfig/@weekPostCoef)[1]', 'float'), 10),
		@MonthPost float = ISNULL(@Config.value('(/blogPostingActivityConfig/@monthPostCoef)[1]', 'float'), 5)
	INSERT INTO [b_BlogPostingActivity] ([RatingId], [Active], [BlogId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value],
		[TodayPostCoef], [WeekPostCoef], [MonthPostCoef])
	SELECT @RatingId, 1, b.[ID], GETDATE(), GETDATE(), 0, 0, @TodayPost, @WeekPost, @MonthPost
	FROM [b_Blog] b
	WHERE NOT EXISTS (SELECT 1 FROM [b_BlogPostingActivity] a WHERE a.[RatingId] = @RatingId AND a.[BlogId] = b.[ID])
	UPDATE [b_BlogPostingActivity] SET [IsCalculated] = 0 WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [BlogPostingActivity_EngageForBlog]
	@BlogId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @Now datetime = GETDATE()
	INSERT INTO [b_BlogPostingActivity] ([RatingId], [Active], [BlogId], [CreatedUtc], [LastCalculatedUtc], [IsCalculated], [Value],
		[TodayPostCoef], [WeekPostCoef], [MonthPostCoef])
	SELECT r.[ID], 1, @BlogId, @Now, @Now, 0, 0,
		ISNULL(r.[ComponentConfigXml].value('(/blogPostingActivityConfig/@todayPostCoef)[1]', 'float'), 20),
		ISNULL(r.[ComponentConfigXml].value('(/blogPostingActivityConfig/@weekPostCoef)[1]', 'float'), 10),
		ISNULL(r.[ComponentConfigXml].value('(/blogPostingActivityConfig/@monthPostCoef)[1]', 'float'), 5)
	FROM [b_Rating] r
	WHERE r.[Active] = 1 AND CAST(r.[ComponentConfigXml] AS nvarchar(max)) LIKE '%<blogPostingActivityConfig%'
		AND NOT EXISTS (SELECT 1 FROM [b_BlogPostingActivity] a WHERE a.[RatingId] = r.[ID] AND a.[BlogId] = @BlogId)
	EXEC [BlogPostingActivity_SynchronizeByBlog] @BlogId = @BlogId, @Now = @Now
END
GO
CREATE PROCEDURE [BlogPostingActivity_GetEngagingBlogs]
	@RatingId int,
	@Count int
AS
BEGIN
	SET NOCOUNT ON
	SELECT TOP (@Count) a.[BlogId]
	FROM [b_BlogPostingActivity] a
	WHERE a.[RatingId] = @RatingId AND NOT EXISTS (SELECT 1 FROM [b_RatingCounter] rc
		WHERE rc.[RatingId] = @RatingId AND rc.[BoundEntityTypeId] = 'BLOG' AND rc.[BoundEntityId] = CAST(a.[BlogId] AS nvarchar(64)))
	ORDER BY a.[BlogId]
END
GO
CREATE PROCEDURE [BlogPostingActivity_Disengage]
	@RatingId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BlogPostingActivity] WHERE [RatingId] = @RatingId
END
GO
CREATE PROCEDURE [BlogPostingActivity_DisengageForBlog]
	@BlogId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_BlogPostingActivity] WHERE [BlogId] = @BlogId
END
GO
