/*
 * Extends the ASP.NET GridView into a list control with its own sortable header cells, a custom
 * pager, a selection checkbox column and an optional per-row popup command column. During page
 * Init it snapshots the declared columns and then applies stored per-user settings for page size,
 * sort and column order. CreateColumns adds the generated selector and command fields ahead of the
 * declared ones, and CreateRow and OnRowCreated build and style each row. Commands from the popup
 * menu and the multi-action toolbar go through shared state: rows in edit mode, dirty rows,
 * checked rows and a hash of the bound data keys that is kept in control state. OnPreRender and
 * Render then emit the client script object that every generated row handler calls. The control
 * also serves as its own single-view IDataSource, and its Select, SelectCount, Update, Delete and
 * Insert events are raised through internal Raise methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Reflection;
using System.Collections;
using System.Data;
using System.ComponentModel;
using System.Drawing;
using System.Xml.Serialization;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.UI;
using Nordenex.Security;

using Nordenex.Services.Js;

namespace Nordenex.UI
{
   #region Custom properties
   [DefaultEvent("Select")]
   [DefaultProperty("Text")]
   [ToolboxData("<{0}:BXGridView runat=server></{0}:BXGridView>")]
   #endregion
   public class BXGridView : GridView, IAjaxPostbackState, IDataSource
   {
      /// <summary>
      /// Header row built by CreateEmptyDataControls when the data source yields no items. The
      /// footer uses its cell count as the column span when HeaderRow is null. CreateChildControls
      /// resets it to null on every rebuild.
      /// </summary>
      private GridViewRow emptyHeader;
      /// <summary>
      /// Data-key hash restored from control state, so it is the value BuildDataKeysHash produced
      /// when the previous response was saved. Popup and toolbar commands compare it with the
      /// current hash and cancel themselves on a mismatch.
      /// </summary>
      private int oldKeyHash;
      /// <summary>
      /// The "Checked" counter label created in the footer. PrepareControlClientScript passes it to
      /// the selector field, which hands its ClientID to client script as the status window.
      /// </summary>
      private Label _selRowsStatus;

      /// <summary>
      /// Created in CreateColumns only when AutoCommandField is on and a popup menu resolves.
      /// PreparePopupCmdPanelForRender looks up its column position to wire the per-row action
      /// buttons.
      /// </summary>
      private BXCommandField _commandField;
      /// <summary>
      /// Replaced by a new instance on every CreateColumns call. Its RowsChecked array holds the
      /// checkbox state, which CreateChildControls copies into rowsCheckedList before the base
      /// rebuild so the new instance can reload it.
      /// </summary>
      private BXSelectorField _selField;
      /// <summary>
      /// The visible columns exactly as passed to row creation, with the generated selector and
      /// command fields at the front. Header cell indices, SortColumnIndex and FindIndexOfColumn
      /// all count positions in this list, not in Columns.
      /// </summary>
      protected internal List<DataControlField> ColumnsFullList;
      private BXPopupPanel _popupMenu;
      private BXMultiActionMenuToolbar _contextMenuTB;
      private BXContextMenuToolbar _settingsToolbar;

      private BXGridViewSettings _settings;

      /// <summary>
      /// Set in OnSorting only on a postback whose sort expression or direction differs from the
      /// current one. After PreRender it decides whether the sort is written to the user settings.
      /// </summary>
      private bool _isSortChanged;
      public bool IsSortChanged
      {
         get { return _isSortChanged; }
         private set { _isSortChanged = value; }
      }
      /// <summary>
      /// Row indices rendered in edit mode. CreateRow adds the Edit state to matching rows, control
      /// state carries the list across postbacks, and most commands and every RaisePostBackEvent
      /// clear it.
      /// </summary>
      private List<int> rowsToEdit = new List<int>();

      [Themeable(false)]
      [Browsable(false)]
      public Collection<int> RowsToEdit
      {
         // Collection<int> built on an IList wraps that list instead of copying it, so callers
         // that change this collection change rowsToEdit itself.
         get { return new Collection<int>(rowsToEdit); }
      }

      #region Custom properties
      private List<GridViewRow> emptyRows = new List<GridViewRow>();

      /// <summary>
      /// Row indices that the dirtyfiers report as changed. SaveDirtyRows fills it, updates each
      /// listed row and then empties it.
      /// </summary>
      protected Collection<int> dirtyRows = new Collection<int>();
      #endregion

      #region Custom properties
      /// <summary>
      /// Created on first access through AjaxConfiguration so that markup can fill it as an inner
      /// property.
      /// </summary>
      private AjaxReadyConfiguration _ajaxConf;
      /// <summary>
      /// The update panel and script manager are looked up and cached by IsAjaxReady. Other members
      /// use these two fields only after IsAjaxReady has returned true.
      /// </summary>
      private UpdatePanel _ajaxUpdatePanel;
      private ScriptManager _ajaxScriptManager;
      #endregion
      #region Custom properties
      /// <summary>
      /// Always returns the localized "NoData" message, and the setter discards any value, so
      /// markup cannot replace the empty-data text.
      /// </summary>
      [Browsable(false)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      #endregion
      public override string EmptyDataText
      {
         get
         {
            return GetMessageRaw("NoData");
         }
         set { }
      }
      #region Custom properties
      /// <summary>
      /// The ID is kept in ViewState. Setting a different ID drops the cached menu, so the next
      /// read of PopupCommandMenu searches for the new control.
      /// </summary>
      [TypeConverter(typeof(BXPopupPanelIdConverter))]
      [DefaultValue("")]
      [Category("Behavior")]
      [IDReferenceProperty(typeof(BXPopupPanel))]
      [Themeable(false)]
      [Description("ID of pop up command menu for command column.")]
      #endregion
      public virtual string PopupCommandMenuId
      {
         get
         {
            object oValue = this.ViewState["PopupCommandMenuId"];
            if (oValue != null)
            {
               return oValue as string;
            }

            return String.Empty;
         }
         set
         {
            this.ViewState["PopupCommandMenuId"] = value;
            if (_popupMenu != null && _popupMenu.ID != value)
            {
               _popupMenu = null;
            }
         }
      }
      #region Custom properties
      /// <summary>
      /// Works like PopupCommandMenuId: changing the ID drops the cached toolbar so that
      /// ContextCommandToolBar resolves it again.
      /// </summary>
      [Category("Behavior")]
      [DefaultValue("")]
      [IDReferenceProperty(typeof(BXMultiActionMenuToolbar))]
      [TypeConverter(typeof(BXMultiActionMenuToolbarTC))]
      [Description("ID of context menu toolbar.")]
      [Themeable(false)]
      #endregion
      public virtual string ContextMenuToolbarId
      {
         get
         {
            object oValue = this.ViewState["ContextMenuToolbarId"];
            if (oValue != null)
            {
               return (string) oValue;
            }

            return String.Empty;
         }
         set
         {
            this.ViewState["ContextMenuToolbarId"] = value;
            if (_contextMenuTB != null && _contextMenuTB.ID != value)
            {
               _contextMenuTB = null;
            }
         }
      }

      #region Custom properties
      /// <summary>
      /// Works like the other ID properties: a new ID drops the cached settings toolbar before the
      /// next lookup.
      /// </summary>
      [Category("Behavior")]
      [DefaultValue("")]
      [IDReferenceProperty(typeof(BXContextMenuToolbar))]
      [TypeConverter(typeof(BXContextMenuToolbarTC))]
      [Description("ID of settings context menu toolbar.")]
      [Themeable(false)]
      #endregion
      public virtual string SettingsToolbarId
      {
         get
         {
            object oValue = this.ViewState["SettingsToolbarId"];
            if (oValue != null)
            {
               return (string) oValue;
            }

            return String.Empty;
         }
         set
         {
            this.ViewState["SettingsToolbarId"] = value;
            if (_settingsToolbar != null && _settingsToolbar.ID != value)
            {
               _settingsToolbar = null;
            }
         }
      }

      #region Custom properties
      /// <summary>
      /// Resolves PopupCommandMenuId across the page through FindControlEx on first use and caches
      /// the result. If an ID is set but no BXPopupPanel is found, it throws instead of returning
      /// null. With no ID, or in design mode, it returns the cached value, which is null until
      /// something is resolved.
      /// </summary>
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public virtual BXPopupPanel PopupCommandMenu
      {
         get
         {
            if (_popupMenu != null)
            {
               return _popupMenu;
            }
            else
            if (!String.IsNullOrEmpty(PopupCommandMenuId) && !DesignMode)
            {
               Control c = BXControlUtility.FindControlEx(PopupCommandMenuId, Page);
               if (c != null)
               {
                  _popupMenu = c as BXPopupPanel;
               }
               if (_popupMenu == null)
               {
                  throw new InvalidOperationException(@"Control can't find linked control with ID='" + 
                     PopupCommandMenuId + "' or finded control is not of valid type.");
               }
            }
            return _popupMenu;
         }
      }

      #region Custom properties
      /// <summary>
      /// Same lazy lookup as PopupCommandMenu, but without the design-mode check. A configured ID
      /// that does not resolve to a BXMultiActionMenuToolbar throws InvalidOperationException, and
      /// OnLoad and OnPreRender read this property on every request.
      /// </summary>
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public virtual BXMultiActionMenuToolbar ContextCommandToolBar
      {
         get
         {
            if (_contextMenuTB != null)
            {
               return _contextMenuTB;
            }
            else
            if (!String.IsNullOrEmpty(ContextMenuToolbarId))
            {
               Control c = BXControlUtility.FindControlEx(ContextMenuToolbarId, Page);
               if (c != null)
               {
                  _contextMenuTB = c as BXMultiActionMenuToolbar;
               }
               if (_contextMenuTB == null)
               {
                  throw new InvalidOperationException(@"Control can't find linked control with ID='" +
                    ContextMenuToolbarId + "' or finded control is not of valid type.");
               }
            }
            return _contextMenuTB;
         }
      }

      #region Custom properties
      /// <summary>
      /// Lazy lookup of the settings toolbar. OnPageInit reads it only when SettingsToolbarId is
      /// set, and an ID that does not resolve throws.
      /// </summary>
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public virtual BXContextMenuToolbar SettingsCommandToolBar
      {
         get
         {
            if (_settingsToolbar != null)
            {
               return _settingsToolbar;
            }
            else
            if (!String.IsNullOrEmpty(SettingsToolbarId))
            {
               Control c = BXControlUtility.FindControlEx(SettingsToolbarId, Page);
               if (c != null)
               {
                  _settingsToolbar = c as BXContextMenuToolbar;
               }
               if (_settingsToolbar == null)
               {
                  throw new InvalidOperationException(@"Control can't find linked control with ID='" +
                    SettingsToolbarId + "' or finded control is not of valid type.");
               }
            }
            return _settingsToolbar;
         }
      }

      #region Custom properties
      /// <summary>
      /// True only when an ID is set and resolves. Because the getter it calls throws for an
      /// unresolvable ID, this property throws in that case rather than returning false.
      /// </summary>
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public bool IsPopupMenuReady
      {
         get
         {
            return !String.IsNullOrEmpty(PopupCommandMenuId) && PopupCommandMenu != null;
         }
      }

      #region Custom properties
            /// <summary>
            /// True when the context toolbar ID is set and resolves. Popup "inline" editing and the
            /// toolbar resets in PopupCommandConfirm and RaisePostBackEvent depend on it.
            /// </summary>
            [Themeable(false)]
      [Browsable(false)]
      #endregion
      public bool IsMultiToolbarReady
      {
         get
         {
            return !String.IsNullOrEmpty(ContextMenuToolbarId) && ContextCommandToolBar != null;
         }
      }

      #region Custom properties
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public bool IsSettingToolbarReady
      {
         get
         {
            return !String.IsNullOrEmpty(SettingsToolbarId) && SettingsCommandToolBar != null;
         }
      }

      /// <summary>
      /// Plain field, not view or control state, so it keeps only the value set by markup or code
      /// during the current request.
      /// </summary>
      private bool _PagerAlwaysVisible = true;
      #region Custom properties
      /// <summary>
      /// When true, CreateChildControls makes every pager row recorded by InitializePager visible
      /// again after the base rebuild, even where the base grid hid it.
      /// </summary>
      [Themeable(false)]
      [DefaultValue(true)]
      [Category("Paging")]
      [Description("Gets or sets, is pager always visible, no matter of data count (if paging is enabled, of course).")]
      #endregion
      public virtual bool PagerAlwaysVisible
      {
         get { return _PagerAlwaysVisible; }
         set { _PagerAlwaysVisible = value; }
      }

      private bool _ValidateDataKeysHash = true;
      #region Custom properties
      /// <summary>
      /// When true, popup clicks and toolbar choices first compare oldKeyHash with the current
      /// BuildDataKeysHash and call CancelCommand on a difference.
      /// </summary>
      [DefaultValue(true)]
      [Themeable(false)]
      [Category("Behavior")]
      [Description("Gets or sets, should the primary data key be validated by hash value before executing any command.")]
      #endregion
      public virtual bool ValidateDataKeysHash
      {
         get { return _ValidateDataKeysHash; }
         set { _ValidateDataKeysHash = value; }
      }

      #region Custom properties
      [DefaultValue(null)]
      [NotifyParentProperty(true)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
      [PersistenceMode(PersistenceMode.InnerProperty)]
      #endregion
      public AjaxReadyConfiguration AjaxConfiguration
      {
         get
         {
            if (_ajaxConf == null)
            {
               _ajaxConf = new AjaxReadyConfiguration();
            }
            return _ajaxConf;
         }
      }

      #region Custom properties
      /// <summary>
      /// Finds the update panel first by the configured UpdatePanelId, then as the nearest parent
      /// UpdatePanel, and takes the page's current ScriptManager. All three results are cached. In
      /// design mode nothing is looked up, so the result depends only on what was cached earlier.
      /// </summary>
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public bool IsAjaxReady
      {
         get
         {
            if (!DesignMode)
            {
               if (_ajaxUpdatePanel == null && !String.IsNullOrEmpty(AjaxConfiguration.UpdatePanelId))
               {
                  _ajaxUpdatePanel = BXControlUtility.FindControlEx(AjaxConfiguration.UpdatePanelId, Page) as UpdatePanel;
               }
               if (_ajaxUpdatePanel == null)
               {
                  _ajaxUpdatePanel =  BXControlUtility.FindParentControlOfType<UpdatePanel>(this);
               }
               if (_ajaxScriptManager == null)
               {
                  _ajaxScriptManager = ScriptManager.GetCurrent(Page);
               }
            }
            return _ajaxUpdatePanel != null && _ajaxScriptManager != null;
         }
      }

      #region Custom properties
      /// <summary>
      /// Defaults to true when nothing is stored in ViewState. A real change after the control is
      /// initialized requests a rebind so that CreateColumns adds or drops the command column.
      /// </summary>
      [DefaultValue(true)]
      #endregion
      public virtual bool AutoCommandField
      {
         get
         {
            object value = ViewState["AutoCommandField"];
            return value == null || (bool) value;
         }
         set
         {
            bool oldAutoCommand = AutoCommandField;
            if (value != oldAutoCommand)
            {
               ViewState["AutoCommandField"] = value;
               if (Initialized)
               {
                  RequiresDataBinding = true;
               }
            }
         }
      }

      #region Custom properties
      /// <summary>
      /// Defaults to true. Changing it after initialization rebinds so that CreateColumns adds or
      /// removes the selector column and the footer counters.
      /// </summary>
      [DefaultValue(true)]
      #endregion
      public virtual bool AutoSelectField
      {
         get
         {
            object value = ViewState["AutoSelectField"];
            return value == null || (bool) value;
         }
         set
         {
            bool oldAutoSelect = AutoSelectField;
            if (value != oldAutoSelect)
            {
               ViewState["AutoSelectField"] = value;
               if (Initialized)
               {
                  RequiresDataBinding = true;
               }
            }
         }
      }

      /// <summary>
      /// Forced to true while AutoSelectField is on because the header row holds the "headercb"
      /// select-all checkbox. For the same reason the setter rejects false in that mode.
      /// </summary>
      public override bool ShowHeader
      {
         get
         {
            if (AutoSelectField)
            {
               return true;
            }
            return base.ShowHeader;
         }
         set
         {
            if (AutoSelectField && !value)
            {
               throw new InvalidOperationException("Control can't operate with AutoSelectField = true and ShowHeader = false.");
            }
            base.ShowHeader = value;
         }
      }

      #region Custom properties
      /// <summary>
      /// The getter reports AutoSelectField only. The setter writes both the base flag and
      /// AutoSelectField, so turning the footer off also removes the selector column.
      /// </summary>
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [Themeable(false)]
      [Browsable(false)]
      #endregion
      public override bool ShowFooter
      {
         get
         {
            return AutoSelectField;
         }
         set
         {
            base.ShowFooter = value;
            AutoSelectField = value;
         }
      }

      /// <summary>
      /// Falls back to the skin ID "BXGridViewSkin" whenever no skin ID has been set.
      /// </summary>
      public override string SkinID
      {
         get
         {
            string id = base.SkinID;
            if (String.IsNullOrEmpty(id))
            {
               return "BXGridViewSkin";
            }
            return id;
         }
         set
         {
            base.SkinID = value;
         }
      }

      /// <summary>
      /// Always reports false, and the setter forces false whatever value it gets. State that must
      /// survive a postback goes through LoadControlState and SaveControlState instead.
      /// </summary>
      public override bool EnableViewState
      {
         get
         {
            return false;
         }
         set
         {
            base.EnableViewState = false;
         }
      }

      private string _sortExpressions;

      /// <summary>
      /// When the grid is bound through DataSourceID this returns the base sort expression.
      /// Otherwise it reads the key "_sortExpressions". The setter throws in DataSourceID mode, so
      /// only the manual-binding branch of OnSorting writes it.
      /// </summary>
      public virtual new string SortExpression
      {
         get
         {
            if (IsBoundUsingDataSourceID)
            {
               return base.SortExpression;
            }
            else
            {
               return (string) ViewState["_sortExpressions"];
            }
         }
         set
         {
            if (IsBoundUsingDataSourceID)
            {
               throw new InvalidOperationException("Not suported operation when IsBoundUsingDataSourceID = false");
            }
            _sortExpressions = value;
            ViewState["_sortExpressions"] = value;
         }
      }

      private SortDirection _sortDirection;

      /// <summary>
      /// Same split as SortExpression. In manual-binding mode it defaults to Ascending when nothing
      /// is stored.
      /// </summary>
      public virtual new SortDirection SortDirection
      {
         get
         {
            if (IsBoundUsingDataSourceID)
            {
               return base.SortDirection;
            }
            else
            {
               if (ViewState["_sortDirection"] != null)
               {
                  return (SortDirection) ViewState["_sortDirection"];
               }
               return SortDirection.Ascending;
            }
         }
         set
         {
            if (IsBoundUsingDataSourceID)
            {
               throw new InvalidOperationException("Not suported operation when IsBoundUsingDataSourceID = false");
            }
            _sortDirection = value;
            ViewState["_sortDirection"] = value;
         }
      }

      #region Custom properties
      /// <summary>
      /// The AutoGenerate button and column flags are fixed to false and their setters throw.
      /// Buttons come only from the generated command field, and columns must be declared.
      /// </summary>
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      [Browsable(false)]
      #endregion
      public override bool AutoGenerateEditButton
      {
         get { return false; }
         set { throw new InvalidOperationException("Not supported"); }
      }

      #region Custom properties
      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      #endregion
      public override bool AutoGenerateSelectButton
      {
         get { return false; }
         set { throw new InvalidOperationException("Not supported"); }
      }

      #region Custom properties
      [EditorBrowsable(EditorBrowsableState.Never)]
      [Browsable(false)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      #endregion
      public override bool AutoGenerateDeleteButton
      {
         get { return false; }
         set { throw new InvalidOperationException("Not supported"); }
      }

      #region Custom properties
      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      #endregion
      public override bool AutoGenerateColumns
      {
         get { return false; }
         set { throw new InvalidOperationException("Not supported"); }
      }

      #region Custom properties
      /// <summary>
      /// Prefixed to the "start - end of total" statistics text in the pager. Reads as an empty
      /// string when unset, and the setter writes only when the value differs.
      /// </summary>
      [Description("Name of content in grid")]
      [Themeable(false)]
      #endregion
      public string ContentName
      {
         get
         {
            string contentName = (string) ViewState["ContentName"];
            if(contentName == null) {
               return "";
            }

            return contentName;
         }
         set
         {
            string oldContentName = ContentName;
            if (value != oldContentName)
            {
               ViewState["ContentName"] = value;
            }
         }
      }
      #region Custom properties
      /// <summary>
      /// Name of the client-side global object, for example ClientID "ctl00_grid" gives
      /// "ctl00_grid_js". PrepareControlClientScript creates it, and every generated handler calls
      /// it. BXSelectorField.GetJSCBCheckOutScript builds the same name separately, so both formats
      /// must stay the same.
      /// </summary>
      [Themeable(false)]
      [Browsable(false)]
      [EditorBrowsable(EditorBrowsableState.Never)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      #endregion
      public string JSObjectName
      {
         get
         {
            return String.Format("{0}_js", ClientID);
         }
      }

      #region Custom properties
      /// <summary>
      /// The DefaultValue of 50 matches the page size the constructor sets.
      /// </summary>
      [DefaultValue(50)]
      #endregion
      public override int PageSize
      {
         get
         {
            return base.PageSize;
         }
         set
         {
            base.PageSize = value;
         }
      }
      /// <summary>
      /// Finds the first column in Columns whose SortExpression equals the current one and returns
      /// its position in ColumnsFullList. For example, with Columns [Name, Date], the generated
      /// selector in front and a sort on "Date", the full list [selector, Name, Date] gives 2. It
      /// returns -1 when no column matches or the matching column is hidden and therefore missing
      /// from the full list.
      /// </summary>
      private int SortColumnIndex
      {
         get
         {
            if (Columns.Count >= 0 && ColumnsFullList != null && ColumnsFullList.Count >= 0)
            {
               for (int i = 0; i < Columns.Count; i++)
               {
                  DataControlField f = Columns[i];
                  if (f != null && f.SortExpression == SortExpression)
                  {
                     return ColumnsFullList.IndexOf(f);
                  }
               }
            }
            return -1;
         }
      }

      /// <summary>
      /// Created on first access with the fixed ID "SettingsDialog", even when no settings toolbar
      /// is configured. Only CreateSettingsDialog adds it to the control tree.
      /// </summary>
      internal BXGridViewSettings SettingsDialog
      {
         get
         {
            if (_settings == null)
            {
               _settings = new BXGridViewSettings(this);
               _settings.ID = @"SettingsDialog";
            }
            return _settings;
         }
      }

      /// <summary>
      /// Each Can* property is true exactly when a handler is attached to the matching data event.
      /// </summary>
      internal virtual bool CanDelete
      {
         get
         {
            return Delete != null;
         }
      }

      internal virtual bool CanUpdate
      {
         get
         {
            return Update != null;
         }
      }

      internal virtual bool CanInsert
      {
         get
         {
            return Insert != null;
         }
      }

      internal virtual bool CanSelectCount
      {
         get
         {
            return SelectCount != null;
         }
      }

      /// <summary>
      /// Single DataSourceView created lazily by GetView.
      /// </summary>
      private DataSourceView view;

      #region Вызов событий при обработке данных / 
      /// <summary>
      /// Data events that the control's own IDataSource view relies on. Each Raise method below is
      /// a null-checked invoke that code in this assembly can call.
      /// </summary>
      [Category("Data")]
      public event EventHandler<BXSelectEventArgs> Select;

      internal virtual void RaiseSelect(BXSelectEventArgs e)
      {
         if (Select != null)
         {
            Select(this, e);
         }
      }

      [Category("Data")]
      public event EventHandler<BXSelectCountEventArgs> SelectCount;

      internal virtual void RaiseSelectCount(BXSelectCountEventArgs e)
      {
         if (SelectCount != null)
         {
            SelectCount(this, e);
         }
      }

      [Category("Data")]
      public event EventHandler<BXDeleteEventArgs> Delete;

      internal virtual void RaiseDelete(BXDeleteEventArgs e)
      {
         if (Delete != null)
         {
            Delete(this, e);
         }
      }

      [Category("Data")]
      public event EventHandler<BXUpdateEventArgs> Update;

      internal virtual void RaiseUpdate(BXUpdateEventArgs e)
      {
         if (Update != null)
         {
            Update(this, e);
         }
      }

      [Category("Data")]
      public event EventHandler<BXInsertEventArgs> Insert;

      internal virtual void RaiseInsert(BXInsertEventArgs e)
      {
         if (Insert != null)
         {
            Insert(this, e);
         }
      }

      #endregion

      #region Обновление значений колонок в таблице, события коробки (применить, редактирование, действия с колонкой) / 
      #region Custom properties
      /// <summary>
      /// Raised from OnPopupMenuClick after the clicked row is resolved. A handler can set Cancel
      /// to stop the built-in "inline" and "delete" handling.
      /// </summary>
      [Description("Raises when user clicks in one of the commands in pop up menu")]
      [Category("Action")]
      #endregion
      public event EventHandler<BXPopupMenuClickEventArgs> PopupMenuClick;

      #region Custom properties
      /// <summary>
      /// Raised by OnAfterPreRender after base PreRender. The constructor subscribes
      /// SaveSortingAfterPreRender here.
      /// </summary>
      [Description("Raises when PreRender action finished")]
      [Category("Action")]
      #endregion
      public event EventHandler AfterPreRender;

      /// <summary>
      /// Raised for every toolbar choice that does not confirm a popup inline edit, before the
      /// built-in "inline" and "delete" handling runs.
      /// </summary>
      public event EventHandler<UserMadeChoiceEventArgs> MultiOperationActionRun;
      
      #endregion

      #region Событие обработки создания строки для выборки профиля пользователя настройки таблицы / 
      #region Custom properties
      /// <summary>
      /// Raised once by ResolveSettingsQueryString. Its handlers supply the query whose text
      /// becomes the cached settings key string.
      /// </summary>
      [Description("Raises when the profile settings key is resolved")]
      [Category("Action")]
      #endregion
      public event EventHandler<BXGridViewGetSettingsQueryStringEventArgs> GetSettingsQueryString;
      #endregion

      /// <summary>
      /// Null means not resolved yet. After resolution it is an empty string when no handler is
      /// attached or the query has no entries.
      /// </summary>
      private string settingsQueryString;

      /// <summary>
      /// Three change-tracking strategies: file uploads, change events of list, text and checkbox
      /// controls, and custom-type editors that always count as changed. AddRowsChangedHandlers
      /// wires them while rows are initialized.
      /// </summary>
      private BXGridViewFileUploadDirtifyer fileUploadDirtyfier = new BXGridViewFileUploadDirtifyer();
      private BXGridViewOnChangeDirtyfier onChangeDirtyfier = new BXGridViewOnChangeDirtyfier();
      private BXGridViewAlwaysDirtyfier alwaysDirtifyer = new BXGridViewAlwaysDirtyfier();

      /// <summary>
      /// Sets the default page size and a pager at both top and bottom, and fixes the dirtyfier
      /// order used by SaveDirtyRows. The AfterPreRender subscription lets a changed sort be saved
      /// to the user settings on each request.
      /// </summary>
      public BXGridView()
      {
         PageSize = 50;
         PagerSettings.Position = PagerPosition.TopAndBottom;
         dirtyfiers = new BXGridViewDirtyfier[]{
            fileUploadDirtyfier,
            onChangeDirtyfier,
            alwaysDirtifyer
         };
         AfterPreRender += SaveSortingAfterPreRender;
      }

      /// <summary>
      /// Page-size dropdowns from every pager row, so that a change in one can be copied to the
      /// others. Cleared on each CreateChildControls.
      /// </summary>
      private List<DropDownList> pagersDD = new List<DropDownList>();
      /// <summary>
      /// Pager rows recorded by InitializePager so that PagerAlwaysVisible can force them visible.
      /// </summary>
      private List<GridViewRow> pagers = new List<GridViewRow>();
      /// <summary>
      /// Declared columns in their original order, captured at Page.InitComplete before user
      /// settings reorder Columns. The settings dialog and ProcessUserColumnSettings both rely on
      /// this snapshot.
      /// </summary>
      private List<DataControlField> originalFields = new List<DataControlField>();
      /// <summary>
      /// Indices of the columns that were visible at InitComplete, which the settings dialog
      /// receives as the default layout.
      /// </summary>
      private List<int> originalFieldPermutation = new List<int>();
      /// <summary>
      /// Extra data keys registered per column through AddColumnKeys. GetVisibleColumnsKeys reads
      /// them for visible columns that are not BoundFields.
      /// </summary>
      private Dictionary<DataControlField, List<string>> columnKeys = new Dictionary<DataControlField, List<string>>();

      /// <summary>
      /// Message helpers: GetMessage adds the "GridView." prefix and HTML-encodes, and the Raw
      /// variants return unencoded text for tooltips and EmptyDataText. In design mode the key
      /// itself is returned instead of a localized message.
      /// </summary>
      private string GetMessage(string id)
      {
         return GetMessageG("GridView." + id);
      }

      private string GetMessageG(string id)
      {
         return HttpUtility.HtmlEncode(GetMessageRawG(id));
      }

      private string GetMessageRaw(string id)
      {
         return GetMessageRawG("GridView." + id);
      }

      private string GetMessageRawG(string id)
      {
         if (DesignMode)
         {
            return id;
         }
         else
         {
            return BXLoc.GetModuleMessage("main", id);
         }

      }
      #region Custom process
      /// <summary>
      /// <para>Окончательная десериализация данных состояния до модификации таблицы в методе <see cref="CreateChildControls"/>.</para>
      /// </summary>
      /// <param name="savedState">Состояние загруженное с пересылкой, или самостоятельной перестройкой контролов.</param>
      #endregion
      protected override void LoadControlState(object savedState)
      {
         // Null state only resets the base grid, and the custom fields keep their defaults.
         if (savedState == null)
         {
            base.LoadControlState(null);
            return;
         }
         // Expects the four-slot array written by SaveControlState: base state, PageSize, the
         // rowsToEdit array and the data-key hash. Each slot is applied only when it is not null.
         // After initialization a rebind is requested so that the restored page size and edit rows
         // are used when rows are built.
         object[] array = (object[])savedState;
         base.LoadControlState(array[0]);
         if (array[1] != null)
         {
            PageSize = (int)array[1];
         }
         if (array[2] != null)
         {
            rowsToEdit = new List<int>((int[])array[2]);
         }
         if (array[3] != null)
         {
            oldKeyHash = (int)array[3];
         }
         if(Initialized)
         {
            RequiresDataBinding = true;
         }
      }
      #region Custom process
      /// <summary>
      /// <para>Сериализация состояния заполненной таблицы в методе <c>OnPreRender</c>.</para>
      /// </summary>
      #endregion
      protected override object SaveControlState()
      {
         // The hash is computed here from the rows just bound. The next postback therefore
         // compares against the data the user actually saw.
         object baseState = base.SaveControlState();
         object[] ret = new object[] { 
            baseState,
            PageSize,
            rowsToEdit.ToArray(),
            BuildDataKeysHash()
         };
         return ret;
      }

      /// <summary>
      /// Persists the sort only when OnSorting marked it as changed during this postback.
      /// </summary>
      private void SaveSortingAfterPreRender(object sender, EventArgs e)
      {
         if (IsSortChanged)
         {
            SaveSorting(SortExpression, SortDirection);
         }
      }

      /// <summary>
      /// An empty sort expression saves nothing. Without stored settings the layout becomes the
      /// indices of the currently visible Columns and the current PageSize. Otherwise the stored
      /// field order and stored page size are kept and only the sort changes. The direction is
      /// stored as "asc" or "desc".
      /// </summary>
      private void SaveSorting(string sortExpression, SortDirection sortDirection)
      {
         if (!String.IsNullOrEmpty(sortExpression))
         {
            List<int> fieldsAsPermute = new List<int>();
            GridSettingsEventArgs args = BXGridViewSettings.GetCurrentSettings(this, ClientID);
            if (args == null)
            {
               for (int i = 0; i < Columns.Count; i++)
               {
                  DataControlField field = Columns[i];
                  if (field.Visible)
                  {
                     fieldsAsPermute.Add(i);
                  }
               }
            }
            SettingsDialog.SetCurrentSettings(Page, SerializeFields(
               args == null ? fieldsAsPermute.ToArray() : args.UserFieldsI),
               ClientID, sortExpression, sortDirection == SortDirection.Ascending ?
               "asc" : "desc",
               args == null ? PageSize.ToString() : args.PageSize.ToString());
         }
      }
      /// <summary>
      /// <para>Построить хэш ключей данных таблицы.</para>
      /// </summary>
      /// <returns>Сумма хэшей массива ключей.</returns>
      private int BuildDataKeysHash()
      {
         // Starts from 0. For each key it XORs in the hash of the key's Value, skipping null
         // values, then adds the row index. Two keys with hash codes 5 and 3 give 0^5+0=5, then
         // 5^3+1=7. Because the index is added after each XOR, the same values in another order
         // give another result, and no keys give 0. Only the primary Value of each key is used.
         int hash = 0;
         for (int i = 0; i < DataKeys.Count; i++)
         {
            DataKey key = DataKeys[i];
            if (key.Value != null)
            {
               hash ^= key.Value.GetHashCode();
            }
            hash += i;
         }
         return hash;
      }
      /// <summary>
      /// <para>Возвращает индексы особо отмеченных строк.</para>
      /// <para>Если не связана с таблицей - возвращает пустой массив.</para>
      /// </summary>
      /// <returns>Массив индексов строк.</returns>
      public int[] GetSelectedRowsIndices()
      {
         // Returns indices of checked rows on the current page.
         List<int> indices = new List<int>();
         // An empty array is returned before the first initialization, without a selector column,
         // or when the selector has no checked-state array.
         if (!Initialized || _selField == null || _selField.RowsChecked == null)
         {
            return indices.ToArray();
         }
         bool[] rowsChecked = null;
         if (_selField.RowsChecked.Length > 0)
         {
            rowsChecked = _selField.RowsChecked;
         }
         if (rowsChecked == null)
         {
            return indices.ToArray();
         }
         // Walks Rows.Count entries. The RowsChecked getter enlarges the array to at least
         // Rows.Count before this point. For example, 3 rows checked as [false, true, true] give
         // [1, 2].
         for (int i = 0; i < Rows.Count; i++)
         {
            if(rowsChecked[i])
            {
               indices.Add(i);
            }
         }
         return indices.ToArray();
      }
      /// <summary>
      /// Find index inside Columns collection by instance. Works as IndexOf(), but for field declarations.
      /// </summary>
      public int FindIndexOfColumn(DataControlField sfield)
      {
         // Compares by reference in ColumnsFullList, so the result is a cell position in rows
         // built from that list. It returns -1 for a null field, an empty or missing list, or a
         // field that is not present.
         if (ColumnsFullList == null || ColumnsFullList.Count == 0 || sfield == null)
         {
            return -1;
         }
         for (int i = 0; i < ColumnsFullList.Count; i++)
         {
            if (ColumnsFullList[i] == sfield)
            {
               return i;
            }
         }
         return -1;
      }

      /// <summary>
      /// Produces a JavaScript string literal of the form "N|", for example page index 2 gives
      /// "\"2|\"". The pager buttons pass it to EnableCallback.
      /// </summary>
      private static string BuildCallbackArgument(int pageIndex)
      {
         return "\"" + pageIndex + "|\"";
      }

      /// <summary>
      /// <para>Инициализирует обработчики изменения значения для всех контролов.</para>
      /// </summary>
      /// <param name="controls">Коллекция  контролов, подлежащих проверке.</param>
      private void AddRowsChangedHandlers(ControlCollection controls)
      {
         // Recursively walks the cell's control tree. A ListControl is checked before
         // IEditableTextControl because list controls also implement that interface, so they get
         // SelectedIndexChanged rather than TextChanged.
         foreach (Control c in controls)
         {
            ListControl selector = c as ListControl;

            IEditableTextControl textBox = c as IEditableTextControl;

            ICheckBoxControl checkBox = c as ICheckBoxControl;
            FileUpload fi = c as FileUpload;

            if (selector != null)
            {
               selector.SelectedIndexChanged += onChangeDirtyfier.DoChange;
            }
            else
            if (textBox != null)
            {
               textBox.TextChanged += onChangeDirtyfier.DoChange;
            }
            else
            if (checkBox != null)
            {
               checkBox.CheckedChanged += onChangeDirtyfier.DoChange;
            }
            else
            if (fi != null)
            {
               fileUploadDirtyfier.Uploads.Add(fi);
            }
            else
            if (c is IBXCustomTypeEdit)
            {
               // The break ends the loop over this collection once a custom-type editor is
               // registered, so later siblings and the editor's own children are not walked.
               alwaysDirtifyer.AddControl(c);
               break;
            }
            if (c.Controls.Count > 0)
            {
               AddRowsChangedHandlers(c.Controls);
            }
         }
      }

      /// <summary>
      /// View state is switched off before base initialization. The InitComplete hook defers the
      /// column snapshot and settings load until page Init has finished.
      /// </summary>
      protected override void OnInit(EventArgs e)
      {
         base.EnableViewState = false;
         base.OnInit(e);
         Page.InitComplete += OnPageInit;
      }

      /// <summary>
      /// Snapshots columns first, because LoadUserSettings and ProcessUserColumnSettings read
      /// originalFields, and the latter then rewrites Columns. Settings dialog and toolbar events
      /// are wired only when a settings toolbar ID is configured, since reading
      /// SettingsCommandToolBar otherwise yields nothing to wire.
      /// </summary>
      private void OnPageInit(object sender, EventArgs e)
      {
         for (int i = 0; i < this.Columns.Count; i++)
         {
            DataControlField field = Columns[i];
            originalFields.Add(field);
            if (field.Visible)
            {
               originalFieldPermutation.Add(i);
            }
         }

         if (!DesignMode)
         {
            BXPage.RegisterScriptInclude(@"~/nordenex/js/Main/BXGridView.js");
         }
         if (!String.IsNullOrEmpty(SettingsToolbarId))
         {
            SettingsDialog.CommandClick += new CommandEventHandler(SettingsDialog_CommandClick);
            SettingsDialog.LoadDataSourceFields += new EventHandler(SettingsDialog_LoadFields);
            SettingsDialog.SettingsChanged += new EventHandler<GridSettingsEventArgs>(SettingsDialog_SettingsChanged);
            SettingsCommandToolBar.AddCommands += new EventHandler<AddCommandsEventArgs>(SettingsCommandToolBar_AddCommands);
         }

         LoadUserSettings();
         ProcessUserColumnSettings();
      }

      /// <summary>
      /// Each request the toolbar starts inactive, takes the grid width when one is set, and is
      /// subscribed to this grid's handlers.
      /// </summary>
      protected override void OnLoad(EventArgs e)
      {
         base.OnLoad(e);
         if (ContextCommandToolBar != null)
         {
            ContextCommandToolBar.DefaultActive = false;
            if(Width != Unit.Empty)
            {
               ContextCommandToolBar.Width = Width;
            }
            ContextCommandToolBar.PreRenderComplete += ContextMenuToolBar_PreRenderComplete;
            ContextCommandToolBar.CommandClick += ContextMenuToolBar_CommandClick;
            ContextCommandToolBar.UserMadeChoice += ContextMenuToolBar_UserMadeChoice;
         }
      }

      /// <summary>
      /// Builds the quoted JavaScript array literal used for the stored column layout, for example
      /// [0, 2, 5] gives "['0','2','5']". Null or empty input gives "[]". The trailing comma is
      /// removed before the closing bracket.
      /// </summary>
      private string SerializeFields(int[] source)
      {
         if(source == null || source.Length == 0)
         {
            return "[]";
         }
         StringBuilder sb = new StringBuilder();
         sb.Append("[");
         for(int i = 0; i < source.Length; i++)
         {
            sb.Append("'").Append(source[i].ToString()).Append("',");
         }
         sb.Remove(sb.Length - 1, 1);
         sb.Append("]");
         return sb.ToString();
      }

      /// <summary>
      /// IsSortChanged is computed first from the incoming arguments against the still unchanged
      /// sort. In manual-binding mode, clicking the current column flips the direction (Name
      /// ascending clicked again becomes descending), editing ends, and the page returns to 0. In
      /// DataSourceID mode the toggle is applied to the arguments after base handling. In both
      /// modes the row selection is cleared because row positions change.
      /// </summary>
      protected override void OnSorting(GridViewSortEventArgs e)
      {
         IsSortChanged = (e.SortExpression != SortExpression || e.SortDirection != SortDirection) && Page.IsPostBack;
         if (!IsBoundUsingDataSourceID)
         {
            EditIndex = -1;
            rowsToEdit.Clear();
            if (SortExpression == e.SortExpression)
            {
               if (SortDirection == SortDirection.Ascending)
               {
                  e.SortDirection = SortDirection.Descending;
               }
               else
               {
                  e.SortDirection = SortDirection.Ascending;
               }
            }
            SortExpression = e.SortExpression;
            SortDirection = e.SortDirection;
            PageIndex = 0;
         }
         base.OnSorting(e);
         if (IsBoundUsingDataSourceID && e.SortExpression == SortExpression)
         {
            if (SortDirection == SortDirection.Ascending)
            {
               e.SortDirection = SortDirection.Descending;
            }
            else
            {
               e.SortDirection = SortDirection.Ascending;
            }
         }
         if(this._selField != null)
         {
            this._selField.ClearRowsCheckedList();
         }
      }

      /// <summary>
      /// Checked-state array carried across CreateChildControls from the old selector field to the
      /// one CreateColumns creates next.
      /// </summary>
      private bool[] rowsCheckedList;

      /// <summary>
      /// Checked indices refer to positions on the current page, so moving to another page clears
      /// them.
      /// </summary>
      protected override void OnPageIndexChanging(GridViewPageEventArgs e)
      {
         base.OnPageIndexChanging(e);
         if (this._selField != null)
         {
            this._selField.ClearRowsCheckedList();
         }
      }

      protected override void OnRowCreated(GridViewRowEventArgs e)
      {
         base.OnRowCreated(e);
         BXGridViewRow myrow = (BXGridViewRow) e.Row;
         // One shared popup menu serves all rows. The registration check keeps OnPopupMenuClick
         // from being added once per created row.
         if (myrow.PopupMenu != null && !PopupCommandMenu.IsCommandClickHandlerRegistered("OnPopupMenuClick"))
         {
            PopupCommandMenu.CommandClick += OnPopupMenuClick;
         }
         // Header cells get a border and hover class toggling. Cells without child controls get
         // left alignment and a pointer cursor.
         if (e.Row.RowType == DataControlRowType.Header)
         {
            // Добавление границ к шапке
            e.Row.BorderWidth = Unit.Parse(@"1px");
            e.Row.BorderColor = Color.FromArgb(0xBDC6E0);
            e.Row.CssClass = "head";
            for (int i = 0; i < e.Row.Cells.Count; i++)
            {
               TableCell c = e.Row.Cells[i];
               if (i == 0)
               {
                  c.CssClass = "left";
               }
               c.Attributes["onmouseover"] = String.Format(@"this.classNameX = this.className; this.className += ' over';");
               c.Attributes["onmouseout"] = String.Format(@"this.className = ''; if (this.classNameX) this.className = this.classNameX; ");
               c.Font.Bold = false;
               if (c.Controls.Count == 0)
               {
                  c.HorizontalAlign = HorizontalAlign.Left;
                  c.VerticalAlign = VerticalAlign.Middle;
                  c.Style[HtmlTextWriterStyle.Cursor] = "pointer";
               }

               // Sortable header cells are rebuilt as a small table with a title cell and a
               // direction sign cell. The cell index i is looked up in ColumnsFullList, which
               // includes the generated columns, and cells whose field has no SortExpression are
               // left as they are.
               if (AllowSorting && c.Controls.Count > 0)
               {
                  try
                  {

                     #region Получим имя колонки для сортировки / 
                     string sortBy = null;
                     string displayName = null;
                     DataControlField fld;
                     if (this.ColumnsFullList != null && this.ColumnsFullList.Count > i)
                     {
                        fld = ColumnsFullList[i];
                        if (fld != null)
                        {
                           sortBy = fld.SortExpression;
                           displayName = fld.HeaderText;
                        }
                     }
                     if (String.IsNullOrEmpty(sortBy))
                     {
                        continue;
                     }
                     #endregion

                     // Locate columntitle in case of labelizer "pipe" syntaxis used in label text and
                     // cut off everything after the pipe
                     string dispName = displayName ?? "";
                     String colTitle;
                     // Text after a pipe is cut from the tooltip title but kept in the displayed
                     // text. For example "Name|hint" gives the title "Name" and shows "Name|hint",
                     // while "Name|" gives "Name" for both.
                     int pipePosition = dispName.IndexOf('|');
                     if (pipePosition < 0)
                        colTitle = dispName;
                     else
                     {
                        colTitle = dispName.Remove(pipePosition);
                        dispName = colTitle + (pipePosition != (dispName.Length - 1) ? dispName.Substring(pipePosition) : ""); 
                     }

                     #region Обработчик свойства для бокса заголовка таблицы
                     StringBuilder sb = new StringBuilder();
                     sb.Append(@"Sort$");
                     sb.Append(sortBy);
                     // Clicking the cell posts "Sort$<expression>" back to this control, the
                     // argument form the GridView postback handler turns into a sort.
                     c.Attributes["onclick"] = Page.ClientScript.GetPostBackEventReference(this, sb.ToString());
                     #endregion

                     #region Непосредственно окошко

                     c.ToolTip = String.Format("{0}: {1}", GetMessageRaw("Sorting"), colTitle);
                     if (i == SortColumnIndex)
                     {
                        c.CssClass = "sorted";
                     }

                     c.Text = sortBy;
                     c.Controls.Clear();

                     Table t = new Table();
                     t.CellPadding = 0;
                     t.CellSpacing = 0;
                     t.CssClass = "sorting";
                     c.Controls.Add(t);

                     TableRow tr = new TableRow();
                     t.Rows.Add(tr);

                     TableCell tc1 = new TableCell();
                     tc1.HorizontalAlign = HorizontalAlign.Left;
                     tc1.VerticalAlign = VerticalAlign.Middle;
                     tc1.Text = dispName;
                     tr.Cells.Add(tc1);

                     TableCell tc2 = new TableCell();
                     tc2.CssClass = "sign";
                     tr.Cells.Add(tc2);

                     Panel panel = new Panel();
                     panel.CssClass = "empty";
                     tc2.Controls.Add(panel);

                     // The sign cell's class shows the direction only for the column that is
                     // currently sorted, as "sign up" or "sign down".
                     if (SortExpression == sortBy)
                     {
                        if (SortDirection == SortDirection.Ascending)
                        {
                           tc2.CssClass = "sign up";
                        } else {
                           tc2.CssClass = "sign down";
                        }
                     } else {
                        tc2.CssClass = "sign";
                     }
                     #endregion
                  }
                  catch (InvalidCastException)
                  {
                  }
               }
            }
         }
         else if (e.Row.RowType == DataControlRowType.DataRow || e.Row.RowType == DataControlRowType.EmptyDataRow)
         {
            // Marks the first and last cells of data and empty-data rows with edge classes.
            if(e.Row.Cells.Count > 0)
            {
               e.Row.Cells[0].CssClass += " left";
               e.Row.Cells[e.Row.Cells.Count - 1].CssClass += " right";
            }

            // The empty-data row closes the list, and its class depends on whether the selector
            // footer follows.
            if (e.Row.RowType == DataControlRowType.EmptyDataRow)
            {
               e.Row.CssClass = "lastrow footernext";
               if(!(ShowFooter && AutoSelectField))
               {
                  e.Row.CssClass = "lastrow nofooter";
               }
            }
         }
         else
         if (e.Row.RowType == DataControlRowType.Pager)
         {
            // Pager rows only get their class here and skip the footer logic below.
            e.Row.CssClass = "pager";
            return;
         }
         else
         if (e.Row.RowType == DataControlRowType.Footer)
         {
            #region Построение областей отображения - нижней строки

            // The footer cell span comes from the header cell count, for example 6 header cells
            // give one footer cell spanning 6. It stays 1 when neither a header nor an empty
            // header exists.
            int counter = 1/*линия окантовки внизу*/;
            if (HeaderRow != null)
            {
               counter = HeaderRow.Cells.Count;
            }
            else if (emptyHeader != null)
            {
               counter = emptyHeader.Cells.Count;
            }

            GridViewRow vfooter = e.Row;
            vfooter.CssClass = "footer";
            if(Rows.Count > 0) {
               TableRow tr = Rows[Rows.Count - 1];
               tr.CssClass = "lastrow footernext";
               if(!(ShowFooter && AutoSelectField))
               {
                  tr.CssClass = "lastrow nofooter";
               }
            }

            if (ShowFooter && AutoSelectField)
            {
               
               TableCell leftFooter = null;
               TableCell centralFooter = null;
               TableCell rightFooter = null;
               // At run time the footer's cells are replaced by one spanning cell that holds a
               // three-cell table: shown count, checked count and a blank. In design mode the
               // first three existing cells are reused, and the method returns if there are fewer.
               if (!DesignMode)
               {
                  e.Row.Cells.Clear();
                  TableCell c = new TableCell();
                  c.CssClass = "footertd";
                  c.ColumnSpan = counter;
                  c.Style[HtmlTextWriterStyle.Margin] = "0px";
                  c.Style[HtmlTextWriterStyle.Padding] = "0px";
                  e.Row.Cells.Add(c);
                  Table table = new Table();
                  c.Controls.Add(table);
                  TableRow footer = new TableRow();
                  table.Rows.Add(footer);
                  table.CellPadding = 0;
                  table.CellSpacing = 0;
                  table.Width = Unit.Parse(@"100%");
                  leftFooter = new TableCell();
                  centralFooter = new TableCell();
                  rightFooter = new TableCell();
                  leftFooter.BorderStyle = BorderStyle.None;
                  centralFooter.BorderStyle = BorderStyle.None;
                  rightFooter.BorderStyle = BorderStyle.None;
                  footer.Cells.Add(leftFooter);
                  footer.Cells.Add(centralFooter);
                  footer.Cells.Add(rightFooter);
                  footer.Height = Unit.Parse(@"21px");
               } else
               {
                  if(e.Row.Cells.Count > 0)
                  {
                     leftFooter = e.Row.Cells[0];
                  }
                  if(e.Row.Cells.Count > 1)
                  {
                     centralFooter = e.Row.Cells[1];
                  }
                  if (e.Row.Cells.Count > 2)
                  {
                     rightFooter = e.Row.Cells[2];
                  }

                  if(leftFooter == null || centralFooter == null || rightFooter == null)
                  {
                     return;
                  }
               }
               Label shownDesc = new Label();
               Label shownValue = new Label();
               Label checkedDesc = new Label();
               Label checkedValue = new Label();

               leftFooter.Controls.Add(shownDesc);
               leftFooter.Controls.Add(shownValue);
               centralFooter.Controls.Add(checkedDesc);
               centralFooter.Controls.Add(checkedValue);
               rightFooter.Text = "&nbsp;";
               leftFooter.Width = Unit.Parse(@"100px");
               centralFooter.Width = Unit.Parse(@"100px");
               leftFooter.Style["border-right"] = "1px solid #BDC6E0";
               centralFooter.Style["border-right"] = "1px solid #BDC6E0";
               leftFooter.HorizontalAlign = HorizontalAlign.Center;
               centralFooter.HorizontalAlign = HorizontalAlign.Center;
               leftFooter.VerticalAlign = VerticalAlign.Middle;
               centralFooter.VerticalAlign = VerticalAlign.Middle;
               rightFooter.HorizontalAlign = HorizontalAlign.Right;
               rightFooter.VerticalAlign = VerticalAlign.Middle;
               shownDesc.Text = GetMessage("Shown") + @": ";
               shownDesc.ForeColor = Color.FromArgb(0x5572D2);
               shownDesc.Font.Name = "Arial";
               shownDesc.Font.Size = FontUnit.Parse(@"9pt");
               shownValue.Font.Name = "Arial";
               shownValue.Font.Size = FontUnit.Parse(@"9pt");
               // Rows.Count is read as the row collection stands when the footer is created.
               shownValue.Text = Rows.Count.ToString();
               checkedDesc.Text = GetMessage("Checked") + @": ";
               checkedDesc.ForeColor = Color.FromArgb(0x5572D2);
               checkedDesc.Font.Name = "Arial";
               checkedDesc.Font.Size = FontUnit.Parse(@"9pt");
               checkedValue.Font.Name = "Arial";
               checkedValue.Font.Size = FontUnit.Parse(@"9pt");
               // Starts at "0". The fixed ID and the _selRowsStatus reference let client script
               // find and update this label as rows are checked.
               checkedValue.Text = "0";
               checkedValue.ID = @"selRowsInfo";
               _selRowsStatus = checkedValue;

               e.Row.BorderWidth = Unit.Parse(@"1px");
               e.Row.BorderColor = Color.FromArgb(0xBDC6E0);
            }
         }
         #endregion
      }

      /// <summary>
      /// After base handling, the command is also checked for the settings toolbar's "showsettings"
      /// request.
      /// </summary>
      protected override void OnRowCommand(GridViewCommandEventArgs e)
      {
         base.OnRowCommand(e);
         SettingsDialog_OnRowCommand(e);
      }

      #region Setting dirty values
      private BXGridViewDirtyfier[] dirtyfiers;

      /// <summary>
      /// Every dirtyfier first adds its changed row indices. Each listed row is then saved with the
      /// base UpdateRow without validation, and the list is emptied.
      /// </summary>
      public void SaveDirtyRows()
      {
         foreach(BXGridViewDirtyfier df in dirtyfiers)
         {
            df.FillDirtyRows(dirtyRows);
         }
         foreach (int dirty in dirtyRows)
         {
            UpdateRow(dirty, false);
         }
         dirtyRows.Clear();
      }
      #endregion

      protected override void OnPreRender(EventArgs e)
      {
         #region AJAX Preprocess
         if (ContextCommandToolBar != null)
         {
            // An Apply toolbar state left from an earlier request is reset when the bar type was
            // not changed in this request and the postback did not come from a data row of this
            // grid. Selection and edit rows are dropped and a rebind is requested. This runs
            // before base.OnPreRender so that the base binding step rebuilds the rows without edit
            // mode.
            if (!ContextCommandToolBar.BarTypeChanged &&
               ContextCommandToolBar.ToolBarType == BXMultiActionMenuToolbar.BarType.Apply &&
               !PostOriginatesFromGrid())
            {
               ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.View;
               if (_selField != null)
               {
                  _selField.ClearRowsCheckedList();
               }
               rowsToEdit.Clear();
               RequiresDataBinding = true;
            }
         }
         #endregion

         base.OnPreRender(e);

         // AfterPreRender runs before the client script is prepared, so the sort is saved after
         // the final binding of this request.
         OnAfterPreRender(EventArgs.Empty);

         PrepareControlClientScript();
         PreparePopupCmdPanelForRender();

         BXPage.RegisterThemeStyle(@"BXGridView.css");
      }
      #region Custom process
      /// <summary>
      /// <para>Проверка, что обратная отсылка инициирована контролом внутри строк данных этой таблицы.</para>
      /// </summary>
      #endregion
      private bool PostOriginatesFromGrid()
      {
         // A first request can never come from the grid.
         if (!Page.IsPostBack)
         {
            return false;
         }

         #region Анализ инициатора запроса
         // Controls inside the grid have names starting with its UniqueID plus the separator, for
         // example "ctl00$grid$". A non-empty __EVENTTARGET decides the result by itself.
         string prefix = String.Concat(UniqueID, IdSeparator);
         string eventTarget = Page.Request.Form["__EVENTTARGET"];
         if (!String.IsNullOrEmpty(eventTarget))
         {
            return eventTarget.StartsWith(prefix) && VerifyUserControl(Page.FindControl(eventTarget));
         }

         // Without an event target, form keys under the grid's prefix are scanned for a posted
         // button. The first button control found decides the result.
         foreach (string targetName in Page.Request.Form.AllKeys)
         {
            if (targetName != null && targetName.StartsWith(prefix))
            {
               // receive control
               Control cTarget = Page.FindControl(targetName);
               // Image buttons post their click coordinates as "name.x" and "name.y", so the
               // two-character suffix is removed before the control is looked up again.
               if (cTarget == null)
               {
                  // control not found but post contains coordinates with something probably in the end of name - control button clicked
                  if (targetName.EndsWith(@".x") || targetName.EndsWith(@".y"))
                  {
                     cTarget = Page.FindControl(targetName.Remove(targetName.Length - 2));
                  }
               }
               if (cTarget != null && cTarget is IButtonControl)
               {
                  return VerifyUserControl(cTarget);
               }
            }
         }
         #endregion
         return false;
      }
      #region Custom process
      /// <summary>
      /// <para>Проверка факта содержания контролом в своем пространстве указанного контрола.</para>
      /// </summary>
      /// <param name="control">Проверяемый контрол на содержание в пространстве.</param>
      /// <returns>Истину, если контрол содержится внутри строк данных в пределах этого контрола.</returns>
      #endregion
      private bool VerifyUserControl(Control control)
      {
         // Callers pass only controls found under the grid's own name prefix, so the upward walk
         // reaches this grid.
         if (control == null)
         {
            return false;
         }
         Control parent = control;
         // The first BXGridViewRow met on the way up decides the result: true only for a data row,
         // so header, footer and pager controls do not count.
         while (parent != this)
         {
            BXGridViewRow rowParent = parent as BXGridViewRow;
            if (rowParent != null)
            {
               return rowParent.RowType == DataControlRowType.DataRow;
            }
            parent = parent.Parent;
         }
         return false;
      }
      #region Custom process
      /// <summary>
      /// <para>Вызывает событие <see cref="AfterPreRender"/>.</para>
      /// </summary>
      #endregion
      protected virtual void OnAfterPreRender(EventArgs e)
      {
         // Null-checked raise of AfterPreRender, which subclasses can override.
         if (AfterPreRender != null)
         {
            AfterPreRender(this, e);
         }
      }

      #region Custom process
      /// <summary>
      /// <para>Обработчик клика в контекстном меню команд строки таблицы.</para>
      /// </summary>
      #endregion
      protected virtual void OnPopupMenuClick(object sender, CommandItemEventArgs args)
      {
         // If the bound keys changed since the page was rendered, the row index from the client
         // may point at different data, so the command is dropped and the grid rebinds.
         if (ValidateDataKeysHash && oldKeyHash != BuildDataKeysHash())
         {
            CancelCommand();
            return;
         }
         // The arguments are parsed first so that EventRowIndex is known before handlers run.
         BXPopupMenuClickEventArgs eargs = new BXPopupMenuClickEventArgs(args, sender);
         eargs.TryParseArguments();
         eargs.LoadRowArgument(Rows);
         DataKey key = DataKeys[eargs.EventRowIndex];
         if (PopupMenuClick != null)
         {
            PopupMenuClick(this, eargs);
         }
         if (eargs != null && !eargs.Cancel)
         {
            switch (eargs.CommandName)
            {
               // Inline editing from the popup needs the context toolbar, which provides the Apply
               // and Cancel step. Only the clicked row is put in edit mode, and a cancelled edit
               // event leaves no rows editing. The toolbar is set to Apply with target PopupPanel
               // so that the next choice is routed to PopupCommandConfirm.
               case "inline":
                  if (!IsMultiToolbarReady)
                  {
                     break;
                  }
                  rowsToEdit.Clear();
                  GridViewEditEventArgs efargs = new GridViewEditEventArgs(eargs.EventRowIndex);
                  OnRowEditing(efargs);
                  // This checks the edit event's Cancel flag.
                  if (!efargs.Cancel)
                  {
                     rowsToEdit.Add(efargs.NewEditIndex);
                  }
                  if(Initialized)
                  {
                     RequiresDataBinding = true;
                  }

                  ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.Apply;
                  ContextCommandToolBar.ApplyTarget = BXMultiActionMenuToolbar.ApplyTargetType.PopupPanel;
                  ContextCommandToolBar.ApplyCommandName = "inline";
                  break;
               // Deletes the row through the base DeleteRow and rebinds. Any other command name is
               // handled only by PopupMenuClick subscribers.
               case "delete":
                  DeleteRow(eargs.EventRowIndex);
                  if(Initialized)
                  {
                     RequiresDataBinding = true;
                  }
                  break;
            }
         }
      }

      /// <summary>
      /// Sorted-column cell highlighting is added after the base hierarchy step has applied its
      /// styles.
      /// </summary>
      protected override void PrepareControlHierarchy()
      {
         base.PrepareControlHierarchy();
         HighlightCellSortedColumn();
      }

      /// <summary>
      /// Pager tracking is cleared because InitializePager refills it during the base rebuild. The
      /// selector's checked state is saved before the base call, since CreateColumns inside it
      /// replaces the selector field.
      /// </summary>
      protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
      {
         // Строки пейджинга прокинуть, чтобы всегда отображались
         pagers.Clear();
         pagersDD.Clear();
         if (_selField != null)
         {
            rowsCheckedList = _selField.RowsChecked;
         }
         int c = base.CreateChildControls(dataSource, dataBinding);
         IEnumerator en = dataSource.GetEnumerator();
         emptyHeader = null;
         // If the data source yields no items, the table is rebuilt with pager, header, empty row
         // and footer, and the reported row count is 0.
         if (!en.MoveNext())
         {
            // Пустой набор данных в элементе - инициализировать пустые элементы.
            CreateEmptyDataControls();
            c = 0;
         }
         if (PagerAlwaysVisible)
         {
            foreach (GridViewRow row in pagers)
            {
               row.Visible = true;
            }
         }

         // The settings dialog is appended only while the grid holds a single child control, the
         // table, so it is not appended a second time.
         if(Controls.Count == 1)
         {
            CreateSettingsDialog();
         }

         return c;
      }

      /// <summary>
      /// Reuses the first child Table or creates one. It then fills the table with pager, header
      /// (stored in emptyHeader), empty-data row, footer and pager. The pagers get no paged data
      /// source, so they show only the page-size selector.
      /// </summary>
      private void CreateEmptyDataControls()
      {
         Table table = null;
         foreach (Control c in Controls)
         {
            if (c is Table)
            {
               table = (Table)c;
               break;
            }
         }
         if (table == null)
         {
            table = CreateChildTable();
            Controls.Clear();
            Controls.Add(table);
         }

         table.Rows.Clear();

         GridViewRow webrow = CreateRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);
         InitializePager(webrow, Columns.Count, null);
         OnRowCreated(new GridViewRowEventArgs(webrow));
         table.Rows.Add(webrow);
         {
            // ColumnsFullList must already be built, which the base CreateChildControls does
            // through CreateColumns before this method is called.
            DataControlField[] fields = new DataControlField[ColumnsFullList.Count];
            ColumnsFullList.CopyTo(fields, 0);

            if (ShowHeader)
            {
               webrow = CreateRow(-1, -1, DataControlRowType.Header, DataControlRowState.Normal);
               InitializeRow(webrow, fields);
               OnRowCreated(new GridViewRowEventArgs(webrow));
               table.Rows.Add(webrow);
               this.emptyHeader = webrow;
            }

            webrow = CreateRow(-1, -1, DataControlRowType.EmptyDataRow, DataControlRowState.Normal);
            InitializeRow(webrow, fields);
            OnRowCreated(new GridViewRowEventArgs(webrow));
            table.Rows.Add(webrow);

            if (ShowFooter)
            {
               webrow = CreateRow(-1, -1, DataControlRowType.Footer, DataControlRowState.Normal);
               InitializeRow(webrow, fields);
               OnRowCreated(new GridViewRowEventArgs(webrow));
               table.Rows.Add(webrow);
            }

            webrow = CreateRow(-1, -1, DataControlRowType.Pager, DataControlRowState.Normal);
            InitializePager(webrow, Columns.Count, null);
            OnRowCreated(new GridViewRowEventArgs(webrow));
            table.Rows.Add(webrow);
         }
      }

      /// <summary>
      /// Fixed styling is applied at render time. With a selector column, a startup script resets
      /// the client checkboxes after each render.
      /// </summary>
      protected override void Render(HtmlTextWriter writer)
      {
         PrepareControlForRender();
         base.Render(writer);
         if (_selField != null)
         {
            ScriptManager.RegisterStartupScript(this, GetType(), "resetCBXs", BXSelectorField.GetJSCBCheckOutScript(ClientID), true);
         }
      }
      /// <summary>
      /// Overrides appearance settings on every render, including ShowHeader, which the select-all
      /// checkbox requires.
      /// </summary>
      private void PrepareControlForRender()
      {
         this.ForeColor = Color.FromArgb(51, 51, 51);
         this.BorderWidth = Unit.Pixel(0);
         this.BorderColor = Color.White;
         this.BorderStyle = BorderStyle.None;
         ShowHeader = true;
         CssClass = "list";
         this.Style[HtmlTextWriterStyle.FontSize] = "small";
         this.Style[HtmlTextWriterStyle.FontFamily] = "Arial";
         this.Style[HtmlTextWriterStyle.BorderCollapse] = "separate";
      }

      /// <summary>
      /// Adds " sorted" to the sorted column's cell in each data row. Nothing is added when
      /// SortColumnIndex is -1 or outside the row's cells.
      /// </summary>
      protected virtual void HighlightCellSortedColumn()
      {
         foreach (GridViewRow r in Rows)
         {
            switch (r.RowType)
            {
               case DataControlRowType.DataRow:
               case DataControlRowType.EmptyDataRow:
                  if (SortColumnIndex < r.Cells.Count && SortColumnIndex >= 0)
                  {
                     r.Cells[SortColumnIndex].CssClass += " sorted";
                  }
                  break;
            }
         }
      }

      protected virtual void OnMultiOperationActionRun(UserMadeChoiceEventArgs e)
      {
         if(MultiOperationActionRun != null)
         {
            MultiOperationActionRun(this, e);
         }
      }

      /// <summary>
      /// In the ShowConfirm step, each checked row goes through OnRowEditing and is put in edit
      /// mode unless cancelled, using NewEditIndex. In the confirm step, ApplyCommand saves the
      /// changed rows, and any other choice discards them. Both steps end editing as required and
      /// rebind.
      /// </summary>
      protected virtual void OnMultiOperationRunEdit(UserMadeChoiceEventArgs e)
      {
         if(e.State == UserMadeChoiceEventArgs.ChoiceState.ShowConfirm)
         {
            rowsToEdit.Clear();
            foreach(int ind in GetSelectedRowsIndices())
            {
               GridViewEditEventArgs args = new GridViewEditEventArgs(ind);
               OnRowEditing(args);
               if(!args.Cancel)
               {
                  rowsToEdit.Add(args.NewEditIndex);
               }
            }
            if(Initialized)
            {
               RequiresDataBinding = true;
            }
         } else
         {
            if (e.UserChoice == UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand)
            {
               SaveDirtyRows();
            }
            dirtyRows.Clear();
            rowsToEdit.Clear();
            if(Initialized)
            {
               RequiresDataBinding = true;
            }
         }
      }

      /// <summary>
      /// Without ApplyForAll only the checked rows are deleted. With ApplyForAll the whole data
      /// source view is asked to delete with null keys and values, and only when bound through
      /// DataSourceID. With manual binding nothing is deleted in that case.
      /// </summary>
      protected virtual void OnMultiOperationRunDelete(UserMadeChoiceEventArgs e)
      {
         if(!e.ApplyForAll)
         {
            DeleteDirtyRows();
            return;
         }

         if(this.IsBoundUsingDataSourceID)
         {
            DataSourceView view = GetData();
            view.Delete(null, null, HandleDeleteAllCallback);
         }
      }

      /// <summary>
      /// Works only in DataSourceID mode with a selector column and a non-empty checked array.
      /// Indices are collected first, then each row goes to the base DeleteRow, and the grid
      /// rebinds.
      /// </summary>
      public void DeleteDirtyRows()
      {
         if(!IsBoundUsingDataSourceID)
         {
            return;
         }
         if(_selField == null)
         {
            return;
         }
         if(_selField.RowsChecked.Length == 0)
         {
            return;
         }
         List<int> rowsToDelete = new List<int>();
         for(int i = 0; i < _selField.RowsChecked.Length; i++)
         {
            if (_selField.RowsChecked[i])
            {
               rowsToDelete.Add(i);
            }
         }

         foreach(int rowIndex in rowsToDelete)
         {
            DeleteRow(rowIndex);
         }
         if(Initialized)
         {
            RequiresDataBinding = true;
         }
      }

      /// <summary>
      /// Both delete callbacks request a rebind. Returning true tells the data source view that any
      /// exception was handled.
      /// </summary>
      private bool HandleDeleteAllCallback(int affectedRows, Exception ex)
      {
         RequiresDataBinding = true;
         return true;
      }

      private bool HandleDeleteCallback(int affectedRows, Exception ex)
      {
         RequiresDataBinding = true;
         return true;
      }

      /// <summary>
      /// Stale data keys cancel the choice. If the toolbar waits for confirmation of a popup inline
      /// edit, the choice goes to PopupCommandConfirm. Otherwise MultiOperationActionRun is raised,
      /// built-in "inline" runs unless cancelled, and "delete" runs only when Confirmed with
      /// ApplyCommand and not cancelled. A ShowConfirm state switches the toolbar to Apply for the
      /// chosen command, and the selection is cleared afterwards.
      /// </summary>
      protected virtual void ContextMenuToolBar_UserMadeChoice(object sender, UserMadeChoiceEventArgs e)
      {
         if (ValidateDataKeysHash && oldKeyHash != BuildDataKeysHash())
         {
            CancelCommand();
            return;
         }
         if (ContextCommandToolBar.ToolBarType == BXMultiActionMenuToolbar.BarType.Apply &&
            ContextCommandToolBar.ApplyTarget == BXMultiActionMenuToolbar.ApplyTargetType.PopupPanel)
         {
            PopupCommandConfirm(e);
         }
         else
         {
            OnMultiOperationActionRun(e);
            if (e.CommandOfChoice.CommandName == "inline" && !e.Cancel)
            {
               OnMultiOperationRunEdit(e);
            }
            if (e.CommandOfChoice.CommandName == "delete")
            {
               if(e.State == UserMadeChoiceEventArgs.ChoiceState.Confirmed &&
                  e.UserChoice == UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand &&
                  !e.Cancel)
               {
                  OnMultiOperationRunDelete(e);
               }
            }

            if (e.State == UserMadeChoiceEventArgs.ChoiceState.ShowConfirm)
            {
               ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.Apply;
               ContextCommandToolBar.ApplyTarget = BXMultiActionMenuToolbar.ApplyTargetType.MultiActionToolBar;
               ContextCommandToolBar.ApplyCommandName = e.CommandOfChoice.CommandName;
            }

            if(_selField != null)
            {
               _selField.ClearRowsCheckedList();
            }
         }
      }

      /// <summary>
      /// Used when the data-key hash no longer matches. It discards checked rows, edit rows and
      /// pending changes, then rebinds so the user sees current data.
      /// </summary>
      private void CancelCommand()
      {
         if (_selField != null)
         {
            _selField.ClearRowsCheckedList();
         }
         rowsToEdit.Clear();
         dirtyRows.Clear();
         if(Initialized)
         {
            RequiresDataBinding = true;
         }
      }

      /// <summary>
      /// ApplyCommand saves the changed rows, and any other choice discards them. Editing always
      /// ends, and the toolbar returns to View mode.
      /// </summary>
      private void PopupCommandConfirm(UserMadeChoiceEventArgs e)
      {
         if(e.UserChoice == UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand)
         {
            SaveDirtyRows();
         }
         dirtyRows.Clear();
         EditIndex = -1;
         rowsToEdit.Clear();
         if (IsMultiToolbarReady)
         {
            ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.View;
         }
         if(Initialized)
         {
            RequiresDataBinding = true;
         }
      }

      /// <summary>
      /// Forwards the toolbar's PreRenderComplete so that its select-all checkbox is linked to this
      /// grid's script.
      /// </summary>
      protected virtual void ContextMenuToolBar_PreRenderComplete(object sender, PreRenderCompleteEventArgs e)
      {
         PrepareContextMenuToolbarForRender(e);
      }
      /// <summary>
      /// <para>Обработчик клика на любую команду со строки контекстного меню.</para>
      /// </summary>
      /// <param name="sender">Инициатор события.</param>
      /// <param name="e">Параметры события.</param>
      protected virtual void ContextMenuToolBar_CommandClick(object sender, CommandClickEventArgs e)
      {
         // Clicks without a command name are ignored.
         if (!String.IsNullOrEmpty(e.CommandName))
         {
            BXMamCommandItem item = null;
            if (e.CommandArgument != null)
            {
               item = e.CommandArgument as BXMamCommandItem;
            }
            if (item != null)
            {
               // A command marked DisableForAll does nothing when the "apply for all" mode is
               // active.
               if (e.ApplyForAll && item.DisableForAll)
               {
                  return;
               }
               UserMadeChoiceEventArgs args;
               // Commands that want a confirmation bar start in the ShowConfirm state, and others
               // are treated as already confirmed. A confirmation request without a toolbar is
               // dropped. The built arguments then follow the same path as a direct user choice.
               if (ContextCommandToolBar != null && item.ShowConfirmBar)
               {
                  args = new UserMadeChoiceEventArgs(
                        UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand,
                        UserMadeChoiceEventArgs.ChoiceState.ShowConfirm);
               } else
               if(!item.ShowConfirmBar)
               {
                  args = new UserMadeChoiceEventArgs(
                     UserMadeChoiceEventArgs.ApplyChoice.ApplyCommand,
                     UserMadeChoiceEventArgs.ChoiceState.Confirmed);
               } else
               {
                  return;
               }
               args.InitializeCommandArgs(e.CommandName, e.CommandArgument);
               args.SetApplyForAll(e.ApplyForAll);

               ContextMenuToolBar_UserMadeChoice(sender, args);
            }
            else
            {
               throw new InvalidOperationException("CommandArgument is null, instead of object of type ContextMenuToolbarItem during event command click processing.");
            }
         }
      }

      /// <summary>
      /// Resolves settings query string from these event handlers.
      /// Executes query only on first try, uses cache string for other calls.
      /// </summary>
      internal string ResolveSettingsQueryString()
      {
         // The query is resolved once per control instance. Later calls return the cached string,
         // even an empty one.
         if (settingsQueryString != null)
         {
            return settingsQueryString;
         }
         settingsQueryString = "";
         if (GetSettingsQueryString != null)
         {
            BXGridViewGetSettingsQueryStringEventArgs args = new BXGridViewGetSettingsQueryStringEventArgs();
            GetSettingsQueryString(this, args);
            if (args.query != null && args.Query.Count > 0)
            {
               settingsQueryString = args.query.ToString();
            }
         }
         return settingsQueryString;
      }
      /// <summary>
      /// Loads the stored settings once and caches them. A null result is retried on the next call,
      /// and design mode never loads them.
      /// </summary>
      protected virtual bool TryUserSettings()
      {
         if (_userSettings == null && !DesignMode)
         {
            _userSettings = BXGridViewSettings.GetCurrentSettings(this, this.ClientID);
         }
         return _userSettings != null;
      }
      /// <summary>
      /// When the stored layout maps onto originalFields, Columns is rebuilt: the user's fields are
      /// made visible in the user's order, then every remaining original field is appended hidden.
      /// For example, originals [A, B, C] with user fields [C, A] give Columns [C, A, B(hidden)].
      /// </summary>
      protected virtual void ProcessUserColumnSettings()
      {
         if (TryUserSettings() && _userSettings.MakeFieldsPermutation(originalFields))
         {
            Columns.Clear();
            foreach (DataControlField field in _userSettings.UserFields)
            {
               field.Visible = true;
               Columns.Add(field);
            }
            foreach (DataControlField field in originalFields)
            {
               if (!Columns.Contains(field))
               {
                  field.Visible = false;
                  Columns.Add(field);
               }
            }
         }
      }
      /// <summary>
      /// Lets subclasses add the dialog on demand when CreateChildControls has not added it.
      /// </summary>
      protected void EnsureSettingsDialog()
      {
         if (!SettingsDialogCreated)
         {
            CreateSettingsDialog();
         }
      }

      /// <summary>
      /// Nothing is added in design mode or without a settings toolbar ID. Under partial rendering
      /// the dialog is wrapped in its own conditional UpdatePanel and starts hidden and not
      /// rendered until "showsettings" arrives. Otherwise it is added to the grid directly.
      /// </summary>
      protected virtual void CreateSettingsDialog()
      {
         if (!DesignMode && !String.IsNullOrEmpty(SettingsToolbarId))
         {
            if (IsAjaxReady && _ajaxScriptManager.EnablePartialRendering)
            {
               UpdatePanel panel = new UpdatePanel();
               panel.ContentTemplateContainer.Controls.Add(SettingsDialog);
               this.Controls.Add(panel);
               if (SettingsDialogCreated)
               {
                  return;
               }
               panel.UpdateMode = UpdatePanelUpdateMode.Conditional;
               SettingsDialog.NoRendering = true;
               SettingsDialog.StartHidden = true;
            }
            else
            {
               this.Controls.Add(SettingsDialog);
            }
            SettingsDialogCreated = true;
         }
      }

      /// <summary>
      /// Set once the dialog has been placed in the control tree, so that EnsureSettingsDialog does
      /// not add it again.
      /// </summary>
      protected bool SettingsDialogCreated = false;

      #region Customize true load procedure
      /// <summary>
      /// A stored page size is used only when paging is on and the size is positive. A stored sort
      /// is used only when sorting is allowed, no sort is set yet, and some column has that sort
      /// expression. It is applied through Sort, which raises the Sorting event. "desc" means
      /// descending, and any other stored order means ascending.
      /// </summary>
      protected virtual void LoadUserSettings()
      {
         if (TryUserSettings())
         {
            if (AllowPaging && _userSettings.PageSize > 0)
            {
               PageSize = _userSettings.PageSize;
            }
            if (AllowSorting && String.IsNullOrEmpty(SortExpression))
            {
               SortDirection sd = SortDirection.Ascending;
               if (_userSettings.SortOrder == "desc")
               {
                  sd = SortDirection.Descending;
               }
               if (Columns.Count >= 0)
               {
                  foreach (DataControlField field in Columns)
                  {
                     if (field.SortExpression == _userSettings.SortField)
                     {
                        Sort(_userSettings.SortField, sd);
                     }
                  }
               }
            }
         }
      }
      #endregion

      /// <summary>
      /// The settings toolbar button posts "showsettings$1" to this grid, and it arrives here as
      /// command "showsettings" with argument "1". The dialog is then rendered and shown.
      /// </summary>
      protected virtual void SettingsDialog_OnRowCommand(GridViewCommandEventArgs e)
      {
         if ((e.CommandName == "showsettings") && (e.CommandArgument.ToString() == "1"))
         {
            if(SettingsDialog != null)
            {
               SettingsDialog.NoRendering = false;
               SettingsDialog.StartHidden = false;
            }
         }
      }

      /// <summary>
      /// Every dialog command except "reset" hides the dialog again.
      /// </summary>
      protected virtual void SettingsDialog_CommandClick(object sender, CommandEventArgs e)
      {
         if (e.CommandName != @"reset")
         {
            SettingsDialog.StartHidden = true;
         }
      }

      /// <summary>
      /// Settings currently in effect, either loaded by TryUserSettings or handed over by the
      /// dialog's SettingsChanged event.
      /// </summary>
      private GridSettingsEventArgs _userSettings;

      /// <summary>
      /// The first reorder uses the settings held before this event. The second runs after e is
      /// stored and applies the new layout. A conditional update panel is refreshed so the partial
      /// response includes the change.
      /// </summary>
      protected virtual void SettingsDialog_SettingsChanged(object sender, GridSettingsEventArgs e)
      {
         ProcessUserColumnSettings();
         if (IsAjaxReady && _ajaxUpdatePanel.UpdateMode == UpdatePanelUpdateMode.Conditional)
         {
            _ajaxUpdatePanel.Update();
         }
         _userSettings = e;
         ProcessUserColumnSettings();
         RequiresDataBinding = true;
      }

      /// <summary>
      /// Gives the dialog the original column snapshot and default layout, and uses ClientID as the
      /// options key, the same key under which this grid reads its settings.
      /// </summary>
      protected virtual void SettingsDialog_LoadFields(object sender, EventArgs e)
      {
         BXGridViewSettings settings = sender as BXGridViewSettings;
         if(settings == null)
         {
            return;
         }
         foreach(DataControlField field in originalFields)
         {
            settings.Fields.Add(field);
         }
         settings.DefaultFieldPermutation.AddRange(originalFieldPermutation);
         settings.OptionsOfControlID = ClientID;
      }

      /// <summary>
      /// Adds a separator and a "settings" button to the settings toolbar. The button's link posts
      /// "showsettings$1" back to this grid, and both entries are keyed by this grid's ID plus a
      /// suffix.
      /// </summary>
      protected virtual void SettingsCommandToolBar_AddCommands(object sender, AddCommandsEventArgs e)
      {
         BXContextMenuToolbar currentToolbar = sender as BXContextMenuToolbar;
         if (currentToolbar == null)
         {
            return;
         }

         BXCmSeparator separator = new BXCmSeparator();
         BXCmImageButton image = new BXCmImageButton();
         image.CommandName = @"setting";
         image.Text = GetMessage("ButtonText.Setup");
         image.CssClass = @"context-button icon btn_settings";
         image.Title = GetMessage("ButtonTitle.Setup");
         image.GenerateUpdatePanel = true;
         image.Href = Page.ClientScript.GetPostBackClientHyperlink(this, @"showsettings$1");
         e.AddCommands.Add(ID + @"s1", separator);
         e.AddCommands.Add(ID + @"settings", image);
      }

      /// <summary>
      /// Negative indices are ignored. An index is looked up first in originalFields, the declared
      /// order, and only beyond that snapshot in Columns, for example columns added after Init.
      /// Keys are appended, and duplicates are removed only when read.
      /// </summary>
      public void AddColumnKeys(int columnIndex, params string[] keys)
      {
         if(columnIndex < 0)
         {
            return;
         }
         DataControlField theColumn = null;

         if(columnIndex < originalFields.Count) {
            theColumn = originalFields[columnIndex];
         } else if(columnIndex < Columns.Count) {
            theColumn = Columns[columnIndex];
         }

         if(theColumn == null)
         {
            return;
         }
         if (!columnKeys.ContainsKey(theColumn))
         {
            columnKeys.Add(theColumn, new List<string>());
         }
         columnKeys[theColumn].AddRange(keys);
      }

      /// <summary>
      /// Registers keys directly for a column instance. Null columns are ignored.
      /// </summary>
      public void AddColumnKeys(DataControlField column, params string[] keys)
      {
         if(column == null)
         {
            return;
         }
         if (!columnKeys.ContainsKey(column))
         {
            columnKeys.Add(column, new List<string>());
         }
         columnKeys[column].AddRange(keys);
      }

      /// <summary>
      /// A visible BoundField contributes its DataField only, and keys registered for it are not
      /// read. Other visible columns contribute their registered keys. Keys are trimmed and
      /// compared case-insensitively, and the first spelling wins, for example ["Name", " name ",
      /// "ID", ""] gives ["Name", "ID"].
      /// </summary>
      public string[] GetVisibleColumnsKeys()
      {
         List<string> keys = new List<string>();
         foreach(DataControlField theColumn in Columns)
         {
            if (theColumn.Visible)
            {
               BoundField f = theColumn as BoundField;
               if (f != null)
               {
                  keys.Add(f.DataField);
               } else if (columnKeys.ContainsKey(theColumn))
               {
                  keys.AddRange(columnKeys[theColumn]);
               }
            }
         }
         List<string> result = new List<string>();
         List<string> lookupKeys = new List<string>();
         foreach (string key in keys)
         {
            if (key == null)
            {
               continue;
            }
            string cmpKey = key.Trim().ToLowerInvariant();
            if (!String.IsNullOrEmpty(cmpKey) && !lookupKeys.Contains(cmpKey))
            {
               result.Add(key.Trim());
               lookupKeys.Add(cmpKey);
            }
         }
         return result.ToArray();
      }

      /// <summary>
      /// Data, header and footer rows get fixed IDs such as "row_3" so their client IDs are
      /// predictable for scripts. Pager and empty-data rows keep generated IDs.
      /// </summary>
      protected virtual BXGridViewRow CreateBXRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType,
         DataControlRowState rowState)
      {
         BXGridViewRow row = new BXGridViewRow(rowIndex, dataSourceIndex, rowType, rowState);
         if (!DesignMode)
         {
            if (rowIndex >= 0 && rowType == DataControlRowType.DataRow)
            {
               row.ID = @"row_" + rowIndex;
            }
            else if (rowType == DataControlRowType.Header)
            {
               row.ID = @"row_header";
            }
            else if (rowType == DataControlRowType.Footer)
            {
               row.ID = @"row_footer";
            }
         }
         return row;
      }
      /// <summary>
      /// "all" sets the page size to 500, and any other item is parsed as a number. The other pager
      /// dropdowns are set to the same item, and the grid goes back to page 0. After "all", a
      /// rebuilt dropdown selects "500", because that item matches the new PageSize first.
      /// </summary>
      private void PagerPageCountIndexChanged(object sender, EventArgs e)
      {
         int c = 0;
         DropDownList list = (DropDownList)sender;
         if (list.SelectedValue == "all")
         {
            this.AllowPaging = true;
            this.PageSize = 500;
         }
         else
         {
            this.AllowPaging = true;
            c = Int32.Parse(list.SelectedValue);
            this.PageSize = c;
         }
         foreach (DropDownList item in pagersDD)
         {
            if (item != list)
            {
               item.SelectedValue = list.SelectedValue;
            }
         }
         this.PageIndex = 0;
      }

      /// <summary>
      /// Without a paged data source, as for an empty list, only the page-size selector is built.
      /// Otherwise it adds first and previous buttons, a window of page numbers, next and last
      /// buttons, a separator, the page-size selector and the row range statistics.
      /// </summary>
      private void CreateNordenexPager(TableRow row, PagedDataSource pagedDataSource)
      {
         int currentIndex;
         int pageCount;
         DataControlLinkButton cmdGoto;
         TableCell cell;
         if (pagedDataSource != null)
         {
            PagerSettings p = PagerSettings;
            currentIndex = pagedDataSource.CurrentPageIndex + 1;
            pageCount = pagedDataSource.PageCount;
            // Первая страница
            cell = new TableCell();
            cell.CssClass = "pager_cmd";
            row.Cells.Add(cell);

            cmdGoto = new DataControlLinkButton(this);
            cmdGoto.CssClass = "icon " + (currentIndex > 1 ? "btn_pager_first" : "btn_pager_first_dis");
            cmdGoto.Enabled = (currentIndex > 1);
            if (currentIndex > 1)
            {
               cmdGoto.ToolTip = GetMessage("FirstPage");
               cmdGoto.EnableCallback(BuildCallbackArgument(0));
               cmdGoto.CommandName = @"Page";
               cmdGoto.CommandArgument = @"First";
            }
            cell.Controls.Add(cmdGoto);

            // Предыдущая страница
            cell = new TableCell();
            cell.CssClass = "pager_cmd";
            row.Cells.Add(cell);

            cmdGoto = new DataControlLinkButton(this);
            cmdGoto.CssClass = "icon " + (currentIndex > 1 ? "btn_pager_prev" : "btn_pager_prev_dis");
            cmdGoto.Enabled = (currentIndex > 1);
            if (currentIndex > 1)
            {
               cmdGoto.ToolTip = GetMessage("PrevPage");
               // Callback arguments are zero-based page indices, while "Page" command arguments
               // are one-based page numbers. On page 11 (PageIndex 10), "previous" sends callback
               // "9|" and command argument "10", and both lead to index 9.
               cmdGoto.EnableCallback(BuildCallbackArgument(currentIndex - 2));
               cmdGoto.CommandName = @"Page";
               cmdGoto.CommandArgument = string.Format("{0}", currentIndex - 1);
            }
            cell.Controls.Add(cmdGoto);

            // Циферки
            int first = 1;
            // The number window starts about three pages before the current one and lists up to
            // seven numbers. With PageIndex 10 and 20 pages, first is 8 and pages 8 to 14 are
            // shown with dots on both sides. With PageIndex 18, first is 16, then the shift of
            // 20-16-6=-2 moves it to 14, so pages 14 to 20 are shown with no trailing dots.
            int nPageCount = 6;
            if ((PageIndex - (nPageCount / 2)) < 1)
            {
               first = 1;
            }
            else
            {
               first = PageIndex - (nPageCount / 2) + 1;
            }

            int shift = PageCount - first - nPageCount;
            if (shift <= 0)
            {
               first += shift;
            }
            if (first < 1)
            {
               first = 1;
            }

            if (first > 1)
            {
               cell = new TableCell();
               cell.CssClass = "pager_cmd";
               cell.Text = @"...";
               row.Cells.Add(cell);
            }


            // The current page is shown as a label, and the others as pager link buttons. Both use
            // an ID built from the row ID and the page number, unique within the row.
            for (int i = first; i <= first + nPageCount; i++)
            {
               if (i > pageCount)
               {
                  break;
               }
               cell = new TableCell();
               cell.CssClass = "pager_cmd";
               row.Cells.Add(cell);

               string itemcom = i.ToString();
               if (i == currentIndex)
               {
                  Label text = new Label();
                  text.ID = "pc" + row.ID + i;
                  text.Text = @"&nbsp;" + itemcom + @"&nbsp;";
                  text.Style["color"] = "#3333CC";
                  text.Style["background-color"] = "#EAEDF7";
                  text.Style["font-weight"] = "bold";
                  cell.Controls.Add(text);
               }
               else
               {
                  DataControlPagerLinkButton cmd = new DataControlPagerLinkButton(this);
                  cmd.ID = "pc" + row.ID + i;
                  cmd.Text = itemcom;
                  cmd.CommandName = @"Page";
                  cmd.CommandArgument = itemcom;
                  cmd.Style["color"] = "#2747BF";
                  cmd.Style["text-decoration"] = "underline";
                  cmd.EnableCallback(BuildCallbackArgument(i - 1));
                  cell.Controls.Add(cmd);
               }
            }

            if (first + nPageCount < PageCount)
            {
               cell = new TableCell();
               cell.CssClass = "pager_cmd";
               cell.Text = @"...";
               row.Cells.Add(cell);
            }

            // Следующая страница
            cell = new TableCell();
            cell.CssClass = "pager_cmd";
            row.Cells.Add(cell);

            cmdGoto = new DataControlPagerLinkButton(this);
            cmdGoto.CssClass = "icon " + (currentIndex < pageCount ? "btn_pager_next" : "btn_pager_next_dis");
            cmdGoto.Enabled = (currentIndex < pageCount);
            if (currentIndex < pageCount)
            {
               cmdGoto.ToolTip = GetMessage("NextPage");
               cmdGoto.EnableCallback(BuildCallbackArgument(currentIndex));
               cmdGoto.CommandName = @"Page";
               cmdGoto.CommandArgument = string.Format("{0}", currentIndex + 1);
            }
            cell.Controls.Add(cmdGoto);

            // Последняя страница
            cell = new TableCell();
            cell.CssClass = "pager_cmd";
            row.Cells.Add(cell);

            cmdGoto = new DataControlPagerLinkButton(this);
            cmdGoto.CssClass = "icon " + (currentIndex < pageCount ? "btn_pager_last" : "btn_pager_last_dis");
            cmdGoto.Enabled = (currentIndex < pageCount);
            if (currentIndex < pageCount)
            {
               cmdGoto.ToolTip = GetMessage("LastPage");
               cmdGoto.EnableCallback(BuildCallbackArgument(pagedDataSource.PageCount - 1));
               cmdGoto.CommandName = @"Page";
               cmdGoto.CommandArgument = @"Last";
            }
            cell.Controls.Add(cmdGoto);


            TableCell sep = new TableCell();
            sep.CssClass = "pager_cmd";
            row.Cells.Add(sep);

            sep.Text = @"&nbsp;|&nbsp;";
            sep.Style["color"] = "#ABADB3";

         }
         #region Количество на странице
         TableCell ps = new TableCell();
         ps.HorizontalAlign = HorizontalAlign.Left;
         ps.Style[HtmlTextWriterStyle.VerticalAlign] = "middle";
         ps.Style[HtmlTextWriterStyle.WhiteSpace] = "nowrap";
         row.Cells.Add(ps);
         Label psd = new Label();
         psd.Text = GetMessage("RowsOnPage");
         psd.Text += @": ";
         psd.Style["color"] = "#ABADB3";
         DropDownList psv = new DropDownList();
         // Recorded so that a change in this dropdown can be copied to the other pager's dropdown.
         pagersDD.Add(psv);
         psv.ID = "pssel";
         psv.Font.Size = FontUnit.Point(8);
         psv.AutoPostBack = true;
         psv.Width = Unit.Pixel(52);
         psv.Height = Unit.Pixel(18);
         psv.BorderStyle = BorderStyle.Solid;
         psv.BorderWidth = Unit.Pixel(1);
         psv.BorderColor = Color.FromArgb(171, 173, 179);
         psv.Items.Add(new ListItem(@"2"));
         psv.Items.Add(new ListItem(@"5"));
         psv.Items.Add(new ListItem(@"10"));
         psv.Items.Add(new ListItem(@"20"));
         psv.Items.Add(new ListItem(@"50"));
         psv.Items.Add(new ListItem(@"100"));
         psv.Items.Add(new ListItem(@"200"));
         psv.Items.Add(new ListItem(@"500"));
         psv.Items.Add(new ListItem(GetMessageRaw("All"), @"all"));
         psv.SelectedIndexChanged += PagerPageCountIndexChanged;

         // Preselects the item whose value matches PageSize. If no item matches, the dropdown
         // keeps its default selection.
         for (int i = 0; i < psv.Items.Count; i++)
         {
            if (psv.Items[i].Value == PageSize.ToString())
            {
               psv.SelectedIndex = i;
               break;
            }
         }

         ps.Controls.Add(psd);
         ps.Controls.Add(psv);
         #endregion
         #region Статистическая информация
         if (pagedDataSource != null)
         {
            TableCell rs = new TableCell();
            rs.HorizontalAlign = HorizontalAlign.Right;
            row.Cells.Add(rs);
            StringBuilder sb = new StringBuilder();
            if (!String.IsNullOrEmpty(ContentName))
            {
               sb.Append(ContentName);
            }
            sb.Append(@" ");
            // Range shown as one-based row numbers. Page size 50, page index 2 and 120 rows give
            // "101 - 120", with the total appended after the localized "out of" word.
            int start = pagedDataSource.PageSize * pagedDataSource.CurrentPageIndex + 1;
            int end = Math.Min(pagedDataSource.PageSize * (pagedDataSource.CurrentPageIndex + 1), pagedDataSource.DataSourceCount);
            sb.Append(String.Format(@"{0} - {1} {2} ", start, end, GetMessage("OutOf")));
            sb.Append(pagedDataSource.DataSourceCount);
            Label st = new Label();
            st.Style["color"] = "#ABADB3";
            st.Text = sb.ToString();
            rs.Controls.Add(st);
         }
         #endregion
      }

      /// <summary>
      /// Rows whose index is in rowsToEdit are built in edit mode. Header, footer and pager rows
      /// pass -1, which no edit index matches. Every row gets the shared popup menu when it
      /// resolves.
      /// </summary>
      protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
      {
         BXGridViewRow row = null;
         if (rowsToEdit.Contains(rowIndex))
         {
            rowState |= DataControlRowState.Edit;
         }
         row = CreateBXRow(rowIndex, dataSourceIndex, rowType, rowState);

         if (IsPopupMenuReady)
         {
            row.PopupMenu = PopupCommandMenu;
         }
         return row;
      }

      #region Custom appliance
      /// <summary>
      /// Starts from visible declared columns only. ColumnsFullList is the same List instance, so
      /// the generated fields inserted below appear in it too. The final order is selector, then
      /// command, then declared columns.
      /// </summary>
      protected override ICollection CreateColumns(PagedDataSource dataSource, bool useDataSource)
      {
         List<DataControlField> fields = new List<DataControlField>();
         foreach (DataControlField field in Columns)
         {
            if (field.Visible)
            {
               fields.Add(field);
            }
         }
         this.ColumnsFullList = fields;
         // Проверяем, есть ли поля применения или обновления, и добавляем их, если нет
         CommandField field1;
         int i;
         // The generated command field replaces the first declared CommandField or is inserted at
         // the front. For example, visible [Name, Edit, Size] gives [Name, command, Size], and
         // with the selector [selector, Name, command, Size]. The second ButtonType assignment is
         // the one that remains.
         if (AutoCommandField && IsPopupMenuReady)
         {
            this._commandField = new BXCommandField(this.Page);
            field1 = this._commandField;
            field1.ButtonType = ButtonType.Link;
            field1.ButtonType = ButtonType.Image;
            CommandField existField = null;
            for (i = 0; i < fields.Count; i++)
            {
               if (fields[i] is CommandField)
               {
                  existField = (CommandField)fields[i];
                  break;
               }
            }
            if (existField == null)
            {
               fields.Insert(0, field1);
            }
            else
            {
               fields[i] = field1;
            }

         }
         // A new selector is created on every call and receives the checked state saved by
         // CreateChildControls, so selections survive the rebuild.
         if (this.AutoSelectField)
         {
            BXSelectorField fCommandSelect = new BXSelectorField(this);
            this._selField = fCommandSelect;
            if(this.rowsCheckedList != null)
            {
               if (this._selField != null)
               {
                  this._selField.LoadRowsCheckedList(this.rowsCheckedList);
               }
            }
            fields.Insert(0, fCommandSelect);

         }
         return fields;
      }


      /// <summary>
      /// Each pager row gets one cell spanning the grid, with ColumnSpan set only above 1. The cell
      /// holds a nested table built by the pager builder, and the row is recorded for
      /// PagerAlwaysVisible.
      /// </summary>
      protected override void InitializePager(GridViewRow row, int columnSpan, PagedDataSource pagedDataSource)
      {
         pagers.Add(row);
         Table table = new Table();
         table.CssClass = "pager";
         table.CellPadding = 0;
         table.CellSpacing = 0;
         table.Width = Unit.Percentage(100);
         TableRow tableRow = new TableRow();
         CreateNordenexPager(tableRow, pagedDataSource);
         TableCell tableCell = new TableCell();
         if (columnSpan > 1)
         {
            tableCell.ColumnSpan = columnSpan;
         }
         tableCell.Controls.Add(table);
         table.Rows.Add(tableRow);
         row.Cells.Add(tableCell);
      }

      /// <summary>
      /// After the base grid has created the cell controls, change tracking is hooked up only for
      /// bound, template and custom-field cells, so the selector and command columns never mark a
      /// row dirty.
      /// </summary>
      protected override void InitializeRow(GridViewRow row, DataControlField[] fields)
      {
         base.InitializeRow(row, fields);
         foreach (TableCell tc in row.Cells)
         {
            DataControlFieldCell dc = tc as DataControlFieldCell;
            if (dc != null)
            {
               if(dc.ContainingField is BoundField || dc.ContainingField is TemplateField || dc.ContainingField is BXCustomFieldDataField)
               {
                  if (tc.Controls.Count > 0)
                  {
                     AddRowsChangedHandlers(tc.Controls);
                  }
               }
            }
         }
      }

      #endregion

      /// <summary>
      /// Prepares the control to be readed by client scripts.
      /// </summary>
      protected virtual void PrepareControlClientScript()
      {
         // The row script block is built once per request, guarded by its registration key
         // "BXGVRows_" plus the client object name.
         StringBuilder sb = new StringBuilder();
         string javaScriptName = JSObjectName;
         string javaNewTo = "BXGVRows_" + javaScriptName;
         string javaNewBlock = JSSerializeRows2JSON();
         if (!Page.ClientScript.IsClientScriptBlockRegistered(GetType(), javaNewTo))
         {
            for (int i = 0; i < Rows.Count; i++)
            {
               BXGridViewRow row = (BXGridViewRow) Rows[i];
               if (row.RowType == DataControlRowType.DataRow || row.RowType == DataControlRowType.EmptyDataRow)
               {
                  row.Attributes.Add("onmouseover", String.Format(
                     @"window.{0}.MouseOver({1});",
                     javaScriptName, row.RowIndex));
                  row.Attributes.Add("onmouseout", String.Format(
                     @"window.{0}.MouseOut({1});",
                     javaScriptName, row.RowIndex));
                  if (row.PopupMenu != null)
                  {
                     // Context menus are not attached to rows while the toolbar is in Apply mode.
                     // Rows without a serialized command list pass the literal null.
                     if(ContextCommandToolBar == null ||
                        ContextCommandToolBar.ToolBarType != BXMultiActionMenuToolbar.BarType.Apply)
                     {
                        string commandList = row.JSONSerializeCommandsList();
                        if(String.IsNullOrEmpty(commandList))
                        {
                           commandList = "null";
                        }
                        row.Attributes.Add("oncontextmenu", string.Format(
                           @"return {0}.MouseRClk({1}, '{2}', {3}, event, {4});",
                           javaScriptName, row.RowIndex, ClientID, row.PopupMenu.JSObject, commandList));
                        // Double-clicking a row runs its first enabled default user command from
                        // the popup menu.
                        CommandItem cDefault = null;
                        foreach(CommandItem item in GetCommandItemsForRow(row))
                        {
                           if (item.Default && !item.Disabled)
                           {
                              cDefault = item;
                              break;
                           }
                        }
                        // найден элемент для умолчания
                        if (cDefault != null)
                        {
                           row.Attributes.Add("ondblclick", string.Format(
                              @"{0}.PrepareClick({1}, '{2}', {3}); {4}",
                              javaScriptName, row.RowIndex, ClientID, row.PopupMenu.JSObject, row.PopupMenu.BuildOnClickScript(cDefault)));
                        }
                     }
                  }
               }
            }

            #region Добавление данных ресурсов
            sb.AppendFormat("\n window.{0} = new BXGridView([", javaScriptName);
            sb.AppendLine(javaNewBlock);
            sb.AppendLine(@"]);");
            // After an async postback started by this grid, its popup menu or toolbar, or when
            // RequiresScriptDataBinding is set, the existing client object also receives the new
            // rows through SetRows.
            if(IsAjaxReady && _ajaxScriptManager.IsInAsyncPostBack)
            {
               if(IsAsyncStarter || RequiresScriptDataBinding ||
                  (PopupCommandMenu != null && PopupCommandMenu.IsAsyncStarter) ||
                  (ContextCommandToolBar != null && ContextCommandToolBar.IsAsyncStarter))
               {
                  PrepareClientScriptAfterAsync();
               }
            }

            ScriptManager.RegisterClientScriptBlock(this, GetType(), javaNewTo, sb.ToString(), true);
            #endregion
         }

         // Links the client grid object to the settings dialog's client object whenever a settings
         // toolbar resolves.
         if (SettingsCommandToolBar != null)
         {
            ScriptManager.RegisterStartupScript(
               this, this.GetType(), "linkupSettingsDialog",
               String.Format("window.{0}.ISettingsDialog = window.{1};",
               JSObjectName, SettingsDialog.GetJSObjectName()),
               true);
         }

         // The selector field wires the checkbox click handlers and the status label after the
         // rows and script object exist.
         if (_selField != null)
         {
            _selField.PrepareRowsForRender(this, _selRowsStatus);
         }
      }
      #region Customize
      /// <summary>
      /// With an allowed-commands list, user commands are yielded in the order of that list and
      /// matched case-insensitively on UserCommandId. Without a list, every user command is
      /// yielded. Commands of other types are always skipped.
      /// </summary>
      private IEnumerable<CommandItem> GetCommandItemsForRow(BXGridViewRow r)
      {
         if(r.AllowedCommandsList != null)
         {
            foreach (string allowedCommand in r.AllowedCommandsList)
            {
               if (String.IsNullOrEmpty(allowedCommand))
               {
                  continue;
               }
               foreach (CommandItem item in r.PopupMenu.Commands)
               {
                  if (item.ItemCommandType != CommandItem.CommandType.User)
                  {
                     continue;
                  }
                  if (allowedCommand.Equals(item.UserCommandId, StringComparison.InvariantCultureIgnoreCase))
                  {
                     yield return item;
                  }
               }
            }
         } else
         {
            foreach(CommandItem item in r.PopupMenu.Commands)
            {
               if(item.ItemCommandType != CommandItem.CommandType.User)
               {
                  continue;
               }
               yield return item;
            }
         }
      }

      /// <summary>
      /// Emits one {'ROWNAME':..., 'CBNAME':...} object per row, separated by commas and without
      /// brackets, which the callers add. CBNAME is the ClientID of the first control in the
      /// selector cell, or empty without a selector column.
      /// </summary>
      protected virtual string JSSerializeRows2JSON()
      {
         StringBuilder sb = new StringBuilder();
         string gvVarName = JSObjectName;
         string javaNewTo = @"BXGVRows_" + gvVarName;

         int ctrl = -1;
         if (_selField != null)
         {
            ctrl = FindIndexOfColumn(_selField);
         }
         for (int i = 0; i < Rows.Count; i++)
         {
            GridViewRow r = Rows[i];
            string cbName = @"";
            if(ctrl >= 0)
            {
               cbName = r.Cells[ctrl].Controls[0].ClientID;
            }
            sb.AppendLine(@"{");
            sb.AppendFormat(@"'ROWNAME':'{0}', 'CBNAME':'{1}'", r.ClientID, cbName);
            sb.AppendLine(@"}");
            if(i + 1 < Rows.Count)
            {
               sb.Append(@",");
            }
         }

         return sb.ToString();
      }

      /// <summary>
      /// Returns an empty string unless both the context toolbar and the selector column exist.
      /// </summary>
      protected virtual string JSSetupMultibarLink()
      {
         if (ContextCommandToolBar != null && _selField != null)
         {
            return String.Format(@"window.{0}.IContextToolbar = window.{1};" + "\n", JSObjectName, ContextCommandToolBar.GetJSObjectName());
         }
         else
         {
            return "";
         }
      }

      /// <summary>
      /// Appends the grid's change handler to the toolbar's "for all" checkbox while keeping any
      /// existing onclick script. It then registers the script that links the toolbar to the client
      /// grid object.
      /// </summary>
      protected virtual void PrepareContextMenuToolbarForRender(PreRenderCompleteEventArgs e)
      {
         if (ContextCommandToolBar != null && _selField != null &&
            !Page.ClientScript.IsStartupScriptRegistered(GetType(), "BXContextMenuToolbarStartFromGridView"))
         {
            if (e.ForAllCB != null)
            {
               string changeHandler = @"window." + JSObjectName + @".MultiActionCBValueChanged(this);";
               System.Web.UI.AttributeCollection attributes = e.ForAllCB.Attributes;
               System.Web.UI.AttributeCollection collection = attributes;
               attributes[@"onclick"] = collection[@"onclick"] + changeHandler;
            }
            ScriptManager.RegisterStartupScript(this, GetType(), "linkupMultibar", JSSetupMultibarLink(), true);
         }
      }

      /// <summary>
      /// Does nothing without a resolved popup menu, a generated command field, or that field in
      /// ColumnsFullList. Each row adds its user data or null, so the client array index matches
      /// the row index.
      /// </summary>
      protected virtual void PreparePopupCmdPanelForRender()
      {
         if (IsPopupMenuReady)
         {
            #region PopupMenu initializing

            if (_commandField != null)
            {
               int r = FindIndexOfColumn(_commandField);
               if (r == -1)
               {
                  return;
               }

               List<Dictionary<string, object>> userData = new List<Dictionary<string, object>>();
               for (int i = 0; i < Rows.Count; i++)
               {
                  BXGridViewRow row = (BXGridViewRow)Rows[i];
                  userData.Add(row.userDataCreated ? row
                     .UserData : null);
                  BXPopupPanel panel = row.PopupMenu;
                  if (panel != null)
                  {
                     TableCell c1 = row.Cells[r];
                     if (c1 != null)
                     {
                        if (c1.Controls.Count > 0)
                        {
                           // The casts follow the layout BXCommandField.AddEditButtonToCell
                           // creates: table, first row, first cell, anchor. The anchor's click
                           // opens the row's command menu.
                           HtmlTable prnt = (HtmlTable)c1.Controls[0];
                           HtmlControl childa = (HtmlControl)prnt.Rows[0].Cells[0].Controls[0];
                           string rowCommands = row.JSONSerializeCommandsList();
                           if(String.IsNullOrEmpty(rowCommands))
                           {
                              rowCommands = "null";
                           }
                           string onClick = String.Format(
                                                 @"{0}.CommandButtonClick(this, {1}, '{2}', {3}, {4});",
                                                 JSObjectName, i, ClientID, panel.JSObject, rowCommands);
                           childa.Attributes["onclick"] = onClick;
                        }
                     }
                  }
               }
               if(PopupCommandMenu != null)
               {
                  ScriptManager.RegisterClientScriptBlock(this, typeof(BXGridView), @"UserRowData",
                     String.Format(@"window.{0}.userData = {1};", this.JSObjectName, BXJSUtility.BuildJSArray(userData)), true);
               }
            }
            #endregion
         }
      }

      /// <summary>
      /// Postbacks aimed at the grid itself, such as sorting, paging or "showsettings", end inline
      /// editing and Apply mode before the base dispatch.
      /// </summary>
      protected override void RaisePostBackEvent(string eventArgument)
      {
         rowsToEdit.Clear();
         if(IsMultiToolbarReady)
         {
            ContextCommandToolBar.ToolBarType = BXMultiActionMenuToolbar.BarType.View;
         }
         if(Initialized)
         {
            RequiresDataBinding = true;
         }
         base.RaisePostBackEvent(eventArgument);
      }
      #endregion
      #region IAjaxPostbackState Members

      #region Custom appliance
      /// <summary>
      /// True during an async postback whose source element ID equals this control's ID or contains
      /// it as a substring, as IDs of nested controls usually do.
      /// </summary>
      public bool IsAsyncStarter
      {
         get
         {
            return IsAjaxReady && _ajaxScriptManager.IsInAsyncPostBack &&
               (_ajaxScriptManager.AsyncPostBackSourceElementID == this.ID ||
               _ajaxScriptManager.AsyncPostBackSourceElementID.IndexOf(this.ID) != -1);
         }
      }
      #endregion

      /// <summary>
      /// Set by outside code to force the SetRows script during an async postback this grid did not
      /// start.
      /// </summary>
      private bool _requiresScriptDataBinding;

      [Browsable(false)]
      [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
      public bool RequiresScriptDataBinding
      {
         get { return _requiresScriptDataBinding; }
         set { _requiresScriptDataBinding = value; }
      }

      /// <summary>
      /// Registered on the Page with its own key suffix, so it runs after the partial update and
      /// refreshes the rows of the existing client object.
      /// </summary>
      public void PrepareClientScriptAfterAsync()
      {
         string javaScriptName = JSObjectName;
         string javaNewTo = "BXGVRows_" + javaScriptName;
         string javaNewBlock = JSSerializeRows2JSON();
         StringBuilder sb = new StringBuilder();
         sb.AppendFormat("window.{0}.SetRows([\n{1}\n]);\n", javaScriptName, javaNewBlock);
         ScriptManager.RegisterStartupScript(Page, GetType(), javaNewTo + "Asnc1", sb.ToString(), true);
      }

      /// <summary>
      /// Internal entry for code in this assembly to request a rebind.
      /// </summary>
      internal void RequireDataBinding()
      {
         RequiresDataBinding = true;
      }
      #endregion

      #region Notation helpers
      /// <summary>
      /// Link button whose postback options come from the grid. When EnableCallback was called and
      /// the grid returns a non-empty callback script, that script replaces the button's client
      /// click. Inside a container it never validates, and trying to enable validation throws.
      /// </summary>
      [SupportsEventValidation]
      internal class DataControlLinkButton : LinkButton
      {
         private string _callbackArgument;
         private IPostBackContainer _container;
         private bool _enableCallback;

         internal DataControlLinkButton(IPostBackContainer container)
         {
            _container = container;
         }

         internal void EnableCallback(string argument)
         {
            _enableCallback = true;
            _callbackArgument = argument;
         }

         protected override PostBackOptions GetPostBackOptions()
         {
            if (_container != null)
            {
               return _container.GetPostBackOptions(this);
            }
            return base.GetPostBackOptions();
         }

         protected override void Render(HtmlTextWriter writer)
         {
            SetCallbackProperties();
            SetForeColor();
            base.Render(writer);
         }

         private void SetCallbackProperties()
         {
            if (_enableCallback)
            {
               ICallbackContainer container = _container as ICallbackContainer;
               if (container != null)
               {
                  string script = container.GetCallbackScript(this, _callbackArgument);
                  if (!String.IsNullOrEmpty(script))
                  {
                     OnClientClick = script;
                  }
               }
            }
         }

         /// <summary>
         /// Copies the first non-empty ForeColor from up to three ancestors. The casts assume those
         /// ancestors are web controls, such as the pager cell, row and table.
         /// </summary>
         protected virtual void SetForeColor()
         {
            Control c = this;
            for (int i = 0; i < 3; i++)
            {
               c = c.Parent;
               Color color = ((WebControl)c).ForeColor;
               if (color != Color.Empty)
               {
                  this.ForeColor = color;
                  break;
               }
            }
         }

         public override bool CausesValidation
         {
            get
            {
               if (_container != null)
               {
                  return false;
               }
               return base.CausesValidation;
            }
            set
            {
               if (_container != null)
               {
                  throw new NotSupportedException("CannotSetValidationOnDataControlButtons");
               }
               base.CausesValidation = value;
            }
         }
      }

      /// <summary>
      /// Pager variant used for page numbers, next and last. It searches six ancestors for a color
      /// because these buttons sit inside the nested pager table, and validation is always off.
      /// </summary>
      [SupportsEventValidation]
      internal class DataControlPagerLinkButton : DataControlLinkButton
      {
         internal DataControlPagerLinkButton(IPostBackContainer container) : base(container)
         {
         }

         protected override void SetForeColor()
         {
            Control c = this;
            for (int i = 0; i < 6; i++)
            {
               c = c.Parent;
               Color color = ((WebControl)c).ForeColor;
               if (color != Color.Empty)
               {
                  this.ForeColor = color;
                  break;
               }
            }
         }

         public override bool CausesValidation
         {
            get
            {
               return false;
            }
            set
            {
               throw new NotSupportedException("CannotSetValidationOnPagerButtons");
            }
         }

      }

      /// <summary>
      /// Image-button counterpart of DataControlLinkButton with the same postback and callback
      /// handling. Validation is always off.
      /// </summary>
      [SupportsEventValidation]
      internal sealed class DataControlImageButton : ImageButton
      {
         private string _callbackArgument;
         private IPostBackContainer _container;
         private bool _enableCallback;

         internal DataControlImageButton(IPostBackContainer container)
         {
            _container = container;
         }

         internal void EnableCallback(string argument)
         {
            _enableCallback = true;
            _callbackArgument = argument;
         }

         protected sealed override PostBackOptions GetPostBackOptions()
         {
            if (_container != null)
            {
               return _container.GetPostBackOptions(this);
            }
            return base.GetPostBackOptions();
         }

         protected override void Render(HtmlTextWriter writer)
         {
            SetCallbackProperties();
            base.Render(writer);
         }

         private void SetCallbackProperties()
         {
            if (_enableCallback)
            {
               ICallbackContainer container = _container as ICallbackContainer;
               if (container != null)
               {
                  string script = container.GetCallbackScript(this, _callbackArgument);
                  if (!String.IsNullOrEmpty(script))
                  {
                     OnClientClick = script;
                  }
               }
            }
         }

         public override bool CausesValidation
         {
            get
            {
               return false;
            }
            set
            {
               throw new NotSupportedException("CannotSetValidationOnDataControlButtons");
            }
         }
      }

      /// <summary>
      /// Control collection that records its owning grid and adds no behavior.
      /// </summary>
      class BXGridViewControlCollection: ControlCollection
      {
         private BXGridView owner;
         public BXGridViewControlCollection(BXGridView owner): base(owner)
         {
            this.owner = owner;
         }
      }

      #region Selector Cach / 
      #region Выбор Колонки
      /// <summary>
      /// Checkbox column: every cell except the footer gets a checkbox, and the header's "headercb"
      /// acts as select-all. Checked state is kept in a bool array indexed by row position on the
      /// page.
      /// </summary>
      internal sealed class BXSelectorField : DataControlField
      {
         /// <summary>
         /// Checkboxes in creation order, with the header's first when a header row is created.
         /// </summary>
         private List<CheckBox> _items;
         private BXGridView _container;

         // выбран для имеющего все строки выбранные или скидывания состояния пакетных операций - у элементов внутри шаблона данных колонок
         private bool _headerChecked;
         private bool[] _rowsChecked;

         /// <summary>
         /// Needed when the base field clones itself, and keeps the link to the same grid.
         /// </summary>
         protected override DataControlField CreateField()
         {
            return new BXSelectorField(_container);
         }

         public List<CheckBox> Items
         {
            get
            {
               if (_items != null)
               {
                  return _items;
               }
               _items = new List<CheckBox>();
               return _items;
            }
         }

         public bool HeaderCheckBoxChecked
         {
            get { return _headerChecked; }
         }

         /// <summary>
         /// Allocates a new all-false array when none exists or it is shorter than Rows.Count,
         /// which drops earlier values. Its length is Rows.Count, or PageSize when there are no
         /// rows yet and paging is on. If neither gives a positive length, the array stays as it
         /// was, which can be null.
         /// </summary>
         public bool[] RowsChecked
         {
            get
            {
               if (_container == null)
               {
                  throw new InvalidOperationException();
               }
               if (_container != null)
               {
                  if (_rowsChecked == null ||
                     _rowsChecked.Length < _container.Rows.Count)
                  {
                     int length = 0;
                     if (_container.Rows.Count > 0)
                     {
                        length = _container.Rows.Count;
                     }
                     else
                     if (_container.AllowPaging)
                     {
                        length = _container.PageSize;
                     }
                     if (length > 0)
                     {
                        _rowsChecked = new bool[length];
                        for (int i = 0; i < length; i++)
                        {
                           _rowsChecked[i] = false;
                        }
                     }
                  }

               }

               return _rowsChecked;
            }
         }

         /// <summary>
         /// Resets every entry to false but keeps the array and its length.
         /// </summary>
         public void ClearRowsCheckedList()
         {
            if (_rowsChecked != null)
            {
               for (int i = 0; i < _rowsChecked.Length; i++)
               {
                  _rowsChecked[i] = false;
               }
            }
         }

         /// <summary>
         /// Adopts the given array itself, as handed over from the previous selector instance.
         /// </summary>
         public void LoadRowsCheckedList(bool[] list)
         {
            _rowsChecked = list;
         }

         public BXSelectorField(BXGridView Parent)
         {
            // Каким виджетом вызвано
            _container = Parent;
            if (_container == null)
            {
               throw new InvalidOperationException();
            }
         }

         /// <summary>
         /// The footer cell gets no checkbox, because the footer holds the counters instead.
         /// </summary>
         public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType,
            DataControlRowState rowState, int rowIndex)
         {
            base.InitializeCell(cell, cellType, rowState, rowIndex);
            if (cellType != DataControlCellType.Footer)
            {
               CheckBox availToggle = new CheckBox();
               availToggle.CheckedChanged += OnCheckboxValueChanged;
               availToggle.ToolTip = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "GridView.CellControlToolTip.Cancel"));
               if (cellType == DataControlCellType.Header)
               {
                  availToggle.ID = @"headercb";
               }
               cell.Controls.Add(availToggle);
               cell.Width = Unit.Parse(@"25px");
               cell.HorizontalAlign = HorizontalAlign.Center;
               Items.Add(availToggle);
            }
         }

         /// <summary>
         /// The header checkbox only sets HeaderCheckBoxChecked. A row checkbox's index is its
         /// position in Items minus one when a header exists: with Items [headercb, row0, row1],
         /// row1 maps to 2-1=1.
         /// </summary>
         private void OnCheckboxValueChanged(object sender, EventArgs args)
         {
            if (Items.Count == 0 || RowsChecked == null)
            {
               return;
            }
            int headerIndex = 0;
            if (ShowHeader)
            {
               headerIndex = 1;
            }
            CheckBox c = sender as CheckBox;
            if (c != null)
            {
               if (c.ID == @"headercb")
               {
                  _headerChecked = true;
               } else
               {
                  int index = Items.IndexOf(c) - headerIndex;
                  if(index < RowsChecked.Length)
                  {
                     RowsChecked[index] = c.Checked;
                  }
               }
            }
         }

         /// <summary>
         /// Builds the same "&lt;ClientID&gt;_js" name as JSObjectName and calls the client reset
         /// of the checkboxes.
         /// </summary>
         public static string GetJSCBCheckOutScript(string gvClientID)
         {
            return String.Format(@"window.{0}_js.ResetCheckBoxes();", gvClientID);
         }

         /// <summary>
         /// <para>Инициализация обработчиков панели управления элементами.</para>
         /// <para>Необходимо для полезной работы чек боксов.</para>
         /// <para>Не может переноситься в <see cref="Render(HtmlTextWriter)"/>, потому как в результате вызывается ошибка:</para>
         /// <code>"Value of '__SCROLLPOSITIONX' as it was when the form was rendered is not the same as its current value."</code>
         /// </summary>
         /// <param name="gv">Гридвью.</param>
         public void PrepareRowsForRender(BXGridView gv, WebControl statusWindow)
         {
            // Works only with AutoSelectField and a header select-all checkbox.
            CheckBox headerCheck = null;
            if(!gv.AutoSelectField)
            {
               return;
            }
            int ctrl = gv.FindIndexOfColumn(this);

            if (Items.Count > 0 && Items[0].ID == @"headercb")
            {
               headerCheck = Items[0];
            }

            if (headerCheck != null)
            {
               string jObjectName = gv.JSObjectName;
               string javaScriptName = @"BXGVRows_" + jObjectName + @"_slfld";
               // The startup-script key marks the wiring as done, so it runs once per request.
               if (gv.Page.ClientScript.IsStartupScriptRegistered(GetType(), javaScriptName))
               {
                  return;
               }
               headerCheck.Attributes["onclick"] = String.Format(@"window.{0}.ToggleSelectionAll(this.checked);", jObjectName);
               // Each data-row checkbox gets a toggle call with its position in gv.Rows. The
               // selector checkbox is expected as the first control of its cell.
               for (int i = 0; i < gv.Rows.Count; i++)
               {
                  GridViewRow row = gv.Rows[i];
                  CheckBox c = row.Cells[ctrl].Controls[0] as CheckBox;
                  if (row.RowType == DataControlRowType.DataRow || row.RowType == DataControlRowType.EmptyDataRow)
                  {
                     if (c != null)
                     {
                        c.Attributes.Add("onclick", String.Format(@"window.{0}.ToggleSelection({1});", jObjectName, i));
                     }
                  }
               }

               ScriptManager.RegisterStartupScript(gv, GetType(), javaScriptName, JSSetupSelectors(gv, statusWindow), true);
            }
         }

         /// <summary>
         /// Emits assignments telling the client object the ClientIDs of the select-all checkbox
         /// and the counter label, each only when present.
         /// </summary>
         internal string JSSetupSelectors(BXGridView gv, WebControl statusWindow)
         {
            CheckBox headerCheck = null;
            string jObjectName = gv.JSObjectName;
            if (Items.Count > 0 && Items[0].ID == @"headercb")
            {
               headerCheck = Items[0];
            }
            StringBuilder sb = new StringBuilder();
            if (headerCheck != null)
            {
               sb.AppendFormat(@"window.{0}.RowsGlobalSelectorId='{1}';" + "\n", jObjectName, headerCheck.ClientID);
            }
            if(statusWindow != null)
            {
               sb.AppendFormat(@"window.{0}.StatusWindowId='{1}';" + "\n", jObjectName, statusWindow.ClientID);
            }
            return sb.ToString();
         }
      }
      #endregion
      #endregion

      #region Command cach / 
      #region Поле команд
      /// <summary>
      /// Command field that renders only an actions arrow in data cells and a header icon. The
      /// grid's script opens the popup menu from that arrow. Its button flags are fixed, and their
      /// setters throw.
      /// </summary>
      internal sealed class BXCommandField : CommandField
      {
         public BXCommandField(Page myPage)
         {
            _pageContainer = myPage;
         }

         private Page _pageContainer;

         /// <summary>
         /// Builds table, row, cell, anchor and image. PreparePopupCmdPanelForRender casts along
         /// exactly this structure.
         /// </summary>
         private void AddEditButtonToCell(DataControlFieldCell cell)
         {
            HtmlTable table = new HtmlTable();
            HtmlTableRow row = new HtmlTableRow();
            HtmlTableCell td = new HtmlTableCell();
            table.CellPadding = 0;
            table.CellSpacing = 0;
            table.Rows.Add(row);
            row.Cells.Add(td);

            HtmlAnchor weblink = new HtmlAnchor();
            HtmlImage image = new HtmlImage();
            weblink.Controls.Add(image);
            td.Controls.Add(weblink);
            cell.Controls.Add(table);

            PrepareControlHierarchy(td);
         }

         /// <summary>
         /// The image path is taken from the current theme. Outside design mode it is turned into
         /// an absolute virtual path.
         /// </summary>
         private void PrepareControlHierarchy(HtmlTableCell c)
         {
            HtmlAnchor link = (HtmlAnchor) c.Controls[0];
            HtmlImage image = (HtmlImage)link.Controls[0];
            link.Attributes["class"] = "action context-button icon";
            link.HRef = "javascript:void(0);";
            link.Title = HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "GridView.CellControlTitle.Actions"));
            link.Attributes["hidefocus"] = @"true";
            image.Attributes["class"] = @"arrow";
            image.Alt = "";
            image.Src = BXThemeHelper.SimpleCombineWithCurrentThemePath(@"images/list/arr_down.gif");
            if(!DesignMode)
            {
               image.Src = VirtualPathUtility.ToAbsolute(image.Src);
            }
         }

         /// <summary>
         /// Base initialization runs, but its generated controls are cleared, so only the layout
         /// settings below and the custom controls remain.
         /// </summary>
         public override void InitializeCell(DataControlFieldCell cell, DataControlCellType cellType,
            DataControlRowState rowState, int rowIndex)
         {
            if (cell == null)
            {
               return;
            }
            base.InitializeCell(cell, cellType, rowState, rowIndex);
            cell.Controls.Clear();
            cell.HorizontalAlign = HorizontalAlign.Center;
            cell.VerticalAlign = VerticalAlign.Middle;
            cell.Width = Unit.Parse(@"50px");

            if (cellType == DataControlCellType.Header)
            {
               Panel panel = new Panel();
               panel.CssClass = "act_head context-button icon";
               cell.Controls.Add(panel);
               cell.Style[HtmlTextWriterStyle.Margin] = @"0px";
               cell.Style[HtmlTextWriterStyle.Padding] = @"0px";
            }
            if (cellType == DataControlCellType.DataCell)
            {
               AddEditButtonToCell(cell);
               cell.HorizontalAlign = HorizontalAlign.Center;
               cell.VerticalAlign = VerticalAlign.Middle;
            }
         }


         /// <summary>
         /// Always reports true and also turns the base flag on.
         /// </summary>
         public override bool ShowEditButton
         {
            get
            {
               if (!base.ShowEditButton)
               {
                  base.ShowEditButton = true;
               }
               return true;
            }
            set
            {
               throw new NotSupportedException();
            }
         }

         /// <summary>
         /// The remaining button flags are fixed to false.
         /// </summary>
         public override bool ShowInsertButton
         {
            get
            {
               return false;
            }
            set
            {
               throw new NotSupportedException();
            }
         }

         public override bool ShowSelectButton
         {
            get
            {
               return false;
            }
            set
            {
               throw new NotSupportedException();
            }
         }

         public override bool ShowDeleteButton
         {
            get
            {
               return false;
            }
            set
            {
               throw new NotSupportedException();
            }
         }

         public override bool ShowCancelButton
         {
            get
            {
               return false;
            }
            set
            {
               throw new NotSupportedException();
            }
         }
      }
      #endregion
      #endregion
      #endregion

      #region Define data methods
      /// <summary>
      /// Gets a reference to a <see cref="T:System.Web.UI.DataSourceView" /> object to which an ASP.NET server control is bound.
      /// </summary>
      /// <returns>
      /// An instance of a class that derives from the <see cref="T:System.Web.UI.DataSourceView" /> class.
      /// </returns>
      /// <param name="viewName">The name of the view; must be "DefaultView".</param>
      /// <exception cref="T:System.ArgumentException"><paramref name="viewName" /> is null or is not "DefaultView".</exception>
      public DataSourceView GetView(string viewName)
      {
         // Only "DefaultView" is accepted, in any letter case. Any other name or null throws
         // ArgumentException.
         if (viewName == null || !viewName.Equals("DefaultView", StringComparison.InvariantCultureIgnoreCase))
         {
            throw new ArgumentException("Illegal viewName. Must be \"DefaultView\"", "viewName");
         }
         // A single view instance is created on first request and reused afterwards.
         if (this.view == null)
            this.view = new BXGridViewDataView(this, "DefaultView", this);
         return this.view;
      }

      /// <summary>
      /// Shared static list holding the one supported view name.
      /// </summary>
      private static readonly List<string> viewNames = new List<string>(new string[] { "DefaultView" });

      /// <summary>
      /// Gets a collection of <see cref="T:System.Web.UI.DataSourceView" /> object names that are associated with the control.
      /// </summary>
      /// <returns>
      /// A named collection.
      /// </returns>
      public ICollection GetViewNames()
      {
         return viewNames;
      }

      /// <summary>
      /// Occurs when the data source has changed.
      /// </summary>
      public event EventHandler DataSourceChanged;

      /// <summary>
      /// Raises the <see cref="DataSourceChanged" /> event.
      /// </summary>
      public void MarkAsChanged()
      {
         // Notifies listeners through DataSourceChanged. Nothing happens when no listener is
         // attached.
         if (DataSourceChanged != null)
            DataSourceChanged(this, EventArgs.Empty);
      }
      #endregion

      #region Custom columns support
      /// <summary>
      /// Creates columns that will contain values from registered custom fields.
      /// </summary>
      /// <param name="customEntityId">Custom entity ID.</param>
      public void CreateCustomColumns(string customEntityId)
      {
         // Same as the two-argument overload with no value extractor.
         CreateCustomColumns(customEntityId, null);
      }

      /// <summary>
      /// Creates columns that will contain values from registered custom fields.
      /// </summary>
      /// <param name="customEntityId">Custom entity ID.</param>
      /// <param name="valueExtractor">Value extractor (may be null).</param>
      public void CreateCustomColumns(string customEntityId, BXCustomFieldDataFieldValueExtractor valueExtractor)
      {
         // Fields are sorted by ascending Id before the columns are added, so the column order
         // does not depend on the order of the fetched collection.
         BXCustomFieldCollection fields = BXCustomEntityManager.GetFields(customEntityId);
         fields.Sort(delegate(BXCustomField x, BXCustomField y) { return x.Id - y.Id; });

         foreach (BXCustomField field in fields)
         {
            BXCustomFieldDataField column = new BXCustomFieldDataField();
            // New columns start hidden, so CreateColumns skips them until something makes them
            // visible, such as ProcessUserColumnSettings.
            column.Visible = false;
            column.CustomField = field;
            column.HeaderText = field.TextEncoder.Decode(field.ListColumnLabel);
            column.ValueExtractor = valueExtractor;
            // Only single-valued fields get a sort expression, of the form "@<entity>:<field>",
            // for example "@USER:PHONE". Multiple-valued fields cannot be sorted.
            if (!field.Multiple)
               column.SortExpression = "@" + customEntityId + ":" + field.Name;

            Columns.Add(column);
         }
      }


      /// <summary>
      /// Creates columns that will contain values from registered custom fields.
      /// </summary>
      /// <param name="customEntityId">Custom entity ID.</param>
      /// <param name="valueExtractor">Value extractor (may be null).</param>
      /// <param name="dataFieldNameProvider">Data field name provider (may be null).</param>
      public void CreateCustomColumns(string customEntityId, BXCustomFieldDataFieldValueExtractor valueExtractor, Converter<BXCustomField, string> dataFieldNameProvider)
      {
         BXCustomFieldCollection fields = BXCustomEntityManager.GetFields(customEntityId);
         fields.Sort(delegate(BXCustomField x, BXCustomField y) { return x.Id - y.Id; });

         foreach (BXCustomField field in fields)
         {
            BXCustomFieldDataField column = new BXCustomFieldDataField();
            column.Visible = false;
            column.CustomField = field;
            // Same as the overload above, and additionally sets DataFieldName from the provider
            // when one is given.
            if (dataFieldNameProvider != null)
               column.DataFieldName = dataFieldNameProvider(field);
            column.HeaderText = field.TextEncoder.Decode(field.ListColumnLabel);
            column.ValueExtractor = valueExtractor;
            if (!field.Multiple)
               column.SortExpression = "@" + customEntityId + ":" + field.Name;

            Columns.Add(column);
         }
      }

      /// <summary>
      /// Fills custom values.
      /// </summary>
      /// <param name="source">Source (BXCustomFieldDataRow instance most probably).</param>
      /// <param name="isCustomProperty">Is custom property?</param>
      /// <param name="setValue">Settle value.</param>
      public static void FillCustomValues(IDictionary source, Predicate<string> isCustomProperty, Action<string, BXCustomProperty> setValue)
      {
         // Any null argument turns the call into a no-op.
         if (source == null || isCustomProperty == null || setValue == null)
            return;

         // Keys must be strings and matching values BXCustomProperty instances, because the casts
         // below throw otherwise. Entries rejected by the predicate are skipped.
         foreach (DictionaryEntry pair in source)
         {
            string dataField = (string)pair.Key;
            if (dataField == null || !isCustomProperty(dataField))
               continue;

            setValue(dataField, (BXCustomProperty)pair.Value);
         }
      }

      /// <summary>
      /// Fills custom values.
      /// </summary>
      /// <param name="source">Source (BXCustomFieldDataRow instance most probably).</param>
      /// <param name="target">Target (BXStoryEntry instance most probably).</param>
      /// <param name="isCustomProperty">Is custom property?</param>
      /// <param name="getFieldName">Get field name.</param>
      public static void FillCustomValues(IDictionary source, BXEntity target, Predicate<string> isCustomProperty, Converter<string, string> getFieldName)
      {
         // Any null argument turns the call into a no-op.
         if (source == null || target == null || isCustomProperty == null || getFieldName == null)
            return;

         foreach (DictionaryEntry pair in source)
         {
            string dataField = (string)pair.Key;
            if (dataField == null || !isCustomProperty(dataField))
               continue;

            // Each accepted value is stored in the target's custom values under the name
            // getFieldName gives for its key, replacing any existing entry under that name.
            target.CustomValues[getFieldName(dataField)] = (BXCustomProperty)pair.Value;
         }
      }
      #endregion
   }
}
