/*
 * Collects the payment variants for a request: AddVariant appends them in order, and Variants
 * gives a read-only view over that same list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Nordenex.Sale
{
	/// <summary>
	/// Payment variants offered for a payment request.
	/// </summary>
	public class BXSalePaymentResponse
	{
		private List<BXSalePaymentVariant> variants = new List<BXSalePaymentVariant>();

		public BXSalePaymentResponse(BXSalePaymentRequest request)
		{
		}

		public ReadOnlyCollection<BXSalePaymentVariant> Variants
		{
			get { return this.variants.AsReadOnly(); }
		}

		public void AddVariant(BXSalePaymentVariant variant)
		{
			this.variants.Add(variant);
		}
	}
}
