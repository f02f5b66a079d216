/*
 * An ASP.NET web control that shows a set of tabs with a shared Save/Apply/Cancel button bar,
 * rendered either as framed admin table markup or, in PublicMode, as script calls on a client
 * window object. Selection is kept as the Selected flag on each tab, and SelectedIndex reads and
 * writes those flags. OnInit restores the selected tab from the query string and the posted hidden
 * field, and each render writes that hidden field back along with an init script that builds the
 * client-side TabControl object. Button clicks post back to this control with "save", "apply" or
 * "cancel", which RaisePostBackEvent checks against the current button settings before validating
 * and raising Command.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Drawing.Design;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;

using Nordenex;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	#region BXTabControl
	/// <summary>
	/// BXTabControl implements TabControl as set of tabs
	/// </summary>
	[
		ParseChildren(true, "Tabs"),
		DefaultProperty("Tabs"),
		DefaultEvent("Command")
	]
	public class BXTabControl : WebControl, INamingContainer, IPostBackEventHandler
	{
		/// <summary>
		/// Hidden writes none of the built-in buttons; Disabled writes Save and Apply with a
		/// disabled attribute and accepts only a cancel postback; in PublicMode, only Visible
		/// produces any buttons.
		/// </summary>
		public enum ButtonsModeType
		{
			Hidden = 0, 
			Visible = 1,
			Disabled = 2
		}
		#region Facilities
		/// <summary>
		/// Built over tabContainer in the constructor and read by every render and selection
		/// method.
		/// </summary>
		private BXTabControlTabCollection tabs;
		/// <summary>
		/// Backing field for ShowSelectedOnly; change it through the property so that tab
		/// visibility is recomputed.
		/// </summary>
		private bool showSelectedOnly = false;
		/// <summary>
		/// The first child control (ID "tabs"), which the tab collection is built over.
		/// </summary>
		internal Control tabContainer;
		/// <summary>
		/// Holds extra controls that RenderButtonsAdmin writes after the built-in buttons;
		/// RenderPublic never renders it.
		/// </summary>
		private PlaceHolder buttonsBar;
		/// <summary>
		/// Stays null until assigned; the property reports null as "", but the admin buttons pass
		/// this field itself to PostBackOptions.
		/// </summary>
		private string validationGroup = null;
		#endregion
		
		#region Properties
		/// <summary>
		/// The constructor sets it to Visible; RaisePostBackEvent also checks it, so it affects
		/// which postbacks are accepted, not only what is drawn.
		/// </summary>
		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			PersistenceMode(PersistenceMode.Attribute), 
			DefaultValue(ButtonsModeType.Visible)
		]
		public ButtonsModeType ButtonsMode { get; set; }
		
		[
			PersistenceMode(PersistenceMode.InnerDefaultProperty),
			MergableProperty(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Content)
		]
		public BXTabControlTabCollection Tabs { get { return this.tabs; } }
		
		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
			PersistenceMode(PersistenceMode.InnerProperty),
			Browsable(false)
		]
		public PlaceHolder ButtonsBar { get { return this.buttonsBar; } }
		
		/// <summary>
		/// The getter returns the index of the first tab flagged Selected, or -1 when none is. The
		/// setter selects only the tab at value, so an out-of-range value (-1, or 5 with 3 tabs)
		/// clears every selection; under ShowSelectedOnly it also hides every unselected tab.
		/// </summary>
		[
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden),
			Browsable(false)
		]
		public int SelectedIndex
		{
			get
			{
				int l = Tabs.Count;
				for (int i = 0; i < l; i++)
				{
					if (Tabs[i].Selected)
						return i;
				}
				return -1;
			}
			set
			{
				int l = Tabs.Count;
				for (int i = 0; i < l; i++)
				{
					Tabs[i].Selected = (i == value);
					if (ShowSelectedOnly)
						Tabs[i].Visible = Tabs[i].Selected;
				}
			}
		}
		
		/// <summary>
		/// The constructor sets this to true; the expand link is written only when more than one
		/// tab header was written.
		/// </summary>
		[
			DefaultValue(false), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			PersistenceMode(PersistenceMode.Attribute)
		]
		public bool CanExpand { get; set; }
		
		[
			DefaultValue(true), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			PersistenceMode(PersistenceMode.Attribute)
		]
		public bool ShowSaveButton { get; set; }
		
		[
			DefaultValue(true), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			PersistenceMode(PersistenceMode.Attribute)
		]
		public bool ShowApplyButton { get; set; }
		
		[
			DefaultValue(true), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			PersistenceMode(PersistenceMode.Attribute)
		]
		public bool ShowCancelButton { get; set; }
		
		[
			DefaultValue(""), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			PersistenceMode(PersistenceMode.Attribute)
		]
		public string ValidationGroup { get { return this.validationGroup ?? ""; } set { this.validationGroup = value ?? ""; } }
		
		/// <summary>
		/// Written into the Save button's onclick ahead of the postback call, with a trailing
		/// semicolon added when missing.
		/// </summary>
		[
			DefaultValue(""), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
			Category("Behavior"),
			PersistenceMode(PersistenceMode.Attribute)
		]
		public string OnSaveClientClick { get; set; }

		[
			DefaultValue(""), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
			Category("Behavior"), 
			PersistenceMode(PersistenceMode.Attribute)
		]
		public string OnApplyClientClick { get; set; }
		
		[
			DefaultValue(""), 
			DesignerSerializationVisibility(DesignerSerializationVisibility.Visible), 
			Category("Behavior"),
			PersistenceMode(PersistenceMode.Attribute)
		]
		public string OnCancelClientClick { get; set; }
		
		/// <summary>
		/// Only a real change does anything: true makes each tab visible exactly when it is
		/// selected, false makes every tab visible again. In admin rendering, true also suppresses
		/// the tab header cells.
		/// </summary>
		public bool ShowSelectedOnly 
		{
			get
			{
				return this.showSelectedOnly;
			}
			set
			{
				if (this.showSelectedOnly != value)
				{
					this.showSelectedOnly = value;
					int l = Tabs.Count;
					for (int i = 0; i < l; i++)
						Tabs[i].Visible = value ? Tabs[i].Selected : true;
				}
			}
		}
		
		/// <summary>
		/// Chooses RenderPublic over RenderAdmin.
		/// </summary>
		public bool PublicMode { get; set; }
		#endregion
		
		#region Construction
		/// <summary>
		/// The container and button bar are added as children here, so they exist before any
		/// markup-declared tabs or buttons are parsed into them.
		/// </summary>
		public BXTabControl()
		{
			ButtonsMode = ButtonsModeType.Visible;
			ShowApplyButton = ShowSaveButton = ShowCancelButton = true;
			CanExpand = true;
			this.Controls.Add(this.tabContainer = new Control { ID = "tabs" });
			this.Controls.Add(this.buttonsBar = new PlaceHolder { ID = "buttons" });
			this.tabs = new BXTabControlTabCollection(this.tabContainer);
		}
		#endregion

		#region LifeCycle Events
		/// <summary>
		/// The posted "$activeTab" field is read after the query string's "tabindex", so it wins:
		/// with ?tabindex=2 and a posted 0, tab 0 ends up selected. Non-numeric values are ignored.
		/// The form key matches the name of the hidden input that both render paths write.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			if (this.Page != null && this.Page.Request != null)
			{
				int itabindex;
				string stabindex = this.Page.Request.QueryString["tabindex"];
				if (stabindex != null && int.TryParse(stabindex, out itabindex))
					this.SelectedIndex = itabindex;
				stabindex = this.Page.Request.Form[this.UniqueID + "$activeTab"];
				if (stabindex != null && int.TryParse(stabindex, out itabindex))
					this.SelectedIndex = itabindex;
			}
		}

		/// <summary>
		/// Assigning the index to itself keeps only the first selected tab: if tabs 1 and 3 are
		/// both flagged, the getter returns 1 and the setter clears tab 3. It also reapplies
		/// ShowSelectedOnly visibility before rendering.
		/// </summary>
		protected override void OnPreRender(EventArgs e)
		{
			SelectedIndex = SelectedIndex;
			base.OnPreRender(e);
			BXPage.Scripts.RequireCore();
			BXPage.Scripts.RequireAdminTools();
		}
		#endregion

		#region Rendering
		protected override void Render(HtmlTextWriter writer)
		{
			if (PublicMode)
				RenderPublic(writer);
			else
				RenderAdmin(writer);
		}

		/// <summary>
		/// Client-side expression for the current window object that receives SetHead and
		/// SetButtons in PublicMode.
		/// </summary>
		private string publicObject = "BX.WindowManager.Get()";
		/// <summary>
		/// Tab headers are built as anchors in a buffer, then handed as one JS-encoded string to
		/// SetHead in a script, instead of being written into the page. Header ids and SelectTab
		/// arguments use the tab's collection index, so hidden tabs leave gaps in the numbering.
		/// </summary>
		private void RenderPublic(HtmlTextWriter writer)
		{
			StringBuilder buffer = new StringBuilder();
			buffer.Append("<span class=\"tabs\">");
			int l = Tabs.Count;
			int j = 0;
			for (int i = 0; i < l; i++)
			{
				BXTabControlTab tab = Tabs[i];
				if (!tab.Visible)
					continue;
				j++;
				buffer.AppendFormat(
@"<a href=""javascript:void(0);"" hidefocus=""hidefocus"" title=""{0}"" id=""{1}_tab_cont_{2}"" class=""tab-container{3}"" onclick=""return false;""><span class=""tab-left""><span class=""tab-right"" onclick=""{4}.SelectTab('{2}');"">{5}</span></span></a>",
					HttpUtility.HtmlAttributeEncode(tab.Title ?? ""), 
					HttpUtility.HtmlAttributeEncode(this.ClientID), 
					i.ToString(), 
					tab.Selected ? "-selected" : "",
					this.ClientID,
					HttpUtility.HtmlAttributeEncode(tab.Text ?? "")
				);
			}
			buffer.Append("</span>");
			writer.Write(
@"<script type=""text/javascript"" bxrunfirst=""true"">
{0}.SetHead('{1}');
</script>", 
			this.publicObject, 
			BXJSUtility.Encode(buffer.ToString()));
			buffer.Length = 0;
			writer.Write("<div class=\"edit-form\">");
			RenderTabs(writer);
			writer.Write(@"
					</td>
				</tr>
			</table>
");
			RenderButtonsPublic(writer);
			// Carries the selected index to the next postback, where OnInit reads it by the
			// "$activeTab" name.
			writer.Write(@"</div>
<input type=""hidden"" id=""{0}_active_tab"" name=""{1}$activeTab"" value=""{2}"" />
", this.ClientID, this.UniqueID, this.SelectedIndex.ToString());
			RenderInitScript(writer);
		}
		
		/// <summary>
		/// Writes only a SetButtons call listing the client object's save and cancel buttons;
		/// Apply, the per-button flags and ButtonsBar play no part here.
		/// </summary>
		private void RenderButtonsPublic(HtmlTextWriter writer)
		{
			if (this.ButtonsMode != ButtonsModeType.Visible)
				return;
			writer.Write(
@"<script type=""text/javascript"" bxrunfirst=""true"">
{0}.SetButtons([{0}.btnSave, {0}.btnCancel]);
</script>", this.publicObject);
		}
		
		/// <summary>
		/// Writes a framed table with a row of tab headers, the tab bodies, then the buttons. When
		/// ShowSelectedOnly is on, the header loop is skipped and the indent cell is shrunk to 1px.
		/// </summary>
		private void RenderAdmin(HtmlTextWriter writer)
		{
			writer.Write(@"
<div class=""edit-form"">
<table cellpadding=""0"" cellspacing=""0"" border=""0"" width=""100%"" class=""edit-form"">
	<tr class=""top"">
		<td class=""left""><div class=""empty""></div></td>
		<td><div class=""empty""></div></td>
		<td class=""right""><div class=""empty""></div></td>
	</tr>
	<tr>
		<td class=""left""><div class=""empty""></div></td>
		<td class=""content"">
			<table cellspacing=""0"" class=""edit-tabs"" width=""100%"" id=""{0}_edit_tabs""><tr><td class=""tab-indent""><div class=""empty""{1}></div></td>", 
			HttpUtility.HtmlAttributeEncode(this.ClientID), 
			this.ShowSelectedOnly ? " style=\"height: 1px\"" : ""
			);
			int l = Tabs.Count;
			int y = 0;
			if (!this.ShowSelectedOnly)
				for (int i = 0; i < l; i++)
				{
					BXTabControlTab tab = Tabs[i];
					if (!tab.Visible)
						continue;
					y++;
					// Each handler first checks window.{ClientID}, because the client object is
					// only created by the init script written after this markup.
					writer.Write(@"
					<td title=""{0}"" id=""{1}_tab_cont_{2}"" class=""tab-container{3}"" onclick=""if(window.{4}){{{4}.SelectTab('{2}');}}"" onmouseover=""if(window.{4}){{{4}.HoverTab('{2}', true);}}"" onmouseout=""if(window.{4}){{{4}.HoverTab('{2}', false);}}"">
						<table cellspacing=""0"">
							<tr>
								<td class=""tab-left{3}"" id=""{1}_tab_left_{2}""><div class=""empty""></div></td>
								<td class=""tab{3}"" id=""{1}_tab_{2}"">{5}</td>
								<td class=""tab-right{6}{3}"" id=""{1}_tab_right_{2}""><div class=""empty""></div></td>
							</tr>
						</table>
					</td>
",
						HttpUtility.HtmlAttributeEncode(tab.Title ?? ""), 
						HttpUtility.HtmlAttributeEncode(this.ClientID),  
						i.ToString(), 
						tab.Selected ? "-selected" : "",
						this.ClientID,
						HttpUtility.HtmlAttributeEncode(tab.Text ?? ""),
						i == Tabs.Count - 1 ? "-last" : ""
					);
				}
			// y counts the headers actually written, so with ShowSelectedOnly or fewer than two
			// visible tabs, a filler cell replaces the expand link.
			if (y > 1 && this.CanExpand)
				writer.Write(@"
					<td width=""100%"" align=""right""><a href=""javascript:void(0);"" onclick=""this.blur();if (window.{0}){{{0}.ToggleTabs()}}"" hidefocus=""true"" title=""{2}"" id=""{1}_expand_link"" class=""context-button down""></a></td>
",
					this.ClientID,
					HttpUtility.HtmlAttributeEncode(this.ClientID),
					HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "TabControl.LinkToolTip.ExpandAllTabs"))
				);
			else
				writer.Write(@"<td width=""100%""><div class=""empty""></div></td>");
			writer.Write(@"
				</tr>
			</table>
			<table cellspacing=""0"" class=""edit-tab"">
				<tr>
					<td>
");
			RenderTabs(writer);
			writer.Write(@"
					</td>
				</tr>
			</table>
");
			RenderButtonsAdmin(writer);
			writer.Write(@"
		</td>
		<td class=""right""><div class=""empty""></div></td>
	</tr>
	<tr class=""bottom"">
		<td class=""left""><div class=""empty""></div></td>
		<td><div class=""empty""></div></td>
		<td class=""right""><div class=""empty""></div></td>
	</tr>
</table>
");
			writer.Write(@"</div>
<input type=""hidden"" id=""{0}_active_tab"" name=""{1}$activeTab"" value=""{2}"" />
", this.ClientID, this.UniqueID, this.SelectedIndex.ToString());
			RenderInitScript(writer);
		}
		
		/// <summary>
		/// Builds a JS array with one entry per visible tab, for example
		/// [{DIV:'0'},{DIV:'2',ONSELECT:'f();'}] when tab 1 is hidden and tab 2 has OnSelectScript
		/// "f()". The comma test uses Length &gt; 1 because the buffer already holds "[". The
		/// script creates a global named after ClientID, passes the ClientID joined by "@" to the
		/// page path, calls InitEditTables with "true" only in PublicMode, and destroys the object
		/// on unload.
		/// </summary>
		private void RenderInitScript(HtmlTextWriter writer)
		{
			StringBuilder buffer = new StringBuilder();
			buffer.Append('[');
			for (int i = 0, l = Tabs.Count; i < l; i++)
			{
				BXTabControlTab tab = Tabs[i];
				if (!tab.Visible)
					continue;
				if (buffer.Length > 1)
					buffer.Append(',');
				buffer.Append("{DIV:'");
				buffer.Append(i);
				if (!BXStringUtility.IsNullOrTrimEmpty(tab.OnSelectScript))
				{
					buffer.Append("',ONSELECT:'");
					buffer.Append(BXJSUtility.Encode(BXJSUtility.EnsureEndWithSemiColon(tab.OnSelectScript.Trim())));
				}
				buffer.Append("'}");
			}
			buffer.Append(']');
			string script = string.Format(@"var {0} = new TabControl
(
	'{0}', 
	'{0}@{1}',
	{2}
);
{0}.InitEditTables({3});
jsUtils.addEvent(window, 'unload', function(){{{0}.Destroy();}});
", 
				this.ClientID,
				BXJSUtility.Encode(this.Page.AppRelativeVirtualPath),
				buffer.ToString(), 
				this.PublicMode ? "true" : ""
			);
			buffer.Length = 0;
			// During an async postback, the script is registered with ScriptManager under UniqueID
			// instead of being written inline into the partial response.
			ScriptManager sm = ScriptManager.GetCurrent(this.Page);
			if (sm != null && sm.IsInAsyncPostBack)
				ScriptManager.RegisterStartupScript(this, this.GetType(), this.UniqueID, script, true);
			else
			{
				writer.WriteLine(@"<script type=""text/javascript"" bxrunfirst=""true"">");
				writer.Write(script);
				writer.WriteLine("</script>");
			}
		}
		
		/// <summary>
		/// Nothing is written when ButtonsBar is empty and the mode is Hidden or all three Show
		/// flags are off. Save and Apply run their client script and then post back with validation
		/// in the validation group; Cancel posts back without validation and never gets the
		/// disabled attribute. ButtonsBar content is written after the built-in buttons.
		/// </summary>
		private void RenderButtonsAdmin(HtmlTextWriter writer)
		{
			if (!this.ButtonsBar.HasControls() 
				&& (this.ButtonsMode == ButtonsModeType.Hidden 
					|| !this.ShowSaveButton 
					&& !this.ShowApplyButton 
					&& !this.ShowCancelButton)
			)
				return;
			writer.Write(@"<div class=""buttons"">");
			if (this.ButtonsMode != ButtonsModeType.Hidden)
			{
				if (this.ShowSaveButton)
					writer.Write(
						@"<input type=""button"" value=""{3}"" title=""{4}"" onclick=""{2}{0}"" {1}/>&nbsp;", 
						HttpUtility.HtmlAttributeEncode(
							this.Page.ClientScript.GetPostBackEventReference(
								new PostBackOptions(this, "save") { PerformValidation = true, ValidationGroup = this.validationGroup }, 
								true
							)
						),
						this.ButtonsMode == ButtonsModeType.Disabled ? "disabled=\"disabled\"" : "",
						string.IsNullOrEmpty(this.OnSaveClientClick) ? "" : HttpUtility.HtmlAttributeEncode(BXJSUtility.EnsureEndWithSemiColon(this.OnSaveClientClick)),
						HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "Kernel.Save")),
						HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "TabControl.ButtonToolTip.Save"))
					);
				if (this.ShowApplyButton)
					writer.Write(
						@"<input type=""button"" value=""{3}"" title=""{4}"" onclick=""{2}{0}"" {1}/>&nbsp;", 
						HttpUtility.HtmlAttributeEncode(
							this.Page.ClientScript.GetPostBackEventReference(
								new PostBackOptions(this, "apply") { PerformValidation = true, ValidationGroup = this.validationGroup }, 
								true
							)
						),
						this.ButtonsMode == ButtonsModeType.Disabled ? "disabled=\"disabled\"" : "",
						string.IsNullOrEmpty(this.OnApplyClientClick) ? "" : HttpUtility.HtmlAttributeEncode(BXJSUtility.EnsureEndWithSemiColon(this.OnApplyClientClick)),
						HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "Kernel.Apply")),
						HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "TabControl.ButtonToolTip.Apply"))
					);
				if (this.ShowCancelButton)
					writer.Write(
						@"<input type=""button"" value=""{2}"" title=""{3}"" onclick=""{1}{0}"" />&nbsp;",
						HttpUtility.HtmlAttributeEncode(
							this.Page.ClientScript.GetPostBackEventReference(
								new PostBackOptions(this, "cancel") { PerformValidation = false }, 
								true
							)
						),
						string.IsNullOrEmpty(this.OnCancelClientClick) ? "" : HttpUtility.HtmlAttributeEncode(BXJSUtility.EnsureEndWithSemiColon(this.OnCancelClientClick)),
						HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "Kernel.Cancel")),
						HttpUtility.HtmlAttributeEncode(BXLoc.GetModuleMessage("main", "TabControl.ButtonToolTip.Cancel"))
					);
			}
			if (this.ButtonsBar.HasControls())
				this.ButtonsBar.RenderControl(writer);
			writer.Write("</div>");
		}

		/// <summary>
		/// Writes a body div for each visible tab, with id ClientID_content_index and display:none
		/// unless the tab is selected. Admin mode adds an inner div with the tab's ClientID. A
		/// title table follows, hidden when ShowTitle is false and given an icon cell when IconId
		/// is set, and then the tab's own controls.
		/// </summary>
		private void RenderTabs(HtmlTextWriter writer)
		{
			int l = this.Tabs.Count;
			for (int i = 0; i < l; i++)
			{
				BXTabControlTab tab = this.Tabs[i];
				if (!tab.Visible)
					continue;
				string display = "";
				if (!tab.Selected)
					display = "display:none;";
				writer.Write(@"
<div id=""{0}_content_{1}"" class=""edit-tab-inner""", 
					HttpUtility.HtmlAttributeEncode(this.ClientID), 
					i.ToString()
				);
				if (!string.IsNullOrEmpty(display))
					writer.Write(@" style=""{0}""", display);
				writer.Write(" >");
				if (!this.PublicMode)
					writer.Write(@"<div id=""{0}"" style=""height: 100%;"">", tab.ClientID);
				writer.Write(@"
<table cellpadding=""0"" cellspacing=""0"" border=""0"" class=""edit-tab-title"" {0}>
	<tr style=""display:none;"">
		<td colspan=""2"" class=""delimiter delimiter-top""><div class=""empty""></div></td>
	</tr>
	<tr>
", tab.ShowTitle ? "" : "style=\"display:none\"");
				if (!string.IsNullOrEmpty(tab.IconId))
					writer.Write("<td class=\"icon\"><div id=\"{0}\"></div></td>", HttpUtility.HtmlAttributeEncode(tab.IconId));
				writer.Write(@"
		<td class=""title"">{0}</td>
	</tr>
	<tr>
		<td colspan=""2"" class=""delimiter""><div class=""empty""></div></td>
	</tr>
</table>
", HttpUtility.HtmlAttributeEncode(tab.Title ?? ""));
				tab.RenderControl(writer);
				if (!this.PublicMode)
					writer.Write("</div>");
				writer.Write("</div>");
			}
		}
		#endregion
		
		#region ITabControl Members
		/// <summary>
		/// Matches by reference, not equality. Null throws ArgumentNullException, and a tab not in
		/// the collection throws InvalidOperationException after the loop, leaving the selection
		/// unchanged.
		/// </summary>
		public void SetSelected(BXTabControlTab item)
		{
			if (item == null)
				throw new ArgumentNullException("item");
			bool found = false;
			int l = this.Tabs.Count;
			for (int i = 0; i < l; i++)
			{
				BXTabControlTab tab = this.Tabs[i];
				if (object.ReferenceEquals(tab, item))
				{
					// Assigning SelectedIndex deselects every other tab, so only this tab stays
					// selected.
					this.SelectedIndex = i;
					found = true;
				}
				// Runs for each tab as the loop passes it; the SelectedIndex setter also resets
				// every tab's visibility when a match is found.
				if (ShowSelectedOnly)
					tab.Visible = tab.Selected;
			}
			if (found)
				return;
			throw new InvalidOperationException("Item is not found!");
		}
		
		/// <summary>
		/// Returns the first selected tab, or null when none is selected; this agrees with the
		/// SelectedIndex getter.
		/// </summary>
		public BXTabControlTab GetSelected()
		{
			int l = this.Tabs.Count;
			for (int i = 0; i < l; i++)
			{
				BXTabControlTab tab = this.Tabs[i];
				if (tab.Selected)
					return tab;
			}
			return null;
		}
		#endregion
		
		#region IPostBackEventHandler Members
		/// <summary>
		/// Each argument is accepted only when the matching button would be shown: save and apply
		/// need Visible mode and their flag, while cancel needs any mode but Hidden. Any other
		/// argument is ignored. Save and apply call Page.Validate with the group before raising
		/// Command, so handlers can read Page.IsValid.
		/// </summary>
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			if (eventArgument == "save" && this.ButtonsMode == ButtonsModeType.Visible && ShowSaveButton)
			{
				this.Page.Validate(this.ValidationGroup);
				this.OnCommand(new BXTabControlCommandEventArgs("save", ""));
			}
			else if (eventArgument == "apply" && this.ButtonsMode == ButtonsModeType.Visible && ShowApplyButton)
			{
				this.Page.Validate(this.ValidationGroup);
				this.OnCommand(new BXTabControlCommandEventArgs("apply", ""));
			}
			else if (eventArgument == "cancel" && this.ButtonsMode != ButtonsModeType.Hidden && ShowCancelButton)
				this.OnCommand(new BXTabControlCommandEventArgs("cancel", ""));
		}
		#endregion
		
		#region Command Event
		/// <summary>
		/// Raised with CommandName "save", "apply" or "cancel" and an empty CommandArgument.
		/// </summary>
		public event EventHandler<BXTabControlCommandEventArgs> Command;
		
		/// <summary>
		/// Does nothing when no handler is attached.
		/// </summary>
		protected virtual void OnCommand(BXTabControlCommandEventArgs e)
		{
			if (this.Command != null)
				this.Command(this, e);
		}
		#endregion
	}
	#endregion

	#region BXTabControlCommandEventArgs
	/// <summary>
	/// Carries the button command name; its constructor adds nothing beyond CommandEventArgs.
	/// </summary>
	public class BXTabControlCommandEventArgs : CommandEventArgs
	{
		public BXTabControlCommandEventArgs(string command, object args)
			: base(command, args)
		{
		}
	}
	#endregion
}
