using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Nordenex.Services;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.Boolean": yes or no, kept in a bit column and edited with one
	/// check box (its "view" setting, CFView.Field).
	/// </summary>
	public class BXCustomTypeBoolean : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.Boolean"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.Bit; }
		}

		public override BXCustomTypePublicEdit CreatePublicEditor()
		{
			return new PublicEdit(this);
		}

		public override BXCustomTypePublicView CreatePublicView()
		{
			return new PublicView();
		}

		/// <summary>
		/// Reads a stored value: a bool, a number (non-zero is yes) or the text of one ("True",
		/// "1", as kept in the text column of multiple values).
		/// </summary>
		internal static bool ToBoolean(object value)
		{
			if (value == null)
				return false;
			string text = value as string;
			if (text == null)
				return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
			bool result;
			return bool.TryParse(text, out result) ? result : text.Trim() == "1";
		}

		private sealed class PublicEdit : BXCustomTypePublicEdit
		{
			private BXCustomType type;
			private bool value;

			public PublicEdit(BXCustomType type)
			{
				this.type = type;
			}

			public override void Load(BXCustomProperty property)
			{
				value = property != null && ToBoolean(property.Value);
			}

			public override void Render(string uniqueId, string clientId, HtmlTextWriter writer)
			{
				writer.Write(
					"<input type=\"checkbox\" name=\"{0}\" id=\"{1}\" value=\"Y\" class=\"bx-custom-field custom-field-bool-checkbox\"{2} />",
					HttpUtility.HtmlAttributeEncode(uniqueId),
					HttpUtility.HtmlAttributeEncode(clientId),
					value ? " checked=\"checked\"" : String.Empty);
			}

			/// <summary>
			/// An unchecked box is not posted, so a missing value means no.
			/// </summary>
			public override void DoSave(string uniqueId, BXCustomPropertyCollection storage, ICollection<string> errors)
			{
				string[] posted = HttpContext.Current.Request.Form.GetValues(uniqueId);
				value = posted != null && Array.IndexOf(posted, "Y") >= 0;
				storage[Field.Name] = new BXCustomProperty(Field.Name, Field.Id, type.DbType, Field.Multiple, value, type.IsFile);
			}
		}

		private sealed class PublicView : BXCustomTypeTextPublicView
		{
			protected override string FormatValue(object value)
			{
				return BXLoc.GetModuleMessage("main", ToBoolean(value) ? "Kernel.Yes" : "Kernel.No");
			}
		}
	}
}
