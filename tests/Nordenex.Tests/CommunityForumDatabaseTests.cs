/*
 * Runs the forum data layer against the test site's database inside site.Host.Run. Each test
 * builds users, forums, topics and posts through the small helpers, then flattens what it reads
 * back into one string that a single Assert.Equal checks. NewForum and NewForumPost create and
 * save records. Counters prints a forum's topics as text so forum state can be compared. The tests
 * cover the reply tree, moving and deleting a topic, the name of a renamed topic's link,
 * subscription mail sent step by step through a scheduler agent and the mailer's own thread
 * against a local SMTP server, activity ratings, and posts held back until approved.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Forum;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	// Forums on the stand-in: topics and posts, the reply tree, moves, subscriptions and their mail.
	public partial class CommunityDatabaseTests
	{
		/// <summary>
		/// Creates and saves an active forum in the given category; callers that make no category
		/// pass 0.
		/// </summary>
		internal static BXForum NewForum(string name, int categoryId)
		{
			BXForum forum = new BXForum { Name = name, CategoryId = categoryId, Active = true };
			forum.Create();
			return forum;
		}

		internal static BXForumPost NewForumPost(BXForumTopic topic, int authorId, string text, long parentId)
		{
			// The post takes its topic and forum from the topic as it stands at creation. Its
			// author name is "u" followed by the id, so author 7 becomes "u7". A parentId of 0
			// puts the post at the top level; any other value puts it under that post.
			BXForumPost post = new BXForumPost { TopicId = topic.Id, ForumId = topic.ForumId, AuthorId = authorId, AuthorName = "u" + authorId, Post = text, ParentPostId = parentId };
			post.Create();
			return post;
		}

		// The forum's topics as the database holds them: name, replies, links (MovedTo).
		internal static string Counters(int forumId)
		{
			// Filters topics by Forum.Id with no sort, so entries come in the order GetList
			// returns them. A link left by a move reads "Hello:0>", the moved topic itself
			// "Hello:2", and a forum with no topics gives "[]".
			List<string> topics = new List<string>();
			foreach (BXForumTopic t in BXForumTopic.GetList(new BXFilter(new BXFilterItem(BXForumTopic.Fields.Forum.Id, BXSqlFilterOperators.Equal, forumId)), null))
				topics.Add(t.Name + ":" + t.Replies + (t.MovedTo > 0 ? ">" : ""));
			return "[" + string.Join(",", topics.ToArray()) + "]";
		}

		[Fact]
		public void ForumTopicWithARepliesTreeMovesAndIsDeletedWithItsPosts()
		{
			string result = site.Host.Run(() =>
			{
				int author = NewUser("forum-author"), replier = NewUser("forum-replier");
				BXForumCategory category = new BXForumCategory { Name = "General", Sort = 10 };
				category.Create();
				BXForum first = NewForum("First", category.Id), second = new BXForum { Name = "Second", CategoryId = category.Id, Active = true };
				// Sites added in place are saved with the forum, by an update and by a create.
				first.Sites.Add(new BXForum.BXForumSite { SiteId = "s1" });
				first.Update();
				second.Sites.Add(new BXForum.BXForumSite { SiteId = "s1" });
				second.Create();
				// The topic is saved before any post, and the first post created with parent 0 is
				// then read back as its FirstPost.
				BXForumTopic topic = new BXForumTopic("Hello", first.Id, "forum-author") { AuthorId = author };
				topic.Create();
				BXForumPost opening = NewForumPost(topic, author, "Opening [b]post[/b]", 0);
				BXForumPost reply = NewForumPost(topic, replier, "Reply", opening.Id);
				// The three posts form a chain: opening, then reply, then nested. The expected
				// reply count is 2 because the opening post is not counted, and the author's post
				// count is 2 (opening and nested).
				BXForumPost nested = NewForumPost(topic, author, "Nested", reply.Id);

				List<string> r = new List<string>();
				BXForumTopic stored = BXForumTopic.GetById(topic.Id);
				// "sites=" joins two counts, so "11" means one site on each forum, whether the
				// site was added before Update or before Create.
				r.Add("first=" + stored.FirstPost.Post + " replies=" + stored.Replies + " last=" + (stored.LastPostId == nested.Id) + " forum=" + Counters(first.Id)
					+ " user=" + BXForumUser.GetById(author).Posts + " sites=" + BXForum.GetById(first.Id).Sites.Count + BXForum.GetById(second.Id).Sites.Count);
				List<string> tree = new List<string>();
				// Ids are printed relative to the opening post, so with consecutive ids the reply
				// reads "1<0@0" (parent is the opening post, depth 0) and nested reads "2<1@1".
				// The opening post is not among the returned nodes, and sorting makes the string
				// independent of the dictionary's order.
				foreach (ForumPostTreeInfo node in BXForumPost.GetCommentsTree(topic.Id, opening.Id, 0, true, 0, 0).Values)
					tree.Add((node.PostId - opening.Id) + "<" + (node.ParentPostId == 0 ? "-" : (node.ParentPostId - opening.Id).ToString()) + "@" + node.Depth);
				tree.Sort();
				// The expected root of the nested post is the reply, not the opening post.
				r.Add("tree " + string.Join(" ", tree.ToArray()) + " root=" + (BXForumPost.GetRootPostId(nested.Id) == reply.Id));

				// Moved to the second forum, with a link left in the first.
				stored.ForumId = second.Id;
				// Update carries the posts along: the check below counts 3 posts in the second
				// forum. CreateLink then leaves a topic in the first forum with MovedTo set and 0
				// replies.
				stored.Update();
				stored.CreateLink(first.Id).Save();
				// After the move the first forum has no index entries and the second has 3
				// comma-separated ones, one for each post.
				r.Add("moved " + Counters(first.Id) + " " + Counters(second.Id) + " posts in second=" + BXForumPost.GetList(new BXFilter(
					new BXFilterItem(BXForumPost.Fields.Forum.Id, BXSqlFilterOperators.Equal, second.Id)), null).Count
					+ " index " + Index("forum", first.Id) + " " + Index("forum", second.Id).Split(',').Length);

				// Deleting the topic synchronizes the link's forum while the reader of the links is open.
				BXForumTopic.GetById(topic.Id).Delete();
				// Deleting removes the topic, its link in the first forum and all three posts, and
				// takes the author's post count back to 0.
				r.Add("deleted " + Counters(first.Id) + " " + Counters(second.Id) + " posts=" + BXForumPost.GetList(new BXFilter(
					new BXFilterItem(BXForumPost.Fields.Topic.Id, BXSqlFilterOperators.Equal, topic.Id)), null).Count + " user=" + BXForumUser.GetById(author).Posts);
				return string.Join("\n", r.ToArray());
			});
			Assert.Equal("first=Opening [b]post[/b] replies=2 last=True forum=[Hello:2] user=2 sites=11\ntree 1<0@0 2<1@1 root=True\n"
				+ "moved [Hello:0>] [Hello:2] posts in second=3 index [] 3\ndeleted [] [] posts=0 user=0", result);
		}

		[Fact]
		public void RenamedTopicGivesItsLinksTheNameAsEntered()
		{
			string result = site.Host.Run(() =>
			{
				BXForum from = NewForum("Renamed from", 0), to = NewForum("Renamed to", 0);
				BXForumTopic topic = new BXForumTopic("Cats", to.Id, "x");
				topic.Create();
				// The link is made before the rename, so Update must carry the new name over to
				// it.
				topic.CreateLink(from.Id).Save();
				topic.Name = "Cats & Dogs";
				topic.Update();
				return Counters(from.Id) + " " + Counters(to.Id);
			});
			// Both the topic and its link come back with "&" stored as "&amp;".
			Assert.Equal("[Cats &amp; Dogs:0>] [Cats &amp; Dogs:0]", result);
		}

		[Fact]
		public void ForumSubscribersGetTheNewPostByMailBatchByBatch()
		{
			// The local SMTP server's port is handed into Run as port, and the server collects
			// whatever the mailer sends.
			using (SmtpServer smtp = new SmtpServer())
			{
				string result = site.Host.Run(port =>
				{
					int author = NewUser("mail-author"), topicReader = NewUser("mail-topic"), forumReader = NewUser("mail-forum");
					BXForum forum = NewForum("Mail", 0);
					BXForumTopic topic = new BXForumTopic("Mailed", forum.Id, "mail-author") { AuthorId = author };
					topic.Create();
					NewForumPost(topic, author, "Start", 0);
					// Three subscriptions: forum-wide for forumReader, topic-only for topicReader,
					// and forum-wide for the author, whose own post must not be mailed to them.
					new BXForumSubscription { SubscriberId = forumReader, ForumId = forum.Id, TopicId = 0, OnlyTopic = false, SiteId = "s1" }.Create();
					new BXForumSubscription { SubscriberId = topicReader, ForumId = forum.Id, TopicId = topic.Id, OnlyTopic = false, SiteId = "s1" }.Create();
					new BXForumSubscription { SubscriberId = author, ForumId = forum.Id, TopicId = 0, OnlyTopic = false, SiteId = "s1" }.Create();
					BXForumPost reply = NewForumPost(topic, author, "A [b]new[/b] post", 0);

					// One e-mail a step: the rest goes to an agent, whose executor runs the next step.
					BXForumNewPostEmail email = new BXForumNewPostEmail((int)reply.Id) { PostUrl = "http://127.0.0.1/forum/" + reply.Id, MaxEmailsPerStep = 1 };
					email.Send();
					// The agent's name is built from the post id and email.LastSubscriptionId, so
					// it can only be looked up after Send. The executor then runs the next step
					// with the agent's stored parameters.
					BXSchedulerAgent agent = BXSchedulerAgent.GetByName("BXForumNewEmail-" + reply.Id + "-" + email.LastSubscriptionId);
					bool again = new BXForumNewPostEmail.SendEmailExecutor().Execute(agent, agent.Parameters);

					List<string> r = new List<string>();
					// again=False and the agent being gone show that the second step finished the
					// list.
					r.Add("again=" + again + " agent gone=" + (BXSchedulerAgent.GetByName(agent.Name) == null));
					using (BXSqlCommand cmd = new BXSqlCommand("SELECT [template], [site], [parameters] FROM [b_MailerEvents] ORDER BY [id]"))
					using (BXSqlDataReader reader = cmd.ExecuteReader())
						while (reader.Read())
						{
							// The parameters column holds a serialized dictionary. Its
							// PostContentHtml shows "[b]new[/b]" rendered as "<b>new</b>".
							System.Collections.IDictionary parameters = (System.Collections.IDictionary)BXSerializer.Deserialize(reader.GetStringRaw(2));
							r.Add(reader.GetString(0) + " " + reader.GetString(1) + " " + parameters["EmailTo"] + " "
								+ parameters["TopicName"] + " " + parameters["PostContentHtml"] + " " + parameters["PostUrl"].Equals("http://127.0.0.1/forum/" + reply.Id));
						}

					// The mailer's send step (its thread, started here) on the template that the
					// forum's installer makes from its messages, through the SMTP server of the options.
					BXMailerTemplate template = new BXMailerTemplate("ForumNewPost") { Active = true, EmailFrom = "forum@example.org", EmailTo = "#EmailTo#", Bcc = "",
						BodyType = BXMailerTemplateBodyType.Text, Subject = BXLoc.GetModuleMessage("en", "forum", "EventTemplate.ForumNewPost.Subject"),
						Message = BXLoc.GetModuleMessage("en", "forum", "EventTemplate.ForumNewPost.Message") };
					template.Sites.Add("s1");
					template.Save();
					BXOptionManager.SetOptionString("main", "MailerSmtpHost", "127.0.0.1");
					BXOptionManager.SetOptionInt("main", "MailerSmtpPort", port);
					BXMailer.ReloadSettings();
					// BXMailer's private static "instance" and its "ThreadFunc" method are reached
					// by reflection, so the send loop runs on a thread this test starts and stops.
					object mailer = typeof(BXMailer).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
					Thread thread = new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), mailer, "ThreadFunc"));
					thread.Start();
					string status = "";
					// Polls every 100 ms, at most 300 times (about 30 s). Each poll joins the
					// status of every event in id order and stops once both events read "Y".
					for (int i = 0; i < 300 && !status.Equals("YY"); i++)
					{
						Thread.Sleep(100);
						status = "";
						using (BXSqlCommand cmd = new BXSqlCommand("SELECT [status] FROM [b_MailerEvents] ORDER BY [id]"))
						using (BXSqlDataReader reader = cmd.ExecuteReader())
							while (reader.Read())
								status += reader.GetString(0);
					}
					// The send loop is stopped, and the test waits at most 10 s for it before
					// building the result.
					thread.Abort();
					thread.Join(10000);
					r.Add("sent=" + status);
					return string.Join("\n", r.ToArray());
				}, smtp.Port);
				// The forum's subscriber, then the topic's; the author's own subscription is left out.
				Assert.Equal("again=False agent gone=True\nforumnewpost s1 mail-forum@example.org Mailed A <b>new</b> post True\n"
					+ "forumnewpost s1 mail-topic@example.org Mailed A <b>new</b> post True\nsent=YY", result);
				// Waits for the two messages, then checks recipients, the subject from the
				// template, and the plain-text body, where the tag is dropped ("A new post").
				string mail = smtp.WaitForMessages(2);
				Assert.Contains("To: mail-forum@example.org", mail);
				Assert.Contains("To: mail-topic@example.org", mail);
				Assert.Contains("Subject: Site: Mailed", mail);
				Assert.Contains("wrote in the topic \"Mailed\" of the forum \"Mail\" on ", mail);
				Assert.Contains(": A new post (http://127.0.0.1/forum/", mail);
			}
		}

		[Fact]
		public void ActivityRatingsAreEngagedAndCalculatedFromTheUsersPosts()
		{
			string result = site.Host.Run(() =>
			{
				int writer = NewUser("activity-writer"), idle = NewUser("activity-idle");
				BXForum forum = NewForum("Activity", 0);
				BXForumTopic topic = new BXForumTopic("Active topic", forum.Id, "activity-writer") { AuthorId = writer };
				topic.Create();
				NewForumPost(topic, writer, "Topic's first post", 0);
				NewForumPost(topic, writer, "Reply one", 0);
				NewForumPost(topic, writer, "Reply two", 0);
				Nordenex.Blog.BXBlog blog = NewBlog(writer, "activity");
				NewPost(blog, writer, "Today", "text", true);

				// A rating of users made of the forum's and the blogs' activity components.
				Nordenex.Services.Rating.BXRating rating = new Nordenex.Services.Rating.BXRating { Name = "Activity", Active = true, BoundEntityTypeId = "USER" };
				// Coefficients: 50 for a topic opened today in the forum, 30 for a blog post
				// today.
				rating.AddComponentConfig(new Nordenex.Forum.Rating.BXForumActivityConfig { TodayTopicCoef = 50 });
				rating.AddComponentConfig(new Nordenex.Blog.Rating.BXBloggingActivityConfig { TodayPostCoef = 30 });
				rating.Create();

				List<string> r = new List<string>();
				// Both synchronizers are run for this rating before any value is read.
				foreach (Nordenex.Services.Rating.BXRatingComponentSynchronizer synchronizer in new Nordenex.Services.Rating.BXRatingComponentSynchronizer[] {
					new Nordenex.Forum.Rating.BXForumActivitySynchronizer(), new Nordenex.Blog.Rating.BXBloggingActivitySynchronizer() })
					EngageAndCalculate(synchronizer, rating.Id);
				Nordenex.Services.Rating.BXRatedItem writerItem = new Nordenex.Services.Rating.BXRatedItem("USER", writer.ToString(), "USER");
				// Expected 50.8 = 50 for the topic plus 2 × 0.4 for "Reply one" and "Reply two".
				// The idle user scores 0.
				r.Add("forum: " + new Nordenex.Forum.Rating.BXForumActivityComponent(rating.Id, writerItem).GetValue()
					+ " idle " + new Nordenex.Forum.Rating.BXForumActivityComponent(rating.Id, new Nordenex.Services.Rating.BXRatedItem("USER", idle.ToString(), "USER")).GetValue());
				r.Add("blog: " + new Nordenex.Blog.Rating.BXBloggingActivityComponent(rating.Id, writerItem).GetValue());
				// A new reply, then the component's own calculation, read back by a fresh component.
				NewForumPost(topic, writer, "Reply three", 0);
				// Only the forum component is recalculated after the third reply. A fresh
				// component then reads 51.2 = 50 + 3 × 0.4.
				new Nordenex.Forum.Rating.BXForumActivityComponent(rating.Id, writerItem).Calculate(true);
				r.Add("recalculated: " + new Nordenex.Forum.Rating.BXForumActivityComponent(rating.Id, writerItem).GetValue());
				// The expected count of 1 shows that recalculating keeps a single counter row for
				// the writer in this rating.
				r.Add("counter " + (Nordenex.Services.Rating.BXRatingCounter.GetList(new BXFilter(
					new BXFilterItem(Nordenex.Services.Rating.BXRatingCounter.Fields.RatingId, BXSqlFilterOperators.Equal, rating.Id),
					new BXFilterItem(Nordenex.Services.Rating.BXRatingCounter.Fields.BoundEntityId, BXSqlFilterOperators.Equal, writer.ToString())), null).Count));
				return string.Join("\n", r.ToArray());
			});
			// A topic today weighs the configured 50, a reply today 0.4 (the topic's first post is the
			// topic's); a blog post today the configured 30.
			Assert.Equal("forum: 50.8 idle 0\nblog: 30\nrecalculated: 51.2\ncounter 1", result);
		}

		[Fact]
		public void UnapprovedForumPostCountsAndIsIndexedOnlyOnceApproved()
		{
			string result = site.Host.Run(() =>
			{
				int author = NewUser("moderated-author");
				BXForum forum = NewForum("Moderated", 0);
				BXForumTopic topic = new BXForumTopic("Moderated topic", forum.Id, "moderated-author") { AuthorId = author };
				topic.Create();
				NewForumPost(topic, author, "Opening", 0);
				// Saved as unapproved and with no parent set, so it is a top-level reply that is
				// waiting for approval.
				BXForumPost queued = new BXForumPost { TopicId = topic.Id, ForumId = forum.Id, AuthorId = author, AuthorName = "a", Post = "Queued reply", Approved = false };
				queued.Create();
				List<string> r = new List<string>();
				// The first pass reads the state while the post is unapproved, then approves it;
				// the second pass reads it approved. Expected: replies 0 to 1, last post false to
				// true, user posts 1 to 2, index entries 1 to 2. The second pass's repeated Update
				// is never read.
				for (int step = 0; step < 2; step++)
				{
					BXForumTopic stored = BXForumTopic.GetById(topic.Id);
					r.Add("replies=" + stored.Replies + " last=" + (stored.LastPostId == queued.Id) + " user=" + BXForumUser.GetById(author).Posts
						+ " index=" + Index("forum", forum.Id).Split(',').Length);
					queued.Approved = true;
					queued.Update();
				}
				return string.Join("\n", r.ToArray());
			});
			Assert.Equal("replies=0 last=False user=1 index=1\nreplies=1 last=True user=2 index=2", result);
		}
	}
}
