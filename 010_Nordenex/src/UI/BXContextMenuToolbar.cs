/*
 * Renders a toolbar of command items inside a frame table of four rows by three columns, whose
 * middle cell holds a one-row table of item cells. CreateControlHierarchy adds the declared Items
 * first, then items supplied by AddCommands handlers, then a separator cell and a cell holding the
 * CustomControls panel. OnPreRender turns each collected link button's confirmation and script
 * settings into client click script. Render registers the control for event validation, styles the
 * tables and collapses runs of visible separators before base rendering. Postbacks carry
 * "commandName$commandArgument" and are matched back to a declared item before CommandClick is
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.ObjectModel;
using Nordenex.Services.Js;
using System.ComponentModel;
using System.Security.Permissions;
using System.Drawing.Design;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Nordenex.UI
{
	#region BXContextMenuToolbar

	/// <summary>
	/// Represents the ASP.NET Toolbar which displays the buildin Nordenex standart items as buttons 
	/// </summary>
	[ToolboxData("<{0}:BXContextMenuToolbar runat=\"server\"></{0}:BXContextMenuToolbar>")]
	[DefaultEvent("CommandClick")]
	public class BXContextMenuToolbar : CompositeControl, IPostBackContainer, IPostBackEventHandler
	{
		#region Members

		/// <summary>
		/// toolBar1 is the outer frame table and toolBar2 the nested items table. Both are assigned
		/// in CreateControlHierarchy, and PrepareControlForRendering indexes into them, so it
		/// relies on that method having run.
		/// </summary>
		protected Table toolBar1, toolBar2;
		/// <summary>
		/// Custom-control cell. Its visibility, and that of ccSeparator, is decided at render time
		/// from DesignMode or ShowCustomControls.
		/// </summary>
		internal TableCell ccContainer = null; // Для вывода дополнительного контрола
		internal TableCell ccSeparator = null;
		/// <summary>
		/// The only row of the nested table. Item cells, the separator cell and the custom-control
		/// cell are appended here in that order, and render-time separator collapsing walks these
		/// cells.
		/// </summary>
		private TableRow itemsRow = null;

		#region Members: Items
		private Collection<BXContextMenuToolbarItem> _Items;
		#endregion
		#region Members: ShowCustomControls
		private bool _ShowCustomControls;
		#endregion
		#region Members: DynamicCommands
		/// <summary>
		/// Коллекция команд задаваемых динамически в обработчике OnAddCommands
		/// </summary>
		protected Dictionary<string, BXContextMenuToolbarItem> DynamicCommands;
		#endregion

		#region Members: _content
		/// <summary>
		/// The panel is created together with the toolbar, so CustomControls returns the same
		/// instance before and after child creation. CreateControlHierarchy then places it inside
		/// ccContainer.
		/// </summary>
		private ContentPanel _content = new ContentPanel();
		#endregion
		#region Members: cmdImage
		/// <summary>
		/// Список команд которые выводится в виде картинок
		/// </summary>
		protected Collection<BXCmtLinkButton> cmdImage = new Collection<BXCmtLinkButton>();
		#endregion

		#endregion

		#region Properties

		#region Properties: Items
		/// <summary>
		/// Конструктор меню. Добавляем сюда все необходимые элементы
		/// </summary>
		[
		DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content),
		PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)
		]
		public Collection<BXContextMenuToolbarItem> Items
		{
			// The collection is created on first access. FindItemById reads _Items directly, so it
			// returns null until this getter has run.
			get
			{
				if (this._Items == null)
				{
					this._Items = new Collection<BXContextMenuToolbarItem>();
				}
				return this._Items;
			}
		}
		/// <summary>
		/// Поиск итема по его ид
		/// </summary>
		/// <param name="id">Ид</param>
		/// <returns></returns>
		public BXContextMenuToolbarItem FindItemById(string id)
		{
			// Only declared Items are searched, comparing IDs case-insensitively with the
			// invariant culture. Items added through AddCommands are held in DynamicCommands and
			// are not found here.
			if (string.IsNullOrEmpty(id))
				throw new ArgumentException("Is not specified!", "id");
			if (_Items == null || _Items.Count == 0)
				return null;
			for (int i = 0; i < _Items.Count; i++)
			{
				BXContextMenuToolbarItem itm = _Items[i];
				if (string.Equals(itm.ID, id, StringComparison.InvariantCultureIgnoreCase))
					return itm;
			}
			return null;
		}
		#endregion
		#region Properties: ShowCustomControls
		[
		DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible),
		PersistenceMode(System.Web.UI.PersistenceMode.Attribute),
		DefaultValue(false)
		]
		public bool ShowCustomControls
		{
			get { return _ShowCustomControls; }
			set { _ShowCustomControls = value; }
		}
		#endregion
		#region Properties: CustomControls
		/// <summary>
		/// Пользовательские контролы для включения в контекстное меню
		/// </summary>
		[
		Browsable(false),
		DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content),
		PersistenceMode(System.Web.UI.PersistenceMode.InnerProperty)
		]
		public ContentPanel CustomControls
		{
			get { return _content; }
		}
		#endregion

		#endregion

		#region Events

		#region Events: CommandClick
		private CommandEventHandler CommandClickEvent;
		/// <summary>
		/// Событие на нажатие кнопки
		/// </summary>
		public event CommandEventHandler CommandClick
		{
			// Synchronized accessors lock on the instance while combining or removing delegates.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.CommandClickEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.CommandClickEvent -= value; }
		}
		#endregion

		#region Events: AddCommands
		private EventHandler<AddCommandsEventArgs> AddCommandsEvent;
		/// <summary>
		/// Событие на обработку добавления элементов в контекстное меню. Использовать, когда заранее не ясен состав контекстного меню
		/// </summary>
		public event EventHandler<AddCommandsEventArgs> AddCommands
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.AddCommandsEvent += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.AddCommandsEvent -= value; }
		}
		#endregion

		#endregion

		#region Methods

		#region Methods: GetMessage

		/// <summary>Получить сообщение ид группы текущего файла.message.php ContextMenuToolbar.{ид}</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessage(string id)
		{
			// Message lookups prefix "ContextMenuToolbar." to the id. The G variants HTML-encode
			// the text, and the Raw variants return it unencoded for use inside script.
			return this.GetMessageG("ContextMenuToolbar." + id);
		}

		/// <summary>Получить сообщение ид группы текущего файла.message.php ContextMenuToolbar.{ид}</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessageG(string id)
		{
			return System.Web.HttpUtility.HtmlEncode(this.GetMessageRawG(id));
		}

		/// <summary>Получить сырое сообщение ид группы текущего файла.message.php ContextMenuToolbar.{ид}</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessageRaw(string id)
		{
			return this.GetMessageRawG("ContextMenuToolbar." + id);
		}

		/// <summary>Получить сырое сообщение</summary>
		/// <param name="id">Ид {строкового} сообщения</param>
		private string GetMessageRawG(string id)
		{
			// In design mode the key itself is returned instead of a lookup.
			if (this.DesignMode) return id;
			return Nordenex.Services.BXLoc.GetModuleMessage("main",id);
		}

		#endregion

		protected virtual void OnCommandClick(CommandEventArgs args)
		{
			if (this.CommandClickEvent != null)
				this.CommandClickEvent(this, args);
		}

		protected virtual void OnAddCommands(AddCommandsEventArgs e)
		{
			if (this.AddCommandsEvent != null)
				this.AddCommandsEvent(this, e);
		}

		#region Control Handle
		protected override void CreateChildControls()
		{
			// Clearing first keeps a repeated creation from adding a second frame table.
			this.Controls.Clear();
			this.CreateControlHierarchy();
			this.ChildControlsCreated = true;
		}

		protected virtual void CreateControlHierarchy()
		{
			// The frame is 4 rows by 3 cells. Only the middle cell (row 2, column 2) gets content,
			// and each of the other eleven cells receives an empty panel with class "empty".
			Table tableMain = new Table();
			TableRow tabRow_1 = new TableRow();
			TableRow tabRow_2 = new TableRow();
			TableRow tabRow_3 = new TableRow();
			TableRow tabRow_4 = new TableRow();

			TableCell cellTL = new TableCell();
			TableCell cellXX = new TableCell();
			TableCell cellTR = new TableCell();

			TableCell cellML = new TableCell();
			TableCell cellMM = new TableCell();
			TableCell cellMR = new TableCell();

			TableCell cellBL = new TableCell();
			TableCell cellBM = new TableCell();
			TableCell cellBR = new TableCell();

			TableCell cellAL = new TableCell();
			TableCell cellAM = new TableCell();
			TableCell cellAR = new TableCell();

			this.Controls.Add(tableMain);
			tableMain.Rows.Add(tabRow_1);
			tableMain.Rows.Add(tabRow_2);
			tableMain.Rows.Add(tabRow_3);
			tableMain.Rows.Add(tabRow_4);
			tabRow_1.Cells.Add(cellTL);
			tabRow_1.Cells.Add(cellXX);
			tabRow_1.Cells.Add(cellTR);
			tabRow_2.Cells.Add(cellML);
			tabRow_2.Cells.Add(cellMM);
			tabRow_2.Cells.Add(cellMR);
			tabRow_3.Cells.Add(cellBL);
			tabRow_3.Cells.Add(cellBM);
			tabRow_3.Cells.Add(cellBR);
			tabRow_4.Cells.Add(cellAL);
			tabRow_4.Cells.Add(cellAM);
			tabRow_4.Cells.Add(cellAR);

			Panel[] ape = new Panel[]{new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel(), new Panel()};
			foreach (Panel p in ape)
				p.CssClass = "empty";
			cellAL.Controls.Add(ape[0]);
			cellAM.Controls.Add(ape[1]);
			cellAR.Controls.Add(ape[2]);
			cellBL.Controls.Add(ape[3]);
			cellBM.Controls.Add(ape[4]);
			cellBR.Controls.Add(ape[5]);
			cellML.Controls.Add(ape[6]);
			cellMR.Controls.Add(ape[7]);
			cellTL.Controls.Add(ape[8]);
			cellXX.Controls.Add(ape[9]);
			cellTR.Controls.Add(ape[10]);

			#region ToolBar

			Table tableToolbar = new Table();
			this.itemsRow = new TableRow();

			cellMM.Controls.Add(tableToolbar);
			tableToolbar.Rows.Add(itemsRow);

			this.toolBar1 = tableMain;
			this.toolBar2 = tableToolbar;
			int index = 0;
			TableCell childCell;

			// The second InitializeCell argument is true only for the very first cell, counted
			// across declared and dynamic items together.
			foreach (BXContextMenuToolbarItem item in Items)
			{
				item.InitializeCell(this, index == 0);
				childCell = item.LinkedCell;
				itemsRow.Cells.Add(childCell);
				// Only a BXCmtLinkButton that is the cell's first child is collected. OnPreRender
				// later builds client click script for each one.
				if (childCell.Controls.Count > 0 && childCell.Controls[0] is BXCmtLinkButton)
					cmdImage.Add(childCell.Controls[0] as BXCmtLinkButton);
				index++;
			}

			#region Add Command s
			// AddCommands is raised during child creation, after the declared items are laid out.
			// Any commands the handlers supply become DynamicCommands and follow the declared
			// cells.
			AddCommandsEventArgs e = new AddCommandsEventArgs();
			OnAddCommands(e);

			if (e._comms != null && e._comms.Count > 0)
			{
				this.DynamicCommands = e._comms;
				// Прверка наличия ScriptManager
				ScriptManager sm = ScriptManager.GetCurrent(this.Page);
				foreach (BXContextMenuToolbarItem item in e._comms.Values)
				{
					// Without a ScriptManager on the page, update-panel generation is switched off
					// for dynamic image buttons. Declared items are not adjusted here.
					if (item is BXCmImageButton && ((BXCmImageButton)item).GenerateUpdatePanel && sm == null)
						((BXCmImageButton)item).GenerateUpdatePanel = false;
					item.InitializeCell(this, index == 0);
					childCell = item.LinkedCell;
					itemsRow.Cells.Add(childCell);
					if (childCell.Controls.Count > 0 && childCell.Controls[0] is BXCmtLinkButton)
						cmdImage.Add(childCell.Controls[0] as BXCmtLinkButton);
					index++;
				}
			}
			#endregion

			#region Add Custom Controls
			// Отделяем конрол от тулабара
			ccSeparator = new TableCell();
			ccSeparator.Text = "&nbsp;";
			itemsRow.Cells.Add(ccSeparator);
			// Ячейка под пользовательский котрол
			ccContainer = new TableCell();
			ccContainer.Style[HtmlTextWriterStyle.VerticalAlign] = "middle";
			itemsRow.Cells.Add(ccContainer);
			// Наш пользовательский контрол
			ccContainer.Controls.Add(_content);
			#endregion

			#endregion
		}

		protected virtual void PrepareControlForRendering(System.IO.TextWriter writer)
		{
			// Width is copied to the outer table only when one has been set.
			if (this.Width != Unit.Empty)
			{
				toolBar1.Width = this.Width;
			}
			// Для гарантированного срабатывания скритов стилей
			toolBar1.CellPadding = 0;
			toolBar1.CellSpacing = 0;
			toolBar1.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";	

			toolBar2.CellPadding = 0;
			toolBar2.CellSpacing = 0;
			toolBar2.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";

			toolBar1.CssClass = "contextmenu";

			// Row and cell classes are assigned by position, which relies on the four-by-three
			// layout built in CreateControlHierarchy.
			toolBar1.Rows[0].CssClass = "top";
			toolBar1.Rows[1].CssClass = "main";
			toolBar1.Rows[2].CssClass = "bottom";
			toolBar1.Rows[3].CssClass = "bottom-all";

			toolBar1.Rows[0].Cells[0].CssClass = "left";
			toolBar1.Rows[0].Cells[2].CssClass = "right";

			toolBar1.Rows[1].Cells[0].CssClass = "left";
			toolBar1.Rows[1].Cells[1].CssClass = "content";
			toolBar1.Rows[1].Cells[2].CssClass = "right";

			toolBar1.Rows[2].Cells[0].CssClass = "left";
			toolBar1.Rows[2].Cells[2].CssClass = "right";

			toolBar1.Rows[3].Cells[0].CssClass = "left";
			toolBar1.Rows[3].Cells[2].CssClass = "right";

			if (this.ccContainer != null)
				this.ccContainer.Visible = this.DesignMode || this.ShowCustomControls;
			if (this.ccSeparator != null)
				this.ccSeparator.Visible = this.DesignMode || this.ShowCustomControls;

			if (DesignMode)
			{
				ccContainer.Style[HtmlTextWriterStyle.PaddingLeft] = "5px";
				ccContainer.Style[HtmlTextWriterStyle.PaddingRight] = "5px";
				ccContainer.BorderStyle = BorderStyle.Solid;
				ccContainer.BorderWidth = Unit.Pixel(1);
				ccContainer.BorderColor = Color.Black;
				ccContainer.Width = Unit.Percentage(100);
			}

			// Visible cells are walked left to right, gathering runs of consecutive separator
			// cells. A non-separator cell reduces the run before it to one separator, and a run at
			// the end is hidden entirely. For cells [A, sep, sep, B, sep], one middle separator
			// stays and the last is hidden. The custom-control cells are plain cells, so when
			// shown they end a trailing run the same way an item does.
			if (itemsRow != null)
			{
				List<BXCmSeparator> vss = new List<BXCmSeparator>();
				BXCmSeparator separator;
				BXContextMenuToolbarItem.ExtendedCell sourceCell;
				foreach (TableCell tc in itemsRow.Cells)
				{
					if (tc.Visible)
					{
						separator = null;
						sourceCell = tc as BXContextMenuToolbarItem.ExtendedCell;
						if (sourceCell != null)
							separator = sourceCell.Item as BXCmSeparator;
						if (separator != null)
						{
							vss.Add(separator);
						}
						else
						{
							PrepareSeparatorsForRendering(vss);
							vss.Clear();
						}
					}
				}

				foreach (BXCmSeparator separatorToHide in vss)
					separatorToHide.Visible = false;
			}
		}


		/// <summary>
		/// Оставляет видимым только один из разделителей.
		/// На каком основании оставить выбирает сама в соответствии с логикой
		/// </summary>
		private void PrepareSeparatorsForRendering(List<BXCmSeparator> visibleSeparators)
		{
			// The first separator in the run is kept, unless a later one is a section separator
			// while the first is not. In that case the first such section separator wins. [plain,
			// plain, section, section] keeps the third; an empty run hides nothing.
			BXCmSeparator separatorToShow = null;
			foreach (BXCmSeparator separator in visibleSeparators)
			{
				if (separatorToShow == null)
					separatorToShow = separator;
				else if (separator.SectionSeparator && !separatorToShow.SectionSeparator)
				{
					separatorToShow = separator;
					break;
				}
			}

			foreach (BXCmSeparator separatorToHide in visibleSeparators)
			{
				if (separatorToHide != separatorToShow)
					separatorToHide.Visible = false;
			}
		}

		
		protected override void OnPreRender(EventArgs e)
		{
			// The theme stylesheet is registered before base pre-render processing.
			BXPage.RegisterThemeStyle("BXContextMenuToolbar.css");

			base.OnPreRender(e);

			BXCmImageButton childCmd; 
			string userJs;
			foreach (BXCmtLinkButton lb in cmdImage)
			{
				childCmd = lb.AssociatedCommand as BXCmImageButton;
				if (childCmd == null) continue;
				userJs = string.Empty;

				if (childCmd.ShowConfirmDialog)
				{
					// A confirmation prefix returns false when the user cancels, so the rest of
					// the click script never runs. Without ConfirmDialogText, the raw
					// "Confirmation" message is used. The text is JS-encoded because it sits
					// inside a quoted script string.
					userJs += "con = window.confirm('" + BXJSUtility.Encode(string.IsNullOrEmpty(childCmd.ConfirmDialogText) ? this.GetMessageRaw("Confirmation") : childCmd.ConfirmDialogText) + "'); if (!con) return false; ";
				}
				if (!string.IsNullOrEmpty(childCmd.OnClickScript))
				{
					userJs += childCmd.OnClickScript;
					lb.UserScriptOnly = true;
				}
				// OnClientClick is always overwritten and becomes empty when the button has
				// neither a confirmation nor a script.
				lb.OnClientClick = userJs;
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// The UniqueID and session id pair registered here is the same pair that
			// RaisePostBackEvent validates, so the two calls must use identical values.
			if ((Page != null) && (Page.ClientScript != null) && (Page.Session != null))
			{
				Page.ClientScript.RegisterForEventValidation(this.UniqueID, Page.Session.SessionID);
			}
			// Styling and separator collapsing run at render time, so they see the Visible values
			// set during earlier page stages.
			this.PrepareControlForRendering(writer);
			base.Render(writer);
		}
		#endregion

		#region IPostBackContainer
		/// <summary>
		/// Возвращает параметры postback для кнопки тулбара:
		/// аргумент события составляется из имени и аргумента команды
		/// </summary>
		public PostBackOptions GetPostBackOptions(IButtonControl buttonControl)
		{
			if (buttonControl == null)
			{
				throw new ArgumentNullException("buttonControl");
			}
			// Buttons that cause validation are rejected.
			if (buttonControl.CausesValidation)
			{
				throw new InvalidOperationException("CannotUseParentPostBackWhenValidating");
			}
			// The event argument joins name and argument with "$": CommandName "delete" with
			// CommandArgument "5" gives "delete$5".
			return new PostBackOptions(this, buttonControl.CommandName + "$" + buttonControl.CommandArgument)
			{
				RequiresJavaScriptProtocol = true
			};
		}

		public void RaisePostBackEvent(string eventArgument)
		{
			// Without a page, client script manager or session, the postback is ignored silently.
			if ((Page == null) || (Page.ClientScript == null) || (Page.Session == null))
			{
				return;
			}
			try
			{
				// Failed event validation is swallowed and the postback ignored.
				Page.ClientScript.ValidateEvent(this.UniqueID, Page.Session.SessionID);
			}
			catch
			{
				return;
			}
			// Only the text before the first "$" is used, so "delete$5" yields "delete". The event
			// argument passed on is the first declared BXCmImageButton whose CommandName matches,
			// or null. CommandClick is raised even when nothing matches.
			if (eventArgument.IndexOf('$') >= 0)
			{
				int idx = eventArgument.IndexOf('$');
				BXCmImageButton cmBtn = null;
				string cmd = eventArgument.Substring(0, idx);
				foreach (BXContextMenuToolbarItem item in Items)
				{
					if (item is BXCmImageButton && ((BXCmImageButton)item).CommandName == cmd)
					{
						cmBtn = (BXCmImageButton)item;
						break;
					}
				}
				CommandEventArgs e = new CommandEventArgs(cmd, cmBtn);
				OnCommandClick(e);
			}
		}
		#endregion

		#region BXContextMenuToolbar.ContentPanel
		/// <summary>
		/// ParseChildren(false) turns nested markup into child controls of this naming container,
		/// and they persist as its inner default content.
		/// </summary>
		[
		PersistChildren(true),
		ParseChildren(false)
		]
		public class ContentPanel : Control, INamingContainer
		{
			#region Properties: Controls
			[
			DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible),
			PersistenceMode(System.Web.UI.PersistenceMode.InnerDefaultProperty)
			]
			public override ControlCollection Controls
			{
				get { return base.Controls; }
			}
			#endregion
		}
		#endregion

		#endregion
	}
	#endregion

}
