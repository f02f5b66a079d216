/*
 * Declares a control that renders no markup of its own and instead builds a client-side popup menu
 * in script. Nested markup entries fill Items. At PreRender the control includes the menu script
 * file and registers one script block. That block creates a PopupMenu object named after the
 * control's ClientID and passes it a JSON array made from each item's SerializeParameters.
 */
using System;
using System.Web.UI;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Nordenex.Services.Js;
using System.Collections.Generic;

namespace Nordenex.UI
{
	/// <summary>
	/// ParseChildren(true, "Items") makes the parser treat inner elements as entries of the Items
	/// property rather than as child controls; PersistChildren(false) keeps the designer consistent
	/// with that.
	/// </summary>
	[ParseChildren(true, "Items")]
	[PersistChildren(false)]
	public class BXPopupMenu : Control
	{
		#region Fields
		private string cssClass = "popupmenu";
		private Collection<BXPopupMenuBaseItem> items;
		#endregion

		#region Properties
		[Category("Appearance")]
		[DefaultValue("popupmenu")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[PersistenceModeAttribute(System.Web.UI.PersistenceMode.Attribute)]
		public string CssClass
		{
			get
			{
				return cssClass;
			}
			set
			{
				cssClass = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[PersistenceModeAttribute(PersistenceMode.InnerDefaultProperty)]
		[MergableProperty(false)]
		public Collection<BXPopupMenuBaseItem> Items
		{
			get
			{
				// Created lazily, so Items never returns null and markup parsing can add entries
				// straight away.
				if (items == null)
					items = new Collection<BXPopupMenuBaseItem>();
				return items;
			}
		}
		#endregion

		private void RegisterJavaScript()
		{
			BXPage.RegisterScriptInclude("~/nordenex/js/main/popup_menu_net.js");
			// The block is keyed by ClientID, so each menu instance registers once; the script
			// guard skips re-creation if the window variable already holds a menu; doubled braces
			// are literal braces for String.Format; for ClientID "m1" the block assigns window.m1
			// = new PopupMenu('m1', 1100) and then calls window.m1.SetItems([...]).
			ScriptManager.RegisterClientScriptBlock(Page, GetType(), ClientID,
				String.Format("if(typeof(window.{0}) == 'undefined' || window.{0} == null)"
					+ "{{ window.{0} = new PopupMenu('{0}', 1100);\n"
					+ "window.{0}.SetItems({1});\n"
					+ "}}",
					ClientID, BuildItemsArray()), true);
		}

		private string BuildItemsArray()
		{
			List<string> strItems = new List<string>();
			foreach (BXPopupMenuBaseItem item in Items)
			{
				strItems.Add(BXJSUtility.BuildJSON(item.SerializeParameters()));
			}
			// Builds a JavaScript array literal: no items gives "[]" and two items give
			// "[{...},{...}]".
			return "[" + String.Join(",", strItems.ToArray()) + "]";
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Registration happens in PreRender, after markup and page code have had the chance to
			// fill Items.
			RegisterJavaScript();
			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (DesignMode)
			{
				writer.Write(GetType().Name);
			}
		}
	}

}
