-- Catalogs over info blocks (ID is the info block's ID) and their items (ID is the element's ID)
CREATE TABLE [b_Catalog] (
	[ID] int NOT NULL,
	[CheckStockAvailability] bit NOT NULL,
	[VATRateId] int NOT NULL,
	[SKUCatalogId] int NOT NULL,
	CONSTRAINT [PK_b_Catalog] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_CatalogItem] (
	[ID] int NOT NULL,
	[CatalogId] int NOT NULL,
	[VATRateId] int NOT NULL,
	[Quantity] int NOT NULL,
	[Weight] decimal(18,4) NOT NULL,
	[ProductId] int NOT NULL,
	[SKUQuantity] int NOT NULL,
	[Enabled] bit NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_CatalogItem] PRIMARY KEY ([ID])
)
GO
-- Prices, price types and the roles that see or buy at them, extras, VAT rates
CREATE TABLE [b_CatalogPrice] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[ItemId] int NOT NULL DEFAULT (0),
	[PriceTypeId] int NOT NULL DEFAULT (0),
	[ExtraId] int NOT NULL DEFAULT (0),
	[CurrencyId] int NOT NULL DEFAULT (0),
	[Value] decimal(18,4) NOT NULL,
	[VATIncluded] bit NOT NULL,
	[QuantityFrom] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_CatalogPrice] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_CatalogPriceType] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Code] nvarchar(100) NOT NULL,
	[CurrencyId] int NOT NULL,
	[ExtraId] int NOT NULL,
	[RoundDecimalPlaces] int NOT NULL,
	[IsBase] bit NOT NULL,
	[Sort] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[LocalizationXml] xml NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_CatalogPriceType] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_CatalogPriceType2Role] (
	[PriceTypeId] int NOT NULL,
	[RoleId] int NOT NULL,
	[RoleName] nvarchar(128) NOT NULL,
	[ViewOnly] bit NOT NULL DEFAULT (1)
)
GO
CREATE TABLE [b_CatalogExtra] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Value] decimal(18,4) NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_CatalogExtra] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_CatalogVat] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(50) NOT NULL,
	[Active] bit NOT NULL,
	[Sort] int NOT NULL,
	[Value] decimal(18,4) NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_CatalogVat] PRIMARY KEY ([ID])
)
GO
-- Catalog discounts
CREATE TABLE [b_CatalogDiscount] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Active] bit NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[ActiveFromUtc] datetime NULL,
	[ActiveToUtc] datetime NULL,
	[IsPercent] bit NOT NULL,
	[Value] decimal(18,4) NOT NULL,
	[MaxSum] decimal(18,4) NOT NULL,
	[CurrencyId] int NOT NULL,
	[Filter] ntext NOT NULL,
	[UserRoles] varchar(1000) NOT NULL,
	[PriceTypes] varchar(1000) NOT NULL,
	CONSTRAINT [PK_b_CatalogDiscount] PRIMARY KEY ([ID])
)
GO
-- CommerceML import runs and the sections and elements each run has seen
CREATE TABLE [b_CatalogCmlImport] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Created] datetime NOT NULL,
	CONSTRAINT [PK_b_CatalogCmlImport] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_CatalogCmlImportSection] (
	[ImportId] int NOT NULL,
	[SectionId] int NOT NULL,
	CONSTRAINT [PK_b_CatalogCmlImportSection] PRIMARY KEY ([ImportId], [SectionId])
)
GO
CREATE TABLE [b_CatalogCmlImportElement] (
	[ImportId] int NOT NULL,
	[ElementId] int NOT NULL,
	CONSTRAINT [PK_b_CatalogCmlImportElement] PRIMARY KEY ([ImportId], [ElementId])
)
GO
-- Only one price type is the base one: the given type, when it is marked base, takes the mark from the others
CREATE PROCEDURE [Catalog_SynchronizePriceType]
	@BasePriceTypeId int
AS
BEGIN
	SET NOCOUNT ON
	IF EXISTS (SELECT [ID] FROM [b_CatalogPriceType] WHERE [ID] = @BasePriceTypeId AND [IsBase] = 1)
	BEGIN
		UPDATE [b_CatalogPriceType] SET [IsBase] = 0 WHERE [IsBase] = 1 AND [ID] <> @BasePriceTypeId
	END
END
GO
-- Links an item (SKU) to its product (0: none) and recounts the SKUs of the old and the new product
CREATE PROCEDURE [Catalog_SetProductId]
	@SkuId int,
	@ProductId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @oldProductId int
	SET @oldProductId = 0
	SELECT @oldProductId = [ProductId] FROM [b_CatalogItem] WHERE [ID] = @SkuId
	UPDATE [b_CatalogItem] SET [ProductId] = @ProductId WHERE [ID] = @SkuId
	UPDATE [b_CatalogItem]
		SET [SKUQuantity] = (SELECT COUNT(*) FROM [b_CatalogItem] s WHERE s.[ProductId] = [b_CatalogItem].[ID] AND s.[Enabled] = 1)
		WHERE [ID] = @oldProductId OR [ID] = @ProductId
END
GO
-- Removes the items of a catalog
CREATE PROCEDURE [CatalogItem_Delete]
	@CatalogId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_CatalogItem] WHERE [CatalogId] = @CatalogId
END
GO
-- Removes the prices of an item, or of all items of a catalog (0: not given)
CREATE PROCEDURE [CatalogPrice_Delete]
	@CatalogId int,
	@ItemId int
AS
BEGIN
	SET NOCOUNT ON
	IF @ItemId > 0
	BEGIN
		DELETE FROM [b_CatalogPrice] WHERE [ItemId] = @ItemId
	END
	ELSE IF @CatalogId > 0
	BEGIN
		DELETE FROM [b_CatalogPrice] WHERE [ItemId] IN (SELECT [ID] FROM [b_CatalogItem] WHERE [CatalogId] = @CatalogId)
	END
END
GO
-- Drops what runs older than a day left behind (a run without an offers file is never deleted)
CREATE PROCEDURE [Catalog_CmlImportPrepareTables]
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @before datetime
	SET @before = DATEADD(day, -1, GETDATE())
	DELETE FROM [b_CatalogCmlImportSection] WHERE [ImportId] IN (SELECT [ID] FROM [b_CatalogCmlImport] WHERE [Created] < @before)
	DELETE FROM [b_CatalogCmlImportElement] WHERE [ImportId] IN (SELECT [ID] FROM [b_CatalogCmlImport] WHERE [Created] < @before)
	DELETE FROM [b_CatalogCmlImport] WHERE [Created] < @before
END
GO
CREATE PROCEDURE [Catalog_CmlImportCreate]
AS
BEGIN
	SET NOCOUNT ON
	INSERT INTO [b_CatalogCmlImport] ([Created]) VALUES (GETDATE())
	SELECT CAST(SCOPE_IDENTITY() AS int)
END
GO
CREATE PROCEDURE [Catalog_CmlImportDelete]
	@ImportId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_CatalogCmlImportSection] WHERE [ImportId] = @ImportId
	DELETE FROM [b_CatalogCmlImportElement] WHERE [ImportId] = @ImportId
	DELETE FROM [b_CatalogCmlImport] WHERE [ID] = @ImportId
END
GO
CREATE PROCEDURE [Catalog_CmlImportAddSection]
	@ImportId int,
	@SectionId int
AS
BEGIN
	SET NOCOUNT ON
	IF NOT EXISTS (SELECT [SectionId] FROM [b_CatalogCmlImportSection] WHERE [ImportId] = @ImportId AND [SectionId] = @SectionId)
	BEGIN
		INSERT INTO [b_CatalogCmlImportSection] ([ImportId], [SectionId]) VALUES (@ImportId, @SectionId)
	END
END
GO
CREATE PROCEDURE [Catalog_CmlImportAddElement]
	@ImportId int,
	@ElementId int
AS
BEGIN
	SET NOCOUNT ON
	IF NOT EXISTS (SELECT [ElementId] FROM [b_CatalogCmlImportElement] WHERE [ImportId] = @ImportId AND [ElementId] = @ElementId)
	BEGIN
		INSERT INTO [b_CatalogCmlImportElement] ([ImportId], [ElementId]) VALUES (@ImportId, @ElementId)
	END
END
GO
-- Sections and elements of the info block that the run has not seen
CREATE PROCEDURE [Catalog_CmlImportGetOmittedSectionIds]
	@ImportId int,
	@BlockId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT s.[ID] FROM [b_IBlockSection] s
	WHERE s.[IBlockId] = @BlockId
		AND NOT EXISTS (SELECT i.[SectionId] FROM [b_CatalogCmlImportSection] i WHERE i.[ImportId] = @ImportId AND i.[SectionId] = s.[ID])
	ORDER BY s.[ID]
END
GO
CREATE PROCEDURE [Catalog_CmlImportGetOmittedElementIds]
	@ImportId int,
	@BlockId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT e.[ID] FROM [b_IBlockElement] e
	WHERE e.[IBlockID] = @BlockId
		AND NOT EXISTS (SELECT i.[ElementId] FROM [b_CatalogCmlImportElement] i WHERE i.[ImportId] = @ImportId AND i.[ElementId] = e.[ID])
	ORDER BY e.[ID]
END
GO
