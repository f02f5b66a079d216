/*
 * Builds popup menu entries as controls that each reduce themselves to a dictionary of named
 * parameters such as TEXT, TITLE, ONCLICK, ICONCLASS and ID. A separator yields only SEPARATOR,
 * while a container serializes its children in list order into an array under MENU, so nested
 * containers give a nested tree of dictionaries. An item's ONCLICK either navigates to ActionUrl
 * or runs client script. When no script is given but a server handler is set, the script is a
 * postback reference to the item, and that postback comes back through RaisePostBackEvent to the
 * handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Text;

using System.Web;
using System.Web.SessionState;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using Nordenex.IO;
using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Security;

namespace Nordenex.UI
{
	/// <summary>
	/// Common base for every menu entry; the container relies only on SerializeParameters to turn
	/// any mix of items, separators and sub-containers into its MENU array.
	/// </summary>
	[
	ParseChildren(true),
	PersistChildren(false),
	ToolboxItem(false)
	]
	public abstract class BXPopupMenuBaseItem : Control
	{
		/// <summary>
		/// Called by a container on each child in list order; the returned dictionary is stored
		/// as-is in the parent's MENU array.
		/// </summary>
		public abstract Dictionary<string, object> SerializeParameters();

		private Page mParentMenuPage = null;
	}

	[
	ParseChildren(true),
	PersistChildren(false),
	ToolboxItem(false)
	]
	public class BXPopupMenuSeparator : BXPopupMenuBaseItem
	{
		/// <summary>
		/// A separator carries no text or action, only the SEPARATOR flag.
		/// </summary>
		public override Dictionary<string, object> SerializeParameters()
		{
			Dictionary<string, object> parms = new Dictionary<string, object>();
			parms["SEPARATOR"] = true;
			return parms;
		}
	}

	/// <summary>
	/// A clickable entry; it implements IPostBackEventHandler so that the postback reference
	/// produced by CurrentClientClickScript is routed back to this control.
	/// </summary>
	[
	ParseChildren(true),
	PersistChildren(false),
	ToolboxItem(false)
	]
	public class BXPopupMenuItem : BXPopupMenuBaseItem, IPostBackEventHandler
	{
		internal Table table;

		internal TableCell gutter;
		internal TableCell item;

		/// <summary>
		/// Registration happens only when both a server handler exists and async handling is
		/// requested; without a ScriptManager on the page this throws rather than silently falling
		/// back to a full postback.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			if (mClientClickEventHandler != null && mUseAsyncClientClickEventHandling)
			{
				ScriptManager sm = (Page != null) ? ScriptManager.GetCurrent(Page) : null;

				if (sm == null)
					throw new InvalidOperationException("Could not get ScriptManager instance!");

				sm.RegisterAsyncPostBackControl(this);
			}

			base.OnPreRender(e);
		}

		private bool mUseAsyncClientClickEventHandling = false;
		public bool UseAsyncClientClickEventHandling
		{
			get { return mUseAsyncClientClickEventHandling; }
			set { mUseAsyncClientClickEventHandling = value; }
		}

		
		private string text = string.Empty;
		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		public string Text
		{
			get
			{
				return this.text;
			}

			set
			{
				this.text = value;
			}
		}

		private string title = string.Empty;
		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)]
		public string Title
		{
			get
			{
				return this.title;
			}

			set
			{
				this.title = value;
			}
		}

		private string script = string.Empty;
		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
		PersistenceMode(PersistenceMode.Attribute)
		]
		public string ClientClickScript
		{
			get
			{
				return script;
			}
			set
			{
				script = value;
			}
		}

		private string iconclass = string.Empty;
		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		public string IconCssClass
		{
			get
			{
				return this.iconclass;
			}

			set
			{
				this.iconclass = value;
			}
		}

		private string gutterId = string.Empty;
		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		public string GutterID
		{
			get
			{
				return gutterId;
			}

			set
			{
				gutterId = value;
			}
		}

		private string _backgroundImagePath = string.Empty;
		public string BackgroundImagePath
		{
			get
			{
				return _backgroundImagePath;
			}
			set
			{
				_backgroundImagePath = value;
			}
		}

		private bool enablePostBack = true;
		public bool EnablePostBack
		{
			get
			{
				return enablePostBack;
			}

			set
			{
				enablePostBack = value;
			}
		}

		private string actionUrl = string.Empty;
		public string ActionUrl
		{
			get
			{
				return actionUrl;
			}

			set
			{
				// A null URL is stored as empty so the navigation script built in
				// SerializeParameters never concatenates null.
				actionUrl = (value == null) ? string.Empty : value;
			}
		}

		private bool mIsDefault = false;
		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		public bool IsDefault
		{
			get
			{
				return mIsDefault;
			}

			set
			{
				mIsDefault = value;
			}
		}


		/// <summary>
		/// Client onclick event handler.
		/// </summary>
		private EventHandler mClientClickEventHandler;
		/// <summary>
		/// Invoked from RaisePostBackEvent; setting it also makes CurrentClientClickScript emit a
		/// postback reference when ClientClickScript is empty.
		/// </summary>
		public EventHandler ClientClickEventHandler
		{
			get
			{
				return mClientClickEventHandler;
			}

			set
			{
				mClientClickEventHandler = value;
			}
		}

		/// <summary>
		/// Precedence is an explicit ClientClickScript, then a postback reference to this item when
		/// a handler is set, then empty; the middle case throws if the control is not on a Page.
		/// </summary>
		public string CurrentClientClickScript
		{
			get
			{
				if (!String.IsNullOrEmpty(ClientClickScript))
					return ClientClickScript;

				if (ClientClickEventHandler != null)
				{
					ClientScriptManager csman = (Page != null) ? Page.ClientScript : null;

					if (csman == null)
						throw new InvalidOperationException("Could not find ClientScriptManager!");

					return csman.GetPostBackEventReference(this, String.Empty);
				}

				return String.Empty;
			}
		}

		/// <summary>
		/// TEXT is always present, empty when Text is null or empty, while TITLE, ONCLICK,
		/// BACKGROUND_IMAGE, ICONCLASS and ID appear only when non-empty, and DEFAULT only when
		/// true.
		/// </summary>
		public override Dictionary<string, object> SerializeParameters()
		{
			Dictionary<string, object> parms = new Dictionary<string, object>();

			if (IsDefault)
				parms["DEFAULT"] = true;

			parms["TEXT"] = string.IsNullOrEmpty(Text) ? string.Empty : BXJSUtility.JSHEncode(Text);

			if (!string.IsNullOrEmpty(Title))
				parms["TITLE"] = BXJSUtility.JSHEncode(Title);

			// With EnablePostBack false the action is always a navigation script, e.g. ActionUrl
			// "/admin/" gives window.location="" around the JSHEncode result of "/admin/", so
			// ONCLICK is then never omitted; with it true ONCLICK is omitted when
			// CurrentClientClickScript is empty.
			string action = EnablePostBack ? CurrentClientClickScript : ("window.location=\"" + BXJSUtility.JSHEncode(ActionUrl) + "\";");

			if (!string.IsNullOrEmpty(action))
				parms["ONCLICK"] = action;

			if (!string.IsNullOrEmpty(BackgroundImagePath))
			{
				// An app-relative path is made absolute against the application root, e.g.
				// "~/img/a.png" in an application at "/site" becomes "/site/img/a.png"; any other
				// path is passed through unchanged.
				parms["BACKGROUND_IMAGE"] = VirtualPathUtility.IsAppRelative(BackgroundImagePath) ? VirtualPathUtility.ToAbsolute(BackgroundImagePath) : BackgroundImagePath;
			}

			if (!string.IsNullOrEmpty(IconCssClass))
				parms["ICONCLASS"] = IconCssClass;

			if (!string.IsNullOrEmpty(GutterID))
				parms["ID"] = GutterID;

			return parms;
		}

		public BXPopupMenuItem()
		{
		}

		/// <summary>
		/// Fills the icon class and text from the standard operation through
		/// BXComponentPopupMenuInfo, leaving the action to be set separately.
		/// </summary>
		public BXPopupMenuItem(BXComponentPopupMenuStandardOperation stdOperation)
		{
			IconCssClass = BXComponentPopupMenuInfo.StandardOperationIconCssClass(stdOperation);
			Text = BXComponentPopupMenuInfo.StandardOperationName(stdOperation);
		}

		/// <summary>
		/// The event argument is ignored, since the postback reference is built with an empty one;
		/// without a handler the postback does nothing.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			if (mClientClickEventHandler != null)
			{
				EventArgs eargs = new EventArgs();
				mClientClickEventHandler(this, eargs);
			}
		}
	}

	/// <summary>
	/// A submenu entry with text, title, icon and ID like an item but no click action; its children
	/// are serialized under MENU.
	/// </summary>
	[
	ParseChildren(true) ,
	PersistChildren(false) ,
	ToolboxItem(false)
	]
	public class BXPopupMenuItemContainer : BXPopupMenuBaseItem
	{ 

		public string Text
		{
			get
			{
				return mText;
			}

			set
			{
				mText = value;
			}
		}

		public string IconCssClass
		{
			get
			{
				return mIconCssClass;
			}

			set
			{
				mIconCssClass = value;
			}
		}

		public string GutterID
		{
			get
			{
				return mGutterId;
			}

			set
			{
				mGutterId = value;
			}
		}

		public string Title
		{
			get
			{
				return mTitle;
			}

			set
			{
				mTitle = value;
			}
		}

		/// <summary>
		/// The list is created on first access, so reading ItemsCount instead does not allocate
		/// one.
		/// </summary>
		public List<BXPopupMenuBaseItem> Items
		{
			get
			{
				if (mItems == null)
					mItems = new List<BXPopupMenuBaseItem>();

				return mItems;
			}
		}

		public int ItemsCount
		{
			get { return ((mItems != null) ? mItems.Count : 0); }
		}

		public override Dictionary<string, object> SerializeParameters()
		{
			Dictionary<string, object> parms = new Dictionary<string, object>();

			parms["TEXT"] = string.IsNullOrEmpty(Text) ? string.Empty : BXJSUtility.JSHEncode(Text);

			if (!string.IsNullOrEmpty(Title))
				parms["TITLE"] = BXJSUtility.JSHEncode(Title);

			if (!string.IsNullOrEmpty(IconCssClass))
				parms["ICONCLASS"] = IconCssClass;

			if (!string.IsNullOrEmpty(GutterID))
				parms["ID"] = GutterID;

			// Children are serialized recursively; with no children the MENU key is omitted
			// entirely rather than set to an empty array.
			int cnt = (mItems != null) ? mItems.Count : 0;
			if (cnt > 0)
			{
				Dictionary<string, object>[] serializedSubItems = new Dictionary<string, object>[cnt];
				for (int i = 0; i < cnt; i++)
					serializedSubItems[i] = mItems[i].SerializeParameters();

				parms["MENU"] = serializedSubItems;
			}

			return parms;
		}

		private List<BXPopupMenuBaseItem> mItems = null;

		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		private string mText = string.Empty;

		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		private string mIconCssClass = string.Empty;

		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		private string mGutterId = string.Empty;

		[
		DefaultValue(""),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Visible) ,
		PersistenceMode(PersistenceMode.Attribute)
		]
		private string mTitle = string.Empty;
	}

}
