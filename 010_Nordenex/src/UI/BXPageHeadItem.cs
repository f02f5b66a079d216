using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Описание элемента &lt;head&gt; страницы: имя тега и его атрибуты.</para>
	/// </summary>
	public class BXPageHeadItem
	{
		private string tag;
		private List<KeyValuePair<string, string>> attributes = new List<KeyValuePair<string, string>>();

		public BXPageHeadItem(string tag)
		{
			if (string.IsNullOrEmpty(tag))
				throw new ArgumentException("Is not defined!", "tag");
			this.tag = tag;
		}

		/// <summary>
		/// Null values are skipped.
		/// </summary>
		public void AddAttribute(string name, string value)
		{
			if (value == null)
				return;
			this.attributes.Add(new KeyValuePair<string, string>(name, value));
		}

		/// <summary>
		/// Key that tells duplicates apart: the tag with all its attributes.
		/// </summary>
		public string GetKey()
		{
			StringBuilder sb = new StringBuilder(this.tag.ToLowerInvariant());
			foreach (KeyValuePair<string, string> a in this.attributes)
				sb.Append('|').Append(a.Key.ToLowerInvariant()).Append('=').Append(a.Value);
			return sb.ToString();
		}

		/// <summary>
		/// Object read by the client function bxPageAddHeadItems: { tag: '...', attributes: { ... } }.
		/// </summary>
		public string ToJson()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{ 'tag':'").Append(BXJSUtility.Encode(this.tag)).Append("', 'attributes':{ ");
			for (int i = 0; i < this.attributes.Count; i++)
			{
				if (i > 0)
					sb.Append(", ");
				sb.Append('\'').Append(BXJSUtility.Encode(this.attributes[i].Key)).Append("':'").Append(BXJSUtility.Encode(this.attributes[i].Value)).Append('\'');
			}
			sb.Append(" } }");
			return sb.ToString();
		}

		public void Render(HtmlTextWriter writer)
		{
			foreach (KeyValuePair<string, string> a in this.attributes)
				writer.AddAttribute(a.Key, a.Value);
			writer.RenderBeginTag(this.tag);
			writer.RenderEndTag();
			writer.WriteLine();
		}
	}
}
