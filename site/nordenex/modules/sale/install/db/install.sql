-- Carts, their items and the coupons entered in them
CREATE TABLE [b_SaleCart] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[UserId] int NULL,
	[ResolverId] nvarchar(50) NOT NULL,
	[UniqueId] char(38) NOT NULL,
	CONSTRAINT [PK_b_SaleCart] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleCartItem] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[CartId] int NOT NULL,
	[ElementId] int NULL,
	[ElementCode] nvarchar(50) NULL,
	[IsPutAside] bit NOT NULL,
	[NotifyWhenInStock] bit NOT NULL,
	[Quantity] int NOT NULL,
	[DetailUrl] nvarchar(max) NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	CONSTRAINT [PK_b_SaleCartItem] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleDiscountCouponInCart] (
	[CartId] int NOT NULL,
	[CouponId] int NOT NULL DEFAULT (0),
	[DiscountId] int NOT NULL DEFAULT (0),
	[CouponString] nvarchar(50) NOT NULL,
	[Active] bit NOT NULL DEFAULT (0)
)
GO
-- Orders, their products and the values of their order fields
CREATE TABLE [b_SaleOrder] (
	[Id] int IDENTITY(1,1) NOT NULL,
	[UserId] int NULL,
	[SiteId] varchar(50) NOT NULL,
	[CustomerTypeId] int NOT NULL,
	[Sum] decimal(18,4) NOT NULL,
	[SumPaid] decimal(18,4) NOT NULL,
	[CurrencyId] int NOT NULL,
	[DeliveryCost] decimal(18,4) NULL,
	[DeliveryVariant] nvarchar(128) NULL,
	[Cancelled] bit NOT NULL,
	[ReasonCancelled] nvarchar(30) NULL,
	[Paid] bit NOT NULL,
	[PaidDateUtc] datetime NULL,
	[PaidEmployeeId] int NULL,
	[PaymentDocument] nvarchar(256) NULL,
	[PaymentDocumentDateUtc] datetime NULL,
	[PaymentSystemId] int NULL,
	[StatusId] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[CancelledDateUtc] datetime NULL,
	[StatusSetDateUtc] datetime NOT NULL,
	[CancelledEmployeeId] int NULL,
	[StatusSetEmployeeId] int NULL,
	[AllowShippingDateUtc] datetime NULL,
	[AllowShippingEmployeeId] int NULL,
	[AllowShipping] bit NOT NULL,
	[PaymentSystemResponseXml] xml NULL,
	[CustomerComments] nvarchar(max) NULL,
	[EmployeeComments] nvarchar(max) NULL,
	[AdditionalInfo] nvarchar(max) NULL,
	[AutoRecalculate] bit NOT NULL,
	[CouponId] int NULL,
	[DiscountName] nvarchar(50) NULL,
	[DiscountValue] decimal(18,4) NULL,
	CONSTRAINT [PK_b_SaleOrder] PRIMARY KEY ([Id])
)
GO
CREATE TABLE [b_SaleProduct] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[OrderId] int NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[DetailUrl] nvarchar(max) NOT NULL,
	[Price] decimal(18,4) NOT NULL,
	[Quantity] int NOT NULL,
	[VatIncluded] bit NOT NULL,
	[VatRate] decimal(18,4) NOT NULL,
	[Weight] decimal(18,4) NOT NULL,
	[CouponId] int NULL,
	[DiscountName] nvarchar(255) NOT NULL,
	[DiscountValue] decimal(18,4) NOT NULL,
	[CartResolverId] nvarchar(50) NOT NULL,
	[CartElementId] int NULL,
	[CartElementCode] nvarchar(255) NULL,
	[CartCatalogCode] nvarchar(255) NULL,
	CONSTRAINT [PK_b_SaleProduct] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleOrderValues] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[OrderId] int NOT NULL,
	[FieldId] int NOT NULL,
	[Code] nvarchar(256) NOT NULL,
	[Name] nvarchar(256) NULL,
	[Value] nvarchar(max) NULL,
	CONSTRAINT [PK_b_SaleOrderValues] PRIMARY KEY ([ID])
)
GO
-- Order statuses, customer types, their order fields and export mappings, user profiles
CREATE TABLE [b_SaleOrderStatus] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[XmlId] nvarchar(256) NULL,
	[IsFinal] bit NOT NULL,
	[LocalizationXml] xml NULL,
	CONSTRAINT [PK_b_SaleOrderStatus] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleCustomerType] (
	[Id] int IDENTITY(1,1) NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[Code] varchar(30) NOT NULL,
	[Sort] int NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_SaleCustomerType] PRIMARY KEY ([Id])
)
GO
CREATE TABLE [b_SaleOrderField] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[CustomerTypeId] int NOT NULL,
	[Code] varchar(50) NOT NULL,
	[Name] nvarchar(256) NOT NULL,
	[CustomTypeId] varchar(256) NOT NULL,
	[Multiple] bit NOT NULL,
	[Sort] int NOT NULL,
	[Settings] nvarchar(max) NULL,
	CONSTRAINT [PK_b_SaleOrderField] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleExportMapping] (
	[CustomerTypeId] int NOT NULL,
	[ExportType] int NOT NULL,
	[Mapping] nvarchar(max) NOT NULL,
	CONSTRAINT [PK_b_SaleExportMapping] PRIMARY KEY ([CustomerTypeId])
)
GO
CREATE TABLE [b_SaleUserValues] (
	[Id] int IDENTITY(1,1) NOT NULL,
	[UserId] int NOT NULL,
	[CustomerTypeId] int NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Values] xml NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	CONSTRAINT [PK_b_SaleUserValues] PRIMARY KEY ([Id])
)
GO
-- Payment systems and their settings per customer type
CREATE TABLE [b_SalePaymentSystem] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[Active] bit NOT NULL,
	[Name] nvarchar(1024) NOT NULL,
	[Description] nvarchar(4000) NOT NULL,
	[Sort] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_SalePaymentSystem] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SalePaymentSystemConfig] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[PaymentSystemId] int NOT NULL,
	[CustomerTypeId] int NOT NULL,
	[Name] nvarchar(1024) NOT NULL,
	[ControllerTypeId] varchar(256) NOT NULL,
	[ControllerSettingsXml] xml NULL,
	CONSTRAINT [PK_b_SalePaymentSystemConfig] PRIMARY KEY ([ID])
)
GO
-- Delivery services: settings of the coded ones and the custom ones
CREATE TABLE [b_SaleDeliverySrvCfg] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[ServiceName] nvarchar(1024) NOT NULL,
	[ServiceNameHash] int NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[Active] bit NOT NULL,
	[Name] nvarchar(1024) NOT NULL,
	[Description] nvarchar(4000) NOT NULL,
	[Extra] decimal(18,4) NOT NULL,
	[Sort] int NOT NULL,
	[SettingsXml] xml NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	CONSTRAINT [PK_b_SaleDeliverySrvCfg] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleCustomDeliverySrv] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Code] nvarchar(32) NOT NULL,
	[Active] bit NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[DisplayName] nvarchar(1024) NOT NULL,
	[Description] nvarchar(4000) NOT NULL,
	[DeliveryTimeFrom] int NOT NULL,
	[DeliveryTimeTo] int NOT NULL,
	[WeightFrom] int NOT NULL,
	[WeightTo] int NOT NULL,
	[CurrencyId] int NOT NULL,
	[CostFrom] decimal(18,4) NOT NULL,
	[CostTo] decimal(18,4) NOT NULL,
	[DeliveryCost] decimal(18,4) NOT NULL,
	[Sort] int NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_SaleCustomDeliverySrv] PRIMARY KEY ([ID])
)
GO
-- Sale discounts and their coupons
CREATE TABLE [b_SaleDiscount] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Active] bit NOT NULL,
	[SiteId] varchar(50) NOT NULL,
	[ActiveFromUtc] datetime NULL,
	[ActiveToUtc] datetime NULL,
	[Type] tinyint NOT NULL,
	[Value] decimal(18,4) NOT NULL,
	[MaxSum] decimal(18,4) NOT NULL,
	[CurrencyId] int NOT NULL,
	[MaxElementsCount] int NOT NULL,
	[UseCoupons] bit NOT NULL,
	[UserRoles] varchar(1024) NOT NULL,
	[Filter] nvarchar(max) NOT NULL,
	[FilterApply] nvarchar(max) NOT NULL,
	CONSTRAINT [PK_b_SaleDiscount] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_SaleDiscountCoupon] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[DiscountId] int NOT NULL,
	[Coupon] nvarchar(50) NOT NULL,
	[Active] bit NOT NULL,
	CONSTRAINT [PK_b_SaleDiscountCoupon] PRIMARY KEY ([ID])
)
GO
-- Order field values: <properties><p id="" code="" name="">value</p>...</properties>; codes sent replace their old values
CREATE PROCEDURE [SaleOrder_SetValues]
	@orderId int,
	@values xml
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @v TABLE ([FieldId] int, [Code] nvarchar(256), [Name] nvarchar(256), [Value] nvarchar(max))
	INSERT INTO @v ([FieldId], [Code], [Name], [Value])
		SELECT c.value('@id', 'int'), c.value('@code', 'nvarchar(256)'), c.value('@name', 'nvarchar(256)'), c.value('.', 'nvarchar(max)')
		FROM @values.nodes('/properties/p') AS T(c)
	DELETE FROM [b_SaleOrderValues] WHERE [OrderId] = @orderId AND [Code] IN (SELECT [Code] FROM @v)
	INSERT INTO [b_SaleOrderValues] ([OrderId], [FieldId], [Code], [Name], [Value])
		SELECT @orderId, [FieldId], [Code], [Name], [Value] FROM @v
END
GO
CREATE PROCEDURE [SaleOrder_GetValues]
	@orderId int
AS
BEGIN
	SET NOCOUNT ON
	SELECT [FieldId], [Code], [Name], [Value] FROM [b_SaleOrderValues] WHERE [OrderId] = @orderId ORDER BY [ID]
END
GO
CREATE PROCEDURE [SaleOrder_DeleteValues]
	@orderId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_SaleOrderValues] WHERE [OrderId] = @orderId
END
GO
-- Cart quantities: <items><item><id>item id</id><q>quantity</q></item>...</items>; 0 or less removes the item
CREATE PROCEDURE [SaleCartUpdateQuantity]
	@cartId int,
	@itemData xml,
	@userId int
AS
BEGIN
	SET NOCOUNT ON
	IF NOT EXISTS (SELECT [ID] FROM [b_SaleCart] WHERE [ID] = @cartId AND ISNULL([UserId], 0) = @userId)
	BEGIN
		RETURN
	END
	DECLARE @items TABLE ([ItemId] int, [Quantity] int)
	INSERT INTO @items ([ItemId], [Quantity])
		SELECT c.value('(id)[1]', 'int'), c.value('(q)[1]', 'int')
		FROM @itemData.nodes('/items/item') AS T(c)
	DELETE FROM [b_SaleCartItem] WHERE [CartId] = @cartId AND [ID] IN (SELECT [ItemId] FROM @items WHERE [Quantity] <= 0)
	UPDATE [b_SaleCartItem]
		SET [Quantity] = (SELECT MAX(i.[Quantity]) FROM @items i WHERE i.[ItemId] = [b_SaleCartItem].[ID]), [LastUpdatedUtc] = GETUTCDATE()
		WHERE [CartId] = @cartId AND [ID] IN (SELECT [ItemId] FROM @items WHERE [Quantity] > 0)
END
GO
-- Removes the cart's items whose ids are in the comma-separated list
CREATE PROCEDURE [SaleCart_RemoveItems]
	@cartId int,
	@ids varchar(max)
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_SaleCartItem]
	WHERE [CartId] = @cartId AND ',' + @ids + ',' LIKE '%,' + CAST([ID] AS varchar(11)) + ',%'
END
GO
-- On sign-in: the guest cart goes to the user, or into the user's cart (same element and site: quantities add up); returns the cart id, 0 for none
CREATE PROCEDURE [SaleCart_Merge]
	@sourceCartId int,
	@destCartId int,
	@userId int
AS
BEGIN
	SET NOCOUNT ON
	DECLARE @result int
	SET @result = 0
	IF NOT EXISTS (SELECT [ID] FROM [b_SaleCart] WHERE [ID] = @sourceCartId AND (ISNULL([UserId], 0) = 0 OR [UserId] = @userId))
	BEGIN
		IF EXISTS (SELECT [ID] FROM [b_SaleCart] WHERE [ID] = @destCartId)
		BEGIN
			SET @result = @destCartId
		END
		SELECT @result
		RETURN
	END
	IF NOT EXISTS (SELECT [ID] FROM [b_SaleCart] WHERE [ID] = @destCartId) OR @destCartId = @sourceCartId
	BEGIN
		UPDATE [b_SaleCart] SET [UserId] = @userId WHERE [ID] = @sourceCartId
		SELECT @sourceCartId
		RETURN
	END
	UPDATE [b_SaleCartItem]
		SET [Quantity] = [Quantity] + (SELECT SUM(s.[Quantity]) FROM [b_SaleCartItem] s
			WHERE s.[CartId] = @sourceCartId AND s.[SiteId] = [b_SaleCartItem].[SiteId]
				AND ISNULL(s.[ElementId], 0) = ISNULL([b_SaleCartItem].[ElementId], 0) AND ISNULL(s.[ElementCode], '') = ISNULL([b_SaleCartItem].[ElementCode], '')),
			[LastUpdatedUtc] = GETUTCDATE()
		WHERE [CartId] = @destCartId AND EXISTS (SELECT s.[ID] FROM [b_SaleCartItem] s
			WHERE s.[CartId] = @sourceCartId AND s.[SiteId] = [b_SaleCartItem].[SiteId]
				AND ISNULL(s.[ElementId], 0) = ISNULL([b_SaleCartItem].[ElementId], 0) AND ISNULL(s.[ElementCode], '') = ISNULL([b_SaleCartItem].[ElementCode], ''))
	DELETE FROM [b_SaleCartItem]
		WHERE [CartId] = @sourceCartId AND EXISTS (SELECT d.[ID] FROM [b_SaleCartItem] d
			WHERE d.[CartId] = @destCartId AND d.[SiteId] = [b_SaleCartItem].[SiteId]
				AND ISNULL(d.[ElementId], 0) = ISNULL([b_SaleCartItem].[ElementId], 0) AND ISNULL(d.[ElementCode], '') = ISNULL([b_SaleCartItem].[ElementCode], ''))
	UPDATE [b_SaleCartItem] SET [CartId] = @destCartId WHERE [CartId] = @sourceCartId
	DELETE FROM [b_SaleDiscountCouponInCart]
		WHERE [CartId] = @sourceCartId AND [CouponString] IN (SELECT d.[CouponString] FROM [b_SaleDiscountCouponInCart] d WHERE d.[CartId] = @destCartId)
	UPDATE [b_SaleDiscountCouponInCart] SET [CartId] = @destCartId WHERE [CartId] = @sourceCartId
	DELETE FROM [b_SaleCart] WHERE [ID] = @sourceCartId
	SELECT @destCartId
END
GO
