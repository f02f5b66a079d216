/*
 * Builds one inline script element that assigns a JavaScript object literal to a global variable;
 * the literal holds the serialized dialog sections and, when present, scripts, external
 * stylesheets and settings. The base class keeps a started flag so that Data, and in the JSON
 * renderer Name, cannot change while Render runs, then hands off to RenderSections. RenderSections
 * serializes Data through a JavaScriptSerializer with three converters registered. The section
 * converter collects scripts and stylesheets during that pass, so they are read only after Data
 * has been serialized. Two events let subscribers replace the script list or edit the stylesheet
 * JSON before it is appended.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.Script.Serialization;

namespace Nordenex.UI
{
    /// <summary>
    /// Carries data to OnScriptRender and OnStyleSheetRender handlers. The renderer fills only the
    /// scripts or only the stylesheet builder for each event, and passes null for the other one and
    /// for the writer.
    /// </summary>
    public class BXDialogRendererJsonEventArgs
        :
            EventArgs
    {
        HtmlTextWriter writer;
        /// <summary>
        /// Stays null when the constructor gets a null or empty array; the Scripts getter creates
        /// it on first access.
        /// </summary>
        List<IDictionary<string, string>> scripts;
        StringBuilder   externalStylesheetBuilder;

        public BXDialogRendererJsonEventArgs(
                HtmlTextWriter writer
            ,   IDictionary<string, string>[] scripts
            ,   StringBuilder externalStylesheetBuilder
        )
        {
            this.writer = writer;
            if (scripts != null && scripts.Length > 0)
            {
                // Copies the array into a list, so handlers can add or remove entries without
                // changing the caller's array.
                this.scripts = new List<IDictionary<string, string>>(scripts);
            }
            this.externalStylesheetBuilder = externalStylesheetBuilder;
        }

        public HtmlTextWriter Writer
        {
            get { return writer; }
        }

        public IList<IDictionary<string, string>> Scripts
        {
            // Never returns null. It creates an empty list on first access, so a handler can add
            // scripts even when none were extracted.
            get { return scripts ?? (scripts = new List<IDictionary<string, string>>()); }
        }

        /// <summary>
        /// This is the same builder the renderer appends to its output afterwards, so whatever a
        /// handler leaves in it is emitted as the 'externalStylesheets' value.
        /// </summary>
        public StringBuilder ExternalStylesheetBuilder
        {
            get { return externalStylesheetBuilder; }
        }
    }

    public abstract class BXDialogRendererBase
    {
        protected BXPageAsDialogBaseAdapter _adapter;
        /// <summary>
        /// True only while Render is running; setters check it to refuse changes in the middle of
        /// rendering.
        /// </summary>
        protected bool _isStarted = false;
        protected BXDialogData _data;
        protected BXDialogSettings _settings;

        public BXDialogRendererBase(BXPageAsDialogBaseAdapter adapter)
        {
            if (adapter == null)
            {
                throw new ArgumentNullException("adapter");
            }
            _adapter = adapter;
        }

        public bool IsStarted
        {
            get { return _isStarted; }
        }

        /// <summary>
        /// Passing true requires rendering to be in progress and passing false requires it not to
        /// be; a mismatch throws InvalidOperationException.
        /// </summary>
        protected void EnsureIsStarted(bool isStarted)
        {
            if (isStarted && !_isStarted)
            {
                throw new InvalidOperationException("Rendering process is not started yet!");
            }
            if (!isStarted && _isStarted)
            {
                throw new InvalidOperationException("Rendering process is already started!");
            }
        }

        public BXDialogData Data
        {
            get { return _data; }
            set
            {
                EnsureIsStarted(false);
                _data = value;
            }
        }

        public BXDialogSettings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        // rendering process control block

        public void Render(HtmlTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }
            if (_data == null)
            {
                throw new InvalidOperationException("Data is not assigned!");
            }
            // Rejects a nested Render call on the same renderer, for example from an event
            // handler.
            EnsureIsStarted(false);
            _isStarted = true;
            RenderSections(writer);
            _isStarted = false;
        }

        protected abstract void RenderSections(HtmlTextWriter writer);

        /// <summary>
        /// Delegates writer creation to the adapter supplied at construction.
        /// </summary>
        public HtmlTextWriter CreateWriter(TextWriter nestedWriter)
        {
            return _adapter.CreateWriter(nestedWriter);
        }
    }

    public sealed class BXDialogRendererJson
        :
            BXDialogRendererBase
    {
        public event BXDialogRendererJsonEventHandler OnScriptRender;
        public event BXDialogRendererJsonEventHandler OnStyleSheetRender;

        /// <summary>
        /// Default name of the global JavaScript variable; the Name setter rejects null or empty
        /// replacements.
        /// </summary>
        private String _name = "nordenexDialogData";

        public BXDialogRendererJson(BXPageAsDialogBaseAdapter adapter)
            :
                base(adapter)
        {
        }

        public BXDialogRendererJson(string name, BXPageAsDialogBaseAdapter adapter)
            :
                this(adapter)
        {
            // Goes through the Name setter, so a null or empty name throws
            // InvalidOperationException during construction.
            Name = name;
        }

        public string Name
        {
            get { return _name; }
            set
            {
                EnsureIsStarted(false);
                if (String.IsNullOrEmpty(value))
                {
                    throw new InvalidOperationException("Name must have not empty value!");
                }
                _name = value;
            }
        }

        public BXPageAsDialogClientType ClientType
        {
            get { return _adapter.ClientType; }
        }

        protected override void RenderSections(HtmlTextWriter writer)
        {
            if (writer == null)
            {
                throw new ArgumentNullException("writer");
            }

            // Kept in a local rather than created inline because the same instance records the
            // scripts and stylesheets found while Data is serialized, and they are read from it
            // below.
            BXDialogSectionJavaScriptConverter bxDialogSectionJavaScriptConverter =
                new BXDialogSectionJavaScriptConverter(this, true, true)
            ;
            
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            serializer.RegisterConverters(
                    new JavaScriptConverter[]
                    {
                            new BXDialogDataJavaScriptConverter()
                        ,   new BXDialogSettingsJavaScriptConverter()
                        ,   bxDialogSectionJavaScriptConverter
                    }
            );

            StringBuilder sbContent = new StringBuilder();

            // The finished text has the form var nordenexDialogData = { 'sections': {...},
            // 'scripts': [...], 'externalStylesheets': [...], 'settings': {...}}; and each key
            // after 'sections' is optional.
            sbContent
                .Append("var ").Append(_name).Append(" = { ")
            ;

            StringBuilder serializeBuilder = new StringBuilder();

            serializer.Serialize(Data, serializeBuilder);

            // U+2028 and U+2029 are legal inside JSON strings but are line terminators in older
            // JavaScript, so they are escaped before the text goes into a script block.
            serializeBuilder.Replace("\u2028", "\\u2028");
            serializeBuilder.Replace("\u2029", "\\u2029");            
            
            sbContent
                .Append("'sections': ").Append(serializeBuilder.ToString())
            ;

            // Clearing the builder lets it be reused for each following section without leftover
            // text.
            serializeBuilder.Length = 0;

            // scripts
            IDictionary<String, String>[] extractedScripts = bxDialogSectionJavaScriptConverter.ExtractedScripts;
            // With no subscribers, the extracted array is used unchanged.
            if (OnScriptRender != null)
            {
                BXDialogRendererJsonEventArgs dialogRendererJsonEventArgs =
                    new BXDialogRendererJsonEventArgs(
                        null
                    ,   extractedScripts
                    ,   null
                    )
                ;
                OnScriptRender(this, dialogRendererJsonEventArgs);
                // Once a handler is attached, the array is rebuilt from the list and is never
                // null, so 'scripts' is emitted even when the list ends up empty.
                extractedScripts = new IDictionary<string, string>[dialogRendererJsonEventArgs.Scripts.Count];
                for (int i = 0; i < dialogRendererJsonEventArgs.Scripts.Count; i++)
                {
                    extractedScripts[i] = dialogRendererJsonEventArgs.Scripts[i];
                }
            }
            // Only a null array leaves out the 'scripts' key; an empty array produces 'scripts':
            // [].
            if (extractedScripts != null)
            {
                serializer.Serialize(extractedScripts, serializeBuilder);

                sbContent.Append(", 'scripts': ").Append(serializeBuilder.ToString());
                serializeBuilder.Length = 0;
            }

            // styles
            string[] extractedExternalStylesheets = bxDialogSectionJavaScriptConverter.ExtractedExternalStylesheets;
            // Unlike scripts, a null or an empty array both leave out the key, and the stylesheet
            // event fires only when there is at least one stylesheet.
            if (extractedExternalStylesheets != null && extractedExternalStylesheets.Length > 0)
            {
                serializer.Serialize(extractedExternalStylesheets, serializeBuilder);

                // The handler receives the builder already holding the serialized JSON array, and
                // its contents are appended as they are.
                if (OnStyleSheetRender != null)
                {
                    OnStyleSheetRender(
                            this
                        ,   new BXDialogRendererJsonEventArgs(
                                    null
                                ,   null
                                ,   serializeBuilder
                            )
                    );
                }

                sbContent
                    .Append(", 'externalStylesheets': ").Append(serializeBuilder.ToString())
                ;

                serializeBuilder.Length = 0;
            }

            // Settings set on the renderer take precedence over the adapter's; if both are null,
            // no 'settings' key is written.
            BXDialogSettings dialogSettings = Settings ?? _adapter.Settings;
            if (dialogSettings != null)
            {
                serializer.Serialize(dialogSettings ,serializeBuilder);

                sbContent
                    .Append(", 'settings': ").Append(serializeBuilder.ToString())
                ;

                serializeBuilder.Length = 0;
            }

            sbContent.Append("};");

            RenderScriptBlock(writer, sbContent.ToString());
            sbContent.Length = 0;
        }

        /// <summary>
        /// Emits &lt;script type="text/javascript" language="javascript"
        /// bxrunfirst="true"&gt;text&lt;/script&gt; followed by a newline. The attributes are added
        /// first because HtmlTextWriter attaches pending attributes to the next tag it opens.
        /// </summary>
        private void RenderScriptBlock(HtmlTextWriter writer, string text)
        {
            writer.AddAttribute(
                    HtmlTextWriterAttribute.Type
                ,   "text/javascript"
            );

            writer.AddAttribute(
                    "language"
                ,   "javascript"
            );

            writer.AddAttribute(
                    "bxrunfirst"
                ,   "true"
            );

            writer.RenderBeginTag(
                    HtmlTextWriterTag.Script
            );

            // Empty text still produces an empty script element.
            if (!string.IsNullOrEmpty(text))
            {
                writer.Write(text);
            }

            writer.RenderEndTag();

            writer.WriteLine();
        }
    }
}
