using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Caching;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Services;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The core's services (mailer, scheduler, file cache tags, component events, ratings, promo rules)
	/// and the security module's filter settings, on the SQL Server stand-in with main's,
	/// CommunicationUtility's and Security's tables. The mailer's and the scheduler's threads start
	/// only with a licence, so their steps are run directly.
	/// </summary>
	public class ServicesDatabaseTests : IClassFixture<ServicesDatabaseTests.Site>
	{
		public sealed class Site : DatabaseSite
		{
			public Site()
			{
				// Main's id is "Main" and its folder "main": on a case-sensitive file system the installer
				// finds the folder only under its id.
				Process.Start("ln", "-s main " + Path.Combine(Root, "nordenex/modules/Main")).WaitForExit();
				foreach (Type module in new[] { typeof(Nordenex.Main.BXMain), typeof(Nordenex.CommunicationUtility.BXCommunicationUtilityModule), typeof(Nordenex.Security.BXSecurityModule) })
					Host.ExecuteModuleSql(module, "install*.sql");
				Host.Run(ServicesJobs.Prepare);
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
				Assert.Equal("Y", site.Host.Run(ServicesJobs.SendMail, smtp.Port));
				string mail = smtp.WaitForMessage();
				Assert.Contains("To: anna@example.test", mail);
				Assert.Contains("Subject: Order 42 at Test shop", mail);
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
		public void FileCacheEntriesAreDroppedByTheirTags()
		{
			Assert.Equal(new[] { "news", "forum", "", "forum", "forum_2" }, site.Host.Run(ServicesJobs.CacheByTags));
		}

		[Fact]
		public void ComponentEventListenersAreStoredAndReadBack()
		{
			Assert.Equal(new[] { "1", "s1|/about/Default.aspx|nordenex:menu|top", "s1|/about/Default.aspx|nordenex:menu|top", "0" }, site.Host.Run(ServicesJobs.ComponentEvents));
		}

		/// <summary>Debian's aiosmtpd on a free port of 127.0.0.1, printing what it receives.</summary>
		private sealed class SmtpServer : IDisposable
		{
			private readonly Process process;
			private readonly StringBuilder output = new StringBuilder();

			public SmtpServer()
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				string python = File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";
				process = Process.Start(new ProcessStartInfo(python, "-u -m aiosmtpd -n -l 127.0.0.1:" + Port)
				{
					UseShellExecute = false,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				});
				process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				for (int i = 0; i < 100; i++)
				{
					try
					{
						using (new TcpClient("127.0.0.1", Port))
							return;
					}
					catch (SocketException)
					{
						Thread.Sleep(100);
					}
				}
			}

			public int Port { get; private set; }

			public string WaitForMessage()
			{
				for (int i = 0; i < 100; i++)
				{
					lock (output)
						if (output.ToString().Contains("END MESSAGE"))
							return output.ToString();
					Thread.Sleep(100);
				}
				lock (output)
					return output.ToString();
			}

			public void Dispose()
			{
				if (!process.HasExited)
					process.Kill();
				process.WaitForExit(5000);
				process.Dispose();
			}
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class ServicesJobs
	{
		private const string SiteId = "s1";

		/// <summary>
		/// The licence hooks as the core hands them at its start, and what the installers' data step
		/// writes: the modules registered, the language and the site.
		/// </summary>
		public static bool Prepare()
		{
			typeof(BXApplicationHelper).GetMethod("SetLicenseDelegates", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
			BXModuleManager.RegisterModuleInstallation("main");
			BXModuleManager.RegisterModuleInstallation("CommunicationUtility");
			BXModuleManager.RegisterModuleInstallation("Security");
			new BXLanguage("en", 1, true, true, "English", "en-US").Save();
			BXSite site = new BXSite();
			site.Id = SiteId;
			site.Name = "Test shop";
			site.SiteName = "Test shop";
			site.Default = true;
			site.Active = true;
			site.LanguageId = "en";
			site.Directory = "/";
			site.ServerName = "localhost";
			site.Save();
			return true;
		}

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

			object mailer = typeof(BXMailer).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
			Thread thread = new Thread((ThreadStart)Delegate.CreateDelegate(typeof(ThreadStart), mailer, "ThreadFunc"));
			thread.Start();
			string status = "N";
			for (int i = 0; i < 300 && status == "N"; i++)
			{
				Thread.Sleep(100);
				status = (string)Scalar("SELECT status FROM b_MailerEvents WHERE id = @id", "@id", id);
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
			object state = typeof(BXScheduler).GetMethod("ThreadSafeExecuteAgent", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { agent });
			BXSchedulerAgent saved = BXSchedulerAgent.GetByName("dispose_mailer_events");
			return new[]
			{
				saved.ClassName,
				saved.Assembly,
				saved.Parameters.Get<int>("Days").ToString(),
				state.ToString(),
				(saved.StartTime >= before.AddDays(1).AddSeconds(-1)).ToString(),
				Scalar("SELECT COUNT(*) FROM b_MailerEvents WHERE id IN (@old, @recent)", "@old", old, "@recent", recent).ToString(),
				BXSchedulerAgent.GetByName("dispose_log_records").ClassName
			};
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
