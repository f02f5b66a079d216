/*
 * Builds and renders a toolbar for one page component: an icon that opens a popup menu of editing
 * actions, plus a hint showing the component's title, name and description. The constructor
 * attaches the popup menu and hint as child controls. ConstructMenu, an event handler, must run
 * before Render, because Render writes nothing at all while mPopupMenuInfo is still null.
 * ConstructMenu fills the menu from the supported standard operations (configurator show mode
 * only) and from custom items, gives item IDs that are unique within the template requisite, and
 * marks the first clickable item as default. Render then binds that default item's script to
 * double-click on the container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web.UI;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.Services;
using System.Xml.XPath;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;
using Nordenex.Components;
using Nordenex.UI.Popup;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.UI
{
	/// <summary>
	/// Keeps the control out of the designer toolbox.
	/// </summary>
	[ToolboxItem( false )]
	internal class BXComponentToolbar : Control
	{
		private BXComponent component;
		private BXHermitageComponentPanel mPanel;
		private BXPopupMenuV2 mPopupMenu;
		private BXHint mHint;
		private BXComponentPopupMenuInfo mPopupMenuInfo;
		private IncludeComponent mIncludeComponent;
		/// <summary>
		/// Null until ShowMode first reads the configuration; the value is then cached for this
		/// instance.
		/// </summary>
		private BXShowMode? mShowMode = null;

		/// <summary>
		/// All three arguments are required, and each null one throws ArgumentNullException.
		/// </summary>
		public BXComponentToolbar( BXComponent component, BXHermitageComponentPanel panel, IncludeComponent includeComponent )
		{
			if ( component == null )
				throw new ArgumentNullException( "component" );
			if ( panel == null )
				throw new ArgumentNullException( "panel" );
			if ( includeComponent == null )
				throw new ArgumentNullException( "includeComponent" );

			this.component = component;
			mPanel = panel;
			mIncludeComponent = includeComponent;

			mPopupMenu = new BXPopupMenuV2();
			Controls.Add( mPopupMenu );

			mHint = new BXHint();
			// The hint ID is the component's ClientID and "Hint" joined by ClientIDSeparator, so
			// each component gets its own hint.
			mHint.ID = component.ClientID + ClientIDSeparator + "Hint";
			mHint.Charge = this;
			// The definition is preloaded before Title, Name and Description are read, and each
			// value is HTML-encoded before it goes into the hint markup.
			component.EnsureComponentDefinitionPreloaded();
			mHint.Content = string.Format( "<b>{0}</b><br/>({1})<br/>{2}",
				HttpUtility.HtmlEncode( component.Title ), HttpUtility.HtmlEncode( component.Name ), HttpUtility.HtmlEncode( component.Description ) );
			Controls.Add( mHint );
		}

		#region Event handler

		/// <summary>
		/// Stores the component's popup info in mPopupMenuInfo, which Render relies on, and throws
		/// when the component has none.
		/// </summary>
		public void ConstructMenu( object sender, EventArgs e )
		{
			mPopupMenuInfo = component.PopupMenuInfo;
			if ( mPopupMenuInfo == null )
				throw new InvalidOperationException( "Could not find component popup menu info!" );

			List<BXPopupMenuBaseItem> items = new List<BXPopupMenuBaseItem>();
			// Standard items appear only in configurator mode and only when the component supports
			// at least one operation.
			if ( ShowMode == BXShowMode.Configurator && mPopupMenuInfo.SupportedOperations != BXComponentPopupMenuStandardOperation.None )
			{
				// Edit component parameters item
				if ( mPopupMenuInfo.IsOperationSupported( BXComponentPopupMenuStandardOperation.EditParameters ) )
				{
					BXPopupMenuItem mi = new BXPopupMenuItem( BXComponentPopupMenuStandardOperation.EditParameters );
					items.Add( mi );
					// The placeholders are used out of order ({4} is the site, {3} the site
					// template). Each value is URL-encoded for the query string, then JS-encoded
					// because it sits inside a single-quoted script string. The site id passes
					// through the site's TextEncoder.Decode first.
					mi.ClientClickScript = String.Format(
						"jsPopup.ShowDialog('{0}?id={1}&path={2}&site={4}&siteTemplate={3}', {{}})",
						BXJSUtility.Encode( VirtualPathUtility.ToAbsolute( "~/nordenex/dialogs/EditComponentParameters.aspx" ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( component.ID ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( mIncludeComponent.TemplateControl.AppRelativeVirtualPath ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( BXSite.CurrentTemplate ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( BXSite.Current.TextEncoder.Decode( BXSite.Current.Id ) ) ) );
				}
				// Edit component template item
				if ( mPopupMenuInfo.IsOperationSupported( BXComponentPopupMenuStandardOperation.CopyTemplate ) )
				{
					BXPopupMenuItem mi = new BXPopupMenuItem( BXComponentPopupMenuStandardOperation.CopyTemplate );
					items.Add( mi );
					// back_url carries the current raw URL, so the copy dialog has a page to
					// return to.
					mi.ClientClickScript = String.Format(
						"jsPopup.ShowDialog('{0}?id={1}&path={2}&siteTemplate={5}&{3}={4}', {{}})",
						BXJSUtility.Encode( VirtualPathUtility.ToAbsolute( "~/nordenex/dialogs/CopyComponentTemplate.aspx" ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( component.ID ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( mIncludeComponent.TemplateControl.AppRelativeVirtualPath ) ),
						BXJSUtility.Encode( "back_url" ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( Context.Request.RawUrl ) ),
						BXJSUtility.Encode( HttpUtility.UrlEncode( BXSite.CurrentTemplate ) ) );
				}

				// Edit source code (items especially for templates)
				if ( mPopupMenuInfo.IsOperationSupported( BXComponentPopupMenuStandardOperation.EditTemplate ) )
				{
					BXPopupMenuItem mi = new BXPopupMenuItem( BXComponentPopupMenuStandardOperation.EditTemplate );
					items.Add( mi );
					// Redirects to the file manager editor with the component's template path and
					// the current URL as back_url.
					mi.ClientClickScript = string.Format( "jsUtils.Redirect(arguments, '{0}')",
						BXJSUtility.Encode( string.Format( "{0}?path={1}&{2}={3}",
						BXPath.ToVirtualAbsolutePath( "~/nordenex/admin/FileManEdit.aspx" ), HttpUtility.UrlEncode( component.TemplatePath ), "back_url", HttpUtility.UrlEncode( Context.Request.RawUrl ) ) ) );
				}
				if ( mPopupMenuInfo.IsOperationSupported( BXComponentPopupMenuStandardOperation.EditCssFile ) )
				{
					BXPopupMenuItem mi = new BXPopupMenuItem( BXComponentPopupMenuStandardOperation.EditCssFile );
					items.Add( mi );
					// Same editor, opened on style.css inside the component's template folder.
					mi.ClientClickScript = string.Format( "jsUtils.Redirect(arguments, '{0}')",
						BXJSUtility.Encode( string.Format( "{0}?path={1}&{2}={3}",
						BXPath.ToVirtualAbsolutePath( "~/nordenex/admin/FileManEdit.aspx" ), HttpUtility.UrlEncode( BXPath.Combine( component.TemplateFolder, "style.css" ) ), "back_url", HttpUtility.UrlEncode( Context.Request.RawUrl ) ) ) );
				}

				// Clear component cache
				if ( mPopupMenuInfo.IsOperationSupported( BXComponentPopupMenuStandardOperation.RefreshCache ) )
				{
					BXPopupMenuItem mi = new BXPopupMenuItem( BXComponentPopupMenuStandardOperation.RefreshCache );
					items.Add( mi );
					// This item runs the server-side ClearCache handler instead of a client
					// script.
					mi.ClientClickEventHandler = ClearCache;
				}
			}

			// Render custom items
			BXPopupMenuBaseItem[] additionalItems = mPopupMenuInfo.CreateCustomPopupMenuItems != null ? mPopupMenuInfo.CreateCustomPopupMenuItems( ShowMode ) : null;
			if ( additionalItems != null && additionalItems.Length > 0 )
			{
				// A separator is added only when standard items precede the custom ones.
				if ( items.Count > 0 )
					items.Add( new BXPopupMenuSeparator() );
				items.AddRange( additionalItems );
			}

			// Render menu items
			int itemsCount = items.Count;
			if ( itemsCount > 0 )
			{
				bool defaultItemDefined = false;
				TemplateRequisite requisite = TemplateRequisite.GetCurrent( Page );
				for ( int i = 0; i < itemsCount; i++ )
				{
					BXPopupMenuBaseItem item = items[ i ];

					// Set unique item id
					if ( requisite != null && !string.IsNullOrEmpty( item.ID ) )
					{
						string suggestedId = null;
						// Renames on collision. For example, if "edit" already exists the loop
						// tries "edit_1", then "edit_2", and so on, until the requisite finds no
						// control with that ID. The "_" base is built once, so suffixes don't pile
						// up.
						for ( int suffix = 1; requisite.FindControl( item.ID ) != null; suffix++ )
						{
							if ( suggestedId == null )
								suggestedId = item.ID + "_";
							item.ID = suggestedId + suffix.ToString();
						}
					}

					mPopupMenu.AddItem( item );
					// Only the first BXPopupMenuItem becomes the default; separators and other
					// base items are skipped. In configurator mode with EditParameters supported,
					// this is the edit-parameters item.
					if ( !defaultItemDefined )
					{
						BXPopupMenuItem pmi = item as BXPopupMenuItem;
						if ( pmi != null )
						{
							pmi.IsDefault = true;
							defaultItemDefined = true;
						}
					}
				}
			}
			// Hides the whole toolbar when neither standard nor custom items were added.
			if ( mPopupMenu.ItemCount == 0 )
				Visible = false;
		}

		public void ClearCache( object sender, EventArgs e )
		{
			component.ClearCache();
		}

		/// <summary>
		/// Returns only the script and drops the caption; this is an empty string when no default
		/// item exists.
		/// </summary>
		public string GetDefaultActionClientScript()
		{
			string caption;
			string script;
			TryGetDefaultAction( out caption, out script );
			return script;
		}

		/// <summary>
		/// Scans the menu items in order and returns the caption and current click script of the
		/// first item marked IsDefault. If none is found, both outputs are empty strings and the
		/// result is false.
		/// </summary>
		public bool TryGetDefaultAction( out string caption, out string clientScript )
		{
			BXPopupMenuBaseItem[] miList = mPopupMenu != null ? mPopupMenu.Items : null;
			int miCount = miList != null ? miList.Length : 0;
			for ( int i = 0; i < miCount; i++ )
			{
				BXPopupMenuItem mi = miList[ i ] as BXPopupMenuItem;
				if ( mi != null && mi.IsDefault )
				{
					caption = mi.Text;
					clientScript = mi.CurrentClientClickScript;
					return true;
				}
			}
			caption = string.Empty;
			clientScript = string.Empty;
			return false;
		}

		#endregion

		#region Private properties

		/// <summary>
		/// Reads BXConfigurationUtility.ShowMode once, then reuses the cached value.
		/// </summary>
		private BXShowMode ShowMode
		{
			get
			{
				if ( mShowMode == null )
					mShowMode = BXConfigurationUtility.ShowMode;
				return mShowMode.Value;
			}
		}

		#endregion

		#region Public properties

		public static string DefaultCssClass
		{ 
			get{ return "bx-component-panel"; }
		}

		/// <summary>
		/// Starts as DefaultCssClass until a caller sets CssClass.
		/// </summary>
		private string _cssClass = DefaultCssClass;
		public string CssClass
		{
			get { return _cssClass; }
			set{ _cssClass = value; }
		}

		/// <summary>
		/// Returns without output, children included, when ConstructMenu has not run. Otherwise it
		/// writes a container div holding a one-row table, then the child controls.
		/// </summary>
		protected override void Render( HtmlTextWriter writer )
		{
			if ( mPopupMenuInfo == null )
				return;

			// Container div attributes
			writer.AddAttribute( HtmlTextWriterAttribute.Id, ClientID );
			writer.AddAttribute( HtmlTextWriterAttribute.Class, CssClass );
			// Enable default action (double click on an icon, by default edit parameters)
			string defaultCaption;
			string defaultScript;
			// The third argument HTML-encodes the script inside the attribute.
			if ( TryGetDefaultAction( out defaultCaption, out defaultScript ) )
				writer.AddAttribute( "ondblclick", defaultScript, true );
			
			// Toolbar should appear above the spot highlight div which is inside BXComponent
			if ( component.Component != null ) //new elements will not have spots
				writer.AddStyleAttribute( HtmlTextWriterStyle.Top, new Unit( 0, UnitType.Pixel ).ToString() );

			// Render container div begin
			writer.RenderBeginTag( HtmlTextWriterTag.Div );

			// The row has five cells: a left drag handle, a spacer, the icon cell, and two
			// right-edge cells.
			writer.AddAttribute( HtmlTextWriterAttribute.Cellpadding, "0" );
			writer.AddAttribute( HtmlTextWriterAttribute.Cellspacing, "0" );
			writer.RenderBeginTag( HtmlTextWriterTag.Table );
			writer.RenderBeginTag( HtmlTextWriterTag.Tbody );
			writer.RenderBeginTag( HtmlTextWriterTag.Tr );

			// Render left part of the render
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "bx-panel-left" );
            // Pressing the mouse on the left cell starts a client-side drag of the panel.
            writer.AddAttribute("onmousedown", "jsPopup.DragPanel(arguments[0], this);");
			writer.RenderBeginTag( HtmlTextWriterTag.Td );
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "empty" );
			writer.RenderBeginTag( HtmlTextWriterTag.Div );	writer.RenderEndTag();
			writer.RenderEndTag();
			
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "bx-panel-middle" );
			writer.RenderBeginTag( HtmlTextWriterTag.Td );
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "empty left" );
			writer.RenderBeginTag( HtmlTextWriterTag.Div );	writer.RenderEndTag();
			writer.RenderEndTag();

			// Render content
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "bx-panel-middle" );
			writer.RenderBeginTag( HtmlTextWriterTag.Td );
			writer.AddAttribute( HtmlTextWriterAttribute.Id, ClientID + ClientIDSeparator + "content" );

			writer.AddAttribute( HtmlTextWriterAttribute.Class, "bx-panel-icon-cont" );

			// Hover swaps the bx-panel-icon-cont class for its -hover variant and returns early if
			// a hover class is already present; mouseout swaps it back.
			writer.AddAttribute( "onmouseover", "if((/.*-hover*./gi).test(this.className)) return; this.className = this.className.replace(/\\s*bx-panel-icon-cont/ig, 'bx-panel-icon-cont-hover')");
			writer.AddAttribute( "onmouseout", "this.className = this.className.replace(/\\s*bx-panel-icon-cont-hover/ig, 'bx-panel-icon-cont')");
			// Freezes the hint while the menu is shown, and passes a callback that unfreezes it
			// when the menu closes. Doubled braces produce literal braces in the script.
			writer.AddAttribute( HtmlTextWriterAttribute.Onclick, string.Format( "{0}.Freeze(); {1}.ShowMenu(this, null, false, {{top:0, bottom:0, left:0, right:0}}, function(){{{0}.UnFreeze();}});", mHint.ClientID, mPopupMenu.ClientID ) );
			writer.RenderBeginTag( HtmlTextWriterTag.Div );

			// The icon's extra CSS class comes from the popup info and depends on the show mode.
			writer.AddAttribute( HtmlTextWriterAttribute.Class, string.Format( "bx-panel-icon {0}", mPopupMenuInfo.GetButton4OpenPopupMenuIconCssClass( ShowMode ) ) );
			writer.RenderBeginTag( HtmlTextWriterTag.Div ); writer.RenderEndTag();

			writer.RenderEndTag();

			writer.RenderEndTag();

			// Render right part of the render
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "bx-panel-middle" );
			writer.RenderBeginTag( HtmlTextWriterTag.Td );
			writer.AddAttribute( HtmlTextWriterAttribute.Class, "empty bx-panel-right" );
			writer.RenderBeginTag( HtmlTextWriterTag.Div ); writer.RenderEndTag();

			writer.RenderEndTag();

			writer.AddAttribute( HtmlTextWriterAttribute.Class, "bx-panel-right" );
			writer.RenderBeginTag( HtmlTextWriterTag.Td );

			writer.AddAttribute( HtmlTextWriterAttribute.Class, "empty" );
			writer.RenderBeginTag( HtmlTextWriterTag.Div ); writer.RenderEndTag();
			writer.RenderEndTag();

			// Closes the row, tbody, table and container div in the reverse order they were
			// opened.
			writer.RenderEndTag();

			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();
			
			// The popup menu and hint are rendered after the container div, outside it.
			RenderChildren( writer );
		}
		#endregion
	}

	/// <summary>
	/// Event data that carries a mutable list of link buttons; each instance creates its own empty
	/// list.
	/// </summary>
	public class BXComponentToolBarAddButtonsArgs : EventArgs
	{
		public List<LinkButton> Buttons
		{
			get { return buttons; }
		}
		private List<LinkButton> buttons = new List<LinkButton>();
	}
}
