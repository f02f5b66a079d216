/*
 * Plain data holder for a cart property: the id of the resolver that supplies it, its name, and
 * its labels for the cart and for parameters.
 */
namespace Nordenex.Sale.SaleCart
{
	public class BXSaleCartPropertyInfo
	{
		#region ResolverId
		string resolverId = null;
		public string ResolverId { get { return resolverId; } set { this.resolverId = value; } }
		#endregion

		#region Name
		string name = null;
		public string Name { get { return name; } set { this.name = value; } }
		#endregion

		#region CartLabel
		string cartLabel = null;
		public string CartLabel { get { return cartLabel; } set { this.cartLabel = value; } }
		#endregion

		#region ParamLabel
		string paramLabel = null;
		public string ParamLabel { get { return paramLabel; } set { this.paramLabel = value; } }
		#endregion

		#region public BXSaleCartPropertyInfo(...)
		/// <summary>
		/// The arguments are stored as given, with no checks, so any of them may be null; their
		/// order is resolverId, name, cartLabel, paramLabel.
		/// </summary>
		public BXSaleCartPropertyInfo(string resolverId, string name, string cartLabel, string paramLabel)
		{
			this.cartLabel = cartLabel;
			this.paramLabel = paramLabel;
			this.name = name;
			this.resolverId = resolverId;
		}
		#endregion
	}
}
