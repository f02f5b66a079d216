/*
 * Typed collection of price-type-to-role link rows, returned by BXCatalogPriceType2Role queries.
 */
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.IBlock;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Catalog
{
	public class BXCatalogPriceType2RoleCollection : BXEntityCollection<
		BXCatalogPriceType2Role, BXCatalogPriceType2RoleCollection, BXCatalogPriceType2Role.Scheme>
	{
	}
}
