/*
 * Holds the state of one delivery calculation: the site, whether restrictions are ignored, and a
 * request and response that are created on first access.
 */
namespace Nordenex.Sale
{
	public class BXSaleDeliveryContext
	{
		string siteId = null;
		/// <summary>
		/// Reading an unset value and assigning null both fall back to the current site's id.
		/// </summary>
		public string SiteId { get { return this.siteId ?? (this.siteId = BXSite.Current.Id); } set { this.siteId = value ?? BXSite.Current.Id; } }

		bool ignoreRestrictions = false;
		public bool IgnoreRestrictions { get { return this.ignoreRestrictions; } set { this.ignoreRestrictions = value; } }

		BXSaleDeliveryRequest request = null;
		public BXSaleDeliveryRequest Request { get { return this.request ?? (this.request = new BXSaleDeliveryRequest()); } }

		BXSaleDeliveryResponse response = null;
		/// <summary>
		/// The response is built around the same Request instance, creating that instance first if
		/// needed.
		/// </summary>
		public BXSaleDeliveryResponse Response { get { return this.response ?? (this.response = new BXSaleDeliveryResponse(this.Request)); } }
	}
}
