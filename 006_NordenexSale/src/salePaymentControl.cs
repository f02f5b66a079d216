/*
 * Holds the customer type of a payment request and describes the cash payment controller: its
 * display name from the module's messages, a fixed type id, and the virtual path of the control
 * that renders it.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data.SqlClient;

using Nordenex;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.Sale
{
	/// <summary>
	/// Represents a payment request.
	/// </summary>
	public class BXSalePaymentRequest
	{
		private int customerTypeId;

		/// <summary>
		/// Customer type id.
		/// </summary>
		public int CustomerTypeId
		{
			get { return this.customerTypeId; }
			// Negative values are clamped to 0, so setting -5 stores 0 while 3 stays 3.
			set { this.customerTypeId = (value >= 0) ? value : 0; }
		}
	}

	/// <summary>
	/// Provides information about cash payment controller.
	/// </summary>
	public class BXCashPaymentControllerInfo : BXSalePaymentControllerInfo
	{
		public static string GetControllerTypeId()
		{
			return "Nordenex.Sale.Cash";
		}

		public override string DisplayName
		{
			get { return BXSaleModule.GetMessage("CashPaymentController.DisplayName"); }
		}

		public override string ControllerTypeId
		{
			get { return GetControllerTypeId(); }
		}

		public override string ControllerFileVirtualPath
		{
			get { return "~/nordenex/controls/Sale/payment/cash.ascx"; }
		}
	}
}
