/*
 * Checks the text and message plumbing by feeding fixed inputs and comparing the exact output.
 * Covered are the BBCode chains and sets, the HTML/CSS sanitizer, the URL, word and line
 * processors, XML-RPC, private-message rules and rating votings. Work that needs the site's
 * language files runs through site.Host.Run, which takes a delegate and, optionally, an input, and
 * returns the delegate's result. Processors that need no site are called directly. Processors are
 * linked by setting Next, and the Run helper drives such a chain into a string. Tests that set
 * HttpContext.Current clear it in finally so that later tests start without a context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Nordenex.CommunicationUtility;
using Nordenex.CommunicationUtility.Handlers;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Rating;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// xUnit builds one Site for the whole class and hands it to the constructor, so all tests here
	/// share the same installed site.
	/// </summary>
	public class CommunicationUtilityTests : IClassFixture<CommunicationUtilityTests.Site>
	{
		/// <summary>A site made from site/: the tag sets read their headers from its language files.</summary>
		public sealed class Site : InstalledSite
		{
		}

		/// <summary>
		/// The shared site; its Host runs delegates inside that site and passes back their return
		/// values.
		/// </summary>
		private readonly Site site;

		public CommunicationUtilityTests(Site site)
		{
			this.site = site;
		}

		/// <summary>
		/// Process writes into a TextWriter rather than returning text, so this helper collects the
		/// chain's output into a StringWriter and returns it.
		/// </summary>
		private static string Run(BXMessageProcessor chain, string input)
		{
			using (StringWriter output = new StringWriter())
			{
				chain.Process(input, output);
				return output.ToString();
			}
		}

		#region BBCode

		[Fact]
		public void ForumPostBBCodeBecomesSafeHtml()
		{
			// Forum chain: the newline becomes "<br />" with the newline kept, the script tag is
			// HTML-encoded, the external link is wrapped in noindex comments with rel="nofollow",
			// and the list becomes ul/li.
			string html = site.Host.Run(input => new Nordenex.Forum.BXForumPostChain().Process(input),
				"[b]bold[/b] <script>x</script>" + Environment.NewLine + "[url=http://example.org/a]link [i]it[/i][/url] [list][*]one[*]two[/list]");

			Assert.Equal("<b>bold</b> &lt;script&gt;x&lt;/script&gt;<br />" + Environment.NewLine
				+ "<!--noindex--><a href=\"http://example.org/a\" rel=\"nofollow\">link <i>it</i></a><!--/noindex--> <ul><li>one</li><li>two</li></ul>", html);
		}

		[Fact]
		public void BlogPostDefusesScriptLinksAndNonImages()
		{
			string html = site.Host.Run(input => new Nordenex.Blog.BXBlogPostChain().Process(input),
				"[url=javascript:alert(1)]x[/url] [img]/a.php?x=1[/img] [color=red]r[/color]");

			Assert.Equal("<!--noindex--><a href=\"http://alert(1)\" rel=\"nofollow\">x</a><!--/noindex--> [img]/a.php?x=1<wbr/>&shy;[/img] <span style=\"color: Red\">r</span>", html);
		}

		[Fact]
		public void StandardSetClosesTagsFiltersThemAndLeavesUnknownOnesAsText()
		{
			string[] html = site.Host.Run(() =>
			{
				BXStandardBBCodeSet set = new BXStandardBBCodeSet();
				// Correct runs before the deny filter is added to the same set, so it still closes
				// the open [b] and [i] in reverse order, giving "[b][i]x[/i][/b]".
				string corrected = new BXBBCodeProcessor(set).Correct("[b][i]x");
				// From here on [b] is denied, so the second processor leaves it as text, while [i]
				// is still converted.
				set.Filters.Add(new BXBBCodeTagDenyFilter("b"));
				// Inside a link only the tags of the link's filter are processed.
				return new[] { corrected, Run(new BXBBCodeProcessor(set), "[b]x[/b] [i]y[/i] [blink]z[/blink] [url=http://a.b][quote]q[/quote][/url]") };
			});

			Assert.Equal("[b][i]x[/i][/b]", html[0]);
			Assert.Equal("[b]x[/b] <i>y</i> [blink]z[/blink] <!--noindex--><a href=\"http://a.b\" rel=\"nofollow\">[quote]q[/quote]</a><!--/noindex-->", html[1]);
		}

		[Fact]
		public void EmailSetMakesPlainText()
		{
			// The e-mail set strips tags to plain text: a link becomes "text (url)" and list items
			// are numbered, as in "1.one".
			string text = site.Host.Run(input => BXEmailBBCodeProcessor.BBCodeToText(input), "[b]hi[/b] [url=http://a.b/c]site[/url] [list][*]one[*]two[/list] [quote]q[/quote]");

			Assert.StartsWith("hi site (http://a.b/c) 1.one", text);
			Assert.Contains("q", text);
			Assert.DoesNotContain("<", text);
		}

		#endregion

		#region HTML and CSS sanitizing

		/// <summary>
		/// A whitelist of three tags: b with no attributes, a whose href goes through the default
		/// link validator, and span whose style may keep only color and font-weight.
		/// </summary>
		private static BXHtmlSanitizer Sanitizer()
		{
			BXHtmlSanitizerConfiguration config = new BXHtmlSanitizerConfiguration();
			config.Tags["b"] = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);
			BXHtmlSanitizerTagInfo a = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);
			a.Parameters.Add("href", BXHtmlSanitizerLinkValidator.Default);
			config.Tags["a"] = a;
			BXHtmlSanitizerTagInfo span = new BXHtmlSanitizerTagInfo(BXHtmlSanitizerTagFlags.Allowed);
			span.Parameters.Add("style", new BXHtmlSanitizerStyleValidator(new string[] { "color", "font-weight" }));
			config.Tags["span"] = span;
			return new BXHtmlSanitizer(config);
		}

		[Fact]
		public void HtmlAndCssAreSanitized()
		{
			List<string> errors = new List<string>();
			// The errors list receives the sanitizer's messages; only the returned HTML is checked
			// here.
			string html = Sanitizer().Process("<b onclick=\"x()\">b</b><script>alert(1)</script><a href=\"http://a.b/\">a</a><span style=\"color: red; position: absolute\">s</span>", errors);

			// The script element goes, its text stays as text; the handler attribute and the
			// position rule are dropped.
			Assert.Equal("<b>b</b>alert(1)<a href=\"http://a.b/\">a</a><span style=\"color: red\">s</span>", html);
		}

		#endregion

		#region URL, line, word and highlighting processing

		[Fact]
		public void TextUrlsLinesAndLongWordsAreProcessed()
		{
			// The chain runs URL linking, then word breaking at 10 characters, then HTML encoding,
			// then line breaking, and the expected output shows that the anchor markup made by the
			// first step survives the encoding.
			BXTextUrlProcessor urls = new BXTextUrlProcessor();
			BXWordBreakingProcessor words = new BXWordBreakingProcessor(10);
			BXHtmlEncodingProcessor encoding = new BXHtmlEncodingProcessor();
			urls.Next = words;
			words.Next = encoding;
			encoding.Next = new BXLineBreakingProcessor();

			// The 15 "a" characters are split into 10 and 5 with "<wbr/>&shy;", and the literal
			// "<b>" is encoded.
			string html = Run(urls, "see http://example.org/x and" + Environment.NewLine + "aaaaaaaaaaaaaaa <b>");

			Assert.Equal("see <!--noindex--><a href=\"http://example.org/x\" rel=\"nofollow\">http://example.org/x</a><!--/noindex--> and<br />"
				+ Environment.NewLine + "aaaaaaaaaa<wbr/>&shy;aaaaa &lt;b&gt;", html);
		}

		[Fact]
		public void WordBreakEncodesEachPart()
		{
			// With encoding on, "<abcdef" at limit 4 splits into "<abc" and "def" before encoding,
			// so the "<" still counts as one character.
			Assert.Equal("&lt;abc<wbr/>&shy;def", BXWordBreakingProcessor.Break("<abcdef", 4, true));
			Assert.Equal("short", BXWordBreakingProcessor.Break("short", 10, true));
			// A word of exactly twice the limit is broken once, with no separator after its end.
			Assert.Equal("abcd<wbr/>&shy;efgh x", BXWordBreakingProcessor.Break("abcdefgh x", 4, false));
			// The processor form with limit 4 gives the same result as the static call without
			// encoding.
			Assert.Equal("abcd<wbr/>&shy;efgh x", Run(new BXWordBreakingProcessor(4), "abcdefgh x"));
		}

		#endregion

		#region XML-RPC

		/// <summary>
		/// The shared call names blogger.getUsersBlogs with an int 7 and a string parameter; both
		/// XML-RPC tests use it.
		/// </summary>
		private const string Call = "<?xml version=\"1.0\"?><methodCall><methodName>blogger.getUsersBlogs</methodName>"
			+ "<params><param><value><int>7</int></value></param><param><value><string>k</string></value></param></params></methodCall>";

		[Fact]
		public void XmlRpcPostIsAnsweredByTheHandler()
		{
			string answer = site.Host.Run(call =>
			{
				StringWriter output = new StringWriter();
				// The request is a text/xml POST whose response writes into output.
				HttpContext context = new HttpContext(new SecurityTests.PostRequest("text/xml", call, output));
				new BXXmlRpcHandler().ProcessRequest(context);
				// Flush pushes the buffered response into output before it is read.
				context.Response.Flush();
				return context.Response.StatusCode + " " + output;
			}, Call);

			Assert.StartsWith("200 ", answer);
			XmlDocument response = new XmlDocument();
			// Substring(4) removes the "200 " prefix, and TrimStart removes a leading byte order
			// mark so the text starts with the XML itself.
			response.LoadXml(answer.Substring(4).TrimStart('\uFEFF'));
			Assert.Equal("blogger.getUsersBlogs", response.SelectSingleNode("/methodResponse/params/param/value/string").InnerText);
		}

		/// <summary>
		/// This server checks for an int then a string, and otherwise always throws, with the int
		/// in the message, so the test can see thrown errors turned into fault responses.
		/// </summary>
		private class FailingServer : BXXmlRpcServer
		{
			protected override BXXmlRpcValue ProcessMethod(string methodName, BXXmlRpcValue[] parameters)
			{
				if (!ValidateParameters(parameters, BXXmlRpcValueType.Integer, BXXmlRpcValueType.String))
					throw new ArgumentException("bad parameters");
				throw new InvalidOperationException("no blog " + (int)(BXXmlRpcIntegerValue)parameters[0]);
			}
		}

		[Fact]
		public void XmlRpcFailuresBecomeFaultsAndBadEnvelopesThrow()
		{
			string fault = new FailingServer().ProcessString(Call);
			// The fault string carries the 7 from the call's first parameter.
			Assert.Contains("<name>faultString</name><value><string>no blog 7</string></value>", fault);

			// A method name containing a space and a wrong root element both throw
			// InvalidDataException instead of producing a fault.
			Assert.Throws<InvalidDataException>(() => new BXXmlRpcHandler().ProcessString("<methodCall><methodName>a b</methodName></methodCall>"));
			Assert.Throws<InvalidDataException>(() => new BXXmlRpcHandler().ProcessString("<call><methodName>a</methodName></call>"));

			// A plain request with no body, unlike the POST built above, which the handler refuses
			// with InvalidOperationException.
			HttpContext get = new HttpContext(new HttpRequest("x", "http://localhost/xmlrpc", ""), new HttpResponse(TextWriter.Null));
			Assert.Throws<InvalidOperationException>(() => new BXXmlRpcHandler().ProcessRequest(get));
		}

		#endregion

		#region Private messages

		[Fact]
		public void TopicsMoveOnlyIntoAFolder()
		{
			// A folder id of -1 is out of range for a move.
			Assert.Throws<ArgumentOutOfRangeException>(() => BXPrivateMessageMapping.Move(1, -1, new int[] { 5 }));
		}

		[Fact]
		public void NoPrincipalMayDoNothingWithPrivateMessages()
		{
			// The authorization reads the current HTTP context, so one is set here and cleared in
			// finally.
			HttpContext.Current = new HttpContext(new HttpRequest("x", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
			try
			{
				BXPrivateMessage message = new BXPrivateMessage { FromId = 3 };
				// With a null principal, even user 3, who is the message's sender, gets neither
				// read nor edit rights.
				BXPrivateMessageAuthorization auth = new BXPrivateMessageAuthorization(message, null, 3);
				Assert.False(auth.CanRead);
				Assert.False(auth.CanReadThisMessage);
				Assert.False(auth.CanEditThisMessage);
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		#endregion

		#region Rating votings

		[Fact]
		public void RatingVotingComponentsComeFromTheFactory()
		{
			BXCommand command = new BXCommand("Nordenex.Main.OnBuildRatingComponentFactories");
			// The command gathers the factories first; Instance is read only after this call.
			BXComUtilityRatingComponentFactory.GetRatingComponentFactories(command);
			BXComUtilityRatingComponentFactory factory = BXComUtilityRatingComponentFactory.Instance;

			BXRatingComponent component = factory.Create(typeof(BXRatingVotingComponent).FullName, 0, new BXRatedItem("BLOGPOST", "5"));
			Assert.IsType<BXRatingVotingComponent>(component);
			Assert.IsType<BXRatingVotingConfig>(factory.CreateConfigByXmlTagName("ratingVotingConfig"));
			// A type name the factory does not know gives null rather than an exception.
			Assert.Null(factory.Create("Other", 0, null));

			BXRatingComponentDependency dependency = factory.CreateDependency(BXRatingVotingDependency.GetDependencyTypeName());
			Assert.Equal(typeof(BXRatingVotingComponent).FullName, dependency.TargetComponentTypeName);
		}

		private class ListedVoting : BXRatingVoting
		{
			/// <summary>
			/// Exposes the protected PrepareForTagCaching so the tags it records can be checked.
			/// </summary>
			public void TagList(BXTagCachingScope scope, BXFilter filter) { PrepareForTagCaching(scope, filter); }
		}

		[Fact]
		public void VotingListFilteredByIdIsCachedUnderTheVoting()
		{
			// The Guid makes the scope name unique to this run; the scope is closed in finally.
			BXTagCachingScope scope = BXTagCachingScope.Open("nx-test-voting-" + Guid.NewGuid());
			try
			{
				new ListedVoting().TagList(scope, new BXFilter(new BXFilterItem(BXRatingVoting.Fields.Id, BXSqlFilterOperators.Equal, 6)));
				// A list filtered by Id = 6 is tagged with that one voting, "ratingVoting:6".
				Assert.Equal(new[] { "ratingVoting:6" }, scope.Tags);
			}
			finally
			{
				scope.Close();
			}
		}

		[Fact]
		public void RatingVoteHandlerNeedsASession()
		{
			HttpContext context = new HttpContext(new HttpRequest("x", "http://localhost/vote.ashx", "votingId=1"), new HttpResponse(TextWriter.Null));
			// Without a session the handler throws InvalidOperationException, and a null context
			// throws ArgumentNullException.
			Assert.Throws<InvalidOperationException>(() => new BXRatingVotingHandler().ProcessRequest(context));
			Assert.Throws<ArgumentNullException>(() => new BXRatingVotingHandler().ProcessRequest(null));
		}

		#endregion
	}
}
