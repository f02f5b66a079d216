using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// <para>Коллекция описаний элементов &lt;head&gt; страницы. Дублирующие элементы игнорируются; порядок добавления сохраняется.</para>
	/// </summary>
	public class BXPageHeadItemsCollection
	{
		internal List<KeyValuePair<string, BXPageHeadItem>> items = new List<KeyValuePair<string, BXPageHeadItem>>();
		private Dictionary<string, BXPageHeadItem> keys = new Dictionary<string, BXPageHeadItem>(StringComparer.OrdinalIgnoreCase);

		public int Count
		{
			get { return this.items.Count; }
		}

		/// <summary>
		/// Returns false when an equal item is already there.
		/// </summary>
		public bool Add(BXPageHeadItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			string key = item.GetKey();
			if (this.keys.ContainsKey(key))
				return false;

			this.keys.Add(key, item);
			this.items.Add(new KeyValuePair<string, BXPageHeadItem>(key, item));
			return true;
		}

		public void AddStyleSheetLink(string url)
		{
			this.AddLink("stylesheet", "text/css", url);
		}

		/// <summary>
		/// Adds a &lt;link&gt;; type and attributes may be null.
		/// </summary>
		public void AddLink(string rel, string type, string href, params KeyValuePair<string, string>[] attributes)
		{
			BXPageHeadItem item = new BXPageHeadItem("link");
			item.AddAttribute("rel", rel);
			item.AddAttribute("type", type);
			item.AddAttribute("href", href);
			if (attributes != null)
				foreach (KeyValuePair<string, string> a in attributes)
					item.AddAttribute(a.Key, a.Value);
			this.Add(item);
		}

		public void Render(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			foreach (KeyValuePair<string, BXPageHeadItem> item in this.items)
				item.Value.Render(writer);
		}
	}
}
