/*
 * Provides a light HTML editor server control. It renders a placeholder frame and an inline script
 * that loads the client editor files and builds a JCLightHTMLEditor from a JSON settings object;
 * the posted HTML and view mode come back through IPostBackDataHandler. OnPreRender must run
 * before Render, because it builds the script list that Render emits and registers the submit call
 * that saves the content. Pages can add script files, style files and extra init JavaScript
 * through three events. The file also holds a "Loading" wait control and a DataSourceView that
 * forwards select, count, insert, update and delete to a BXGridView by raising its events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI;

namespace Nordenex.UI
{
	/// <summary>
	/// Inner content of the control's tag is parsed into Text.
	/// </summary>
	[ParseChildren(true, "Text"), DefaultProperty("Text")]
	public class BXWebEditorLite : WebControl, ITextControl, IPostBackDataHandler
	{
		private string text = "";
		private BXWebEditorLiteViewMode viewMode;
		private bool loadStandardToolbarButtons = true;
		private bool loadStandardDialogs = true;
		private bool loadStandardStyles = true;
		private string toolbarButtons = "";
		private string onCtrlEnterScript = "";
		private List<string> userStyles = null;
		/// <summary>
		/// Stays null until OnPreRender fills it; Render serializes it as the client script list.
		/// </summary>
		List<string> scripts = null;

		public event EventHandler<BXWebEditorLiteRequireFilesEventArgs> RequireAdditionalScripts;
		public event EventHandler<BXWebEditorLiteRequireFilesEventArgs> RequireAdditionalStyles;

		public event EventHandler<BXWebEditorLiteInitScriptEventArgs> ProvideInitScript;

		public BXWebEditorLite()
		{
			this.AutoResize = true;
		}
		private string BuildInitScript()
		{
			// Maps font-size numbers 1–7 to CSS keywords, e.g. "5" to "large".
			Dictionary<string, string> fontSizes = new Dictionary<string, string>{
				{"1", "xx-small"},
				{"2", "x-small"},
				{"3", "small"},
				{"4", "medium"},
				{"5", "large"},
				{"6", "x-large"},
				{"7", "xx-large"},
			};

			// inputName (UniqueID) and viewModeInputName (UniqueID + IdSeparator + "view") are the
			// same keys LoadPostData reads, so the client must post the HTML and the view mode
			// under these names.
			var jsonObject = new Dictionary<string, object>
			{
				{"id", ID},
				{"content", Text},
				{"bBBCode", false},
				{"bUseFileDialogs", false},
				{"bUseMedialib", false},
				{"arSmiles", new object[]{}},
				{"arFonts", new string[]{"Arial", "Verdana", "Times New Roman", "Courier", "Tahoma", "Georgia", "Optima", "Impact", "Geneva", "Helvetica"}},
				{"arFontSizes", fontSizes},
				{"inputName", UniqueID},
				{"inputId", ClientID + ClientIDSeparator + "html"},
				{"tabIndex", TabIndex},
				{"viewModeInputName", UniqueID + IdSeparator + "view"},
				{"bSaveOnBlur", true},
				{"bResizable", Resizable},
				{"bAutoResize", AutoResize},
				{"bReplaceTabToNbsp", false},
				{"bSetDefaultCodeView", ViewMode == BXWebEditorLiteViewMode.SourceCode},
				{"bBBParseImageSize", false},
				{"smileCountInToolbar", 5},
				{"bQuoteFromSelection", true},
				{"oneGif", VirtualPathUtility.ToAbsolute("~/nordenex/images/1.gif")},
				{"imagePath", VirtualPathUtility.ToAbsolute("~/nordenex/controls/main/editor.light/images/")},
				{"videoSettings", 
					new Dictionary<string, object>{
						{"flashPlayerPath", VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/media.player/flv/player.swf")},
						{"skin", VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/media.player/flv/skins/nordenex.swf")},
						{"silverlightLibs", new string[]{VirtualPathUtility.ToAbsolute("~/nordenex/controls/main/media.player/wmv/silverlight.js"), VirtualPathUtility.ToAbsolute("~/nordenex/controls/main/media.player/wmv/wmvplayer.js")}},
						{"silverlightPlayerPath", VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/media.player/wmv/wmvplayer.xaml")}
					}
				}
			};
			BXPage.RegisterScriptInclude("~/nordenex/controls/main/media.player/wmv/silverlight.js");
			BXPage.RegisterScriptInclude("~/nordenex/controls/main/media.player/wmv/wmvplayer.js");

			// Width, height and user styles are emitted only when set, so the client keeps its own
			// defaults otherwise.
			if (this.Width != Unit.Empty)
				jsonObject.Add("width", Width);
			if (this.Height != Unit.Empty)
				jsonObject.Add("height", Height);
			if (this.userStyles != null && this.userStyles.Count != 0)
				jsonObject.Add("arUserStyles", this.userStyles);

			if (!String.IsNullOrEmpty(this.ToolbarButtons))
			{
				// E.g. "Bold, Italic,,|, Link" gives ["Bold","Italic","=|=","Link"]: empty entries
				// are dropped by Split and "|" becomes the "=|=" token; an entry of spaces only is
				// trimmed after splitting and stays as an empty string.
				string[] config = this.ToolbarButtons.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < config.Length; i++)
				{
					config[i] = config[i].Trim();
					if (config[i] == "|")
						config[i] = "=|=";
				}
				jsonObject.Add("toolbarConfig", config);
			}

			if (!String.IsNullOrEmpty(this.OnCtrlEnterScript))
				jsonObject.Add("ctrlEnterHandler", BXJSUtility.EnsureEndWithSemiColon(this.OnCtrlEnterScript));

			return BXJSUtility.BuildJSON(jsonObject);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			BXPage.Scripts.RequireCore(this.Page, "ajax", "window");
			// The locale is URL-encoded into the query string of the client message script.
			BXPage.RegisterScriptInclude("~/nordenex/controls/Main/editor.light/messages.js.aspx?lang=" + HttpUtility.UrlEncode(BXLoc.CurrentLocale));
			scripts = new List<string>();
			scripts.Add(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor.light/le_controls.js"));
			// The dialogs script is needed by the standard buttons too, so either flag loads it.
			if (this.LoadStandardToolbarButtons || this.LoadStandardDialogs)
				scripts.Add(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor.light/le_dialogs.js"));
			if (this.LoadStandardToolbarButtons)
				scripts.Add(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor.light/le_toolbarbuttons.js"));

			if (RequireAdditionalScripts != null)
			{
				BXWebEditorLiteRequireFilesEventArgs eventArgs = new BXWebEditorLiteRequireFilesEventArgs();
				RequireAdditionalScripts(this, eventArgs);
				if (eventArgs.files != null && eventArgs.files.Count > 0)
				{
					foreach (var file in eventArgs.files)
					{
						var res = file;
						// Only the part before '?' is made absolute and the query is appended
						// unchanged, e.g. "~/js/a.js?v=2" in an application at /app gives
						// "/app/js/a.js?v=2".
						int idx = res.IndexOf('?');
						if (idx != -1)
							res = VirtualPathUtility.ToAbsolute(res.Remove(idx)) + res.Substring(idx);
						else
							res = VirtualPathUtility.ToAbsolute(res);
						scripts.Add(res);
					}
				}
			}

			// le_core.js is added after all other scripts, including those added by event
			// handlers.
			scripts.Add(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor.light/le_core.js"));

			// Before each form submit the client editor's SaveContent runs, so the posted field
			// carries the current HTML.
			ScriptManager.RegisterOnSubmitStatement(this, GetType(), ClientID + "_Submit", ClientEditorVariable + ".SaveContent();");
		}

		protected override void Render(HtmlTextWriter writer)
		{
			// {0} is the spacer image URL, {1} the server ID used in element ids, {2} the ClientID
			// of the outer div, and {3} an encoded class attribute or an empty string.
			writer.Write(@"
<div id=""{2}"" {3}>
<img src=""{0}"" width=""300"" id=""bxlhe_ww_{1}"" />
<div class=""bxlhe-frame"" id=""bxlhe_frame_{1}""><table class=""bxlhe-frame-table"">
		<tr><td class=""bxlhe-editor-buttons""><div class=""lhe-stat-toolbar-cont""></div></td></tr>
		<tr><td class=""bxlhe-editor-cell""></td></tr>",
			 HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute("~/nordenex/images/1.gif")), this.ID, this.ClientID, !string.IsNullOrEmpty(this.CssClass) ? " class=\"" + HttpUtility.HtmlAttributeEncode(this.CssClass) + "\"" : "");

			if (this.Resizable)
			{
				writer.Write(@"
			<tr><td class=""lhe-resize-row""><img id=""bxlhe_resize_{1}"" src=""{0}""/></td></tr>",
					VirtualPathUtility.ToAbsolute("~/nordenex/images/1.gif"), this.ID);
			}
			writer.Write(@"
</table></div>
</div>");

			List<string> styles = null;
			// The styles event is raised during Render; styles stays null when there is no handler
			// or it adds no files.
			if (RequireAdditionalStyles != null)
			{
				BXWebEditorLiteRequireFilesEventArgs eventArgs = new BXWebEditorLiteRequireFilesEventArgs();
				RequireAdditionalStyles(this, eventArgs);
				if (eventArgs.files != null && eventArgs.files.Count > 0)
					styles = eventArgs.files;
			}

			writer.WriteLine("<script type=\"text/javascript\">\r\nfunction LoadLHE_{0}()\r\n{{", ID);

			// The window.BXLHEStyles guard makes several editors on one page load the styles only
			// once.
			if (LoadStandardStyles || styles != null)
			{
				writer.WriteLine("\t// Load css\r\n\tif (!window.BXLHEStyles)\r\n\t{");
				if (LoadStandardStyles)
					writer.WriteLine("\t\tBX.loadCSS('{0}');", BXJSUtility.Encode(VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor.light/light_editor.css")));
				if (styles != null)
				{
					foreach (var file in styles)
					{
						var res = file;
						int idx = res.IndexOf('?');
						if (idx != -1)
							res = VirtualPathUtility.ToAbsolute(res.Remove(idx)) + res.Substring(idx);
						else
							res = VirtualPathUtility.ToAbsolute(res);
						writer.WriteLine("\t\tBX.loadCSS('{0}');", BXJSUtility.Encode(res));
					}
				}
				writer.WriteLine("\t\twindow.BXLHEStyles = true;\r\n\t}\r\n");
			}

			// Doubled braces are literal braces for String.Format; after the scripts load, the
			// editor is created 100 ms later in window[ClientEditorVariable].
			writer.WriteLine("\tvar arScripts = {0};\r\n\tBX.loadScript(arScripts, function()\r\n\t{{\r\n\t\tsetTimeout(function()\r\n\t\t{{\r\n\t\t\twindow.{1} = new window.JCLightHTMLEditor({2});\r\n\t\t\t",
   BXJSUtility.BuildJSArray(this.scripts),
   ClientEditorVariable,
   this.BuildInitScript()
	);

			if (ProvideInitScript != null)
			{
				// The handler receives ClientEditorVariable; its script is written inside the same
				// callback after the editor is created, so it can use that variable.
				BXWebEditorLiteInitScriptEventArgs eventArgs = new BXWebEditorLiteInitScriptEventArgs(this.ClientEditorVariable);
				ProvideInitScript(this, eventArgs);
				if (!String.IsNullOrEmpty(eventArgs.Script))
				{
					writer.WriteLine("\t\t\t// user init js");
					writer.WriteLine(eventArgs.Script);
				}
			}

			writer.WriteLine("\t\t}, 100);\r\n\t});\r\n}");
			// On DOM ready a wait indicator is shown over the spacer image, and the loader runs 50
			// ms later.
			writer.WriteLine("BX.ready(function()\r\n{{\r\n\tvar ww = BX('bxlhe_ww_{0}');\r\n\tif (ww)\r\n\t\tBX.showWait(ww, '{1}');\r\n\tsetTimeout(LoadLHE_{0}, 50)\r\n}});", ID, BXLoc.GetModuleMessage("currency", "Loading"));

			writer.WriteLine("</script>");
		}

		public BXWebEditorLiteViewMode ViewMode
		{
			get { return this.viewMode; }
			set { this.viewMode = value; }
		}

		/// <summary>
		/// The getter always returns false and the setter ignores its value.
		/// </summary>
		[Obsolete("There is no more floating toolbar")]
		[DefaultValue(false)]
		public bool FloatingToolbar
		{
			get
			{
				return false;
			}
			set 
			{ 
				// do nothing
			}
		}

		[DefaultValue(true)]
		public bool LoadStandardToolbarButtons
		{
			get { return loadStandardToolbarButtons; }
			set { loadStandardToolbarButtons = value; }
		}

		[DefaultValue(true)]
		public bool LoadStandardDialogs
		{
			get { return loadStandardDialogs; }
			set { loadStandardDialogs = value; }
		}

		[DefaultValue(true)]
		public bool LoadStandardStyles
		{
			get { return loadStandardStyles; }
			set { this.loadStandardStyles = value; }
		}

		[DefaultValue(false)]
		public bool Resizable { get; set; }

		[DefaultValue(true)]
		public bool AutoResize { get; set; }

		[DefaultValue(""), PersistenceMode(PersistenceMode.EncodedInnerDefaultProperty)]
		public string Text
		{
			get { return text; }
			// A null value is stored as "", so Text never returns null.
			set { text = value ?? ""; }
		}

		public string ClientEditorVariable
		{
			// Derived from ClientID, e.g. "ctl00_Editor1" gives "ctl00_Editor1_obj".
			get { return this.ClientID + "_obj"; }
		}

		[DefaultValue("")]
		public string ToolbarButtons
		{
			get { return toolbarButtons; }
			set { toolbarButtons = value ?? ""; }
		}

		[DefaultValue("")]
		public string OnCtrlEnterScript
		{
			get { return onCtrlEnterScript; }
			set { onCtrlEnterScript = value ?? ""; }
		}

		public List<string> UserStyles
		{
			get
			{
				// Created on first access; BuildInitScript emits arUserStyles only when the list
				// is not empty.
				return userStyles ?? (userStyles = new List<string>());
			}
		}

		#region IPostBackDataHandler Members

		bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
		{
			// postDataKey is the UniqueID sent as inputName; a missing value becomes "" through
			// the Text setter.
			this.Text = postCollection[postDataKey];
			// A posted view value of "code", in any letter case, gives enum value 1; any other
			// value or none gives 0.
			this.ViewMode = (BXWebEditorLiteViewMode)(String.Equals(postCollection[postDataKey + IdSeparator + "view"], "code", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
			// Returns true, but RaisePostDataChangedEvent is empty, so no change event follows.
			return true;
		}

		void IPostBackDataHandler.RaisePostDataChangedEvent()
		{
		}

		#endregion
	}

	public class BXWebEditorLiteRequireFilesEventArgs : EventArgs
	{
		internal List<string> files;

		public List<string> Files
		{
			get
			{
				// Created on first access; the internal field stays null when a handler never
				// touches Files, which the control reads as no extra files.
				return files ?? (files = new List<string>());
			}
		}
	}

	public class BXWebEditorLiteInitScriptEventArgs : EventArgs
	{
		private string editorVariable;
		private string script;

		public BXWebEditorLiteInitScriptEventArgs(string editorVariable)
		{
			this.editorVariable = editorVariable;
		}

		public string EditorVariable
		{
			get { return this.editorVariable; }
		}

		public string Script
		{
			get { return this.script; }
			set { this.script = value; }
		}
	}
}

namespace Nordenex.UI
{
	public class WaitWindow : Control
	{
		protected override void Render(HtmlTextWriter w)
		{
			w.AddAttribute(HtmlTextWriterAttribute.Class, "waitwindow");
			w.RenderBeginTag(HtmlTextWriterTag.Div);
			// Writes the "main" module's "Loading" message, HTML-encoded, inside a div with class
			// "waitwindow".
			w.WriteEncodedText(BXLoc.GetModuleMessage("main", "Loading"));
			w.RenderEndTag();
		}
	}
}

namespace Nordenex.UI
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.ComponentModel.Design;
	using System.Security.Permissions;
	using System.Web;
	using System.Web.UI;
	using Nordenex.DataLayer;

	public class BXGridViewDataView : DataSourceView
	{
		private BXGridView source;

		#region Utility methods used by DataSource for delegation

		/// <summary>
		/// Counts by enumerating the whole sequence, so the full data is read.
		/// </summary>
		private int CountEnumerable(IEnumerable e)
		{
			int result = 0;

			IEnumerator iter = e.GetEnumerator();
			while (iter.MoveNext())
			{
				result++;
			}

			return result;
		}

		#endregion

		#region Constructor and property accessors

		/// <devdoc>
		/// <para>Initializes a new instance of the <see cref='BXGridViewDataView'/>
		///    class.</para>
		/// </devdoc>
		public BXGridViewDataView(IDataSource owner, string viewName, BXGridView source)
			: base(owner, viewName)
		{
			if (source == null)
				throw new ArgumentNullException("source");
			this.source = source;
		}

		/// <devdoc>Boolean property which determines if records can be deleted using this view.</devdoc>
		public override bool CanDelete
		{
			get
			{
				return source.CanDelete;
			}
		}

		/// <devdoc>Boolean property which determines if records can be updated using this view.</devdoc>
		public override bool CanUpdate
		{
			get
			{
				return source.CanUpdate;
			}
		}

		/// <devdoc>Boolean property which determines if records can be inserted using this view.</devdoc>
		public override bool CanInsert
		{
			get
			{
				return source.CanInsert;
			}
		}

		/// <devdoc>Boolean property which determines if the toal row count can be retrieved using
		///    this view.</devdoc>
		public override bool CanRetrieveTotalRowCount
		{
			get
			{
				return source.CanSelectCount;
			}
		}

		/// <devdoc>
		///    <para>Boolean property which determines if the view supports sorting.</para>
		/// </devdoc>
		public override bool CanSort
		{
			get
			{
				return source.AllowSorting;
			}
		}

		public override bool CanPage
		{
			get
			{
				return source.AllowPaging;
			}
		}

		#endregion

		#region Methods which delegate to DataSource

		protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments)
		{
			BXSelectEventArgs args;
			// Empty arguments select without sort or paging and skip the capability checks and row
			// counting.
			if (arguments.Equals(DataSourceSelectArguments.Empty))
			{
				args = new BXSelectEventArgs(null, null);
				source.RaiseSelect(args);
				return args.Data;
			}

			if (CanSort)
				arguments.AddSupportedCapabilities(DataSourceCapabilities.Sort);
			if (CanPage)
				arguments.AddSupportedCapabilities(DataSourceCapabilities.Page);
			// Throws if the caller asks for sorting or paging that the grid does not allow.
			arguments.RaiseUnsupportedCapabilitiesError(this);

			bool countUpdated = true;
			if (arguments.RetrieveTotalRowCount)
			{
				// The total count comes from the grid's count event when supported; otherwise one
				// unsorted, unpaged select is run and its rows are counted.
				if (CanRetrieveTotalRowCount)
				{
					BXSelectCountEventArgs countArgs = new BXSelectCountEventArgs();
					source.RaiseSelectCount(countArgs);
					arguments.TotalRowCount = countArgs.Count;
				}
				else if (!arguments.Equals(DataSourceSelectArguments.Empty))
				{
					args = new BXSelectEventArgs(null, null);
					source.RaiseSelect(args);
					arguments.TotalRowCount = CountEnumerable(args.Data);
				}
				else
				{
					countUpdated = false;
				}
			}

			BXPagingOptions pagingOptions = null;

			if (CanPage)
				pagingOptions = new BXPagingOptions(arguments.StartRowIndex, arguments.MaximumRows);
			
			args = new BXSelectEventArgs(arguments.SortExpression, pagingOptions);
			source.RaiseSelect(args);
			IEnumerable result = args.Data;

			if (arguments.RetrieveTotalRowCount && !countUpdated)
			{
				arguments.TotalRowCount = CountEnumerable(result);
			}

			return result;
		}
		protected override int ExecuteDelete(IDictionary keys, IDictionary oldValues)
		{
			// Throws InvalidOperationException when the grid disallows the operation; otherwise
			// returns the count set by the event handler.
			if (!CanDelete)
				throw new InvalidOperationException("DataView doesn't support delete operation");
			BXDeleteEventArgs args = new BXDeleteEventArgs(keys, oldValues);
			source.RaiseDelete(args);
			return args.DeletedCount;
		}
		protected override int ExecuteUpdate(IDictionary keys, IDictionary values, IDictionary oldValues)
		{
			if (!CanUpdate)
				throw new InvalidOperationException("DataView doesn't support update operation");
			BXUpdateEventArgs args = new BXUpdateEventArgs(keys, oldValues, values);
			source.RaiseUpdate(args);
			return args.UpdatedCount;
		}
		protected override int ExecuteInsert(IDictionary values)
		{
			if (!CanInsert)
				throw new InvalidOperationException("DataView doesn't support insert operation");
			BXInsertEventArgs args = new BXInsertEventArgs(values);
			source.RaiseInsert(args);
			return args.InsertedCount;
		}
		#endregion
	}
}
