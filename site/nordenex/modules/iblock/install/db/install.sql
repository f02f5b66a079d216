-- Info block types and their translations
CREATE TABLE [b_IBlockType] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] varchar(50) NULL,
	[HaveSections] char(1) NOT NULL,
	[Sort] int NOT NULL,
	[XmlId] nvarchar(255) NULL,
	CONSTRAINT [PK_b_IBlockType] PRIMARY KEY ([ID])
)
CREATE TABLE [b_IBlockTypeLang] (
	[TypeId] int NOT NULL,
	[LanguageId] char(2) NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[SectionName] nvarchar(128) NULL,
	[ElementName] nvarchar(128) NOT NULL
)
GO
-- Info blocks and their sites
CREATE TABLE [b_IBlock] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[TypeId] int NOT NULL,
	[UpdateDate] datetime NULL DEFAULT (getdate()),
	[CreateDate] datetime NULL DEFAULT (getdate()),
	[Code] nvarchar(128) NULL,
	[Name] nvarchar(255) NOT NULL,
	[Active] char(1) NOT NULL,
	[Sort] int NOT NULL,
	[ImageId] int NULL,
	[Description] nvarchar(max) NULL,
	[DescriptionType] char(1) NOT NULL,
	[XmlId] varchar(255) NULL,
	[SectionsName] nvarchar(255) NULL,
	[SectionName] nvarchar(255) NULL,
	[ElementsName] nvarchar(255) NULL,
	[ElementName] nvarchar(255) NULL,
	[IndexContent] char(1) NULL,
	[XmlCaptionsInfo] xml NULL,
	CONSTRAINT [PK_b_IBlock] PRIMARY KEY ([ID])
)
CREATE TABLE [b_IBlockInSite] (
	[IBlockId] int NOT NULL,
	[SiteId] varchar(50) NOT NULL
)
GO
-- Sections (nested set by LeftMargin / RightMargin / DepthLevel)
CREATE TABLE [b_IBlockSection] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UpdateDate] datetime NULL DEFAULT (getdate()),
	[CreateDate] datetime NULL DEFAULT (getdate()),
	[IBlockId] int NOT NULL,
	[SectionId] int NULL,
	[Active] char(1) NOT NULL,
	[ActiveGlobal] char(1) NOT NULL DEFAULT ('Y'),
	[Sort] int NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[ImageId] int NULL,
	[DetailImageId] int NULL,
	[LeftMargin] int NULL,
	[RightMargin] int NULL,
	[DepthLevel] int NULL,
	[Description] nvarchar(max) NULL,
	[DescriptionType] char(1) NOT NULL,
	[Code] nvarchar(255) NULL,
	[XmlId] varchar(255) NULL,
	[CreatedBy] int NULL,
	[ModifiedBy] int NULL,
	CONSTRAINT [PK_b_IBlockSection] PRIMARY KEY ([ID])
)
GO
-- Keeps the nested set of a block's sections (LeftMargin, RightMargin, DepthLevel), which the code reads
-- (trees, chains, a block's top sections) and never writes: siblings in order of Sort, then ID
CREATE TRIGGER [b_IBlockSection_Tree] ON [b_IBlockSection]
AFTER INSERT, UPDATE, DELETE
AS
BEGIN
	SET NOCOUNT ON
	IF TRIGGER_NESTLEVEL() > 1 RETURN
	;WITH [tree] ([ID], [IBlockId], [Depth], [Path]) AS (
		SELECT s.[ID], s.[IBlockId], 1,
			CAST(RIGHT('0000000000' + CAST(s.[Sort] + 2147483648 AS varchar(10)), 10) + RIGHT('0000000000' + CAST(s.[ID] AS varchar(10)), 10) AS varchar(900))
		FROM [b_IBlockSection] s
		WHERE s.[SectionId] IS NULL
			AND s.[IBlockId] IN (SELECT [IBlockId] FROM inserted UNION SELECT [IBlockId] FROM deleted)
		UNION ALL
		SELECT c.[ID], c.[IBlockId], t.[Depth] + 1,
			CAST(t.[Path] + RIGHT('0000000000' + CAST(c.[Sort] + 2147483648 AS varchar(10)), 10) + RIGHT('0000000000' + CAST(c.[ID] AS varchar(10)), 10) AS varchar(900))
		FROM [b_IBlockSection] c
		INNER JOIN [tree] t ON c.[SectionId] = t.[ID]
	), [numbered] AS (
		SELECT [ID], [IBlockId], [Depth], [Path], ROW_NUMBER() OVER (PARTITION BY [IBlockId] ORDER BY [Path]) AS [N]
		FROM [tree]
	)
	UPDATE s SET
		[DepthLevel] = n.[Depth],
		[LeftMargin] = 2 * n.[N] - n.[Depth],
		[RightMargin] = 2 * n.[N] - n.[Depth] + 1
			+ 2 * (SELECT COUNT(*) FROM [numbered] d WHERE d.[IBlockId] = n.[IBlockId] AND d.[Path] LIKE n.[Path] + '_%')
	FROM [b_IBlockSection] s
	INNER JOIN [numbered] n ON n.[ID] = s.[ID]
END
GO
-- Elements and their links to sections
CREATE TABLE [b_IBlockElement] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UpdateDate] datetime NULL DEFAULT (getdate()),
	[CreateDate] datetime NULL DEFAULT (getdate()),
	[ModifiedBy] int NULL,
	[CreatedBy] int NULL,
	[IBlockID] int NOT NULL,
	[Active] char(1) NOT NULL,
	[ActiveFromDate] datetime NULL,
	[ActiveToDate] datetime NULL,
	[Sort] int NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[PreviewImageId] int NULL,
	[PreviewText] nvarchar(max) NULL,
	[PreviewTextType] char(1) NOT NULL,
	[DetailImageId] int NULL,
	[DetailText] nvarchar(max) NULL,
	[DetailTextType] char(1) NOT NULL,
	[XmlId] varchar(255) NULL,
	[Code] nvarchar(255) NULL,
	[Tags] nvarchar(1024) NULL,
	[ViewsCount] int NULL,
	CONSTRAINT [PK_b_IBlockElement] PRIMARY KEY ([ID])
)
CREATE TABLE [b_IBlockElementInSection] (
	[SectionId] int NOT NULL,
	[ElementId] int NOT NULL
)
GO
-- Adds @inc to the element's view count
CREATE PROCEDURE [IBlockElement_IncViewsCount]
	@elementId int,
	@inc int
AS
BEGIN
	SET NOCOUNT ON
	UPDATE [b_IBlockElement] SET [ViewsCount] = ISNULL([ViewsCount], 0) + @inc WHERE [ID] = @elementId
END
GO
