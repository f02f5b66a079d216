/*
 * Builds the multi-action menu toolbar items and a tabbed view control. List items turn into
 * ListItems that carry confirm-dialog attributes. Image buttons and separators each build a
 * TableCell, and the button can be wrapped in an UpdatePanel. BXViewTabControl holds its tabs in a
 * child container and takes the selected tab from the query string during OnInit. In PreRender it
 * keeps only one tab selected, and Render writes tab headers, tab bodies and then a script that
 * creates the client-side ViewTabControl object.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using System.Web.UI.HtmlControls;
using Nordenex;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.UI
{
	[ToolboxItem(false)]
	[ToolboxData("<{0}:BXMamListItem runat=\"server\" />")]
	public class BXMamListItem
		: BXMamCommandItem, IBXMamListItem
	{
		private bool showConfirmDialog = false;
		private string confirmDialogText = string.Empty;
		private string confirmDialogTextAll = string.Empty;

		#region IBXMamListItem Members

		/// <summary>
		/// Hidden from the property grid but passes straight through to the base value.
		/// </summary>
		[Browsable(false)]
		public override bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				base.Visible = value;
			}
		}

		[
		NotifyParentProperty(true),
		Category("Behavior"),
		Description("Need to show confirmation dialog after click"),
		DefaultValue(false)
		]
		public bool ShowConfirmDialog
		{
			get { return showConfirmDialog; }
			set { showConfirmDialog = value; }
		}

		[
		NotifyParentProperty(true),
		Category("Behavior"),
		Description("Confirmation dialog message."),
		DefaultValue("")
		]
		public string ConfirmDialogText
		{
			get { return confirmDialogText; }
			set { confirmDialogText = value; }
		}

		[
		NotifyParentProperty(true),
		Category("Behavior"),
		Description("Confirmation dialog message for all elements."),
		DefaultValue("")
		]
		public string ConfirmDialogTextAll
		{
			get { return confirmDialogTextAll; }
			set { confirmDialogTextAll = value; }
		}

		/// <summary>
		/// Value is CommandName and text is Text. Attributes are added only when ShowConfirmDialog
		/// is true, and each text only if non-empty. For example, ShowConfirmDialog true with
		/// ConfirmDialogText "Delete?" gives showconfirmdialog="true" and confirm="Delete?" with no
		/// confirmall.
		/// </summary>
		ListItem IBXMamListItem.InitializeListItem()
		{
			ListItem Item = new ListItem(this.Text, this.CommandName);
			if (ShowConfirmDialog)
			{
				Item.Attributes.Add("showconfirmdialog", "true");
				if (!string.IsNullOrEmpty(ConfirmDialogText))
				{
					Item.Attributes.Add("confirm", ConfirmDialogText);
				}
				if (!string.IsNullOrEmpty(ConfirmDialogTextAll))
				{
					Item.Attributes.Add("confirmall", ConfirmDialogTextAll);
				}
			}

			return Item;
		}

		#endregion
	}
	[ToolboxItem(false)]
	[ToolboxData("<{0}:BXMamImageButton runat=\"server\" />")]
	public class BXMamImageButton
		: BXMamCommandItem, IBXMamTableCellItem
	{
		private string _itemActiveCss = string.Empty;
		private string _itemUnactiveCss = string.Empty;
		private string _itemTitle = string.Empty;
		private bool _itemNeedConfirmDialog = false;
		private string confirmDialogText = string.Empty;
		private string confirmDialogTextAll = string.Empty;

		[
DefaultValue(""),
NotifyParentProperty(true),
PersistenceMode(PersistenceMode.Attribute),
Category("Appearance")
		]
		public string Title
		{
			set { _itemTitle = value; }
			get { return _itemTitle; }
		}

		[
DefaultValue(""),
NotifyParentProperty(true),
Category("Appearance")
		]
		public string EnabledCssClass
		{
			set { _itemActiveCss = value; }
			get { return _itemActiveCss; }
		}

		[
DefaultValue(""),
NotifyParentProperty(true),
Category("Appearance")
		]
		public string DisabledCssClass
		{
			set { _itemUnactiveCss = value; }
			get { return _itemUnactiveCss; }
		}

		[
		NotifyParentProperty(true),
		Category("Behavior"),
		Description("Need to show confirmation dialog after click"),
		DefaultValue(false)
		]
		public bool ShowConfirmDialog
		{
			get { return _itemNeedConfirmDialog; }
			set { _itemNeedConfirmDialog = value; }
		}
		[
		NotifyParentProperty(true),
		Category("Behavior"),
		Description("Confirmation dialog message."),
		DefaultValue("")
		]
		public string ConfirmDialogText
		{
			get { return confirmDialogText; }
			set { confirmDialogText = value; }
		}

		[
		NotifyParentProperty(true),
		Category("Behavior"),
		Description("Confirmation dialog message for all elements."),
		DefaultValue("")
		]
		public string ConfirmDialogTextAll
		{
			get { return confirmDialogTextAll; }
			set { confirmDialogTextAll = value; }
		}

		[Browsable(false)]
		public override bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				base.Visible = value;
			}
		}

		/// <summary>
		/// ActiveState picks which CSS class the button gets; the cell always holds exactly one
		/// link button.
		/// </summary>
		TableCell IBXMamTableCellItem.InitializeCell(IPostBackContainer container, bool ActiveState)
		{
			TableCell TC = new TableCell();
			WebControl _C = null;

			#region Настройки кнопки по-умолчанию
			BXCmtLinkButton _ABtn = new BXCmtLinkButton(container, this);
			_ABtn.CommandName = this.CommandName;
			if (!string.IsNullOrEmpty(this.Title))
			{
				_ABtn.ToolTip = this.Title;
			}
			// A client script replaces the default click handling, with UserScriptOnly set on the
			// button.
			if (!string.IsNullOrEmpty(OnClickScript))
			{
				_ABtn.OnClientClick = OnClickScript;
				_ABtn.UserScriptOnly = true;
			}

			// The default "context-button icon" is written back into the property, so it stays for
			// later calls.
			if (string.IsNullOrEmpty(this.EnabledCssClass))
			{
				this.EnabledCssClass = "context-button icon";

			}
			if (ActiveState)
			{
				_ABtn.CssClass = this.EnabledCssClass;
			}
			else
			{
				// DisabledCssClass has no default, so inactive buttons get an empty class unless
				// it is set.
				_ABtn.CssClass = this.DisabledCssClass;
			}
			if (!string.IsNullOrEmpty(this.Text))
			{
				_ABtn.Text = this.Text;
			}
			// In the designer the Text expression binding is shown as prefix:expression, for
			// example "Resources:Save".
			if (DesignMode)
			{
				IExpressionsAccessor _EA = this;
				if (_EA.Expressions.Contains("Text"))
				{
					ExpressionBinding _ESS = _EA.Expressions["Text"];
					_ABtn.Text = string.Concat(_ESS.ExpressionPrefix, ":", _ESS.Expression);
				}
			}
			_C = _ABtn;
			#endregion

			if (_C != null)
			{
				// A conditional UpdatePanel with ChildrenAsTriggers lets postbacks from the button
				// update just this panel.
				if (this.GenerateUpdatePanel)
				{
					UpdatePanel UP = new UpdatePanel();
					UP.UpdateMode = UpdatePanelUpdateMode.Conditional;
					UP.ContentTemplateContainer.Controls.Add(_C);
					UP.ChildrenAsTriggers = true;
					TC.Controls.Add(UP);
				}
				else
				{
					TC.Controls.Add(_C);
				}
			}
			return TC;
		}
	}

	[DefaultProperty("Tabs")]
	[ParseChildren(true, "Tabs")]
	[DefaultEvent("Command")]
	public class BXViewTabControl
		: WebControl, INamingContainer
	{
		private BXTabControlTabCollection tabs;
		internal Control tabContainer;

		public BXViewTabControl()
			: base()
		{
			// The container is added to Controls, with ID "tabs", before the collection is built
			// around it, so tab controls sit under this naming container.
			Controls.Add(tabContainer = new Control() { ID = "tabs" });
			tabs = new BXTabControlTabCollection(tabContainer);
		}

		[MergableProperty(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public BXTabControlTabCollection Tabs
		{
			get { return tabs; }
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public int SelectedIndex
		{
			// Returns the first selected tab, or -1 when none is selected.
			get
			{
				for (int _j = 0; _j < Tabs.Count; _j++)
				{
					if (Tabs[_j].Selected)
						return _j;
				}

				return -1;
			}
			set
			{
				// Only the tab at value is marked selected. Any out-of-range value, such as -1 or
				// 5 with three tabs, clears every tab.
				for (int i = 0; i < Tabs.Count; i++)
				{
					Tabs[i].Selected = (i == value);
				}
			}
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);

			if (Page != null && Page.Request != null)
			{
				// With control ID "ed", "?ed_active_tab=2" selects the third tab. Non-integer text
				// is ignored.
				string activeTabStr = Page.Request.QueryString[this.ID + "_active_tab"];
				if (activeTabStr != null)
				{
					int activeTab;
					if (int.TryParse(activeTabStr, out activeTab))
						SelectedIndex = activeTab;
				}
			}
		}

		protected override void OnPreRender(EventArgs e)
		{
			// Assigning the getter's result back leaves only the first selected tab marked when
			// several were.
			SelectedIndex = SelectedIndex;

			base.OnPreRender(e);

			BXPage.Scripts.RequireCore();
			BXPage.Scripts.RequireAdminTools();
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.WriteLine("<div class=\"view-tab-container\">");

			// The counter only places delimiters between visible headers, never before the first
			// one.
			int realVisibleTabCount = 0;

			for (int i = 0; i < Tabs.Count; i++)
			{
				BXTabControlTab tab = Tabs[i];
				if (tab.Visible)
				{
					if (realVisibleTabCount > 0)
						writer.WriteLine("<div class=\"view-tab-delimiter\"></div>");

					realVisibleTabCount++;
					// Header ids use the tab's index among all tabs, so hidden tabs leave gaps.
					// The link calls SelectTab on the script object named after ClientID, which
					// RenderInitScript creates.
					writer.WriteLine("<div class=\"view-tab{0}\" id=\"{1}_view_tab_{2}\"><a href=\"javascript:{1}.SelectTab('{2}');\" title=\"{3}\">{4}</a></div>", tab.Selected ? " view-tab-active" : "", this.ClientID, i.ToString(), HttpUtility.HtmlAttributeEncode(tab.Title ?? ""), HttpUtility.HtmlAttributeEncode(tab.Text ?? ""));
				}
			}

			writer.WriteLine("<br class=\"tab-break\"/>\r\n<div class=\"view-tab-content\">");
			RenderTabs(writer);
			writer.WriteLine("</div>\r\n</div>");

			RenderInitScript(writer);
		}

		private void RenderInitScript(HtmlTextWriter writer)
		{
			// Lists visible tabs by index. If tabs 0 and 2 are visible and tab 2 has
			// OnSelectScript "go()", the result is [{DIV:'0'},{DIV:'2',ONSELECT:'go();'}], with
			// the script encoded.
			StringBuilder jsTabsSB = new StringBuilder();
			jsTabsSB.Append('[');
			for (int i = 0; i < Tabs.Count; i++)
			{
				BXTabControlTab tab = Tabs[i];
				if (tab.Visible)
				{
					// A length above 1 means an entry already follows the opening bracket.
					if (jsTabsSB.Length > 1)
						jsTabsSB.Append(',');

					jsTabsSB.Append("{DIV:'");
					jsTabsSB.Append(i);
					if (!BXStringUtility.IsNullOrTrimEmpty(tab.OnSelectScript))
					{
						jsTabsSB.Append("',ONSELECT:'");
						jsTabsSB.Append(Nordenex.Services.Js.BXJSUtility.Encode(Nordenex.Services.Js.BXJSUtility.EnsureEndWithSemiColon(tab.OnSelectScript.Trim())));
					}
					jsTabsSB.Append("'}");
				}
			}
			jsTabsSB.Append(']');

			string script = string.Format("var {0} = new ViewTabControl('{0}', {1});", this.ClientID, jsTabsSB.ToString());
			jsTabsSB.Length = 0;

			ScriptManager sm = ScriptManager.GetCurrent(this.Page);
			// During an async postback the script is registered with the ScriptManager, keyed by
			// UniqueID, instead of being written inline into the partial response.
			if (sm != null && sm.IsInAsyncPostBack)
			{
				ScriptManager.RegisterStartupScript(this, GetType(), this.UniqueID, script, true);
			}
			else
			{
				writer.WriteLine("<script type=\"text/javascript\">");
				writer.Write(script);
				writer.WriteLine("</script>");
			}
		}

		private void RenderTabs(HtmlTextWriter writer)
		{
			for (int tabIndex = 0; tabIndex < Tabs.Count; tabIndex++)
			{
				BXTabControlTab tab = Tabs[tabIndex];
				if (tab.Visible)
				{
					// Content ids ClientID_content_index use the same all-tabs index as the
					// headers; unselected tabs start hidden.
					writer.WriteLine("<div id=\"{0}_content_{1}\" class=\"edit-tab-inner\" {2}>\r\n<div>\r\n<div style=\"width:100%\">\r\n<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" class=\"edit-tab-title\">\r\n\t<tr>", this.ClientID, tabIndex.ToString(), tab.Selected ? "" : "style=\"display:none;\"");

					if (!string.IsNullOrEmpty(tab.IconId))
						writer.WriteLine("\t\t<td class=\"icon\"><div id=\"{0}\"></div></td>", HttpUtility.HtmlAttributeEncode(tab.IconId));

					writer.WriteLine("\t\t<td class=\"title\">{0}</td>\r\n\t</tr>\r\n\t<tr>\r\n\t\t<td colspan=\"2\" class=\"delimiter\"><div class=\"empty\"></div></td>\r\n\t</tr>\r\n</table>", HttpUtility.HtmlAttributeEncode(tab.Title ?? ""));

					tab.RenderControl(writer);

					writer.WriteLine("</div>\r\n</div>\r\n</div>");
				}
			}
		}

		/// <summary>
		/// Backing delegate for Command. Add and remove are synchronized on the instance through
		/// MethodImplOptions.Synchronized.
		/// </summary>
		private System.EventHandler<BXTabControlCommandEventArgs> ew;
		public event System.EventHandler<BXTabControlCommandEventArgs> Command
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				ew += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				ew -= value;
			}
		}
	}
	#region Separator
	[ToolboxData("<{0}:BXMamSeparator runat=\"server\" />")]
	[ToolboxItem(false)]
	public class BXMamSeparator
		: BXMultiActionMenuToolbarItem, IBXMamTableCellItem
	{
		[Browsable(false)]
		public override bool Visible
		{
			get
			{
				return base.Visible;
			}
			set
			{
				base.Visible = value;
			}
		}

		/// <summary>
		/// Each call returns a new cell holding a Panel with CSS class "separator", whatever the
		/// container or state.
		/// </summary>
		TableCell IBXMamTableCellItem.InitializeCell(IPostBackContainer container, bool ActiveState)
		{
			TableCell TC = new TableCell();
			WebControl _C = null;

			_C = new Panel() { CssClass = "separator" };

			if (_C != null)
				TC.Controls.Add(_C);
			return TC;
		}
	}
	#endregion
}
