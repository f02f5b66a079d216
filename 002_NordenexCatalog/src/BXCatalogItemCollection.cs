/*
 * Typed collection returned by BXCatalogItem list queries such as GetList and GetSKUs.
 */
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.IBlock;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Catalog
{
    public class BXCatalogItemCollection : BXEntityCollection<
        BXCatalogItem, BXCatalogItemCollection, BXCatalogItem.Scheme>
    {
    }
}
