/*
 * Renders a labelled text input, optionally wrapped in a main container with a list container, and
 * wires it to a client-side completion controller. AttachScript registers a deferred startup
 * script that builds the controller with the search URL, a session token pair and a showData
 * function from CustomShowDataScript. That function adds, for each picked item, a hidden input
 * named ValuesFormName plus a list entry built from ListItemTemplate. BuildInitialShowData does
 * the same for a preset JSON array. On postback LoadPostData reads the hidden inputs back into
 * Values, and OnPreRender makes sure it is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Nordenex.Services.Js;
using Nordenex.Security;

namespace Nordenex.UI
{
    public class BXAutoCompleteTextBox : BXControl, IPostBackDataHandler
    {
        /// <summary>
        /// Each postfix is appended to ClientID to form a default element id.
        /// </summary>
        private const string mainContainerNamePostfix = "_MainContainer";
        private const string textBoxNamePostfix = "_TextBox";
        private const string listContainerPostfix = "_ListContainer";
        private const string valuesFormNamePostfix = "_Values";

        /// <summary>
        /// Default placeholders that the client script replaces in ListItemTemplate: the item id,
        /// the list entry div id, the item text and the hidden input id.
        /// </summary>
        private const string defaultIdReplaceString = "#id#";
        private const string defaultParentIdReplaceString = "#parentId#";
        private const string defaultDataTextReplaceString = "#data.name#";
        private const string defaultHiddenIdReplaceString = "#hiddenId#";

        private const string itemIdPostfix = "_listitem_";

        private string initialShowData;
        #region public properties
        /// <summary>
        /// serach procedure URL
        /// </summary>
        private string url;
        /// <summary>
        /// The value is written inside single quotes as the url property of the controller options.
        /// </summary>
        public string Url
        {
            get { return url; }
            set { url = value; }
        }
        /// <summary>
        /// When set, AttachScript adds a function built from it by BuildInitialShowData as the
        /// controller's last argument.
        /// </summary>
        public string InitialShowData
        {
            get { return initialShowData; }
            set { initialShowData = value; }
        }
        /// <summary>
        /// specifies whether container font size should be set to popup font-size. default = false
        /// </summary>
        private bool setFieldFontSizeToPopup = false;
        /// <summary>
        /// When true, AttachScript puts an onItemChangeState handler built for the text box into
        /// the popup options; otherwise the popup object is empty.
        /// </summary>
        public bool SetFieldFontSizeToPopup
        {
            get { return setFieldFontSizeToPopup; }
            set { setFieldFontSizeToPopup = value; }
        }

        /// <summary>
        /// default text for empty field
        /// </summary>
        private string defaultText;
        /// <summary>
        /// A non-null value makes Render give the input EmptyCssClass. A non-empty value also sets
        /// the input's initial value and emits the blur and click handlers.
        /// </summary>
        public string DefaultText
        {
            get { return defaultText; }
            set { defaultText = value; }
        }

        /// <summary>
        /// script to execute on blur; if empty will be used the DefaultOnBlurScript
        /// </summary>
        private string onBlurScript;
        public string OnBlurScript
        {
            get { return onBlurScript; }
            set { onBlurScript = value; }
        }
        /// <summary>
        /// script to execute when field recives click; if empty will be used the DefaultOnClickScript
        /// </summary>
        private string onClickScript;
        public string OnClickScript
        {
            get { return onClickScript; }
            set { onClickScript = value; }
        }

        private string mainContainerClass;
        public string MainContainerClass
        {
            get { return mainContainerClass; }
            set { mainContainerClass = value; }
        }

        private string listContainerClass;
        public string ListContainerClass
        {
            get { return listContainerClass; }
            set { listContainerClass = value; }
        }

        private string labelText;
        public string LabelText
        {
            get { return labelText; }
            set { labelText = value; }
        }

        private string textBoxClass;
        public string TextBoxClass
        {
            get { return textBoxClass; }
            set { textBoxClass = value; }
        }

        private string emptyCssClass;
        public string EmptyCssClass
        {
            get { return emptyCssClass; }
            set { emptyCssClass = value; }
        }

        private string fullCssClass;
        public string FullCssClass
        {
            get { return fullCssClass; }
            set { fullCssClass = value; }
        }

        private string listItemTemplate;
        public string ListItemTemplate
        {
            get { return listItemTemplate; }
            set { listItemTemplate = value; }
        }

        private string listContainerId;
        /// <summary>
        /// The first read caches ClientID plus the postfix, so a later change to ClientID is not
        /// reflected unless the id was set explicitly. MainContainerId and TextBoxId behave the
        /// same way.
        /// </summary>
        public string ListContainerId
        {
            get { return listContainerId = listContainerId??( this.ClientID + listContainerPostfix); }
            set { listContainerId = value; }
        }

        private string mainContainerId;
        public string MainContainerId
        {
            get { return mainContainerId = mainContainerId ?? (this.ClientID + mainContainerNamePostfix); }
            set { mainContainerId = value; }
        }

        private string textBoxId;
        public string TextBoxId
        {
            get { return textBoxId = textBoxId??(this.ClientID + (textBoxNamePostfix)); }
            set { textBoxId = value; }
        }
        /// <summary>
        /// client id for hidden form with values
        /// </summary>
        public string ValuesFormName
        {
            // Not cached. It is both the name of every hidden input the client script creates and
            // the key LoadPostData reads.
            get { return this.ClientID + valuesFormNamePostfix; }
        }

        private string dataIdReplaceString;
        public string DataIdReplaceString
        {
            get { return dataIdReplaceString??defaultIdReplaceString; }
            set { dataIdReplaceString = value; }
        }
        private string parentIdReplaceString;
        public string ParentIdReplaceString
        {
            get { return parentIdReplaceString ?? defaultParentIdReplaceString; }
            set { parentIdReplaceString = value; }
        }

        private string TokenStringForJS
        {
            get
            {
                // Produces the options entry sessionTokenPair : '…', with the token pair
                // JS-encoded so it can sit inside single quotes.
                return String.Format("sessionTokenPair : '{0}'", BXJSUtility.Encode(BXCsrfToken.BuildQueryStringPair()));
            }
        }

        public string ItemId
        {
            // Prefix of each list entry div id; the script appends the item id, as in
            // ctl1_listitem_5.
            get { return this.ClientID + itemIdPostfix; }
        }

        private string dataTextReplaceString;
        public string DataTextReplaceString
        {
            get { return dataTextReplaceString ?? defaultDataTextReplaceString; }
            set { dataTextReplaceString = value; }
        }
        private string hiddenIdReplaceString;
        public string HiddenIdReplaceString
        {
            get { return hiddenIdReplaceString ?? defaultHiddenIdReplaceString; }
            set { hiddenIdReplaceString = value; }
        }

        /// <summary>
        /// determines maximum count of items that can be in control
        /// </summary>
        private int maxItemsCount;
        /// <summary>
        /// Zero means no limit, because the client script refuses new items only when the count
        /// reaches a non-zero value.
        /// </summary>
        public int MaxItemsCount
        {
            get { return this.maxItemsCount; }
            set { this.maxItemsCount = value; }
        }

        private string customShowDataScript;
        /// <summary>
        /// script to execute; ShowData function; if not specified - the default ShowData script is used
        /// </summary>
        public string CustomShowDataScript
        {
            // Falls back to defaultCustomShowDataScript, which is rebuilt from the current ids and
            // template on each read.
            get { return customShowDataScript ?? defaultCustomShowDataScript; }
            set { customShowDataScript = value; }
        }
        #endregion



        private List<string> values;
        public IList<string> Values
        {
            // Created on first use; LoadPostData clears and refills it.
            get { return values ?? (values = new List<string>()); }
        }

        private bool createListContainer;
        public bool CreateListContainer
        {
            get { return createListContainer; }
            set { createListContainer = value; }
        }
        private bool createMainContainer;
        public bool CreateMainContainer
        {
            get { return createMainContainer; }
            set { createMainContainer = value; }
        }
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            // EmptyCssClass is chosen whenever DefaultText is non-null, even if EmptyCssClass
            // itself is null. TextBoxClass is used only when DefaultText is null, and a null
            // choice writes no class attribute.
            string cssClass = defaultText != null ? emptyCssClass : (textBoxClass != null ? textBoxClass : null);
            if (createMainContainer)
            {
                // When Visible is false, an inline style makes the main container start hidden.
                writer.WriteLine("<div id = \"{0}\" {1} {2}>", MainContainerId, mainContainerClass == null ? string.Empty : "class=\"" + mainContainerClass + "\"", Visible ? string.Empty : "style=\"display:none\"");
            }
            // The label's for attribute points at the input's TextBoxId. With DefaultText, the
            // input starts out showing that text and calls ClientID_blur and ClientID_click, which
            // are emitted further down.
            writer.WriteLine("<label for=\"{0}\">{1}</label><input type=\"text\" id=\"{0}\" {2} {3}>", TextBoxId, labelText, cssClass != null ? ("class=\"" + cssClass + "\"") : string.Empty, !string.IsNullOrEmpty(defaultText) ? string.Format(" value=\"{1}\" onblur =\"{0}_blur(this);\" onclick=\"{0}_click(this);\"", ClientID, defaultText) : string.Empty);
            writer.WriteLine("</input>");

            if (createListContainer)
            {
                writer.WriteLine("<div id=\"{0}\" {1}></div>", ListContainerId, listContainerClass == null ? string.Empty : "class=\"" + listContainerClass + "\"");
            }
            if (createMainContainer)
            {
                writer.Write("</div>");
            }
            if (!string.IsNullOrEmpty(defaultText))
            {
                // Defines the two handlers named after ClientID, using the custom scripts when
                // they are set and the defaults otherwise.
                writer.Write(string.Format("<script> function {0}_blur(input){{{1}}}\n function {0}_click(input){{{2}}}</script>", ClientID, string.IsNullOrEmpty(OnBlurScript) ? DefaultOnBlurScript : OnBlurScript, string.IsNullOrEmpty(OnClickScript) ? DefaultOnClickScript : OnClickScript));
            }
        }
        public string DefaultOnBlurScript
        {
            get
            {
                // Puts DefaultText and EmptyCssClass back when the field is left empty.
                return string.Format(
                    " if (input.value==''){{ "
                    + " input.value ='{0}'; {1} "
                    + " }}",
                defaultText, string.IsNullOrEmpty(emptyCssClass) ? string.Empty : string.Format(" input.className ='{0}'", emptyCssClass));
            }
        }
        public string DefaultOnClickScript
        {
            get
            {
                // Clears the field only if it still shows DefaultText, but applies FullCssClass on
                // every click.
                return string.Format(
                " if (input.value=='{0}') input.value =''; {1} ", defaultText, string.IsNullOrEmpty(fullCssClass) ? string.Empty : string.Format(" input.className ='{0}'", fullCssClass));

            }
        }

        protected string defaultCustomShowDataScript
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                // The generated function first looks up the three elements and returns quietly if
                // any of them is missing from the page.
                sb.AppendFormat(
                  @"function(data){{
                                    var mainContainer = document.getElementById('{2}');
                                    if ( !mainContainer ) return; 
                                    var textbox = document.getElementById('{0}');
                                    if ( !textbox ) return; 
                                    var listContainer = document.getElementById('{1}'); 
                                    if ( !listContainer ) return;"
                     , this.TextBoxId, this.ListContainerId, this.MainContainerId);
                //check hidden for duplicate
                sb.AppendFormat("var allowedCount = {0};", MaxItemsCount);
                // Counts every hidden input inside the main container, not only those this control
                // created. With MaxItemsCount 2 and two already present, a new pick just clears
                // the text box. A pick whose hidden input id already exists adds nothing, so an id
                // is never listed twice.
                sb.Append("var count = 0; var elms = mainContainer.getElementsByTagName('input'); for(var i=0;i<elms.length;i++ ){ if ( elms[i].type=='hidden' ) count++; } ")
                    .Append("if ( count >= allowedCount && allowedCount!= 0){ textbox.value=''; return; }")
                    .AppendFormat("var oldHf = document.getElementById('{0}'+data.id); if (!oldHf){{", this.ValuesFormName)
                    .AppendFormat("var div = document.createElement('DIV'); div.id = '{0}'+data.id; ", ItemId)
                    .Append("var hf = document.createElement('INPUT'); hf.type = 'hidden'; hf.value = data.id; ")
                    .AppendFormat("hf.name = '{0}'; hf.id = '{0}'+data.id; ", this.ValuesFormName);
                //replacings
                sb.AppendFormat("var listItemHtmlTemplate = \"{0}\";", JSEncode(this.listItemTemplate));
                // The template is JS-encoded into a double-quoted string. The id placeholder is
                // replaced through a case-insensitive regex literal, the others through plain
                // string replace, and each replace hits only the first match. With ClientID ctl1
                // and data {id:5,text:'Ann'}, the div gets ctl1_listitem_5 and the hidden input
                // ctl1_Values5, and the text is HTML-encoded before it is inserted.
                sb.AppendFormat(@"var listItemHtml = listItemHtmlTemplate.replace(/{0}/i,data.id).
                                replace('{1}',div.id).replace('{3}',Nordenex.HttpUtility.htmlEncode(data.text)).replace('{4}',hf.id); ", this.DataIdReplaceString, this.ParentIdReplaceString, ItemId, DataTextReplaceString, HiddenIdReplaceString)
                .Append("div.innerHTML = listItemHtml; listContainer.appendChild(div); ")
                .Append("listContainer.appendChild(hf); } textbox.value='';");

                sb.Append("}");
                return sb.ToString();
            }
        }

        public void AttachCustomScript(string script, string scriptNamePostfix)
        {
            
            // Putting the postfix in the key keeps several custom scripts per control apart; a key
            // already registered on the same type is not added again.
            ScriptManager.RegisterStartupScript(this, this.GetType(), this.ClientID + "autocomplete" + scriptNamePostfix, script, true);
        }
        public void RegisterCustomScript(string path)
        {
            BXPage.RegisterScriptInclude(path);
        }

        public void AttachScript()
        {
            // The script includes are registered before the startup script that constructs the
            // controller.
            BXPage.Scripts.RequireUtils();
            BXPage.RegisterScriptInclude("~/nordenex/js/Main/BXCompletionPopup.js");
            BXPage.RegisterScriptInclude("~/nordenex/js/Search/utils.js");
            string onItemChangeState = String.Format(",popup:{{{0}}},",SetFieldFontSizeToPopup ? "onItemChangeState:Nordenex.UI.CompletionPopup.BuildChangeState(document.getElementById(\"" + this.TextBoxId + "\"))" : "");
            // The controller is created in a zero-delay timeout, after the current script run.
            // With SetFieldFontSizeToPopup false, the options read
            // {url:'…',popup:{},sessionTokenPair : '…'}; the showData function and, when present,
            // the initial-data function follow as further arguments.
            string script = String.Format(@"window.setTimeout(function(){{new Nordenex.Main.SimpleCompletionController(document.getElementById('{0}'),document.getElementById('{1}'),", this.TextBoxId, String.Empty)
                + String.Format("{{url:'{0}'", url)
                + onItemChangeState
                + TokenStringForJS
                + "}," + CustomShowDataScript + (InitialShowData != null ? "," + BuildInitialShowData(InitialShowData) : "")
                + ");}, 0);";

            // The key is ClientID plus autocomplete, so calling AttachScript again in the same
            // request does not register a second copy.
            ScriptManager.RegisterStartupScript(this, this.GetType(), this.ClientID + "autocomplete", script, true);
        }
        /// <summary>
        /// JSONArray is written into the script as is, so it has to be a JavaScript array of
        /// objects with id and text. The limit is checked once before the loop, not per item. Each
        /// element then goes through the showData steps, except that the id placeholder is replaced
        /// by plain string replace instead of a regex.
        /// </summary>
        public string BuildInitialShowData( string JSONArray)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat(
                   @"function(){{
                                    var mainContainer = document.getElementById('{2}');
                                    if ( !mainContainer ) return; 
                                    var textbox = document.getElementById('{0}');
                                    if ( !textbox ) return; 
                                    var listContainer = document.getElementById('{1}'); 
                                    if ( !listContainer ) return;"
                    , this.TextBoxId, this.ListContainerId, this.MainContainerId);
            //check hidden for duplicate
            sb.AppendFormat("var allowedCount = {0};", MaxItemsCount);
            sb.Append("var count = 0; var elms = mainContainer.getElementsByTagName('input'); for(var i=0;i<elms.length;i++ ){ if ( elms[i].type=='hidden' ) count++; } ")
                .Append("if ( count >= allowedCount && allowedCount!= 0){ textbox.value=''; return; }")
                .AppendFormat(" var data={0}; for (var i = 0; i < data.length ;i++){{", JSONArray)
                .AppendFormat("var oldHf = document.getElementById('{0}'+data[i].id); if (!oldHf){{", this.ValuesFormName)
                .AppendFormat("var div = document.createElement('DIV'); div.id = '{0}'+data[i].id; ", ItemId)
                .Append("var hf = document.createElement('INPUT'); hf.type = 'hidden'; hf.value = data[i].id; ")
                .AppendFormat("hf.name = '{0}'; hf.id = '{0}'+data[i].id; ", this.ValuesFormName);
            //replacings
            sb.AppendFormat("var listItemHtmlTemplate = \"{0}\";", JSEncode(this.listItemTemplate));
            sb.AppendFormat(@"var listItemHtml = listItemHtmlTemplate.replace('{0}',data[i].id).replace('{1}',div.id).replace('{3}',Nordenex.HttpUtility.htmlEncode(data[i].text)).replace('{4}',hf.id); ", this.DataIdReplaceString, this.ParentIdReplaceString, ItemId, DataTextReplaceString, HiddenIdReplaceString)
            .Append("div.innerHTML = listItemHtml; listContainer.appendChild(div); }")
            .Append("listContainer.appendChild(hf); } textbox.value='';");

            sb.Append("}");
            return sb.ToString();
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // The values post under ValuesFormName, not UniqueID, so ask for LoadPostData anyway.
            if (Page != null)
                Page.RegisterRequiresPostBack(this);
        }

        #region IPostBackDataHandler Members

        /// <summary>
        /// Values is refilled from every posted value under ValuesFormName, with duplicates kept. It
        /// always returns false, so no change event is raised.
        /// </summary>
        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            Values.Clear();
            // Every hidden input the client script creates shares the name ValuesFormName, so
            // GetValues returns one entry per picked item.
            string[] vals = postCollection.GetValues(ValuesFormName);
            if (vals == null || vals.Length == 0)
            {
                return false;
            }
            foreach (string val in vals)
            {
                Values.Add(val);
            }
            return false;
        }

        public void RaisePostDataChangedEvent()
        {

        }

        #endregion
    }
}
