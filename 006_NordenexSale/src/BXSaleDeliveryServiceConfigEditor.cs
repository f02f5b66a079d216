namespace Nordenex.Sale
{
	/// <summary>
	/// Editor of a delivery service config in the admin pages: the config it edits and the client
	/// script that builds the editor.
	/// </summary>
	public abstract class BXSaleDeliveryServiceConfigEditor
	{
		public abstract BXSaleDeliveryServiceConfig Config { get; set; }

		public abstract string GetClientSideConstructionScript();

		public abstract string[] GetClientSideFilePaths();
	}
}
