namespace Nordenex.Sale.SaleCart
{
  public class BXCatalogSaleCartResolverRequest : BXSaleCartResolverRequest
  {
    /// <summary>
    /// Operation name on page
    /// </summary>
    public string OperationName { get; set; }
  }
}
