using Nordenex.DataLayer;

namespace Nordenex.Sale.SaleCart
{
  /// <summary>
  /// Представляет коллекцию позиций корзины.
  /// </summary>
  public class BXSaleCartItemCollection : BXEntityCollection<BXSaleCartItem, BXSaleCartItemCollection, BXSaleCartItem.Scheme>
  {
  }
}
