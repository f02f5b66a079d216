/*
 * Submenu node that holds child menu items and serializes them as a nested MENU array. It can be
 * built from a BXPopupMenuItemContainer, converting sub-containers recursively and turning plain
 * items and separators into their counterparts here. The child list is created only on first
 * access through Items. ItemCount reads the count without creating the list. Clone copies the
 * child list by calling Clone on each child.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Nordenex.Services.Js;
using Nordenex.UI;

namespace Nordenex.UI.Hermitage
{
	public class BXHermitagePopupMenuItemContainer : BXHermitagePopupMenuBaseItem
	{
		private List<BXHermitagePopupMenuBaseItem> items;
		private string title = string.Empty;
		private string text = string.Empty;
		private string iconCssClass = string.Empty;
		private string script = string.Empty;

		public BXHermitagePopupMenuItemContainer() { }

		/// <summary>
		/// The type checks run in order, and the first one that matches wins. Sub-items of any
		/// other kind are left out of the converted menu.
		/// </summary>
		public BXHermitagePopupMenuItemContainer(BXPopupMenuItemContainer item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			this.Id = item.ID;
			this.Title = item.Title;
			this.Text = item.Text;
			this.IconCssClass = item.IconCssClass;
			this.ClientClickScript = string.Empty; // because can't be serialized into JSON.

			foreach (BXPopupMenuBaseItem subItem
				in item.Items)
			{
				BXPopupMenuItemContainer subContainer = subItem as BXPopupMenuItemContainer;
				if (subContainer != null)
				{
					this.Items.Add(new BXHermitagePopupMenuItemContainer(subContainer));
					continue;
				}

				BXPopupMenuItem subMenuItem = subItem as BXPopupMenuItem;
				if (subMenuItem != null)
				{
					this.Items.Add(new BXHermitagePopupMenuItem(subMenuItem));
					continue;
				}

				BXPopupMenuSeparator subSeparator = subItem as BXPopupMenuSeparator;
				if (subSeparator != null)
				{
					this.Items.Add(new BXHermitagePopupMenuSeparator());
					continue;
				}
			}
		}//ctor

		public override string Title
		{
			get { return this.title; }
			set { this.title = value; }
		}

		public override string Text
		{
			get { return this.text; }
			set { this.text = value ?? string.Empty; }
		}

		public string IconCssClass
		{
			get { return this.iconCssClass; }
			set { this.iconCssClass = value ?? string.Empty; }
		}

		public string ClientClickScript
		{
			get { return this.script; }
			set { this.script = value ?? string.Empty; }
		}

		/// <summary>
		/// Creates the list on first access, so reading Items makes ToJson and Clone treat the
		/// container as having a list.
		/// </summary>
		public IList<BXHermitagePopupMenuBaseItem> Items
		{
			get { return this.items ?? (this.items = new List<BXHermitagePopupMenuBaseItem>()); }
		}

		public int ItemCount
		{
			get { return (this.items == null) ? 0 : this.items.Count; }
		}

		/// <summary>
		/// Appends a blank item and returns it for the caller to fill in.
		/// </summary>
		public BXHermitagePopupMenuItem CreateItem()
		{
			BXHermitagePopupMenuItem item = new BXHermitagePopupMenuItem();
			this.Items.Add(item);
			return item;
		}//CreateItem()

		public BXHermitagePopupMenuSeparator CreateSeparator()
		{
			BXHermitagePopupMenuSeparator item = new BXHermitagePopupMenuSeparator();
			this.Items.Add(item);
			return item;
		}//CreateSeparator()

		/// <summary>
		/// TITLE and TEXT are always written. ICON and ACTION are written only when they are
		/// non-empty. MENU is written only when there is at least one child.
		/// </summary>
		public override string ToJson()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append("'TITLE':'").Append(BXJSUtility.Encode(this.title)).Append("'");
			sb.Append(", 'TEXT':'").Append(BXJSUtility.Encode(this.text)).Append("'");

			if (!string.IsNullOrEmpty(this.IconCssClass))
			{
				sb.Append(", 'ICON':'").Append(BXJSUtility.Encode(this.IconCssClass)).Append("'");
			}

			if (!string.IsNullOrEmpty(this.ClientClickScript))
			{
				sb.Append(", 'ACTION':'").Append(BXJSUtility.Encode(this.ClientClickScript)).Append("'");
			}

			if (this.items != null && this.items.Count > 0)
			{
				sb.Append(", 'MENU':[");

				// n counts the children written so far, so commas go only between them. For
				// example, children [A, null, B] give 'MENU':[A,B].
				int n = 0;
				for (int i = 0; i < this.items.Count; i++)
				{
					if (this.items[i] != null)
					{
						if (n > 0)
							sb.Append(",");
						sb.Append(this.items[i].ToJson());

						n++;
					}
				}//for

				sb.Append("]");
			}

			sb.Insert(0, "{");
			sb.Append("}");

			return sb.ToString();
		}//ToJson()

		public override object Clone()
		{
			BXHermitagePopupMenuItemContainer container = new BXHermitagePopupMenuItemContainer();
			container.title = this.title;
			container.text = this.text;
			container.iconCssClass = this.iconCssClass;
			container.script = this.script;

			// An empty or missing child list leaves the clone without a list.
			if (this.items != null && this.items.Count > 0)
			{
				container.items = new List<BXHermitagePopupMenuBaseItem>();
				foreach (BXHermitagePopupMenuBaseItem item
					in this.items)
				{
					container.items.Add((BXHermitagePopupMenuBaseItem)item.Clone());
				}//enum
			}

			return container;
		}//Clone()
	}
}
