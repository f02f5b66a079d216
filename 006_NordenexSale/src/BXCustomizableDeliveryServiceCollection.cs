/*
 * Typed entity collection of customizable delivery services, built on the data layer's generic
 * collection.
 */
using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	public class BXCustomizableDeliveryServiceCollection : BXEntityCollection<BXCustomizableDeliveryService, BXCustomizableDeliveryServiceCollection, BXCustomizableDeliveryService.Scheme>
	{
	}
}
