DROP PROCEDURE [CurrencyExchRate_Delete]
GO
DROP TABLE [b_CurrencyExchRate]
DROP TABLE [b_Currency]
GO
