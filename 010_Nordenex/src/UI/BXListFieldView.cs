/*
 * Turns a stored string into display text by looking it up among list items supplied in the
 * settings bag, then writes that text HTML-encoded. Init must run before Render or IsEmpty, since
 * both read only the text Init stores.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.DataTypes;

namespace Nordenex.UI
{
	public sealed class BXListFieldView: IBXFieldView<string>
	{
		private IEnumerable<ListItem> items;
		private string displayText;

		private bool treatNullAsEmpty = true;
		private bool validateItems = true;

		public void Init(string value, BXParamsBag<object> settings)
		{
			if (settings != null)
			{
				// The flags and items change only when settings are given, so an Init call without
				// settings reuses the flags and items left by an earlier call.
				this.treatNullAsEmpty = settings.GetBool("treatNullAsEmpty", this.treatNullAsEmpty);
				this.validateItems = settings.GetBool("validateItems", this.validateItems);
				this.items = settings.Get<IEnumerable<ListItem>>("items");
			}

			// With treatNullAsEmpty on (the default), a null value becomes an empty string and is
			// still matched, so an item whose Value is empty can supply the display text.
			if (value == null && this.treatNullAsEmpty)
			{
				value = String.Empty;
			}

			if (value == null)
			{
				this.displayText = String.Empty;
				return;
			}

			bool valueIsValid = false;
			if (this.items != null)
			{
				foreach (ListItem li in this.items)
				{
					if (li.Value == value)
					{
						valueIsValid = true;
						this.displayText = li.Text;
						break;
					}
				}
			}

			// An unmatched value, including any value when no items were given, shows nothing
			// while validateItems is on (the default) and shows itself otherwise; for example,
			// value "7" with no item "7" gives "" or "7".
			if(!valueIsValid)
			{
				if (this.validateItems)
				{
					this.displayText = String.Empty;
				}
				else
				{
					this.displayText = value;
				}
			}
		}

		public string Render(string uniqueId)
		{
			if(!String.IsNullOrEmpty(this.displayText))
			{
				return HttpUtility.HtmlEncode(this.displayText);
			}
			return String.Empty;
		}

		public void Render(string uniqueId, HtmlTextWriter writer)
		{
			if(String.IsNullOrEmpty(this.displayText))
			{
				return;
			}

			writer.WriteEncodedText(this.displayText);
		}

		public bool IsEmpty
		{
			get { return String.IsNullOrEmpty(this.displayText);}
		}
	}
}
