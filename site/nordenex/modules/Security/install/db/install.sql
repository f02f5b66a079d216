-- Request filter masks: exempted URL wildcards, per site or for all sites (SiteId '')
CREATE TABLE [b_Security_FilterMask] ([ID] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [SiteId] varchar(50) NOT NULL, [Mask] nvarchar(max) NOT NULL)
GO
