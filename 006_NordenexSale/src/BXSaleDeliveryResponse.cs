using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Nordenex.Sale
{
	/// <summary>
	/// Result of a delivery calculation: the variants found and the errors met, as flags.
	/// </summary>
	public class BXSaleDeliveryResponse
	{
		private List<BXSaleDeliveryVariant> variants = new List<BXSaleDeliveryVariant>();

		public BXSaleDeliveryResponse(BXSaleDeliveryRequest request)
		{
		}

		public BXSaleDeliveryResponseError Error { get; set; }

		public ReadOnlyCollection<BXSaleDeliveryVariant> Variants
		{
			get { return this.variants.AsReadOnly(); }
		}

		public void AddVariant(BXSaleDeliveryVariant variant)
		{
			this.variants.Add(variant);
		}
	}
}
