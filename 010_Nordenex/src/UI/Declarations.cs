/*
 * Shared declarations for the web UI layer: delegates that build popup menu items, extract custom
 * field values, transform image streams and handle dialog JSON events; enums for admin filters,
 * captcha, dialogs, inline scripts, page-as-dialog buttons and the public panel; and interfaces
 * for field editors and views, directory browsers, data providers and script hosts. Select, count,
 * insert, update and delete sit in separate provider interfaces, so a source implements only the
 * ones it supports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Components;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.UI.Hermitage;

namespace Nordenex.UI
{
	public delegate BXHermitagePopupMenuBaseItem[] BXCreateComponentContentMenuItems(BXShowMode showMode);

	public delegate BXPopupMenuBaseItem[] BXCreateCustomComponentToolbarPopupMenuItems(BXShowMode showMode);

	public delegate BXCustomProperty BXCustomFieldDataFieldValueExtractor(object dataItem, string fieldName);

	public delegate void BXDialogRendererJsonEventHandler(object sender, BXDialogRendererJsonEventArgs e);

	/// <summary>
	/// Takes a source stream and returns a stream.
	/// </summary>
	public delegate Stream BXImageFieldEditorFilter(Stream source);

	public enum BXAdminFilterValueType
	{
		String = 0,
		Integer = 1,
		Float = 2,
		Boolean = 3,
		DateTime = 4
	}

	public enum BXAdminPageEditorMode
	{
		Creation = 1,
		Modification = 2
	}

	public enum BXCaptchaEngineStorage
	{
		HttpRuntime = 0,
		Session = 1
	}

	public enum BXCaptchaImageLibrary
	{
		/// <summary>
		/// Auto takes 1 here, so GD and GDIPlus carry values one higher than in
		/// BXCaptchaImageLibraryType.
		/// </summary>
		Auto = 1,
		GD = 2,
		GDIPlus = 3
	}

	public enum BXCaptchaImageLibraryType
	{
		GD = 1,
		GDIPlus = 2
	}

	/// <summary>
	/// Errors are negative and None is zero, so any value below zero marks a failed loading step.
	/// </summary>
	public enum BXComponentLoaderHandlerError
	{
		None = 0,
		RootComponentPathBuildingFailed = -1,
		ComponentFileListBuildingFailed = -2,
		ComponentInfoLoadingFailed = -3,
		ComponentInfoSavingFailed = -4
	}

	public enum BXComponentParameterModificationMode
	{
		Standard = 1,
		Expression = 2
	}

	public enum BXComponentParameterViewPostBackEventType
	{
		RefreshComponentParameters = 1
	}

	/// <summary>
	/// SkipValueHandling occupies bit 2, so test it with (options &amp; SkipValueHandling) != 0.
	/// </summary>
	[Flags]
	internal enum BXComponentParameterViewRegistrationOptionsFlags
	{
		None = 0,
		SkipValueHandling = 2
	}

	[Flags]
	public enum BXComponentPopupMenuStandardOperation
	{
		None = 0,
		EditParameters = 1,
		CopyTemplate = 2,
		EditTemplate = 4,
		EditCssFile = 8,
		RefreshCache = 16,
		All = EditParameters | CopyTemplate | EditTemplate | EditCssFile | RefreshCache
	}

	public enum BXDialogSectionType
	{
		Undefined = 0,
		Title = 1,
		Description = 2,
		Content = 3,
		ButtonPanel = 4,
		Frames = 5,
		Icon = 6,
		IconFile = 7
	}

	public enum BXDialogSettingsParameter
	{
		MinWidth = 1,
		MinHeight = 2,
		Width = 3,
		Height = 4,
		Resizeable = 5
	}

	/// <summary>
	/// FilesAndFolders is 3, the union of both bits, so a test for either bit succeeds against it.
	/// </summary>
	[Flags]
	public enum BXDirectoryBrowserSelectionType
	{
		None = 0,
		Folders = 1,
		Files = 2,
		FilesAndFolders = Folders | Files
	}

	public enum BXInlineScriptAsyncMode
	{
		Startup = 0,
		ScriptBlock = 1
	}

	/// <summary>
	/// Inline takes zero here, so the names shared with the async mode differ in value: Startup is
	/// 0 there and 1 here.
	/// </summary>
	public enum BXInlineScriptSyncMode
	{
		Inline = 0,
		Startup = 1,
		ScriptBlock = 2
	}

	public enum BXPageAsDialogButtonEntry
	{
		Save = 1,
		Cancel = 2,
		Yes = 3,
		No = 4,
		Next = 5,
		Previous = 6,
		Done = 7,
		Continue = 8
	}

	/// <summary>
	/// Layout names list their BXPageAsDialogButtonEntry buttons in order, as in
	/// PreviousNextDoneCancel; None is zero.
	/// </summary>
	public enum BXPageAsDialogButtonSetLayout
	{
		None = 0,
		SaveCancel = 1,
		YesNo = 2,
		PreviousNextDoneCancel = 3,
		Continue = 4
	}

	public enum BXPageAsDialogClientType
	{
		jsPopup = 1,
		WindowManager9 = 2
	}

	public enum BXPageAsDialogWizardCommandType
	{
		Complete = 1,
		GoToNext = 2,
		GoToPrevious = 3,
		Cancel = 4
	}

	public enum BXPublicPanelMenuEntry
	{
		EditCreate = 1,
		EditModify = 2,
		EditAccess = 3,
		EditDelete = 4,
		UserAccount = 5,
		UserLogout = 6,
		MenuGeneralMenu = 7,
		ComponentGeneralComponent = 8,
		ComponentGeneralTemplate = 9,
		CacheGeneralCache = 10,
		Debug = 11
	}

	public enum BXPublicPanelMenuSectionEntry
	{
		Edit = 1,
		MenuGeneral = 2,
		ComponentGenaral = 3,
		CacheGeneral = 4,
		User = 5,
		// The shop's section, where the commerce-site module adds its commands to the Wizards menu.
		Sale = 6
	}

	/// <summary>
	/// Auto sits at zero between Disabled and Enabled, so a default-initialised value is Auto.
	/// </summary>
	public enum BXScriptManagerMode
	{
		Disabled = -1,
		Auto = 0,
		Enabled = 1
	}

	public enum BXWebEditorLiteViewMode
	{
		Wysiwyg = 0,
		SourceCode = 1
	}

	public interface IAjaxPostbackState
	{
		bool IsAsyncStarter { get; }
		bool RequiresScriptDataBinding { get; set; }
		void PrepareClientScriptAfterAsync();
	}

	public interface IBXCalendar
	{
		DateTime Date { get; set; }
	}

	/// <summary>
	/// Internal to the assembly; Accepts returns whether this provider takes a parameter, and the
	/// two Provide methods build its editor view and WYSIWYG registrator.
	/// </summary>
	internal interface IBXComponentParameterViewProvider
	{
		bool Accepts(BXParam parameter);
		BXComponentParameterView ProvideEditorView(BXParam parameter, BXComponent component, string parameterKey);
		BXWysiwygEditorRegistrator ProvideWysiwygRegistrator(BXParam parameter, BXComponentParameterViewRegistrationOptions options);
	}

	public interface IBXDirectoryBrowser
	{
		string OKClientScript { get; set; }
		string CancelClientScript { get; set; }
		bool ShowFiles { get; set; }
		bool ShowExtras { get; set; }
		bool EnableExtras { get; set; }
		string DefaultUploadDirectory { get; set; }
		string DefaultPath { get; set; }
		bool AppendSlashToFolders { get; set; }
		BXDirectoryBrowserSelectionType ItemsToSelect { get; set; }
		BXPopupDialog ContainerDialog { get; }
		string ExtensionsList { get; set; }
		string JavaScriptObject { get; }
	}

	/// <summary>
	/// Load takes a value with settings, Render writes the field under formFieldName, and Save and
	/// Validate read it back by the same name, with Validate getting a collection for error
	/// strings.
	/// </summary>
	public interface IBXFieldEditor<T>
	{
		void Load(T value, BXParamsBag<object> settings);
		string Render(string formFieldName, string uniqueID);
		/// <summary>
		/// One overload returns the markup as a string; this one writes it to the given
		/// HtmlTextWriter.
		/// </summary>
		void Render(string formFieldName, string uniqueID, HtmlTextWriter writer);
		T Save(string formFieldName);
		bool Validate(string formFieldName, ICollection<string> errors);
	}

	public interface IBXFieldView<T>
	{
		void Init(T value, BXParamsBag<object> settings);
		string Render(string uniqueId);
		void Render(string uniqueId, HtmlTextWriter writer);
		bool IsEmpty { get; }
	}

	public interface IBXFileManPage
	{
		string ProvidePath();
	}

	/// <summary>
	/// Internal, so types outside the assembly can neither implement nor use it.
	/// </summary>
	internal interface IBXMamListItem
	{
		ListItem InitializeListItem();
	}

	internal interface IBXMamTableCellItem
	{
		TableCell InitializeCell(IPostBackContainer container, bool ActiveState);
	}

	public interface IControlScriptHost
	{
		string GetJSObjectName();
		BXClientScriptHost GetScriptManager();
	}

	/// <summary>
	/// Keys, values and old values arrive as untyped IDictionary objects, in the same shape ASP.NET
	/// data source views use.
	/// </summary>
	public interface IDeleteProvider
	{
		int Delete(IDictionary keys, IDictionary oldValues);
	}

	public interface IInsertProvider
	{
		int Insert(IDictionary values);
	}

	/// <summary>
	/// Str has only a setter, so callers can assign it but never read it through this interface.
	/// </summary>
	public interface IRoleList
	{
		string[] SelectedRoles { get; set; }
		string Str { set; }
	}

	public interface ISelectCountProvider
	{
		int SelectCount();
	}

	/// <summary>
	/// Select gets paging options and a sort expression; the total count comes separately from
	/// ISelectCountProvider.
	/// </summary>
	public interface ISelectProvider
	{
		IEnumerable Select(BXPagingOptions pagingOptions, string sortExpression);
	}

	public interface ITimeInterval
	{
		DateTime StartDate { get; set; }
		DateTime EndDate { get; set; }
		string Str { set; }
	}

	public interface IUpdateProvider
	{
		int Update(IDictionary keys, IDictionary values, IDictionary oldValues);
	}

	public interface IUrlParameter
	{
		string ParameterName { get; set; }
		string ParameterValue { get; set; }
		string Str { set; }
	}
}
