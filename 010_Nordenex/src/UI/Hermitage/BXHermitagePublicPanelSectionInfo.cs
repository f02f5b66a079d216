/*
 * Groups public panel menus into one section with an id, name and sort key. The menus live in a
 * lazily created list. SortMenus orders them by Sort, and GetLayout reports whether their sizes
 * are all Large, all Small or mixed. SplitByLayout cuts them into consecutive runs of one size,
 * and Clone copies the section together with clones of its menus.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.UI.Hermitage
{
	public class BXHermitagePublicPanelSectionInfo : ICloneable
	{
		public BXHermitagePublicPanelSectionInfo()
		{
		}

		public BXHermitagePublicPanelSectionInfo(string id)
		{
			this.Id = id;
		}

		public BXHermitagePublicPanelSectionInfo(string id, string name, int sort)
		{
			this.Id = id;
			this.Name = name;
			this.Sort = sort;
		}

		private string id = string.Empty;
		public string Id
		{
			get { return this.id; }
			set { this.id = value ?? string.Empty; }
		}

		private string name = string.Empty;
		public string Name
		{
			get { return this.name; }
			set { this.name = value ?? string.Empty; }
		}

		private int sort = 0;
		public int Sort
		{
			get { return this.sort; }
			set { this.sort = value; }
		}

		private List<BXHermitagePublicPanelMenuInfo> menus;
		public IList<BXHermitagePublicPanelMenuInfo> Menus
		{
			get
			{
				if (this.menus == null)
					this.menus = new List<BXHermitagePublicPanelMenuInfo>();
				return this.menus;
			}
		}

		/// <summary>
		/// Checks the field, so asking does not create the list the way reading Menus would.
		/// </summary>
		public bool HasMenus()
		{
			return (this.menus != null && this.menus.Count > 0);
		}

		public BXHermitagePublicPanelMenuInfo GetMenuById(string id)
		{
			if (this.menus == null || this.menus.Count == 0)
				return null;
			int result = this.menus.FindIndex(delegate(BXHermitagePublicPanelMenuInfo x) { return String.Equals(x.Id, id, StringComparison.Ordinal); });
			if (result < 0)
				return null;
			return this.menus[result];
		}

		public void SortMenus()
		{
			if (this.menus == null || this.menus.Count == 0)
				return;
			// Orders menus by ascending Sort; for example, 300, 100, 200 becomes 100, 200, 300.
			this.menus.Sort(delegate(BXHermitagePublicPanelMenuInfo x, BXHermitagePublicPanelMenuInfo y) { return (x.Sort - y.Sort); });
		}

		/// <summary>
		/// The first menu sets Horizontal if it is Large and Vertical otherwise. The first later
		/// menu that disagrees turns the result into Mixed and ends the scan. Example: Large, Large
		/// gives Horizontal; Small, Large gives Mixed; no menus gives Undefined.
		/// </summary>
		public BXHermitagePublicPanelSectionLayout GetLayout()
		{
			if (this.menus == null || this.menus.Count == 0)
				return BXHermitagePublicPanelSectionLayout.Undefined;
			var result = (this.menus[0].Size == BXHermitagePublicPanelMenuSize.Large) ? BXHermitagePublicPanelSectionLayout.Horizontal : BXHermitagePublicPanelSectionLayout.Vertical;
			for (int i = 1; i < this.menus.Count; i++)
			{
				BXHermitagePublicPanelMenuSize size = this.Menus[i].Size;
				if ((size == BXHermitagePublicPanelMenuSize.Large && result == BXHermitagePublicPanelSectionLayout.Horizontal) ||
					(size == BXHermitagePublicPanelMenuSize.Small && result == BXHermitagePublicPanelSectionLayout.Vertical))
					continue;
				result = BXHermitagePublicPanelSectionLayout.Mixed;
				break;
			}
			return result;
		}

		/// <summary>
		/// Cuts the menus into runs of matching size without reordering them. Each run gets the
		/// section id plus a suffix, and Sort plus its position. Example with Id "Create", Sort 100
		/// and sizes Large, Large, Small, Large: Create_0 at 100 holds two menus, Create_1 at 101
		/// holds one and Create_2 at 102 holds one. The menu objects are shared with this section,
		/// not cloned.
		/// </summary>
		public BXHermitagePublicPanelSectionInfo[] SplitByLayout()
		{
			if (this.menus == null || this.menus.Count == 0)
				return new BXHermitagePublicPanelSectionInfo[0];
			var parts = new List<BXHermitagePublicPanelSectionInfo>();
			var layout = (this.menus[0].Size == BXHermitagePublicPanelMenuSize.Large) ? BXHermitagePublicPanelSectionLayout.Horizontal : BXHermitagePublicPanelSectionLayout.Vertical;
			var section = new BXHermitagePublicPanelSectionInfo(this.Id + "_0", this.Name, this.Sort);
			section.Menus.Add(this.menus[0]);
			parts.Add(section);
			for (int i = 1; i < this.Menus.Count; i++)
			{
				var menu = this.Menus[i];
				var size = menu.Size;
				if ((size == BXHermitagePublicPanelMenuSize.Large && layout == BXHermitagePublicPanelSectionLayout.Horizontal) ||
					(size == BXHermitagePublicPanelMenuSize.Small && layout == BXHermitagePublicPanelSectionLayout.Vertical))
				{
					section.Menus.Add(menu);
				}
				else
				{
					layout = (size == BXHermitagePublicPanelMenuSize.Large) ? BXHermitagePublicPanelSectionLayout.Horizontal : BXHermitagePublicPanelSectionLayout.Vertical;
					section = new BXHermitagePublicPanelSectionInfo(this.Id + "_" + parts.Count.ToString(), this.Name, this.Sort + parts.Count);
					section.Menus.Add(menu);
					parts.Add(section);
				}
			}
			return parts.ToArray();
		}

		public void Clear()
		{
			if (this.menus != null && this.menus.Count > 0)
				this.menus.Clear();
		}

		/// <summary>
		/// Copies the menu list only when it has entries. An empty source gives a copy whose list
		/// is created later, on first read of Menus.
		/// </summary>
		public object Clone()
		{
			var section = new BXHermitagePublicPanelSectionInfo();
			section.id = this.Id;
			section.name = this.name;
			section.sort = this.sort;
			if (this.menus != null && this.menus.Count > 0)
			{
				section.menus = new List<BXHermitagePublicPanelMenuInfo>();
				foreach (var menu in this.menus)
					section.menus.Add((BXHermitagePublicPanelMenuInfo)menu.Clone());
			}
			return section;
		}
	}
}
