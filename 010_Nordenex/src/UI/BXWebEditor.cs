/*
 * Renders a browser-based HTML editor for one file and carries its edits back on postback. OnInit
 * adds the dialog child control, OnLoad takes Path from the request if unset and rebuilds the
 * template list, and OnPreRender resolves site, template and ContentType from Path and then reads
 * the file through LoadContent. Render then writes the dialogs, the script and style includes,
 * per-instance settings, the optional text/HTML switch and the editor markup with a config object
 * built from the state gathered earlier. On postback, LoadPostData reads the content field and
 * switch state back, and RaisePostBackEvent turns a query-like argument into a dictionary passed
 * to ButtonClick.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Text;
using System.ComponentModel;
using System.Web.UI.WebControls;
using System.Collections.ObjectModel;
using Nordenex;
using Nordenex.IO;
using System.Collections.Generic;
using System.ServiceModel;
using Nordenex.Configuration;
using Nordenex.Services.Js;
using System.Text.RegularExpressions;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.Services.Text;
using Nordenex.DataTypes;
using Nordenex.Components;


namespace Nordenex.UI
{
    /// <summary>
    /// Implements both postback interfaces: the data handler receives the content field and switch
    /// values named after ID, and the event handler receives button commands.
    /// </summary>
    [
        ToolboxData("<{0}:BXWebEditor runat=server></{0}:BXWebEditor>")
    ]
    public class BXWebEditor : WebControl, IPostBackDataHandler, IPostBackEventHandler
    {
        #region script storage

        private string _site;
        private string _templateId;
        private bool _bUseOnlyDefinedStyles;
        private bool _bWithoutCode;
        private string _postbackUrl;
        private bool _fullscreen;
        /// <summary>
        /// Virtual path of the edited file; when set, it drives site and template lookup,
        /// content-type detection and the file read in OnPreRender.
        /// </summary>
        private string _path;
        private string _masterPath;
        private bool _limitCodeAccess;

        /// <summary>
        /// Only the names of these bars are used, written into the config arrays and the per-ID
        /// taskbar map.
        /// </summary>
        private Collection<BXWebEditorBar> _toolbars = new Collection<BXWebEditorBar>();
        private Collection<BXWebEditorBar> _taskbars = new Collection<BXWebEditorBar>();

        private Collection<BXWebEditorTemplate> _templates;
        /// <summary>
        /// Holds either the file text read by LoadContent or the posted field value; Render
        /// HTML-encodes it in place just before it is written into the textarea or hidden input.
        /// </summary>
        private string _content;
        private bool _useHTMLEditor = true;

        /// <summary>
        /// Element ids and names for the switch controls, filled by InitSwitchNames from the
        /// control ID in both OnPreRender and LoadPostData, so rendered names and posted keys
        /// match.
        /// </summary>
        protected string ID_DT0 = string.Empty;
        protected string ID_DT1 = string.Empty;
        protected string NAME_DT0 = string.Empty;
        protected string NAME_DT1 = string.Empty;
        protected string ID_IHE = string.Empty;
        /// <summary>
        /// Cleared by LoadPostData when the content field is posted, so LoadContent keeps the
        /// posted text instead of reading the file again.
        /// </summary>
        private bool autoLoadContent = true;
        private bool autoCalculateContent = true;
        /// <summary>
        /// Original AppRelativeVirtualPath saved while InstallExecutionContext substitutes Path; an
        /// empty value means there is nothing to restore.
        /// </summary>
        protected string _unemulateAPPRVP = string.Empty;
        private bool _enableTaskBars = true;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public Collection<BXWebEditorTemplate> Templates
        {
            get
            {
                // Created on first access with one localized default entry whose value is
                // ".default"; LoadTemplatesDef clears this list on load, and the entry does not
                // come back because the field is no longer null.
                if (_templates == null)
                {
                    _templates = new Collection<BXWebEditorTemplate>();
                    _templates.Add(new BXWebEditorTemplate(BXLoc.GetModuleMessage("main", "WebEditor.TemplateName.General"), ".default"));
                }
                return _templates;
            }
        }

        private BXWebEditorDialogCollection dialogs;

        /// <summary>
        /// Created lazily by the getter; GetConfigContent reads the field directly, so
        /// 'hideToolbars' reaches the config only if the list was touched and is non-empty.
        /// </summary>
        private List<string> hideToolbars;
        public List<string> HideToolbars
        {
            get
            {
                if (hideToolbars == null)
                    hideToolbars = new List<string>();
                return hideToolbars;
            }
        }

        #region SETTINGS

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(false)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public bool DebugMode
        {
            // Also switched on per request by the debug_mode=Y parameter inside
            // RenderIncludeScripts, which adds a visible banner and a client debug flag.
            get { return Debug_mode; }
            set { Debug_mode = value; }
        }

        private bool Debug_mode;

        private bool _OnlyOnOfSelector;

        /// <summary>
        /// When true, RenderSwitch wraps the Text/HTML radio pair in a hidden div and leaves only
        /// the visual-editor checkbox visible.
        /// </summary>
        public bool OnlyOnOfSelector
        {
            get { return _OnlyOnOfSelector; }
            set { _OnlyOnOfSelector = value; }
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool LimitCodeAccess
        {
            get { return _limitCodeAccess; }
            set { _limitCodeAccess = value; }
        }

        /// <summary>
        /// Fixed at true, so RenderSkeleton writes either the textarea or the hidden input for
        /// every instance.
        /// </summary>
        public bool FromTextArea
        {
            get { return true; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool FullScreen
        {
            get { return _fullscreen; }
            set { _fullscreen = value; }
        }

        /// <summary>
        /// Chooses which radio starts checked and, together with UseHTMLEditor, whether the
        /// textarea starts hidden and whether the editor is created on page ready.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public StartModeType StartMode
        {
            get { return _startmode; }
            set { _startmode = value; }
        }

        /// <summary>
        /// Without the selector no switch UI is written, the content goes into a hidden input, and
        /// the visual editor is always created on page ready.
        /// </summary>
        private bool _startModeSelector;
        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool StartModeSelector
        {
            get { return _startModeSelector; }
            set { _startModeSelector = value; }
        }

        /// <summary>
        /// Set from the posted checkbox in LoadPostData: true only when its value is "on".
        /// </summary>
        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool UseHTMLEditor
        {
            get { return _useHTMLEditor; }
            set { _useHTMLEditor = value; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public string PostbackUrl
        {
            get { return _postbackUrl; }
            set { _postbackUrl = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public Collection<BXWebEditorBar> Taskbars
        {
            get { return _taskbars; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [PersistenceMode(PersistenceMode.InnerProperty)]
        public Collection<BXWebEditorBar> Toolbars
        {
            get { return _toolbars; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public bool WithoutCode
        {
            get { return _bWithoutCode; }
            set { _bWithoutCode = value; }
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool UseOnlyDefinedStyles
        {
            get { return _bUseOnlyDefinedStyles; }
            set { _bUseOnlyDefinedStyles = value; }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [PersistenceMode(PersistenceMode.Attribute)]
        public string TemplateId
        {
            get
            {
                // A null id becomes an empty string, so format calls and comparisons never see
                // null; OnPreRender replaces it whenever Path is set.
                if (_templateId == null)
                {
                    _templateId = "";
                }
                return _templateId;
            }
            set { _templateId = value; }
        }

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public string Site
        {
            get
            {
                // A null or empty site is replaced with "default" and stored, so later reads
                // return the same value.
                if (string.IsNullOrEmpty(_site))
                {
                    _site = "default";
                }
                return _site;
            }
            set { _site = value; }
        }

        public string Lang
        {
            get { return BXLoc.CurrentLocale; }
        }

        /// <summary>
        /// PostbackContentLoaded fires on every postback through RaisePostDataChangedEvent;
        /// ButtonClick fires from HandleEvent when a "button" key is present;
        /// IncludeWebEditorScript lets handlers write extra includes to the same writer after the
        /// built-in ones.
        /// </summary>
        public event EventHandler PostbackContentLoaded;
        public event CommandEventHandler ButtonClick;
        public event EventHandler<IncludeWebEditorScriptArgs> IncludeWebEditorScript;

        public string Content
        {
            get { return _content; }
            set { _content = value; }
        }

        public bool AutoLoadContent
        {
            get { return autoLoadContent; }
            set { autoLoadContent = value; }
        }

        /// <summary>
        /// Enables extension-based ContentType detection in OnPreRender and the MasterPageFile
        /// header check in LoadContent.
        /// </summary>
        [DefaultValue(true)]
        [Category("Behavior")]
        public bool AutoDetectContent
        {
            get { return autoCalculateContent; }
            set { autoCalculateContent = value; }
        }

        /// <summary>
        /// Set in OnPreRender when compiling the .aspx at Path as a public page throws.
        /// </summary>
        private bool autoCalcErrorTestingAA = false;
        public bool AutoDetectCalcErrorTestingAA
        {
            get { return autoCalculateContent; }
        }

        /// <summary>
        /// Defaults to Text; its enum name is written to the client as BXContentType, and detection
        /// in OnPreRender and LoadContent can change it.
        /// </summary>
        private VEMode _contentType = VEMode.Text;
        public VEMode ContentType
        {
            get { return _contentType; }
            set { _contentType = value; }
        }

        protected StartModeType _startmode;

        public bool EnableTaskBars
        {
            get { return _enableTaskBars; }
            set { _enableTaskBars = value; }
        }


        #endregion

        #region GetJS()

        /// <summary>
        /// Static wrapper over a configuration option, so the main placeholder id is shared by
        /// every editor instance and is used both for 'defaultCPH' and for ordering placeholders in
        /// LoadContent.
        /// </summary>
        public static class Options
        {
            public static string MainContentPlaceholder
            {
                get { return BXConfigurationUtility.Options.MainContentPlaceholderID; }
                set { BXConfigurationUtility.Options.MainContentPlaceholderID = value; }
            }
        }

        #endregion

        /// <summary>
        /// Builds a JS array literal with single-quoted strings: templates (".default","General")
        /// and ("main","main") give "[{'value': '.default', 'name': 'General'}, {'value': 'main',
        /// 'name': 'main'}]". The separator is added only once the builder holds an entry, and an
        /// empty list gives "[]".
        /// </summary>
        protected virtual string GetTemplatesJSON()
        {
            var json = new StringBuilder();
            foreach (var bxWebEditorTemplate in Templates)
            {
                if (json.Length > 0)
                {
                    json.Append(", ");
                }
                json.AppendFormat("{{'value': '{0}', 'name': '{1}'}}", bxWebEditorTemplate.Value, bxWebEditorTemplate.Name);
            }
            return "[" + json + "]";
        }


        #region Render

        /// <summary>
        /// Stub written in design mode in place of the real editor, which needs a request, files
        /// and dialogs.
        /// </summary>
        protected virtual void RenderDesignStub(HtmlTextWriter writer)
        {
            writer.Write("<div align=\"center\" style=\"border:1px solid red;width:750px;height:500px;\" >");
            writer.WriteLine("<b>nordenex visual editor</b>");
            writer.WriteEndTag("div");
        }

        protected virtual void RenderIncludeScripts(HtmlTextWriter writer)
        {
            // The Context.Items flag limits the includes and global variables to one copy per
            // request, so several editors on a page share them; without an HttpContext nothing is
            // written.
            if (Context == null
                || Context.Items.Contains("BXWebEditor-scripts-loaded"))
                return;
            Context.Items.Add("BXWebEditor-scripts-loaded", "true");


            #region JS

            string prefix = "~/nordenex/controls/Main/editor/js/";

            // Script tags are written in this array order, so the browser runs the files in this
            // sequence; keep the order when adding a file.
            string[] files = new string[] { 
				"common.js",
				"editor.js",
				"editor_aspx.js",
				"parser.js",
				"bars.js", 
                "bars_ex.js",
				"controls.js",
				"table_operations.js",
				"toolbarbuttons.js",
				"parser_aspx.js"
			};

            #endregion
            #region CSS

            string[] styles = new string[] { 
				"editor.css"
			};

            #endregion CSS
            #region InlineJS

            // These globals are written before any include tag, so they already exist when the
            // included scripts run.
            writer.WriteLine("<script>");

            writer.WriteLine("var arBXTemplates = " + GetTemplatesJSON() + ";");
            writer.WriteLine("var BXSite = '" + Site + "';");
            writer.WriteLine("var BXLang = '" + Lang + "';");
            writer.WriteLine("var styleList_render_style = true;");
            writer.WriteLine("var BXContentType = '" + ContentType.ToString() + "';");
            writer.WriteLine("var limit_php_access = false;");
            // Client flag mirroring RunningUnderModalDialog.
            writer.WriteLine("window.lightMode = {0};", RunningUnderModalDialog ? "true" : "false");

            try
            {
                // Trailing slashes are trimmed so GetAPPPath("/x") does not yield a double slash:
                // "/site/" becomes "/site" and the root "/" becomes "". If the request is
                // unavailable the exception is swallowed and the APPPath line is not written.
                var appPath = Page.Request.ApplicationPath.Trim();
                while (appPath.EndsWith("/"))
                    appPath = appPath.Substring(0, appPath.Length - 1);
                writer.WriteLine("var APPPath = '" + BXJSUtility.Encode(appPath) + "';");
            }
            catch
            {
            }



            writer.WriteLine("function GetAPPPath(x) { return APPPath + x; }");


            writer.WriteLine("</script>");


            #endregion InlineJS

            #region MAIN_CHECK
            //- Text Editor Initialize
            try
            {
                // Both files must exist; otherwise the exception thrown here goes to the empty
                // catch below, which also skips the two tags and the debug handling in the same
                // block.
                if (!System.IO.File.Exists(Page.MapPath("~/nordenex/controls/Main/editor/BXWebEditor_js.aspx"))
                    || !System.IO.File.Exists(Page.MapPath("~/nordenex/js/main/BXPopupMenu.js")))
                    throw new InvalidOperationException("File does not exists ~/nordenex/js/main/BXPopupMenu.js");

                // The localized script URL carries the current locale and the file timestamp, so a
                // locale change or file edit gives a different URL.
                writer.WriteLine(
                    "<script type=\"text/javascript\" src=\""
                    + VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor/BXWebEditor_js.aspx")
                    + "?lang=" + BXLoc.CurrentLocale
                    + "&v=" + BXFile.GetFileTimestamp(Page.MapPath("~/nordenex/controls/Main/editor/BXWebEditor_js.aspx"))
                    + "\"></script>");

                writer.WriteLine(
                    "<script type=\"text/javascript\" src=\""
                    + VirtualPathUtility.ToAbsolute("~/nordenex/js/main/BXPopupMenu.js")
                    + "?v=" + BXFile.GetFileTimestamp(Page.MapPath("~/nordenex/js/main/BXPopupMenu.js"))
                    + "\"></script>");


                // The request parameter sets the instance field, so DebugMode stays true for the
                // rest of this request's use of the control.
                if (Page.Request.Params["debug_mode"] == "Y")
                {
                    Debug_mode = true;
                }


                if (DebugMode)
                {
                    writer.WriteLine(String.Format("<b>[Page='{0}': <br />BXWebControl ID='{1}']:<br/> debug_mode=true *** DEBUG MODE ***</b>", Page.AppRelativeVirtualPath, ClientID));
                    writer.WriteLine("<script>var debug_mode = true;</script>");
                }

            }
            catch
            {
            }
            // Each include has its own try, so a failure for one file drops only that tag and the
            // rest are still written.
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    var scriptUrl = VirtualPathUtility.ToAbsolute(prefix + files[i]);
                    writer.WriteLine("<script type=\"text/javascript\" src=\"" + scriptUrl + "?v=" + BXFile.GetFileTimestamp(Page.MapPath(scriptUrl)) + "\"></script>");
                }
                catch
                {
                }
            }
            // Written outside any try and without a timestamp query.
            writer.WriteLine("<script type=\"text/javascript\" src=\"" + VirtualPathUtility.ToAbsolute("~/nordenex/js/main/popup_menu_net.js") + "\"></script>");
            for (int i = 0; i < styles.Length; i++)
            {
                try
                {
                    var styleUrl = VirtualPathUtility.ToAbsolute(prefix + styles[i]);
                    writer.WriteLine("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + styleUrl + "?v=" + BXFile.GetFileTimestamp(Page.MapPath(styleUrl)) + "\"/>");
                }
                catch
                {
                }
            }
            // Raised after all built-in includes, so handler output follows them and can rely on
            // their globals.
            if (IncludeWebEditorScript != null)
            {
                IncludeWebEditorScript(this, new IncludeWebEditorScriptArgs(writer));
            }


            // Sends the OnIncludeHTMLEditorScript command with the current Page; the returned
            // command object is not used here.
            RunStartCommand();

            #endregion
        }

        #region IncludeWebEditorScriptArgs

        /// <summary>
        /// Carries the render writer to IncludeWebEditorScript handlers; the internal constructor
        /// lets only this assembly create it.
        /// </summary>
        public class IncludeWebEditorScriptArgs : EventArgs
        {
            private HtmlTextWriter writer;

            public HtmlTextWriter Writer
            {
                get { return writer; }
            }

            internal IncludeWebEditorScriptArgs(HtmlTextWriter writer)
            {
                this.writer = writer;
            }
        }

        #endregion

        protected virtual void RenderScriptAfterScriptsIncluded(HtmlTextWriter writer)
        {

            // relPath is the directory of Path. "~/docs/page.aspx" becomes "/docs/page.aspx" and
            // then "/docs"; an empty Path gives "/", which the second pattern leaves alone because
            // it needs at least one character after a slash; "page.aspx" has no slash and stays as
            // is.
            var relPath = Path;
            if (string.IsNullOrEmpty(relPath))
                relPath = "/";
            else
                relPath = Regex.Replace(relPath, "^~/", "/");
            relPath = Regex.Replace(relPath, "/[^/]+$", "");


            writer.WriteLine("<script>");
            writer.WriteLine(string.Format("var relPath=\"{0}\";", BXJSUtility.Encode(relPath)));
            // Per-instance map keyed by ID, with one true entry for each configured taskbar name.
            writer.WriteLine(string.Format("var ar_{0}_taskbars = [];", ID));

            foreach (var taskbar in Taskbars)
            {
                writer.Write(string.Format("ar_{0}_taskbars[\"{1}\"] = true;", ID, taskbar.Name));
            }
            writer.WriteLine();

            writer.WriteLine("</script>");
        }

        /// <summary>
        /// Each entry is appended with a leading ", ", and the final Substring(1) drops the first
        /// comma, giving "{ 'site': 'default', 'templateID': ...}". 'site' is always appended, so
        /// the builder is never empty when Substring runs.
        /// </summary>
        protected virtual string GetConfigContent()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat(", 'site': '{0}'", Site);

            builder.AppendFormat(", 'templateID': '{0}'", TemplateId);

            // 'TEMPLATE' is added only when GetConfigTemplateInfo finds a template whose value
            // matches TemplateId.
            var tplInfo = GetConfigTemplateInfo();
            if (!string.IsNullOrEmpty(tplInfo))
            {
                builder.AppendFormat(", 'TEMPLATE': {0}", tplInfo);
            }

            builder.AppendFormat(", 'bUseOnlyDefinedStyles': {0}", UseOnlyDefinedStyles ? "true" : "false");


            builder.AppendFormat(", 'bWithoutPHP': {0}", _bWithoutCode ? "true" : "false");

            // 'customToolbars' appears only when toolbars were declared, while 'arToolbars' is
            // always written, as "[]" when there are none.
            if (Toolbars.Count > 0)
            {
                builder.Append(", 'customToolbars': true");
            }
            builder.AppendFormat(", 'arToolbars': {0}", GetConfigContentToolbars());

            builder.AppendFormat(", 'arTaskbars': {0}", GetConfigContentTaskbars());

            // PostbackUrl and Path go through BXJSUtility.Encode because they are placed inside
            // single-quoted JS strings.
            builder.AppendFormat(", 'sBackUrl': '{0}'", BXJSUtility.Encode(PostbackUrl));

            builder.AppendFormat(", 'path': '{0}'", BXJSUtility.Encode(Path));

            // These keys are fixed values that do not depend on control properties.
            builder.AppendFormat(", 'limit_php_access': {0}", "false");
            builder.AppendFormat(", 'use_advanced_php_parser': '{0}'", "N");
            builder.AppendFormat(", 'ar_entities': '{0}'", "umlya,greek,other");
            builder.AppendFormat(", 'spellCheckFirstClient': '{0}'", "Y");
            builder.AppendFormat(", 'usePspell': '{0}'", "N");
            builder.AppendFormat(", 'useCustomSpell': '{0}'", "N");
            // The boolean option is lowercased into the JS literal true or false.
            builder.AppendFormat(", 'renderComponents': {0}", BXConfigurationUtility.Options.RenderComponents.ToString().ToLower());
            // Width and height are written only when set, as the unit string (for example
            // "600px").
            if (!Width.IsEmpty)
            {
                builder.AppendFormat(", 'width': '{0}'", Width.ToString());
            }
            if (!Height.IsEmpty)
            {
                builder.AppendFormat(", 'height': '{0}'", Height.ToString());
            }

            builder.AppendFormat(", 'defaultCPH': '{0}'", BXJSUtility.Encode(Options.MainContentPlaceholder));

            if (hideToolbars != null && hideToolbars.Count > 0)
                builder.AppendFormat(", 'hideToolbars': {0}", BXJSUtility.BuildJSArray(hideToolbars));

            return "{" + builder.ToString().Substring(1) + "}";
        }

        /// <summary>
        /// The early "[]" return is needed because "".Substring(1) would throw
        /// ArgumentOutOfRangeException. Bars "standard" and "style" give "[ 'standard', 'style']".
        /// </summary>
        protected virtual string GetConfigContentToolbars()
        {
            if (Toolbars.Count == 0)
            {
                return "[]";
            }
            StringBuilder builder = new StringBuilder();
            foreach (BXWebEditorBar bar in Toolbars)
            {
                builder.AppendFormat(", '{0}'", bar.Name);
            }
            return "[" + builder.ToString().Substring(1) + "]";
        }

        /// <summary>
        /// Same construction as the toolbar list, applied to Taskbars, including the early return
        /// for an empty collection.
        /// </summary>
        protected virtual string GetConfigContentTaskbars()
        {
            if (Taskbars.Count == 0)
            {
                return "[]";
            }
            StringBuilder builder = new StringBuilder();
            foreach (BXWebEditorBar bar in Taskbars)
            {
                builder.AppendFormat(", '{0}'", bar.Name);
            }

            return "[" + builder.ToString().Substring(1) + "]";
        }

        /// <summary>
        /// Filled by LoadContent with the text of template_styles.css; GetConfigTemplateStyles
        /// joins all entries with no separator, and an empty list gives an empty string so 'STYLES'
        /// is omitted.
        /// </summary>
        List<string> templateStyles = new List<string>();
        protected virtual string GetConfigTemplateStyles()
        {
            if (templateStyles == null) { return string.Empty; }
            if (templateStyles.Count == 0) { return string.Empty; }

            return string.Concat(templateStyles.ToArray());
        }

        /// <summary>
        /// Finds the first template whose Value equals TemplateId exactly (case-sensitive); with no
        /// match it returns an empty string. Otherwise it builds "{ 'ID': 'main', 'NAME': 'main',
        /// 'STYLES': '...', 'CPH': [ 'a', 'b']}". STYLES appears only when styles were loaded, and
        /// CPH only once LoadContent has parsed placeholders.
        /// </summary>
        protected virtual string GetConfigTemplateInfo()
        {
            var info = new StringBuilder();

            BXWebEditorTemplate template = null;
            foreach (var bxWebEditorTemplate in Templates)
            {
                if (bxWebEditorTemplate.Value == TemplateId)
                {
                    template = bxWebEditorTemplate;
                    break;
                }
            }
            if (template != null)
            {
                info.Append("{");
                info.AppendFormat(" 'ID': '{0}'", template.Value);
                info.AppendFormat(", 'NAME': '{0}'", template.Name);

                var styles = GetConfigTemplateStyles();
                if (!string.IsNullOrEmpty(styles))
                {
                    info.AppendFormat(", 'STYLES': '{0}'", BXJSUtility.Encode(styles));
                }
                if (contentPlaceholders != null)
                {
                    info.Append(", 'CPH': [ ");
                    var count = 0;
                    foreach (var placeholder in contentPlaceholders)
                    {
                        if (count > 0)
                        {
                            info.Append(", ");
                        }
                        info.AppendFormat("'{0}'", placeholder);
                        count++;
                    }
                    info.Append("]");
                }

                info.Append("}");
            }

            return info.ToString();
        }

        #endregion Render

        #region InitSwitchNames

        /// <summary>
        /// For ID "ed1" this yields radio ids "ed1_TYPE_0" and "ed1_TYPE_1", a shared radio name
        /// "ed1_TYPE" (one group, so one posted value), and checkbox id and name "ed1usehtmledit".
        /// </summary>
        protected virtual void InitSwitchNames()
        {
            InitSwitchNames(ID);
        }

        protected virtual void InitSwitchNames(string iid)
        {
            ID_DT0 = string.Format("{0}_TYPE_0", iid);
            ID_DT1 = string.Format("{0}_TYPE_1", iid);
            NAME_DT0 = string.Format("{0}_TYPE", iid);
            NAME_DT1 = string.Format("{0}_TYPE", iid);
            ID_IHE = string.Format("{0}usehtmledit", iid);
        }

        #endregion

        /// <summary>
        /// Overridable step called by Render after the settings script and before the switch; it
        /// writes nothing here.
        /// </summary>
        protected virtual void RenderToolbarsInit(HtmlTextWriter writer)
        {
            foreach (BXWebEditorBar editorBar in Toolbars)
            {
            }

        }

        /// <summary>
        /// Writes the Text/HTML radios, the visual-editor checkbox and a per-ID JS function
        /// cl&lt;ID&gt; that moves the content between the textarea and the visual editor; nothing
        /// is written without StartModeSelector.
        /// </summary>
        protected virtual void RenderSwitch(HtmlTextWriter writer)
        {
            if (StartModeSelector)
            {
                // At most one radio is pre-checked, from StartMode; the checkbox reflects
                // UseHTMLEditor independently.
                string checkedText = StartMode == StartModeType.PlainText ? "checked=\"true\"" : "";
                string checkedHtml = StartMode == StartModeType.HTMLVisual ? "checked=\"true\"" : "";
                string checkedEditor = UseHTMLEditor ? "checked=\"true\"" : "";
                string switchFunction = string.Format("cl{0}", ID);

                writer.WriteLine("<font class=\"tablefieldtext\">");
                if (OnlyOnOfSelector)
                {
                    writer.WriteLine("<div style=\"display: none\">");
                }

                writer.WriteLine("<input id=\"{0}\" type=\"radio\" {1} value=\"text\" name=\"{2}\" onclick=\"{3}(this)\"/>",
                    ID_DT0, checkedText, NAME_DT0, switchFunction);
                writer.WriteLine("<label for=\"{0}\">Text</label>",
                    ID_DT0);
                writer.WriteLine("<input id=\"{0}\" type=\"radio\" {1}  value=\"html\" name=\"{2}\" onclick=\"{3}(this)\"/>",
                    ID_DT1, checkedHtml, NAME_DT1, switchFunction);
                writer.WriteLine("<label for=\"{0}\">HTML</label>",
                    ID_DT1);

                if (OnlyOnOfSelector)
                {
                    writer.WriteLine("</div>");
                }
                // Clicking the checkbox runs the switch function and also stores the choice as a
                // cookie named htmled with Y or N.
                writer.WriteLine("<input id=\"{0}\" type=\"checkbox\" {1} onclick=\"{2}(this);document.cookie='htmled='+(this.checked?'Y':'N')+'; expires=Fri, 31 Dec 2019 23:59:59 GMT;';\" name=\"{0}\"/>",
                    ID_IHE, checkedEditor, switchFunction);

                writer.WriteLine("<label for=\"{0}\">{1}</label>",
                    ID_IHE, HttpUtility.HtmlEncode(BXLoc.GetModuleMessage("main", "WebEditor.UseVisualEditor")));
                writer.WriteLine("</font>");
                writer.WriteLine("<script>");


                writer.WriteLine("function {0}(ob)", switchFunction);
                writer.WriteLine("{");
                writer.WriteLine("var el = BX('bxed_{0}');", ID);
                writer.WriteLine("var r1 = BX('{0}');", ID_DT0);
                // bEd: radios exist, Text is not selected and the checkbox is on; bEd_2: no radios
                // were found and the checkbox is on. Either one means the visual editor should be
                // showing.
                writer.WriteLine("var bEd = (r1 && !r1.checked && BX('{0}').checked);", ID_IHE);
                writer.WriteLine("var bEd_2 = BX('{0}').checked && (r1==null);", ID_IHE);
                writer.WriteLine();
                // Switching to visual mode happens only while the textarea is still visible, and
                // switching back only while it is hidden, so repeated clicks in the same state do
                // nothing.
                writer.WriteLine("if((bEd || bEd_2) && el.style.display != 'none')");
                writer.WriteLine("{");
                // The callback loads the textarea value (after PreparseHeaders) into the editor
                // and shows it; on first use a new BXHTMLEditor is created with this callback, and
                // later switches reuse the object stored on the textarea.
                writer.WriteLine("_start_ = function(pMainObj)");
                writer.WriteLine("{");
                writer.WriteLine("pMainObj.OnEvent('ClearResourcesBeforeChangeView');");
                writer.WriteLine("var sContent = pMainObj.PreparseHeaders(el.value);");
                writer.WriteLine("pMainObj.SetContent(sContent);");
                writer.WriteLine("pMainObj.Show(true);");
                writer.WriteLine("pMainObj.LoadContent();");
                writer.WriteLine("}");
                writer.WriteLine();
                writer.WriteLine("el.style.display = 'none';");
                writer.WriteLine("if(!el.pMainObj)");
                writer.WriteLine("el.pMainObj = new BXHTMLEditor('{0}', _start_)", ID);
                writer.WriteLine("else");
                writer.WriteLine("_start_(el.pMainObj);");
                writer.WriteLine();
                writer.WriteLine("}");
                writer.WriteLine("else if(!(bEd || bEd_2) && el.style.display=='none')");
                writer.WriteLine("{");
                // Going back to text, the editor is hidden and asked to save its content before
                // the textarea reappears.
                writer.WriteLine("el.pMainObj.Show(false);");
                writer.WriteLine("el.pMainObj.SaveContent(true); ");
                writer.WriteLine("el.pMainObj.OnEvent('ClearResourcesBeforeChangeView');");
                writer.WriteLine("el.style.display = 'inline';");
                writer.WriteLine("}");
                writer.WriteLine("}");

                // Runs the switch once shortly after load with no argument, so the initial view
                // matches the rendered radio and checkbox state.
                writer.WriteLine("setTimeout({0}, 50);", switchFunction);

                writer.WriteLine("</script>");
            }
        }

        /// <summary>
        /// Reads per-instance options stored under the control ID as module name, with ID-suffixed
        /// keys, into a client SETTINGS[ID] object. For the two flags, any stored value other than
        /// "N" becomes true.
        /// </summary>
        protected virtual void RenderJSSettings(HtmlTextWriter writer)
        {
            writer.WriteLine("<script>");

            var iid = ID;

            string optionVal = BXOptionManager.GetOptionString(iid, "show_tooltips" + iid, "Y");
            writer.WriteLine("if (!window.SETTINGS)");
            writer.WriteLine("SETTINGS = {};");
            writer.WriteLine("SETTINGS['" + iid + "'] = {};");
            writer.WriteLine("SETTINGS['" + iid + "'].showTooltips4Components = " + (optionVal == "N" ? "false" : "true") + ";");

            optionVal = BXOptionManager.GetOptionString(iid, "visual_effects" + iid, "Y");
            writer.WriteLine("SETTINGS['" + iid + "'].visualEffects = " + (optionVal == "N" ? "false" : "true") + ";");

            #region Toolbar

            // The stored toolbar layout is a "||"-separated list of
            // "name:visible,docked,position". "style:true,false,[10,20]" yields {show: true,
            // docked: false, position: [10,20]}; position is everything after the second comma.
            // Values are written unquoted, so they must already be JS literals, and an entry
            // missing any part is skipped.
            optionVal = BXOptionManager.GetOptionString(iid, "toolbar_settings_" + iid, string.Empty);
            if (!string.IsNullOrEmpty(optionVal))
            {
                writer.WriteLine("SETTINGS['" + iid + "'].arToolbarSettings = {};");
                // RemoveEmptyEntries drops empty segments, such as one produced by a trailing
                // "||".
                string[] toks = optionVal.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                if (toks != null)
                {
                    for (int i = 0; i < toks.Length; i++)
                    {
                        string rest = toks[i];
                        int idx = rest.IndexOf(":");
                        if (idx != -1)
                        {
                            string toolbarName = rest.Substring(0, idx);
                            rest = rest.Substring(idx + 1);
                            idx = rest.IndexOf(",");
                            if (idx != -1)
                            {
                                string visible = rest.Substring(0, idx);
                                rest = rest.Substring(idx + 1);
                                idx = rest.IndexOf(",");
                                if (idx != -1)
                                {
                                    string docked = rest.Substring(0, idx);
                                    rest = rest.Substring(idx + 1);
                                    if (!string.IsNullOrEmpty(toolbarName)
                                        && !string.IsNullOrEmpty(visible)
                                        && !string.IsNullOrEmpty(docked)
                                        && !string.IsNullOrEmpty(rest))
                                    {
                                        writer.WriteLine(string.Format("SETTINGS['" + iid + "'].arToolbarSettings[\"{0}\"] = {{show: {1}, docked: {2}, position: {3}}};",
                                            toolbarName, visible, docked, rest));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // An empty option writes false instead of an object.
                writer.WriteLine("SETTINGS['" + iid + "'].arToolbarSettings = false;");
            }

            #endregion

            #region Taskbar

            // Each entry of the parsed bag must itself be a BXParamsBag with show and active
            // flags. If parsing or a cast throws, the catch assigns false after any lines already
            // written, and that later assignment replaces the partly filled object.
            writer.WriteLine("SETTINGS['" + iid + "'].arTaskbarSettings = {};");

            optionVal = BXOptionManager.GetOptionString(iid, "taskbar_settings_" + iid, string.Empty);
            try
            {
                BXParamsBag<object> allSettings = BXParamsBag<object>.FromString(optionVal);
                foreach (KeyValuePair<string, object> kvp in allSettings)
                {
                    BXParamsBag<object> barSettings = (BXParamsBag<object>)kvp.Value;
                    writer.WriteLine("SETTINGS['{0}'].arTaskbarSettings['{1}'] = {{show: {2}, active: {3}}};",
                        iid, kvp.Key, barSettings.GetBool("show") ? "true" : "false", barSettings.GetBool("active") ? "true" : "false");
                }
            }
            catch
            {
                writer.WriteLine("SETTINGS['" + iid + "'].arTaskbarSettings = false;");
            }

            #endregion
            #region Taskbar

            // Same pattern for taskbar sets, with a show flag and an integer size per set; a
            // failure again ends with the object set to false.
            writer.WriteLine("SETTINGS['" + iid + "'].arTBSetsSettings = {};");

            optionVal = BXOptionManager.GetOptionString(iid, "taskbarset_settings_" + iid, string.Empty);
            try
            {
                BXParamsBag<object> allSettings = BXParamsBag<object>.FromString(optionVal);
                foreach (KeyValuePair<string, object> kvp in allSettings)
                {
                    BXParamsBag<object> barSettings = (BXParamsBag<object>)kvp.Value;
                    writer.WriteLine("SETTINGS['{0}'].arTBSetsSettings['{1}'] = {{show: {2}, size: {3}}};",
                        iid, kvp.Key, barSettings.GetBool("show") ? "true" : "false", barSettings.GetInt("size"));
                }
            }
            catch
            {
                writer.WriteLine("SETTINGS['" + iid + "'].arTBSetsSettings = false;");
            }

            #endregion

            writer.WriteLine("</script>");
        }




        /// <summary>
        /// Runs right after the skeleton markup so the _object container already exists. When r1 is
        /// missing, "r1 &amp;&amp; ..." is null, bEd becomes true and the container stays visible;
        /// it is hidden only when the radios exist and text mode is selected or the checkbox is
        /// off.
        /// </summary>
        protected virtual void RenderStartModeInitializer(HtmlTextWriter writer)
        {
            if (StartModeSelector)
            {
                writer.WriteLine("<script>");
                writer.WriteLine(string.Format("var el = BX(\"bxed_{0}\");", ID));
                writer.WriteLine(string.Format("var r1 = BX(\"{0}\");", ID_DT0));
                writer.WriteLine(string.Format("var bEd = (r1 && !r1.checked && BX(\"{0}usehtmledit\").checked);", ID));
                writer.WriteLine("bEd = (bEd==null) ? true : bEd;");
                writer.WriteLine("if (!bEd)");
                writer.WriteLine(string.Format("BX(\"{0}_object\").style.display = \"none\";", ID));
                writer.WriteLine("</script>");
            }
        }

        /// <summary>
        /// Lays out the editor frame with ID-prefixed cells: toolbar set 0 across the top, toolbar
        /// set 1 on the left, the editing cell, taskbar set 2 on the right, taskbar set 3 below,
        /// and a tabs row at the bottom. It then writes the config both as an HTML-encoded hidden
        /// input and as a JS variable.
        /// </summary>
        protected virtual void RenderSkeleton(HtmlTextWriter writer)
        {
            StringBuilder builder = new StringBuilder();
            {
                builder.AppendFormat("<div id=\"{0}_object\" class=\"bxedmain-cont\" >\n", ID).AppendLine();
                builder.AppendFormat("<table id=\"{0}_pFrame\" class=\"bxedmainframe dim100x100\" style=\"display:none;\">", ID).AppendLine();
                builder.AppendFormat("<tr style=\"height: 1%;\"><td id=\"{0}_toolBarSet0\" colspan=\"2\" style=\"width: 100%; display: none; border-bottom: 1px solid #808080 !important;\"></td></tr>", ID).AppendLine();
                builder.AppendFormat("<tr><td id=\"{0}_toolBarSet1\" style=\"width:0%; display: none; border-right: 1px solid #808080 !important;\"></td>", ID).AppendLine();
                builder.AppendFormat("<td vAlign=\"top\" style=\"width: 4000px; padding: 0!important;\">");
                builder.AppendFormat("<table class=\"dim100x100\"><tr><td class=\"bx-ceditor\" id=\"{0}_cEditor\"></td>", ID);

                builder.AppendFormat("<td id=\"{0}_taskBarSet2\" class=\"bxedtaskbarset\" style=\"width:0%; display: none;\">", ID).AppendLine();

                builder.AppendFormat("<table><tr><td class=\"bx-move-col-v\" rowSpan=\"3\"><img src=\"" + VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor/js/images/htmledit2/1.gif") + "\" /></td><td style=\"height:26px;\"></td></tr><tr><td style=\"vertical-align: top;\"></td></tr><tr><td class=\"bx-taskbar-tabs\"></td></tr></table>");


                builder.AppendFormat("</td></tr>");

                builder.AppendFormat("<tr style=\"height:0%; display: none;\"><td id=\"{0}_taskBarSet3\" colspan=\"2\">", ID).AppendLine();

                builder.AppendFormat("<table><tr><td class=\"bx-move-col-h\"><img src=\"" + VirtualPathUtility.ToAbsolute("~/nordenex/controls/Main/editor/js/images/htmledit2/1.gif") + "\" /></td></tr><tr><td style=\"height:26px;\"></td></tr><tr><td style=\"vertical-align: top; background: #F4F4F4 none !important;\"></td></tr><tr><td class=\"bx-taskbar-tabs\"></td></tr></table>");

                builder.AppendFormat("</td></tr>");

                builder.AppendFormat("</table></td></tr>");

                builder.AppendFormat("<tr id=\"bx-css-tt\"><td id=\"{0}_taskBarTabs\" colspan=\"2\" class=\"tasktabcell\"></td></tr>", ID).AppendLine();
                builder.AppendFormat("</table>");
                // The hidden input carries the same config object as the ar_<ID>_config variable
                // below, HTML-encoded so the quotes survive inside the value attribute.
                builder.AppendFormat("<input type=\"hidden\" id=\"{0}_config\" value=\"{1}\">", ID, HttpUtility.HtmlEncode(GetConfigContent())).AppendLine();

                builder.AppendFormat("</div>");
                {
                    writer.WriteLine(builder.ToString());
                }
            }

            RenderStartModeInitializer(writer);

            #region TextArea

            if (FromTextArea)
            {
                // The textarea starts hidden when the visual editor is both enabled and the start
                // mode, so the editor replaces it on load.
                string textareaDisplay = UseHTMLEditor && StartMode == StartModeType.HTMLVisual ? "display:none;" : "";
                string style = string.Empty;
                if (!Width.IsEmpty)
                {
                    style += "width:" + Width.ToString() + ";";
                }
                if (!Height.IsEmpty)
                {
                    style += "height:" + Height.ToString() + ";";
                }
                if (StartModeSelector)
                {
                    // The field name is the control ID, which LoadPostData reads as the posted
                    // content key; Content was HTML-encoded earlier in Render, so markup in the
                    // file appears as text here.
                    writer.WriteLine("<textarea id=\"bxed_{0}\" class=\"typearea\" wrap=\"virtual\" name=\"{0}\" style=\"{1}{3}\">{2}</textarea>", ID, style, Content, textareaDisplay);
                }
                else
                {
                    writer.WriteLine(string.Format("<input type=\"hidden\" name=\"{0}\" id=\"bxed_{0}\" value=\"{1}\">", ID, Content));
                }
            }

            #endregion

            #region JS
            // The event-forwarding functions are written before the config script that creates the
            // editor.
            SetEditorEventHandlers(writer);

            writer.WriteLine("<script>");
            writer.WriteLine("window.bDotNet = true;");
            writer.WriteLine("window.ar_{0}_toolbars = false;", ID);
            writer.WriteLine("var ar_{0}_config = ({1});", ID, GetConfigContent());

            // Written inside the same script element, so the prototype override is defined before
            // any editor is created on page ready.
            WriteDialogsInitializationScript(writer);

            // Relies on the dialog collection created in OnInit having a "file" entry.
            writer.WriteLine("window._fileDialog = {JSName:'" + dialogs["file"].JSName + "', ExtraJSName:'" + dialogs["file"].ExtraJSName + "'};");

            writer.WriteLine("</script>");

            #endregion

            RenderJSSettings(writer);

            #region JS2

            // For an invisible control ASP.NET does not call Render, so this check only matters to
            // overrides that call RenderSkeleton directly.
            if (Visible)
            {
                // Creates the editor on page ready when there is no selector, or when the selector
                // starts in visual mode with the editor enabled.
                if (!StartModeSelector || (UseHTMLEditor && StartMode == StartModeType.HTMLVisual))
                {
                    writer.WriteLine("<script>");
                    writer.WriteLine("BX.ready(function(){BX.showWait();");
                    writer.WriteLine("BX(\"bxed_{0}\").pMainObj = new BXHTMLEditor(\"{0}\");", ID);
                    writer.WriteLine("});</script>");
                }
            }

            #endregion
        }

        /// <summary>
        /// Builds a JS if/else-if chain over the dialog types: types "file" and "image" give "if
        /// (command == 'file') {...}" followed by "else if (command == 'image') {...}". It assigns
        /// to the shared BXHTMLEditor prototype, so with several editors on a page the last one
        /// rendered defines the handler.
        /// </summary>
        private void WriteDialogsInitializationScript(HtmlTextWriter writer)
        {
            if (DesignMode)
                return;

            writer.WriteLine("BXHTMLEditor.prototype.ProcessDialogCommand = function(command, obj)", ID);
            writer.WriteLine("{");
            writer.Indent++;

            bool isFirst = true;
            foreach (string dialogType in dialogs.DialogTypes)
            {
                if (!isFirst)
                    writer.Write("else ");
                else
                    isFirst = false;
                writer.WriteLine("if (command == '{0}') {{{1}}}", dialogType, dialogs.CallDialogScript(dialogType));
            }

            writer.WriteLine("};");
        }

        /// <summary>
        /// Per-ID global functions that forward browser events to GLOBAL_pMainObj[ID]; the submit
        /// handler swallows errors so a missing editor object does not block form submission.
        /// </summary>
        protected virtual void SetEditorEventHandlers(HtmlTextWriter writer)
        {
            writer.WriteLine("<script>");
            writer.WriteLine(string.Format("function onContextMenu_{0}(e){{GLOBAL_pMainObj['{0}'].OnContextMenu(e);}}", ID));
            writer.WriteLine(string.Format("function onClick_{0}(e){{GLOBAL_pMainObj['{0}'].OnClick(e);}}", ID));
            writer.WriteLine(string.Format("function onDblClick_{0}(e){{GLOBAL_pMainObj['{0}'].OnDblClick(e);}}", ID));
            writer.WriteLine(string.Format("function onMouseUp_{0}(e){{GLOBAL_pMainObj['{0}'].OnMouseUp(e);}}", ID));
            writer.WriteLine(string.Format("function onDragDrop_{0}(e){{GLOBAL_pMainObj['{0}'].OnDragDrop(e);}}", ID));
            writer.WriteLine(string.Format("function onKeyPress_{0}(e){{GLOBAL_pMainObj['{0}'].OnKeyPress(e);}}", ID));
            writer.WriteLine(string.Format("function onKeyDown_{0}(e){{GLOBAL_pMainObj['{0}'].OnKeyDown(e);}}", ID));
            writer.WriteLine(string.Format("function onPaste_{0}(e){{GLOBAL_pMainObj['{0}'].OnPaste(e);}}", ID));
            writer.WriteLine(string.Format("function OnSubmit_{0}(e){{try{{GLOBAL_pMainObj['{0}'].onSubmit(e);}}catch(e){{}}}}", ID));
            writer.WriteLine(string.Format("function OnDispatcherEvent_pDocument_{0}(e){{pBXEventDispatcher.OnEvent(GLOBAL_pMainObj['{0}'].pDocument, e);}}", ID));
            writer.WriteLine(string.Format("function OnDispatcherEvent_pEditorDocument_{0}(e){{pBXEventDispatcher.OnEvent(GLOBAL_pMainObj['{0}'].pEditorDocument, e);}}", ID));
            writer.WriteLine("</script>");
        }

        protected override void OnInit(EventArgs e)
        {
            // The dialog collection is added as a child control so it takes part in the page
            // lifecycle and Render can draw it. The collection built with the modal settings is
            // the one kept, so those settings must be assigned before OnInit.
            if (!DesignMode)
            {
                dialogs = new BXWebEditorDialogCollection();
                dialogs = new BXWebEditorDialogCollection(RunningUnderModalDialog, EnableChildDialogsSelfdestrurctionOnModalDialogClose);
                dialogs.ID = "dialogs";
                Controls.Add(dialogs);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Path is taken from the "path" request parameter only when no Path was assigned; the
            // template list is then rebuilt from the site templates.
            base.OnLoad(e);
            if (DesignMode)
            {
                return;
            }

            if (string.IsNullOrEmpty(Path))
            {
                if (!string.IsNullOrEmpty(Page.Request.Params["path"]))
                {
                    Path = Page.Request.Params["path"];
                }
            }
            LoadTemplatesDef();
        }

        #region wnd

        /// <summary>
        /// Written to the client as window.lightMode and passed to the dialog collection in OnInit.
        /// </summary>
        protected bool mRunningUnderModalDialog;

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool RunningUnderModalDialog
        {
            get { return mRunningUnderModalDialog; }
            set { mRunningUnderModalDialog = value; }
        }

        protected bool mEnableChildDialogsSelfdestrurctionOnModalDialogClose;

        [PersistenceMode(PersistenceMode.Attribute)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public bool EnableChildDialogsSelfdestrurctionOnModalDialogClose
        {
            get { return mEnableChildDialogsSelfdestrurctionOnModalDialogClose; }
            set { mEnableChildDialogsSelfdestrurctionOnModalDialogClose = value; }
        }

        /// <summary>
        /// Points the page's AppRelativeVirtualPath at the edited file and keeps the original for
        /// UninstallExecutionContext; any failure is swallowed and leaves the page path unchanged.
        /// </summary>
        protected virtual void InstallExecutionContext()
        {
            if (!string.IsNullOrEmpty(Path))
            {
                try
                {
                    _unemulateAPPRVP = Page.AppRelativeVirtualPath;
                    Page.AppRelativeVirtualPath = Path;
                }
                catch
                {
                }
            }
        }

        protected virtual void UninstallExecutionContext()
        {
            // Restores only when a path was saved and then clears it, so a second call does
            // nothing.
            if (!string.IsNullOrEmpty(_unemulateAPPRVP))
            {
                try
                {
                    Page.AppRelativeVirtualPath = _unemulateAPPRVP;
                    _unemulateAPPRVP = string.Empty;
                }
                catch
                {
                }
            }
        }

        #endregion

        #region AspxHandling

        /// <summary>
        /// Called from OnPreRender only when Path is set. It reads the file unless posted content
        /// is already present, may promote AspxAlone to MasterContent, and for MasterContent
        /// resolves the master path, its placeholders and the stylesheet next to it. Any exception
        /// is logged and swallowed, leaving whatever state was set before it.
        /// </summary>
        protected virtual void LoadContent()
        {
            try
            {
                if (AutoLoadContent)
                {
                    // A null ContentEncoding falls back to the configured default encoding.
                    var enc = _encoding ?? BXConfigurationUtility.DefaultEncoding;
                    _content = BXSecureIO.FileReadAllText(Path, enc);
                }

                if (_content != null && ContentType == VEMode.AspxAlone)
                {
                    if (AutoDetectContent)
                    {
                        // Only the first 512 characters are checked, and Math.Min keeps Substring
                        // in range for shorter files; a page starting with "<%@ Page
                        // MasterPageFile=\"~/a.master\" %>" becomes MasterContent.
                        if (_content != null
                            && _content.Substring(0, Math.Min(512, _content.Length)).IndexOf("MasterPageFile=") > -1)
                        {
                            ContentType = VEMode.MasterContent;
                        }
                    }
                }


                // A second promotion path: an AspxAlone page whose text contains content
                // placeholders is also treated as MasterContent.
                if (ContentType == VEMode.AspxAlone && AutoDetectCalcErrorTestingAA)
                {
                    var placeholderIds = BXParser.ParseContentPlaceHoldersID(_content);
                    if (placeholderIds != null && placeholderIds.Count > 0)
                    {
                        ContentType = VEMode.MasterContent;
                    }
                }


                string tplName = null;
                string tplSource = null;

                // The Page directive attributes are parsed for every content type but used only in
                // the MasterContent branch below.
                var headerElements = BXParser.ParseSpecifiedHeader("Page", _content);

                // try detect master
                if (ContentType == VEMode.MasterContent)
                {
                    // An empty template id is replaced by ".default" before the site template path
                    // is looked up.
                    if (string.IsNullOrEmpty(TemplateId))
                    {
                        TemplateId = ".default";
                    }
                    tplName = BXSite.GetTemplatePath(TemplateId);

                    // When the page compiled as a public page in OnPreRender, the site template
                    // path is kept; otherwise a MasterPageFile attribute in the page header takes
                    // precedence.
                    if (!byPublicPage)
                    {
                        if (headerElements.ContainsKey("MasterPageFile"))
                            tplName = headerElements["MasterPageFile"];
                    }

                    if (!string.IsNullOrEmpty(tplName))
                    {
                        tplSource = BXSecureIO.FileReadAllText(tplName);

                        string mainPlaceholder = Options.MainContentPlaceholder;
                        contentPlaceholders = BXParser.ParseContentPlaceHolders(tplSource);
                        // The main placeholder sorts first and the rest sort case-insensitively.
                        // With main "bxcontent", ["Header","bxcontent","aside"] becomes
                        // ["bxcontent","aside","Header"]. Names that compare equal return 0 before
                        // the main check, so the ordering stays consistent.
                        contentPlaceholders.Sort(delegate(string a, string b)
                        {
                            int result = string.Compare(a, b, true);
                            if (result == 0)
                                return 0;
                            if (string.Equals(a, mainPlaceholder, StringComparison.InvariantCultureIgnoreCase))
                                return -1;
                            else if (string.Equals(b, mainPlaceholder, StringComparison.InvariantCultureIgnoreCase))
                                return 1;
                            return result;
                        });

                        if (!string.IsNullOrEmpty(tplName))
                        {
                            // The stylesheet is looked for in the master's folder:
                            // "~/tpl/main/site.master" becomes "~/tpl/main/template_styles.css". A
                            // non-empty file is added to templateStyles for the config's STYLES
                            // entry.
                            var path = tplName;
                            int lastSlash = !string.IsNullOrEmpty(path) ? path.LastIndexOf('/') : -1;
                            if (lastSlash >= 0)
                            {
                                path = path.Remove(lastSlash);
                            }
                            path += (!path.EndsWith("/") ? "/" : null) + "template_styles.css";
                            if (BXSecureIO.FileExists(path))
                            {
                                string content = BXSecureIO.FileReadAllText(path);
                                if (!string.IsNullOrEmpty(content))
                                {
                                    templateStyles.Add(content);
                                }
                            }
                        }
                    }
                }

                _masterPath = tplName;
            }
            catch (Exception err)
            {
                BXLogService.Error("VE: failed Load Content processing.\r\n" + BXLogService.ExceptionResponseText(err));
            }
        }

        private bool isMasterPage
        {
            get { return ContentType == VEMode.MasterPage; }
        }

        /// <summary>
        /// Replaces the list with the site's templates, using each name as both value and display
        /// name and skipping names already present case-insensitively, so
        /// [".default","Main","main"] yields ".default" and "Main". If the site returns null, the
        /// list stays empty and GetTemplatesJSON writes "[]".
        /// </summary>
        protected virtual void LoadTemplatesDef()
        {
            Templates.Clear();

            string[] templates = BXSite.GetTemplateList();
            if (templates != null)
            {
                for (int i = 0; i < templates.Length; i++)
                {
                    int j;
                    for (j = 0; j < Templates.Count; j++)
                    {
                        if (Templates[j].Value.Equals(templates[i], StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                    }
                    // After the inner search, j equals Count only when no existing entry matched.
                    if (j >= Templates.Count || !Templates[j].Value.Equals(templates[i], StringComparison.OrdinalIgnoreCase))
                    {
                        BXWebEditorTemplate template = new BXWebEditorTemplate(templates[i], templates[i]);
                        Templates.Add(template);
                    }
                }
            }
        }

        protected virtual BXCommand RunStartCommand()
        {
            // Sends the OnIncludeHTMLEditorScript command carrying the current Page to whatever
            // subscribes to it.
            return new BXCommand("OnIncludeHTMLEditorScript")
                .AddP("Page", Page)
                .Send(this);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            if (DesignMode)
            {
                return;
            }

            if (Page != null)
            {
                // The content field is named by ID rather than UniqueID, so this registration is
                // what makes ASP.NET call LoadPostData on the next postback.
                Page.RegisterRequiresPostBack(this);
            }

            BXPage.Scripts.RequireCore(Page, new[] { "ajax", "window" });

            // The switch names are computed here so RenderSwitch and RenderSkeleton use the
            // current ID.
            InitSwitchNames();

            if (!string.IsNullOrEmpty(Path))
            {
                // Site comes from Path and the request host when it can be resolved; the template
                // is looked up through the resolved site, or through the host when no site was
                // found.
                var currentSite = BXSite.GetCurrentSite(Path, Page.Request.Url.Host);
                if (currentSite != null)
                {
                    Site = currentSite.Id;
                }
                TemplateId = (currentSite != null) ? BXSite.GetTemplate(Path, currentSite, HttpContext.Current) : BXSite.GetTemplate(Path, Page.Request.Url.Host, HttpContext.Current);

                if (AutoDetectContent)
                {
                    // .master gives MasterPage and .ascx gives Control. An .aspx starts as
                    // AspxAlone and becomes MasterContent if it compiles as a BXPublicPage; if
                    // compiling throws, the error flag is set. Any other extension leaves
                    // ContentType unchanged.
                    if (Path.EndsWith(".master", StringComparison.InvariantCultureIgnoreCase))
                        ContentType = VEMode.MasterPage;
                    else if (Path.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ContentType = VEMode.AspxAlone;
                        try
                        {
                            // The page is compiled and instantiated only to test its type; the
                            // instance is disposed at once.
                            BXPublicPage page = (BXPublicPage)System.Web.Compilation.BuildManager.CreateInstanceFromVirtualPath(Path, typeof(BXPublicPage));
                            if (page != null)
                            {
                                ContentType = VEMode.MasterContent;
                                byPublicPage = true;
                                page.Dispose();
                            }
                            page = null;
                        }
                        catch
                        {
                            autoCalcErrorTestingAA = true;
                        }
                    }
                    else if (Path.EndsWith(".ascx", StringComparison.InvariantCultureIgnoreCase))
                        ContentType = VEMode.Control;
                }


                LoadContent();
            }


            if (Page != null)
            {
                // Registers a submit-time call to OnSubmit_<ID>, wrapped in try, so the client
                // editor runs its onSubmit handler before the form posts.
                ScriptManager.RegisterOnSubmitStatement(this, GetType(), string.Format("OnSubmit_{0}", ID), string.Format("try{{ OnSubmit_{0}(null); }}catch(e){{}}", ID));
            }
        }

        /// <summary>
        /// Stays null until LoadContent parses a master file; while null, no CPH list goes into the
        /// template config.
        /// </summary>
        List<string> contentPlaceholders;

        /// <summary>
        /// The order matters: the dialogs come first, then the includes, then the scripts that use
        /// their globals, and the markup last. _content is encoded in place, so a second call to
        /// Render would encode it again.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            if (DesignMode)
            {
                RenderDesignStub(writer);
                return;
            }

            #region Dialogs
            dialogs.RenderControl(writer);
            #endregion

            #region Content

            if (!string.IsNullOrEmpty(_content))
            {
                _content = HttpUtility.HtmlEncode(_content);
            }

            #endregion

            RenderIncludeScripts(writer);

            RenderScriptAfterScriptsIncluded(writer);

            RenderToolbarsInit(writer);


            RenderSwitch(writer);


            RenderSkeleton(writer);
        }


        protected virtual void OnPostbackContentLoaded(EventArgs e)
        {
            if (PostbackContentLoaded != null)
            {
                PostbackContentLoaded(this, e);
            }
        }


        /// <remarks>
        /// IPostBackDataHandler.LoadPostData implementation.
        /// </remarks>
        public virtual bool LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            // The posted keys were rendered from ID, so the framework's key is replaced with ID
            // and the switch names are recomputed, because OnPreRender has not run yet on a
            // postback.
            if (!string.IsNullOrEmpty(ID))
            {
                postDataKey = ID;
            }

            InitSwitchNames(postDataKey);

            string useEditor = string.Empty;

            string startType = string.Empty;
            // A checked checkbox without a value attribute posts "on"; when it is not posted,
            // UseHTMLEditor becomes false.
            if (postCollection[ID_IHE] != null)
            {
                useEditor = postCollection[ID_IHE].ToLowerInvariant();
            }

            if (postCollection[NAME_DT0] != null)
            {
                startType = postCollection[NAME_DT0].ToLowerInvariant();
            }

            UseHTMLEditor = (useEditor == "on");

            // The radio group posts "text" or "html"; anything else, including nothing posted,
            // gives PlainText.
            StartMode = ((startType == "html")) ? StartModeType.HTMLVisual : StartModeType.PlainText;

            // Content is replaced only when the field was posted, and AutoLoadContent is then
            // cleared so OnPreRender does not reread the file.
            if (postCollection[postDataKey] != null)
            {
                Content = postCollection[postDataKey];
                AutoLoadContent = false;
            }

            // Always returning true makes ASP.NET call RaisePostDataChangedEvent, and so raise
            // PostbackContentLoaded, on every postback that reaches this method.
            return true;
        }

        /// <remarks>
        /// IPostBackDataHandler implementation.
        /// </remarks>
        public virtual void RaisePostDataChangedEvent()
        {
            OnPostbackContentLoaded(EventArgs.Empty);
        }


        /// <remarks>
        /// IPostBackEventHandler implementation. 
        /// </remarks>
        public virtual void RaisePostBackEvent(string eventArgument)
        {
            // Parses "key=value" pairs split on '&'. "button=Save&Mode=1" gives
            // {"button":"Save","mode":"1"}, with lowercased keys, the first occurrence kept and
            // pairs without exactly one '=' dropped. A lone pair keeps its key as written, so
            // HandleEvent finds only a lowercase "button=...".
            Dictionary<string, string> start = new Dictionary<string, string>();
            if (eventArgument.IndexOf("&") < 0)
            {
                string[] toks = eventArgument.Split('=');
                if (toks != null && toks.Length == 2)
                {
                    start.Add(toks[0], toks[1]);
                }
            }
            else
            {
                int idx;
                while ((idx = eventArgument.IndexOf("&")) > -1)
                {
                    string data = eventArgument.Substring(0, idx);
                    string[] toks = data.Split('=');
                    if (toks != null && toks.Length == 2 && !start.ContainsKey(toks[0]))
                    {
                        start.Add(toks[0].ToLowerInvariant(), toks[1]);
                    }
                    eventArgument = eventArgument.Substring(idx + 1);
                }
                string[] lastToks = eventArgument.Split('=');
                if (lastToks.Length == 2 && !start.ContainsKey(lastToks[0].ToLowerInvariant()))
                {
                    start.Add(lastToks[0].ToLowerInvariant(), lastToks[1]);
                }
            }
            HandleEvent(start);
        }



        /// <summary>
        /// Handle sender commands start
        /// </summary>
        public virtual void HandleEvent(Dictionary<string, string> start)
        {
            // ButtonClick is raised only when a non-empty "button" value is present and a handler
            // is attached; the command name is that value and the argument is the whole
            // dictionary.
            string button = string.Empty;
            if (start.ContainsKey("button"))
            {
                button = start["button"];
            }

            if (!string.IsNullOrEmpty(button) && ButtonClick != null)
            {
                CommandEventArgs e = new CommandEventArgs(button, start);
                ButtonClick(this, e);
            }
        }

        #region IPostBackDataHandler, IPostBackEventHandler explicit implementation

        /// <summary>
        /// The explicit interface members forward to the public virtual methods, so subclasses
        /// change postback handling by overriding those.
        /// </summary>
        bool IPostBackDataHandler.LoadPostData(string postDataKey, System.Collections.Specialized.NameValueCollection postCollection)
        {
            return LoadPostData(postDataKey, postCollection);
        }

        void IPostBackDataHandler.RaisePostDataChangedEvent()
        {
            RaisePostDataChangedEvent();
        }

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            RaisePostBackEvent(eventArgument);
        }

        #endregion

        /// <summary>
        /// Start view for the switch: the HTML radio maps to HTMLVisual and the Text radio to
        /// PlainText.
        /// </summary>
        public enum StartModeType
        {
            HTMLVisual = 0,
            PlainText = 1
        }

        /// <summary>
        /// Set by detection in OnPreRender and LoadContent; written to the client through
        /// BXContentType.
        /// </summary>
        public enum VEMode
        {
            Text = 0,
            AspxAlone = 1,			// simple aspx page (no master)		
            MasterContent = 2,
            MasterPage = 3,
            Control = 4
        }

        /// <summary>
        /// Encoding used when LoadContent reads the file; null means the configured default.
        /// </summary>
        public Encoding ContentEncoding
        {
            get { return _encoding; }
            set { _encoding = value; }
        }

        private Encoding _encoding;

        /// <summary>
        /// Set in OnPreRender when Path compiles as a BXPublicPage; LoadContent then ignores the
        /// page's MasterPageFile attribute.
        /// </summary>
        private bool byPublicPage;
        #endregion
	#endregion
}
}
