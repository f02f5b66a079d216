DROP TABLE [b_Security_FilterMask]
GO
