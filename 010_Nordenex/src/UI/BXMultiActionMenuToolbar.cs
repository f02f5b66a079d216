/*
 * Builds a one-row table for group commands. It holds one cell per item that implements
 * IBXMamTableCellItem, a cell with a drop-down of IBXMamListItem commands and an Apply button, a
 * "for all" cell, and a confirmation cell kept last. Commands reach CommandClick through the Apply
 * button or RaisePostBackEvent, with the "for all" state attached. When the host sets ToolBarType
 * to Apply with an ApplyCommandName, Render shows only the confirmation cell, and its buttons
 * raise UserMadeChoice and return the bar to View. OnPreRender attaches confirm and user scripts
 * to the image commands, raises PreRenderComplete, then registers the client object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	#region BXMultiActionMenuToolbar

	/// <summary>
	/// Toolbar of group operations for the checked rows of a BXGridView. In View mode it shows the
	/// command buttons, the list of commands with its Apply button and the "for all" check box; a
	/// command raises CommandClick. In Apply mode it shows only the confirmation bar for
	/// ApplyCommandName; its buttons raise UserMadeChoice.
	/// </summary>
	[ToolboxData("<{0}:BXMultiActionMenuToolbar runat=\"server\"></{0}:BXMultiActionMenuToolbar>")]
	[DefaultEvent("CommandClick")]
	[ParseChildren(true, "Items")]
	[PersistChildren(false)]
	public class BXMultiActionMenuToolbar : CompositeControl, IPostBackContainer, IPostBackEventHandler, IAjaxPostbackState
	{
		public enum BarType
		{
			View = 0,
			Apply = 1
		}

		public enum ApplyTargetType
		{
			MultiActionToolBar = 0,
			PopupPanel = 1
		}

		#region Members

		private Collection<BXMultiActionMenuToolbarItem> _Items;
		/// <summary>
		/// Per-request flag set by the ToolBarType setter. It is not stored in view state.
		/// </summary>
		private bool _barTypeChanged = false;
		private bool _defaultActive = true;

		/// <summary>
		/// Link buttons found in the table cells, either directly or as the first control of an
		/// UpdatePanel's template. OnPreRender sets their client scripts and the client object
		/// enables or disables them.
		/// </summary>
		protected Collection<BXCmtLinkButton> cmdImage = new Collection<BXCmtLinkButton>();
		protected DropDownList cmdList;
		protected Button cmdApply;
		protected CheckBox forAllCB;
		protected Button confirmApply;
		protected Button confirmCancel;

		#endregion

		#region Properties

		[
		DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
		PersistenceMode(PersistenceMode.InnerDefaultProperty)
		]
		public Collection<BXMultiActionMenuToolbarItem> Items
		{
			get
			{
				if (this._Items == null)
					this._Items = new Collection<BXMultiActionMenuToolbarItem>();
				return this._Items;
			}
		}

		/// <summary>
		/// Kept in the view state, so the confirmation bar survives the postback that shows it.
		/// </summary>
		[Browsable(false)]
		public BarType ToolBarType
		{
			get
			{
				object o = ViewState["ToolBarType"];
				return o != null ? (BarType)o : BarType.View;
			}
			set
			{
				// Only a real change sets the flag and captures "for all". Setting Apply while
				// already in Apply keeps the earlier ApplyForAll.
				if (this.ToolBarType != value)
				{
					this._barTypeChanged = true;
					// The "for all" choice made with the command is kept for the confirmation.
					if (value == BarType.Apply)
						ViewState["ApplyForAll"] = this.IsForAllChecked;
				}
				ViewState["ToolBarType"] = value;
			}
		}

		/// <summary>
		/// True when ToolBarType was changed during the current request.
		/// </summary>
		[Browsable(false)]
		public bool BarTypeChanged
		{
			get { return this._barTypeChanged; }
		}

		[Browsable(false)]
		public ApplyTargetType ApplyTarget
		{
			get
			{
				object o = ViewState["ApplyTarget"];
				return o != null ? (ApplyTargetType)o : ApplyTargetType.MultiActionToolBar;
			}
			set { ViewState["ApplyTarget"] = value; }
		}

		/// <summary>
		/// Command confirmed by the Apply bar.
		/// </summary>
		[Browsable(false)]
		public string ApplyCommandName
		{
			// Null becomes empty. FindCommand then finds nothing unless an item has an empty
			// command name.
			get { return (string)ViewState["ApplyCommandName"] ?? string.Empty; }
			set { ViewState["ApplyCommandName"] = value; }
		}

		/// <summary>
		/// Whether the commands are active before anything is checked; the grid turns this off and
		/// activates them on the client when rows get checked.
		/// </summary>
		[DefaultValue(true)]
		public bool DefaultActive
		{
			get { return this._defaultActive; }
			set { this._defaultActive = value; }
		}

		private bool IsForAllChecked
		{
			get
			{
				EnsureChildControls();
				// Creates the children if needed, so the check box exists before it is read.
				return this.forAllCB != null && this.forAllCB.Checked;
			}
		}

		#endregion

		#region Events

		private EventHandler<CommandClickEventArgs> CommandClickEvent;
		public event EventHandler<CommandClickEventArgs> CommandClick
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.CommandClickEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.CommandClickEvent -= value; }
		}

		private EventHandler<UserMadeChoiceEventArgs> UserMadeChoiceEvent;
		public event EventHandler<UserMadeChoiceEventArgs> UserMadeChoice
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.UserMadeChoiceEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.UserMadeChoiceEvent -= value; }
		}

		private EventHandler<PreRenderCompleteEventArgs> PreRenderCompleteEvent;
		public event EventHandler<PreRenderCompleteEventArgs> PreRenderComplete
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.PreRenderCompleteEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.PreRenderCompleteEvent -= value; }
		}

		#endregion

		#region Methods

		private string GetMessageRaw(string id)
		{
			if (this.DesignMode) return id;
			return BXLoc.GetModuleMessage("main", "MultiActionMenuToolbar." + id);
		}

		/// <summary>
		/// Name of the client object of the toolbar.
		/// </summary>
		public string GetJSObjectName()
		{
			return "BXMultiActionMenuToolbar_" + this.ClientID;
		}

		protected virtual void OnCommandClick(CommandClickEventArgs e)
		{
			if (this.CommandClickEvent != null)
				this.CommandClickEvent(this, e);
		}

		protected virtual void OnUserMadeChoice(UserMadeChoiceEventArgs e)
		{
			if (this.UserMadeChoiceEvent != null)
				this.UserMadeChoiceEvent(this, e);
		}

		protected virtual void OnPreRenderComplete(PreRenderCompleteEventArgs e)
		{
			if (this.PreRenderCompleteEvent != null)
				this.PreRenderCompleteEvent(this, e);
		}

		private BXMamCommandItem FindCommand(string commandName)
		{
			// The first item with a matching name wins. Items that are not BXMamCommandItem are
			// skipped.
			foreach (BXMultiActionMenuToolbarItem item in Items)
			{
				BXMamCommandItem command = item as BXMamCommandItem;
				if (command != null && command.CommandName == commandName)
					return command;
			}
			return null;
		}

		#region Control Handle

		protected override void CreateChildControls()
		{
			this.Controls.Clear();
			// Cleared together with Controls, so a rebuild does not keep link buttons from an
			// earlier table.
			this.cmdImage.Clear();

			Table table = new Table();
			table.CellPadding = 0;
			table.CellSpacing = 0;
			table.CssClass = "multiaction";
			TableRow row = new TableRow();
			table.Rows.Add(row);
			this.Controls.Add(table);

			List<BXMultiActionMenuToolbarItem> listItems = new List<BXMultiActionMenuToolbarItem>();
			foreach (BXMultiActionMenuToolbarItem item in Items)
			{
				IBXMamTableCellItem cellItem = item as IBXMamTableCellItem;
				if (cellItem != null)
				{
					// The active flag is handed to each cell, so its commands start disabled when
					// the grid is to enable them on the client.
					TableCell cell = cellItem.InitializeCell(this, this._defaultActive);
					row.Cells.Add(cell);
					foreach (Control c in cell.Controls)
					{
						BXCmtLinkButton lb = c as BXCmtLinkButton;
						// Inside an UpdatePanel, only the first control of the content template is
						// checked for a link button.
						if (lb == null && c is UpdatePanel && ((UpdatePanel)c).ContentTemplateContainer.Controls.Count > 0)
							lb = ((UpdatePanel)c).ContentTemplateContainer.Controls[0] as BXCmtLinkButton;
						if (lb != null)
							this.cmdImage.Add(lb);
					}
				}
				else if (item is IBXMamListItem)
					listItems.Add(item);
			}

			// The list of commands with its Apply button
			this.cmdList = new DropDownList();
			this.cmdList.ID = "cmdList";
			// The first entry has an empty value; CmdApply_Click ignores it, so Apply does nothing
			// until a command is picked.
			this.cmdList.Items.Add(new ListItem(this.GetMessageRaw("SelectAction"), string.Empty));
			foreach (BXMultiActionMenuToolbarItem item in listItems)
				this.cmdList.Items.Add(((IBXMamListItem)item).InitializeListItem());
			this.cmdList.Enabled = this._defaultActive;
			this.cmdApply = new Button();
			this.cmdApply.ID = "cmdApply";
			this.cmdApply.Text = this.GetMessageRaw("Apply");
			this.cmdApply.CausesValidation = false;
			this.cmdApply.Enabled = this._defaultActive;
			this.cmdApply.Click += new EventHandler(this.CmdApply_Click);
			TableCell listCell = new TableCell();
			listCell.CssClass = "list";
			listCell.Controls.Add(this.cmdList);
			listCell.Controls.Add(this.cmdApply);
			// Hidden rather than left out when there are no list commands, so the confirmation
			// cell still stays last.
			listCell.Visible = listItems.Count > 0;
			row.Cells.Add(listCell);

			// "for all" check box
			this.forAllCB = new CheckBox();
			this.forAllCB.ID = "forAll";
			this.forAllCB.Text = this.GetMessageRaw("ForAll");
			TableCell forAllCell = new TableCell();
			forAllCell.CssClass = "forall";
			forAllCell.Controls.Add(this.forAllCB);
			row.Cells.Add(forAllCell);

			// Confirmation bar
			this.confirmApply = new Button();
			this.confirmApply.ID = "confirmApply";
			this.confirmApply.Text = this.GetMessageRaw("ConfirmApply");
			this.confirmApply.CausesValidation = false;
			this.confirmApply.Click += new EventHandler(this.ConfirmApply_Click);
			this.confirmCancel = new Button();
			this.confirmCancel.ID = "confirmCancel";
			this.confirmCancel.Text = this.GetMessageRaw("ConfirmCancel");
			this.confirmCancel.CausesValidation = false;
			this.confirmCancel.Click += new EventHandler(this.ConfirmCancel_Click);
			TableCell confirmCell = new TableCell();
			confirmCell.CssClass = "confirm";
			confirmCell.Controls.Add(this.confirmApply);
			confirmCell.Controls.Add(this.confirmCancel);
			// Render assumes this cell is the last one in the row; cells added after it would take
			// its place.
			row.Cells.Add(confirmCell);

			this.ChildControlsCreated = true;
		}

		private void CmdApply_Click(object sender, EventArgs e)
		{
			string commandName = this.cmdList.SelectedValue;
			if (string.IsNullOrEmpty(commandName))
				return;

			// The matching command item, or null if none matches, travels as the CommandArgument.
			this.OnCommandClick(new CommandClickEventArgs(new CommandEventArgs(commandName, this.FindCommand(commandName)), this.forAllCB.Checked));
		}

		private void ConfirmApply_Click(object sender, EventArgs e)
		{
			this.RaiseUserChoice(UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand);
		}

		private void ConfirmCancel_Click(object sender, EventArgs e)
		{
			this.RaiseUserChoice(UserMadeChoiceEventArgs.ApplyChoice.CancelCommand);
		}

		private void RaiseUserChoice(UserMadeChoiceEventArgs.ApplyChoice choice)
		{
			string commandName = this.ApplyCommandName;
			UserMadeChoiceEventArgs args = new UserMadeChoiceEventArgs(choice, UserMadeChoiceEventArgs.ChoiceState.Confirmed);
			args.InitializeCommandArgs(commandName, this.FindCommand(commandName));
			// Uses the "for all" state captured when the bar switched to Apply, not the check box
			// now, which Apply mode does not show.
			object forAll = ViewState["ApplyForAll"];
			args.SetApplyForAll(forAll != null && (bool)forAll);
			// The bar goes back to View unless a handler puts it into Apply mode again.
			this.ToolBarType = BarType.View;
			this.OnUserMadeChoice(args);
		}

		protected override void OnPreRender(EventArgs e)
		{
			BXPage.RegisterThemeStyle("BXContextMenuToolbar.css");
			base.OnPreRender(e);
			EnsureChildControls();

			BXMamImageButton childCmd;
			string userJs;
			// Only link buttons tied to a BXMamImageButton get a script. The script is rebuilt
			// from empty each time, so nothing is carried over from an earlier render.
			foreach (BXCmtLinkButton lb in this.cmdImage)
			{
				childCmd = lb.AssociatedCommand as BXMamImageButton;
				if (childCmd == null) continue;
				userJs = string.Empty;

				if (childCmd.ShowConfirmDialog)
				{
					// The text for all rows is used while "for all" is checked.
					string text = string.IsNullOrEmpty(childCmd.ConfirmDialogText) ? this.GetMessageRaw("Confirmation") : childCmd.ConfirmDialogText;
					string textAll = string.IsNullOrEmpty(childCmd.ConfirmDialogTextAll) ? text : childCmd.ConfirmDialogTextAll;
					// Decides the wording at click time: while the "for all" box exists and is
					// checked, textAll is shown; otherwise text is shown. Declining returns false,
					// so the click goes no further.
					userJs += string.Format("if (!window.confirm(document.getElementById('{0}') && document.getElementById('{0}').checked ? '{1}' : '{2}')) return false; ",
						this.forAllCB.ClientID, BXJSUtility.Encode(textAll), BXJSUtility.Encode(text));
				}
				if (!string.IsNullOrEmpty(childCmd.OnClickScript))
				{
					userJs += childCmd.OnClickScript;
					// The command's own script is appended after the confirm check, so it runs
					// only once the user accepts.
					lb.UserScriptOnly = true;
				}
				lb.OnClientClick = userJs;
			}

			// Raised after the command scripts are set and before the client object is registered,
			// so handlers can still change those controls.
			this.OnPreRenderComplete(new PreRenderCompleteEventArgs(this.cmdImage, this.cmdList, this.cmdApply, this.forAllCB));

			ScriptManager.RegisterStartupScript(this, GetType(), this.ClientID, this.GetClientObjectScript(), true);
		}

		/// <summary>
		/// Client object used by the grid: SetActive enables or disables the commands, IsForAll
		/// reads the "for all" check box.
		/// </summary>
		private string GetClientObjectScript()
		{
			List<string> ids = new List<string>();
			// The client object covers the link buttons, the list and the Apply button, but not
			// the "for all" box or the confirmation buttons. SetActive skips any ID not present in
			// the page.
			foreach (BXCmtLinkButton lb in this.cmdImage)
				ids.Add("'" + BXJSUtility.Encode(lb.ClientID) + "'");
			ids.Add("'" + BXJSUtility.Encode(this.cmdList.ClientID) + "'");
			ids.Add("'" + BXJSUtility.Encode(this.cmdApply.ClientID) + "'");

			return string.Format(
				"window.{0} = {{ 'ids':[{1}], 'forAll':'{2}',"
				+ " 'IsForAll':function(){{ var cb = document.getElementById(this.forAll); return cb ? cb.checked : false; }},"
				+ " 'SetActive':function(active){{ for(var i = 0; i < this.ids.length; i++){{ var el = document.getElementById(this.ids[i]); if(el) el.disabled = !active; }} }} }};",
				this.GetJSObjectName(), string.Join(",", ids.ToArray()), BXJSUtility.Encode(this.forAllCB.ClientID));
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// Registers the pair that RaisePostBackEvent validates. With no page, script manager
			// or session, nothing is registered.
			if ((Page != null) && (Page.ClientScript != null) && (Page.Session != null))
				Page.ClientScript.RegisterForEventValidation(this.UniqueID, Page.Session.SessionID);

			EnsureChildControls();
			bool apply = this.ToolBarType == BarType.Apply;
			Table table = (Table)this.Controls[0];
			if (this.Width != Unit.Empty)
				table.Width = this.Width;
			TableRow row = table.Rows[0];
			// In Apply mode only the confirmation cell (the last one) is shown.
			if (apply)
				for (int i = 0; i < row.Cells.Count - 1; i++)
					row.Cells[i].Visible = false;
			// In View mode only the confirmation cell is hidden. In Apply mode it is the only one
			// shown.
			row.Cells[row.Cells.Count - 1].Visible = apply;

			base.Render(writer);
		}

		#endregion

		#region IPostBackContainer

		public PostBackOptions GetPostBackOptions(IButtonControl buttonControl)
		{
			if (buttonControl == null)
				throw new ArgumentNullException("buttonControl");
			// Only buttons that do not cause validation may post back through the toolbar.
			if (buttonControl.CausesValidation)
				throw new InvalidOperationException("CannotUseParentPostBackWhenValidating");

			// The event argument is "CommandName$CommandArgument"; RaisePostBackEvent splits it at
			// the first '$'.
			return new PostBackOptions(this, buttonControl.CommandName + "$" + buttonControl.CommandArgument)
			{
				RequiresJavaScriptProtocol = true
			};
		}

		/// <summary>
		/// The argument is "CommandName$CommandArgument", as built by GetPostBackOptions.
		/// </summary>
		public void RaisePostBackEvent(string eventArgument)
		{
			if ((Page == null) || (Page.ClientScript == null) || (Page.Session == null))
				return;
			try
			{
				// A postback that fails event validation is ignored without raising anything.
				Page.ClientScript.ValidateEvent(this.UniqueID, Page.Session.SessionID);
			}
			catch
			{
				return;
			}

			int idx = eventArgument != null ? eventArgument.IndexOf('$') : -1;
			if (idx < 0)
				return;

			// Only the command name is used; the argument after '$' is dropped, and the item is
			// looked up again by name.
			string commandName = eventArgument.Substring(0, idx);
			this.OnCommandClick(new CommandClickEventArgs(new CommandEventArgs(commandName, this.FindCommand(commandName)), this.IsForAllChecked));
		}

		#endregion

		#region IAjaxPostbackState

		public bool IsAsyncStarter
		{
			get
			{
				ScriptManager sm = ScriptManager.GetCurrent(Page);
				if (sm == null || !sm.IsInAsyncPostBack || string.IsNullOrEmpty(sm.AsyncPostBackSourceElementID))
					return false;
				// True when the async postback came from the toolbar itself or from a child,
				// meaning an ID that starts with UniqueID plus the separator.
				return sm.AsyncPostBackSourceElementID == this.UniqueID || sm.AsyncPostBackSourceElementID.StartsWith(this.UniqueID + this.IdSeparator, StringComparison.Ordinal);
			}
		}

		public bool RequiresScriptDataBinding
		{
			get { return false; }
			set { }
		}

		public void PrepareClientScriptAfterAsync()
		{
		}

		#endregion

		#endregion
	}

	#endregion
}
