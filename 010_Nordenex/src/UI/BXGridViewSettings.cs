/*
 * Builds a settings dialog for a grid and stores the result per user. CreateChildControls first
 * raises LoadDataSourceFields, once per instance, so the host can fill Fields and
 * DefaultFieldPermutation. It then reads the stored settings for OptionsOfControlID and builds one
 * check box per field, a page size box and save, reset and cancel buttons. Save and reset write a
 * pipe-joined string to the profile, keeping the stored sort, and raise SettingsChanged; after
 * each button CommandClick is raised. OnPreRender registers a client object with Show and Hide,
 * and NoRendering suppresses both that script and the markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Configuration;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.UI
{
	/// <summary>
	/// Settings dialog of a BXGridView: the user picks the visible columns and the page size. The
	/// settings are kept per user in the profile under the grid's client ID, together with the
	/// sort the grid saves itself.
	/// </summary>
	public class BXGridViewSettings : CompositeControl
	{
		private const string ProfileContext = "BXGridView";
		/// <summary>
		/// Matches each run of digits, so the stored list "['1','3']" reads back as indices 1 and 3
		/// whatever the quotes and brackets are.
		/// </summary>
		private static readonly Regex rxFieldIndex = new Regex(@"\d+", RegexOptions.Compiled);

		private BXGridView grid;
		private bool noRendering = false;
		private bool startHidden = false;
		private string optionsOfControlID = string.Empty;
		private List<DataControlField> fields = new List<DataControlField>();
		private List<int> defaultFieldPermutation = new List<int>();
		/// <summary>
		/// Makes EnsureFieldsLoaded raise LoadDataSourceFields at most once, even when
		/// CreateChildControls runs again after a reset.
		/// </summary>
		private bool fieldsLoaded = false;

		private CheckBoxList fieldList;
		private TextBox pageSizeBox;

		public BXGridViewSettings(BXGridView grid)
		{
			if (grid == null)
				throw new ArgumentNullException("grid");
			this.grid = grid;
		}

		#region Properties

		/// <summary>
		/// Nothing is rendered (the dialog waits in its update panel until it is asked for).
		/// </summary>
		public bool NoRendering
		{
			get { return this.noRendering; }
			set { this.noRendering = value; }
		}

		/// <summary>
		/// The dialog is rendered hidden; the client object shows it.
		/// </summary>
		public bool StartHidden
		{
			get { return this.startHidden; }
			set { this.startHidden = value; }
		}

		/// <summary>
		/// Client ID of the grid whose settings are edited.
		/// </summary>
		public string OptionsOfControlID
		{
			get { return this.optionsOfControlID; }
			// A null ID becomes empty, and GetCurrentSettings returns null for an empty ID, so the
			// dialog then shows the defaults.
			set { this.optionsOfControlID = value ?? string.Empty; }
		}

		/// <summary>
		/// All fields of the grid in their original order (filled by LoadDataSourceFields).
		/// </summary>
		public List<DataControlField> Fields
		{
			get { return this.fields; }
		}

		/// <summary>
		/// Indices of the fields that are visible by default.
		/// </summary>
		public List<int> DefaultFieldPermutation
		{
			get { return this.defaultFieldPermutation; }
		}

		#endregion

		#region Events

		private CommandEventHandler commandClick;
		public event CommandEventHandler CommandClick
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.commandClick += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.commandClick -= value; }
		}

		private EventHandler loadDataSourceFields;
		public event EventHandler LoadDataSourceFields
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.loadDataSourceFields += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.loadDataSourceFields -= value; }
		}

		private EventHandler<GridSettingsEventArgs> settingsChanged;
		public event EventHandler<GridSettingsEventArgs> SettingsChanged
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.settingsChanged += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.settingsChanged -= value; }
		}

		#endregion

		#region Settings storage

		/// <summary>
		/// Stored form: "fields|sortField|sortOrder|pageSize", where fields is the index list
		/// built by the grid, for example ['1','3'].
		/// </summary>
		public void SetCurrentSettings(Page page, string fields, string clientId, string sortField, string sortOrder, string pageSize)
		{
			if (string.IsNullOrEmpty(clientId))
				throw new ArgumentException("Is not specified!", "clientId");

			// The pipe is the separator, so it is stripped from the sort field. The other parts
			// are joined as given. Example: "['0','2']", "Name", "Asc", "20" gives
			// "['0','2']|Name|Asc|20".
			string value = string.Join("|", new string[] { fields ?? string.Empty, (sortField ?? string.Empty).Replace("|", string.Empty), sortOrder ?? string.Empty, pageSize ?? string.Empty });
			BXProfileManager<string>.SetOption(ProfileContext, clientId, false, value);
		}

		/// <summary>
		/// Settings of the current user for the grid, or null when there are none.
		/// </summary>
		public static GridSettingsEventArgs GetCurrentSettings(BXGridView grid, string clientId)
		{
			if (string.IsNullOrEmpty(clientId))
				return null;

			string value = BXProfileManager<string>.GetOption(ProfileContext, clientId, null);
			if (string.IsNullOrEmpty(value))
				return null;

			string[] parts = value.Split('|');
			// A value with fewer than four parts is treated as no settings, so callers fall back
			// to the defaults. Any parts after the fourth are ignored.
			if (parts.Length < 4)
				return null;

			List<int> indices = new List<int>();
			foreach (Match m in rxFieldIndex.Matches(parts[0]))
				indices.Add(int.Parse(m.Value, CultureInfo.InvariantCulture));

			int pageSize;
			// An empty or non-numeric page size becomes 0. Callers read 0 as "use the grid's own
			// PageSize", as the page size box does below.
			if (!int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out pageSize))
				pageSize = 0;

			return new GridSettingsEventArgs(indices.ToArray(), pageSize, parts[1], parts[2]);
		}

		/// <summary>
		/// Builds the quoted form that GetCurrentSettings reads back. For example, [1, 3] gives
		/// "['1','3']" and an empty list gives "[]".
		/// </summary>
		private static string SerializeFields(IList<int> fields)
		{
			StringBuilder sb = new StringBuilder("[");
			for (int i = 0; i < fields.Count; i++)
			{
				if (i > 0)
					sb.Append(',');
				sb.Append('\'').Append(fields[i].ToString(CultureInfo.InvariantCulture)).Append('\'');
			}
			return sb.Append(']').ToString();
		}

		#endregion

		public string GetJSObjectName()
		{
			return "BXGridViewSettings_" + this.ClientID;
		}

		private string GetMessageRaw(string id)
		{
			// In design mode there is no localization, so the message ID itself is shown.
			if (this.DesignMode) return id;
			return BXLoc.GetModuleMessage("main", "GridViewSettings." + id);
		}

		private void EnsureFieldsLoaded()
		{
			if (this.fieldsLoaded)
				return;
			this.fieldsLoaded = true;
			if (this.loadDataSourceFields != null)
				this.loadDataSourceFields(this, EventArgs.Empty);
		}

		protected override void CreateChildControls()
		{
			// Clearing first lets this method rebuild the children after a reset sets
			// ChildControlsCreated to false.
			this.Controls.Clear();
			this.EnsureFieldsLoaded();

			GridSettingsEventArgs current = GetCurrentSettings(this.grid, this.optionsOfControlID);
			// Stored columns win only when at least one was stored. Otherwise the default list
			// itself is used, and it is only read here.
			List<int> visible = current != null && current.UserFieldsI.Length > 0 ? new List<int>(current.UserFieldsI) : this.defaultFieldPermutation;

			this.fieldList = new CheckBoxList();
			this.fieldList.ID = "fields";
			// Each item's value is the field's position in Fields, which is what save parses back.
			// A field with no header text is labelled by its sort expression.
			for (int i = 0; i < this.fields.Count; i++)
			{
				DataControlField field = this.fields[i];
				string text = !string.IsNullOrEmpty(field.HeaderText) ? field.HeaderText : field.SortExpression;
				ListItem item = new ListItem(text, i.ToString(CultureInfo.InvariantCulture));
				item.Selected = visible.Contains(i);
				this.fieldList.Items.Add(item);
			}
			this.Controls.Add(this.fieldList);

			this.Controls.Add(new LiteralControl("<div class=\"pagesize\">" + System.Web.HttpUtility.HtmlEncode(this.GetMessageRaw("PageSize")) + " "));
			this.pageSizeBox = new TextBox();
			this.pageSizeBox.ID = "pageSize";
			this.pageSizeBox.Columns = 4;
			// A positive stored page size is shown; otherwise the grid's current PageSize is
			// shown.
			this.pageSizeBox.Text = current != null && current.PageSize > 0 ? current.PageSize.ToString(CultureInfo.InvariantCulture) : this.grid.PageSize.ToString(CultureInfo.InvariantCulture);
			this.Controls.Add(this.pageSizeBox);
			this.Controls.Add(new LiteralControl("</div><div class=\"buttons\">"));

			this.AddButton("save", "ButtonText.Save");
			this.AddButton("reset", "ButtonText.Reset");
			this.AddButton("cancel", "ButtonText.Cancel");
			this.Controls.Add(new LiteralControl("</div>"));

			this.ChildControlsCreated = true;
		}

		private void AddButton(string commandName, string messageId)
		{
			Button button = new Button();
			button.ID = commandName;
			button.CommandName = commandName;
			button.Text = this.GetMessageRaw(messageId);
			// Without validation, these buttons post back whatever state the page's validators are
			// in.
			button.CausesValidation = false;
			button.Command += new CommandEventHandler(this.Button_Command);
			this.Controls.Add(button);
		}

		private void Button_Command(object sender, CommandEventArgs e)
		{
			// The dialog does not edit the sort, so save and reset re-store the sort already kept
			// in the profile.
			GridSettingsEventArgs current = GetCurrentSettings(this.grid, this.optionsOfControlID);
			string sortField = current != null ? current.SortField : string.Empty;
			string sortOrder = current != null ? current.SortOrder : string.Empty;

			if (e.CommandName == "save")
			{
				List<int> selected = new List<int>();
				foreach (ListItem item in this.fieldList.Items)
					if (item.Selected)
						selected.Add(int.Parse(item.Value, CultureInfo.InvariantCulture));

				int pageSize;
				// Negative or unparsable input is stored as "0", which reads back as "use the
				// grid's page size".
				if (!int.TryParse(this.pageSizeBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out pageSize) || pageSize < 0)
					pageSize = 0;

				// With no column checked, nothing is stored and SettingsChanged is not raised, but
				// CommandClick still follows.
				if (selected.Count > 0)
				{
					this.SetCurrentSettings(this.Page, SerializeFields(selected), this.optionsOfControlID, sortField, sortOrder, pageSize.ToString(CultureInfo.InvariantCulture));
					this.OnSettingsChanged(new GridSettingsEventArgs(selected.ToArray(), pageSize, sortField, sortOrder));
				}
			}
			else if (e.CommandName == "reset")
			{
				// Back to the default columns; the sort stays.
				this.SetCurrentSettings(this.Page, SerializeFields(this.defaultFieldPermutation), this.optionsOfControlID, sortField, sortOrder, string.Empty);
				// The stored page size is empty, which GetCurrentSettings parses to 0, matching
				// the 0 passed here.
				this.OnSettingsChanged(new GridSettingsEventArgs(this.defaultFieldPermutation.ToArray(), 0, sortField, sortOrder));
				// Makes the framework call CreateChildControls again, so the check boxes and page
				// size box show the reset values.
				this.ChildControlsCreated = false;
			}

			// Raised for save, reset and cancel alike, after any storing is done.
			if (this.commandClick != null)
				this.commandClick(this, e);
		}

		protected virtual void OnSettingsChanged(GridSettingsEventArgs e)
		{
			if (this.settingsChanged != null)
				this.settingsChanged(this, e);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			if (this.noRendering)
				return;

			// The script key is ClientID, so each dialog registers its own object. Show and Hide
			// toggle the display of the div that Render gives the same ID.
			ScriptManager.RegisterStartupScript(this, GetType(), this.ClientID,
				string.Format("window.{0} = {{ 'id':'{1}', 'Show':function(){{ var el = document.getElementById(this.id); if(el) el.style.display = ''; }}, 'Hide':function(){{ var el = document.getElementById(this.id); if(el) el.style.display = 'none'; }} }};",
					this.GetJSObjectName(), BXJSUtility.Encode(this.ClientID)), true);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			if (this.noRendering)
				return;

			writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
			writer.AddAttribute(HtmlTextWriterAttribute.Class, "gridview-settings");
			// Hidden through inline style, so the client object's Show can reveal it by clearing
			// style.display.
			if (this.startHidden)
				writer.AddStyleAttribute(HtmlTextWriterStyle.Display, "none");
			writer.RenderBeginTag(HtmlTextWriterTag.Div);
			this.RenderChildren(writer);
			writer.RenderEndTag();
		}
	}
}
