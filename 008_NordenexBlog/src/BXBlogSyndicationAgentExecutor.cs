/*
 * Runs as a scheduled agent job that pulls a blog's external RSS 2.0 feed and mirrors its items as
 * blog posts. Execute reads "BlogId" from the parameter bag and lazily loads the blog, its owner
 * and its syndication settings. It then fetches the feed and walks the first channel's items,
 * creating or updating one post and one syndication record per item. The run ends either in
 * Continue, which reschedules the agent with a backoff after errors, or in Terminate, which
 * disables syndication and deletes the agent. Both end with Reset, which clears the cached per-run
 * lookups. SetupPostByRss20ChannelItem fills each post, using the nested UrlHelper to make
 * relative href and src values absolute against the item's link.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;

using Nordenex;
using Nordenex.Services.Syndication;
using Nordenex.Services;
using Nordenex.DataTypes;

namespace Nordenex.Blog
{
	/// <summary>
	/// <para>Блог. Синдицирование. Реализация интерфейса <see cref="IBXAgentExecutor"/>, которую будет выполнять механизм агентов <see cref="T:Nordenex.Service.BXAgentManager"/>.</para>
	/// </summary>
	public class BXBlogSyndicationAgentExecutor : IBXAgentExecutor
	{
		#region Поля

		/// <summary>
		/// Set by Execute and cleared by Reset. Continue(error) throws if it is null, so it must
		/// run before Reset.
		/// </summary>
		private BXSchedulerAgent _agent = null;
		private BXParamsBag<object> _parameters = null;

		/// <summary>
		/// A null value means the id has not been read yet. Once it is read, the value is kept
		/// until Reset, even if it is 0.
		/// </summary>
		private int? _blogId = null;
		private BXBlog _blog = null;
		private BXBlogUser _blogOwner = null;
		private BXBlogSyndication _blogSyndication = null;

		/// <summary>
		/// These counters are zeroed at the start of each Execute and reported by Continue(). Reset
		/// does not clear them.
		/// </summary>
		private int _processedPosts;
		private int _createdPosts;
		private int _updatedPosts;

		private string _assemblyName;

		/// <summary>
		/// Both are created on first use and reused for every item and every run. Reset does not
		/// touch them.
		/// </summary>
		private BXBlogPostHtmlProcessor _htmlProcessor;
		private StringBuilder _postContentSb;

		#endregion

		#region Свойства

		/// <summary>
		/// Агент, выполняющий задачу.
		/// </summary>
		public BXSchedulerAgent Agent
		{
			get
			{
				return _agent;
			}
			private set
			{
				_agent = value;
			}
		}

		/// <summary>
		/// Параметры задачи.
		/// </summary>
		public BXParamsBag<object> Parameters
		{
			get
			{
				return _parameters;
			}
			private set
			{
				_parameters = value;
			}
		}

		/// <summary>
		/// Идентификатор блога.
		/// </summary>
		public int BlogId
		{
			get
			{
				// Reads "BlogId" from the parameter bag once, with a default of 0. Without
				// parameters it returns 0 and does not cache it, so a later read after Execute
				// sets the parameters still picks up the real value.
				if (_blogId == null)
				{
					if (_parameters == null)
						return 0;
					else
						return (_blogId = _parameters.GetInt("BlogId", 0)).Value;
				}
				return _blogId.Value;
			}
		}

		/// <summary>
		/// Объект блога.
		/// </summary>
		public BXBlog Blog
		{
			get
			{
				if (_blog == null)
				{
					if (BlogId <= 0)
						return null;
					// If GetById returns null, null is what gets stored, so the next access
					// repeats the lookup.
					return (_blog = BXBlog.GetById(BlogId));
				}
				return _blog;
			}
		}

		/// <summary>
		/// Владелец блога.
		/// </summary>
		public BXBlogUser BlogOwner
		{
			get
			{
				if (_blogOwner == null)
				{
					if (Blog == null)
						return null;
					// Depends on Blog, so a missing blog yields a null owner and no author is
					// assigned to posts.
					return (_blogOwner = Blog.Owner);
				}
				return _blogOwner;
			}
		}

		/// <summary>
		/// Объект синдицирования блога.
		/// </summary>
		public BXBlogSyndication BlogSyndication
		{
			get
			{
				if (_blogSyndication == null)
				{
					if (BlogId <= 0)
						return null;
					// A positive id with no matching record leaves the cache null, and the Find
					// call is repeated on each access.
					return (_blogSyndication = BXBlogSyndication.Find(BlogId, null));
				}
				return _blogSyndication;
			}
		}

		/// <summary>
		/// Количество обработанных сообщений.
		/// </summary>
		public int ProcessedPosts
		{
			get
			{
				return _processedPosts;
			}
			private set
			{
				_processedPosts = value;
			}
		}

		/// <summary>
		/// Количество созданных сообщений.
		/// </summary>
		public int CreatedPosts
		{
			get
			{
				return _createdPosts;
			}
			private set
			{
				_createdPosts = value;
			}
		}

		/// <summary>
		/// Количество распубликованных сообщений.
		/// </summary>
		public int UpdatedPosts
		{
			get
			{
				return _updatedPosts;
			}
			private set
			{
				_updatedPosts = value;
			}
		}
		#endregion

		#region Внутренние

		private string GetMessageSourceText()
		{
			return "BXBlogSyndicationAgentExecutor";
		}

		private string GetErrorMessageHeader()
		{
			// The message template gets the blog slug, or the numeric id when the blog or its slug
			// is missing, plus the feed URL or "N/A".
			return string.Format(BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.ErrorHasBeenOccurred"), (Blog == null || string.IsNullOrEmpty(Blog.Slug)) ? BlogId.ToString() : Blog.Slug, (BlogSyndication == null || string.IsNullOrEmpty(BlogSyndication.FeedUrl)) ? "N/A" : BlogSyndication.FeedUrl);
		}

		private BXLogMessage PrepareErrorMessage(BXBlogSyndicationError code, string msgId, bool termination)
		{
			// When termination is true, a third localized sentence saying the task will be
			// terminated is appended after the header and the message text.
			return new BXLogMessage((int)code, BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.Title"), (termination) ? string.Format("{0} {1} {2}", GetErrorMessageHeader(), BXBlogModule.GetMessageRaw(msgId), BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.ErrorTaskWillBeTerminated")) : string.Format("{0} {1}", GetErrorMessageHeader(), BXBlogModule.GetMessageRaw(msgId)), BXLogMessageType.Error, GetMessageSourceText());
		}

		private BXLogMessage PrepareErrorMessage(BXBlogSyndicationError code, Exception exc)
		{
			return new BXLogMessage(exc, (int)code, BXLogMessageType.Error, GetMessageSourceText());
		}

		protected string AssemblyName
		{
			get
			{
				// Caches the full name of the assembly of the runtime type. It becomes the Source
				// of the wrapper exceptions built in Execute.
				return _assemblyName = (_assemblyName ?? GetType().Assembly.FullName);
			}
		}

		#endregion

		#region Реализация интерфейса IBXAgentExecutor

		/// <summary>
		/// Returns true when the agent stays scheduled (Continue) and false when it has been
		/// deleted (Terminate). The counters are zeroed before the parameters are checked.
		/// </summary>
		public bool Execute(BXSchedulerAgent agent, BXParamsBag<object> parameters)
		{
			if (agent == null)
				throw new ArgumentNullException("agent");
			Agent = agent;

			ProcessedPosts = CreatedPosts = UpdatedPosts = 0;

			if (parameters == null)
				throw new ArgumentNullException("parameters");
			Parameters = parameters;

			try
			{
				// A missing or inactive blog, missing or disabled syndication, and an empty feed
				// URL are treated as permanent. Each is logged with the termination note and ends
				// the task.
				if (Blog == null)
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.BlogIsNotFound, "BlogSyndicationAgentExecutor.LogMsg.BlogIsNotFound", true));
					return Terminate();
				}
				else if (!Blog.Active)
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.BlogIsNotActive, "BlogSyndicationAgentExecutor.LogMsg.BlogIsNotActive", true));
					return Terminate();
				}
				else if (BlogSyndication == null)
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.BlogSyndicationIsNotFounnd, "BlogSyndicationAgentExecutor.LogMsg.BlogSyndicationIsNotFounnd", true));
					return Terminate();
				}
				else if (!BlogSyndication.Enabled)
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.BlogSyndicationIsDisabled, "BlogSyndicationAgentExecutor.LogMsg.BlogSyndicationIsDisabled", true));
					return Terminate();
				}

				string feedUrl = BlogSyndication.FeedUrl;
				if (string.IsNullOrEmpty(feedUrl))
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.FeedUrlIsNotFound, "BlogSyndicationAgentExecutor.LogMsg.FeedUrlIsNotFound", true));
					return Terminate();
				}

				BXRss20Feed feed = null;
				try
				{
					// Fetch failures are not fatal: they are wrapped, logged and rescheduled with
					// the error backoff in Continue(error).
					feed = BXSyndicationWebHelper.GetRss20Feed(feedUrl, 10000);
				}
				catch (System.Threading.ThreadAbortException)
				{
				}
				catch (Exception exc)
				{
					Exception exception = new Exception(string.Format("{0} {1}", GetErrorMessageHeader(), BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.ErrorSeeInnerException")), exc);
					exception.Source = AssemblyName;
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.FeedCreationFailed, exception));
					return Continue(BXBlogSyndicationError.FeedCreationFailed);
				}

				// An empty feed is logged without the termination note and rescheduled at the
				// normal interval. Continue() also writes the summary with zero counts.
				if (feed.Channels.Count == 0)
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.FeedIsEmpty, "BlogSyndicationAgentExecutor.LogMsg.FeedIsEmpty", false));
					return Continue();
				}

				// Only the first channel's items are processed. Any further channels are ignored.
				BXRss20ChannelItemCollection channelItems = (feed.Channels.Count > 0) ? (feed.Channels[0].Items) : null;
				if (channelItems == null)
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.ChannelIsEmpty, "BlogSyndicationAgentExecutor.LogMsg.ChannelIsEmpty", false));
					return Continue();
				}

				// These error counts are compared with ProcessedPosts after the loop to decide
				// whether the whole run failed.
				int errSavePost = 0;
				int errSaveSyndication = 0;

				// Walks from the last item to the first. For a feed listed newest first, this
				// saves older items before newer ones.
				for (int i = (channelItems.Count - 1); i > -1 ; i--)
				{
					BXRss20ChannelItem channelItem = channelItems[i];

					string syndic = string.Empty;
					bool synadicIsPermaLink = false;

					// The item's identity key is the guid text with its IsPermaLink flag, or else
					// the link treated as a permalink. Items with neither are skipped and not
					// counted.
					if ((channelItem.Guid != null) && (!string.IsNullOrEmpty(channelItem.Guid.Guid)))
					{
						syndic = channelItem.Guid.Guid;
						synadicIsPermaLink = channelItem.Guid.IsPermaLink;
					}
					else
					{
						syndic = channelItem.Link;
						synadicIsPermaLink = true;
					}

					if (!string.IsNullOrEmpty(syndic))
					{
						ProcessedPosts++;

						BXBlogPost post = null;

						// Looks up an existing record by blog and key, which decides between
						// creating and updating.
						BXBlogPostSyndication postSyndication = BXBlogPostSyndication.Find(BlogId, syndic, null);

						bool isNewPost = true;

						if (postSyndication == null)
						{
							post = new BXBlogPost();
							post.BlogId = BlogId;
							SetupPostByRss20ChannelItem(channelItem, post);

							// The record gets the id of the still-unsaved post here. Its PostId is
							// brought in line with the saved post's id before the record is saved
							// further down.
							postSyndication = new BXBlogPostSyndication(post.Id);
							postSyndication.Guid = syndic;
							postSyndication.IsPermaLinkGuid = synadicIsPermaLink;
							postSyndication.BlogId = BlogId;
						}
						else
						{
							// When updates are disabled, known items are skipped entirely. They
							// were already counted in ProcessedPosts, so they lower the chance of
							// the all-failed checks below.
							if (!BlogSyndication.Updateable)
							{
								continue;
							}

							isNewPost = false;
							post = postSyndication.Post;
							// If the record's post no longer exists, a fresh post is built.
							// isNewPost stays false, so a successful save counts as an update.
							if (post == null)
							{
								post = new BXBlogPost();
								post.BlogId = BlogId;
							}

							SetupPostByRss20ChannelItem(channelItem, post);
						}

						if (post != null)
						{
							try
							{
								// Only unsaved posts are forced to published. Existing posts keep
								// their publish state.
								if (post.IsNew)
									post.IsPublished = true; 

								post.Save();

								if (isNewPost)
									CreatedPosts++;
								else
									UpdatedPosts++;
							}
							catch (Exception exc)
							{
								// A failed save is logged and counted, and the loop moves on to
								// the next item.
								BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.PostSavingFailed, exc));
								errSavePost++;
							}

							// The record is saved only once its post has been persisted. After a
							// failed save of a new post, no record is written, so the item is
							// tried again as new on the next run.
							if (postSyndication != null && !post.IsNew)
							{
								try
								{
									postSyndication.PostUrl = channelItem.Link;
									postSyndication.CommentsUrl = channelItem.Comments;
									// Also runs when saving an existing post failed, so the record is kept
									// in sync with whatever id the post has at this point.
									if (postSyndication.PostId != post.Id)
										postSyndication.PostId = post.Id;
									postSyndication.Save();
								}
								catch (Exception exc)
								{
									BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.PostSyndicationSavingFailed, exc));
									errSaveSyndication++;
								}
							}
						}
					} 
				}

				// The run escalates only when every processed item failed. For example, 3
				// processed with 3 save failures gives a General error with backoff, while 3
				// processed with 2 failures ends in a normal Continue.
				if ((errSavePost > 0) && (errSavePost == ProcessedPosts))
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.General, "BlogSyndicationAgentExecutor.LogMsg.CouldNotSavePosts", false));
					return Continue(BXBlogSyndicationError.General);
				}
				if ((errSaveSyndication > 0) && (errSaveSyndication == ProcessedPosts))
				{
					BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.General, "BlogSyndicationAgentExecutor.LogMsg.CouldNotSavePostSyndications", false));
					return Continue(BXBlogSyndicationError.General);
				}

				return Continue();
			}
			catch (System.Threading.ThreadAbortException)
			{
				// Unexpected failures anywhere in the run are logged and rescheduled with backoff.
				// They never terminate the task.
				return Continue(BXBlogSyndicationError.ThreadAborted);
			}
			catch (Exception exc)
			{
				Exception exception = new Exception(string.Format("{0} {1}", GetErrorMessageHeader(), BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.ErrorSeeInnerException")), exc);
				exception.Source = AssemblyName;
				BXLogService.LogAll(PrepareErrorMessage(BXBlogSyndicationError.General, exception));
				return Continue(BXBlogSyndicationError.General);
			}
		}

		/// <summary>
		/// Built once per executor with HideCut false and reused to correct the HTML of every
		/// description and content.
		/// </summary>
		private BXBlogPostHtmlProcessor HtmlProcessor
		{
			get
			{
				if (_htmlProcessor != null)
					return _htmlProcessor;

				_htmlProcessor = new BXBlogPostHtmlProcessor();
				_htmlProcessor.HideCut = false;

				return _htmlProcessor;
			}
		}

		private StringBuilder InnerPostContentSb
		{
			get
			{
				return _postContentSb ?? (_postContentSb = new StringBuilder());
			}
		}

		/// <summary>
		/// Used for both new and existing posts, so an update overwrites the title, dates, content
		/// type, content, comment setting and tags. The null check on either argument returns
		/// without changes.
		/// </summary>
		private void SetupPostByRss20ChannelItem(BXRss20ChannelItem source, BXBlogPost destination)
		{
			if ((source == null) || (destination == null))
				return;

			// владелец
			if (BlogOwner != null)
				destination.AuthorId = BlogOwner.Id;

			// The publication date comes from the RSS pubDate, else from the Atom published
			// extension, else from the current local time.
			DateTime pubDate = DateTime.Now;
			if (source.PubDate != null)
				pubDate = source.PubDate.Value.ToLocalTime();
			else
			{
				BXAtom10Published publishedExt = source.ElementExtensions.FindFirstByIniversalName(BXAtom10Published.Atom10ElementUniversalName) as BXAtom10Published;
				if ((publishedExt != null) && (publishedExt.Value != null))
					pubDate = publishedExt.Value.Value.ToLocalTime();
			}

			// DateCreated is set only for an unsaved post, so an update keeps the original
			// creation date while DatePublished follows the feed.
			if (destination.IsNew)
				destination.DateCreated = pubDate;
			destination.DatePublished = pubDate;

			destination.Title = !string.IsNullOrEmpty(source.Title) ? source.Title : BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.Post.DefaultTitle");
			destination.ContentType = BXBlogPostContentType.FilteredHtml;

			// The flag is OR-ed in, so flags the post already has are kept.
			destination.Flags |= BXBlogPostFlags.FromSyndication;

			// полный адрес открываемой страницы при щелчке на гиперссылке
			Uri linkUri = null;
			// If Link is not an absolute URI, linkUri stays null and relative URLs in the HTML are
			// left as they are.
			Uri.TryCreate(source.Link, UriKind.Absolute, out linkUri);

			// описание сообщения
			string description = string.Empty;
			if (!string.IsNullOrEmpty(source.Description))
				description = HtmlProcessor.Correct((linkUri != null) ? BXBlogSyndicationAgentExecutor.UrlHelper.MakeAbsoluteUrls(linkUri, source.Description) : source.Description);

			// содержимое сообщения
			string content = string.Empty;
			BXContentEncoded contentEncoded = source.ElementExtensions.FindFirstByIniversalName(BXContentEncoded.ContentElementUniversalName) as BXContentEncoded;

			// content keeps the raw extension value only when it is non-empty, and then it is
			// replaced by the corrected HTML.
			if (contentEncoded != null)
				if (!string.IsNullOrEmpty(content = contentEncoded.Value))
					content = HtmlProcessor.Correct((linkUri != null) ? BXBlogSyndicationAgentExecutor.UrlHelper.MakeAbsoluteUrls(linkUri, content) : content);

			// The builder is shared across calls, so it is cleared before use and again after
			// copying.
			if (InnerPostContentSb.Length > 0)
				InnerPostContentSb.Length = 0;
			// With both parts present, the description becomes a preview block and the content
			// goes inside cut tags. With only one part, that part is used as is. With neither,
			// Content is left untouched, so an updated post keeps its old text.
			if (!string.IsNullOrEmpty(description) && (!string.IsNullOrEmpty(content)))
			{
				InnerPostContentSb.Append("<preview>").Append(description).Append("<br /></preview>");
				InnerPostContentSb.Append("<cut>").Append(content).Append("</cut>");
			}
			else if (!string.IsNullOrEmpty(description))
				InnerPostContentSb.Append(description);
			else if (!string.IsNullOrEmpty(content))
				InnerPostContentSb.Append(content);
			if (InnerPostContentSb.Length > 0)
			{
				destination.Content = InnerPostContentSb.ToString();
				InnerPostContentSb.Length = 0;
			}

			if (BlogSyndication != null)
				destination.EnableComments = !BlogSyndication.RedirectToComments;

			StringBuilder tags = null;

			// Non-empty category names are joined with commas. For example, categories "news", ""
			// and "tech" give "news,tech".
			for (int i = 0; i < source.Categories.Count; i++)
			{
				string tag = source.Categories[i].GetTrimmedName();
				if (!string.IsNullOrEmpty(tag))
				{
					if (tags == null)
						tags = new StringBuilder();
					if (tags.Length > 0)
						tags.Append(',');
					tags.Append(tag);
				}
			}
			// With no usable categories, Tags becomes an empty string, which clears the tags of an
			// updated post.
			destination.Tags = (tags != null) ? tags.ToString() : string.Empty;
		}

		/// <summary>
		/// Logs an info summary with the processed, created and updated counts, then reschedules at
		/// the normal interval.
		/// </summary>
		private bool Continue()
		{
			string feedUrl = (BlogSyndication != null) ? BlogSyndication.FeedUrl : string.Empty;
			string blogId = (Blog != null) ? ((!string.IsNullOrEmpty(Blog.Slug)) ? Blog.Slug : Blog.Id.ToString()) : string.Empty;

			BXLogService.LogAll(new BXLogMessage(string.Format(BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.SummaryTitle"), feedUrl, blogId), string.Format(BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.Summary"), ProcessedPosts.ToString(), CreatedPosts.ToString(), UpdatedPosts.ToString()), BXLogMessageType.Info, GetMessageSourceText()));

			return Continue(BXBlogSyndicationError.None);
		}

		/// <summary>
		/// On success, the stored period is removed and the configured refresh interval is
		/// restored. On error, the stored period (or the configured one, if it is absent or not
		/// convertible) is doubled and capped at 720 minutes. For example, with 60 configured,
		/// repeated failures give 120, 240, 480, 720, 720. A configured value of 720 or more is
		/// used unchanged. The value is kept in the agent's parameters so it carries over between
		/// runs.
		/// </summary>
		private bool Continue(BXBlogSyndicationError error)
		{
			if (_agent == null)
				throw new InvalidOperationException("Could not find agent!");

			if (error == BXBlogSyndicationError.None)
			{
				_agent.Parameters.Remove("CurrentAgentExecutorPeriod");
				_agent.Period = TimeSpan.FromMinutes(BXBlogModuleConfiguration.BlogSyndicationRefreshIntermalInMin);
			}
			else
			{
				int interval = BXBlogModuleConfiguration.BlogSyndicationRefreshIntermalInMin;
				object val;
				if (_agent.Parameters.TryGetValue("CurrentAgentExecutorPeriod", out val))
				{
					try
					{
						interval = Convert.ToInt32(val);
					}
					catch
					{ }
				}

				if (interval < 720) // 12 hours
				{
					interval *= 2; // maximum 12 hours
					if (interval > 720)
						interval = 720;
				}

				_agent.Parameters["CurrentAgentExecutorPeriod"] = interval;
				_agent.Period = TimeSpan.FromMinutes(interval);
			}

			Reset();

			return true;
		}

		/// <summary>
		/// Disables syndication and saves it, logging a critical message on success or an error
		/// message if the save throws. It then deletes the agent, resets and returns false.
		/// </summary>
		private bool Terminate()
		{
			if (BlogSyndication != null)
			{
				BlogSyndication.Enabled = false;
				try
				{
					BlogSyndication.Save();
					BXLogService.LogAll(new BXLogMessage(-1, BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.Title"), BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.TaskWasBeTerminated"), BXLogMessageType.Critical, GetMessageSourceText()));
				}
				catch
				{
					BXLogService.LogAll(new BXLogMessage(-1, BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.Title"), BXBlogModule.GetMessageRaw("BlogSyndicationAgentExecutor.LogMsg.CouldNotTerminateTask"), BXLogMessageType.Error, GetMessageSourceText()));
				}
			}

			if (_agent != null)
				_agent.Delete();

			Reset();

			return false;
		}

		/// <summary>
		/// Clears the agent, parameters and cached lookups, so a reused executor reloads everything
		/// on its next Execute. Counters, the HTML processor and the content builder are kept.
		/// </summary>
		private void Reset()
		{
			_agent = null;
			_parameters = null;

			_blogId = default(int?);
			_blog = null;
			_blogOwner = null;
			_blogSyndication = null;
		}
		#endregion

		#region вспомогательный класс UrlHelper
		/// <summary>
		/// The base URI and the builder live in static fields shared by all callers.
		/// MakeAbsoluteUrls sets BaseUri just before the match evaluator reads it.
		/// </summary>
		private static class UrlHelper
		{
			#region Поля
			private static Regex _htmlLinkTagRx;
			private static Regex _htmlImageTagRx;
			private static StringBuilder _urlBuilder;
			private static Uri _baseUri;
			#endregion

			#region Свойства

			/// <summary>
			/// Регулярное выражение для поиска тегов ссылок "a".
			/// </summary>
			private static Regex HtmlLinkTagRx
			{
				get
				{
					// Matches an opening a tag up to its href value and captures lazily until the
					// next quote. Either quote character is accepted at each end independently.
					return _htmlLinkTagRx ?? (_htmlLinkTagRx = new Regex(@"<a\s+[^>]*href\s*=\s*[""'](?<link>.+?)[""']", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase));
				}
			}

			/// <summary>
			/// Регулярное выражение для поиска тегов вставки картинок "img".
			/// </summary>
			private static Regex HtmlImageTagRx
			{
				get
				{
					return _htmlImageTagRx ?? (_htmlImageTagRx = new Regex(@"<img\s+[^>]*src\s*=\s*[""'](?<link>.+?)[""']", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase));
				}
			}

			private static StringBuilder UrlBuilder
			{
				get
				{
					return _urlBuilder ?? (_urlBuilder = new StringBuilder());
				}
			}

			/// <summary>
			/// Полный адрес (абсолютный URI) веб-ресурса, по которому осуществляется запрос содержимого блога для синдицирования.
			/// </summary>
			private static Uri BaseUri
			{
				get
				{
					return _baseUri;
				}
				set
				{
					_baseUri = value;
				}
			}
			#endregion

			/// <summary>
			/// Empty content returns an empty string before baseUri is checked. Anchor links are
			/// rewritten first, then image sources.
			/// </summary>
			public static string MakeAbsoluteUrls(Uri baseUri, string content)
			{
				if (string.IsNullOrEmpty(content))
					return string.Empty;

				if (baseUri == null)
					throw new ArgumentNullException("baseUri");
				BaseUri = baseUri;

				return HtmlImageTagRx.Replace(HtmlLinkTagRx.Replace(content, RelativeUrlMatchEvaluator), RelativeUrlMatchEvaluator);
			}

			/// <summary>
			/// Absolute URLs and values that cannot be resolved against BaseUri leave the match
			/// unchanged. For example, a relative "img/a.png" against a base whose path is
			/// "/blog/post.html" becomes "/blog/img/a.png" on the same host.
			/// </summary>
			private static string RelativeUrlMatchEvaluator(Match m)
			{
				if (BaseUri == null)
					throw new InvalidOperationException("Could not find BaseUri!");

				Group g = m.Groups["link"];
				if (!g.Success)
					return m.Value;

				string url = g.Value;

				Uri u;
				if (Uri.TryCreate(url, UriKind.Absolute, out u))
					return m.Value;
				if (!Uri.TryCreate(BaseUri, url, out u))
					return m.Value;

				if (UrlBuilder.Length > 0)
					UrlBuilder.Length = 0;

				UrlBuilder.Append(m.Value);
				// Replace substitutes every occurrence of the relative text within the matched tag
				// text, not only the one inside the attribute.
				UrlBuilder.Replace(url, u.ToString());
				return UrlBuilder.ToString();
			}
		}
		#endregion
	}
}
