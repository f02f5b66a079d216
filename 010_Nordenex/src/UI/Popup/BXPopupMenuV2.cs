using System;
using System.Collections.Generic;
using System.Web.UI;
using Nordenex.Services.Js;

namespace Nordenex.UI.Popup
{
	/// <summary>
	/// Popup menu built in code. The items are child controls, so their postbacks reach them; the
	/// client object named after ClientID is created by popup_menu_net.js and opened with ShowMenu.
	/// </summary>
	[ParseChildren(true)]
	[PersistChildren(false)]
	public class BXPopupMenuV2 : Control
	{
		private List<BXPopupMenuBaseItem> items = new List<BXPopupMenuBaseItem>();

		/// <summary>
		/// Copy of the items in the order they were added.
		/// </summary>
		public BXPopupMenuBaseItem[] Items
		{
			get { return items.ToArray(); }
		}

		public int ItemCount
		{
			get { return items.Count; }
		}

		public void AddItem(BXPopupMenuBaseItem item)
		{
			if (item == null)
				throw new ArgumentNullException("item");

			items.Add(item);
			Controls.Add(item);
		}

		private string BuildItemsArray()
		{
			List<string> strItems = new List<string>();
			foreach (BXPopupMenuBaseItem item in items)
				strItems.Add(BXJSUtility.BuildJSON(item.SerializeParameters()));
			return "[" + String.Join(",", strItems.ToArray()) + "]";
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);

			BXPage.RegisterScriptInclude("~/nordenex/js/main/popup_menu_net.js");
			ScriptManager.RegisterClientScriptBlock(Page, GetType(), ClientID,
				String.Format("if(typeof(window.{0}) == 'undefined' || window.{0} == null)"
					+ "{{ window.{0} = new PopupMenu('{0}', 1100);\n"
					+ "window.{0}.SetItems({1});\n"
					+ "}}",
					ClientID, BuildItemsArray()), true);
		}

		/// <summary>
		/// The menu exists on the client only; the items render nothing themselves.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{
			if (DesignMode)
				writer.Write(GetType().Name);
		}
	}
}
