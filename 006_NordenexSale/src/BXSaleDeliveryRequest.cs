using Nordenex.Currency;
using Nordenex.Services.Location;

namespace Nordenex.Sale
{
	/// <summary>
	/// Input of a delivery calculation: where from, where to, what and how much.
	/// </summary>
	public class BXSaleDeliveryRequest
	{
		private BXLocation source;
		private BXLocation destination;
		private int weightInGrams;
		private decimal cost;

		/// <summary>
		/// Place of dispatch; created empty on first read.
		/// </summary>
		public BXLocation Source
		{
			get { return this.source ?? (this.source = new BXLocation()); }
			set { this.source = value; }
		}

		/// <summary>
		/// Place of delivery; created empty on first read.
		/// </summary>
		public BXLocation Destination
		{
			get { return this.destination ?? (this.destination = new BXLocation()); }
			set { this.destination = value; }
		}

		public BXSaleDeliveryCargoType CargoType { get; set; }

		/// <summary>
		/// Weight of the cargo; a negative value is stored as 0.
		/// </summary>
		public int WeightInGrams
		{
			get { return this.weightInGrams; }
			set { this.weightInGrams = value > 0 ? value : 0; }
		}

		/// <summary>
		/// Declared value of the cargo in <see cref="Currency"/>; a negative value is stored as 0.
		/// </summary>
		public decimal Cost
		{
			get { return this.cost; }
			set { this.cost = value > 0 ? value : 0; }
		}

		public BXCurrency Currency { get; set; }
	}
}
