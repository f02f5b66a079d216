DROP PROCEDURE [IBlockElement_IncViewsCount]
DROP TRIGGER [b_IBlockSection_Tree]
GO
DROP TABLE [b_IBlockElementInSection]
DROP TABLE [b_IBlockElement]
DROP TABLE [b_IBlockSection]
DROP TABLE [b_IBlockInSite]
DROP TABLE [b_IBlock]
DROP TABLE [b_IBlockTypeLang]
DROP TABLE [b_IBlockType]
GO
