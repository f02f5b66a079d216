using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Nordenex.Services.Text;

namespace Nordenex
{
	/// <summary>
	/// Custom type "Nordenex.System.Enumeration": one (or, for a multiple field, several) of the
	/// field's BXCustomFieldEnum items, stored as the item's id in an int column.
	/// </summary>
	public class BXCustomTypeEnumeration : BXCustomType
	{
		public override string TypeName
		{
			get { return "Nordenex.System.Enumeration"; }
		}

		public override SqlDbType DbType
		{
			get { return SqlDbType.Int; }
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
		/// The field's items with their raw text.
		/// </summary>
		private static BXCustomFieldEnumCollection GetItems(BXCustomField field)
		{
			return BXCustomFieldEnum.GetList(field.Id, field.FieldType, BXTextEncoder.EmptyTextEncoder);
		}

		/// <summary>
		/// A list box: a multiple field selects several items; a single one can also select none.
		/// </summary>
		private sealed class PublicEdit : BXCustomTypePublicEdit
		{
			private BXCustomType type;
			private List<int> selected = new List<int>();
			private bool loaded;

			public PublicEdit(BXCustomType type)
			{
				this.type = type;
			}

			/// <summary>
			/// With no property at all, the items marked Default are selected.
			/// </summary>
			public override void Load(BXCustomProperty property)
			{
				loaded = property != null;
				selected.Clear();
				if (property != null)
					selected.AddRange(property.GetValuesAsInt32());
			}

			public override void Render(string uniqueId, string clientId, HtmlTextWriter writer)
			{
				writer.Write(
					"<select name=\"{0}\" id=\"{1}\" class=\"custom-field-list\"{2}>",
					HttpUtility.HtmlAttributeEncode(uniqueId),
					HttpUtility.HtmlAttributeEncode(clientId),
					Field.Multiple ? " multiple=\"multiple\" size=\"5\"" : String.Empty);
				if (!Field.Multiple)
					writer.Write("<option value=\"\"></option>");
				foreach (BXCustomFieldEnum item in GetItems(Field))
				{
					bool isSelected = loaded ? selected.Contains(item.Id) : item.Default;
					writer.Write(
						"<option value=\"{0}\"{1}>{2}</option>",
						item.Id,
						isSelected ? " selected=\"selected\"" : String.Empty,
						HttpUtility.HtmlEncode(item.Value));
				}
				writer.Write("</select>");
			}

			public override void DoSave(string uniqueId, BXCustomPropertyCollection storage, ICollection<string> errors)
			{
				List<object> ids = new List<object>();
				string[] posted = HttpContext.Current.Request.Form.GetValues(uniqueId);
				if (posted != null)
				{
					foreach (string text in posted)
					{
						int id;
						if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
							ids.Add(id);
					}
				}
				storage[Field.Name] = new BXCustomProperty(
					Field.Name,
					Field.Id,
					type.DbType,
					Field.Multiple,
					Field.Multiple ? (object)ids : (ids.Count > 0 ? ids[0] : null),
					type.IsFile);
			}
		}

		/// <summary>
		/// Shows the item's text; an id with no item shows as the number.
		/// </summary>
		private sealed class PublicView : BXCustomTypeTextPublicView
		{
			private BXCustomFieldEnumCollection items;

			protected override string FormatValue(object value)
			{
				if (items == null)
					items = GetItems(Field);
				int id = Convert.ToInt32(value, CultureInfo.InvariantCulture);
				BXCustomFieldEnum item = items.Find(x => x.Id == id);
				return item != null ? item.Value : id.ToString(CultureInfo.InvariantCulture);
			}
		}
	}
}
