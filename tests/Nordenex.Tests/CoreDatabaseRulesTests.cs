/*
 * Checks the rules and error paths of the core's data layer, each class on a database site of its
 * own through host.Run. The checks cover membership statuses, roles limited to a period, options
 * per site, default-site and domain resolution, and the main module's uninstall. Each test returns
 * strings from inside the site and compares them in one assertion.
 */
using System;
using System.Data.SqlClient;
using System.Web.Security;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Security;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The rules and error paths that the core's data jobs rest on, on a database of
	/// their own.
	/// </summary>
	public class CoreDatabaseRulesTests : IClassFixture<CoreDatabaseSite>
	{
		/// <summary>
		/// The runner of the class's database site; every test body goes through its Run.
		/// </summary>
		private readonly DatabaseSiteHost host;

		public CoreDatabaseRulesTests(CoreDatabaseSite site)
		{
			host = site.Host;
		}

		[Fact]
		public void MembershipRefusesBadPasswordsDuplicatesAndUnapprovedUsers()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus shortPassword, first, sameName, sameEmail, unapproved;
				// A three-character password is refused as InvalidPassword and creates no user, so
				// the next call with the same name succeeds.
				Membership.CreateUser("erik", "abc", "erik@example.org", null, null, true, out shortPassword);
				Membership.CreateUser("erik", "secret1", "erik@example.org", null, null, true, out first);
				Membership.CreateUser("erik", "secret2", "other@example.org", null, null, true, out sameName);
				Membership.CreateUser("erika", "secret2", "erik@example.org", null, null, true, out sameEmail);
				// The unapproved user is created with status Success, yet ValidateUser later
				// returns False for it.
				Membership.CreateUser("fiona", "secret3", "fiona@example.org", null, null, false, out unapproved);
				return new[]
				{
					shortPassword + " " + first + " " + sameName + " " + sameEmail + " " + unapproved,
					Membership.Provider.ChangePassword("erik", "wrong1", "secret9") + " " + Membership.ValidateUser("erik", "secret1"),
					Membership.ValidateUser("fiona", "secret3") + " " + new BXUserInfo(BXUserManager.GetByName("fiona", null, false).UserId).IsApproved,
				};
			});
			Assert.Equal(new[] { "InvalidPassword Success DuplicateUserName DuplicateEmail Success", "False True", "False False" }, seen);
		}

		[Fact]
		public void RolesHoldOnlyWithinTheirPeriodAndAPopulatedRoleIsKept()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus status;
				// Creates the user directly through the user manager, which the role calls below
				// look up by name.
				BXUser user = BXUserManager.Create("gustav", null, "secret1", "gustav@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				BXRoleManager.Create("Current");
				BXRoleManager.Create("Expired");
				// This period spans now, so the role holds; the next one ended a day ago and is
				// left out of both role lists.
				BXRoleManager.AddUserToRole("gustav", null, "Current", DateTime.Now.AddDays(-1), DateTime.Now.AddDays(1));
				BXRoleManager.AddUserToRole("gustav", null, "Expired", DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1));
				string unknown;
				try
				{
					// Adding to a role that does not exist throws BXSecurityException, recorded as
					// "refused".
					BXRoleManager.AddUserToRole("gustav", null, "Missing");
					unknown = "added";
				}
				catch (BXSecurityException)
				{
					unknown = "refused";
				}
				string populated;
				try
				{
					// With throwOnPopulatedRole true, deleting a role that has a member throws and
					// the role stays; the final call with false deletes it, giving "True False".
					populated = Roles.Provider.DeleteRole("Current", true).ToString();
				}
				catch (BXSecurityException)
				{
					populated = "kept " + Roles.Provider.RoleExists("Current");
				}
				return new[]
				{
					string.Join(",", Roles.Provider.GetRolesForUser("gustav")), string.Join(",", new BXUserInfo(user.UserId).RoleNames),
					unknown, populated, Roles.Provider.DeleteRole("Current", false) + " " + Roles.Provider.RoleExists("Current")
				};
			});
			Assert.Equal(new[] { "Current", "Current", "refused", "kept True", "True False" }, seen);
		}

		[Fact]
		public void AnOptionIsOverwrittenAndDeletedAndASiteOptionStandsApart()
		{
			string[] seen = host.Run(() =>
			{
				BXOptionManager.SetOptionString("main", "Title", "first");
				// The second write replaces "first"; the s2 value is stored apart from it.
				BXOptionManager.SetOptionString("main", "Title", "second");
				BXOptionManager.SetOptionString("main", "Title", "for s2", "s2");
				string written = BXOptionManager.GetOptionString("main", "Title", "none") + " " + BXOptionManager.GetOptionString("main", "Title", "none", "s2");
				// Deleting with no site removes only the general option, so s2 still reads "for
				// s2".
				BXOptionManager.DeleteOption("main", "Title", null);
				return new[] { written, BXOptionManager.GetOptionString("main", "Title", "none") + " " + BXOptionManager.GetOptionString("main", "Title", "none", "s2") };
			});
			Assert.Equal(new[] { "second for s2", "none for s2" }, seen);
		}

		[Fact]
		public void OneSiteStaysTheDefaultAnInactiveSiteIsNotResolvedAndADomainMatchesInAnyCase()
		{
			string[] seen = host.Run(() =>
			{
				new BXSite { Id = "old", Name = "Old", LanguageId = "en", Default = true, Active = true, Sort = 100 }.Save();
				// Saving a second default site clears the first, so DefaultSite becomes "new" and
				// "old" reports False.
				new BXSite { Id = "new", Name = "New", LanguageId = "en", Default = true, Active = true, Sort = 200 }.Save();
				// The inactive site owns the "off/" directory but is skipped, so its path resolves
				// to "old", whose Sort 100 is below new's 200.
				new BXSite { Id = "off", Name = "Off", LanguageId = "en", Active = false, Sort = 50, Directory = "off/" }.Save();
				new BXSite { Id = "club", Name = "Club", LanguageId = "en", Active = true, Sort = 50, Directory = "club/", DomainLimited = true }.Save();
				// The domain-limited site matches ".CLUB.example.org." despite the case and the
				// leading and trailing dots.
				new BXSiteDomain { SiteId = "club", Domain = "club.example.org" }.Save();
				return new[]
				{
					BXSite.DefaultSite.Id + " " + BXSite.GetById("old").Default,
					// Sites of the same depth: the lower Sort wins.
					BXSite.ResolveSite("www.example.org", "~/off/page.aspx", true).Id,
					BXSite.ResolveSite(".CLUB.example.org.", "~/club/page.aspx", false).Id,
				};
			});
			Assert.Equal(new[] { "new False", "old", "club" }, seen);
		}
	}

	/// <summary>The main module's own uninstall, on a database of its own.</summary>
	public class CoreUninstallTests : IClassFixture<CoreDatabaseSite>
	{
		private readonly DatabaseSiteHost host;

		public CoreUninstallTests(CoreDatabaseSite site)
		{
			host = site.Host;
		}

		[Fact]
		public void MainsUninstallDropsItsTablesWithItsFileRecords()
		{
			string seen = host.Run(() =>
			{
				// Stores a file record under "main" so that the uninstall has to drop a table that
				// holds rows.
				new BXFile(new System.IO.MemoryStream(new byte[] { 1 }), "logo.png", null, "main", null).Save();
				try
				{
					// An SqlException's message is returned, so a failure shows up as the text in
					// the assertion.
					new Nordenex.Main.BXMain().GetInstaller().UninstallDB();
				}
				catch (SqlException ex)
				{
					return ex.Message;
				}
				// OBJECT_ID with 'U' is NULL once a user table is gone; both tables must be gone
				// to read "dropped".
				using (BXSqlCommand command = new BXSqlCommand("SELECT CASE WHEN OBJECT_ID('b_File', 'U') IS NULL AND OBJECT_ID('b_Users', 'U') IS NULL THEN 'dropped' ELSE 'kept' END"))
					return (string)command.ExecuteScalar();
			});
			Assert.Equal("dropped", seen);
		}
	}
}
