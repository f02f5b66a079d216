/*
 * Contract for a delivery service. It handles a delivery context, reports whether it is enabled
 * and available, creates its config and info, and describes variants.
 */
using Nordenex.Components;

namespace Nordenex.Sale
{
	public interface IBXSaleDeliveryService
	{
		void ProcessRequest(BXSaleDeliveryContext context);

		bool IsEnabled(BXSaleDeliveryContext context);

		bool IsAvailable(BXSaleDeliveryContext context);

		bool TryGetVariantDescription(string variantId, out string descr);
		BXSaleDeliveryServiceConfig CreateConfig();
		string Name { get; }
		string DisplayName { get; }
		string DescriptionHtml { get; }
		BXSaleDeliveryServiceInfo CreateInfo(BXSaleDeliveryContext context);
	}
}
