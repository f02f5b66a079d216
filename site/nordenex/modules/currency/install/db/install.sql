-- Currencies and their exchange rates
CREATE TABLE [b_Currency] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[Iso4217AlphaCode] varchar(3) NOT NULL,
	[IsNational] bit NOT NULL,
	[LocalizationXml] xml NULL,
	CONSTRAINT [PK_b_Currency] PRIMARY KEY ([ID])
)
GO
CREATE TABLE [b_CurrencyExchRate] (
	[ID] int IDENTITY(1,1) NOT NULL,
	[CurrencyId] int NOT NULL,
	[Value] decimal(18,4) NOT NULL,
	[Issued] datetime NOT NULL,
	[CreatedUtc] datetime NOT NULL,
	[LastUpdatedUtc] datetime NOT NULL,
	[XmlId] varchar(256) NULL,
	CONSTRAINT [PK_b_CurrencyExchRate] PRIMARY KEY ([ID])
)
GO
-- Removes every rate of a currency
CREATE PROCEDURE [CurrencyExchRate_Delete]
	@CurrencyId int
AS
BEGIN
	SET NOCOUNT ON
	DELETE FROM [b_CurrencyExchRate] WHERE [CurrencyId] = @CurrencyId
END
GO
