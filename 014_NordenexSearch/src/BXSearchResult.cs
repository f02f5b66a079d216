using System;
using System.Collections.Generic;

using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services.Text;
using System.Text.RegularExpressions;
using Nordenex.DataLayer;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Text;
using System.IO;
using System.Data.SqlTypes;
using Nordenex.Services;
using System.Linq;
using System.Web.Hosting;
using System.Web;

namespace Nordenex.Search
{
	/// <summary>
	/// Wraps one row of a search query result. Title, body, highlights, preview and URLs are each
	/// computed on first access and cached; the query terms, language and limits are held only for
	/// that lazy work.
	/// </summary>
	public class BXSearchResult
	{
		#region Storage
		BXSearchContent content;
		string title;
		string body;
		string preview;
		List<BXSegment> coreHighlights;
		BXSegment[] titleHighlights;
		BXSegment[] bodyHighlights;
		BXSegment[] previewHighlights;
		string[] urls;
		double relevance;
		List<string> tags;

		string lang;
		string escapedAlphabet;
		IEnumerable<BXPair<string, bool>> queries;
		int maxChars;
		int highlightRadius;
		#endregion
		#region Properties
		/// <summary>
		/// Gets the source object of this search result.
		/// </summary>
		public BXSearchContent Content
		{
			get { return content; }
		}

		/// <summary>
		/// Gets the title of the search result.
		/// </summary>
		public string Title
		{
			// A null title in the content is cached as an empty string, so highlighting and
			// preview never see null.
			get { return title ?? (title = (content.Title ?? String.Empty)); }
		}

		/// <summary>
		/// Gets the content of the search result.
		/// </summary>
		public string Body
		{
			get { return body ?? (body = (content.Body ?? String.Empty)); }
		}

		/// <summary>
		/// Gets the preview of the content of the search result page. The preview is built so that it fits within the page size,
		/// and includes as many instances of highlighted words as possible.
		/// </summary>
		public string Preview
		{
			get
			{
				if (preview == null)
				{
					BuildPreview();
				}
				return preview;
			}
		}

		/// <summary>
		/// In the title of this result, gets the areas highlighted as determined by the search criteria.
		/// </summary>
		public BXSegment[] TitleHighlights
		{
			get { return titleHighlights ?? (titleHighlights = GetHighlights(Title, lang, escapedAlphabet, queries).ToArray()); }
		}

		/// <summary>
		/// In the content of this search result, gets the areas highlighted as determined by the search criteria.
		/// </summary>
		public BXSegment[] BodyHighlights
		{
			get
			{
				if (bodyHighlights == null)
				{
					if (coreHighlights == null)
					{
						coreHighlights = GetHighlights(Body, lang, escapedAlphabet, queries);
					}
					// Copies each segment so callers of BodyHighlights get their own objects,
					// while coreHighlights stays shared with the preview builder.
					bodyHighlights = coreHighlights.ConvertAll(input => new BXSegment(input.Start, input.Length)).ToArray();
				}
				return bodyHighlights;
			}
		}

		/// <summary>
		/// In the preview of this search result, gets the areas highlighted as determined by the search criteria.
		/// </summary>
		public BXSegment[] PreviewHighlights
		{
			get
			{
				if (previewHighlights == null)
				{
					BuildPreview();
				}
				return previewHighlights;
			}
		}
		#endregion

		private void BuildPreview()
		{
			if (coreHighlights == null)
			{
				coreHighlights = GetHighlights(Body, lang, escapedAlphabet, queries);
			}
			// A body that already fits in maxChars is used whole, and its highlights are reused
			// with unchanged offsets.
			if (Body.Length <= maxChars)
			{
				preview = Body;
				previewHighlights = coreHighlights.ToArray();
			}
			else
			{
				previewHighlights = BuildPreview(maxChars, highlightRadius, Body, coreHighlights, out preview);
			}
		}

		/// <summary>
		/// Gets a set of "deep URLs", or best access points, to the content indexed by this search result. The URLs are returned by
		/// all modules that handle the "Nordenex.Search.ProvideUrl" command for the content type of this search result. Normally
		/// only one URL is returned, but for complex search contents it is possible that more than one URL applies.
		/// <para>
		/// When displaying the search result, please make sure to convert the URLs to absolute using
		/// <see cref="M:HttpResponse.ApplyAppPathModifier"/>, because the URL provider modules have no idea of which content referenced the URLs,
		/// so they can't deduce the application path.
		/// </para>
		/// </summary>
		public string[] Urls
		{
			get
			{
				if (urls == null)
				{
					// Every module that answers ProvideUrl contributes one URL; failed results are
					// skipped, so the array may be empty.
					BXCommand command = new BXCommand("Nordenex.Search.ProvideUrl");
					command.Parameters.Add("moduleId", Content.ModuleId);
					command.Parameters.Add("itemGroup", Content.ItemGroup);
					command.Parameters.Add("itemId", Content.ItemId);
					command.Parameters.Add("param1", Content.Param1);
					command.Parameters.Add("param2", Content.Param2);
					command.Send();

					List<string> urlList = new List<string>();
					foreach (BXCommandResult result in command.CommandResultDictionary.Values)
					{
						if (result.CommandResult == BXCommandResultType.Success)
						{
							// A successful result is cast to string, so a provider that returns
							// another type throws here.
							urlList.Add((string)result.Result);
						}
					}
                    urls = urlList.ToArray();
				}
				return urls;
			}
		}

		/// <summary>
		/// Gets the relevance of this result, calculated as the weight of the words occurring in the title and content of the page.
		/// </summary>
		public double Relevance
		{
			get { return relevance; }
		}

		/// <summary>
		/// Gets a list of tags that are associated with this result. This list is initially empty, unless results were sorted by tag.
		/// </summary>
		public List<string> Tags
		{
			get { return tags ?? (tags = new List<string>()); }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXSearchResult"/> class from a corresponding row on a search query result.
        /// This constructor ignores any columns other than the column show in <see cref="BXSearchQuery.BuildResultSql"/>.
		/// </summary>
		internal BXSearchResult(BXSqlDataReader data, string lang, string escapedAlphabet, IEnumerable<BXPair<string, bool>> queries, int maxChars, int highlightRadius)
		{
			this.content = new BXSearchContent(data);
			this.lang = lang;
			this.escapedAlphabet = escapedAlphabet;
			this.queries = queries;
			this.maxChars = maxChars;
			this.highlightRadius = highlightRadius;

			// Columns are matched by name, so their order does not matter; any column other than
			// relevance and tags is ignored here.
			for (int i = 0; i < data.FieldCount; i++)
			{
				string name = data.GetName(i);
				switch (name)
				{
					case "relevance":
						// A NULL relevance becomes 0 rather than throwing.
						this.relevance = data.IsDBNull(i) ? 0 : data.GetDouble(i);
						break;
					case "tags":
						if (!data.IsDBNull(i))
						{
                            tags = new List<string>();

							XmlReaderSettings xmlSettings = new XmlReaderSettings();
							// Fragment conformance lets the tags column hold XML with no single
							// document root.
							xmlSettings.ConformanceLevel = ConformanceLevel.Fragment;
							xmlSettings.IgnoreWhitespace = true;
							xmlSettings.IgnoreComments = true;
							xmlSettings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;

							using (StringReader tagsReader = new StringReader(data.GetStringRaw(i)))
							using (XmlReader xml = XmlReader.Create(tagsReader, xmlSettings))
							{
								xml.ReadToFollowing("tags");
								// ReadElementContentAsString leaves the reader on the node after
								// the element, so a directly following "t" element is taken
								// without another ReadToFollowing, which would skip it.
								while ((xml.NodeType == XmlNodeType.Element && xml.Name == "t") || xml.ReadToFollowing("t"))
								{
									tags.Add(xml.ReadElementContentAsString());
								}
							}
						}
						break;
				}
			}
		}

		static Regex replaceWhitespace = new Regex(@"[\s]+", RegexOptions.Compiled);

		/// <summary>
		/// Finds the matches of one query term. When B is true the term is a phrase matched
		/// literally, with any run of whitespace allowed between its words. Otherwise it matches
		/// whole words that begin with the term and keeps only those whose stem equals the term.
		/// </summary>
		static List<BXSegment> GetHighlights(string content, string lang, string escapedAlphabet, BXPair<string, bool> queryData)
		{
			List<BXSegment> coreHighlights = new List<BXSegment>();

			string query = queryData.A.Trim();
			string regexString = BXStringUtility.RegexEncode(query);
			if (queryData.B)
			{
				regexString = "(" + replaceWhitespace.Replace(regexString, @"[\s]+") + ")";
			}
			else
			{
				// The word must start the text or follow a character outside the alphabet, and
				// runs to the last alphabet character. Group 1 holds only the word, without the
				// leading separator.
				regexString = "(?:^|[^" + escapedAlphabet + "])(" + regexString + "[" + escapedAlphabet + "]*)";
			}
			Regex regex = new Regex(regexString, RegexOptions.IgnoreCase);

			// We can afford a small cache because the terms are typed by human users.
			Dictionary<string, string> stemCache = new Dictionary<string, string>();
			for (Match match = regex.Match(content); match.Success; match = match.NextMatch())
			{
				if (queryData.B)
				{
					coreHighlights.Add(new BXSegment(match.Groups[1].Index, match.Groups[1].Length));
				}
				else
				{
					string upper = match.Groups[1].Value.ToUpperInvariant();
					string stem;
					if (!stemCache.TryGetValue(upper, out stem))
					{
						// Stemming is done on the uppercase form; the result is kept only when it
						// equals the query exactly, so the query is taken to be in stemmed
						// uppercase form already.
						stem = BXSearchLanguages.StemWord(lang, upper);
						stemCache.Add(upper, stem);
					}
					if (stem == query)
					{
						coreHighlights.Add(new BXSegment(match.Groups[1].Index, match.Groups[1].Length));
					}
				}
			}
			return coreHighlights;
		}
		static List<BXSegment> GetHighlights(string content, string lang, string escapedAlphabet, IEnumerable<BXPair<string, bool>> queries)
		{
			List<BXSegment> coreHighlights = new List<BXSegment>();
			foreach (BXPair<string, bool> query in queries)
			{
				coreHighlights.AddRange(GetHighlights(content, lang, escapedAlphabet, query));
			}

			// After sorting by start, any segment that begins inside the one kept before it is
			// dropped. For example, 5+4 and 7+3 keep only 5+4, so the result never overlaps.
			coreHighlights.Sort((a, b) => a.Start.CompareTo(b.Start));
			int i = 0;
			while (i < coreHighlights.Count)
			{
				if (i > 0 && coreHighlights[i].Start < coreHighlights[i - 1].Start + coreHighlights[i - 1].Length)
				{
                    coreHighlights.RemoveAt(i);
				}
				else
				{
					i++;
				}
			}
			return coreHighlights;
		}

		static readonly char[] delimiters = new char[] { ' ', '\t', '\r', '\n', '.', ',' };
		static List<BXPair<BXSegment, List<BXSegment>>> CutPreviews(string content, List<BXSegment> highlights, int radius, int maxChars)
		{
			List<BXPair<BXSegment, List<BXSegment>>> previews = new List<BXPair<BXSegment, List<BXSegment>>>();
			foreach (BXSegment highlight in highlights)
			{
				// Each highlight gets a window of radius characters on both sides, clamped to the
				// content.
				int subStart = Math.Max(0, highlight.Start - radius);
				int subEnd = Math.Min(content.Length, highlight.Start + highlight.Length + radius);
				// Widens the window outward to the nearest delimiter so that words are not cut.
				// For example, a start at 10 with a space at 7 becomes 8.
				int trimmedStart = subStart == 0 ? -1 : content.LastIndexOfAny(delimiters, subStart - 1);
				int trimmedEnd = subEnd == content.Length ? -1 : content.IndexOfAny(delimiters, subEnd);

				trimmedStart = trimmedStart == -1 ? subStart : trimmedStart + 1;
				trimmedEnd = trimmedEnd == -1 ? subEnd : trimmedEnd;

				BXPair<BXSegment, List<BXSegment>> preview = new BXPair<BXSegment,List<BXSegment>>(
					new BXSegment(trimmedStart, trimmedEnd - trimmedStart), new List<BXSegment>());
				previews.Add(preview);
			}
			previews.Sort((x, y) => x.A.Start.CompareTo(y.A.Start));

			// This loop attempts to join adjacent previews, in the case that concatenating them would yield
			// the same result as trimming.
			int i = 0;
			while (i < previews.Count)
			{
				// Overlapping or touching windows are merged only while the merged length stays
				// within maxChars; otherwise both are kept as separate fragments.
				if (i != 0 && previews[i].A.Start <= previews[i - 1].A.Start + previews[i - 1].A.Length)
				{
					int distance = previews[i].A.Start - previews[i - 1].A.Start;
					// The merged length covers both windows even when the later window lies wholly
					// inside the earlier one.
					int newEnd = Math.Max(distance + previews[i].A.Length, previews[i-1].A.Length);
					if (newEnd <= maxChars)
					{
						previews[i - 1].A.Length = newEnd;
						previews.RemoveAt(i);
						continue;
					}
				}
				i++;
			}

			foreach (BXPair<BXSegment, List<BXSegment>> preview in previews)
			{
				foreach (BXSegment highlight in highlights)
				{
					// Only highlights that lie wholly inside a window are kept, with offsets
					// rebased to the window start.
					if (highlight.Start >= preview.A.Start && highlight.Start + highlight.Length <= preview.A.Start + preview.A.Length)
					{
						preview.B.Add(new BXSegment(highlight.Start - preview.A.Start, highlight.Length));
					}
				}
			}
			return previews;
		}
		static BXSegment[] BuildPreview(int maxChars, int highlightRadius, string body, List<BXSegment> h, out string preview)
		{
			List<BXSegment> previewHighlights = new List<BXSegment>();
			List<BXPair<BXSegment, List<BXSegment>>> previews = CutPreviews(body, h, highlightRadius, maxChars);
			if (previews.Count > 0)
			{
				// Logic that determines which segments to include in the preview.
				// The algorithm starts at each preview, and runs through all subsequent
				// previews until it either exceeds the length limit, or combines all the
				// previews. It chooses the starting point and the ending point where
				// the total length was closest to the maximum length.
				int bestStart = 0, bestEnd = 0;
				int bestLength = Int32.MaxValue;
				for (int start = 0; start < previews.Count; start++)
				{
					int totalLength = 0;
					for (int j = 0; start + j < previews.Count; j++)
					{
						// Span from the start of the first window to the end of the j-th later
						// one, counting the gaps between them; the run whose span is nearest
						// maxChars wins, and the earliest run wins a tie.
						totalLength = (previews[start + j].A.Start + previews[start + j].A.Length) - (previews[start].A.Start);
						if (Math.Abs(maxChars - totalLength) < bestLength)
						{
							bestStart = start;
							bestEnd = j;
							bestLength = Math.Abs(maxChars - totalLength);
						}
					}
				}

				StringBuilder builder = new StringBuilder();
				for (int i = bestStart; i <= bestStart + bestEnd; i++)
				{
					BXPair<BXSegment, List<BXSegment>> item = previews[i];
					if (builder.Length > 0)
					{
						builder.Append(" ");
					}
					// Adds an ellipsis on each side where the fragment does not reach the start or
					// end of the body.
					if (item.A.Start != 0)
					{
						builder.Append("...");
					}
					// Taken after the separator and leading ellipsis are appended, so the
					// highlight offsets match the built string.
					int subPreviewStart = builder.Length;
					builder.Append(body.Substring(item.A.Start, item.A.Length));
					if (item.A.Start + item.A.Length != body.Length)
					{
						builder.Append("...");
					}
					foreach (BXSegment highlight in item.B)
					{
						previewHighlights.Add(new BXSegment(highlight.Start + subPreviewStart, highlight.Length));
					}
				}
				preview = builder.ToString();
				builder.Length = 0;
			}
			else // No matches during anchor decomposition (i.e. we matched only the tags).
			{
				// With no highlights, a window of about maxChars is taken from the middle of the
				// body. For example, a body of 1000 with maxChars 200 gives 400 to 600, then
				// widened to delimiters.
				int subStart = Math.Max(0, (body.Length - maxChars) / 2);
				int subEnd = Math.Min(body.Length, (body.Length + maxChars) / 2);
				int trimmedStart = subStart == 0 ? -1 : body.LastIndexOfAny(delimiters, subStart - 1);
				int trimmedEnd = subEnd == body.Length ? -1 : body.IndexOfAny(delimiters, subEnd);

				trimmedStart = trimmedStart == -1 ? subStart : trimmedStart + 1;
				trimmedEnd = trimmedEnd == -1 ? subEnd : trimmedEnd;

				preview = body.Substring(trimmedStart, trimmedEnd - trimmedStart);
			}
			return previewHighlights.ToArray();
		}
	}
}
