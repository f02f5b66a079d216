DROP PROCEDURE [Search_GetStemsFreq]
DROP PROCEDURE [Search_GetInvalidTags]
DROP PROCEDURE [Search_CreateTag]
GO
DROP TABLE [b_Search_StemFrequencyCache]
DROP TABLE [b_Search_ContentStemIndex]
DROP TABLE [b_Search_ContentTags]
DROP TABLE [b_Search_Tags]
DROP TABLE [b_Search_ContentFileRoles]
DROP TABLE [b_Search_ContentSites]
DROP TABLE [b_Search_Content]
GO
