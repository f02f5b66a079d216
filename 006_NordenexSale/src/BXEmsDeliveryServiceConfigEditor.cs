namespace Nordenex.Sale
{
	/// <summary>
	/// Delivery config editor of the EMS service; its client side is built from the script below.
	/// </summary>
	public class BXEmsDeliveryServiceConfigEditor : BXSaleDeliveryServiceConfigEditor
	{
		#region Constructors

		public BXEmsDeliveryServiceConfigEditor(BXEmsDeliveryServiceConfig config)
		{
			this.config = config;
		}

		#endregion

		private BXEmsDeliveryServiceConfig config;

		/// <summary>
		/// Only a BXEmsDeliveryServiceConfig is accepted; any other config type throws
		/// InvalidCastException.
		/// </summary>
		public override BXSaleDeliveryServiceConfig Config
		{
			get { return this.config; }
			set { this.config = (BXEmsDeliveryServiceConfig)value; }
		}

		public override string GetClientSideConstructionScript()
		{
			return "{ construct: function(config, container) { " +
				"return Nordenex.EmsDeliveryServiceConfigEditor.create(config); } }";
		}

		public override string[] GetClientSideFilePaths()
		{
			return new string[]
			{
				"~/nordenex/js/Sale/BXEmsDeliveryServiceConfigEditor.js"
			};
		}
	}
}
