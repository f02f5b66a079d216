/*
 * Checks blogs against a database site. The helpers create a category and a blog, create posts,
 * and re-read a blog through GetList so that the counters written in the database are seen. The
 * tests check post, comment and view counters through publishing and deleting, and they write an
 * RSS feed and import it into another blog through the syndication agent, with a local
 * HttpListener serving it. They also check that syndication backs off or stops, and that a
 * posting-activity rating weighs posts by age. Each test runs inside site.Host.Run and returns one
 * joined string that is compared in a single assertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Nordenex.Blog;
using Nordenex.Blog.Rating;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Rating;
using Nordenex.Services.Syndication;
using Xunit;

namespace Nordenex.Tests
{
	// Blogs on the stand-in: posts, comments, counters, feeds and the blog's indexing.
	public partial class CommunityDatabaseTests
	{
		// A blog of the given owner in a category of its own, on site s1.
		internal static BXBlog NewBlog(int ownerId, string slug)
		{
			// The category is bound to site s1 and created first, because the blog is linked to it
			// by its Id.
			BXBlogCategory category = new BXBlogCategory { Name = "Category " + slug, Sort = 10 };
			category.SetSiteIds(new[] { "s1" });
			category.Create();
			BXBlog blog = new BXBlog { Name = "Blog " + slug, Slug = slug, OwnerId = ownerId, Active = true };
			blog.SetCategoryIds(new[] { category.Id });
			blog.Create();
			return blog;
		}

		internal static BXBlogPost NewPost(BXBlog blog, int authorId, string title, string content, bool published)
		{
			// DatePublished is now, so these posts count as today's posts in the posting-activity
			// rating.
			BXBlogPost post = new BXBlogPost { BlogId = blog.Id, AuthorId = authorId, Title = title, Content = content, IsPublished = published, DatePublished = DateTime.Now };
			post.Create();
			return post;
		}

		// The blog as the database holds it (the blog GetById caches misses the counters that the
		// procedures write).
		internal static BXBlog Blog(int id)
		{
			// Reads the blog through GetList filtered by Id and takes the first row; an unknown id
			// leaves the list empty and indexing fails.
			return BXBlog.GetList(new BXFilter(new BXFilterItem(BXBlog.Fields.Id, BXSqlFilterOperators.Equal, id)), null)[0];
		}

		[Fact]
		public void BlogPostsAndCommentsKeepTheCountersOfBlogAndPost()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("blog-owner"), reader = NewUser("blog-reader");
				BXBlog blog = NewBlog(owner, "first");
				BXBlogPost first = NewPost(blog, owner, "First", "[b]Hi[/b] <script>alert(1)</script>\n[url=javascript:alert(1)]x[/url]", true);
				BXBlogPost draft = NewPost(blog, owner, "Draft", "text", false);
				BXBlogComment comment = new BXBlogComment { BlogId = blog.Id, AuthorId = reader, Content = "Nice" };
				// The comment's post is set through SetValue("PostId").
				comment.SetValue("PostId", first.Id);
				comment.Create();
				// One view and one comment on the published post; the unpublished draft adds
				// nothing to the blog's or the user's post count.
				BXBlogPost.IncrementViewCount(first.Id);

				List<string> r = new List<string>();
				BXBlog stored = Blog(blog.Id);
				BXBlogPost storedFirst = BXBlogPost.GetById(first.Id);
				r.Add(stored.Categories[0].Name + " posts=" + stored.PostCount + " comments=" + stored.CommentCount
					+ " post.comments=" + storedFirst.CommentCount + " views=" + storedFirst.ViewCount + " user.posts=" + BXBlogUser.GetById(owner).PostCount);
				// The stored content goes through the blog chain when read, which encodes the
				// script, breaks "alert(1)" with "<wbr/>&shy;" and rewrites the javascript: link.
				r.Add(new BXBlogPostChain().Process(storedFirst.Content));

				draft.IsPublished = true;
				// Publishing the draft raises the published list, the blog's count and the user's
				// count to 2.
				draft.Update();
				r.Add("published=" + BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, blog.Id),
					new BXFilterItem(BXBlogPost.Fields.IsPublished, BXSqlFilterOperators.Equal, true)), null).Count + " blog.posts=" + Blog(blog.Id).PostCount
					+ " user.posts=" + BXBlogUser.GetById(owner).PostCount);

				// Deleting the post removes its comment rows and lowers the blog's and the user's
				// counts back to 1 and comments to 0.
				first.Delete();
				stored = Blog(blog.Id);
				r.Add("after delete: posts=" + stored.PostCount + " comments=" + stored.CommentCount + " rows=" + BXBlogComment.GetList(null, null).Count
					+ " user.posts=" + BXBlogUser.GetById(owner).PostCount);
				// Deleting the blog brings the owner's post count to 0.
				stored.Delete();
				r.Add("blog deleted: user.posts=" + BXBlogUser.GetById(owner).PostCount);
				return string.Join("\n", r.ToArray());
			});
			Assert.Equal("Category first posts=1 comments=1 post.comments=1 views=1 user.posts=1\n"
				+ "<b>Hi</b> &lt;script&gt;alert(1<wbr/>&shy;)&lt;/script&gt;<br />\n<!--noindex--><a href=\"http://alert(1)\" rel=\"nofollow\">x</a><!--/noindex-->\n"
				+ "published=2 blog.posts=2 user.posts=2\nafter delete: posts=1 comments=0 rows=0 user.posts=1\nblog deleted: user.posts=0", result);
		}

		// The blog's feed: RSS 2.0 with the Atom 1.0 extensions (self link, an item's published
		// date), written by the core's syndication writers from the blog's published posts.
		internal static string WriteFeed(BXBlog blog, string selfUrl)
		{
			// The channel gets an Atom self link as an extension, and each published post, newest
			// Id first, becomes an item.
			BXRss20Feed feed = BXRss20Feed.Create();
			BXRss20Channel channel = feed.CreateChannel();
			channel.Title = blog.Name;
			channel.Link = "http://127.0.0.1/blogs/" + blog.Slug + "/";
			channel.Description = blog.Name;
			BXAtom10Link self = BXAtom10Link.Create();
			self.Href = selfUrl;
			self.Rel = BXAtom10LinkRelationType.Self;
			self.Type = "application/rss+xml";
			channel.ElementExtensions.Add(self);
			BXBlogPostChain chain = new BXBlogPostChain();
			foreach (BXBlogPost post in BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, blog.Id),
				new BXFilterItem(BXBlogPost.Fields.IsPublished, BXSqlFilterOperators.Equal, true)), new BXOrderBy(new BXOrderByPair(BXBlogPost.Fields.Id, BXOrderByDirection.Desc))))
			{
				BXRss20ChannelItem item = channel.Items.Create();
				item.Title = post.Title;
				// An item's link is the channel link plus the post id and "/", for example
				// ".../feedsource/12/".
				item.Link = channel.Link + post.Id + "/";
				item.Description = chain.Process(post.Content);
				// The guid "post-<id>" is not a permalink; the importer's records are looked up by
				// it later.
				item.Guid = new BXRss20ChannelItemGuid { Guid = "post-" + post.Id, IsPermaLink = false };
				BXAtom10Published published = BXAtom10Published.Create();
				// The published date is written in UTC.
				published.Value = post.DatePublished.ToUniversalTime();
				item.ElementExtensions.Add(published);
			}
			StringWriter text = new StringWriter();
			// The XmlWriter leaves out the XML declaration and is disposed before the text is
			// read, so all its output is flushed.
			using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
				feed.SaveToXml(writer);
			return text.ToString();
		}

		[Fact]
		public void BlogFeedIsWrittenAndImportedIntoAnotherBlogOnce()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("feed-owner");
				BXBlog source = NewBlog(owner, "feedsource");
				int older = NewPost(source, owner, "Older", "[i]one[/i]", true).Id;
				int newer = NewPost(source, owner, "Newer", "two [url=http://example.org/]link[/url]", true).Id;

				// Port 0 makes the listener pick a free port, which is read and then released so
				// that the HttpListener below can take it; the URL must be known before the feed
				// is written because the self link contains it.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/feed.xml";
				probe.Stop();
				string xml = WriteFeed(source, url);
				// The feed is served by a listener on the loopback (the importer asks over HTTP).
				HttpListener listener = new HttpListener();
				// An HttpListener prefix must end in "/", so the URL is cut after its last slash.
				listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
				listener.Start();
				// The background thread answers every request with the same feed; once the
				// listener is closed GetContext throws, and the catch ends the loop.
				new Thread(() =>
				{
					try
					{
						while (true)
						{
							HttpListenerContext c = listener.GetContext();
							byte[] body = Encoding.UTF8.GetBytes(xml);
							c.Response.ContentType = "application/rss+xml; charset=utf-8";
							c.Response.OutputStream.Write(body, 0, body.Length);
							c.Response.Close();
						}
					}
					catch (Exception) { }
				}) { IsBackground = true }.Start();

				try
				{
					BXBlog target = NewBlog(owner, "feedtarget");
					// The target blog's syndication reads the feed URL; Updateable is false.
					BXBlogSyndication syndication = new BXBlogSyndication(target.Id) { FeedUrl = url, Enabled = true, Updateable = false };
					syndication.Save();
					List<string> r = new List<string>();
					// Two runs: the first creates both posts, and the second processes both again
					// but creates none because their guids are already recorded.
					for (int run = 0; run < 2; run++)
					{
						BXSchedulerAgent agent = new BXSchedulerAgent("feed");
						agent.Parameters.Add("BlogId", target.Id);
						BXBlogSyndicationAgentExecutor executor = new BXBlogSyndicationAgentExecutor();
						bool again = executor.Execute(agent, agent.Parameters);
						r.Add(again + " processed=" + executor.ProcessedPosts + " created=" + executor.CreatedPosts);
					}
					foreach (BXBlogPost post in BXBlogPost.GetList(new BXFilter(new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, target.Id)),
						new BXOrderBy(new BXOrderByPair(BXBlogPost.Fields.Id, BXOrderByDirection.Asc))))
						r.Add(post.Title + ": " + post.Content + " " + post.IsPublished + " "
							+ (BXBlogPostSyndication.Find(target.Id, "post-" + (post.Title == "Older" ? older : newer), null).PostId == post.Id));
					// PostUrl keeps the source item's link; ids are replaced by placeholders so
					// the expected text does not depend on them.
					r.Add("blog.posts=" + Blog(target.Id).PostCount + " " + BXBlogPostSyndication.Find(target.Id, "post-" + older, null).PostUrl.Replace("/" + older + "/", "/OLDER/"));
					// The self URL, the post ids and the guids vary per run, so they are replaced
					// before comparing.
					r.Add(xml.Replace(url, "SELF").Replace("/" + older + "/", "/OLDER/").Replace("/" + newer + "/", "/NEWER/")
						.Replace("post-" + older, "post-OLDER").Replace("post-" + newer, "post-NEWER"));
					return string.Join("\n", r.ToArray());
				}
				finally
				{
					listener.Close();
				}
			});
			// The comparison stops at the first published element, because its value is the run's
			// time.
			string published = "<published xmlns=\"http://www.w3.org/2005/Atom\">";
			Assert.Equal("True processed=2 created=2\nTrue processed=2 created=0\n"
				+ "Older: <i>one</i> True True\nNewer: two <a href=\"http://example.org/\" rel=\"nofollow\">link</a> True True\nblog.posts=2 http://127.0.0.1/blogs/feedsource/OLDER/\n"
				+ "<rss version=\"2.0\"><channel><title><![CDATA[Blog feedsource]]></title><link>http://127.0.0.1/blogs/feedsource/</link>"
				+ "<description><![CDATA[Blog feedsource]]></description><generator><![CDATA[Nordenex ASP.NET CMS]]></generator><docs>http://cyber.law.harvard.edu/rss/rss.html</docs>"
				+ "<link href=\"SELF\" rel=\"self\" type=\"application/rss+xml\" xmlns=\"http://www.w3.org/2005/Atom\" />"
				+ "<item><title><![CDATA[Newer]]></title><link>http://127.0.0.1/blogs/feedsource/NEWER/</link>"
				+ "<description><![CDATA[two <!--noindex--><a href=\"http://example.org/\" rel=\"nofollow\">link</a><!--/noindex-->]]></description>"
				+ "<guid isPermaLink=\"false\">post-NEWER</guid>" + published,
				result.Substring(0, result.IndexOf(published) + published.Length));
			Assert.Contains("<guid isPermaLink=\"false\">post-OLDER</guid>" + published, result);
		}

		[Fact]
		public void BlogSyndicationBacksOffOnAnUnreachableFeedAndStopsForAnInactiveBlog()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("synd-owner");
				// The port is released again, so the URL points at nothing that answers.
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				string nowhere = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/feed.xml";
				probe.Stop();
				List<string> r = new List<string>();
				foreach (string kind in new[] { "active", "inactive", "empty" })
				{
					BXBlog blog = NewBlog(owner, "synd" + kind);
					// The "empty" blog gets an empty feed address; the other two get the
					// unreachable one.
					new BXBlogSyndication(blog.Id) { FeedUrl = kind == "empty" ? "" : nowhere, Enabled = true }.Save();
					if (kind == "inactive")
					{
						BXBlog stored = Blog(blog.Id);
						stored.Active = false;
						stored.Update();
					}
					// The agent the syndication's start saved, run twice as the scheduler would.
					BXSchedulerAgent agent = BXSchedulerAgent.GetByName("BXBlogSyndication{BlogId=" + blog.Id + "}");
					string runs = "";
					// The loop runs at most twice and stops as soon as the agent is no longer
					// stored.
					for (int run = 0; run < 2 && agent != null; run++)
					{
						runs += new BXBlogSyndicationAgentExecutor().Execute(agent, agent.Parameters) + " " + agent.Period.TotalMinutes + "; ";
						// The lookup only checks that the agent still exists; the local object is
						// kept because its Period is the one the executor changed.
						agent = BXSchedulerAgent.GetByName(agent.Name) != null ? agent : null;
					}
					r.Add(runs + "enabled=" + BXBlogSyndication.Find(blog.Id, null).Enabled + " posts=" + Blog(blog.Id).PostCount);
				}
				return string.Join("\n", r.ToArray());
			});
			// An unreachable feed doubles the period from the hour; an inactive blog or an empty address ends the syndication.
			Assert.Equal("True 120; True 240; enabled=True posts=0\nFalse 60; enabled=False posts=0\nFalse 60; enabled=False posts=0", result);
		}

		[Fact]
		public void BlogPostingActivityWeighsThePostsByTheRatingsCoefficients()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("posting-owner");
				BXBlog busy = NewBlog(owner, "postingbusy"), quiet = NewBlog(owner, "postingquiet");
				NewPost(busy, owner, "Today", "text", true);
				NewPost(busy, owner, "Today too", "text", true);
				// Three days back counts as this week, and the twelve-day-old post in the quiet
				// blog counts as this month.
				new BXBlogPost { BlogId = busy.Id, AuthorId = owner, Title = "Week", Content = "text", IsPublished = true, DatePublished = DateTime.Now.AddDays(-3) }.Create();
				new BXBlogPost { BlogId = quiet.Id, AuthorId = owner, Title = "Month", Content = "text", IsPublished = true, DatePublished = DateTime.Now.AddDays(-12) }.Create();

				// A rating of blogs made of the posting activity, engaged and calculated by its synchronizer.
				BXRating rating = new BXRating { Name = "Posting", Active = true, BoundEntityTypeId = "BLOG" };
				// Weights: 100 for each post today, 7 for this week, 1 for this month.
				rating.AddComponentConfig(new BXBlogPostingActivityConfig { TodayPostCoef = 100, WeekPostCoef = 7, MonthPostCoef = 1 });
				rating.Create();
				EngageAndCalculate(new BXBlogPostingActivitySynchronizer(), rating.Id);
				// Reads the component's current value for a blog as a rated item of type BLOG.
				Func<BXBlog, double> value = b => new BXBlogPostingActivityComponent(rating.Id, new BXRatedItem("BLOG", b.Id.ToString(), "BLOG")).GetValue();
				string r = value(busy) + " " + value(quiet);

				// A third post today: its save queues the rating synchronizer's agent of the blog's
				// actions (SyncByBlog recounts the blog), run here as the scheduler would.
				NewPost(busy, owner, "Today three", "text", true);
				// Each matching agent is executed until Execute returns false.
				foreach (BXSchedulerAgent agent in BXSchedulerAgent.GetList())
					if (agent.Name.StartsWith("RatingSync:{Act:[BlogSync.", StringComparison.Ordinal))
						while (new BXRatingSynchronizer().Execute(agent, agent.Parameters)) { }
				return r + "\n" + value(busy);
			});
			// Two posts today and one this week weigh 2 * 100 + 7, one this month 1; a third post today 100 more.
			Assert.Equal("207 1\n307", result);
		}
	}
}
