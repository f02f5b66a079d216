/*
 * Export type for a mapping, either physical or juristic, stored as 0 or 1.
 */
namespace Nordenex.Sale
{
	public enum BXSaleExportMappingExportType
	{
		Physical = 0,
		Juristic = 1
	}
}
