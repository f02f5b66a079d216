/*
 * Tests for the blog module against a shared BlogSite fixture: code that needs the site's hosting
 * environment or its lang-file messages goes through site.Host.Run, and the rest runs directly in
 * the test. The tag-caching tests each open a uniquely named scope and close it in a finally
 * block, so a failed assertion still closes it. Most tests compare the output of the markup
 * processors, the indexer and the module's message handling with exact strings. Others check which
 * argument or state errors are raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
	/// <summary>A site made from site/: the blog module's messages come from its lang files.</summary>
	public sealed class BlogSite : InstalledSite
	{
	}

	// Blogs in a site made from site/ (main installed, no blog tables): the rules checked before
	// any SQL runs, post and comment markup, the syndication agent, the search indexer, the rating
	// components and the module.
	public class BlogTests : IClassFixture<BlogSite>
	{
		/// <summary>
		/// xUnit builds one BlogSite for the whole class and passes that same instance to every
		/// test's constructor.
		/// </summary>
		private readonly BlogSite site;

		public BlogTests(BlogSite site)
		{
			this.site = site;
		}

		#region Blogs, posts, comments, categories

		[Fact]
		public void DeletesAndCountersNeedAnIdBeforeAnySql()
		{
			// A post never saved has no id: its files can't be picked out, so nothing is deleted.
			Assert.Throws<ArgumentException>(() => new BXBlogPost().Delete());
			// Id 0 is rejected with ArgumentException, the same way an unsaved post's missing id
			// is.
			Assert.Throws<ArgumentException>(() => BXBlogPost2File.Delete(0));
			Assert.Throws<ArgumentException>(() => BXBlogPost.IncrementViewCount(0));
		}

		[Fact]
		public void CommentsAndPostsAreCachedUnderTheirBlog()
		{
			BXBlogComment comment = new BXBlogComment();
			comment.BlogId = 4;
			// A Guid in the name keeps this scope apart from any other scope opened in the same
			// run.
			BXTagCachingScope scope = BXTagCachingScope.Open("nx-test-blog-" + Guid.NewGuid());
			try
			{
				comment.PrepareForTagCaching(scope);
				// A comment is tagged under its blog's id, so BlogId 4 gives exactly one tag,
				// "blog:4".
				Assert.Equal(new[] { "blog:4" }, scope.Tags);
			}
			finally
			{
				scope.Close();
			}
			// The New special tag differs by type: posts get "blog:all" while categories get
			// "blogCategory:new".
			Assert.Equal("blog:all", BXBlogPost.CreateSpecialTag(BXCacheSpecialTagType.New));
			Assert.Equal("blogCategory:new", BXBlogCategory.CreateSpecialTag(BXCacheSpecialTagType.New));
		}

		/// <summary>
		/// Lets the test call the filter overload of PrepareForTagCaching from outside the class.
		/// </summary>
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
				// A filter of Id equal to 3 narrows the list's tag to that single category,
				// "blogCategory:3".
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

			// The post's author and the comment's author are both 3, so this returns false without
			// touching the null second argument.
			Assert.False(authorization.ShouldBeModerated(comment, null));
			Assert.Throws<ArgumentNullException>(() => authorization.ShouldBeModerated(null, null));
			comment.AuthorId = 5;
			// Once the authors differ (5 against 3), the null second argument raises
			// ArgumentNullException, so it is only checked after the author comparison.
			Assert.Throws<ArgumentNullException>(() => authorization.ShouldBeModerated(comment, null));
		}

		#endregion

		#region Post and comment markup

		[Fact]
		public void PostBBCodeAndHtmlBecomeSafeMarkup()
		{
			// The quote header "Quote" comes from the site's lang files. The raw <i> is encoded to
			// &lt;i&gt;, while [b] becomes a real tag.
			string bbcode = site.Host.Run(() => new BXBlogPostChain().Process("[b]Hi[/b] <i>[quote]said[/quote]"));
			Assert.Equal("<b>Hi</b> &lt;i&gt;<table class=\"blog-quote\" cellspacing=\"0\"><tr><th>Quote</th></tr><tr><td>said</td></tr></table>", bbcode);

			// Scripts go with their content, links get nofollow and leave the index, a link to nowhere
			// keeps only its text, and relative images are made absolute against the post.
			string html = site.Host.Run(() =>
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
			string shown = site.Host.Run(() => new BXBlogPostChain().Process("a[cut=More]long[/cut][preview]short[/preview]"));
			string hidden = site.Host.Run(() =>
			{
				BXBlogPostChain chain = new BXBlogPostChain();
				chain.HideCut = true;
				// The handler writes the cut's option in angle brackets, so "<More>" in the result
				// shows both where the cut was and which label it had.
				chain.RenderHideCut += (s, e) => e.Writer.Write("<" + e.Option + ">");
				return chain.Process("a[cut=More]long[/cut][preview]short[/preview]");
			});
			// With the cut shown, its content stays inline and the preview is dropped: "a" plus
			// "long".
			Assert.Equal("along", shown);
			Assert.Equal("a<More>short", hidden);

			BXBlogPostHtmlProcessor html = new BXBlogPostHtmlProcessor();
			// The HTML processor works here without the hosted site.
			Assert.Equal("long", html.Process("<preview>short</preview><cut>long</cut>").Trim());
			html.HideCut = true;
			Assert.Equal("short", html.Process("<preview>short</preview><cut>long</cut>").Trim());
		}

		[Fact]
		public void TextForTheIndexHasNoMarkup()
		{
			IBXBlogPostProcessor html = new BXBlogPostHtmlProcessor();
			// The style element goes with its content, &amp; is decoded to &, and each p tag
			// leaves a space at its end of the text.
			Assert.Equal(" Hi & bye ", html.ConvertToText("<p>Hi &amp; <style>p{}</style>bye</p>"));
			// BBCode tags match regardless of case ([B] closed by [/b]), and the unknown [x] stays
			// as text.
			Assert.Equal("bold [x]", site.Host.Run(() => ((IBXBlogPostProcessor)new BXBlogPostChain()).ConvertToText("[B]bold[/b] [x]")));
		}

		[Fact]
		public void CommentsAreEncodedAndTheirImagesCanBeDenied()
		{
			string comment = site.Host.Run(() =>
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
		public void ImportOfAnUnknownBlogEndsItsTask()
		{
			// Blog 0 is never looked up: the task is stopped (its agent deleted) and not run again.
			bool again = site.Host.Run(() =>
			{
				BXParamsBag<object> parameters = new BXParamsBag<object>();
				parameters["BlogId"] = 0;
				return new BXBlogSyndicationAgentExecutor().Execute(new BXSchedulerAgent(), parameters);
			});
			// False tells the scheduler not to run this agent again.
			Assert.False(again);
		}

		[Fact]
		public void SyndicationNeedsAnAgentAndItsBlog()
		{
			BXBlogSyndicationAgentExecutor executor = new BXBlogSyndicationAgentExecutor();
			Assert.Throws<ArgumentNullException>(() => executor.Execute(null, new BXParamsBag<object>()));
			Assert.Throws<ArgumentNullException>(() => executor.Execute(new BXSchedulerAgent(), null));

			BXBlogSyndication syndication = new BXBlogSyndication();
			// A disabled syndication returns false from Start. An enabled one with no blog set
			// raises ArgumentException instead.
			Assert.False(syndication.Start());
			syndication.Enabled = true;
			Assert.Throws<ArgumentException>(() => syndication.Start());
		}

		#endregion

		#region Search

		[Fact]
		public void IndexerReportsItsStatesFromItsMessages()
		{
			string described = site.Host.Run(() =>
			{
				StringBuilder text = new StringBuilder();
				// The expected output below maps these states: 0 gives "Not started.", 5 gives
				// "Finished.", 7 gives the error type and the HTML-encoded message, and 42 gives
				// nothing.
				foreach (int state in new[] { 0, 5, 7, 42 })
				{
					BXParamsBag<object> own = new BXParamsBag<object>();
					own["state"] = state;
					own["errorType"] = "E";
					own["errorMessage"] = "<m>";
					BXParamsBag<object> status = new BXParamsBag<object>();
					// The indexer reads only its own entry, keyed "nordenex_blog", from the shared
					// status bag.
					status["nordenex_blog"] = own;
					BXCommand describe = new BXCommand("Nordenex.Search.DescribeIndexers");
					describe.Parameters["status"] = status;
					BXBlogIndexController.DescribeIndexers(describe);
					foreach (BXCommandResult result in describe.CommandResultDictionary.Values)
						text.Append(((BXParamsBag<object>)result.Result)["htmlMessage"]);
					// The separator is written even when no result came back, so state 42 still
					// leaves an empty slot.
					text.Append('|');
				}
				return text.ToString();
			});
			Assert.Equal("Not started.|Finished.|Error E: &lt;m&gt;||", described);
		}

		#endregion

		#region Rating components

		[Fact]
		public void FactoryMakesTheComponentsAndTheirSettingsSurviveXmlAndJson()
		{
			BXBlogRatingComponentFactory factory = BXBlogRatingComponentFactory.Instance;
			// A lowercased type name still finds the component. Config tag names, by contrast, are
			// matched with their exact case (see the test below).
			Assert.IsType<BXBlogCommentVotingComponent>(factory.Create(typeof(BXBlogCommentVotingComponent).FullName.ToLower(), 1, null));
			BXBloggingActivityConfig config = (BXBloggingActivityConfig)factory.CreateConfigByXmlTagName("bloggingActivityConfig");
			config.WeekCommentCoef = 0.25;

			StringBuilder xml = new StringBuilder();
			// The XML declaration is omitted so the reader starts directly at the config element.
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
			// An unknown component name yields null, not an exception.
			Assert.Null(factory.Create("Nordenex.Forum.Unknown", 1, null));
			Assert.False(factory.IsConfigXmlTagNameSupported("BloggingActivityConfig"));

			BXBloggingActivityConfig config = new BXBloggingActivityConfig();
			config.TodayPostCoef = 3;
			using (XmlReader reader = XmlReader.Create(new StringReader("<bloggingActivityConfig todayPostCoef=\"x\" weekPostCoef=\"2.5\" />")))
				config.ReadFromXml(reader, null);
			// The unparsable "x" replaces the earlier 3 with 20 rather than leaving it, while the
			// valid 2.5 is read as written.
			Assert.Equal(20.0, config.TodayPostCoef);
			Assert.Equal(2.5, config.WeekPostCoef);
			// Assigning from a config of a different type raises ArgumentException.
			Assert.Throws<ArgumentException>(() => config.Assign(new BXBlogPostingActivityConfig()));
		}

		#endregion

		#region Module and installer

		[Fact]
		public void ModuleProvidesItsSearchFilter()
		{
			string filter = site.Host.Run(() =>
			{
				BXCommand command = new BXCommand("Nordenex.Search.ProvideFilter");
				new BXBlogModule().ReceiveMessage(command);
				// The module stores its filter as the command's result under the key "0".
				BXParamsBag<string> bag = (BXParamsBag<string>)command.CommandResultDictionary["0"].Result;
				return bag["id"] + "|" + bag["name"] + "|" + BXBlogModuleConfiguration.Name;
			});
			// The name "Blogs" comes from the lang files and matches the configuration's Name.
			Assert.Equal("blog|Blogs|Blogs", filter);
		}

		[Fact]
		public void ModuleIgnoresForeignEvents()
		{
			BXBlogModule module = new BXBlogModule();
			BXCommand noSite = new BXCommand("Nordenex.Main.Site.OnDelete");
			module.ReceiveMessage(noSite);
			// These events arrive without the parameters they name, so the module adds no result
			// for them.
			Assert.Empty(noSite.CommandResultDictionary);
			BXCommand noRatedItem = new BXCommand("Nordenex.CommunicationUtility.OnCreateRatingVoting");
			module.ReceiveMessage(noRatedItem);
			Assert.Empty(noRatedItem.CommandResultDictionary);
		}

		#endregion
	}
}
