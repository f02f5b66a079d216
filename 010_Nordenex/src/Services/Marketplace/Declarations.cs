/*
 * Module download error kinds and sort keys for marketplace queries; UnknownException and Id are
 * zero.
 */
namespace Nordenex.Services.Marketplace
{
	public enum BXMarketplaceModuleDownloaderError
	{
		UnknownException = 0,
		UpdateSystemException = 1,
		WebRequestException = 2,
		IOException = 3,
		ModuleAlreadyExists = 4
	}

	public enum BXMarketplaceQueryOrderBy
	{
		Id = 0,
		Title = 1,
		CreateDate = 2,
		UpdateDate = 3
	}
}
