/*
 * Renders the in-page editing toolbar for an included component as a script block that builds a
 * client-side BX.CMenuOpener menu. ConstructMenu, wired as an event handler, fills four lazily
 * created menu lists. A component whose Component.Component is null fills its own lists, while any
 * other component pushes its entries into the child lists of its root component's toolbar.
 * RenderControl writes output only for a toolbar whose Component.Component is null, so that
 * toolbar shows its own entries together with all collected child entries. ComponentGuid hashes
 * the page path and client ID into a key used to load saved menu pin, transform and position
 * options from the user profile.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.UI;
using Nordenex.Configuration;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI.Hermitage;

namespace Nordenex.UI
{
	internal class BXHermitageComponentToolbar : Control
	{
		private IncludeComponent includeComponent;
		/// <summary>
		/// RenderControl reads these backing fields directly, so a list whose property was never
		/// touched stays null and is simply skipped during output.
		/// </summary>
		private List<BXHermitagePopupMenuBaseItem> componentSettingsMenu;
		private List<BXHermitagePopupMenuBaseItem> childComponentSettingsMenu;
		private List<BXHermitagePopupMenuBaseItem> componentContentMenu;
		private List<BXHermitagePopupMenuBaseItem> childComponentContentMenu;
		private string componentGuid;

		public BXHermitageComponentToolbar(IncludeComponent includeComponent)
		{
			// Both the include wrapper and its Component are required up front, so the menu
			// builders and RenderControl can dereference them without further checks.
			if (includeComponent == null)
				throw new ArgumentNullException("includeComponent");

			this.includeComponent = includeComponent;

			if (this.includeComponent.Component == null)
				throw new InvalidOperationException("Could not find component!");
		}


		#region Properties

		/// <summary>
		/// Gets the include component.
		/// </summary>
		/// <value>The include component.</value>
		public IncludeComponent IncludeComponent
		{
			get { return includeComponent; }
		}

		/// <summary>
		/// Gets the component.
		/// </summary>
		/// <value>The component.</value>
		public BXComponent Component
		{
			get
			{
				if (includeComponent == null) return null;
				return includeComponent.Component;
			}
		}

		/// <summary>
		/// Gets the component settings menu.
		/// </summary>
		/// <value>The component settings menu.</value>
		public IList<BXHermitagePopupMenuBaseItem> ComponentSettingsMenu
		{
			// Created on first access; ConstructMenu adds the component's own settings groups to
			// this list through the property.
			get { return componentSettingsMenu ?? (componentSettingsMenu = new List<BXHermitagePopupMenuBaseItem>()); }
		}

		/// <summary>
		/// Gets the children components settings menu.
		/// </summary>
		/// <value>The children components settings menu.</value>
		public IList<BXHermitagePopupMenuBaseItem> ChildComponentSettingsMenu
		{
			// Filled by the toolbars of nested components when they run ConstructMenu, not by this
			// toolbar's own component.
			get { return childComponentSettingsMenu ?? (childComponentSettingsMenu = new List<BXHermitagePopupMenuBaseItem>()); }
		}

		/// <summary>
		/// Gets the component content menu.
		/// </summary>
		/// <value>The component content menu.</value>
		public IList<BXHermitagePopupMenuBaseItem> ComponentContentMenu
		{
			get { return componentContentMenu ?? (componentContentMenu = new List<BXHermitagePopupMenuBaseItem>()); }
		}

		/// <summary>
		/// Gets the children components content menu.
		/// </summary>
		/// <value>The children components content menu.</value>
		public IList<BXHermitagePopupMenuBaseItem> ChildComponentContentMenu
		{
			get { return childComponentContentMenu ?? (childComponentContentMenu = new List<BXHermitagePopupMenuBaseItem>()); }
		}

		#endregion

		#region Create Menu

		/// <summary>
		/// Builds the component settings menu.
		/// </summary>
		/// <param name="items">The items.</param>
		private void BuildComponentSettingsMenu(IList<BXHermitagePopupMenuBaseItem> items)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			// A component without popup menu info contributes no settings group at all.
			BXComponentPopupMenuInfo menuInfo = Component.PopupMenuInfo;

			if (menuInfo == null)
				return;

			BXHermitagePopupMenuItemContainer container = new BXHermitagePopupMenuItemContainer();

			// All operations are grouped under one container labelled "Title (Name)", so each
			// component gathered under a root appears as its own group.
			container.Text = Component.Title + " (" + Component.Name + ")";
			container.IconCssClass = "parameters-2";

			if (menuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.CopyTemplate))
			{
				BXHermitagePopupMenuItem item = container.CreateItem();
				item.SetupByOperation(BXComponentPopupMenuStandardOperation.CopyTemplate);
				// Doubled braces are String.Format escapes for the literal JavaScript object
				// braces. Each query value is URL-encoded and then JS-encoded because it lands
				// inside a single-quoted script string, and back_url carries the current raw URL.
				item.ClientClickScript = String.Format
					(
						"(new BX.CDialogNet({{ 'content_url': '{0}?id={1}&path={2}&{3}={4}&siteTemplate={5}&name={6}&templateName={7}&templatePath={8}&clientType=WindowManager', 'min_width':'560', 'min_height':'370', 'width':'560', 'height':'370' }})).Show();",
						BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/CopyComponentTemplate.aspx")),
						BXJSUtility.Encode(HttpUtility.UrlEncode(Component.ID)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(includeComponent.TemplateControl.AppRelativeVirtualPath)),
						BXJSUtility.Encode("back_url"),
						BXJSUtility.Encode(HttpUtility.UrlEncode(Context.Request.RawUrl)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(BXSite.CurrentTemplate)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(Component.Name)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(Component.Template)),
						BXJSUtility.Encode(HttpUtility.UrlEncode(Component.TemplatePath))
						);
			}

			if (menuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.EditTemplate))
			{
				BXHermitagePopupMenuItem item = container.CreateItem();
				item.SetupByOperation(BXComponentPopupMenuStandardOperation.EditTemplate);
				// The inner format builds the file-editor URL with a URL-encoded template path and
				// back_url; the whole URL is then JS-encoded for the single-quoted Redirect
				// argument.
				item.ClientClickScript = String.Format(
					"jsUtils.Redirect([], '{0}')",
					BXJSUtility.Encode(String.Format(
						"{0}?path={1}&{2}={3}",
						BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
						HttpUtility.UrlEncode(Component.TemplatePath),
						"back_url",
						HttpUtility.UrlEncode(Context.Request.RawUrl)
						)));
			}

			if (menuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.EditCssFile))
			{
				BXHermitagePopupMenuItem item = container.CreateItem();
				item.SetupByOperation(BXComponentPopupMenuStandardOperation.EditCssFile);
				// Same editor URL as the template item, but pointed at style.css inside the
				// template folder.
				item.ClientClickScript = String.Format(
					"jsUtils.Redirect([], '{0}')",
					BXJSUtility.Encode(String.Format(
						"{0}?path={1}&{2}={3}",
						BXPath.ToVirtualAbsolutePath("~/nordenex/admin/FileManEdit.aspx"),
						HttpUtility.UrlEncode(BXPath.Combine(Component.TemplateFolder, "style.css")),
						"back_url",
						HttpUtility.UrlEncode(Context.Request.RawUrl)
						)));
			}

			if (menuInfo.IsOperationSupported(BXComponentPopupMenuStandardOperation.RefreshCache))
			{
				BXHermitagePopupMenuItem item = container.CreateItem();
				item.SetupByOperation(BXComponentPopupMenuStandardOperation.RefreshCache);
				item.ClientClickScript = String.Format("jsUtils.Redirect([], '{0}')", BXJSUtility.Encode(BXComponent.GetCacheResetUrl(Component.ID)));
			}

			// Empty containers are dropped, so a component that supports none of the four
			// operations adds nothing to items.
			if (container.ItemCount > 0)
				items.Add(container);
		}

		/// <summary>
		/// Builds the component content menu.
		/// </summary>
		/// <param name="items">The items.</param>
		private void BuildComponentContentMenu(List<BXHermitagePopupMenuBaseItem> items)
		{
			if (items == null)
				throw new ArgumentNullException("items");

			BXComponentPopupMenuInfo menuInfo = includeComponent.Component.PopupMenuInfo;
			
			if (menuInfo == null)
				return;

			// CreateComponentContentMenuItems takes precedence: when that delegate is set,
			// CreateCustomPopupMenuItems is never consulted, even if the first delegate returns
			// null or an empty array.
			if (menuInfo.CreateComponentContentMenuItems != null)
			{
				BXHermitagePopupMenuBaseItem[] collection = menuInfo.CreateComponentContentMenuItems(BXConfigurationUtility.ShowMode);

				if ((collection != null) && (collection.Length > 0))
				{
					for (int i = 0; i < collection.Length; ++i)
					{
						BXHermitagePopupMenuBaseItem item = collection[i];

						if (item == null)
							continue;

						// Items with a non-empty Id already present in items (ordinal comparison)
						// are skipped, which matters when several nested components add to one
						// shared root child list; items with a null or empty Id are always
						// appended.
						if ((string.IsNullOrEmpty(item.Id) == false) && (items.FindIndex(delegate(BXHermitagePopupMenuBaseItem x) { return String.Equals(x.Id, item.Id, StringComparison.Ordinal); }) >= 0))
							continue;

						items.Add(item);
					}

					return;
				}
			}
			else if (menuInfo.CreateCustomPopupMenuItems != null)
			{
				BXPopupMenuBaseItem[] collection = menuInfo.CreateCustomPopupMenuItems(BXConfigurationUtility.ShowMode);

				if ((collection != null) && (collection.Length > 0))
				{
					for (int i = 0; i < collection.Length; ++i)
					{
						BXPopupMenuBaseItem srcItem = collection[i];

						if (srcItem == null)
							continue;

						if ((string.IsNullOrEmpty(srcItem.ID) == false) && (items.FindIndex(delegate(BXHermitagePopupMenuBaseItem x) { return String.Equals(x.Id, srcItem.ID, StringComparison.Ordinal); }) >= 0))
							continue;

						// Legacy popup items are wrapped in their Hermitage counterparts by type;
						// a source item that is none of item, container or separator is dropped
						// silently.
						BXPopupMenuItem srcMenuItem = srcItem as BXPopupMenuItem;

						if (srcMenuItem != null)
						{
							items.Add(new BXHermitagePopupMenuItem(srcMenuItem));
							continue;
						}
						
						BXPopupMenuItemContainer srcMenuItemContainer = srcItem as BXPopupMenuItemContainer;

						if (srcMenuItemContainer != null)
						{
							items.Add(new BXHermitagePopupMenuItemContainer(srcMenuItemContainer));
							continue;
						}

						BXPopupMenuSeparator srcMenuSeparator = srcItem as BXPopupMenuSeparator;
						
						if (srcMenuSeparator != null)
						{
							items.Add(new BXHermitagePopupMenuSeparator(srcMenuSeparator));
							continue;
						}
					}
				}
			}
		}

		#endregion


		/// <summary>
		/// Has an EventHandler signature so it can be attached to a control event; it must run
		/// before RenderControl, which only writes what these lists already hold.
		/// </summary>
		internal void ConstructMenu(object sender, EventArgs e)
		{
			// A null Component.Component selects this toolbar's own lists as the target for
			// settings and content entries.
			if (Component.Component == null)
			{
				BuildComponentSettingsMenu(ComponentSettingsMenu);
				// The cast holds because the property always creates a List, and
				// BuildComponentContentMenu needs List.FindIndex for de-duplication by Id.
				BuildComponentContentMenu((List<BXHermitagePopupMenuBaseItem>)ComponentContentMenu);
				return;
			}

			// for nested components (all a created from root component)

			BXComponent rootComponent = Component.GetRootComponent();

			// Every link in the chain to the root's toolbar must exist; if any is null, this
			// component's entries are added nowhere. Otherwise they land in the root's child
			// lists, which the root's RenderControl writes next to its own entries.
			if ((rootComponent != null) && (rootComponent.IncludeComponent != null) && (rootComponent.IncludeComponent.ComponentPanel != null) && (rootComponent.IncludeComponent.ComponentPanel.ComponentToolbar != null))
			{
				BuildComponentSettingsMenu(rootComponent.IncludeComponent.ComponentPanel.ComponentToolbar.ChildComponentSettingsMenu);
				BuildComponentContentMenu((List<BXHermitagePopupMenuBaseItem>)rootComponent.IncludeComponent.ComponentPanel.ComponentToolbar.ChildComponentContentMenu);
			}
		}

		/// <summary>
		/// Gets the component unique GUID
		/// </summary>
		/// <value>The component unique GUID.</value>
		public string ComponentGuid
		{
			get
			{
				// Computed once and cached: MD5 of the UTF-16 bytes of "<page path>$<ClientID>",
				// with its 16 bytes written as two-digit lowercase hex, gives a 32-character key
				// that is identical whenever page path and client ID are.
				if (componentGuid == null)
				{
					StringBuilder result = new StringBuilder();
					MD5 md5 = MD5.Create();
					byte[] bytes = Encoding.Unicode.GetBytes(Component.Page.AppRelativeVirtualPath + "$" + Component.ClientID);
					byte[] hash = md5.ComputeHash(bytes);

					foreach (byte key in hash)
						result.Append(key.ToString("x2"));

					return componentGuid = result.ToString();
				}

				return componentGuid;
			}
		}

		/// <summary>
		/// <see cref="Control.RenderControl"/>
		/// </summary>
		/// <param name="writer"><see cref="Control.RenderControl"/></param>
		public override void RenderControl(HtmlTextWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Toolbars of nested components render nothing themselves; ConstructMenu has already
			// pushed their entries into the root toolbar's child lists.
			if (Component.Component != null)
				return;

			// Saved per-user menu state keyed by ComponentGuid; when it is null, no pin, transform
			// or position values are written.
			BXProfileValue menuSettings = BXProfileManager<BXProfileValue>.GetOption("BX.WindowManager.9.5", "options_" + ComponentGuid, null);

			// Mind the argument order: {3} fills siteTemplate with the current template and {4}
			// fills site with the decoded site ID.
			string componentEditUrlCall = String.Format
				(
					"(new BX.CDialogNet({{ 'content_url': '{0}?id={1}&path={2}&site={4}&siteTemplate={3}&clientType=WindowManager' }})).Show();",
					BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/dialogs/EditComponentParameters.aspx")),
					BXJSUtility.Encode(HttpUtility.UrlEncode(Component.ID)),
					BXJSUtility.Encode(HttpUtility.UrlEncode(includeComponent.TemplateControl.AppRelativeVirtualPath)),
					BXJSUtility.Encode(HttpUtility.UrlEncode(BXSite.CurrentTemplate)),
					BXJSUtility.Encode(HttpUtility.UrlEncode(BXSite.Current.TextEncoder.Decode(BXSite.Current.Id)))
				);

			// The output is a single script: inside a typeof(BX) guard it registers a BX.ready
			// callback that constructs and shows the menu opener, then calls
			// BX.admin.setComponentBorder, and the brace closing the guard is written after that
			// call.
			writer.Write(@"<script type=""text/javascript"">");
			writer.Write(@"if(typeof(BX) != 'undefined') { BX.ready(function() { (new BX.CMenuOpener(");
			writer.Write("{");
			// The parent is the panel wrapper's client ID, or an empty string when the component
			// has no panel.
			writer.Write("'parent':'"); writer.Write((includeComponent.ComponentPanel != null) ? BXJSUtility.Encode(includeComponent.ComponentPanel.WrapperClientID) : String.Empty); writer.Write("'");
			writer.Write(", 'id':'"); writer.Write((Component != null) ? BXJSUtility.Encode(Component.ID) : String.Empty); writer.Write("'");
			writer.Write(", 'component_id':'"); writer.Write((Component != null) ? BXJSUtility.Encode(ComponentGuid) : String.Empty); writer.Write("'");

			if (menuSettings != null)
			{
				string text;
				bool flag;

				// Stored values are strings. Pin and transform are written only when they parse as
				// booleans, as bare lowercase JavaScript literals, so a stored "True" becomes
				// 'pin':true.
				if (menuSettings.TryGetValue("pin", out text) && (String.IsNullOrEmpty(text) == false) && Boolean.TryParse(text, out flag))
				{
					writer.Write(", 'pin':"); writer.Write(flag.ToString().ToLowerInvariant());
				}

				if (menuSettings.TryGetValue("transform", out text) && (String.IsNullOrEmpty(text) == false) && Boolean.TryParse(text, out flag))
				{
					writer.Write(", 'transform':"); writer.Write(flag.ToString().ToLowerInvariant());
				}

				int number;

				// Top and left must parse as integers and are written again as quoted strings: a
				// stored "120" gives 'top':'120', while "12px" fails the parse and is omitted.
				if (menuSettings.TryGetValue("top", out text) && (String.IsNullOrEmpty(text) == false) && Int32.TryParse(text, out number))
				{
					writer.Write(", 'top':'"); writer.Write(number.ToString()); writer.Write("'");
				}

				if (menuSettings.TryGetValue("left", out text) && (String.IsNullOrEmpty(text) == false) && Int32.TryParse(text, out number))
				{
					writer.Write(", 'left':'"); writer.Write(number.ToString()); writer.Write("'");
				}
			}

			writer.Write(", 'HINT':{");
			if (Component != null)
			{
				writer.Write("'TITLE':'"); writer.Write(BXJSUtility.Encode(Component.Title)); writer.Write("'");
				// The module message is used as a format string that receives the component's Name
				// and Description as arguments.
				writer.Write(", 'TEXT':'"); writer.Write(BXJSUtility.Encode(String.Format(BXMain.GetModuleMessage("HermitageComponentToolbar.ComponentInfo"), Component.Name, Component.Description))); writer.Write("'");
			}
			writer.Write("}"); // HINT
			// The menu array always starts with the edit-parameters entry, so every later entry
			// can be prefixed with a comma unconditionally.
			writer.Write(", 'menu':["); // begin MENU

			writer.Write("{");
			writer.Write("'ICONCLASS':'bx-context-toolbar-settings-icon'");
			writer.Write(", 'TEXT':'Редактировать параметры компонента'");
			writer.Write(", 'DEFAULT':true");
			writer.Write(", 'TYPE':'components2_props'");
			writer.Write(", 'ONCLICK':'"); writer.Write(BXJSUtility.Encode(componentEditUrlCall)); writer.Write("'");
			writer.Write("}");

			if ((componentContentMenu != null) && (componentContentMenu.Count > 0))
			{
				// Sorted ascending by Sort before output. The submenu pass below also sees this
				// sorted order, because both passes run only when the list is non-empty.
				componentContentMenu.Sort(delegate(BXHermitagePopupMenuBaseItem x, BXHermitagePopupMenuBaseItem y) { return x.Sort - y.Sort; });

				for (int i = 0; i < componentContentMenu.Count; ++i)
				{
					BXHermitagePopupMenuBaseItem item = componentContentMenu[i];

					// Items for which CheckLayoutFlag(Main | Auxiliary) returns true are left out
					// of the top level of the menu.
					if ((item == null) || item.CheckLayoutFlag(BXHermitagePopupMenuLayoutFlag.Main | BXHermitagePopupMenuLayoutFlag.Auxiliary))
						continue;

					writer.Write(" ,"); writer.Write(item.ToJson());
				}
			}

			// Entries collected from nested components follow this component's own content
			// entries, with the same sort and the same filter.
			if ((childComponentContentMenu != null) && (childComponentContentMenu.Count > 0))
			{
				childComponentContentMenu.Sort(delegate(BXHermitagePopupMenuBaseItem x, BXHermitagePopupMenuBaseItem y) { return x.Sort - y.Sort; });

				for (int i = 0; i < childComponentContentMenu.Count; ++i)
				{
					BXHermitagePopupMenuBaseItem item = childComponentContentMenu[i];

					if ((item == null) || item.CheckLayoutFlag(BXHermitagePopupMenuLayoutFlag.Main | BXHermitagePopupMenuLayoutFlag.Auxiliary))
						continue;

					writer.Write(" ,"); writer.Write(item.ToJson());
				}
			}

			// The trailing submenu object repeats the edit-parameters entry, then adds Auxiliary
			// content items, then the settings groups.
			writer.Write(", {");
			writer.Write("'TYPE':'components2_submenu'");
			writer.Write(", 'TEXT':'components2_submenu'");
			writer.Write(", 'ICON':'parameters-2'");
			writer.Write(", 'MENU':["); // begin MENU -MENU

			writer.Write("{");
			writer.Write("'ICONCLASS':'bx-context-toolbar-settings-icon'");
			writer.Write(", 'TEXT':'"); writer.Write(BXJSUtility.Encode(BXMain.GetModuleMessage("HermitageComponentToolbar.EditParameters", false))); writer.Write("'");
			writer.Write(", 'DEFAULT':true");
			writer.Write(", 'TYPE':'components2_props'");
			writer.Write(", 'ONCLICK':'"); writer.Write(BXJSUtility.Encode(componentEditUrlCall)); writer.Write("'");
			writer.Write("}");

			if ((componentContentMenu != null) && (componentContentMenu.Count > 0))
			{
				for (int i = 0; i < componentContentMenu.Count; ++i)
				{
					BXHermitagePopupMenuBaseItem item = componentContentMenu[i];

					// Only items for which CheckLayoutFlag(Auxiliary) is true go into the submenu.
					if ((item == null) || !item.CheckLayoutFlag(BXHermitagePopupMenuLayoutFlag.Auxiliary))
						continue;

					writer.Write(" ,"); writer.Write(item.ToJson());
				}
			}

			if ((childComponentContentMenu != null) && (childComponentContentMenu.Count > 0))
			{
				for (int i = 0; i < childComponentContentMenu.Count; ++i)
				{
					BXHermitagePopupMenuBaseItem item = childComponentContentMenu[i];

					if ((item == null) || !item.CheckLayoutFlag(BXHermitagePopupMenuLayoutFlag.Auxiliary))
						continue;

					writer.Write(" ,"); writer.Write(item.ToJson());
				}
			}

			// Own settings groups are written in build order, unsorted.
			if (componentSettingsMenu != null)
			{
				for (int i = 0; i < componentSettingsMenu.Count; ++i)
				{
					if (componentSettingsMenu[i] == null)
						continue;

					writer.Write(" ,"); writer.Write(componentSettingsMenu[i].ToJson());
				}
			}

			if (childComponentSettingsMenu != null)
			{
				// Child groups are sorted by Text with culture-sensitive String.Compare, so nested
				// components appear in alphabetical order of their "Title (Name)" labels.
				childComponentSettingsMenu.Sort(delegate(BXHermitagePopupMenuBaseItem a, BXHermitagePopupMenuBaseItem b) { return String.Compare(a.Text, b.Text); });

				for (int i = 0; i < childComponentSettingsMenu.Count; ++i)
				{
					if (childComponentSettingsMenu[i] == null)
						continue;

					writer.Write(" ,"); writer.Write(childComponentSettingsMenu[i].ToJson());
				}
			}

			// The closing order must mirror the openings: first the submenu array, then the
			// submenu object, the top-level menu array, the options object, and finally the
			// CMenuOpener call, Show() and the ready callback.
			writer.Write("]"); // end MENU - MENU
			writer.Write("}"); // end MENU

			writer.Write("]"); // end MENU
			writer.Write("}"); // end new BX.CMenuOpener(
			writer.Write(")).Show(); });"); // end BX.CMenuOpener -to- BX.CMenuOpener.Show() -to- BX.ready()

			// This call runs inside the typeof(BX) guard but outside the ready callback; the
			// trailing "};" closes the guard.
			writer.Write("BX.admin.setComponentBorder('"); writer.Write((includeComponent.ComponentPanel != null) ? BXJSUtility.Encode(includeComponent.ComponentPanel.WrapperClientID) : String.Empty); writer.Write("'); };");
			writer.Write(@"</script>");
		}
	}
}
