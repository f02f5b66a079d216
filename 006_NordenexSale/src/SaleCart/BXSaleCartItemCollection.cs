using Nordenex.DataLayer;
using Nordenex.DataLayer.SqlAccess;

namespace Nordenex.Sale.SaleCart
{
  /// <summary>
  /// Представляет коллекцию позиций корзины.
  /// </summary>
  public class BXSaleCartItemCollection : BXEntityCollection<BXSaleCartItem, BXSaleCartItemCollection, BXSaleCartItem.Scheme>
  {
  }
}
