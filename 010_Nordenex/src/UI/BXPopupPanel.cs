/*
 * Renders a popup command menu from a list of CommandItems and a child menu control. At pre-render
 * it serialises each item's text, title, icon class, default flag and a generated click script
 * into a client array on a window object named by the client ID. A generated click script calls
 * the client PreClick confirmation, then the item's own script, then DoClick with the item's id
 * and a postback reference. On postback the argument is split at the first "$", and CommandClick
 * is raised only when the part before it matches a listed item's UserCommandId.
 */
using System;
using System.Collections.Generic;
using Nordenex.Services.Js;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Drawing.Design;

namespace Nordenex.UI
{

	#region BXPopupPanel

	/// <summary>
	/// Represents the Nordenex Popup panel used as context menu dropped by button (look and feeel in right button dom elements)
	/// </summary>
	[ToolboxData("<{0}:BXPopupPanel runat=server></{0}:BXPopupPanel>")]
	public class BXPopupPanel : CompositeControl, IPostBackEventHandler, IAjaxPostbackState
	{
		#region Members

		#region Members: Commands
		private Collection<CommandItem> _items;
		#endregion

		#region Members: popupMenu

		/// <summary>Для селектора меню</summary>
		private BXPopupMenu popupMenu = new BXPopupMenu();
		#endregion

		#endregion

		#region Properties

		#region Properties: JSObject
		/// <summary>
		/// Returns client JS object name by client ID
		/// </summary>
		[
		Browsable(false),
		Themeable(false)
		]
		public string JSObject
		{
			// Generated scripts use this value as the property name on window.
			get { return this.ClientID; }
		}
		#endregion

		#region Properties: Commands
		/// <summary>
		/// Коллекция комманд доступных в списке выбора
		/// </summary>
		[
		DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content),
		PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)
		]
		public Collection<CommandItem> Commands
		{
			get
			{
				if (this._items == null)
				{
					_items = new Collection<CommandItem>();
				}
				return this._items;
			}
		}
		#endregion

		#endregion

		#region Events

		#region Events: CommandClick
		/// <summary>Событие о выборе любой комманды из списка</summary>
		[Description("Raises when user clicks in one of the commands in pop up menu")]
		[Category("Action")]
		public event EventHandler<CommandItemEventArgs> CommandClick;
		#endregion

		#endregion

		#region Methods

		#region Methods: GetMessage

		/// <summary>Получить сообщение ид группы текущего файла.message.php PopupPanel.{ид}</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessage(string id)
		{
			return this.GetMessageG("PopupPanel." + id);
		}

		/// <summary>Получить сообщение ид группы текущего файла.message.php PopupPanel.{ид}</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessageG(string id)
		{
			return System.Web.HttpUtility.HtmlEncode(this.GetMessageRawG(id));
		}

		/// <summary>Получить сырое сообщение ид группы текущего файла.message.php PopupPanel.{ид}</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessageRaw(string id)
		{
			return this.GetMessageRawG("PopupPanel." + id);
		}

		/// <summary>Получить сырое сообщение</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessageRawG(string id)
		{
			if (this.DesignMode) return id;
			return Nordenex.Services.BXLoc.GetModuleMessage("main",id);
		}

		#endregion

		/// <summary>
		/// Replaces the menu with a single inactive "no operations" item
		/// </summary>
		public void SetNoOperations()
		{
			// All existing commands are removed. The "return false;" script is placed before
			// DoClick by BuildOnClickScript, so clicking the item returns before any postback.
			this.Commands.Clear();
			CommandItem ci = new CommandItem(CommandItem.CommandType.User);
			ci.UserCommandId = "nop";
			ci.ItemText = this.GetMessage("NoOperations");
			ci.ItemTitle = this.GetMessage("NoOperations");
			ci.OnClickScript = "return false;";
			this.Commands.Add(ci);
		}
		
		/// <summary>
		/// Did the item click handler registered for item delegate?
		/// </summary>
		/// <param name="methodname">Method name</param>
		public bool IsCommandClickHandlerRegistered(string methodname)
		{
			// Only the method name is compared, so a handler with that name on any class counts as
			// a match.
			var mc = this.CommandClick;
			if (mc != null)
			{
				Delegate[] dx = mc.GetInvocationList();
				if (dx != null)
				{
					for (int i = 0; i < dx.Length; ++i)
					{
						if (dx[i].Method.Name == methodname)
							return true;
					}
				}
			}
			return false;
		}

		public string BuildOnClickScript(CommandItem e)
		{
			if (e == null)
				return "";

			// A placeholder argument is requested and its quoted form replaced with the bare
			// identifier cmd. The reference then posts whatever the client-side variable cmd
			// holds, e.g. "__doPostBack('p','#COMMAND_ARGUMENT#')" becomes
			// "__doPostBack('p',cmd)".
			string clickRef = Page.ClientScript.GetPostBackEventReference(this, "#COMMAND_ARGUMENT#");
			clickRef = clickRef.Replace("'#COMMAND_ARGUMENT#'", "cmd");
			StringBuilder script = new StringBuilder(string.Format("var UserData={0}.currentUserData;", this.JSObject));
			// Custom confirmation text is used only when confirmation is on and the text is
			// non-empty. Otherwise PreClick gets just the true or false flag.
			if (e.ShowConfirmDialog && !string.IsNullOrEmpty(e.ConfirmDialogText))
			{
				script.AppendFormat(" if(!{0}.PreClickWithCustomConfirm('{1}')) return false;", this.JSObject, BXJSUtility.Encode(e.ConfirmDialogText));
			}
			else
			{
				script.AppendFormat(" if(!{0}.PreClick({1})) return false;", this.JSObject, (e.ShowConfirmDialog ? "true" : "false"));
			}
			// The item's OnClickScript is inserted unencoded, while the command id and the
			// postback reference are JS-encoded string arguments to DoClick.
			script.AppendFormat(" {0}; {1}.DoClick('{2}', '{3}');", e.OnClickScript, this.JSObject, BXJSUtility.Encode(e.UserCommandId ?? string.Empty), BXJSUtility.Encode(clickRef));
			return script.ToString();
		}

		#region Control Handle
		protected override void CreateChildControls()
		{
			this.Controls.Clear();
			this.Controls.Add(this.popupMenu);
			this.ChildControlsCreated = true;
		}

		protected override void OnInit(EventArgs e)
		{
			// The menu ID is fixed at "m" in OnInit, so its client ID is settled before scripts
			// refer to it.
			popupMenu.ID = "m";
			this.PrepareResourcesForRendering();
		}

		protected override void OnPreRender(EventArgs e)
		{
			if (!this.DesignMode)
				this.RegisterJavaScript();
		}

		protected void RegisterJavaScript()
		{
			StringBuilder script = new StringBuilder();
			script.AppendFormat("window.{0} = new BXPopupPanel('{1}');\n"
				, this.JSObject
				, Nordenex.Services.Js.BXJSUtility.Encode(this.GetMessageRaw("Confirmation"))
			);
			// The menu's ClientID is emitted unquoted, as a script expression.
			script.AppendFormat("window.{0}.internalMenu = {1};\n", this.JSObject, popupMenu.ClientID);
			List<Dictionary<string, object>> itemList = new List<Dictionary<string, object>>();

			for (int idx = 0; idx < this.Commands.Count; idx++)
			{
				CommandItem cmItem = this.Commands[idx];
				Dictionary<string, object> itemProps = new Dictionary<string, object>();
				itemList.Add(itemProps);
				// Separator items carry only the SEPARATOR flag, and other items get the full
				// property set.
				if (cmItem.ItemCommandType == CommandItem.CommandType.Separator)
				{
					itemProps.Add("SEPARATOR", true);
				}
				else
				{
					itemProps.Add("TEXT", cmItem.ItemText);
					itemProps.Add("TITLE", cmItem.ItemTitle);
					itemProps.Add("ICONCLASS", cmItem.IconClass);
					string onClick = BuildOnClickScript(cmItem);
					itemProps.Add("ONCLICK", onClick);
					itemProps.Add("DEFAULT", cmItem.Default);
				}
			}
			script.AppendFormat("window.{0}.commandItems = {1};\n", this.JSObject, Nordenex.Services.Js.BXJSUtility.BuildJSArray(itemList));
			string finalScript = script.ToString();
			// Registration is deferred to the menu's PreRender, which runs after this OnPreRender.
			// The script text is already fixed at that point, so later changes to Commands are not
			// reflected.
			popupMenu.PreRender += new EventHandler(
				delegate(object sender, EventArgs e)
				{
					ScriptManager.RegisterClientScriptBlock(this, typeof(BXPopupPanel), this.ClientID, finalScript, true);
				});
		}

		protected void PrepareResourcesForRendering()
		{
			if (!this.DesignMode)
			{
				// Client script includes are registered during OnInit and skipped in design mode.
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/admin_tools.js");
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/utils.js");
				BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXPopupPanel.js");
			}
		}
		#endregion

		#region IPostBackEventHandler
		public void RaisePostBackEvent(string eventArgument)
		{
			if (string.IsNullOrEmpty(eventArgument))
				return;
			// Input without "$" is ignored. "delete$42" splits into command "delete" and argument
			// "42".
			int idx = eventArgument.IndexOf('$');
			if (idx >= 0)
			{
				string cmd = eventArgument.Substring(0, idx);
				string arg = eventArgument.Substring(idx + 1);
				CommandItemEventArgs e = new CommandItemEventArgs(cmd, arg);
				HandleEvent(e);
			}
		}

		private bool HandleEvent(CommandItemEventArgs e)
		{
			foreach (CommandItem item in Commands)
			{
				// The first item with a matching UserCommandId raises CommandClick once. An
				// unmatched command raises nothing, and RaisePostBackEvent does not use the
				// returned flag.
				if (item.UserCommandId == e.CommandName)
				{
					OnCommandClick(e);
					return true;
				}
			}
			return false;
		}

		protected virtual void OnCommandClick(CommandItemEventArgs e)
		{
			if (this.CommandClick != null)
			{
				this.CommandClick(this, e);
			}
		}

		#endregion

		#region IAjaxPostbackState
		/// <summary>Готовы обрабатывать AJAX-запрос</summary>
		public bool IsAsyncStarter
		{
			get
			{
				ScriptManager sm = ScriptManager.GetCurrent(Page);
				if (sm == null) return false;
				// An async postback counts as started here when its source element ID equals this
				// ID or contains it anywhere as a substring.
				return (sm.IsInAsyncPostBack && (sm.AsyncPostBackSourceElementID == this.ID || sm.AsyncPostBackSourceElementID.IndexOf(this.ID) != -1));
			}
		}

		/// <summary>Нужно обновить зависимые от заполнения данные и перерисоваться</summary>
		public bool RequiresScriptDataBinding
		{
			get { return false; }
			set { throw new Exception("The method or operation is not implemented."); }
		}

		/// <summary>Сгенерировать новый JS-шаблон для AJAX</summary>
		public void PrepareClientScriptAfterAsync()
		{
			throw new Exception("The method or operation is not implemented.");
		}
		#endregion

		#endregion

	}
	#endregion

}
