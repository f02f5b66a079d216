/*
 * Describes the bill payment controller to the sale module: its type id, its localized display
 * name, the user control that renders it, and that it opens in a new window. For the client-side
 * editor it returns a script literal whose construct function passes its four arguments to
 * Nordenex.BillPaymentControllerEditor.create. It also lists three script files, with the shared
 * editor files ahead of the bill-specific one.
 */
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.Sale
{
	public class BXBillPaymentControllerInfo : BXSalePaymentControllerInfo 
	{
		public static string GetControllerTypeId() { return "Nordenex.Sale.Bill"; }

		public override string DisplayName { get { return BXSaleModule.GetMessage("BillPaymentController.DisplayName", false); } }
		public override string ControllerTypeId { get { return BXBillPaymentControllerInfo.GetControllerTypeId(); } }
		public override bool OpenInNewWindow { get { return true; } }
		public override string ControllerFileVirtualPath { get { return "~/nordenex/controls/Sale/payment/bill.ascx"; } }

		public override string GetClientSideConstructionScript()
		{
			return
				"{ construct: function(customerTypeId, settings, container, anchor) { return Nordenex.BillPaymentControllerEditor.create(customerTypeId, settings, container, anchor); } }";
		}

		public override string[] GetClientSideFilePaths()
		{
			return new string[]
			{
				"~/nordenex/js/Sale/PaymentControllerEditor.js",
				"~/nordenex/js/Sale/PaymentControllerEditor.js.aspx",
				"~/nordenex/js/Sale/BillPaymentControllerEditor.js"
			};
		}
	}
}
