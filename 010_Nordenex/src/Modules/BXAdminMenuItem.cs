/*
 * Holds one item of the admin menu: its id, title and url, the id of its parent item, extra urls,
 * a sort weight, display hints, icons and a collection of child items. An item names its parent
 * only by an id string, while Children is a separate list created empty with each item.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.Modules
{
	/// <summary>
	/// <para>Элемент меню административного раздела.</para>
	/// </summary>
	public class BXAdminMenuItem
	{
		#region Fields
		private string itemId;
		private string title;
		private string url;
		private string parentItem;
		private List<string> additionalUrls;
		/// <summary>
		/// Sort weight of the item; it is 0 when a constructor is not given one.
		/// </summary>
		private int sorting;
		private bool dynamic;
		private string moduleId;
		private string hint;
		private string icon;
		private string pageIcon;
		private string indexIcon;
		private bool regardAsHasChildren;
		/// <summary>
		/// Created together with the item and never replaced, so callers add children to this one
		/// instance.
		/// </summary>
		private BXAdminMenuItemCollection children = new BXAdminMenuItemCollection();
		#endregion

		#region Constructors
		/// <summary>
		/// The shorter constructors chain to the full one with no extra urls, sorting 0, not
		/// dynamic and no module id.
		/// </summary>
		public BXAdminMenuItem(string itemId, string title, string url, string parentItem)
			: this(itemId, title, url, parentItem, null, 0, false, null)
		{
		}

		public BXAdminMenuItem(string itemId, string title, string url, string parentItem, string[] additionalUrls)
			: this(itemId, title, url, parentItem, additionalUrls, 0, false, null)
		{
		}

		public BXAdminMenuItem(string itemId, string title, string url, string parentItem, string[] additionalUrls, int sorting)
			: this(itemId, title, url, parentItem, additionalUrls, sorting, false, null)
		{
		}

		/// <summary>
		/// A null list of additional urls gives an empty list, so items can add to it later.
		/// </summary>
		public BXAdminMenuItem(string itemId, string title, string url, string parentItem, string[] additionalUrls, int sorting, bool dynamic, string moduleId)
		{
			this.itemId = itemId;
			this.title = title;
			this.url = url;
			this.parentItem = parentItem;
			// The array is copied, so later changes to the caller's array do not reach the item,
			// and AdditionalUrls is never null after construction.
			this.additionalUrls = additionalUrls != null ? new List<string>(additionalUrls) : new List<string>();
			this.sorting = sorting;
			this.dynamic = dynamic;
			this.moduleId = moduleId;
		}
		#endregion

		#region Properties
		/// <summary>
		/// <para>Идентификатор элемента; уникален во всём меню.</para>
		/// </summary>
		public string ItemId
		{
			get { return itemId; }
			set { itemId = value; }
		}

		public string Title
		{
			get { return title; }
			set { title = value; }
		}

		public string Url
		{
			get { return url; }
			set { url = value; }
		}

		/// <summary>
		/// <para>Идентификатор родительского элемента; пустой у элементов верхнего уровня.</para>
		/// </summary>
		public string ParentItem
		{
			get { return parentItem; }
			set { parentItem = value; }
		}

		/// <summary>
		/// <para>Адреса страниц, при которых элемент также считается активным.</para>
		/// </summary>
		public List<string> AdditionalUrls
		{
			// There is no setter, so callers change this list in place instead of replacing it.
			get { return additionalUrls; }
		}

		public int Sorting
		{
			get { return sorting; }
			set { sorting = value; }
		}

		/// <summary>
		/// <para>Подменю элемента загружается по требованию.</para>
		/// </summary>
		public bool Dynamic
		{
			get { return dynamic; }
			set { dynamic = value; }
		}

		public bool RegardAsHasChildren
		{
			// Set separately from Children; nothing in this class ties it to the number of
			// children.
			get { return regardAsHasChildren; }
			set { regardAsHasChildren = value; }
		}

		public string ModuleId
		{
			get { return moduleId; }
			set { moduleId = value; }
		}

		public string Hint
		{
			get { return hint; }
			set { hint = value; }
		}

		public string Icon
		{
			get { return icon; }
			set { icon = value; }
		}

		public string PageIcon
		{
			get { return pageIcon; }
			set { pageIcon = value; }
		}

		public string IndexIcon
		{
			get { return indexIcon; }
			set { indexIcon = value; }
		}

		public BXAdminMenuItemCollection Children
		{
			get { return children; }
		}
		#endregion
	}
}
