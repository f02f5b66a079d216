/*
 * Source a mapped order value comes from: a literal, an order field or property, or a user field
 * or property.
 */
namespace Nordenex.Sale
{
	public enum BXSaleOrderFieldMappingType
	{
		DirectValue = 0,
		OrderField = 1,
		OrderProperty = 2,
		UserField = 3,
		UserProperty = 4
	}
}
