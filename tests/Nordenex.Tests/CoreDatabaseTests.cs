using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Security;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The main module's database: its install scripts run on the SQL Server stand-in. The module's id
	/// is "Main" and its folder "main", which the site's file system (case-blind where the site is
	/// meant to run) takes as one: a link stands in for that while the installer runs.
	/// </summary>
	public class CoreDatabaseSite : DatabaseSite
	{
		public CoreDatabaseSite()
		{
			string link = Path.Combine(Root, "nordenex", "modules", "Main");
			Shell("ln", "-s main " + link);
			Host.ExecuteModuleSql(typeof(Nordenex.Main.BXMain), "install*.sql");
			Shell("rm", link);
		}

		private static void Shell(string command, string arguments)
		{
			using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
				process.WaitForExit();
		}
	}

	/// <summary>
	/// The core's data jobs (issue 16), each through the core's own API in a site of its own whose
	/// database holds what main's install scripts make.
	/// </summary>
	public class CoreDatabaseTests : IClassFixture<CoreDatabaseSite>
	{
		private readonly DatabaseSiteHost host;

		public CoreDatabaseTests(CoreDatabaseSite site)
		{
			host = site.Host;
		}

		[Fact]
		public void SiteStartsWithMainInstalledAndListsARegisteredModuleUntilUnregistered()
		{
			string[] seen = host.Run(() =>
			{
				BXModuleManager.RegisterModuleInstallation("main");
				BXApplicationHelper.ApplicationStart(new HttpApplication());
				string started = BXApplicationHelper.Started + " " + string.Join(",", BXModuleManager.GetInstalledModules());
				BXModuleManager.RegisterModuleInstallation("currency");
				string registered = string.Join(",", BXModuleManager.GetInstalledModules());
				BXModuleManager.UnregisterModuleInstallation("currency");
				return new[] { started, registered, string.Join(",", BXModuleManager.GetInstalledModules()) };
			});
			Assert.Equal(new[] { "True Main", "currency,Main", "Main" }, seen);
		}

		[Fact]
		public void MembershipCreatesValidatesChangesAndResetsAPassword()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus status;
				MembershipUser created = Membership.CreateUser("anna", "p&ss<w>rd", "anna@example.org", null, null, true, out status);
				BXUser user = BXUserManager.GetById((int)created.ProviderUserKey, false);
				BXUserInfo info = new BXUserInfo(user.UserId);
				string read = status + " " + user.UserName + " " + user.Email + " " + info.Exists + " " + info.Name + " " + info.IsApproved;
				bool right = Membership.ValidateUser("anna", "p&ss<w>rd"), wrong = Membership.ValidateUser("anna", "guess");
				string changed = Membership.Provider.ChangePassword("anna", "p&ss<w>rd", "second1") + " " + Membership.ValidateUser("anna", "second1");
				string reset = Membership.Provider.ResetPassword("anna", null);
				return new[] { read, right + " " + wrong, changed, Membership.ValidateUser("anna", "second1") + " " + Membership.ValidateUser("anna", reset) };
			});
			Assert.Equal(new[] { "Success anna anna@example.org True anna True", "True False", "True True", "False True" }, seen);
		}

		[Fact]
		public void RolesWithinRolesTasksAndOperationsGiveAUserTheirOperations()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus status;
				BXUser user = BXUserManager.Create("boris", null, "secret1", "boris@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				BXRole editors = BXRoleManager.Create("Editors"), writers = BXRoleManager.Create("Writers");
				// Nothing in the code writes roles into roles: the row is put in as the admin's data would be.
				using (BXSqlCommand command = new BXSqlCommand("INSERT INTO b_RolesInRoles (RoleID, SubRoleID) VALUES (@role, @sub)"))
				{
					command.AddParameter("@role", SqlDbType.Int, editors.RoleId);
					command.AddParameter("@sub", SqlDbType.Int, writers.RoleId);
					command.ExecuteNonQuery();
				}
				BXRoleOperationManager.Create("op.write", "main");
				BXRoleOperationManager.Create("op.publish", "main");
				BXRoleOperationManager.Create("op.delete", "main");
				BXRoleTaskManager.Create("task.write", "Write", null);
				BXRoleTaskManager.Create("task.all", "All", null);
				BXRoleTaskManager.AddTasksToOperations(new[] { "task.write" }, new[] { "op.write" });
				BXRoleTaskManager.AddTasksToTask("task.all", new[] { "task.write" });
				BXRoleManager.AddRolesToTasks(new[] { "Writers" }, new[] { "task.all" });
				BXRoleManager.AddRolesToOperations(new[] { "Editors" }, new[] { "op.publish" });

				Roles.Provider.AddUsersToRoles(new[] { "boris" }, new[] { "Editors" });
				string[] operations = BXAuthorizationManager.GetUserOperationsList(user.UserId, null).Cast<BXRoleOperationWork>()
					.Select(o => o.OperationName).OrderBy(n => n).ToArray();
				return new[] { string.Join(",", Roles.Provider.GetRolesForUser("boris")),
					Roles.Provider.IsUserInRole("boris", "Writers") + " " + Roles.Provider.IsUserInRole("boris", "Admins"),
					string.Join(",", BXRoleManager.GetSubRoles(editors.RoleId).ToStringArray().OrderBy(n => n)),
					string.Join(",", operations), string.Join(",", new BXUserInfo(user.UserId).RoleNames) };
			});
			Assert.Equal(new[] { "Editors", "True False", "Editors,Writers", "op.publish,op.write", "Editors" }, seen);
		}

		[Fact]
		public void ASiteIsFoundByItsDomainAndPathAndPicksATemplateByItsConditions()
		{
			string[] seen = host.Run(() =>
			{
				new BXLanguage { Id = "en", Culture = "en-US", Name = "English", Default = true, Sort = 100, Active = true }.Save();
				new BXSite { Id = "s1", Name = "Main", LanguageId = "en", Default = true, Active = true, Sort = 100, Directory = "" }.Save();
				new BXSite { Id = "shop", Name = "Shop", LanguageId = "en", Active = true, Sort = 200, Directory = "shop/", DomainLimited = true }.Save();
				new BXSiteDomain { SiteId = "shop", Domain = "shop.example.org" }.Save();
				new BXTemplateCondition("s1", "/news/", (int)ConditionType.FileOrFolder, 10, "news").Save();
				new BXTemplateCondition("s1", "", (int)ConditionType.None, 20, "plain").Save();
				return new[]
				{
					BXSite.ResolveSite("shop.example.org", "~/shop/cart.aspx", true).Id,
					BXSite.ResolveSite("www.example.org", "~/shop/cart.aspx", true).Id,
					BXSite.GetTemplate("~/news/1.aspx", "www.example.org", null),
					BXSite.GetTemplate("~/about.aspx", "www.example.org", null),
					BXSite.GetTemplate("~/shop/cart.aspx", "shop.example.org", null),
				};
			});
			Assert.Equal(new[] { "shop", "s1", "news", "plain", ".default" }, seen);
		}

		[Fact]
		public void AnOptionIsSavedAndReadBackAndItsDefaultGivenWhenUnset()
		{
			string[] seen = host.Run(() =>
			{
				BXOptionManager.SetOptionString("main", "Greeting", "<hello & welcome>", null, "a greeting");
				BXOptionManager.SetOptionInt("main", "PageSize", 25, "s1");
				return new[] { BXOptionManager.GetOptionString("main", "Greeting", "none"), BXOptionManager.GetOptionInt("main", "PageSize", 10, "s1").ToString(),
					BXOptionManager.GetOptionInt("main", "PageSize", 10).ToString(), BXOptionManager.GetOptionString("main", "Missing", "none") };
			});
			Assert.Equal(new[] { "<hello & welcome>", "25", "10", "none" }, seen);
		}
	}
}
