/*
 * Groups panel menu buttons into a section control that renders only when at least one child
 * button's ShouldRender is true. The info class carries an id, a sort order and a sort flag that
 * the section copies in its constructor. With the flag set, buttons render ordered by SortOrder
 * and then by caption; otherwise they render in the order they were added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Globalization;

using Nordenex.Services;
using Nordenex.UI;

namespace Nordenex.UI
{
	public class BXPublicPanelMenuSectionInfo
	{
		private string mID;
		private int mSortOrder;
		private bool mSortChildrenBeforeRender = false;

		public BXPublicPanelMenuSectionInfo(string id, int sortOrder)
		{
			mID = id;
			mSortOrder = sortOrder;
		}

		public BXPublicPanelMenuSectionInfo(string id, int sortOrder, bool sortChildrenBeforeRender)
			: this(id, sortOrder)
		{
			mSortChildrenBeforeRender = sortChildrenBeforeRender;
		}

		public string ID
		{
			get { return mID; }
		}

		public int SortOrder
		{
			get { return mSortOrder; }
		}

		public bool SortChildrenBeforeRender
		{
			get { return mSortChildrenBeforeRender; }
		}
	}

	public class BXPublicPanelMenuSection : Control
	{
		private string mName = String.Empty;
		private int mSortOrder;
		private bool mSortChildrenBeforeRender = false;

		public BXPublicPanelMenuSection()
		{
		}

		public BXPublicPanelMenuSection(BXPublicPanelMenuSectionInfo info)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			ID = info.ID;
			SortOrder = info.SortOrder;
			SortChildrenBeforeRender = info.SortChildrenBeforeRender;
		}

		public bool ShouldRender
		{
			get
			{
				if (Controls.Count == 0)
					return false;

				// Every child must be a BXPublicPanelMenu here, because the foreach casts each
				// one.
				foreach (BXPublicPanelMenu menu in Controls)
				{
					if (menu.ShouldRender)
						return true;
				}

				return false;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (ShouldRender)
				RenderChildren(writer);
		}

		/// <summary>
		/// Children that are not BXPublicPanelMenu are skipped through the "as" casts, and each
		/// remaining menu is checked for ShouldRender again before it renders.
		/// </summary>
		protected override void RenderChildren(HtmlTextWriter writer)
		{
			if (Controls.Count == 0)
				return;

			IList<BXPublicPanelMenu> menus = null;
			if (!SortChildrenBeforeRender)
			{
				menus = new List<BXPublicPanelMenu>();
				for (int i = 0; i < Controls.Count; i++)
				{
					BXPublicPanelMenu menu = Controls[i] as BXPublicPanelMenu;
					if (menu != null)
						menus.Add(menu);
				}
			}
			else
			{
				menus = GetMenus();
			}

			foreach (BXPublicPanelMenu menu in menus)
			{
				if (menu.ShouldRender)
					menu.RenderControl(writer);
			}
		}

		public string Name
		{
			get { return mName; }
			set { mName = value; }
		}

		public int SortOrder
		{
			get { return mSortOrder; }
			set { mSortOrder = value; }
		}

		public bool SortChildrenBeforeRender
		{
			get { return mSortChildrenBeforeRender; }
			set { mSortChildrenBeforeRender = value; }
		}

		public void Add(BXPublicPanelMenu item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			// Adding the same instance twice is ignored, so a button is never rendered twice.
			if (Controls.Contains(item))
				return;

			Controls.Add(item);
		}

		/// <summary>
		/// Returns the first child whose ID matches exactly, or null if none does; a null or empty
		/// id throws, and the matched child must be a BXPublicPanelMenu for the cast to succeed.
		/// </summary>
		public BXPublicPanelMenu FindByID(string id)
		{
			if (String.IsNullOrEmpty(id))
				throw new ArgumentException("Is not specified!", "id");

			BXPublicPanelMenu menu = null;
			foreach (Control child in Controls)
			{
				if (child.ID == id)
				{
					menu = (BXPublicPanelMenu)child;
					break;
				}
			}

			return menu;
		}

		public IList<BXPublicPanelMenu> GetMenus()
		{
			List<BXPublicPanelMenu> menus = new List<BXPublicPanelMenu>();
			foreach (Control child in Controls)
			{
				BXPublicPanelMenu menu = child as BXPublicPanelMenu;
				if (menu != null)
					menus.Add(menu);
			}

			// The list is new on each call, so sorting it never reorders the Controls collection.
			if (SortChildrenBeforeRender)
				menus.Sort(
					delegate(BXPublicPanelMenu x, BXPublicPanelMenu y)
					{
						if (x == null)
							return ((y == null) ? 0 : -1);

						if (y == null)
							return 1;

						if (x == null || y == null)
							throw new InvalidOperationException("BXPublicPanelMenu type is expected!");

						// Lower SortOrder comes first: 10 against 20 gives -10, so x precedes y.
						// Equal orders fall back to a case-sensitive invariant comparison of the
						// captions.
						int result = (x.SortOrder - y.SortOrder);
						if (result == 0)
							result = String.Compare(x.Caption, y.Caption, false, CultureInfo.InvariantCulture);

						return result;
					}
				);

			return menus;
		}
	}
}
