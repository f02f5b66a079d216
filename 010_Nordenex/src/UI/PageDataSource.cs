/*
 * Data source control with a single view named "DefaultView", matched case-insensitively. The view
 * is an InterfacedDataView tied to the page, created on first request and then reused.
 * MarkAsChanged raises DataSourceChanged so that bound controls fetch their data again.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	[ToolboxData("<{0}:PageDataSource runat=server></{0}:PageDataSource>")]
	public class PageDataSource : DataSourceControl
	{
		private static readonly List<string> viewNames = new List<string> { "DefaultView" };
		private InterfacedDataView view = null;

		protected override DataSourceView GetView(string viewName)
		{
			// Any other name, or null, throws ArgumentException.
			if ((viewName == null) || !viewName.Equals("DefaultView", System.StringComparison.InvariantCultureIgnoreCase))
				throw new System.ArgumentException("Illegal viewName. Must be \"DefaultView\"", "viewName");

			if (this.view == null)
			{
				this.view = new InterfacedDataView(this, "DefaultView", this.Page);
			}
			return this.view;
		}

		protected override ICollection GetViewNames()
		{
			return base.GetViewNames();
		}

		public void MarkAsChanged()
		{
			RaiseDataSourceChangedEvent(System.EventArgs.Empty);
		}//MarkAsChanged()
	}
}
