/*
 * Describes one public panel button: caption, hints, size, icon, click script, sort key and an
 * optional popup menu. String setters turn null into empty, and the popup is built only on first
 * read of Popup. Clone copies every field, including a cloned popup.
 */
using System;

namespace Nordenex.UI.Hermitage
{
	public class BXHermitagePublicPanelMenuInfo : ICloneable
	{
		public BXHermitagePublicPanelMenuInfo()
		{
		}

		public BXHermitagePublicPanelMenuInfo(string id, string caption)
		{
			this.Id = id;
			this.Caption = caption;
		}

		private string id = string.Empty;
		public string Id
		{
			get { return this.id; }
			set { this.id = value ?? string.Empty; }
		}

		private string caption = string.Empty;
		public string Caption
		{
			get { return this.caption; }
			set { this.caption = value ?? string.Empty; }
		}

		private string hintTitle = string.Empty;
		public string HintTitle
		{
			get { return this.hintTitle; }
			set { this.hintTitle = value ?? string.Empty; }
		}

		private string hint = string.Empty;
		public string Hint
		{
			get { return this.hint; }
			set { this.hint = value ?? string.Empty; }
		}

		private string popupHint = string.Empty;
		public string PopupHint
		{
			get { return this.popupHint; }
			set { this.popupHint = value ?? string.Empty; }
		}

		private BXHermitagePublicPanelMenuSize size;
		public BXHermitagePublicPanelMenuSize Size
		{
			get { return this.size; }
			set { this.size = value; }
		}

		private string iconCssClass = string.Empty;
		public string IconCssClass
		{
			get { return this.iconCssClass; }
			set { this.iconCssClass = value ?? string.Empty; }
		}

		private string clientClickScript = string.Empty;
		public string ClientClickScript
		{
			get { return this.clientClickScript; }
			// Unlike the other strings, the script is trimmed, so "  go();  " is stored as "go();"
			// and whitespace-only input becomes empty.
			set { this.clientClickScript = (!string.IsNullOrEmpty(value)) ? value.Trim() : string.Empty; }
		}

		private int sort;
		public int Sort
		{
			get { return this.sort; }
			set { this.sort = value; }
		}

		/// <summary>
		/// Starts as true for a new menu, and Clone carries the current value over.
		/// </summary>
		private bool influencePublicPanelVisibility = true;
		public bool InfluencePublicPanelVisibility
		{
			get { return this.influencePublicPanelVisibility; }
			set { this.influencePublicPanelVisibility = value; }
		}

		BXHermitagePopupMenuInfo popup;
		/// <summary>
		/// Reading Popup creates an empty popup. GetPopupDefaultIndex and GetPopupDefaultItem read
		/// the field instead, so they leave it null when no popup exists.
		/// </summary>
		public BXHermitagePopupMenuInfo Popup
		{
			get
			{
				if (this.popup == null)
					this.popup = new BXHermitagePopupMenuInfo();
				return this.popup;
			}
		}

		/// <summary>
		/// Returns the position of the first entry marked as default, or -1 when there is no popup
		/// or no default entry. Any later default entries are ignored.
		/// </summary>
		public int GetPopupDefaultIndex()
		{
			if (this.popup == null)
				return -1;
			for (int i = 0; i < this.popup.ItemCount; i++)
			{
				// An entry of another item type is skipped here, as in GetPopupDefaultItem.
				var item = (this.popup.Items[i] as BXHermitagePopupMenuItem);
				if (item != null && item.IsDefault)
					return i;
			}
			return -1;
		}

		public BXHermitagePopupMenuItem GetPopupDefaultItem()
		{
			if (this.popup == null)
				return null;
			for (int i = 0; i < this.popup.ItemCount; i++)
			{
				var item = (this.popup.Items[i] as BXHermitagePopupMenuItem);
				if (item != null && item.IsDefault)
					return item;
			}
			return null;
		}

		public object Clone()
		{
			var info = new BXHermitagePublicPanelMenuInfo();
			info.id = this.id;
			info.caption = this.caption;
			info.hintTitle = this.hintTitle;
			info.hint = this.hint;
			info.popupHint = this.popupHint;
			info.size = this.size;
			info.iconCssClass = this.iconCssClass;
			info.clientClickScript = this.clientClickScript;
			info.sort = this.sort;
			info.influencePublicPanelVisibility = this.influencePublicPanelVisibility;
			// The popup is cloned rather than shared, so changing the copy's popup leaves this one
			// intact. A popup that was never created stays null in the copy.
			if (this.popup != null)
				info.popup = (BXHermitagePopupMenuInfo)this.popup.Clone();
			return info;
		}
	}
}
