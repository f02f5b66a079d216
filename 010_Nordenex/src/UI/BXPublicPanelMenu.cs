/*
 * Renders one panel button as a div wrapping a three-cell table: a decorative left cell, a center
 * button showing the caption, and a right cell that either opens the attached popup menu or
 * repeats the center button's click. The click script is chosen in this order: a custom client
 * script and/or server click handler, then a default popup item, then just opening the popup menu.
 * Server clicks come back through RaisePostBackEvent, which validates the event against the
 * session id registered during Render before calling the handler. ShouldRender compares ShowMode
 * with the configured show mode.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web.SessionState;
using System.Web.UI;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Xml.Serialization;


using System.Xml.XPath;
using System.Xml.Xsl;
using Nordenex.Security;
using Nordenex.DataTypes;
using Nordenex.UI.Popup;
using Nordenex.Services;
using Nordenex.Configuration;


namespace Nordenex.UI
{
	public class BXPublicPanelMenu: System.Web.UI.Control, IPostBackEventHandler
	{	
		public BXPublicPanelMenu() { }

		public BXPublicPanelMenu(string id, string caption, string hint)
		{
			ID = id;
			Caption = caption;
			Hint = hint;
		}

		/// <summary>
		/// Copies every setting from the info object; a null info throws.
		/// </summary>
		public BXPublicPanelMenu(BXPublicPanelMenuInfo info)
		{
			if (info == null)
				throw new ArgumentNullException("info");

			ID = info.ID;
			Caption = info.Caption;
			Hint = info.Hint;
			NopHint = info.NoActionHint;
			IconCssClass = info.IconCssClass;
			SortOrder = info.Order;

			InfluencePublicPanelVisibility = info.InfluencePublicPanelVisibility;
			ShowMode = info.ShowMode;
		}

		private string	mCaption = string.Empty;
		public string	Caption
		{
			get { return mCaption; }
			set { mCaption = value; }
		}

		private string	mHint = string.Empty;
		public string	Hint
		{
			get { return mHint; }
			set { mHint = value; }
		}

		private string mNopHint = string.Empty;
		/// <summary>
		/// Подсказка кнопки, если не задано никаких действий кнопка
		/// </summary>
		public string NopHint
		{
			get { return mNopHint; }
			set { mNopHint = value; }
		}

		private string	mIconCssClass = string.Empty;
		public string	IconCssClass
		{
			get { return mIconCssClass; }
			set { mIconCssClass = value; }
		}

		private string	mBackgroundImagePath = string.Empty;
		public string	BackgroundImagePath
		{
			get { return mBackgroundImagePath; }
			set { mBackgroundImagePath = value; }
		}

		private string	mClientClickActionScript = string.Empty;
		public string	ClientClickActionScript
		{
			get { return mClientClickActionScript; }
			set { mClientClickActionScript = value; }
		}

		private BXPopupMenuV2 mPopupMenu;
		public BXPopupMenuV2 PopupMenu
		{
			get { return mPopupMenu; }
			set
			{
				// Swapping menus also swaps this control's child, so only the current menu stays
				// in Controls. A default index that is out of range for the new menu is reset:
				// index 3 with a two-item menu becomes -1, as does any index when the menu is set
				// to null.
				if (mPopupMenu != value)
				{
					if (mPopupMenu != null)
						Controls.Remove(mPopupMenu);
					mPopupMenu = value;
					if (mPopupMenu != null)
						Controls.Add(mPopupMenu);
					if (mPopupMenu == null || mPopupMenuItemIndexForDefaultAction >= mPopupMenu.ItemCount)
						mPopupMenuItemIndexForDefaultAction = -1;
				}
			}
		}

		/// <summary>
		/// -1 means no popup item acts as the default action.
		/// </summary>
		private int mPopupMenuItemIndexForDefaultAction = -1;
		public int PopupMenuItemIndexForDefaultAction
		{
			get { return mPopupMenuItemIndexForDefaultAction; }
			set
			{
				// A non-negative index needs a menu and an in-range BXPopupMenuItem, or it throws.
				// That item is flagged IsDefault and every other item's flag is cleared. A
				// negative value is stored without touching any flags.
				if (value >= 0)
				{
					if (mPopupMenu == null)
						throw new InvalidOperationException("Popup menu is not defined!");
					if (value >= mPopupMenu.ItemCount)
						throw new InvalidOperationException("Popup menu item index out of range!");
					BXPopupMenuItem menuItem = mPopupMenu.Items[value] as BXPopupMenuItem;
					if (menuItem == null)
						throw new InvalidOperationException("Popup menu item has invalid type!");
					menuItem.IsDefault = true;
					foreach (BXPopupMenuBaseItem baseItem in mPopupMenu.Items)
					{
						BXPopupMenuItem item = baseItem as BXPopupMenuItem;
						if (item != null && item != menuItem && item.IsDefault)
							item.IsDefault = false;
					}
				}
				mPopupMenuItemIndexForDefaultAction = value;
			}
		}

		private string ShowPopupMenuClientActionForMainButton
		{
			get
			{
				if (mPopupMenu == null)
					return string.Empty;
				// Anchors the menu to the main table with zero offsets.
				return string.Format(
					"{0}.ShowMenu(document.getElementById('{1}'), null, jsPanel.IsFixed(), {{top:0, bottom:0, left:0, right:0}});",
					mPopupMenu.ClientID,
					MainTableClientID
				);
			}
		}
		private string ShowPopupMenuClientActionForAuxiliaryButton
		{
			get
			{
				if (mPopupMenu == null)
					return string.Empty;
				// Anchors the menu to the clicked arrow cell and shifts its left offset by the
				// table width minus the cell width.
				return string.Format(
					"var o=document.getElementById('{1}'); {0}.ShowMenu(this, null, jsPanel.IsFixed(), {{top:0, bottom:0, left:-(o.offsetWidth-this.offsetWidth), right:0}});",
					mPopupMenu.ClientID,
					MainTableClientID
				);
			}
		}
		private string CurrentClientAction
		{
			get
			{
				// A custom script or a server handler wins. The postback reference is appended
				// whenever this branch runs, so a script alone still posts back. For example,
				// script "doX()" gives "doX(); __doPostBack(...);", with semicolons added only
				// where missing.
				if (!string.IsNullOrEmpty(mClientClickActionScript) || ClientClickEventHandler != null)
				{
					ClientScriptManager csm = Page != null ? Page.ClientScript : null;
					if (csm == null)
						throw new InvalidOperationException("Could not find ClientScriptManager in current context!");
					string postBackEventReference = csm.GetPostBackEventReference(this, "PublicPanelMenuItemCommand");
					StringBuilder clientActionsBuilder = new StringBuilder();
					if (!string.IsNullOrEmpty(mClientClickActionScript))
					{
						clientActionsBuilder.Append(mClientClickActionScript);
						if (!mClientClickActionScript.EndsWith(";", StringComparison.Ordinal))	// Check for semicolon in the end of the string.
							clientActionsBuilder.Append(";");
					}
					if (!string.IsNullOrEmpty(postBackEventReference))
					{
						// Append space delimiter after client action script added before.
						if (clientActionsBuilder.Length > 0)
							clientActionsBuilder.Append(" ");
						clientActionsBuilder.Append(postBackEventReference);
						if (!postBackEventReference.EndsWith(";", StringComparison.Ordinal))	// Check for semicolon in the end of the string.
							clientActionsBuilder.Append(";");
					}
					return clientActionsBuilder.ToString();
				}
				// Next comes the default popup item: its trimmed client script, then its postback
				// reference if it has a server handler. "a()" becomes "a(); __doPostBack(...);",
				// while "a();" is followed directly by the reference with no space.
				if (mPopupMenuItemIndexForDefaultAction >= 0 && mPopupMenu != null && mPopupMenuItemIndexForDefaultAction < mPopupMenu.ItemCount)
				{
					BXPopupMenuItem menuItem = mPopupMenu.Items[mPopupMenuItemIndexForDefaultAction] as BXPopupMenuItem;
					if (menuItem != null)
					{
						StringBuilder clientActionsBuilder = new StringBuilder();
						string clientClickScript = menuItem.ClientClickScript.Trim();
						if (!string.IsNullOrEmpty(clientClickScript))
							clientActionsBuilder.Append(clientClickScript);
						if (menuItem.ClientClickEventHandler != null)
						{
							if (clientActionsBuilder.Length > 0 && clientActionsBuilder[clientActionsBuilder.Length - 1] != ';')
								// Append space delimiter after client action script added before.
								clientActionsBuilder.Append("; ");
							ClientScriptManager csm = Page != null ? Page.ClientScript : null;
							if (csm == null)
								throw new InvalidOperationException("Could not find ClientScriptManager in current context!");
							clientActionsBuilder.AppendFormat("{0};", csm.GetPostBackEventReference(menuItem, ""));
						}
						return clientActionsBuilder.ToString();
					}
				}
				// With neither a custom action nor a default item, the button just opens the
				// popup; with no popup this is empty, which Render treats as no action.
				return ShowPopupMenuClientActionForMainButton;
			}
		}

		/// <summary>
		/// True when a client script, a server handler or an in-range default item index is set;
		/// Render uses it to choose the arrow cell's style and click behaviour.
		/// </summary>
		public bool HasCustomClientAction { get {
			return !string.IsNullOrEmpty(mClientClickActionScript)
				|| ClientClickEventHandler != null
				|| (mPopupMenuItemIndexForDefaultAction >= 0 && mPopupMenu != null && mPopupMenuItemIndexForDefaultAction < mPopupMenu.ItemCount);
		} }

		private string MainTableClientID
		{
			get
			{
				// Derived from ClientID so the client scripts can find the table; with the usual
				// '_' separator and ClientID "btn", this gives "btn_maintable".
				return string.Format("{0}{1}maintable", ClientID, ClientIDSeparator);
			}
		}

		private string MainButtonClientID
		{
			get
			{
				return string.Format("{0}{1}mainbutton", ClientID, ClientIDSeparator);
			}
		}
		
		protected override void Render(HtmlTextWriter writer)
		{
			if (Page != null)
			{
				ClientScriptManager csm = Page.ClientScript;
				if (csm == null)
					throw new InvalidOperationException("Could not find ClientScriptManager in current context!");
				HttpSessionState session = Page.Session;
				if (session == null)
					throw new InvalidOperationException("Could not find HttpSessionState in current context!");
				// Registers this control for event validation during Render, where ASP.NET accepts
				// the call, keyed to the session id that RaisePostBackEvent later checks. A page
				// without a session throws here.
				csm.RegisterForEventValidation(UniqueID, session.SessionID);
			}
			string clientAction = CurrentClientAction;
			
			writer.AddAttribute(HtmlTextWriterAttribute.Id, ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-pnbutton");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			
			writer.AddAttribute(HtmlTextWriterAttribute.Cellspacing, "0");
			// An empty click script adds the noaction class, and the title below switches from
			// Hint to NopHint.
			writer.AddAttribute(HtmlTextWriterAttribute.Class, !string.IsNullOrEmpty(clientAction) ? "bx-pnbutton" : "bx-pnbutton bx-pnbutton-noaction");
			writer.AddAttribute(HtmlTextWriterAttribute.Id, MainTableClientID);
			writer.AddAttribute("onmouseover", "this.className+=' bx-pnbutton-over'");
			writer.AddAttribute("onmouseout", "this.className=this.className.replace(/\\s*bx-pnbutton-over/i, '')");
			writer.RenderBeginTag(HtmlTextWriterTag.Table);
			writer.RenderBeginTag(HtmlTextWriterTag.Tr);
			
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-left");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();
			writer.RenderEndTag();
			
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-center");
			writer.RenderBeginTag(HtmlTextWriterTag.Td);

			writer.AddAttribute(HtmlTextWriterAttribute.Class, !string .IsNullOrEmpty(IconCssClass) ? string.Format("bx-button bx-pnicon {0}", IconCssClass) : "bx-button bx-pnicon");
			if (!string.IsNullOrEmpty(BackgroundImagePath))
				writer.AddAttribute(HtmlTextWriterAttribute.Style, 	string.Format("background-image:url({0});", 
					VirtualPathUtility.IsAppRelative(BackgroundImagePath) ? VirtualPathUtility.ToAbsolute(BackgroundImagePath) : BackgroundImagePath));
			string id = MainButtonClientID;
			writer.AddAttribute(HtmlTextWriterAttribute.Id, id);
			writer.AddAttribute(HtmlTextWriterAttribute.Title, !string.IsNullOrEmpty(clientAction) ? Hint : NopHint);
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, clientAction);
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "bx-button-text");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.WriteEncodedText(Caption);
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();

			// Right-cell classes: no popup gives "bx-right"; a popup with a custom action gives
			// "bx-arrow-separate"; a popup alone gives "bx-arrow".
			writer.AddAttribute(HtmlTextWriterAttribute.Class, PopupMenu != null ? string.Format("bx-right {0}", HasCustomClientAction ? "bx-arrow-separate" : "bx-arrow") : "bx-right");
			// With a custom action the arrow opens the popup by itself; otherwise it triggers the
			// center button's own click, using click() when jsUtils.IsIE() is true and the onclick
			// handler otherwise.
			writer.AddAttribute(HtmlTextWriterAttribute.Onclick, HasCustomClientAction ? ShowPopupMenuClientActionForAuxiliaryButton : string.Format("jsUtils.IsIE() ? document.getElementById('{0}').click() : document.getElementById('{0}').onclick()", id));
			writer.RenderBeginTag(HtmlTextWriterTag.Td);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "empty");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			writer.RenderEndTag();
			writer.RenderEndTag();
			
			writer.RenderEndTag();
			writer.RenderEndTag();
			writer.RenderEndTag();
		}

		private int mSortOrder;
		public int	SortOrder
		{
			get { return mSortOrder; }
			set { mSortOrder = value; }
		}

		private bool influencePublicPanelVisibility = true;
		public bool InfluencePublicPanelVisibility
		{
			get { return influencePublicPanelVisibility; }
			set { influencePublicPanelVisibility = value; }
		}

		private BXShowMode showMode;
		public BXShowMode ShowMode
		{
			get { return showMode; }
			set { showMode = value; }
		}

		public bool ShouldRender
		{
			get
			{
				// Hidden when ShowMode shares no flag bit with the configured show mode.
				if ((ShowMode & BXConfigurationUtility.ShowMode) == 0)
					return false;
				return true;
			}
		}

		#region ClientClickEventHandling
		private EventHandler mClientClickEventHandler;
		public EventHandler ClientClickEventHandler
		{
			get { return mClientClickEventHandler; }
			set { mClientClickEventHandler = value; }
		}

		#region IPostBackEventHandler Members

		/// <summary>
		/// With a page, the handler runs only if a client script manager and session exist and
		/// ValidateEvent accepts this control for the current session id; any failure returns
		/// silently. Without a page the handler is called directly. The event argument is not used.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			// Check current request.
			if (Page != null)
			{
				ClientScriptManager csm = Page.ClientScript;
				if (csm == null)
					return;
				HttpSessionState session = Page.Session;
				if (session == null)
					return;
				try
				{
					csm.ValidateEvent(this.UniqueID, session.SessionID);
				}
				catch
				{
					// Validation fails without callback crashing. So just return now.
					return;
				}
			}
			if (mClientClickEventHandler != null)
			{
				EventArgs e = new EventArgs();
				mClientClickEventHandler(this, e);
			}
		}

		#endregion
		#endregion
	}
}
