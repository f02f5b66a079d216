/*
 * Builds the items of a context menu toolbar, an image or link button and a separator, each
 * rendering into a table cell it owns. The base item creates that cell lazily and ties Visible to
 * it. InitializeCell refills the cell with the item's control. BXCmImageButton copies its stored
 * properties into a new BXCmtLinkButton there, and its later setters push changes into that button
 * once it exists. AddCommandsEventArgs carries command items keyed by command ID.
 * BXContextMenuToolbarTC narrows a control ID picker to BXContextMenuToolbar controls.
 */
using System;
using Nordenex.Main;
using System.Web.UI;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Web.UI.WebControls;

using System.Drawing.Design;
using Nordenex.Security;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
namespace Nordenex.UI
{
	#region Old
	internal class BXContextMenuToolbarTC : ControlIDConverter
	{
		protected override bool FilterControl(Control control)
		{
			// Only controls for which this returns true are offered by the converter, so the list
			// holds BXContextMenuToolbar instances alone.
			return control is BXContextMenuToolbar;
		}
	}

	/// <summary>
	/// Event argument type for AddCommands event of a BXContextMenu.
	/// This event is raised, when program needs to get context menu contents.
	/// </summary>
	public class AddCommandsEventArgs : EventArgs
	{
		internal Dictionary<string, BXContextMenuToolbarItem> _comms;

		/// <summary>
		/// Gets the context menu contents (as added commands). Added command 
		/// items are stored as unordered hash table. Hash table keys are 
		/// command IDs.
		/// </summary>
		public Dictionary<string, BXContextMenuToolbarItem> AddCommands
		{
			get
			{
				// The dictionary is created on first read, so this getter never returns null,
				// while the internal field stays null until someone reads it.
				if (_comms == null)
					_comms = new Dictionary<string, BXContextMenuToolbarItem>();
				return this._comms;
			}
		}
	}

	[ToolboxItem(false)]
	public abstract class BXContextMenuToolbarItem : Control
	{
		private ExtendedCell linkedCell = null;

		internal abstract void InitializeCell(IPostBackContainer container, bool first);

		internal TableCell LinkedCell
		{
			get
			{
				// The cell starts visible, which matches the true default declared on Visible.
				if (this.linkedCell == null)
				{
					this.linkedCell = new ExtendedCell(this);
					this.linkedCell.Visible = true;
				}
				return this.linkedCell;
			}
		}

		[Description("Gets or sets, whether item is visible")]
		[NotifyParentProperty(true)]
		[DefaultValue(true)]
		[Category("Appearance")]
		public override bool Visible
		{
			get
			{
				// Visibility lives on the linked cell, and this override never touches the base
				// Control.Visible, so hiding an item hides its cell.
				return this.LinkedCell.Visible;
			}
			set
			{
				this.LinkedCell.Visible = value;
			}
		}

		/// <summary>
		/// Keeps a reference back to the owning item, so code holding the cell can reach the item
		/// through Item.
		/// </summary>
		internal class ExtendedCell : TableCell
		{
			private BXContextMenuToolbarItem item;

			internal ExtendedCell(BXContextMenuToolbarItem item)
			{
				this.item = item;
			}

			public BXContextMenuToolbarItem Item
			{
				get
				{
					return this.item;
				}
			}
		}
	}

	[ToolboxItem(false)]
	[ToolboxData("<{0}:BXCmImageButton runat=\"server\" />")]
	public class BXCmImageButton : BXContextMenuToolbarItem
	{
		private string _itemText = String.Empty;
		private string _itemTitle = String.Empty;
		private string _itemCommandId = String.Empty;
		private string _itemOnClickScript = String.Empty;
		private string _itemActiveCss = String.Empty;
		private string confirmDialogText = String.Empty;
		private string href = String.Empty;


		/// <summary>
		/// When non-empty, InitializeCell uses this as the button's ID and switches the button to
		/// simple client ID rendering.
		/// </summary>
		private string mLinkButtonClientID = String.Empty;
		/// <summary>
		/// Stays null until InitializeCell runs; until then the setters only store values, which
		/// InitializeCell copies into the button.
		/// </summary>
		private BXCmtLinkButton button;
		private bool _itemWantSelfUpdatePanel;
		private bool showConfirmDialog;

		public String LinkButtonClientID
		{
			get
			{
				return this.mLinkButtonClientID;
			}
			set
			{
				this.mLinkButtonClientID = value;
			}
		}

		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DefaultValue("")]
		[Category("Appearance")]
		public string Text
		{
			get { return _itemText; }
			set 
			{ 
				_itemText = value;
				if (button != null)
					button.Text = value;
			}
		}

		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[Category("Appearance")]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string Title
		{
			get { return _itemTitle; }
			set 
			{
				_itemTitle = value;
				if (button != null)
					button.ToolTip = value;
			}
		}

		[NotifyParentProperty(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[DefaultValue("")]
		[Category("Behavior")]
		public string OnClickScript
		{
			get { return _itemOnClickScript; }
			set 
			{ 
				_itemOnClickScript = value;
				if (button != null)
				{
					// The flag is recomputed from both Href and the script. For example, with Href
					// set to "a.aspx", clearing OnClickScript to "" still leaves UserScriptOnly
					// true.
					button.UserScriptOnly = !String.IsNullOrEmpty(this.href) || !String.IsNullOrEmpty(this._itemOnClickScript);
					button.OnClientClick = value;
				}
			}
		}

		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[Category("Behavior")]
		[PersistenceMode(PersistenceMode.Attribute)]
		public string Href
		{
			get
			{
				return href;
			}
			set
			{
				href = value;
				if (button != null)
				{
					button.UserScriptOnly = !String.IsNullOrEmpty(this.href) || !String.IsNullOrEmpty(this._itemOnClickScript);
					button.Href = value;
				}
			}
		}


		[Category("Behavior")]
		[DefaultValue("")]
		[PersistenceMode(PersistenceMode.Attribute)]
		[NotifyParentProperty(true)]
		public string CommandName
		{
			get { return _itemCommandId; }
			// Unlike the other setters, this does not update an existing button; the new value
			// reaches the button on the next InitializeCell.
			set { _itemCommandId = value; }
		}

		[Category("Appearance")]
		[NotifyParentProperty(true)]
		[DefaultValue("")]
		public string CssClass
		{
			get { return _itemActiveCss; }
			set 
			{
				_itemActiveCss = value; 
				if (button != null)
					button.CssClass = String.IsNullOrEmpty(value) ? "context-button" : value;
			}
		}

		
		[DefaultValue(false)]
		[Category("Behavior")]
		[NotifyParentProperty(true)]
		[Description("Whether to show confirmation dialog")]
		public bool ShowConfirmDialog
		{
			get { return showConfirmDialog; }
			set { showConfirmDialog = value; }
		}

		[NotifyParentProperty(true)]
		[DefaultValue("")]
		[Description("Confirmation dialog message.")]
		[Category("Behavior")]
		public string ConfirmDialogText
		{
			get { return confirmDialogText; }
			set { confirmDialogText = value; }
		}

		[Description("Whether to generate update panel for this button")]
		[Category("Behavior")]
		[NotifyParentProperty(true)]
		[DefaultValue(false)]
		public bool GenerateUpdatePanel
		{
			get { return this._itemWantSelfUpdatePanel; }
			set { this._itemWantSelfUpdatePanel = value; }
		}

		internal override void InitializeCell(IPostBackContainer container, bool first)
		{
			WebControl item = null;

			// Each call builds a new button, and the cell is cleared before it is added, so
			// repeated calls do not leave duplicate controls.
			this.button = new BXCmtLinkButton(container, this);
			this.button.CommandName = this.CommandName;

			if (!String.IsNullOrEmpty(this.mLinkButtonClientID))
			{
				this.button.ForceSimpleRenderingOfClientID = true;
				this.button.ID = this.mLinkButtonClientID;
			}

			if (!String.IsNullOrEmpty(this.Href))
			{
				this.button.Href = this.Href;
				// UserScriptOnly is set to true only when Href or OnClickScript is non-empty;
				// otherwise it keeps the button's own default.
				this.button.UserScriptOnly = true;
			}
			if (!String.IsNullOrEmpty(this.Title))
				this.button.ToolTip = this.Title;
			if (!String.IsNullOrEmpty(this.OnClickScript))
			{
				this.button.OnClientClick = this.OnClickScript;
				this.button.UserScriptOnly = true;
			}

			// The assignment goes through the property, so the stored CssClass itself becomes
			// "context-button" and is reported afterwards.
			if (String.IsNullOrEmpty(this.CssClass))
				this.CssClass = "context-button";

            this.button.CssClass = this.CssClass;

			if (!String.IsNullOrEmpty(this.Text))
				this.button.Text = this.Text;

			// In the designer, a Text bound to an expression is shown as its prefix and expression
			// joined by a colon, such as "Resources:Key".
			if (this.DesignMode)
			{
				IExpressionsAccessor accessor = this;
				if (accessor.Expressions.Contains("Text"))
				{
					ExpressionBinding expression = accessor.Expressions["Text"];
					this.button.Text = expression.ExpressionPrefix + ":" + expression.Expression;
				}
			}

			item = this.button;

			this.LinkedCell.Controls.Clear();

			if (item != null)
			{
				if (this.GenerateUpdatePanel)
				{
					// The conditional panel with ChildrenAsTriggers refreshes on postbacks from
					// the button inside it, not on every asynchronous postback.
					UpdatePanel panel = new UpdatePanel();
					panel.UpdateMode = UpdatePanelUpdateMode.Conditional;
					panel.ContentTemplateContainer.Controls.Add(item);
					panel.ChildrenAsTriggers = true;
					this.LinkedCell.Controls.Add(panel);
				}
				else
				{
					this.LinkedCell.Controls.Add(item);
				}
			}
            
		}
	}

	[ToolboxData("<{0}:BXCmSeparator runat=\"server\" />")]
	[ToolboxItem(false)]
	public class BXCmSeparator : BXContextMenuToolbarItem
	{
		private bool _sectionSeparator = false;

		[NotifyParentProperty(true)]
		[DefaultValue(false)]
		[Description("Whether to generate update panel for this button")]
		[Category("Appearance")]
		public bool SectionSeparator
		{
			get { return this._sectionSeparator; }
			set { this._sectionSeparator = value; }
		}

		internal override void InitializeCell(IPostBackContainer container, bool first)
		{
			WebControl item = null;

			this.LinkedCell.Controls.Clear();

			// SectionSeparator true gives "section-separator", with " first" added for the first
			// item. SectionSeparator false gives "separator" whatever first is.
			item = new Panel { CssClass = this.SectionSeparator ? "section-separator" + (first ? " first" : string.Empty) : "separator" };
            
			if (item != null)
			{
				this.LinkedCell.Controls.Add(item);
			}
		}
	}

	#endregion
}
