using System.Web.UI;

using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// это конвертер, конвертирует id панели таблицы в контрол этой панели 
	/// </summary>
	internal class BXMultiActionMenuToolbarTC : ControlIDConverter
	{
		/// <summary>
		/// Limits the design-time ID list to BXMultiActionMenuToolbar controls.
		/// </summary>
		protected override bool FilterControl(Control control)
		{
			return control is BXMultiActionMenuToolbar;
		}
	}
}
