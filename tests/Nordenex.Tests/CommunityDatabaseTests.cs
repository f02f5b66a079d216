/*
 * Runs the community modules' entities, handlers and indexers inside one installed site that xUnit
 * shares across this class's tests. Each test runs its body through site.Host.Run, makes users and
 * records with the entities' own Create and Update calls, then folds what it reads back into one
 * string that is compared with a fixed expectation. The static helpers are internal, so other
 * parts of this partial class can reuse them. Because the database persists across tests, each
 * test makes its users under its own logins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Nordenex.CommunicationUtility;
using Nordenex.CommunicationUtility.Handlers;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.Services.Rating;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	// The community modules (009 private messages and ratings, 008 blogs, 011 forums) against the SQL
	// Server stand-in, in a site as main's installer leaves it, on search's and their own install
	// scripts. The site's start hands the licence part its hooks (votes start the rating
	// synchronizer's agent, whose scheduler asks the licence) and registers the modules' listeners
	// and mail events.
	public class CommunitySite : InstalledSite
	{
		/// <summary>
		/// Builds the site with search's index tables as well as the three community modules, which
		/// the indexing test below reads directly.
		/// </summary>
		public CommunitySite()
			: base(typeof(Nordenex.Search.BXSearchModule), typeof(BXCommunicationUtilityModule), typeof(Nordenex.Blog.BXBlogModule), typeof(Nordenex.Forum.BXForumModule))
		{
		}
	}

	public partial class CommunityDatabaseTests : IClassFixture<CommunitySite>
	{
		private readonly CommunitySite site;

		/// <summary>
		/// xUnit passes the single CommunitySite instance it made for this class.
		/// </summary>
		public CommunityDatabaseTests(CommunitySite site)
		{
			this.site = site;
		}

		// A site user of the given login, made as the membership step makes one.
		internal static int NewUser(string name)
		{
			BXUser user = new BXUser { UserName = name, ProviderName = "BXSqlMembershipProvider", Email = name + "@example.org", DisplayName = name };
			user.Create();
			// UserId is read after Create, which is where the record gets its id.
			return user.UserId;
		}

		[Fact]
		public void PrivateMessageReachesTheRecipientsInboxAndMovesBetweenFolders()
		{
			string result = site.Host.Run(() =>
			{
				int from = NewUser("pm-from"), to = NewUser("pm-to");
				// The topic has no setter of its own for its starter or id: the entity's values are set and read.
				BXPrivateMessageTopic topic = new BXPrivateMessageTopic();
				topic.SetValue("StarterId", from);
				topic.Create();
				int topicId = topic.GetValue<int>("ID");
				// The sender's ReadDate lies a minute ahead of the message's SentDate, so the
				// sender has nothing unread.
				BXPrivateMessageMapping mine = new BXPrivateMessageMapping { UserId = from, TopicId = topicId, FolderId = 0, ReadDate = DateTime.Now.AddMinutes(1) };
				mine.Create();
				// The recipient's ReadDate is far in the past, so the message sent below counts as
				// unread for them; that is the unread=1 the test expects.
				BXPrivateMessageMapping theirs = new BXPrivateMessageMapping { UserId = to, TopicId = topicId, FolderId = 0, ReadDate = new DateTime(2000, 1, 1) };
				theirs.Create();
				BXPrivateMessage message = new BXPrivateMessage { FromId = from, TopicId = topicId, FromUserName = "pm-from", Body = "Hello", SentDate = DateTime.Now, IsSystem = false };
				// The message is created after the topic and both mappings exist, and the test
				// expects it to become the topic's first message.
				message.Create();

				// The recipient's inbox: the topics of the user that are in no folder and not deleted.
				BXPrivateMessageMappingCollection inbox = BXPrivateMessageMapping.GetList(new BXFilter(
					new BXFilterItem(BXPrivateMessageMapping.Fields.GetFieldByKey("UserId"), BXSqlFilterOperators.Equal, to),
					new BXFilterItem(BXPrivateMessageMapping.Fields.GetFieldByKey("FolderId"), BXSqlFilterOperators.Equal, 0),
					new BXFilterItem(BXPrivateMessageMapping.Fields.Deleted, BXSqlFilterOperators.Equal, false)), null);
				// inbox[0] throws if the recipient's inbox is empty; the expectation needs exactly
				// one entry.
				BXPrivateMessageCollection messages = BXPrivateMessage.GetList(new BXFilter(
					new BXFilterItem(BXPrivateMessage.Fields.GetFieldByKey("TopicId"), BXSqlFilterOperators.Equal, inbox[0].TopicId)), null);

				// Work is made before Home, so any later change in their order comes from the Move
				// call.
				BXPrivateMessageFolder work = new BXPrivateMessageFolder { UserId = to, Title = "Work" };
				work.Create();
				BXPrivateMessageFolder home = new BXPrivateMessageFolder { UserId = to, Title = "Home" };
				home.Create();
				// The folder and mapping moves below run with the recipient as the context's user.
				HttpContext.Current.User = new BXPrincipal(new BXIdentity(to, "pm-to", "BXSqlMembershipProvider"));
				// Home, created last, is expected to be listed first in ascending Sort order, so
				// Move with true shifts it ahead of Work.
				BXPrivateMessageFolder.Move(new[] { home.Id.ToString() }, true);
				// Moves the recipient's one inbox mapping into Home, which gives Home:1 and
				// Work:0.
				BXPrivateMessageMapping.Move(to, home.Id, new[] { inbox[0].Id });

				List<string> folders = new List<string>();
				foreach (BXPrivateMessageFolder f in BXPrivateMessageFolder.GetList(new BXFilter(new BXFilterItem(BXPrivateMessageFolder.Fields.GetFieldByKey("UserId"), BXSqlFilterOperators.Equal, to)),
					new BXOrderBy(new BXOrderByPair(BXPrivateMessageFolder.Fields.Sort, BXOrderByDirection.Asc))))
					folders.Add(f.Title + ":" + f.TopicsCount);
				// Re-read by id, because the inbox entry was fetched before the move and still
				// holds FolderId 0.
				BXPrivateMessageMapping moved = BXPrivateMessageMapping.GetById(theirs.Id);
				return string.Join(" ", new[] { inbox.Count.ToString(), messages[0].Body, BXPrivateMessageTopic.GetById(topicId).FirstMessageId == message.Id ? "first" : "-",
					"unread=" + moved.UnreadMessageCount, "folder=" + (moved.FolderId == home.Id ? "home" : moved.FolderId.ToString()),
					string.Join(",", folders.ToArray()), "count=" + BXPrivateMessageUser.GetById(to).MessageCount });
			});
			Assert.Equal("1 Hello first unread=1 folder=home Home:1,Work:0 count=1", result);
		}

		[Fact]
		public void FolderListedWithItsOwnerGivesTheOwnersPrivateMessageRecord()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("folder-owner");
				new BXPrivateMessageFolder { UserId = owner, Title = "Kept" }.Create();
				// The BXSelectAdd asks for the owner's joined record to be loaded with each
				// folder, so User is filled without a separate lookup.
				BXPrivateMessageUser found = BXPrivateMessageFolder.GetList(new BXFilter(new BXFilterItem(BXPrivateMessageFolder.Fields.GetFieldByKey("UserId"), BXSqlFilterOperators.Equal, owner)),
					null, new BXSelectAdd { BXPrivateMessageFolder.Fields.User }, null)[0].User;
				return (found.Id == owner) + " " + found.User.UserName;
			});
			Assert.Equal("True folder-owner", result);
		}

		// A GET request to the voting handler in the given session, as the signed-in user; what it
		// answers: status and text. Response.End ends the request as the host's pipeline does.
		internal static string Handle(IHttpHandler handler, string query, HttpSessionStateContainer session, int userId)
		{
			// Collects the handler's response body, which SimpleWorkerRequest writes into it.
			StringWriter output = new StringWriter();
			HttpContext context = new HttpContext(new SimpleWorkerRequest("nordenex/handlers/CommunicationUtility/RatingVoting.ashx", query, output));
			// With a null session the request runs without session state, so nothing registered in
			// a session applies.
			if (session != null)
				SessionStateUtility.AddHttpSessionStateToContext(context, session);
			context.User = new BXPrincipal(new BXIdentity(userId, "u" + userId, "BXSqlMembershipProvider"));
			// Runs the handler the way the host's pipeline would, so a Response.End inside it ends
			// the request instead of escaping as an exception.
			DatabaseSiteHost.ProcessRequest(handler, context);
			// Flushing pushes buffered output into the writer; a refused vote gives a status and
			// an empty body, e.g. "400 ".
			context.Response.Flush();
			return context.Response.StatusCode + " " + output;
		}

		[Fact]
		public void RatingVoteThroughTheHandlerIsCountedOnceAUser()
		{
			string result = site.Host.Run(() =>
			{
				int voter = NewUser("rv-voter"), rated = NewUser("rv-rated");
				BXRatingVoting voting = BXRatingVoting.CreateIfNeed(new BXRatedItem("USER", rated.ToString(), "USER"));
				HttpSessionStateContainer session = DatabaseSiteHost.Session("rvsession0000000000000000");
				// The voting component registers the voting in the session and builds the action URL with its token.
				HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));
				SessionStateUtility.AddHttpSessionStateToContext(HttpContext.Current, session);
				// Registers voting "g1" for the voter in that session; the handler reads this
				// registration and the token built into the URL.
				BXRatingVotingHandler.RegisterVotingPermission("g1", voting.Id, voter, true, HttpContext.Current);
				string url = BXRatingVotingHandler.GetVotingActionUrl("g1", "~/nordenex/handlers/CommunicationUtility/RatingVoting.ashx", voting.Id, "1");
				string query = url.Substring(url.IndexOf('?') + 1);

				// Renames the token's parameter, so the request carries no token and gets a 400.
				string noToken = Handle(new BXRatingVotingHandler(), query.Replace(BXCsrfToken.TokenKey, "x"), session, voter);
				string first = Handle(new BXRatingVotingHandler(), query, session, voter);
				// The same valid request again is refused with a 400, because this voter has
				// already voted.
				string second = Handle(new BXRatingVotingHandler(), query, session, voter);
				BXRatingVoting stored = BXRatingVoting.GetById(voting.Id);
				// The vote count covers every vote row in the database, so it is 1 only while no
				// other test in this fixture has voted.
				return string.Join("|", new[] { noToken, first, second, stored.TotalVotes + " " + stored.TotalValue,
					BXRatingVote.GetList(null, null).Count.ToString() });
			});
			Assert.Equal("400 |200 {'id':'g1', 'totals':{'value':1, 'votes':1, 'posVotes':1, 'negVotes':0, 'hasVoted':true} }|400 |1 1|1", result);
		}

		// The rating's component engaged and calculated through its synchronizer, step by step as the rating's agent runs it.
		internal static void EngageAndCalculate(BXRatingComponentSynchronizer synchronizer, int ratingId)
		{
			BXParamsBag<object> parameters = new BXParamsBag<object>();
			parameters["RatingId"] = ratingId;
			// Each step returns false until it has finished a pass; Engage must finish before
			// Calculate, and either loop spins forever if its step never reports true.
			while (!synchronizer.Engage(parameters)) { }
			while (!synchronizer.Calculate(parameters)) { }
		}

		// The search index's entries of a module's item group: "itemId:title" in id order.
		internal static string Index(string moduleId, int itemGroup)
		{
			List<string> items = new List<string>();
			using (BXSqlCommand cmd = new BXSqlCommand("SELECT [itemId], [title] FROM [b_Search_Content] WHERE [moduleId] = @m AND [itemGroup] = @g ORDER BY [id]"))
			{
				cmd.AddParameter("@m", System.Data.SqlDbType.VarChar, moduleId);
				// itemGroup is matched as the text of the id, e.g. 7 becomes "7".
				cmd.AddParameter("@g", System.Data.SqlDbType.NVarChar, itemGroup.ToString());
				using (BXSqlDataReader reader = cmd.ExecuteReader())
					while (reader.Read())
						items.Add(reader.GetStringRaw(0) + ":" + reader.GetStringRaw(1));
			}
			// For example "[p12:Indexed post]", or "[]" when the group has no entries.
			return "[" + string.Join(",", items.ToArray()) + "]";
		}

		[Fact]
		public void BlogAndForumIndexersPutPostsIntoTheSearchIndex()
		{
			string result = site.Host.Run(() =>
			{
				int author = NewUser("index-author");
				Nordenex.Blog.BXBlog blog = NewBlog(author, "indexed");
				Nordenex.Blog.BXBlogPost post = NewPost(blog, author, "Indexed post", "Searchable [b]words[/b]", true);
				// The unpublished draft is expected to stay out of the index, so the blog group
				// holds one entry.
				NewPost(blog, author, "Draft", "hidden", false);
				Nordenex.Forum.BXForum forum = NewForum("Indexed forum", 0);
				Nordenex.Forum.BXForumTopic topic = new Nordenex.Forum.BXForumTopic("Indexed topic", forum.Id, "index-author") { AuthorId = author };
				topic.Create();
				long forumPost = NewForumPost(topic, author, "Forum words", 0).Id;
				List<string> r = new List<string>();
				// The forum entry's id is the post's id, which varies between runs, so it is
				// replaced by "P:"; its title is the topic's.
				r.Add("on create " + Index("blog", blog.Id) + " " + Index("forum", forum.Id).Replace(forumPost + ":", "P:")
					+ " on s1 " + IBlockSearchJobs.Query("en", "searchable", null).Execute().Count);

				// The blog's index synchronizer: the agent its update queues, run once content
				// indexing is off (the entries go) and once it is on again (they come back).
				foreach (Nordenex.Blog.BXBlogIndexContentMode mode in new[] { Nordenex.Blog.BXBlogIndexContentMode.Nothing, Nordenex.Blog.BXBlogIndexContentMode.All })
				{
					// Reloaded on each pass so that Update works on the stored row.
					Nordenex.Blog.BXBlog stored = Blog(blog.Id);
					stored.IndexContent = mode;
					stored.Update();
					// Runs the queued agents by hand, picking them by class name and this blog's
					// id, instead of waiting for the scheduler.
					foreach (BXSchedulerAgent agent in BXSchedulerAgent.GetList())
						if (agent.ClassName.Contains("BlogIndexSynchronizer") && agent.Parameters.GetInt("BlogId") == blog.Id)
							new Nordenex.Blog.BXBlog.BlogIndexSynchronizer().Execute(agent, agent.Parameters);
					r.Add(mode + " " + Index("blog", blog.Id));
				}

				// The forum's indexer, run by the search module's reindexing command.
				new BXCommand("Nordenex.Search.DeleteContent").AddP("moduleId", "forum").AddP("itemGroup", forum.Id.ToString()).Send();
				r.Add("deleted " + Index("forum", forum.Id));
				BXCommand reindex = new BXCommand("Nordenex.Search.RunIndexers");
				reindex.Parameters["indexers"] = new[] { "nordenex_forum" };
				// The indexer records its progress in this bag under its own name; its "finished"
				// flag is read back below.
				reindex.Parameters["state"] = new BXParamsBag<object>();
				reindex.Send();
				r.Add("reindexed " + Index("forum", forum.Id).Replace(forumPost + ":", "P:") + " " + reindex.Parameters.Get<BXParamsBag<object>>("state").Get<BXParamsBag<object>>("nordenex_forum").GetBool("finished"));

				// Moved to a forum that isn't indexed, the topic leaves the index.
				Nordenex.Forum.BXForum quiet = new Nordenex.Forum.BXForum { Name = "Quiet forum", Active = true, IndexContent = false };
				quiet.Create();
				topic.ForumId = quiet.Id;
				topic.Update();
				r.Add("moved " + Index("forum", forum.Id) + " " + Index("forum", quiet.Id));
				// Post ids vary between runs, so both forms in which the blog's entry ids contain
				// them become POST.
				return string.Join("\n", r.ToArray()).Replace(":p" + post.Id, ":pPOST").Replace("p" + post.Id + ":", "pPOST:");
			});
			Assert.Equal("on create [pPOST:Indexed post] [P:Indexed topic] on s1 1\nNothing []\nAll [pPOST:Indexed post]\ndeleted []\nreindexed [P:Indexed topic] True\nmoved [] []", result);
		}

		// The message of what the job throws, or "saved".
		internal static string Refusal(Action job)
		{
			try
			{
				// Returns "saved" only if the job completes; any exception turns into its message.
				job();
				return "saved";
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
		}

		[Fact]
		public void EntitiesRefuseWhatTheirRulesForbid()
		{
			string result = site.Host.Run(() =>
			{
				int owner = NewUser("rules-owner"), other = NewUser("rules-other");
				BXPrivateMessageFolder othersFolder = new BXPrivateMessageFolder { UserId = other, Title = "Other's" };
				othersFolder.Create();
				BXPrivateMessageTopic topic = new BXPrivateMessageTopic();
				topic.SetValue("StarterId", owner);
				topic.Create();
				int topicId = topic.GetValue<int>("ID");
				// 999999 is used as an id that no topic or user has. The slug row fails while the
				// property is being set, before any Create.
				return string.Join("\n", new[]
				{
					Refusal(() => new BXPrivateMessage { FromId = owner, TopicId = 999999, FromUserName = "x", Body = "lost", SentDate = DateTime.Now, IsSystem = false }.Create()),
					Refusal(() => new BXPrivateMessageMapping { UserId = owner, TopicId = topicId, FolderId = othersFolder.Id }.Create()),
					Refusal(() => new BXPrivateMessageFolder { UserId = 999999, Title = "Nobody's" }.Create()),
					Refusal(() => new Nordenex.Blog.BXBlog { Name = "No owner", Slug = "noowner" }.Create()),
					Refusal(() => new Nordenex.Blog.BXBlog { Slug = "bad slug!" }),
					Refusal(() => new Nordenex.Blog.BXBlogPost { BlogId = NewBlog(owner, "rules").Id, Title = "No author", Content = "x", IsPublished = true, DatePublished = DateTime.Now }.Create()),
					Refusal(() => { Nordenex.Forum.BXForumTopic gone = new Nordenex.Forum.BXForumTopic("Gone", NewForum("Rules", 0).Id, "x") { AuthorId = owner }; gone.Create(); gone.Delete(); gone.Update(); }),
				});
			});
			// The messages follow the rows in order; the last comes from updating a forum topic
			// after it was deleted.
			Assert.Equal("The topic was not found.\nThe folder belongs to another user.\nUser does not exists\nThe blog has no owner.\n"
				+ "Value 'bad slug!' contains not allowed characters!\nThe post has no author.\nThe topic is not found.", result);
		}
	}
}
