/*
 * Renders a BXDialogSection to an HTML string through the renderer's writer and returns it as a
 * JSON object with a single innerHTML property. When that option is on, it first pulls every
 * script element out of the markup and records each one as a src or text entry. When the
 * stylesheet option is on, it then pulls out self-closing text/css link elements and records their
 * href values. Recorded items are only ever appended to this converter's own lists. They therefore
 * accumulate across all sections serialized by one instance and are read back through
 * ExtractedScripts and ExtractedExternalStylesheets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Text.RegularExpressions;

namespace Nordenex.UI
{
	public class BXDialogSectionJavaScriptConverter : JavaScriptConverter
	{
		private BXDialogRendererJson	_renderer;
		private bool					_extractExternalStylesheets;
		private bool					_extractNestedScripts;

		private List<string>									_extractedExternalStylesheets;
		private List<IDictionary<string, string>>				_extractedScripts;
		
		/// <summary>
		/// Matches one whole script element, from start tag to closing tag, lazily and across line
		/// breaks, so adjacent scripts are matched separately.
		/// </summary>
		private readonly Regex	rxScriptAny = new Regex(@"<\s*script[^>]*>.*?<\s*/script\s*>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private readonly Regex	rxScriptExternal = new Regex(@"<\s*script[^>]*src\s*=\s*[\""\']{1}(?<url>.+?)[\""\']{1}[^>]*>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Captures a script body, dropping optional CDATA or HTML-comment wrappers and surrounding
		/// whitespace. The body must hold at least one character, so an empty script element does
		/// not match.
		/// </summary>
		private readonly Regex	rxScriptInternal = new Regex(@"<\s*script[^>]*>\s*(//<!\[CDATA\[)?(<!--)?\s*(?<text>.+?)\s*(//\]\]>)?(//\s*-->)?\s*<\s*/script\s*>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
		private readonly Regex	rxScriptRunFirst = new Regex(@"bxrunfirst\s*=\s*[\""\']{1}(?<v>.+?)[\""\']{1}", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// Matches only link tags that declare type text/css and end with a self-closing /&gt;.
		/// </summary>
		private readonly Regex rxLinkTypeSlylesheet = new Regex(@"<\s*link[^>]*type\s*=\s*[\'\""]{1}text/css[\'\""]{1}[^>]*/>", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);
		/// <summary>
		/// Allows spaces before the equals sign but not between it and the quote.
		/// </summary>
		private readonly Regex rxLinkUrl = new Regex(@"href\s*=[\'\""]{1}(?<url>[^\'\""]+)[\'\""]{1}", RegexOptions.Singleline | RegexOptions.Compiled | RegexOptions.IgnoreCase);

		public BXDialogSectionJavaScriptConverter(BXDialogRendererJson renderer)
		{
			if (renderer == null)
				throw new ArgumentNullException("renderer");

			_renderer = renderer;
		}
		public BXDialogSectionJavaScriptConverter(BXDialogRendererJson renderer, bool extractNestedScripts, bool extractExternalStylesheets)
			: this(renderer)
		{
			this.ExtractNestedScripts = extractNestedScripts;
			this.ExtractExternalStylesheets = extractExternalStylesheets;
		}

		public bool ExtractExternalStylesheets
		{
			get { return _extractExternalStylesheets; }
			set { _extractExternalStylesheets = value; }
		}

		public bool ExtractNestedScripts
		{
			get { return _extractNestedScripts; }
			set { _extractNestedScripts = value; }
		}

		public string[] ExtractedExternalStylesheets
		{
			get
			{
				// Returns null until something has been extracted, and a copy of the list after
				// that.
				if (_extractedExternalStylesheets == null)
					return null;

				return _extractedExternalStylesheets.ToArray();
			}
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			throw new NotSupportedException();
		}

		public IDictionary<string, string>[] ExtractedScripts
		{
			get
			{
				if (_extractedScripts == null)
					return null;

				return _extractedScripts.ToArray();
			}
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			if (serializer == null)
				throw new ArgumentNullException("serializer");

			BXDialogSection section = obj as BXDialogSection;
			if (section == null)
				return null;

			StringBuilder builder;

			builder = new StringBuilder();
			using (StringWriter stringWriter = new StringWriter(builder))
			{
				using (HtmlTextWriter htmlWriter = _renderer.CreateWriter(stringWriter))
				{
					section.Render(htmlWriter, false, false);
					htmlWriter.Flush();
				}
				stringWriter.Flush();
			}

			// The writers have been flushed and disposed before this read, so the builder holds
			// all of the rendered output.
			string html = builder.ToString();

			if (_extractNestedScripts)
			{
				Match	match = this.rxScriptAny.Match(html);
				Match		regExScriptExtrernal;
				Match		regExScriptInternal;

				if(match.Success)
				{
					do
					{
						// The src form is tested first, so a script with both a src attribute and
						// a body is recorded by its src only.
						regExScriptExtrernal = this.rxScriptExternal.Match(match.Value);
						if (regExScriptExtrernal.Success)
						{
							Group g = regExScriptExtrernal.Groups["url"];
							if (!g.Success || string.IsNullOrEmpty(g.Value))
								throw new InvalidOperationException("Could not get script src attirute!");
							
							if (_extractedScripts == null)
								_extractedScripts = new List<IDictionary<string, string>>();

							IDictionary<string, string> d = new Dictionary<string, string>();
							// The src value is HTML-decoded, so &amp; in the markup becomes &.
							d.Add(new KeyValuePair<string, string>("src", HttpUtility.HtmlDecode(g.Value)));

							// A bxrunfirst attribute, when present, is copied as written into the
							// same entry.
							Match m = this.rxScriptRunFirst.Match(match.Value);
							if (m.Success)
								d.Add(new KeyValuePair<string, string>("bxrunfirst", m.Groups["v"].Value));

							_extractedScripts.Add(d);
						}
						else if((regExScriptInternal = this.rxScriptInternal.Match(match.Value)).Success)
						{
							Group g = regExScriptInternal.Groups["text"];
							if (!g.Success || string.IsNullOrEmpty(g.Value))
								throw new InvalidOperationException("Could not get script text!");
							
							if (_extractedScripts == null)
								_extractedScripts = new List<IDictionary<string, string>>();

							IDictionary<string, string> d = new Dictionary<string, string>();
							d.Add(new KeyValuePair<string, string>("text", g.Value));

							Match m = this.rxScriptRunFirst.Match(match.Value);
							if (m.Success)
								d.Add(new KeyValuePair<string, string>("bxrunfirst", m.Groups["v"].Value));

							_extractedScripts.Add(d);
						}
						else
						{
							// A script that fits neither form, such as an empty script element,
							// stops serialization here.
							throw new NotSupportedException(string.Format("Unknown script: {0}", match.Value));
						}
					}while((match = match.NextMatch()).Success);
					
					// All script elements are removed in one pass, using the same pattern that
					// found them, after every one has been recorded.
					html = this.rxScriptAny.Replace(html, string.Empty);
				}
			}

			if (_extractExternalStylesheets)
			{
				Match	match = rxLinkTypeSlylesheet.Match(html);
				if (match.Success)
				{
					do
					{
						Match r;
					    if ((r = this.rxLinkUrl.Match(match.Value)).Success)
					    {
							Group g = r.Groups["url"];
							if (!g.Success || string.IsNullOrEmpty(g.Value))
								throw new InvalidOperationException("Could not stylesheet link href attribute!");
					    	
							if (_extractedExternalStylesheets == null)
								_extractedExternalStylesheets = new List<string>();
					    	
							// Hrefs are stored as written, without the HTML decoding applied to
							// script src values.
							_extractedExternalStylesheets.Add(g.Value);
					    }
					}while((match = match.NextMatch()).Success);

					// Every matched link is removed, including any whose href could not be read
					// and so was not recorded.
					html = this.rxLinkTypeSlylesheet.Replace(html, string.Empty);
				}
			}

			IDictionary<string, object> result = new Dictionary<string, object>();
			result.Add(new KeyValuePair<string, object>("innerHTML", html));
			return result;
		}

		public override IEnumerable<Type> SupportedTypes
		{
			get { return new Type[] { typeof(BXDialogSection) }; }
		}
	}
}
