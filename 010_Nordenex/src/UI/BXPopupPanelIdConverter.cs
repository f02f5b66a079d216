/*
 * Limits the control IDs this converter offers to those of BXPopupPanel controls.
 */
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	internal class BXPopupPanelIdConverter : ControlIDConverter
	{
		public BXPopupPanelIdConverter()
		{
		}

		protected override bool FilterControl(Control control)
		{
			return control is BXPopupPanel;
		}
	}
}
