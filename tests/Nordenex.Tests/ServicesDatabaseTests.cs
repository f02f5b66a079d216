using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Xml;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.CommunicationUtility.Rating;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Promo;
using Nordenex.Services.Rating;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's services (mailer, scheduler, file cache tags, component events, ratings, promo rules)
	/// and the security module's filter settings, on the SQL Server stand-in, in a site as main's
	/// installer leaves it (InstalledSite) with CommunicationUtility's and Security's tables. The
	/// mailer's and the scheduler's threads start only with a licence, so their steps are run directly.
	/// </summary>
	public class ServicesDatabaseTests : IClassFixture<ServicesDatabaseTests.Site>
	{
		public sealed class Site : InstalledSite
		{
			public Site() : base(typeof(Nordenex.CommunicationUtility.BXCommunicationUtilityModule), typeof(Nordenex.Security.BXSecurityModule))
			{
			}

			/// <summary>
			/// The request modules that run without a licence (the core's authentication and the security
			/// filter, in the site's order) and a page that echoes its query. The site's Global.asax, not
			/// copied, keeps the role manager from replacing the request's user; here it is off.
			/// </summary>
			protected override void Configure(XmlDocument config)
			{
				SecurityTests.Site.KeepFilterModules(config, typeof(EchoHandler));
			}
		}

		public class EchoHandler : IHttpHandler
		{
			public bool IsReusable { get { return true; } }

			public void ProcessRequest(HttpContext context)
			{
				context.Response.Write(context.Request.QueryString["q"]);
			}
		}

		private readonly Site site;

		public ServicesDatabaseTests(Site site)
		{
			this.site = site;
		}

		[Fact]
		public void MailEventIsSentThroughTheSmtpServerWithItsFieldsFilledIn()
		{
			using (SmtpServer smtp = new SmtpServer())
			{
				// An event whose template doesn't exist is marked as such and sends nothing.
				Assert.Equal("Y O", site.Host.Run(ServicesJobs.SendMail, smtp.Port));
				string mail = smtp.WaitForMessages(1);
				Assert.Contains("To: anna@example.test", mail);
				Assert.Contains("Subject: Order 42 at Site", mail);
				Assert.Contains("Dear Anna, your order 42 is on its way.", mail);
			}
		}

		[Fact]
		public void AgentsAreSavedByNameAndTheirExecutorRunsAndMovesOn()
		{
			string[] result = site.Host.Run(ServicesJobs.RunDisposeAgent);
			Assert.Equal(new[] { "Nordenex.Services.BXDisposeMailerEventsAgent", "Nordenex", "14", "Normal", "True", "1", "Nordenex.Services.BXDisposeLogRecordsAgent" }, result);
		}

		[Fact]
		public void AgentWhoseExecutorFailsIsDeactivatedWhenItHasNoPeriod()
		{
			Assert.Equal(new[] { "Normal", "False", "True" }, site.Host.Run(ServicesJobs.RunMissingAgent));
		}

		[Fact]
		public void FileCacheEntriesAreDroppedByTheirTags()
		{
			Assert.Equal(new[] { "news", "forum", "", "forum", "forum_2" }, site.Host.Run(ServicesJobs.CacheByTags));
		}

		[Fact]
		public void FileCacheAddStoresItsValueWhereARemovedEntryLeftItsFolder()
		{
			Assert.Equal(new[] { "", "new", "new" }, site.Host.Run(ServicesJobs.AddAfterRemove));
		}

		[Fact]
		public void ComponentEventListenersAreStoredAndReadBack()
		{
			Assert.Equal(new[] { "1", "s1|/about/Default.aspx|nordenex:menu|top", "s1|/about/Default.aspx|nordenex:menu|top", "0" }, site.Host.Run(ServicesJobs.ComponentEvents));
		}

		[Fact]
		public void SavedFilterMaskLetsItsRequestsPassTheSecurityFilterUntilChangedAndIsDeletedWhenEmptied()
		{
			Assert.Equal(new[] { "s1 /open-*", " /static/*.aspx", "<script>x</script>", "/open2-*", "<sc ript>x</script>", "" }, site.Host.Run(ServicesJobs.FilterRequests));
		}

		[Fact]
		public void RatingCountsTheVotesOfEachUserThroughItsSynchronizer()
		{
			Assert.Equal(new[] { "2", "-1" }, site.Host.Run(ServicesJobs.RateUsers, "r"));
		}

		[Fact]
		public void DeletedUserTakesHisCountersInEveryUserRatingAlong()
		{
			Assert.Equal(new[] { "True", "0" }, site.Host.Run(ServicesJobs.DeleteRatedUser));
		}

		[Fact]
		public void PromoRuleGivesItsRoleOnlyToTheUserWhoMeetsItsCondition()
		{
			Assert.Equal(new[] { "True True", "False False" }, site.Host.Run(ServicesJobs.Promote));
		}

		[Fact]
		public void RatingUnderCalculationByOneAgentIsRefusedToAnother()
		{
			Assert.Equal(new[] { "True", "False", "True", "False" }, site.Host.Run(ServicesJobs.CalculationLock));
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class ServicesJobs
	{
		private const string SiteId = "s1";

		private static object Scalar(string sql, params object[] nameValues)
		{
			using (BXSqlCommand command = new BXSqlCommand(sql))
			{
				for (int i = 0; i < nameValues.Length; i += 2)
					command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1]);
				return command.ExecuteScalar();
			}
		}

		private static int QueueMail(string template, string name)
		{
			BXMailerEvent e = new BXMailerEvent();
			e.Template = template;
			e.Site = SiteId;
			e.Parameters["NAME"] = name;
			e.Parameters["EMAIL"] = name.ToLowerInvariant() + "@example.test";
			e.Parameters["ORDER_ID"] = "42";
			e.Send();
			return (int)Scalar("SELECT MAX(id) FROM b_MailerEvents");
		}

		/// <summary>
		/// A template and an event queued for it; the mailer's own thread function, started here, sends
		/// it through the SMTP server that the main module's options name.
		/// </summary>
		public static string SendMail(int port)
		{
			BXOptionManager.SetOptionString("main", "MailerSmtpHost", "127.0.0.1");
			BXOptionManager.SetOptionInt("main", "MailerSmtpPort", port);
			BXMailer.ReloadSettings();

			BXMailerTemplate template = new BXMailerTemplate("order_shipped");
			template.Active = true;
			template.EmailFrom = "shop@example.test";
			template.EmailTo = "#EMAIL#";
			template.Subject = "Order #ORDER_ID# at #SITE_NAME#";
			template.Message = "Dear #NAME#, your order #ORDER_ID# is on its way.";
			template.BodyType = BXMailerTemplateBodyType.Text;
			template.Bcc = "";
			template.Sites.Add(SiteId);
			template.Save();
			int id = QueueMail("Order_Shipped", "Anna");
			int lost = QueueMail("no_such_template", "Lost");

			object mailer = typeof(BXMailer).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Thread thread = new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), mailer, "ThreadFunc"));
			thread.Start();
			string status = "N N";
			for (int i = 0; i < 300 && status.Contains("N"); i++)
			{
				Thread.Sleep(100);
				status = Scalar("SELECT status FROM b_MailerEvents WHERE id = @id", "@id", id) + " " + Scalar("SELECT status FROM b_MailerEvents WHERE id = @id", "@id", lost);
			}
			thread.Abort();
			thread.Join(10000);
			return status;
		}

		/// <summary>
		/// The agents that the mailer and the log cleaner make at application start, read back by name;
		/// the scheduler's step runs the mailer's one on an event older than its 14 days and one just
		/// queued.
		/// </summary>
		public static string[] RunDisposeAgent()
		{
			BXMailer.ApplicationStart(null);
			new BXDisposeLogRecordsAgent().ReceiveMessage(new BXCommand("Nordenex.Modules.BXSystemEvents.ApplicationStart"));
			BXSchedulerAgent agent = BXSchedulerAgent.GetByName("dispose_mailer_events");

			int old = QueueMail("nothing", "Old");
			int recent = QueueMail("nothing", "New");
			using (BXSqlCommand command = new BXSqlCommand("UPDATE b_MailerEvents SET last_updated = @date WHERE id = @id"))
			{
				command.PushParam("@date", SqlDbType.DateTime, DateTime.Now.AddDays(-15));
				command.PushParam("@id", SqlDbType.Int, old);
				command.ExecuteNonQuery();
			}
			DateTime before = DateTime.Now;
			string state = Step(agent);
			BXSchedulerAgent saved = BXSchedulerAgent.GetByName("dispose_mailer_events");
			return new[]
			{
				saved.ClassName,
				saved.Assembly,
				saved.Parameters.Get<int>("Days").ToString(),
				state,
				(saved.StartTime >= before.AddDays(1).AddSeconds(-1)).ToString(),
				Scalar("SELECT COUNT(*) FROM b_MailerEvents WHERE id IN (@old, @recent)", "@old", old, "@recent", recent).ToString(),
				BXSchedulerAgent.GetByName("dispose_log_records").ClassName
			};
		}

		private static int NewUser(string name)
		{
			BXUser user = new BXUser { UserName = name, ProviderName = "BXSqlMembershipProvider", Email = name + "@example.test", DisplayName = name };
			user.Create();
			return user.UserId;
		}

		/// <summary>A vote cast for a user as the voting handler casts it.</summary>
		private static void Vote(int userId, int voterId, int value)
		{
			BXRatingVoting voting = BXRatingVoting.CreateIfNeed(new BXRatedItem("USER", userId.ToString()));
			new BXRatingVote { Active = true, RatingVotingId = voting.Id, Value = value, UserId = voterId, UserIP = "127.0.0.1" }.Create();
		}

		/// <summary>The scheduler's step for one agent: its executor run, its next run time set.</summary>
		private static string Step(BXSchedulerAgent agent)
		{
			return typeof(BXScheduler).GetMethod("ThreadSafeExecuteAgent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { agent }).ToString();
		}

		/// <summary>
		/// The scheduler's step run on the agents of the given executor that are due within a minute,
		/// until none is.
		/// </summary>
		private static void RunAgents(Type executor)
		{
			BXFilter due = new BXFilter(new BXFilterItem(BXSchedulerAgent.Fields.ClassName, BXSqlFilterOperators.Equal, executor.FullName), new BXFilterItem(BXSchedulerAgent.Fields.StartTime, BXSqlFilterOperators.LessOrEqual, DateTime.Now.AddMinutes(1)));
			BXSchedulerAgentCollection agents;
			for (int runs = 0; runs < 200 && (agents = BXSchedulerAgent.GetList(due, null)).Count > 0; runs++)
				foreach (BXSchedulerAgent agent in agents)
					Step(agent);
		}

		/// <summary>
		/// Two users voted for (two votes for, one against), a user rating counting the votings, made
		/// active; its synchronizer's steps engage the users and calculate their counters.
		/// </summary>
		public static string[] RateUsers(string prefix)
		{
			int anna = NewUser(prefix + "anna"), boris = NewUser(prefix + "boris"), voter1 = NewUser(prefix + "voter1"), voter2 = NewUser(prefix + "voter2");
			Vote(anna, voter1, 1);
			Vote(anna, voter2, 1);
			Vote(boris, voter1, -1);

			BXRating rating = new BXRating();
			rating.Active = true;
			rating.Name = prefix + "votes";
			rating.BoundEntityTypeId = "USER";
			rating.CustomPropertyEntityId = BXRatingManager.GetRatableEntityTypeInfo("USER").CustomPropertyEntityId;
			rating.CurValCustomFieldName = "Rating_#RatingId#_CurVal";
			rating.CalculationMethod = BXRatingCalculationMethod.Sum;
			rating.RefreshMethod = BXRatingRefreshMethod.Instant;
			rating.AddComponentConfig(new BXRatingVotingConfig { Coefficient = 1 });
			rating.Save();
			RunAgents(typeof(BXRatingSynchronizer));

			List<string> values = new List<string>();
			foreach (int user in new[] { anna, boris })
				values.Add(new BXRatingTotalInfo(new BXRatedItem("USER", user.ToString()), rating.Id).CurrentValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
			return values.ToArray();
		}

		/// <summary>
		/// A user counted by two user ratings, deleted as the user manager deletes one: his counters
		/// (more than one before) are all gone.
		/// </summary>
		public static string[] DeleteRatedUser()
		{
			RateUsers("d");
			RateUsers("e");
			int anna = BXUser.GetList(new BXFilter(new BXFilterItem(BXUser.Fields.UserName, BXSqlFilterOperators.Equal, "danna")), null)[0].UserId;
			BXFilter counters = new BXFilter(new BXFilterItem(BXRatingCounter.Fields.BoundEntityTypeId, BXSqlFilterOperators.Equal, "USER"),
				new BXFilterItem(BXRatingCounter.Fields.BoundEntityId, BXSqlFilterOperators.Equal, anna.ToString()));
			string before = (BXRatingCounter.GetList(counters, null).Count > 1).ToString();
			BXUserManager.Delete(anna);
			return new[] { before, BXRatingCounter.GetList(counters, null).Count.ToString() };
		}

		/// <summary>
		/// A rule giving a role to users whose rating reaches 1: its synchronizer makes the users'
		/// vettings, locks the rule, applies it and unlocks it.
		/// </summary>
		public static string[] Promote()
		{
			RateUsers("p");
			int ratingId = BXRating.GetList(new BXFilter(new BXFilterItem(BXRating.Fields.Name, BXSqlFilterOperators.Equal, "pvotes")), null)[0].Id;
			BXRoleManager.Create("Active voters");
			BXPromoRule rule = new BXPromoRule();
			rule.Name = "Voted up";
			rule.Active = true;
			rule.BoundEntityTypeId = "USER";
			rule.SetConditionTypeFullName(typeof(BXRatingPromoCondition).FullName);
			rule.SetConditionConfig(new BXRatingPromoConditionConfig { RatingId = ratingId, Threshold = 1 });
			rule.SetActionTypeFullName(typeof(BXRolePromoAction).FullName);
			rule.SetActionConfig(new BXRolePromoActionConfig { RoleName = "Active voters", Policy = BXPromoActionPolicy.Promotion });
			rule.Save();
			RunAgents(typeof(BXPromoSynchronizer));

			List<string> result = new List<string>();
			foreach (string name in new[] { "panna", "pboris" })
			{
				BXUser user = BXUser.GetList(new BXFilter(new BXFilterItem(BXUser.Fields.UserName, BXSqlFilterOperators.Equal, name)), null)[0];
				BXPromoVetting vetting = BXPromoVetting.GetList(new BXFilter(new BXFilterItem(BXPromoVetting.Fields.RuleId, BXSqlFilterOperators.Equal, rule.Id)), null).Find(v => v.BoundEntityId == user.UserId.ToString());
				result.Add(vetting.Result + " " + new BXUserInfo(user.UserId).BelongsToRole("Active voters"));
			}
			return result.ToArray();
		}

		/// <summary>
		/// Masks saved as the module's settings page saves them and read back; then a request with a
		/// script to a path that a mask exempts, through the site's request modules; the mask changed
		/// (no longer exempting the path, whose request is then filtered) and emptied (removed).
		/// </summary>
		public static string[] FilterRequests()
		{
			BXSecurityModuleConfiguration.IsSecurityEnabled = true;
			BXSecurityFilterMask open = new BXSecurityFilterMask(0, SiteId, "/open-*");
			List<BXSecurityFilterMask> masks = new List<BXSecurityFilterMask> { open, new BXSecurityFilterMask(0, "", "/static/*.aspx") };
			BXSecurityModuleConfiguration.SetFilterMasks(masks);
			List<string> result = new List<string>();
			foreach (BXSecurityFilterMask mask in BXSecurityModuleConfiguration.GetFilterMasks())
				result.Add((masks.Exists(m => m.Id == mask.Id) ? mask.SiteId : "?") + " " + mask.Mask);
			result.Add(Get("open-page.aspx"));
			open.Mask = "/open2-*";
			BXSecurityModuleConfiguration.SetFilterMasks(masks);
			result.Add(BXSecurityModuleConfiguration.GetFilterMasks().Find(m => m.Id == open.Id).Mask);
			result.Add(Get("open-page.aspx"));
			open.Mask = "";
			BXSecurityModuleConfiguration.SetFilterMasks(masks);
			result.Add(BXSecurityModuleConfiguration.GetFilterMasks().Exists(m => m.Id == open.Id) ? "kept" : "");
			return result.ToArray();
		}

		/// <summary>A request with a script in its query, as the page shows the query it got.</summary>
		private static string Get(string page)
		{
			return CoreSiteRequest.Get(new[] { page, "q=%3Cscript%3Ex%3C%2Fscript%3E" });
		}

		/// <summary>
		/// An agent whose executor can't be made, run once by the scheduler's step: with no period it is
		/// switched off and keeps its start time.
		/// </summary>
		public static string[] RunMissingAgent()
		{
			BXSchedulerAgent agent = new BXSchedulerAgent("missing_executor");
			agent.ClassName = "Nordenex.Services.NoSuchAgent";
			agent.Assembly = "Nordenex";
			agent.StartTime = DateTime.Now.AddMinutes(-1);
			agent.Save();
			DateTime start = BXSchedulerAgent.GetByName("missing_executor").StartTime;
			string state = Step(agent);
			BXSchedulerAgent saved = BXSchedulerAgent.GetByName("missing_executor");
			return new[] { state, saved.Active.ToString(), (saved.StartTime == start).ToString() };
		}

		/// <summary>
		/// A rating recalculated by one synchronizer agent, which takes the rating's calculation lock on
		/// its first step; another agent's step for the same rating is refused and ends that agent; the
		/// first one's last step releases the lock.
		/// </summary>
		public static string[] CalculationLock()
		{
			RateUsers("l");
			int ratingId = BXRating.GetList(new BXFilter(new BXFilterItem(BXRating.Fields.Name, BXSqlFilterOperators.Equal, "lvotes")), null)[0].Id;
			BXRating.Recalculate(ratingId);
			BXSchedulerAgent holder = BXSchedulerAgent.GetByName(new BXRatingSynchronizerSettings(ratingId, BXRatingSynchronizerMode.CalculateRating).GetDefaultName());
			Step(holder);
			BXRatingSynchronizer.Start(new BXRatingSynchronizerSettings(ratingId, BXRatingSynchronizerMode.CalculateRating) { Name = "other_synchronizer" });
			Step(BXSchedulerAgent.GetByName("other_synchronizer"));
			string[] result = new[] { BXRating.GetById(ratingId).IsUnderCalculation.ToString(), (BXSchedulerAgent.GetByName("other_synchronizer") != null).ToString(), null, null };
			RunAgents(typeof(BXRatingSynchronizer));
			result[2] = (BXSchedulerAgent.GetByName(holder.Name) == null).ToString();
			result[3] = BXRating.GetById(ratingId).IsUnderCalculation.ToString();
			return result;
		}

		/// <summary>
		/// Two file cache entries written as a component caches its output, each under its tag scope;
		/// dropping one tag removes that entry's files and registration, the other stays.
		/// </summary>
		public static string[] CacheByTags()
		{
			BXFileCache cache = new BXFileCache(typeof(ServicesJobs));
			foreach (string[] entry in new[] { new[] { "svc.news", "news", "iblock_1" }, new[] { "svc.forum", "forum", "forum_2" } })
			{
				using (BXTagCachingScope scope = BXTagCachingScope.Open(cache.GetTagCachingScopeKey(entry[0]), entry[2]))
				{
					scope.SiteId = SiteId;
					cache.Insert(entry[0], entry[1], null, DateTime.Now.AddHours(1), TimeSpan.Zero, CacheItemPriority.Normal, null, scope);
				}
			}
			string news = (string)cache.Get("svc.news");
			BXTagCachingManager.UnregisterTags(new[] { "iblock_1" });
			return new[]
			{
				news,
				(string)cache.Get("svc.forum"),
				(string)cache.Get("svc.news") ?? "",
				(string)Scalar("SELECT MAX([Path]) FROM b_FileCacheTag") == cache.GetTagCachingScopeKey("svc.forum") ? "forum" : "?",
				(string)Scalar("SELECT MAX([Tag]) FROM b_FileCacheTag")
			};
		}

		/// <summary>
		/// Add on a key whose entry was removed (its folder stays), then Add on the entry it stored.
		/// </summary>
		public static string[] AddAfterRemove()
		{
			BXFileCache cache = new BXFileCache(typeof(ServicesJobs));
			cache.Insert("svc.added", "old");
			cache.Remove("svc.added");
			object added = cache.Add("svc.added", "new", null, BXFileCache.NoAbsoluteExpiration, BXFileCache.NoSlidingExpiration, CacheItemPriority.Normal, null);
			return new[] { (string)added ?? "", (string)cache.Get("svc.added"), (string)cache.Add("svc.added", "newer", null, BXFileCache.NoAbsoluteExpiration, BXFileCache.NoSlidingExpiration, CacheItemPriority.Normal, null) };
		}

		/// <summary>
		/// A menu component's listener of the public menu message, added as the menu controller does
		/// on a page save, read back from the table and from memory, then removed.
		/// </summary>
		public static string[] ComponentEvents()
		{
			const string message = "Nordenex.Main.GeneratePublicMenu";
			BXComponentEvent menu = BXComponentEventManager.GetByMessage(message);
			BXComponentEventListener listener = new BXComponentEventListener(SiteId, "/about/Default.aspx", "nordenex:menu");
			listener.Parameters.Add("GenerateMenuType", "top");
			menu.Listeners.Add(listener);
			menu.Update();

			string count = BXComponentEventManager.Count().ToString();
			string stored = null;
			foreach (BXComponentEvent e in BXComponentEventManager.GetList())
				foreach (BXComponentEventListener l in e.Listeners)
					stored = l.SiteId + "|" + l.Path + "|" + l.ComponentName + "|" + l.Parameters.GetString("GenerateMenuType");
			BXComponentEventListener memory = BXComponentEventManager.GetByMessage(message).Listeners[0];
			BXComponentEventManager.Delete(message);
			return new[]
			{
				count,
				stored,
				memory.SiteId + "|" + memory.Path + "|" + memory.ComponentName + "|" + memory.Parameters.GetString("GenerateMenuType"),
				BXComponentEventManager.Count().ToString()
			};
		}
	}
}
