/*
 * Holds one preformatted string built from a string, int, DateTime or bool value and renders it
 * HTML-encoded, with empty text counting as empty. Each Init overload picks the format for its
 * type, and Render and IsEmpty read the text it leaves.
 */
using System;
using System.Web;
using System.Web.UI;
using Nordenex.DataTypes;
using Nordenex.Services;

namespace Nordenex.UI
{
	public sealed class BXTextFieldView: IBXFieldView<string>, IBXFieldView<int>, IBXFieldView<DateTime>, IBXFieldView<bool>
	{
		private string text;

		public void Init(string value, BXParamsBag<object> settings)
		{
			this.text = String.IsNullOrEmpty(value) ? String.Empty : value;
		}

		public void Init(int value, BXParamsBag<object> settings)
		{
			this.text = value.ToString();
		}

		public void Init(DateTime value, BXParamsBag<object> settings)
		{
			// DateTime.MinValue counts as no date and shows nothing.
			if (value == DateTime.MinValue)
			{
				this.text = String.Empty;
				return;
			}

			bool showTime = true;
			if (settings != null)
				showTime = settings.GetBool("showTime", showTime);

			// showTime (default true) chooses the general pattern "G" with time or the short date
			// pattern "d", both in the current culture.
			this.text = value.ToString(showTime ? "G" : "d");
		}

		public void Init(bool value, BXParamsBag<object> settings)
		{
			// Yes and No come from the main module's localized messages.
			this.text = value ? BXLoc.GetModuleMessage("main", "Kernel.Yes") : BXLoc.GetModuleMessage("main", "Kernel.No");
		}

		public string Render(string uniqueId)
		{
			return HttpUtility.HtmlEncode(this.text);
		}

		public void Render(string uniqueId, HtmlTextWriter writer)
		{
			if(String.IsNullOrEmpty(this.text))
			{
				return;
			}

			writer.WriteEncodedText(this.text);
		}

		public bool IsEmpty
		{
			get { return String.IsNullOrEmpty(this.text);}
		}
	}
}
