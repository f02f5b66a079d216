/*
 * Turns user-written blog HTML into sanitized HTML by handing it to a BXHtmlSanitizer. The
 * sanitizer's configuration is built once per processor instance and then cached. That
 * configuration whitelists tags, attributes and CSS properties, and binds a, img, code, cut,
 * preview, audio, video and blockquote to private handlers on this instance that rewrite their
 * output. The handlers read HideCut, ParentUrl and the three cut events at the moment a post is
 * processed, so these can be set or changed before any Process or Correct call, even after the
 * configuration exists. ConvertToText goes the other way, reducing stored HTML to plain text.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Nordenex;
using Nordenex.CommunicationUtility;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;
using System.Security;

namespace Nordenex.Blog
{
	/// <summary>
	/// Provides method and properties which can be used to transfer
	/// blog post text from presentation tier to storage tier or
	/// to display already stored blog post text with all necessary substitutions
	/// and corrections.
	/// </summary>
	public class BXBlogPostHtmlProcessor : IBXBlogPostProcessor
	{
		/// <summary>
		/// Built lazily by the Config getter. It holds delegates to this instance's handler
		/// methods, so it belongs to this object.
		/// </summary>
		private BXHtmlSanitizerConfiguration config;
		/// <summary>
		/// When true, cut tags render only through RenderHideCut and preview tags show their
		/// content; when false, the reverse.
		/// </summary>
		private bool hideCut;
		/// <summary>
		/// Base for resolving relative href and src values; while null, those values are left as
		/// written.
		/// </summary>
		private Uri parentUrl;

		/// <summary>
		/// Gets object which represents current configuration of html sanitizer.
		/// </summary>
		public BXHtmlSanitizerConfiguration Config
		{
			get
			{
				// The first access builds the configuration and later accesses return the same
				// object, so every sanitizer created below shares one tag table.
				return config ?? (config = BuildConfig());
			}
		}

		/// <summary>
		/// Determines whether blog post text must be rendered with all tags or
		/// may be cut (just display preview part).
		/// </summary>
		public bool HideCut
		{
			get
			{
				return hideCut;
			}
			set
			{
				hideCut = value;
			}
		}

		/// <summary>
		/// Gets or sets base url which is used to create absolute urls out of relative.
		/// </summary>
		public Uri ParentUrl
		{
			get
			{
				return parentUrl;
			}
			set
			{
				parentUrl = value;
			}
		}

		/// <summary>
		/// Occurs before the content of a cut tag is rendered.
		/// </summary>
		public event EventHandler<BXBlogCutTagEventArgs> RenderBeginCut;

		/// <summary>
		/// Occurs after the content of a cut tag is rendered.
		/// </summary>
		public event EventHandler<BXBlogCutTagEventArgs> RenderEndCut;

		/// <summary>
		/// Occurs instead of rendering the content of a cut tag when the cut is hidden.
		/// </summary>
		public event EventHandler<BXBlogCutTagEventArgs> RenderHideCut;

		/// <summary>
		/// Converts raw blog post input to html safe form. 
		/// </summary>
		/// <param name="input">Raw blog post as user input.</param>
		/// <returns>Html safe blog post text.</returns>
		public string Process(string input)
		{
			return Process(input, null);
		}

		/// <summary>
		/// Converts raw blog post input to html safe form with additional output for errors.
		/// </summary>
		/// <param name="input">Raw blog post as user input.</param>
		/// <param name="errors">List of errors, that ocorred during processing.</param>
		/// <returns>Html safe blog post text.</returns>
		public string Process(string input, List<string> errors)
		{
			// A fresh sanitizer is created on each call, but all of them share the cached Config,
			// so the handlers run with whatever HideCut and ParentUrl hold at that moment.
			return new BXHtmlSanitizer(Config).Process(input, errors);
		}

		/// <summary>
		/// Converts blog post input to correct html (fix broken tags and encodings).
		/// </summary>
		/// <param name="input">Some blog post html source that may be broken.</param>
		/// <returns>Correct blog post html.</returns>
		public string Correct(string input)
		{
			// Uses the same configuration as Process but runs the sanitizer's Correct pass, and
			// supplies no error list.
			return new BXHtmlSanitizer(Config).Correct(input, null);
		}

		#region Config

		/// <summary>
		/// CSS properties accepted inside style attributes. imgStyleRules repeats this list and
		/// adds float, so only images may be floated.
		/// </summary>
		private static readonly string[] defaultStyleRules = new[]
			{
				"font",
				"font-style",
				"font-weight",
				"font-size",
				"font-family",
				"color",
				"background-color",
				"background-image",
				"background-repeat",
				"background-attachment",
				"background-position",
				"background",
				"word-spacing",
				"letter-spacing",
				"text-decoration",
				"vertical-align",
				"text-transform",
				"text-align",
				"text-indent",
				"line-height",
				"margin-top",
				"margin-right",
				"margin-bottom",
				"margin-left",
				"margin",
				"padding-top",
				"padding-right",
				"padding-bottom",
				"padding-left",
				"padding",
				"border-top-width",
				"border-right-width",
				"border-bottom-width",
				"border-left-width",
				"border-width",
				"border-color",
				"border-style",
				"border-top",
				"border-right",
				"border-bottom",
				"border-left",
				"border",
				"width",
				"height",
			};

		/// <summary>
		/// Used only for img, by the style loop at the end of BuildConfig.
		/// </summary>
		private static readonly string[] imgStyleRules = new[]
			{
				"font",
				"font-style",
				"font-weight",
				"font-size",
				"font-family",
				"color",
				"background-color",
				"background-image",
				"background-repeat",
				"background-attachment",
				"background-position",
				"background",
				"word-spacing",
				"letter-spacing",
				"text-decoration",
				"vertical-align",
				"text-transform",
				"text-align",
				"text-indent",
				"line-height",
				"margin-top",
				"margin-right",
				"margin-bottom",
				"margin-left",
				"margin",
				"padding-top",
				"padding-right",
				"padding-bottom",
				"padding-left",
				"padding",
				"border-top-width",
				"border-right-width",
				"border-bottom-width",
				"border-left-width",
				"border-width",
				"border-color",
				"border-style",
				"border-top",
				"border-right",
				"border-bottom",
				"border-left",
				"border",
				"width",
				"height",
				"float",
			};

		/// <summary>
		/// Assembles the whitelist in stages: default validators keyed by attribute name, tag
		/// groups with base flags, extra flags per group, then per-tag attributes, parent and child
		/// rules and custom handlers, and finally align and style attributes. Later stages read
		/// entries created by earlier ones, so a tag must be registered before its flags or
		/// parameters are adjusted.
		/// </summary>
		private BXHtmlSanitizerConfiguration BuildConfig()
		{
			var align = new BXHtmlSanitizerListValidator(new[] { "right", "left", "center", "justify" });
			var valign = new BXHtmlSanitizerListValidator(new[] { "top", "middle", "bottom", "baseline" });
			// Shared range for the table border attribute, from 0 to 10.
			var spanInt = new BXHtmlSanitizerIntValidator(0, 10);
			// Lets style attributes set display only to block, inline or inline-block.
			var displayLevelFilter = new BXCssIdentifierTermFilter("block", "inline", "inline-block");

			var config = new BXHtmlSanitizerConfiguration();

			BXParamsBag<BXHtmlSanitizerValueValidator> validators;
			// Validators keyed by attribute name. Parameters added below with a name only, such as
			// title, width or align, have an entry of the same name here.
			config.DefaultParameterValidators = validators = new BXParamsBag<BXHtmlSanitizerValueValidator>();
			validators.Add("href", BXHtmlSanitizerLinkValidator.Default);
			validators.Add("src", BXHtmlSanitizerImageValidator.Default);
			validators.Add("width", BXHtmlSanitizerUnitValidator.Default);
			validators.Add("height", BXHtmlSanitizerUnitValidator.Default);
			validators.Add("text", BXHtmlSanitizerTextValidator.Default);
			validators.Add("title", BXHtmlSanitizerTextValidator.Default);
			validators.Add("align", align);
			validators.Add("valign", valign);
			validators.Add("color", BXHtmlSanitizerColorValidator.Default);
			validators.Add("bgcolor", BXHtmlSanitizerColorValidator.Default);
			var styleValidator = new BXHtmlSanitizerStyleValidator(defaultStyleRules);
			styleValidator.Add("display", displayLevelFilter);
			validators.Add("style", styleValidator);

			#region Tags

			// Ordinary markup tags, all marked Allowed.
			foreach (var tag in new[]
				{
					"p", "span", "div", "a", "img", //allow whise only tags
					"i", "b", "u", "del", "ins", "s", "em", "strong", "li", "ol", "ul", "sup", "abbr", //allow block only tags
					"sub", "acronym", "h1", "h2", "h3", "h4", "h5", "h6", "br", "hr", "pre",
					"table", "tbody", "tfoot", "thead", "tr", "td", "th", "col", "colgroup", //table tags
					"dl", "dt", "dd", //definition list
					"font", //deprecated but still works, used in tinymce fonts tool
				})
				config.Tags[tag] = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);

			// link and meta get only the Short flag, not Allowed.
			foreach (var tag in new[]
				{
					"link", "meta", //allow singletons only tags
				})
				config.Tags[tag] = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Short);

			// These tags get CutWithContent instead of Allowed, so none of them receives a style
			// parameter in the final loop.
			foreach (var tag in new[]
				{
					"script", "iframe", "style", "form", "input", "object", "embed", "param",
				})
				config.Tags[tag] = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.CutWithContent);

			// Void elements receive Short. Each of them must already be in the table from the
			// loops above.
			config.Tags["br"].Flags |= BXHtmlSanitizerTagFlags.Short;
			config.Tags["img"].Flags |= BXHtmlSanitizerTagFlags.Short;
			config.Tags["hr"].Flags |= BXHtmlSanitizerTagFlags.Short;
			config.Tags["input"].Flags |= BXHtmlSanitizerTagFlags.Short;
			config.Tags["col"].Flags |= BXHtmlSanitizerTagFlags.Short;

			// Besides pre, script and style are marked preformatted; code receives the same flag
			// when it is created further down.
			foreach (var tag in new[]
				{
					"pre", "script", "style",
				})
				config.Tags[tag].Flags |= BXHtmlSanitizerTagFlags.Preformatted;

			foreach (var tag in new[]
				{
					"p", "div", "ul", "ol", "li", "input", "h1", "h2", "h3", "h4", "h5", "h6", "pre",
					"table", "tbody", "tfoot", "thead", "tr", "td", "th", "dl", "dt", "dd", 
				})
				config.Tags[tag].Flags |= BXHtmlSanitizerTagFlags.Block;

			// Flags for tags whose end tag may be omitted. p and li also gain the other flag of
			// this pair further down.
			foreach (var tag in new[]
				{
					"p", "tr", "td", "th", "dt", "dd", "colgroup", 
				})
				config.Tags[tag].Flags |= BXHtmlSanitizerTagFlags.ClosedByOpenTag;

			foreach (var tag in new[]
				{
					"li", "tr", "td", "th", "dt", "dd", "colgroup", 
				})
				config.Tags[tag].Flags |= BXHtmlSanitizerTagFlags.ClosedByParent;

			BXHtmlSanitizerTagInfo info;

			info = config.Tags["img"];
			// src is marked Required. ProcessImg later resolves it against ParentUrl.
			info.Parameters.Add("src", null, null, BXHtmlSanitizerTagParameterFlags.Required);
			info.Parameters.Add("alt", BXHtmlSanitizerTextValidator.Default);
			info.Parameters.Add("title");
			info.Parameters.Add("width");
			info.Parameters.Add("height");
			info.Parameters.Add("hspace", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("vspace", BXHtmlSanitizerIntValidator.Default);
			// border falls back to 0 when it is absent.
			info.Parameters.Add("border", BXHtmlSanitizerIntValidator.Default, "0");
			info.CustomProcessor = ProcessImg;

			info = config.Tags["a"];
			// An a tag may have no content, which lets named anchors survive.
			info.Flags |= BXHtmlSanitizerTagFlags.CanBeEmpty;
			info.CustomProcessor = ProcessLink;
			info.Parameters.Add("title");
			info.Parameters.Add("name", BXHtmlSanitizerTextValidator.Default);
			info.Parameters.Add("href");
			// rel is forced to nofollow; ProcessLink adds noindex comments around the same links.
			info.Parameters.Add("rel", BXHtmlSanitizerTextValidator.Default, "nofollow", BXHtmlSanitizerTagParameterFlags.Forced);

			info = config.Tags["p"];
			info.Flags |= BXHtmlSanitizerTagFlags.CanBeEmpty | BXHtmlSanitizerTagFlags.ClosedByParent;

			info = config.Tags["li"];
			info.Flags |= BXHtmlSanitizerTagFlags.ClosedByOpenTag;
			// li is accepted only under ul or ol.
			info.AllowedParentTags.Add("ul");
			info.AllowedParentTags.Add("ol");

			// Only row, column and section tags may sit directly inside a table.
			info = config.Tags["table"];
			info.AllowedChildTags.Add("tr");
			info.AllowedChildTags.Add("colgroup");
			info.AllowedChildTags.Add("col");
			info.AllowedChildTags.Add("tbody");
			info.AllowedChildTags.Add("tfoot");
			info.AllowedChildTags.Add("thead");
			info.Parameters.Add("bgcolor");
			// border uses the shared 0 to 10 range.
			info.Parameters.Add("border", spanInt);
			info.Parameters.Add("bordercolor", BXHtmlSanitizerColorValidator.Default);
			info.Parameters.Add("cellpadding", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("cellspacing", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("height");
			info.Parameters.Add("width");
			info.Parameters.Add("align");

			info = config.Tags["tbody"];
			info.AllowedChildTags.Add("tr");
			info.AllowedChildTags.Add("colgroup");
			info.AllowedChildTags.Add("col");
			info.AllowedParentTags.Add("table");

			info = config.Tags["thead"];
			info.AllowedChildTags.Add("tr");
			info.AllowedChildTags.Add("colgroup");
			info.AllowedChildTags.Add("col");
			info.AllowedParentTags.Add("table");

			info = config.Tags["tfoot"];
			info.AllowedChildTags.Add("tr");
			info.AllowedChildTags.Add("colgroup");
			info.AllowedChildTags.Add("col");
			info.AllowedParentTags.Add("table");

			info = config.Tags["tr"];
			info.AllowedChildTags.Add("td");
			info.AllowedChildTags.Add("th");
			info.AllowedParentTags.Add("table");
			info.AllowedParentTags.Add("tfoot");
			info.AllowedParentTags.Add("thead");
			info.AllowedParentTags.Add("tbody");
			info.Parameters.Add("bgcolor");
			info.Parameters.Add("bordercolor", BXHtmlSanitizerColorValidator.Default);
			info.Parameters.Add("align");
			info.Parameters.Add("valign");

			info = config.Tags["td"];
			info.AllowedParentTags.Add("tr");
			info.Parameters.Add("bgcolor");
			info.Parameters.Add("bordercolor", BXHtmlSanitizerColorValidator.Default);
			info.Parameters.Add("colspan", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("rowspan", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("align");
			info.Parameters.Add("valign");
			info.Parameters.Add("width");
			info.Parameters.Add("height");

			info = config.Tags["colgroup"];
			info.Flags |= BXHtmlSanitizerTagFlags.ClosedByParent;
			info.AllowedChildTags.Add("col");
			info.AllowedParentTags.Add("table");
			info.AllowedParentTags.Add("tfoot");
			info.AllowedParentTags.Add("thead");
			info.AllowedParentTags.Add("tbody");
			info.Parameters.Add("span", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("align");
			info.Parameters.Add("valign");
			info.Parameters.Add("width");

			info = config.Tags["col"];
			info.AllowedParentTags.Add("colgroup");
			info.AllowedParentTags.Add("table");
			info.AllowedParentTags.Add("tfoot");
			info.AllowedParentTags.Add("thead");
			info.AllowedParentTags.Add("tbody");
			info.Parameters.Add("span", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("align");
			info.Parameters.Add("valign");
			info.Parameters.Add("width");

			info = config.Tags["th"];
			info.AllowedParentTags.Add("tr");
			info.Parameters.Add("bgcolor");
			info.Parameters.Add("bordercolor", BXHtmlSanitizerColorValidator.Default);
			info.Parameters.Add("colspan", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("rowspan", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("align");
			info.Parameters.Add("valign");
			info.Parameters.Add("width");
			info.Parameters.Add("height");

			info = config.Tags["font"];
			// font size is limited to the values 1 through 7.
			info.Parameters.Add("size", new BXHtmlSanitizerIntValidator(1, 7));
			info.Parameters.Add("color");

			info = config.Tags["dl"];
			info.AllowedChildTags.Add("dt");
			info.AllowedChildTags.Add("dd");

			info = config.Tags["dt"];
			info.AllowedParentTags.Add("dl");

			info = config.Tags["dd"];
			info.AllowedParentTags.Add("dl");

			// Lists may hold li and may also nest ul or ol directly.
			config.Tags["ul"].AllowedChildTags.Add("li");
			config.Tags["ul"].AllowedChildTags.Add("ul");
			config.Tags["ul"].AllowedChildTags.Add("ol");

			config.Tags["ol"].AllowedChildTags.Add("li");
			config.Tags["ol"].AllowedChildTags.Add("ul");
			config.Tags["ol"].AllowedChildTags.Add("ol");

			// code, cut, audio, video, blockquote and preview are not in any group above, so each
			// is created here with its own flags and handler.
			config.Tags["code"] = info = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed
				| BXHtmlSanitizerTagFlags.Preformatted);
			info.Parameters.Add("language", BXHtmlSanitizerTextValidator.Default);
			info.CustomProcessor = ProcessCode;

			// cut is Block so its content can span paragraphs; title is passed to the cut events.
			config.Tags["cut"] = info = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed
				| BXHtmlSanitizerTagFlags.Block);
			info.Parameters.Add("title");
			info.CustomProcessor = ProcessCut;

			config.Tags["audio"] = info = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);
			info.Parameters.Add("title");
			info.CustomProcessor = ProcessAudio;

			config.Tags["video"] = info = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);
			info.Parameters.Add("width", BXHtmlSanitizerIntValidator.Default);
			info.Parameters.Add("height", BXHtmlSanitizerIntValidator.Default);
			info.CustomProcessor = ProcessVideo;

			config.Tags["blockquote"] = info = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed
				| BXHtmlSanitizerTagFlags.Block);
			info.CustomProcessor = ProcessQuote;

			config.Tags["preview"] = info = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);
			info.CustomProcessor = ProcessPreview;

			#endregion

			//tune tags to blog specific
			foreach (var tag in new[] { "img", "p", "table", "tr", "td", "th", "div", "h1", "h2", "h3", "h4", "h5", "h6" })
				config.Tags[tag].Parameters.Add("align");

			// Every Allowed tag, including those just given align, receives a style parameter;
			// link, meta and the CutWithContent tags lack Allowed and get none. img gets its own
			// validator built from imgStyleRules so it may float. Other tags get style with no
			// validator of their own, next to the style entry among the default validators.
			foreach (var entry in config.Tags)
			{
				if ((entry.Value.Flags & BXHtmlSanitizerTagFlags.Allowed) != 0)
				{
					if (entry.Key == "img")
					{
						var validator = new BXHtmlSanitizerStyleValidator(imgStyleRules);
						validator.Add("display", displayLevelFilter);
						entry.Value.Parameters.Add("style", validator);
					}
					else
						entry.Value.Parameters.Add("style");
				}
			}

			return config;
		}

		#endregion

		#region Process

		/// <summary>
		/// A missing or blank href drops the tag and keeps its content, unless a non-blank name
		/// marks it as an anchor, which default processing then renders. Otherwise the tag is
		/// written by hand: href is resolved against ParentUrl when set, every attribute value is
		/// HTML-encoded, and the link is wrapped in noindex comments.
		/// </summary>
		private void ProcessLink(BXHtmlSanitizerTagProcessArgs args)
		{
			string uri;
			// An href of only whitespace counts as missing.
			if (!args.Attributes.TryGetValue("href", out uri) || BXStringUtility.IsNullOrTrimEmpty(uri))
				uri = null;
			if (uri == null)
			{
				args.Attributes.Remove("href");

				//preserve anchor tag
				if (args.Attributes.TryGetValue("name", out uri) && !BXStringUtility.IsNullOrTrimEmpty(uri))
					return;

				// With neither href nor name, the element disappears and only its content is
				// emitted.
				args.CancelDefaultProcessing = true;
				args.Output.Append(args.Content);
				return;
			}

			args.CancelDefaultProcessing = true;

			Uri result;
			// An absolute href stays as it is. A relative one such as post/1 against a base ending
			// in /blog/ becomes that base followed by post/1. If resolution fails, the original
			// value is kept.
			if (ParentUrl != null && Uri.TryCreate(ParentUrl, uri, out result))
				args.Attributes["href"] = result.ToString();

			args.Output.Append("<!--noindex--><a");
			foreach (var att in args.Attributes)
			{
				args.Output.Append(' ');
				args.Output.Append(att.Key);
				args.Output.Append("=\"");
				// Values are encoded so quotes or angle brackets cannot break out of the
				// attribute.
				args.Output.Append(HttpUtility.HtmlEncode(att.Value));
				args.Output.Append('"');
			}
			args.Output.Append(">");
			args.Output.Append(args.Content);
			args.Output.Append("</a><!--/noindex-->");
		}

		/// <summary>
		/// Code without a newline returns early and gets default processing, so inline code keeps
		/// its tag. Multi-line code is wrapped in a div and a pre, and the pre takes the resolved
		/// language alias as its class.
		/// </summary>
		private void ProcessCode(BXHtmlSanitizerTagProcessArgs args)
		{
			if (args.Content.IndexOf('\n') < 0)
				return;

			int start = 0;
			int end = args.Content.Length;
			// After trimming, start is the offset and end is the length of the content without
			// surrounding whitespace; end is a count, as the later Append call shows.
			BXStringUtility.TrimIndex(args.Content, ref start, ref end);
			bool preStripped = false;
			// Eleven characters is the shortest possible wrapper, the opening pre tag plus the
			// closing one. Trace: for the content <pre>ab</pre>, start is 0 and end is 13. The >
			// is found at 4, so end shrinks by 4 + 7 to 2 and start moves to 5, leaving ab.
			if (end >= 6 + 5
				&& string.Compare(args.Content, start, "<pre", 0, 4, true) == 0
				&& string.Compare(args.Content, start + end - 6, "</pre>", 0, 6, true) == 0
				)
			{
				int index = args.Content.IndexOf('>', start + 4, end - (6 + 4));
				if (index >= 0)
				{
					end -= index - start + 6 + 1;
					start = index + 1;
					preStripped = true;
				}
			}

			// If no inner pre wrapper was removed, the whole untrimmed content is used, so
			// surrounding whitespace is kept.
			if (!preStripped)
			{
				start = 0;
				end = args.Content.Length;
			}

			args.Output.Append("<div class=\"blog-code-box\">");

			string language;
			args.Attributes.TryGetValue("language", out language);
			language = BXBBCodeCodeBlockTagProcessor.ResolveLanguageAlias(language);

			if (language != null)
			{
				args.Output.Append("<pre class=\"");
				// The resolved language is HTML-encoded before it goes into the class attribute.
				args.Output.Append(HttpUtility.HtmlEncode(language));
				args.Output.Append("\">");
			}
			else
			{
				args.Output.Append("<pre>");
			}
			args.Output.Append(args.Content, start, end);
			args.Output.Append("</pre></div>");

			// Set only after writing, so the sanitizer does not render the code tag itself.
			args.CancelDefaultProcessing = true; //no post-process
		}

		/// <summary>
		/// Default processing never writes cut content. With HideCut set, only RenderHideCut
		/// handlers write and the content is dropped; otherwise RenderBeginCut and RenderEndCut may
		/// wrap the content. With no handlers attached, a hidden cut yields nothing and a shown cut
		/// yields the bare content.
		/// </summary>
		private void ProcessCut(BXHtmlSanitizerTagProcessArgs args)
		{
			args.CancelDefaultProcessing = true;

			if (HideCut)
			{
				if (RenderHideCut != null)
				{
					// A StringWriter over the StringBuilder appends straight into the output;
					// disposing it leaves the builder intact.
					using (var writer = new StringWriter(args.Output))
						RenderHideCut(this, new BXBlogCutTagEventArgs(args.Attributes.Get("title"), writer));
				}
			}
			else
			{
				if (RenderBeginCut != null)
				{
					using (var writer = new StringWriter(args.Output))
						RenderBeginCut(this, new BXBlogCutTagEventArgs(args.Attributes.Get("title"), writer));
				}

				args.Output.Append(args.Content);

				if (RenderEndCut != null)
				{
					using (var writer = new StringWriter(args.Output))
						RenderEndCut(this, new BXBlogCutTagEventArgs(args.Attributes.Get("title"), writer));
				}
			}
		}

		/// <summary>
		/// Works as the mirror of cut: preview text appears only when cuts are hidden. It stands in
		/// for the full part in short views and vanishes from the full post.
		/// </summary>
		private void ProcessPreview(BXHtmlSanitizerTagProcessArgs args)
		{
			args.CancelDefaultProcessing = true;

			if (HideCut)
				args.Output.Append(args.Content);
		}

		/// <summary>
		/// The content is HTML-decoded, with null treated as empty, and passed to the shared BBCode
		/// audio builder. That builder writes into the output under the blog-audio class, along
		/// with the title attribute.
		/// </summary>
		private void ProcessAudio(BXHtmlSanitizerTagProcessArgs args)
		{
			args.CancelDefaultProcessing = true;

			var title = args.Attributes.GetString("title");

			using (var writer = new StringWriter(args.Output))
				BXBBCodeAudioTagProcessor.MakeHtml(writer, HttpUtility.HtmlDecode(args.Content ?? ""), "blog-audio", title);
		}

		/// <summary>
		/// Like audio, except that width and height come from the int-validated attributes and the
		/// class is blog-video.
		/// </summary>
		private void ProcessVideo(BXHtmlSanitizerTagProcessArgs args)
		{
			args.CancelDefaultProcessing = true;

			var width = args.Attributes.GetInt("width");
			var height = args.Attributes.GetInt("height");

			using (var writer = new StringWriter(args.Output))
				BXBBCodeVideoTagProcessor.MakeHtml(writer, HttpUtility.HtmlDecode(args.Content ?? ""), "blog-video", width, height);
		}

		/// <summary>
		/// Turns a blockquote into a two-row table: a localized header row, then the content.
		/// </summary>
		private void ProcessQuote(BXHtmlSanitizerTagProcessArgs args)
		{
			args.CancelDefaultProcessing = true;

			args.Output.Append("<table class=\"blog-quote\"><tr><th>");
			args.Output.Append(BXBlogModule.GetMessage("BBCode", "Header.Quote"));
			args.Output.Append("</th></tr><tr><td>");
			args.Output.Append(args.Content);
			args.Output.Append("</td></tr></table>");
		}

		/// <summary>
		/// Unlike the other handlers, this one leaves CancelDefaultProcessing unset, so the
		/// sanitizer still renders the img with its rewritten src.
		/// </summary>
		private void ProcessImg(BXHtmlSanitizerTagProcessArgs args)
		{
			string src;
			Uri result;
			if (ParentUrl != null && args.Attributes.TryGetValue("src", out src) && Uri.TryCreate(ParentUrl, src, out result))
				args.Attributes["src"] = result.ToString();
		}

		/// <summary>
		/// Explicit interface form: sanitizes the input and writes the result, without collecting
		/// errors.
		/// </summary>
		void IBXBlogPostProcessor.Process(string input, TextWriter writer)
		{
			writer.Write(Process(input));
		}

		/// <summary>
		/// Reduces stored HTML to plain text; null or empty input is returned unchanged.
		/// </summary>
		string IBXBlogPostProcessor.ConvertToText(string input)
		{
			if (string.IsNullOrEmpty(input))
				return input;

			// Script and style tags are stripped first, then the remaining tags. Decoding comes
			// last so that escaped markup in the text ends up as literal characters instead of
			// being stripped as a tag.
			input = BXStringUtility.StripOffScriptTag(input);
			input = BXStringUtility.StripOffStyleTag(input);
			input = BXStringUtility.StripOffSimpleTags(input);
			input = HttpUtility.HtmlDecode(input);
			return input;
		}

		#endregion
	}
}
