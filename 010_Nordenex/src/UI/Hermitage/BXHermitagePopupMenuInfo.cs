using System;
using System.Collections.Generic;
using System.Text;

namespace Nordenex.UI.Hermitage
{
	/// <summary>
	/// Popup menu of a public panel button; serializes its entries to a JavaScript array literal.
	/// </summary>
	public class BXHermitagePopupMenuInfo : ICloneable
	{
		private string id = string.Empty;
		private List<BXHermitagePopupMenuBaseItem> items;

		public string Id
		{
			get { return this.id; }
			set { this.id = value ?? string.Empty; }
		}

		public IList<BXHermitagePopupMenuBaseItem> Items
		{
			get { return this.items ?? (this.items = new List<BXHermitagePopupMenuBaseItem>()); }
		}

		public int ItemCount
		{
			get { return (this.items == null) ? 0 : this.items.Count; }
		}

		public BXHermitagePopupMenuItem CreateItem()
		{
			BXHermitagePopupMenuItem item = new BXHermitagePopupMenuItem();
			this.Items.Add(item);
			return item;
		}

		public BXHermitagePopupMenuItemContainer CreateContainer()
		{
			BXHermitagePopupMenuItemContainer item = new BXHermitagePopupMenuItemContainer();
			this.Items.Add(item);
			return item;
		}

		/// <summary>
		/// Adds a separator with the given id unless the menu already holds one. A new separator
		/// takes the sort of the last entry, so sorting keeps it after the entries added before it.
		/// </summary>
		public BXHermitagePopupMenuSeparator EnsureSeparator(string id)
		{
			if (this.items != null)
				foreach (BXHermitagePopupMenuBaseItem item in this.items)
				{
					BXHermitagePopupMenuSeparator existing = item as BXHermitagePopupMenuSeparator;
					if (existing != null && string.Equals(existing.Id, id, StringComparison.Ordinal))
						return existing;
				}

			BXHermitagePopupMenuSeparator separator = new BXHermitagePopupMenuSeparator();
			separator.Id = id;
			if (this.items != null && this.items.Count > 0 && this.items[this.items.Count - 1] != null)
				separator.Sort = this.items[this.items.Count - 1].Sort;
			this.Items.Add(separator);
			return separator;
		}

		/// <summary>
		/// Orders the entries by Sort; entries with equal Sort keep the order they were added in.
		/// </summary>
		public void SortItems()
		{
			if (this.items == null || this.items.Count < 2)
				return;

			List<KeyValuePair<int, BXHermitagePopupMenuBaseItem>> list = new List<KeyValuePair<int, BXHermitagePopupMenuBaseItem>>(this.items.Count);
			for (int i = 0; i < this.items.Count; i++)
				list.Add(new KeyValuePair<int, BXHermitagePopupMenuBaseItem>(i, this.items[i]));

			list.Sort(delegate(KeyValuePair<int, BXHermitagePopupMenuBaseItem> x, KeyValuePair<int, BXHermitagePopupMenuBaseItem> y)
			{
				int xs = x.Value != null ? x.Value.Sort : 0;
				int ys = y.Value != null ? y.Value.Sort : 0;
				int result = xs.CompareTo(ys);
				return result != 0 ? result : x.Key.CompareTo(y.Key);
			});

			for (int i = 0; i < list.Count; i++)
				this.items[i] = list[i].Value;
		}

		public string ToJson()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("[");

			if (this.items != null)
			{
				int n = 0;
				for (int i = 0; i < this.items.Count; i++)
				{
					if (this.items[i] == null)
						continue;
					if (n > 0)
						sb.Append(",");
					sb.Append(this.items[i].ToJson());
					n++;
				}
			}

			sb.Append("]");
			return sb.ToString();
		}

		public object Clone()
		{
			BXHermitagePopupMenuInfo info = new BXHermitagePopupMenuInfo();
			info.id = this.id;

			if (this.items != null)
			{
				info.items = new List<BXHermitagePopupMenuBaseItem>(this.items.Count);
				foreach (BXHermitagePopupMenuBaseItem item in this.items)
					info.items.Add(item != null ? (BXHermitagePopupMenuBaseItem)item.Clone() : null);
			}

			return info;
		}
	}
}
