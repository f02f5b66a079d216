namespace Nordenex.Sale
{
	/// <summary>
	/// Name and description of an order status in one language.
	/// </summary>
	public class BXSaleOrderStatusLocalizationInfo
	{
		private string name = string.Empty;
		private string description = string.Empty;

		public BXSaleOrderStatusLocalizationInfo(string name, string description)
		{
			this.Name = name;
			this.Description = description;
		}

		/// <summary>
		/// Null is stored as an empty string.
		/// </summary>
		public string Name
		{
			get { return this.name; }
			set { this.name = value ?? string.Empty; }
		}

		public string Description
		{
			get { return this.description; }
			set { this.description = value ?? string.Empty; }
		}
	}
}
