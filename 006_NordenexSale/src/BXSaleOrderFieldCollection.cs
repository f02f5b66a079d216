using System;

namespace Nordenex.Sale
{
	/// <summary>
	/// Typed collection of order fields that can also be searched by field code.
	/// </summary>
	public class BXSaleOrderFieldCollection :
		Nordenex.DataLayer.BXEntityCollection<Nordenex.Sale.BXSaleOrderField, Nordenex.Sale.BXSaleOrderFieldCollection, Nordenex.Sale.BXSaleOrderField.Scheme>
	{
		/// <summary>
		/// The field with the given code, or null when there is none.
		/// </summary>
		public BXSaleOrderField this[string code]
		{
			get { return Find(delegate(BXSaleOrderField x) { return string.Equals(x.Code, code, StringComparison.Ordinal); }); }
		}
	}
}
