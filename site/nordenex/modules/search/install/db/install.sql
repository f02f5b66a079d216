-- Indexed content, one row per module item
CREATE TABLE [b_Search_Content] (
	[id] int IDENTITY(1,1) NOT NULL,
	[contentDate] datetime NULL,
	[moduleId] varchar(50) NOT NULL,
	[itemGroup] nvarchar(100) NOT NULL,
	[itemId] nvarchar(255) NOT NULL,
	[title] nvarchar(max) NULL,
	[body] nvarchar(max) NULL,
	[searchableContent] nvarchar(max) NULL,
	[dateFrom] datetime NULL,
	[dateTo] datetime NULL,
	[param1] nvarchar(255) NULL,
	[param2] nvarchar(255) NULL,
	[operationLoweredName] nvarchar(128) NULL,
	[operationModuleId] varchar(50) NULL,
	[operationExternalId] nvarchar(255) NULL,
	[filePermission] nvarchar(max) NULL,
	[updateSessionId] int NOT NULL DEFAULT (0),
	CONSTRAINT [PK_b_Search_Content] PRIMARY KEY ([id])
)
CREATE UNIQUE INDEX [IX_b_Search_Content_Item] ON [b_Search_Content]([moduleId], [itemGroup], [itemId])
GO
-- Sites and file roles of a content
CREATE TABLE [b_Search_ContentSites] (
	[contentId] int NOT NULL,
	[siteId] varchar(50) NOT NULL
)
CREATE TABLE [b_Search_ContentFileRoles] (
	[contentId] int NOT NULL,
	[roleId] int NOT NULL
)
GO
-- Tags and their links to contents
CREATE TABLE [b_Search_Tags] (
	[id] int IDENTITY(1,1) NOT NULL,
	[nameLower] nvarchar(64) NOT NULL,
	[status] int NOT NULL,
	CONSTRAINT [PK_b_Search_Tags] PRIMARY KEY ([id])
)
CREATE UNIQUE INDEX [IX_b_Search_Tags_nameLower] ON [b_Search_Tags]([nameLower])
CREATE TABLE [b_Search_ContentTags] (
	[contentId] int NOT NULL,
	[tagId] int NOT NULL
)
GO
-- Word stems of a content by language, and the cached frequency limits of stems
CREATE TABLE [b_Search_ContentStemIndex] (
	[contentId] int NOT NULL,
	[languageId] char(2) NOT NULL,
	[stem] nvarchar(400) NOT NULL,
	[frequency] float NOT NULL,
	CONSTRAINT [PK_b_Search_ContentStemIndex] PRIMARY KEY ([contentId], [languageId], [stem])
)
CREATE TABLE [b_Search_StemFrequencyCache] (
	[languageId] char(2) NOT NULL,
	[stem] nvarchar(400) NOT NULL,
	[frequency] float NOT NULL,
	CONSTRAINT [PK_b_Search_StemFrequencyCache] PRIMARY KEY ([languageId], [stem])
)
GO
-- Returns the id of the tag with the name, adding the tag when there is none
CREATE PROCEDURE [Search_CreateTag]
	@nameLower nvarchar(64),
	@status int = 0,
	@id int OUTPUT
AS
BEGIN
	SET NOCOUNT ON
	SET @id = NULL
	SELECT @id = [id] FROM [b_Search_Tags] WHERE [nameLower] = @nameLower
	IF @id IS NULL
	BEGIN
		INSERT INTO [b_Search_Tags] ([nameLower], [status]) VALUES (@nameLower, ISNULL(@status, 0))
		SELECT @id = [id] FROM [b_Search_Tags] WHERE [nameLower] = @nameLower
	END
END
GO
-- The stored tags among <tags><t>name</t>...</tags> whose status is below @minStatus
CREATE PROCEDURE [Search_GetInvalidTags]
	@minStatus int,
	@tags xml
AS
BEGIN
	SET NOCOUNT ON
	SELECT tag.[id] AS [Id], tag.[nameLower] AS [Name], tag.[status] AS [Status]
	FROM [b_Search_Tags] tag
	WHERE tag.[status] < @minStatus
		AND tag.[nameLower] IN (SELECT c.value('.', 'nvarchar(64)') FROM @tags.nodes('/tags/t') AS T(c))
END
GO
-- Per stem of <stems><s>STEM</s>...</stems>: the frequency above which at most @maxCount contents hold it (0: no limit), cached
CREATE PROCEDURE [Search_GetStemsFreq]
	@languageId char(2),
	@stems xml,
	@maxCount int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @s TABLE ([stem] nvarchar(400) NOT NULL)
	IF @maxCount > 0
	BEGIN
		INSERT INTO @s ([stem]) SELECT c.value('.', 'nvarchar(400)') FROM @stems.nodes('/stems/s') AS T(c)
		INSERT INTO [b_Search_StemFrequencyCache] ([languageId], [stem], [frequency])
		SELECT @languageId, s.[stem], ISNULL((
			SELECT MAX(i.[frequency]) FROM [b_Search_ContentStemIndex] i
			WHERE i.[languageId] = @languageId AND i.[stem] = s.[stem]
				AND (SELECT COUNT(*) FROM [b_Search_ContentStemIndex] j
					WHERE j.[languageId] = @languageId AND j.[stem] = s.[stem] AND j.[frequency] >= i.[frequency]) > @maxCount
			), 0)
		FROM @s s
		WHERE NOT EXISTS (SELECT 1 FROM [b_Search_StemFrequencyCache] f WHERE f.[languageId] = @languageId AND f.[stem] = s.[stem])
		SELECT f.[stem], f.[frequency]
		FROM [b_Search_StemFrequencyCache] f
		INNER JOIN @s s ON s.[stem] = f.[stem]
		WHERE f.[languageId] = @languageId
	END
END
GO
