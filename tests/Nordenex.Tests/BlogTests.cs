using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Xml;
using Nordenex.Blog;
using Nordenex.Blog.Rating;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// An ASP.NET application domain with the blog module's folder and an English locale, so the
	/// module's messages (quote header, index states, log texts) come from its lang files.
	/// </summary>
	public sealed class BlogSite : IDisposable
	{
		private readonly string root;
		private readonly BlogSiteHost host;

		public BlogSite()
		{
			root = Path.Combine(Path.GetTempPath(), "nordenex-blog-site-" + Guid.NewGuid().ToString("N"));
			string output = Path.GetDirectoryName(new Uri(typeof(BlogSite).Assembly.CodeBase).LocalPath);
			Directory.CreateDirectory(Path.Combine(root, "bin"));
			foreach (string dll in Directory.GetFiles(output, "*.dll"))
				File.Copy(dll, Path.Combine(root, "bin", Path.GetFileName(dll)));
			string module = Path.Combine(BlogTests.RepositoryRoot(), "site/nordenex/modules/Blog");
			foreach (string file in Directory.GetFiles(module, "*", SearchOption.AllDirectories))
			{
				string target = Path.Combine(root, "nordenex/modules/Blog", file.Substring(module.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
			// Without a database BXLoc finds its languages from the folders that hold language.config.
			Directory.CreateDirectory(Path.Combine(root, "nordenex/lang/en"));
			File.WriteAllText(Path.Combine(root, "nordenex/lang/en/language.config"), "");
			File.WriteAllText(Path.Combine(root, "web.config"), "<?xml version=\"1.0\"?><configuration><system.web /></configuration>");
			host = SiteHostBase.Open<BlogSiteHost>(root);
		}

		/// <summary>Runs a static function in the site's domain.</summary>
		public string Run(Func<string> code)
		{
			return host.Run(code);
		}

		public void Dispose()
		{
			SiteHostBase.Close(host, root);
		}
	}

	public class BlogSiteHost : SiteHostBase
	{
		public string Run(Func<string> code)
		{
			// Mono maps the site's paths through the current request; an admin page takes the default locale.
			System.Web.HttpContext.Current = new System.Web.HttpContext(new SimpleWorkerRequest("nordenex/admin/none.aspx", "", TextWriter.Null));
			try
			{
				return code();
			}
			finally
			{
				System.Web.HttpContext.Current = null;
			}
		}
	}

	// Blogs without SQL Server: entities as the code keeps them before a query, the SQL their
	// lists filter with, the rules checked before any SQL runs, post and comment markup, the
	// syndication agent, the search indexer, the rating components and the module.
	public class BlogTests : IClassFixture<BlogSite>
	{
		private readonly BlogSite site;

		public BlogTests(BlogSite site)
		{
			this.site = site;
		}

		// tests/Nordenex.Tests/ lies two folders below the repository root.
		internal static string RepositoryRoot([CallerFilePath] string thisFile = null)
		{
			return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(thisFile)));
		}

		#region Blogs, posts, comments, categories

		[Fact]
		public void ListsOfCommentsAndPostsFilterOnTheirTables()
		{
			// The lists of a post's comments and of a blog's posts.
			BXFilter comments = new BXFilter(new BXFilterItem(BXBlogComment.Fields.PostId, BXSqlFilterOperators.Equal, 12));
			Assert.Matches(@"^\(BlogComment\.\[PostId\] = @f_BlogComment__PostId__\d+\)$", comments.GetConditionString());
			BXFilter posts = new BXFilter(
				new BXFilterItem(BXBlogPost.Fields.Blog.Id, BXSqlFilterOperators.Equal, 4),
				new BXFilterItem(BXBlogPost.Fields.Id, BXSqlFilterOperators.Greater, 12));
			Assert.Matches(@"^\(BlogPost\.\[BlogId\] = @f_BlogPost__BlogId__\d+ AND BlogPost\.\[ID\] > @f_BlogPost__ID__\d+\)$", posts.GetConditionString());
		}

		[Fact]
		public void DeletesAndCountersNeedAnIdBeforeAnySql()
		{
			// A post never saved has no id: its files can't be picked out, so nothing is deleted.
			Assert.Throws<ArgumentException>(() => new BXBlogPost().Delete());
			Assert.Throws<ArgumentException>(() => BXBlogPost2File.Delete(0));
			Assert.Throws<ArgumentException>(() => BXBlogPost.IncrementViewCount(0));
		}

		[Fact]
		public void CommentsAndPostsAreCachedUnderTheirBlog()
		{
			BXBlogComment comment = new BXBlogComment();
			comment.BlogId = 4;
			BXTagCachingScope scope = BXTagCachingScope.Open("nx-test-blog-" + Guid.NewGuid());
			try
			{
				comment.PrepareForTagCaching(scope);
				Assert.Equal(new[] { "blog:4" }, scope.Tags);
			}
			finally
			{
				scope.Close();
			}
			Assert.Equal("blog:all", BXBlogPost.CreateSpecialTag(BXCacheSpecialTagType.New));
			Assert.Equal("blogCategory:new", BXBlogCategory.CreateSpecialTag(BXCacheSpecialTagType.New));
		}

		private class ListedCategory : BXBlogCategory
		{
			public void TagList(BXTagCachingScope scope, BXFilter filter) { PrepareForTagCaching(scope, filter); }
		}

		[Fact]
		public void CategoryListFilteredByIdIsCachedUnderTheCategory()
		{
			BXTagCachingScope scope = BXTagCachingScope.Open("nx-test-category-" + Guid.NewGuid());
			try
			{
				new ListedCategory().TagList(scope, new BXFilter(new BXFilterItem(BXBlogCategory.Fields.Id, BXSqlFilterOperators.Equal, 3)));
				Assert.Equal(new[] { "blogCategory:3" }, scope.Tags);
			}
			finally
			{
				scope.Close();
			}
		}

		[Fact]
		public void PostAuthorsCommentIsNeverModerated()
		{
			BXBlogPost post = new BXBlogPost();
			post.AuthorId = 3;
			BXBlogComment comment = new BXBlogComment();
			comment.AuthorId = 3;
			BXBlogAuthorization authorization = new BXBlogAuthorization(new BXBlog(), post, comment);

			Assert.False(authorization.ShouldBeModerated(comment, null));
			Assert.Throws<ArgumentNullException>(() => authorization.ShouldBeModerated(null, null));
			comment.AuthorId = 5;
			Assert.Throws<ArgumentNullException>(() => authorization.ShouldBeModerated(comment, null));
		}

		#endregion

		#region Post and comment markup

		[Fact]
		public void PostBBCodeAndHtmlBecomeSafeMarkup()
		{
			string bbcode = site.Run(() => new BXBlogPostChain().Process("[b]Hi[/b] <i>[quote]said[/quote]"));
			Assert.Equal("<b>Hi</b> &lt;i&gt;<table class=\"blog-quote\" cellspacing=\"0\"><tr><th>Quote</th></tr><tr><td>said</td></tr></table>", bbcode);

			// Scripts go with their content, links get nofollow and leave the index, a link to nowhere
			// keeps only its text, and relative images are made absolute against the post.
			string html = site.Run(() =>
			{
				BXBlogPostHtmlProcessor processor = new BXBlogPostHtmlProcessor();
				processor.ParentUrl = new Uri("http://blog.example/post/");
				return processor.Process("<p>Hi <script>alert(1)</script><a href=\"http://o.example/x\" rel=\"me\" onclick=\"y()\">link</a><a>plain</a><img src=\"/i.png\"></p>");
			});
			Assert.Equal("<p>Hi <!--noindex--><a href=\"http://o.example/x\" rel=\"nofollow\">link</a><!--/noindex-->plain<img src=\"http://blog.example/i.png\" border=\"0\"/></p>", html.Trim());
		}

		[Fact]
		public void CutIsShownInFullOrHiddenBehindItsPreview()
		{
			string shown = site.Run(() => new BXBlogPostChain().Process("a[cut=More]long[/cut][preview]short[/preview]"));
			string hidden = site.Run(() =>
			{
				BXBlogPostChain chain = new BXBlogPostChain();
				chain.HideCut = true;
				chain.RenderHideCut += (s, e) => e.Writer.Write("<" + e.Option + ">");
				return chain.Process("a[cut=More]long[/cut][preview]short[/preview]");
			});
			Assert.Equal("along", shown);
			Assert.Equal("a<More>short", hidden);

			BXBlogPostHtmlProcessor html = new BXBlogPostHtmlProcessor();
			Assert.Equal("long", html.Process("<preview>short</preview><cut>long</cut>").Trim());
			html.HideCut = true;
			Assert.Equal("short", html.Process("<preview>short</preview><cut>long</cut>").Trim());
		}

		[Fact]
		public void TextForTheIndexHasNoMarkup()
		{
			IBXBlogPostProcessor html = new BXBlogPostHtmlProcessor();
			Assert.Equal(" Hi & bye ", html.ConvertToText("<p>Hi &amp; <style>p{}</style>bye</p>"));
			Assert.Equal("bold [x]", site.Run(() => ((IBXBlogPostProcessor)new BXBlogPostChain()).ConvertToText("[B]bold[/b] [x]")));
		}

		[Fact]
		public void CommentsAreEncodedAndTheirImagesCanBeDenied()
		{
			string comment = site.Run(() =>
			{
				BXBlogCommentChain chain = new BXBlogCommentChain();
				chain.EnableImages = false;
				return chain.Process("<b>[i]x[/i]</b>[img]http://e.example/a.png[/img]");
			});
			// The denied image stays as text, and its address as a plain link.
			Assert.Equal("&lt;b&gt;<i>x</i>&lt;/b&gt;[img]<!--noindex--><a href=\"http://e.example/a.png\" rel=\"nofollow\">http://e.example/a.png</a><!--/noindex-->[/img]", comment);
		}

		#endregion

		#region Syndication

		[Fact]
		public void ImportOfAnUnknownBlogBacksOffWhenItsAgentStays()
		{
			// Blog 0 is never looked up; stopping the task would delete its agent, which needs the
			// database, so the run ends as a failed one and the next waits twice the hour.
			string result = site.Run(() =>
			{
				BXSchedulerAgent agent = new BXSchedulerAgent();
				BXParamsBag<object> parameters = new BXParamsBag<object>();
				parameters["BlogId"] = 0;
				bool again = new BXBlogSyndicationAgentExecutor().Execute(agent, parameters);
				return again + "|" + agent.Period.TotalMinutes + "|" + agent.Parameters["CurrentAgentExecutorPeriod"];
			});
			Assert.Equal("True|120|120", result);
		}

		[Fact]
		public void SyndicationNeedsAnAgentAndItsBlog()
		{
			BXBlogSyndicationAgentExecutor executor = new BXBlogSyndicationAgentExecutor();
			Assert.Throws<ArgumentNullException>(() => executor.Execute(null, new BXParamsBag<object>()));
			Assert.Throws<ArgumentNullException>(() => executor.Execute(new BXSchedulerAgent(), null));

			BXBlogSyndication syndication = new BXBlogSyndication();
			Assert.False(syndication.Start());
			syndication.Enabled = true;
			Assert.Throws<ArgumentException>(() => syndication.Start());
		}

		#endregion

		#region Search

		[Fact]
		public void IndexerReportsItsStatesFromItsMessages()
		{
			string described = site.Run(() =>
			{
				StringBuilder text = new StringBuilder();
				foreach (int state in new[] { 0, 5, 7, 42 })
				{
					BXParamsBag<object> own = new BXParamsBag<object>();
					own["state"] = state;
					own["errorType"] = "E";
					own["errorMessage"] = "<m>";
					BXParamsBag<object> status = new BXParamsBag<object>();
					status["nordenex_blog"] = own;
					BXCommand describe = new BXCommand("Nordenex.Search.DescribeIndexers");
					describe.Parameters["status"] = status;
					BXBlogIndexController.DescribeIndexers(describe);
					foreach (BXCommandResult result in describe.CommandResultDictionary.Values)
						text.Append(((BXParamsBag<object>)result.Result)["htmlMessage"]);
					text.Append('|');
				}
				return text.ToString();
			});
			Assert.Equal("Not started.|Finished.|Error E: &lt;m&gt;||", described);
		}

		[Fact]
		public void IndexerRunsOnlyWhenAskedAndNotFinished()
		{
			BXCommand other = new BXCommand("Nordenex.Search.RunIndexers");
			other.Parameters["indexers"] = new string[] { "nordenex_iblock" };
			BXBlogIndexController.RunIndexers(other);
			Assert.Empty(other.CommandResultDictionary);

			BXParamsBag<object> own = new BXParamsBag<object>();
			own["finished"] = true;
			BXParamsBag<object> state = new BXParamsBag<object>();
			state["nordenex_blog"] = own;
			BXCommand finished = new BXCommand("Nordenex.Search.RunIndexers");
			finished.Parameters["state"] = state;
			BXBlogIndexController.RunIndexers(finished);
			Assert.Empty(finished.CommandResultDictionary);
			Assert.False(own.ContainsKey("started"));
		}

		#endregion

		#region Rating components

		[Fact]
		public void FactoryMakesTheComponentsAndTheirSettingsSurviveXmlAndJson()
		{
			BXBlogRatingComponentFactory factory = BXBlogRatingComponentFactory.Instance;
			Assert.IsType<BXBlogCommentVotingComponent>(factory.Create(typeof(BXBlogCommentVotingComponent).FullName.ToLower(), 1, null));
			BXBloggingActivityConfig config = (BXBloggingActivityConfig)factory.CreateConfigByXmlTagName("bloggingActivityConfig");
			config.WeekCommentCoef = 0.25;

			StringBuilder xml = new StringBuilder();
			using (XmlWriter writer = XmlWriter.Create(xml, new XmlWriterSettings { OmitXmlDeclaration = true }))
				config.SaveToXml(writer, null);
			BXBloggingActivityConfig read = new BXBloggingActivityConfig();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml.ToString())))
				read.ReadFromXml(reader, null);
			Assert.True(config.Equals(read));

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			BXBloggingActivityConfig fromJson = new BXBloggingActivityConfig();
			fromJson.Deserialize(config.Serialize(serializer), serializer);
			Assert.Equal(0.25, fromJson.WeekCommentCoef);
		}

		[Fact]
		public void UnknownComponentsAndBadSettingsFallBack()
		{
			BXBlogRatingComponentFactory factory = BXBlogRatingComponentFactory.Instance;
			Assert.Null(factory.Create("Nordenex.Forum.Unknown", 1, null));
			Assert.False(factory.IsConfigXmlTagNameSupported("BloggingActivityConfig"));

			BXBloggingActivityConfig config = new BXBloggingActivityConfig();
			config.TodayPostCoef = 3;
			using (XmlReader reader = XmlReader.Create(new StringReader("<bloggingActivityConfig todayPostCoef=\"x\" weekPostCoef=\"2.5\" />")))
				config.ReadFromXml(reader, null);
			Assert.Equal(20.0, config.TodayPostCoef);
			Assert.Equal(2.5, config.WeekPostCoef);
			Assert.Throws<ArgumentException>(() => config.Assign(new BXBlogPostingActivityConfig()));
		}

		#endregion

		#region Module and installer

		[Fact]
		public void ModuleAnswersItsEvents()
		{
			BXBlogModule module = new BXBlogModule();
			BXCommand options = new BXCommand("Nordenex.Main.OnGlobalOptionsEdit");
			module.ReceiveMessage(options);
			Assert.Equal("~\\nordenex\\modules\\blog\\Options.ascx", Assert.Single(options.CommandResultDictionary).Value.Result);

			string filter = site.Run(() =>
			{
				BXCommand command = new BXCommand("Nordenex.Search.ProvideFilter");
				new BXBlogModule().ReceiveMessage(command);
				BXParamsBag<string> bag = (BXParamsBag<string>)command.CommandResultDictionary["0"].Result;
				return bag["id"] + "|" + bag["name"] + "|" + BXBlogModuleConfiguration.Name;
			});
			Assert.Equal("blog|Blogs|Blogs", filter);

			// The installer creates every operation the module declares.
			Assert.Equal(13, BXBlog.Operations.GetNames().Length);
			Assert.Contains("BlogPostComment", BXBlog.Operations.GetNames());
		}

		[Fact]
		public void ModuleIgnoresForeignEventsAndNeedsAMessageKey()
		{
			BXBlogModule module = new BXBlogModule();
			module.ReceiveMessage(null);
			BXCommand noSite = new BXCommand("Nordenex.Main.Site.OnDelete");
			module.ReceiveMessage(noSite);
			Assert.Empty(noSite.CommandResultDictionary);
			BXCommand noRatedItem = new BXCommand("Nordenex.CommunicationUtility.OnCreateRatingVoting");
			module.ReceiveMessage(noRatedItem);
			Assert.Empty(noRatedItem.CommandResultDictionary);

			Assert.Throws<ArgumentException>(() => BXBlogModule.GetMessage(""));
		}

		#endregion
	}
}
