/*
 * Plain holder for one cart item property with name, title, display HTML and value, all starting
 * null and set through IBXSaleCartItemProperty without checks.
 */
using Nordenex.DataTypes;

namespace Nordenex.Sale.SaleCart
{
	public class BXSaleCartProductProperty : IBXSaleCartItemProperty
	{
		public string Name
		{
			get { return name; }
			set { name = value; }
		}

		public string DisplayHtml
		{
			get { return dispHtml; }
			set { dispHtml = value; }
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public object Value
		{
			get { return value; }
			set { this.value = value; }
		}

		private string name;
		private string title;
		private string dispHtml;
		private object value;

	}

}
