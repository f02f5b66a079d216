/*
 * Naming container into which a step's ContentTemplate is instantiated. Setting Step clears
 * earlier children and builds the template again. Rendering wraps the children in a div that
 * carries the control's client ID and is hidden with display:none unless the step is current.
 */
using System.Web.UI;

namespace Nordenex.UI
{
	public class BXPageAsDialogWizardStepContentTemplateContainer : Control, IDataItemContainer, INamingContainer
	{
	#region Fields

		/// <summary>
		/// DataItem returns this same object; both index properties are fixed at -1.
		/// </summary>
		private object mDataSource;
		private BXPageAsDialogWizardStep _step;

	#endregion

	#region Implementation of IDataItemContainer Members

		public object DataSource
		{
			get
			{
				return mDataSource;
			}

			set
			{
				mDataSource = value;
			}
		}

		public object DataItem
		{
			get
			{
				return mDataSource;
			}
		}

		public int DataItemIndex
		{
			get
			{
				return (-1);
			}
		}

		public int DisplayIndex
		{
			get
			{
				return (-1);
			}
		}

	#endregion

	#region Properties

		public BXPageAsDialogWizardStep Step
		{
			get
			{
				return _step;
			}
			set
			{
				// Assigning the same step again returns early, so the template is not instantiated
				// twice.
				if(_step == value)
					return;

				_step = value;
				if(Controls.Count > 0)
					Controls.Clear();

				ITemplate template = _step.ContentTemplate;
				if(template != null)
					template.InstantiateIn(this);
			}
		}

	#endregion

	#region Methods

		protected override void Render(HtmlTextWriter writer)
		{
			// Without a step nothing is written, not even the children.
			if(_step == null)
				return;

			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			// Steps that are not current are still rendered, only hidden, so their content stays
			// in the page.
			if(!_step.IsCurrent)
				writer.AddAttribute(HtmlTextWriterAttribute.Style, "display:none;");

			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			RenderChildren(writer);
			writer.RenderEndTag();
		}
	}
	#endregion
}
