/*
 * Runs the forum module in a site that has main installed but no forum tables, and checks what it
 * does without reaching the database. Code that needs the site's lang files runs inside the site
 * through site.Host.Run and a static ForumJobs method. Those methods return plain string arrays,
 * which the tests read by position. Every other test calls forum types directly and checks
 * argument checks, the BBCode chains, command messages, rating configs and the indexer's command
 * handling. ProfileProvider gets the module's profile provider through the same command message
 * that ModuleAnswers sends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Script.Serialization;
using System.Xml;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Forum;
using Nordenex.Forum.Rating;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Services.Rating;
using Nordenex.Services.User;
using Nordenex.Services.Xml;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>A site made from site/: the forum's messages come from its lang files.</summary>
	public sealed class ForumHostedSite : InstalledSite
	{
	}

	/// <summary>
	/// The forum's code run in the site's application domain, handing back what it made.
	/// </summary>
	public static class ForumJobs
	{
		/// <summary>
		/// One chain processes the same input under different settings, so the order matters. The
		/// stripped text uses the default settings. The third result is taken with images off but
		/// BBCode still on. The fourth is taken with both off. PostBBCodeBecomesForumHtml reads the
		/// results as 0 HTML, 1 stripped, 2 without images, 3 corrected, 4 signature.
		/// </summary>
		public static string[] PostChain(string input)
		{
			BXForumPostChain chain = new BXForumPostChain();
			string html = chain.Process(input);
			string stripped = chain.StripBBCode(input);
			chain.EnableImages = false;
			string withoutImages = chain.Process(input);
			// Set after the image-less pass so that only CorrectBBCode sees it; the test expects
			// the input back unchanged.
			chain.EnableBBCode = false;
			string corrected = chain.CorrectBBCode(input);
			// The signature chain is a new instance, so the flags turned off above do not reach
			// it.
			return new[] { html, stripped, withoutImages, corrected, new BXForumSignatureChain().Process(input) };
		}

		/// <summary>
		/// Sends two command messages to a fresh module and flattens the answers into the order the
		/// test compares: the module name, the search filter's id, name and moduleId, the
		/// provider's title, the field count and the first two field titles.
		/// </summary>
		public static string[] ModuleAnswers()
		{
			BXForumModule module = new BXForumModule();
			BXCommand filter = new BXCommand("Nordenex.Search.ProvideFilter");
			module.ReceiveMessage(filter);
			// The search filter answer is stored under the key "0", not under the module's name.
			BXParamsBag<string> bag = (BXParamsBag<string>)filter.CommandResultDictionary["0"].Result;

			BXCommand providers = new BXCommand("Nordenex.Main.User.GetProfileExtensionProviders");
			module.ReceiveMessage(providers);
			// The profile answer is keyed by the module type's full name.
			BXUserProfileExtensionProvider provider = (BXUserProfileExtensionProvider)providers.CommandResultDictionary[typeof(BXForumModule).FullName].Result;
			BXUserProfileFieldInfo[] fields = provider.GetAvailableFields();

			// Indexing fields[1] needs at least two fields; the test expects three.
			return new[] { module.Name, bag["id"], bag["name"], bag["moduleId"], provider.ShortTitle, fields.Length.ToString(), fields[0].Title, fields[1].Title };
		}

		/// <summary>
		/// Builds one status bag per state and has the controller describe it. An int in second
		/// place means topic and post ids; a string means an error type and message. For example, {
		/// 3, 0, 0 } gives state 3, topicId 0 and id 0. The test expects "???" placeholders and
		/// "post #0" for it.
		/// </summary>
		public static string[] IndexerDescriptions()
		{
			List<string> result = new List<string>();
			foreach (object[] state in new[] {
				new object[] { 5 },
				new object[] { 3, 0, 0 },
				new object[] { 7, "System.InvalidOperationException", "Timeout <expired>" } })
			{
				BXParamsBag<object> own = new BXParamsBag<object>();
				own["state"] = state[0];
				if (state.Length > 2 && state[1] is int)
				{
					own["topicId"] = state[1];
					own["id"] = state[2];
				}
				else if (state.Length > 2)
				{
					own["errorType"] = state[1];
					own["errorMessage"] = state[2];
				}
				BXParamsBag<object> status = new BXParamsBag<object>();
				// The controller reads its own entry under "nordenex_forum" and answers under the
				// same key.
				status["nordenex_forum"] = own;
				BXCommand describe = new BXCommand("Nordenex.Search.DescribeIndexers");
				describe.Parameters["status"] = status;
				BXForumIndexController.DescribeIndexers(describe);
				result.Add(((BXParamsBag<object>)describe.CommandResultDictionary["nordenex_forum"].Result).GetString("htmlMessage"));
			}
			return result.ToArray();
		}

		/// <summary>
		/// Catches any exception from InstallDB and reports its type and stack trace, so the test
		/// can see where the install stopped. "none" and an empty trace mean the install finished.
		/// </summary>
		public static string[] Installer()
		{
			BXModuleInstaller installer = new BXForumModule().GetInstaller();
			string error = "none", failedIn = "";
			try
			{
				installer.InstallDB();
			}
			catch (Exception e)
			{
				error = e.GetType().FullName;
				failedIn = e.StackTrace;
			}
			return new[] { installer.GetType().FullName, installer.ModuleId, installer.ModulePath, error, failedIn };
		}
	}

	// The forum in a site made from site/ (main installed, no forum tables): the rules checked
	// before a query starts, the post and signature chains, the module's messages, the rating
	// components, the search indexer and the installer.
	public class ForumTests : IClassFixture<ForumHostedSite>
	{
		/// <summary>
		/// One fixture site is shared by every test in the class.
		/// </summary>
		private readonly ForumHostedSite site;

		public ForumTests(ForumHostedSite site)
		{
			this.site = site;
		}

		/// <summary>
		/// Unlike ModuleAnswers, this asserts there is exactly one answer and that it is Ok before
		/// casting it.
		/// </summary>
		private static BXUserProfileExtensionProvider ProfileProvider()
		{
			BXCommand command = new BXCommand("Nordenex.Main.User.GetProfileExtensionProviders");
			new BXForumModule().ReceiveMessage(command);
			BXCommandResult result = Assert.Single(command.CommandResultDictionary).Value;
			Assert.Equal(BXCommandResultType.Ok, result.CommandResult);
			return (BXUserProfileExtensionProvider)result.Result;
		}

		#region Forums, categories, authorization

		/// <summary>
		/// With no user, the permission filter becomes "(1 = 2)", a condition no row meets.
		/// </summary>
		[Fact]
		public void WithoutAUserNoBoardIsShownAndNothingIsAllowed()
		{
			// The admin menu counts the boards a user manages; no user, no board.
			BXFilter managed = new BXFilter(new BXFilterItem(BXForum.Fields.CheckPermissions, BXSqlFilterOperators.Equal, new[] { "ForumAdminManage" }));
			Assert.Equal("(1 = 2)", managed.GetConditionString());

			// A request with no signed-in user. It is cleared in finally so that later tests don't
			// inherit it.
			HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/forum/", ""), new HttpResponse(TextWriter.Null));
			try
			{
				Assert.False(BXForum.IsUserCanOperate(4, "ForumPublicRead"));
				BXForumTopic topic = new BXForumTopic("Topic", 4, "Guest");
				BXForumAuthorization authorization = new BXForumAuthorization(4, 0, topic);
				Assert.False(authorization.CanRead);
				Assert.False(authorization.CanAdminManage);
				Assert.False(authorization.CanEditThisTopic);
				Assert.False(authorization.CanVoteForThisTopic);
				Assert.Equal(0, authorization.UserId);
				Assert.False(BXForumAuthorization.CanReadAll());
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		/// <summary>
		/// The reader holds 7, null, 12 and 7. The expected result is "7", "12": nulls are skipped,
		/// a repeat is dropped and first-seen order is kept.
		/// </summary>
		[Fact]
		public void AuthorsOfRemovedPostsAreReadOnceAndNoAuthorsNeedNoQuery()
		{
			DataTable authors = new DataTable();
			authors.Columns.Add("AuthorId", typeof(int));
			authors.Rows.Add(7);
			authors.Rows.Add(DBNull.Value);
			authors.Rows.Add(12);
			authors.Rows.Add(7);
			using (DataTableReader reader = authors.CreateDataReader())
				Assert.Equal(new[] { "7", "12" }, BXForum.GetSynchronizedUsers(reader));

			// An empty list must return without error, even though the site has no forum tables.
			BXForum.SynchronizeUsers(new string[0], null, null);
			Assert.Throws<ArgumentNullException>(() => BXForum.SynchronizeUsers(null, null, null));
			Assert.Throws<ArgumentNullException>(() => BXForum.GetSynchronizedUsers(null));
		}

		#endregion

		#region Topics and posts

		[Fact]
		public void MovedTopicLeavesALinkThatKeepsItsFields()
		{
			// The name has "&" and the description has "<", to check how the link reads them back.
			BXForumTopic topic = new BXForumTopic("Q & A", 3, "Bob");
			topic.Id = 9;
			topic.Description = "<about>";
			topic.Closed = true;
			topic.StickyIndex = 2;
			topic.FirstPostId = 40;
			topic.LastPostId = 44;

			// The link goes into forum 4. It is unsaved and points back to topic 9 through
			// MovedTo.
			BXForumTopic link = topic.CreateLink(4);

			Assert.True(link.IsNew);
			Assert.Equal(9, link.MovedTo);
			Assert.Equal(4, link.ForumId);
			// Names are stored raw and encoded on reading, so the link reads as the topic does.
			Assert.Equal(topic.Name, link.Name);
			Assert.Equal("&lt;about&gt;", link.Description);
			Assert.Equal("Bob", link.AuthorName);
			Assert.True(link.Closed);
			Assert.Equal(2, link.StickyIndex);
			Assert.Equal(40L, link.FirstPostId);
			Assert.Equal(44L, link.LastPostId);
		}

		[Fact]
		public void TopicsAndPostsRefuseIdsBelowOneBeforeAnyQuery()
		{
			// Id 0 is refused. IncrementViews throws ArgumentException, while both
			// DeleteSearchIndex calls throw ArgumentOutOfRangeException.
			Assert.Throws<ArgumentException>(() => BXForumTopic.IncrementViews(0));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXForumTopic.DeleteSearchIndex(0, 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => BXForumPost.DeleteSearchIndex(0));

			BXForumTopic topic;
			Assert.Throws<ArgumentNullException>(() => BXForumTopic.CreateIfNeed(null, null, out topic));
			// customPropertyName is refused here, where the second argument is null.
			Assert.Throws<ArgumentException>(() => BXForumTopic.CreateIfNeed(new Dictionary<string, object> { { "forumId", 3 }, { "customPropertyName", "Ext" } }, null, out topic));
			// forumId given as the string "3" is not converted; the cast fails.
			Assert.Throws<InvalidCastException>(() => BXForumTopic.CreateIfNeed(new Dictionary<string, object> { { "forumId", "3" } }, null, out topic));
		}

		#endregion

		#region Post BBCode

		[Fact]
		public void PostBBCodeBecomesForumHtml()
		{
			// The input mixes BBCode, raw HTML, a quote and an image.
			string[] results = site.Host.Run(ForumJobs.PostChain, "[b]bold[/b] <i>x</i> [quote]q[/quote] [img]/upload/a.png[/img]");
			string html = results[0];
			// StartsWith because the img tag's attributes after src are checked separately, by
			// Contains.
			Assert.StartsWith("<b>bold</b> &lt;i&gt;x&lt;/i&gt; <table class=\"forum-quote\" cellspacing=\"0\"><tr><th>Quote</th></tr><tr><td>q</td></tr></table>", html);
			Assert.Contains("<img src=\"/upload/a.png\"", html);

			// Stripping removes the BBCode tags but leaves the raw HTML as it was.
			Assert.Equal("bold <i>x</i> q /upload/a.png", results[1]);
			// With images off the tag stays as text (broken after 20 characters, as long words are).
			Assert.Contains("[img]/upload/a.png[/<wbr/>&shy;img]", results[2]);
			// With BBCode off nothing is corrected.
			Assert.Equal("[b]bold[/b] <i>x</i> [quote]q[/quote] [img]/upload/a.png[/img]", results[3]);
			// Signatures allow text markup but no quotes or images.
			Assert.Equal("<b>bold</b> &lt;i&gt;x&lt;/i&gt; [quote]q[/quote] [img]/upload/a.png[/<wbr/>&shy;img]", results[4]);
		}

		#endregion

		#region Forum users and the profile provider

		[Fact]
		public void ProfileProviderEditsTheSignatureAndShowsThePostCount()
		{
			BXUserProfileExtensionProvider provider = ProfileProvider();
			// The key the profile extension is registered under.
			Assert.Equal("NordenexForum", provider.UniqueKey);

			BXForumUser.PublicFacade profile = (BXForumUser.PublicFacade)provider.CreatePublicFacade();
			// A user not yet saved gets a new forum profile.
			profile.Init();
			Assert.True(profile.ForumUser.IsNew);
			profile.ForumUser.Signature = "Hi <b>";
			profile.ForumUser.Posts = 12;

			BXParamsBag<object> settings = new BXParamsBag<object>();
			// The settings filled for Signature are the ones the editor is loaded with; multiLine
			// makes it a textarea.
			provider.FillPublicEditorSettings("Signature", settings);
			Assert.True((bool)settings["multiLine"]);
			BXUserProfileFieldPublicEditor editor = provider.CreateDefaultPublicEditor("Signature");
			editor.Load(profile, settings);
			// The signature is HTML-encoded inside the textarea, and the name and id come from
			// Render's arguments.
			Assert.Equal("<textarea name=\"sig\" id=\"sig\" cols=\"30\" rows=\"10\">Hi &lt;b&gt;</textarea>", editor.Render("sig", "sig"));

			BXUserProfileFieldPublicView posts = provider.ProvideDefaultPublicView("Posts");
			posts.Init(profile, new BXParamsBag<object>());
			Assert.Equal("12", posts.Render("posts"));
		}

		[Fact]
		public void PostCountIsReadOnlyAndAProfileNeedsASavedUser()
		{
			BXUserProfileExtensionProvider provider = ProfileProvider();
			// Posts has no editor and Email has no view: both requests throw.
			Assert.Throws<InvalidOperationException>(() => provider.CreateDefaultPublicEditor("Posts"));
			Assert.Throws<InvalidOperationException>(() => provider.ProvideDefaultPublicView("Email"));

			// Made without the provider. After Init, Save refuses to run.
			BXForumUser.PublicFacade profile = new BXForumUser.PublicFacade();
			profile.Init();
			Assert.Throws<InvalidOperationException>(() => profile.Save(null));
		}

		#endregion

		#region Ratings and activity

		[Fact]
		public void RatingFactoryIsRegisteredAndMakesTheForumComponents()
		{
			BXCommand command = new BXCommand("Nordenex.Main.OnBuildRatingComponentFactories");
			// The factory adds itself to the command's results; exactly one Ok answer is expected.
			BXForumRatingComponentFactory.GetRatingComponentFactories(command);
			BXCommandResult result = Assert.Single(command.CommandResultDictionary).Value;
			Assert.Equal(BXCommandResultType.Ok, result.CommandResult);
			BXForumRatingComponentFactory factory = Assert.IsType<BXForumRatingComponentFactory>(result.Result);

			// The type name matches even when upper-cased; a blog component's name is refused.
			Assert.True(factory.IsTypeSupported(typeof(BXForumPostVotingComponent).FullName.ToUpperInvariant()));
			Assert.False(factory.IsTypeSupported("Nordenex.Blog.Rating.BXBlogVotingComponent"));
			Assert.IsType<BXForumTopicVotingComponent>(factory.Create(typeof(BXForumTopicVotingComponent).FullName, 1, new BXRatedItem("USER", "42")));
			Assert.IsType<BXForumActivityConfig>(factory.CreateConfigByXmlTagName(BXForumActivityConfig.GetXmlTagName()));
			// The XML tag name, by contrast, must match in case: upper-cased, it gives null.
			Assert.Null(factory.CreateConfigByXmlTagName(BXForumActivityConfig.GetXmlTagName().ToUpperInvariant()));
			Assert.IsType<BXForumActivitySynchronizer>(factory.CreateSynchronizer(typeof(BXForumActivityComponent).FullName));
			// A null type name gives null rather than an exception.
			Assert.Null(factory.Create(null, 1, null));
		}

		[Fact]
		public void ActivityWeightsSurviveXmlAndJsonAndMissingOnesFallBack()
		{
			BXForumActivityConfig config = new BXForumActivityConfig();
			config.TodayTopicCoef = 30;
			config.MonthPostCoef = 0.05;

			XmlDocument xml = new XmlDocument();
			// Disposing the writer commits what it wrote into xml before DocumentElement is read.
			using (XmlWriter writer = xml.CreateNavigator().AppendChild())
				config.SaveToXml(writer, new BXXmlExternalizationContext());
			BXForumActivityConfig read = new BXForumActivityConfig();
			read.ReadFromXml(new XmlNodeReader(xml.DocumentElement), new BXXmlExternalizationContext());
			// The cast picks Equals on the base config type.
			Assert.True(read.Equals((BXRatingComponentConfig)config));

			BXForumActivityConfig partial = new BXForumActivityConfig();
			partial.WeekTopicCoef = 99;
			// WeekTopicCoef was set to 99 before the read but comes back as 10. So a read resets
			// every attribute it doesn't find. The unreadable "x" for weekPostCoef falls back to
			// 0.2, and only todayTopicCoef takes the XML value 7.5.
			partial.ReadFromXml(XmlReader.Create(new StringReader("<forumActivityConfig todayTopicCoef=\"7.5\" weekPostCoef=\"x\" />")), new BXXmlExternalizationContext());
			Assert.Equal(new[] { 7.5, 10, 5, 0.4, 0.2, 0.1 }, new[] { partial.TodayTopicCoef, partial.WeekTopicCoef, partial.MonthTopicCoef, partial.TodayPostCoef, partial.WeekPostCoef, partial.MonthPostCoef });

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			// The converters are needed for the serializer to write and read the config.
			serializer.RegisterConverters(config.CreateJsonConverters());
			BXForumActivityConfig fromJson = serializer.Deserialize<BXForumActivityConfig>(serializer.Serialize(config));
			Assert.True(fromJson.Equals((BXRatingComponentConfig)config));

			// Assign takes only the same config type; a voting config throws ArgumentException and
			// null throws ArgumentNullException.
			Assert.Throws<ArgumentException>(() => config.Assign(new BXForumPostVotingConfig()));
			Assert.Throws<ArgumentNullException>(() => config.Assign(null));
		}

		[Fact]
		public void ActivityRatesUsersOnlyAndVotesNeedANumericItem()
		{
			// The user id is parsed from the item id "42"; a non-user item or a non-numeric id
			// throws.
			Assert.Equal(42, new BXForumActivityComponent(1, new BXRatedItem("USER", "42")).UserId);
			Assert.Throws<InvalidOperationException>(() => new BXForumActivityComponent(1, new BXRatedItem("FORUMTOPIC", "42")));
			Assert.Throws<InvalidOperationException>(() => new BXForumActivityComponent(1, new BXRatedItem("USER", "guest")));

			BXForumModule module = new BXForumModule();
			// A non-numeric id, id 0 and a null item all leave the voting command unanswered.
			foreach (BXRatedItem item in new[] { new BXRatedItem("FORUMPOST", "x"), new BXRatedItem("FORUMTOPIC", "0"), null })
			{
				BXCommand voting = new BXCommand("Nordenex.CommunicationUtility.OnCreateRatingVoting");
				voting.Parameters["RatedItem"] = item;
				module.ReceiveMessage(voting);
				Assert.Empty(voting.CommandResultDictionary);
			}
		}

		#endregion

		#region Search index controller

		[Fact]
		public void IndexerRunsOnlyWhenAskedAndNotFinished()
		{
			// The indexer list names only another module, so the forum indexer gives no answer.
			BXCommand other = new BXCommand("Nordenex.Search.RunIndexers");
			other.Parameters["indexers"] = new string[] { "nordenex_iblock" };
			BXForumIndexController.RunIndexers(other);
			Assert.Empty(other.CommandResultDictionary);

			BXParamsBag<object> state = new BXParamsBag<object>();
			BXParamsBag<object> own = new BXParamsBag<object>();
			// A state already marked finished is left alone: no answer and no "started" key.
			own["finished"] = true;
			state["nordenex_forum"] = own;
			BXCommand finished = new BXCommand("Nordenex.Search.RunIndexers");
			finished.Parameters["state"] = state;
			BXForumIndexController.RunIndexers(finished);
			Assert.Empty(finished.CommandResultDictionary);
			Assert.False(own.ContainsKey("started"));

			BXParamsBag<object> status = new BXParamsBag<object>();
			BXParamsBag<object> unknown = new BXParamsBag<object>();
			// An unknown state number (42) gets no description.
			unknown["state"] = 42;
			status["nordenex_forum"] = unknown;
			BXCommand describe = new BXCommand("Nordenex.Search.DescribeIndexers");
			describe.Parameters["status"] = status;
			BXForumIndexController.DescribeIndexers(describe);
			Assert.Empty(describe.CommandResultDictionary);
		}

		[Fact]
		public void IndexerDescribesItsPhasesInTheSiteLanguage()
		{
			// The messages come from the site's lang files, so they are built inside the site.
			string[] messages = site.Host.Run(ForumJobs.IndexerDescriptions);
			Assert.Equal("Finished.", messages[0]);
			// No topic named: its placeholders stand.
			Assert.Equal("Reindexing the topic \"???\" of the forum \"???\" (post #0)...", messages[1]);
			// The error text is HTML-encoded.
			Assert.Equal("Error: System.InvalidOperationException: Timeout &lt;expired&gt;", messages[2]);
		}

		#endregion

		#region Module and installer

		[Fact]
		public void ModuleAnswersSearchAndProfilesInTheSiteLanguage()
		{
			string[] answers = site.Host.Run(ForumJobs.ModuleAnswers);
			Assert.Equal(new[] { "Forum", "forum", "Forums", "forum", "Forum", "3", "Posts", "Signature" }, answers);
		}

		[Fact]
		public void InstallerIsTheModulesOwnAndStopsAtTheLicenceCheck()
		{
			string[] installer = site.Host.Run(ForumJobs.Installer);
			Assert.Equal(typeof(BXForumModuleInstaller).FullName, installer[0]);
			Assert.Equal("forum", installer[1]);
			// TrimEnd lets a path with a trailing separator match as well.
			Assert.EndsWith(Path.Combine("nordenex", "modules", "forum"), installer[2].TrimEnd(Path.DirectorySeparatorChar));
			// Without a licence the base step refuses the module before any database work.
			Assert.Equal("System.InvalidOperationException", installer[3]);
			Assert.Contains("Nordenex.Modules.BXModuleInstaller.InstallDB", installer[4]);
			// The trace shows the failure in the base InstallDB and none in role setup.
			Assert.DoesNotContain("BXRoleOperationManager", installer[4]);
		}

		#endregion
	}
}
