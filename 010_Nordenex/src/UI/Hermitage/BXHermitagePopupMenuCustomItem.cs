/*
 * Popup menu item whose JSON object has a DEFAULT flag, optional TITLE and TEXT, and any named
 * parameters the caller sets. The parameter dictionary is created only on the first SetParameter
 * call, and reading it before then returns false. Clone copies the fields and the dictionary
 * entries. The parameter values themselves are shared with the original.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Nordenex;
using Nordenex.Services.Js;

namespace Nordenex.UI.Hermitage
{
	public class BXHermitagePopupMenuCustomItem : BXHermitagePopupMenuBaseItem
	{
		private string title = string.Empty;
		private string text = string.Empty;
		private Dictionary<string, object> parameters;
		private bool isDefault;

		public bool TryGetParameter(string name, out object obj)
		{
			obj = null;
			if (this.parameters == null)
				return false;

			return this.parameters.TryGetValue(name, out obj);
		}

		public void SetParameter(string name, object obj)
		{
			if (this.parameters == null)
				this.parameters = new Dictionary<string, object>();

			this.parameters[name] = obj;
		}//SetParameter()

		public override string Title
		{
			get { return this.title; }
			// Null becomes an empty string, so ToJson only needs to check for emptiness.
			set { this.title = value ?? string.Empty; }
		}

		public override string Text
		{
			get { return this.text; }
			set { this.text = value ?? string.Empty; }
		}

		public bool IsDefault
		{
			get { return this.isDefault; }
			set { this.isDefault = value; }
		}

		/// <summary>
		/// For example, IsDefault true with Title "Edit" gives {'DEFAULT':true, 'TITLE':'Edit'},
		/// because "True" is lowercased. Parameters with an empty key or a null value are skipped.
		/// A parameter that is itself a menu item is written from its own ToJson instead of
		/// ToString. Braces are added last around the built body.
		/// </summary>
		public override string ToJson()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("'DEFAULT':").Append(this.isDefault.ToString().ToLowerInvariant());

			if (!string.IsNullOrEmpty(this.title))
			{
				sb.Append(", 'TITLE':'").Append(BXJSUtility.Encode(this.title)).Append("'");
			}

			if (!string.IsNullOrEmpty(this.text))
			{
				sb.Append(", 'TEXT':'").Append(BXJSUtility.Encode(this.text)).Append("'");
			}

			if (this.parameters != null && this.parameters.Count > 0)
			{
				foreach (KeyValuePair<string, object> param
					in this.parameters)
				{
					if ((!string.IsNullOrEmpty(param.Key))
						&& (param.Value != null))
					{
						sb.Append(", '").Append(BXJSUtility.Encode(param.Key)).Append("':");

						BXHermitagePopupMenuBaseItem item = param.Value as BXHermitagePopupMenuBaseItem;
						if (item != null)
						{
							sb.Append(BXJSUtility.Encode(item.ToJson()));
						}
						else
						{
							sb.Append("'").Append(BXJSUtility.Encode(param.Value.ToString())).Append("'");
						}
					}
				}//enum
			}//if

			sb.Insert(0, "{");
			sb.Append("}");

			return sb.ToString();
		}

		public override object Clone()
		{
			BXHermitagePopupMenuCustomItem item = new BXHermitagePopupMenuCustomItem();
			item.title = this.title;
			item.text = this.text;
			item.isDefault = this.isDefault;

			// A new dictionary is built from the same keys and values, so adding to the clone's
			// parameters leaves the original unchanged.
			if (this.parameters != null)
				item.parameters = new Dictionary<string, object>(this.parameters);

			return item;
		}//Clone()
	}
}
