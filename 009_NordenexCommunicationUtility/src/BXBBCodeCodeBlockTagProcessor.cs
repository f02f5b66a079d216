using System;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;
using Nordenex.Services.Text;

namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Represents a code block processor.
	/// </summary>
	public class BXBBCodeCodeBlockTagProcessor : BXBBCodeTagProcessor
	{
		private string tagName;
		private string openHtml;
		private string closeHtml;
		private string option;

		/// <summary>
		/// Matches a tab or a run of two or more spaces; single spaces are left alone.
		/// </summary>
		private static readonly Regex wsRegex = new Regex(@"\t| {2,}", RegexOptions.Compiled);

		/// <summary>
		/// Creates a new code processor.
		/// </summary>
		/// <param name="tagName">Tag name.</param>
		/// <param name="openHtml">Html to insert before code.</param>
		/// <param name="closeHtml">Html to insert after code.</param>
		public BXBBCodeCodeBlockTagProcessor(string tagName, string openHtml, string closeHtml)
			: base()
		{
			this.tagName = tagName.ToLowerInvariant();
			this.openHtml = openHtml;
			this.closeHtml = closeHtml;
		}

		/// <summary>
		/// Gets true only for specified tag name.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="opening"></param>
		/// <returns></returns>
		public override bool AcceptsTag(string tagName, string option, bool opening)
		{
			return tagName == this.tagName;
		}

		/// <summary>
		/// Gets Special and remembers option.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="option"></param>
		/// <returns></returns>
		public override BXBBCodeContentMode Open(string tagName, int level, string option)
		{
			// The option is normalised here to trimmed lowercase, and a missing option becomes an
			// empty string.
			this.option = (option ?? "").Trim().ToLowerInvariant();
			return BXBBCodeContentMode.Special;
		}

		/// <summary>
		/// Processes code text nodes preserving indentation.
		/// </summary>
		/// <param name="tagName"></param>
		/// <param name="level"></param>
		/// <param name="content"></param>
		/// <param name="start"></param>
		/// <param name="length"></param>
		public override void Close(string tagNameLowerCase, int level, string content, int start, int length)
		{
			this.TagWriter.Writer.Write(this.openHtml);
			// URL linking and emoticons are switched off only inside the code block; Cancel below
			// restores the earlier values.
			object disposableAttribute = this.TagWriter.ProcessorAttributes.Override();
			this.TagWriter.ProcessorAttributes["Nordenex.ProcessTextUrls"] = false;
			this.TagWriter.ProcessorAttributes["Nordenex.ProcessEmoticons"] = false;
			int p = start;
			for (Match m = wsRegex.Match(content, start, length); m.Success; m = m.NextMatch())
			{
				if (p < m.Index)
				{
					// Text between whitespace runs is copied verbatim with no tag processing.
					this.TagWriter.Transfer(content, p, m.Index - p);
				}
				p = m.Index + m.Length;
				if (m.Value == "\t")
				{
					// A tab becomes four non-breaking spaces, so the indentation survives HTML
					// whitespace collapsing.
					this.TagWriter.Writer.Write("&nbsp;&nbsp;&nbsp;&nbsp;");
				}
				else
				{
					// Plain spaces and non-breaking spaces alternate so the width is kept while
					// lines can still break. Example: three spaces become " &nbsp; ".
					for (int i = 0; i < m.Length; i++)
					{
						this.TagWriter.Writer.Write(i % 2 == 0 ? " " : "&nbsp;");
					}
				}
			}
			// Copies the text that follows the last whitespace run.
			if (p < start + length)
			{
				this.TagWriter.Transfer(content, p, start + length - p);
			}
			this.TagWriter.ProcessorAttributes.Cancel(disposableAttribute);
			this.TagWriter.Writer.Write(this.closeHtml);
		}

		/// <summary>
		/// Produces a new processor with the same parameters.
		/// </summary>
		/// <returns>Processor instance.</returns>
		public override BXBBCodeTagProcessor Produce()
		{
			return new BXBBCodeCodeBlockTagProcessor(this.tagName, this.openHtml, this.closeHtml);
		}

		/// <summary>
		/// Resolves language alias to real language name.
		/// </summary>
		/// <param name="alias"></param>
		/// <returns></returns>
		public static string ResolveLanguageAlias(string alias)
		{
			// A null or blank alias gives null.
			if (BXStringUtility.IsNullOrTrimEmpty(alias))
			{
				return null;
			}
			alias = alias.Trim().ToLowerInvariant();
			switch (alias)
			{
			case "cs":
			case "csharp":
			case "c#":
				return "csharp";
			case "cpp":
			case "c":
			case "c++":
				return "cpp";
			case "vb":
			case "basic":
			case "visual basic":
			case "vb.net":
				return "vb";
			case "pascal":
			case "delphi":
			case "pas":
				return "delphi";
			case "py":
			case "python":
				return "python";
			case "js":
			case "javascript":
			case "jscript":
				return "jscript";
			case "ruby":
			case "rb":
				return "ruby";
			case "sql":
			case "t-sql":
				return "sql";
			case "xml":
			case "xhtml":
			case "html":
			case "aspx":
			case "asp":
				return "xml";
			case "text":
			case "txt":
			case "plain":
				return "text";
			case "css":
			case "java":
			case "php":
				return alias;
			// Unknown aliases keep only letters, digits, "_" and "-"; if nothing is left, the
			// result is null.
			default:
				string sb = Regex.Replace(alias, @"[^_0-9a-zA-Z\-]+", "");
				if (string.IsNullOrEmpty(sb))
				{
					return null;
				}
				return sb;
			}
		}
	}
}
