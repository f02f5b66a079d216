using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Nordenex.UI
{
	/// <summary>
	/// Shown in the designer as an expandable sub-object, so UpdatePanelId is edited inline under
	/// the owning control's property.
	/// </summary>
	[TypeConverterAttribute(typeof(ExpandableObjectConverter))]
	public class AjaxReadyConfiguration
	{
		private string _updatePanelId;

		[NotifyParentPropertyAttribute(true)]  // here is the son property responsible for notification his father he had changed
		[TypeConverterAttribute(typeof(ControlIDConverter))]
		[CategoryAttribute("Ajax")]
		public virtual string UpdatePanelId
		{
			get { return _updatePanelId; }
			set { _updatePanelId = value; }
		}
	}
}
