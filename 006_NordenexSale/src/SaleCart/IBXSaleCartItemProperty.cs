/*
 * Cart item property with a name, title, display HTML and untyped value.
 */
namespace Nordenex.Sale.SaleCart
{
	internal interface IBXSaleCartItemProperty
	{
		string Name { get; set; }
		string DisplayHtml { get; set; }
		string Title { get; set; }
		object Value { get; set; }
	}
}
