/*
 * Typed collection of catalog price types, returned by BXCatalogPriceType list queries and joins.
 */
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.IBlock;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Catalog
{
    public class BXCatalogPriceTypeCollection : BXEntityCollection<
        BXCatalogPriceType, BXCatalogPriceTypeCollection, BXCatalogPriceType.Scheme>
    {
    }
}
