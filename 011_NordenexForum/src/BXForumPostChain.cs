/*
 * Turns forum or blog post text into HTML by passing it through a chain of text processors. BBCode
 * parsing comes first, then highlighting, URL linking, long-word breaking, HTML encoding and line
 * breaking. The constructor picks the quote, code, video and audio markup by style and wires the
 * chain. The properties then switch or tune single stages. Separate helpers correct BBCode or
 * strip its tags without rendering anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Nordenex;
using Nordenex.CommunicationUtility;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Rating;
using Nordenex.Services.Text;
using Nordenex.UI;

namespace Nordenex.Forum
{
	public class BXForumPostChain
	{
			/// <summary>
			/// Tag set shared with the BBCode processor; EnableImages adds and removes filters on
			/// it after construction.
			/// </summary>
			private readonly BXStandardBBCodeSet bbCodeSet;
			private readonly BXBBCodeProcessor bbCode;
			private readonly BXTextUrlProcessor textUrl;
			private readonly BXWordBreakingProcessor wordBreaking;
			private readonly BXHtmlEncodingProcessor htmlEncoding;
			private readonly BXLineBreakingProcessor lineBreaking;
			private readonly BXHighlightingProcessor highlighting;
			/// <summary>
			/// Built lazily by StripBBCode and reused on later calls.
			/// </summary>
			private Regex codeStripper;
			private bool enableImages = true;
			/// <summary>
			/// Created on the first disable and kept, so that re-enabling removes the very same
			/// instance.
			/// </summary>
			private IBXBBCodeTagFilter imgFilter;

			public BXForumPostChain()
				: this(BXForumPostChainStyle.Forum)
			{
			}
			public BXForumPostChain(BXForumPostChainStyle style)
			{
				bbCodeSet = new BXStandardBBCodeSet();
				// Both branches register the same four tags; they differ in CSS class names, and
				// only the forum code box ends with a marker comment.
				if (style == BXForumPostChainStyle.Blog)
				{
					bbCodeSet.AddProcessor("quote", new BXBBCodeSimpleTagProcessor("quote", true, "<table class=\"blog-quote\" cellspacing=\"0\"><tr><th>" + BXForumModule.GetMessage("BBCode", "Header.Quote", true) + "</th></tr><tr><td>", "</td></tr></table>", false, false));
					// The {0} placeholder receives the class attribute produced by
					// codeProcessor_ProcessOption.
					BXBBCodeSimpleTagProcessor processor = new BXBBCodeSimpleTagProcessor("code", true, "<div class=\"blog-code-box\"><pre{0}>", "</pre></div>", true, true);
					processor.ProcessOption += codeProcessor_ProcessOption;
					bbCodeSet.AddProcessor("code", processor);
					bbCodeSet.AddProcessor("video", new BXBBCodeVideoTagProcessor("video", "blog-video"));
					bbCodeSet.AddProcessor("audio", new BXBBCodeAudioTagProcessor("audio", "blog-audio"));
				}
				else
				{
					bbCodeSet.AddProcessor("quote", new BXBBCodeSimpleTagProcessor("quote", true, "<table class=\"forum-quote\" cellspacing=\"0\"><tr><th>" + BXForumModule.GetMessage("BBCode", "Header.Quote", true) + "</th></tr><tr><td>", "</td></tr></table>", false, false));
					BXBBCodeSimpleTagProcessor processor = new BXBBCodeSimpleTagProcessor("code", true, "<div class=\"forum-code-box\"><pre{0}>", "</pre></div><!--ForumCodeBoxEnd-->", true, true);
					processor.ProcessOption += codeProcessor_ProcessOption;
					bbCodeSet.AddProcessor("code", processor);
					bbCodeSet.AddProcessor("video", new BXBBCodeVideoTagProcessor("video", "forum-video"));
					bbCodeSet.AddProcessor("audio", new BXBBCodeAudioTagProcessor("audio", "forum-audio"));
				} 
				bbCode = new BXBBCodeProcessor(bbCodeSet);
				textUrl = new BXTextUrlProcessor();
				// Starts with a maximum word length of 20, which MaxWordLength can change.
				wordBreaking = new BXWordBreakingProcessor(20);
				htmlEncoding = new BXHtmlEncodingProcessor();
				lineBreaking = new BXLineBreakingProcessor();
				highlighting = new BXHighlightingProcessor();
				// connecting processors to chain
				bbCode.Next = highlighting;
				highlighting.Next = textUrl;
				textUrl.Next = wordBreaking;
				wordBreaking.Next = htmlEncoding;
				// Process writes only into bbCode, so text flows on through the stages in exactly
				// this order.
				htmlEncoding.Next = lineBreaking;
			}

			/// <summary>
			/// Handles a code tag's option, e.g. [code=cs]: the alias is resolved to a language
			/// name, which becomes an HTML-encoded class attribute on the pre element; an
			/// unresolved alias gives a null parameter.
			/// </summary>
			private void codeProcessor_ProcessOption(object sender, BXBBCodeTagProcessOptionEventArgs e)
			{
				string language = BXBBCodeCodeBlockTagProcessor.ResolveLanguageAlias(e.Option);
				e.FormatParameters = new string[] { language != null ? " class=\"" + HttpUtility.HtmlEncode(language) + "\"" : null };
			}

			public BXForumPostChain(BXForum settings)
				: this(settings, BXForumPostChainStyle.Forum)
			{ }
			/// <summary>
			/// Runs the style constructor first, so the chain exists before the forum's BBCode and
			/// emoticon flags are applied.
			/// </summary>
			public BXForumPostChain(BXForum settings, BXForumPostChainStyle style) : this(style)
			{
				this.EnableBBCode = settings.AllowBBCode;
				this.EnableEmoticons = settings.AllowSmiles;
			}
			public void Process(string input, TextWriter writer)
			{
				bbCode.Process(input, writer);
			}
			/// <summary>
			/// Buffers the whole chain's output in memory and returns it as one string.
			/// </summary>
			public string Process(string input)
			{
				using (StringWriter writer = new StringWriter())
				{
					bbCode.Process(input, writer);
					return writer.ToString();
				}
			}
			public string CorrectBBCode(string input)
			{
				// With BBCode off, the text comes back untouched instead of being corrected.
				if (!EnableBBCode) return input;
				return this.bbCode.Correct(input);
			}
			/// <summary>
			/// Removes opening and closing tags of every name in the tag set and keeps the text
			/// between them; null or empty input is returned as is.
			/// </summary>
			public string StripBBCode(string input)
			{
				if (string.IsNullOrEmpty(input)) return input;

				if (codeStripper == null)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append(@"\[(/)?(?:");
					// Becomes true once the first name is written, so a bar goes before each later
					// name.
					bool first = false;
					foreach (string tagName in bbCode.BBCodeSet.GetTagNames())
					{
						if (first)
							sb.Append('|');
						else
							first = true;
						sb.Append(Regex.Escape(tagName));
					}
					// The conditional group lets only opening tags carry an option: [url=x]y[/url]
					// becomes y, while a closing tag followed by =x does not match.
					sb.Append(@")(?(1)|(?:=[^\]]+)?)\]");
					// Built once, so it covers only the tag names registered at the time of the
					// first call.
					codeStripper = new Regex(sb.ToString(), RegexOptions.IgnoreCase);
				}
				return codeStripper.Replace(input, string.Empty);
			}
			public bool EnableBBCode
			{
				get { return bbCode.Enabled; }
				set { bbCode.Enabled = value; }
			}
			public bool EnableImages
			{
				get { return enableImages; }
				set
				{
					// Returning on an unchanged value keeps the deny filter from being added
					// twice.
					if (enableImages == value) return;
                    // Disabling adds a filter that denies img tags; enabling removes that same
                    // cached filter.
                    if (value)
                        bbCodeSet.Filters.Remove(imgFilter);
                    else
                        bbCodeSet.Filters.Add(imgFilter ?? (imgFilter = new BXBBCodeTagDenyFilter("img"))); 
					enableImages = value;
				}
			}
			public bool EnableEmoticons
			{
				get { return false; }
				set { }
			}
			public int MaxWordLength
			{
				get { return wordBreaking.MaxLength; }
				// Passed straight to the word-breaking stage of the chain.
				set { wordBreaking.MaxLength = value; }
			}
			public ICollection<BXSegment> HighlightSegments
			{
				get
				{
                    if (highlighting == null)
                        throw new ArgumentNullException("highlightingProcessor");
					return highlighting.HighlightSegments;
				}
			}
			public string HighlightingStartHtml
			{
				get
				{
                    if (highlighting == null)
                        throw new ArgumentNullException("highlightingProcessor");
					return highlighting.HighlightingStartHtml;
				}
				set
				{
                    if (highlighting == null)
                        throw new ArgumentNullException("highlightingProcessor");
					highlighting.HighlightingStartHtml = value;
				}
			}
			public string HighlightingEndHtml
			{
				get
				{
                    if (highlighting == null)
                        throw new ArgumentNullException("highlightingProcessor");
					return highlighting.HighlightingEndHtml;
				}
				set
				{
                    if (highlighting == null)
                        throw new ArgumentNullException("highlightingProcessor");
					highlighting.HighlightingEndHtml = value;
				}
			}

			public virtual string QuoteTableClassName
			{
				get { return "forum-quote"; }
			}

			public virtual string CodeTableClassName
			{
				get { return "forum-code-box"; }
			}

			public virtual string AudioClassName
			{
				get { return "forum-audio"; }
			}

			public virtual string VideoClassName
			{
				get { return "forum-video"; }
			}
	}
}
