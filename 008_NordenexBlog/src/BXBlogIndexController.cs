/*
 * Registers the blog module as a search indexer and answers three search events: listing indexers,
 * running a reindex and describing its progress. RunIndexers keeps all progress in a per-indexer
 * settings bag inside the command's "state" parameter, so a later call with the same state resumes
 * at the stored step and post instead of starting over. Its options bag may carry a "blogSlugs"
 * list, the same key that the options control's GetOptions produces, which is resolved once to
 * blog ids and cached as "blogs". The numeric states 0 to 7 that RunIndexers writes are turned
 * into HTML status messages by DescribeIndexers.
 */
using System;
using System.Threading;
using System.Web;
using System.Web.UI;
using Nordenex;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.UI;

namespace Nordenex.Blog
{
	[BXMessageReceiver]
	public static class BXBlogIndexController
	{
		/// <summary>
		/// Key under which this indexer registers its description, keeps its settings bag and
		/// reports results; it is also the name looked for in the "indexers" filter.
		/// </summary>
		private const string IndexerId = "nordenex_blog";

		/// <summary>
		/// Posts fetched per page in the indexing loop; a page shorter than this ends the loop.
		/// </summary>
		private const int IndexingPortion = 100;

		#region DESCRIPTION FORMAT

		[BXEventListener("Nordenex.Search.EnumerateIndexers")]
		public static void EnumerateIndexers(BXCommand command)
		{
			BXParamsBag<object> data = new BXParamsBag<object>();
			data["id"] = IndexerId;
			data["title"] = BXBlogModule.GetMessageRaw("SearchIndex", "IndexerTitle");
			data["createOptionsControl"] = new CreateOptionsControlDelegate(IndexerOptions.Create);
			data["getOptions"] = new GetOptionsDelegate(IndexerOptions.GetOptions);
			data["icon"] = BXThemeHelper.AddAbsoluteThemePath("icons/blog/note.gif");
			command.CommandResultDictionary.Add(IndexerId, new BXCommandResult(BXCommandResultType.Ready, data));
		}

		#endregion

		#region INDEXER OPTIONS

		private class IndexerOptions : Control
		{
			/// <summary>
			/// Both comma and semicolon separate slugs, so "a, b;c" gives three slugs.
			/// </summary>
			private static readonly char[] separators = new char[] {',', ';'};

			public static Control Create()
			{
				return new IndexerOptions();
			}

			/// <summary>
			/// Reads the raw posted text of the field named by UniqueID, so it only yields data on
			/// a postback of the page that rendered the control. For " news ; ,tech" the split
			/// gives " news ", " " and "tech"; the blank entry is dropped and the rest trimmed to
			/// "news" and "tech". Returns null whenever no usable slug remains.
			/// </summary>
			public static BXParamsBag<object> GetOptions(Control control)
			{
				IndexerOptions self = (IndexerOptions)control;
				string source = self.Page.Request.Form[self.UniqueID];
				if (BXStringUtility.IsNullOrTrimEmpty(source))
					return null;
				string[] parts = source.Split(separators, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0)
					return null;
				parts = Array.FindAll(parts, delegate (string x) { return !BXStringUtility.IsNullOrTrimEmpty(x); });
				if (parts.Length == 0)
					return null;
				for (int i = 0; i < parts.Length; i++)
				{
					parts[i] = parts[i].Trim();
				}
				BXParamsBag<object> data = new BXParamsBag<object>();
				data["blogSlugs"] = parts;
				return data;
			}

			/// <summary>
			/// Writes the last posted value back into the text box so the input survives a
			/// postback; ids and the value are attribute-encoded, while the label and hint messages
			/// are written as they are.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				writer.Write
				(
@"<table cellspacing=""0"" cellpadding=""0"" style=""border: 0"">
<tr>
	<td>{3}&nbsp;</td>
	<td><input type=""text"" id=""{0}"" name=""{1}"" value=""{2}""></td>
</tr>
<tr>
	<td>&nbsp;</td>
	<td><small>{4}</small></td>
</tr>
</table>", HttpUtility.HtmlAttributeEncode(ClientID),
				HttpUtility.HtmlAttributeEncode(UniqueID),
				HttpUtility.HtmlAttributeEncode(Page.Request.Form[UniqueID] ?? ""),
				BXBlogModule.GetMessageRaw("SearchIndex", "Label.Blogs"),
				BXBlogModule.GetMessageRaw("SearchIndex", "Hint.BlogSlugs"));
			}
		}

		#endregion

		#region DELEGATES

		private delegate Control CreateOptionsControlDelegate();

		private delegate BXParamsBag<object> GetOptionsDelegate(Control control);

		#endregion

		#region RUN INDEXERS

		/// <summary>
		/// Required parameters:
		/// - state
		/// Optional parameters:
		/// - updateOnly, updateSessionId
		/// - indexers
		/// - shouldClear
		/// - sites
		/// - stemCache
		/// Additional state's options:
		/// - _oldStatusState ... on interruption contains state of search indexer
		/// </summary>
		[BXEventListener("Nordenex.Search.RunIndexers")]
		public static void RunIndexers(BXCommand command)
		{
			// Global validation of command parameters.
			BXParamsBag<object> settings = null;
			// Declared outside the try so both catch blocks can record where the run stopped.
			BXParamsBag<object> status = null;
			try
			{
				string[] indexers = command.Parameters.Get<string[]>("indexers");
				// A null list means every indexer runs; a list that does not name this indexer
				// skips it.
				if (indexers != null && Array.IndexOf(indexers, IndexerId) < 0)
				{
					return;
				}
				BXParamsBag<object> bag = command.Parameters.Get<BXParamsBag<object>>("state");
				if (bag == null)
				{
					command.Parameters["state"] = bag = new BXParamsBag<object>();
				}
				if ((settings = bag.Get<BXParamsBag<object>>(IndexerId)) == null)
				{
					bag[IndexerId] = settings = new BXParamsBag<object>();
				}
				// Once a settings bag is marked finished, further calls with it do nothing.
				if (settings.GetBool("finished"))
				{
					return;
				}
				if ((status = settings.Get<BXParamsBag<object>>("status")) == null)
				{
					settings["status"] = status = new BXParamsBag<object>();
				}

				BXParamsBag<object> options = settings.Get<BXParamsBag<object>>("options");
				int[] blogs = null;
				if (options != null)
				{
					// Cached id array means the slug lookup runs only on the first call; resumed
					// calls reuse the ids.
					blogs = options.Get<int[]>("blogs");
					if (blogs == null)
					{
						string[] slugs = options.Get<string[]>("blogSlugs");
						if (slugs != null)
						{
							options["blogs"] = blogs = BXBlog.GetList(new BXFilter(
								new BXFilterItem(BXBlog.Fields.Slug, BXSqlFilterOperators.In, slugs)),
								null,
								new BXSelect(BXBlog.Fields.Id)).ConvertAll(delegate(BXBlog x) { return x.Id; }).ToArray();
						}
					}
				}
				// ? blog.ID in (...)
				string[] teBlogs = null;
				// The delete filters compare "itemGroup" with strings, so the blog ids are
				// converted to text.
				if (blogs != null)
					teBlogs = Array.ConvertAll(blogs, delegate(int x) { return x.ToString(); });
				// updateSessionId
				int? updateSessionId = null;
				// Only in update mode is a session id set; a non-null value suppresses the purge,
				// enables step 4 and is passed to IndexContent.
				if (command.Parameters.GetBool("updateOnly"))
					updateSessionId = command.Parameters.GetInt("updateSessionId");
				settings["started"] = true;
				string[] sites = command.Parameters.Get<string[]>("sites");
				// ! 1. Purge old index
				if (command.Parameters.GetBool("shouldClear")
					&& updateSessionId == null
					&& settings.GetInt("_oldStatusState") <= 1
					)
				{
					// The purge runs only on a full rebuild and is skipped when an interrupted run
					// had already got past state 1, so resuming does not delete posts indexed
					// before the interruption.
					status["state"] = 1;
					command.Callback(IndexerId);
					BXCommand clear = new BXCommand("Nordenex.Search.DeleteContent");
					clear.Parameters["moduleId"] = "blog";
					if (teBlogs != null)
						clear.Parameters["filter"] = new BXFormFilter(new BXFormFilterItem("itemGroup", teBlogs, BXSqlFilterOperators.In));
					if (sites != null)
						clear.Parameters["sites"] = sites;
					clear.Send();
				}
				status["state"] = 2;
				// ! 2. Enumerate blogs
				command.Callback(IndexerId);
				// ! 3. Start indexing
				// ? _totalCount
				int totalCount = settings.GetInt("_totalCount", -1);
				// Total count is computed once, with the same filter as the loop minus the id
				// cursor, and cached so every resumed call keeps the same denominator.
				if (totalCount < 0)
				{
					BXFilter filter = new BXFilter();
					filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Active, BXSqlFilterOperators.Equal, true));
					filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.IndexContent, BXSqlFilterOperators.NotEqual, BXBlogIndexContentMode.Nothing));
					if (blogs != null) filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.In, blogs));
					if (sites != null) filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Categories.Category.Sites.SiteId, BXSqlFilterOperators.In, sites));
					settings["_totalCount"] = totalCount = BXBlogPost.Count(filter);
				}
				BXCommandResult result = new BXCommandResult(BXCommandResultType.Ready);
				// A run interrupted at state 4 or later skips the indexing loop on resume.
				if (settings.GetInt("_oldStatusState") <= 3)
				{
					int count = settings.GetInt("_count");
					// Keyset cursor: each page asks for ids greater than the last processed id,
					// ordered by id, so no post is read twice within a run.
					int blogPostId = settings.GetInt("_blogPostId", 0);
					// ? stemCache
					object stemCache = command.Parameters.Get("stemCache");
					int length = 0;
					BXBlogPost.IndexingCache cache = new BXBlogPost.IndexingCache(stemCache);
					do
					{
						BXFilter filter = new BXFilter();
						if (blogPostId > 0)
						{
							filter.Add(new BXFilterItem(BXBlogPost.Fields.Id, BXSqlFilterOperators.Greater, blogPostId));
						}
						filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Active, BXSqlFilterOperators.Equal, true));
						filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.IndexContent, BXSqlFilterOperators.NotEqual, BXBlogIndexContentMode.Nothing));
						if (blogs != null) filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.In, blogs));
						if (sites != null) filter.Add(new BXFilterItem(BXBlogPost.Fields.Blog.Categories.Category.Sites.SiteId, BXSqlFilterOperators.In, sites));
						BXBlogPostCollection items = BXBlogPost.GetList(filter, new BXOrderBy(BXBlogPost.Fields.Id),
							null, new BXQueryParams(new BXPagingOptions(0, IndexingPortion)));
						length = items.Count;
						if (length == 0)
							break;
						status["state"] = 3;
						status["id"] = items[0].Id;
						// Progress is the share of posts done, clamped to 0..100; for example 250
						// of 1000 gives 25.
						if (totalCount != 0)
							settings["progress"] = Math.Max(Math.Min(100 * ((double)count) / totalCount, 100), 0);
						// store
						settings["_blogPostId"] = blogPostId;
						settings["_count"] = count;
						// Cursor and count were saved before this page is indexed, so after an
						// abort the resume restarts at the page's first post and indexes that page
						// again.
						command.Callback(IndexerId);
						// progress
						foreach (BXBlogPost item in items)
						{
							BXBlogPost.IndexContent(item, cache, null, updateSessionId);
						}
						count += length;
						// Advancing the cursor to the page's last id; with 250 matching posts the
						// pages hold 100, 100 and 50, and the short page ends the loop.
						blogPostId = items[items.Count - 1].Id;
					} while (length >= IndexingPortion);
				}
				// ! 4. Remove missing items
				if (updateSessionId != null)
				{
					// Deletes this module's entries whose update session differs from the current
					// one, meaning items this run did not touch, limited to the chosen blogs and
					// sites.
					if (settings.GetInt("_oldStatusState") <= 4)
					{
						status["state"] = 4;
						command.Callback(IndexerId);
						BXFormFilter filter = new BXFormFilter();
						BXCommand clear = new BXCommand("Nordenex.Search.DeleteContent");
						clear.Parameters["moduleId"] = "blog";
						clear.Parameters["filter"] = filter;
						filter.Add(new BXFormFilterItem("updateSessionId", updateSessionId.Value, BXSqlFilterOperators.NotEqual));
						if (teBlogs != null)
							filter.Add(new BXFormFilterItem("itemGroup", teBlogs, BXSqlFilterOperators.In));
						if (sites != null)
							clear.Parameters["sites"] = sites;
						clear.Send();
					}
				}
				// ! 5. Finished
				status["state"] = 5;
				// With no posts there is no progress value to report.
				if (totalCount != 0)
					settings["progress"] = 100d;
				settings["finished"] = true;
				command.Callback(IndexerId);

				// The result is added only on success; the general catch below logs and swallows
				// the exception, leaving no result entry.
				command.CommandResultDictionary.Add(IndexerId, result);
			}
			catch (ThreadAbortException)
			{
				// On abort the current state is saved as _oldStatusState and state becomes 6, so
				// the next call resumes at that step; the post id is kept only when indexing
				// (state 3) was under way, then the abort is rethrown.
				if (status != null)
				{
					if (status.GetInt("state") != 3)
					{
						status["id"] = null;
					}
					if (settings != null)
					{
						settings["_oldStatusState"] = status["state"];
					}
					status["state"] = 6; // suspended
				}
				throw;
			}
			catch (Exception ex)
			{
				// Same bookkeeping as for an abort, but state becomes 7 with the exception type
				// and message stored for DescribeIndexers.
				if (status != null)
				{
					if (status.GetInt("state") != 3)
					{
						status["id"] = null;
					}
					if (settings != null)
					{
						settings["_oldStatusState"] = status["state"];
					}
					status["state"] = 7; // error
					status["errorType"] = ex.GetType().FullName;
					status["errorMessage"] = ex.Message;
				}
				BXLogService.LogAll(ex, 0, BXLogMessageType.Error, "Search Reindex: " + IndexerId);
			}
		}
		#endregion

		#region DESCRIBE INDEXERS

		/// <summary>
		/// Required parameters:
		/// - status:nordenex_blog
		/// </summary>
		[BXEventListener("Nordenex.Search.DescribeIndexers")]
		public static void DescribeIndexers(BXCommand command)
		{
			// Expects a "status" bag keyed by indexer id; without it, or without this indexer's
			// entry, no result is added.
			BXParamsBag<object> parameter = command.Parameters.Get<BXParamsBag<object>>("status");
			if (parameter == null)
				return;
			BXParamsBag<object> data = parameter.Get<BXParamsBag<object>>(IndexerId);
			if (data == null)
				return;
			BXParamsBag<object> statusData = new BXParamsBag<object>();
			int state = data.GetInt("state");
			switch (state)
			{
				case 0: // "not started"
					statusData["htmlMessage"] = BXBlogModule.GetMessageRaw("SearchIndex", "Status.NotStarted");
					break;
				case 1: // "purging old search index"
					statusData["htmlMessage"] = BXBlogModule.GetMessageRaw("SearchIndex", "Status.DeletingOld");
					break;
				case 2: // "reindexing all blogs";
					statusData["htmlMessage"] = BXBlogModule.GetMessageRaw("SearchIndex", "Status.Reindexing");
					break;
				case 3:
				case 6: // "reindexing item X" / "suspended at item X"
					// Placeholders remain when the post id is not positive or the post no longer
					// exists.
					string itemName = "???";
					string blogName = "???";
					int blogPostId = data.GetInt("id");
					if (blogPostId > 0)
					{
						BXBlogPostCollection items = BXBlogPost.GetList(
							new BXFilter(new BXFilterItem(BXBlogPost.Fields.Id, BXSqlFilterOperators.Equal, blogPostId)),
							null,
							new BXSelect(BXBlogPost.Fields.Title, BXBlogPost.Fields.Blog.Name),
							new BXQueryParams(new BXPagingOptions(0, 1)));
						if (items.Count > 0)
						{
							// Title and blog name are HTML-encoded because the message is returned
							// as HTML.
							itemName = HttpUtility.HtmlEncode(items[0].Title);
							if (items[0].Blog != null)
								blogName = HttpUtility.HtmlEncode(items[0].Blog.Name);
						}
					}
					// A suspended run whose stored id reads as 0 gets the generic message without
					// post details.
					if (state == 3)
						statusData["htmlMessage"] = String.Format(BXBlogModule.GetMessageRaw("SearchIndex", "Status.ReindexingPost"), itemName, blogName, blogPostId); // Reindexing item "{0}" ({1})
					else
						statusData["htmlMessage"] = blogPostId == 0 ?
							BXBlogModule.GetMessageRaw("SearchIndex", "Status.Suspended")
							: String.Format(BXBlogModule.GetMessageRaw("SearchIndex", "Status.SuspendedPost"), itemName, blogName, blogPostId); // Suspended at the item "{0}" ({1})
					break;
				case 4: // "purging missing search index"
					statusData["htmlMessage"] = BXBlogModule.GetMessageRaw("SearchIndex", "Status.DeletingMissing");
					break;
				case 5: // "finished"
					statusData["htmlMessage"] = BXBlogModule.GetMessageRaw("SearchIndex", "Status.Finished");
					break;
				case 7: // "error"
					statusData["htmlMessage"] = String.Format(BXBlogModule.GetMessageRaw("SearchIndex", "Status.Error"),
						HttpUtility.HtmlEncode(data.GetString("errorType")), HttpUtility.HtmlEncode(data.GetString("errorMessage")));
					break;
				// Unknown states add no result.
				default:
					return;
			}
			command.CommandResultDictionary[IndexerId] = new BXCommandResult(BXCommandResultType.Ready, statusData);
		}
		#endregion
	}
}
