/*
 * These tests drive the core's data jobs through its own API inside host.Run. The CoreDatabaseSite
 * fixture is shared by every test in the class, so rows one test writes are still there for later
 * tests. Tests that change shared state, such as the default language or HttpContext.Current, put
 * it back in finally blocks. Each test collects what it observes into strings inside the hosted
 * run and asserts them outside it. Handle and Request build requests that share one named session,
 * so a CSRF token made in one request is accepted in the next. Start runs application start at
 * most once, and TableCount reports whether a user table exists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using System.Web.Security;
using Nordenex.Configuration;
using Nordenex.DataLayer;
using Nordenex.IO;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Undo;
using Nordenex.UI;
using Nordenex.UI.Handlers;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The main module's database: its install scripts run on the SQL Server stand-in, and what main's
	/// installer makes behind the licence check (its row in b_Modules, the site's language) made
	/// through the core's own classes.
	/// </summary>
	public class CoreDatabaseSite : DatabaseSite
	{
		public CoreDatabaseSite() : base(typeof(Nordenex.Main.BXMain))
		{
			Host.Run(() =>
			{
				// Registering main here means GetInstalledModules already lists "Main" when the
				// first test looks, before any test registers another module.
				BXModuleManager.RegisterModuleInstallation("main");
				// English is the only language at first, and it is the active default; the
				// language test turns it off to see which language takes its place.
				new BXLanguage { Id = "en", Culture = "en-US", Name = "English", Default = true, Sort = 100, Active = true }.Save();
				return true;
			});
		}
	}

	/// <summary>
	/// The core's data jobs, each through the core's own API in a site of its own whose
	/// database holds what main's install scripts make.
	/// </summary>
	public class CoreDatabaseTests : IClassFixture<CoreDatabaseSite>
	{
		/// <summary>
		/// The xUnit class fixture gives every test the same host, so database rows persist from
		/// one test to the next.
		/// </summary>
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
				// Start is guarded by BXApplicationHelper.Started, so it is harmless whichever
				// test runs first.
				Start();
				string started = BXApplicationHelper.Started + " " + string.Join(",", BXModuleManager.GetInstalledModules());
				// Once currency is registered, the list reads "currency,Main" (currency first);
				// after it is unregistered, the list is back to "Main".
				BXModuleManager.RegisterModuleInstallation("currency");
				string registered = string.Join(",", BXModuleManager.GetInstalledModules());
				BXModuleManager.UnregisterModuleInstallation("currency");
				return new[] { started, registered, string.Join(",", BXModuleManager.GetInstalledModules()) };
			});
			Assert.Equal(new[] { "True Main", "currency,Main", "Main" }, seen);
		}

		[Fact]
		public void DeactivatedDefaultLanguageGivesWayToAnActiveOne()
		{
			string seen = host.Run(() =>
			{
				BXLanguage ru = new BXLanguage { Id = "ru", Culture = "ru-RU", Name = "Russian", Default = false, Sort = 200, Active = true };
				ru.Save();
				BXLanguage en = BXLanguage.GetById("en");
				en.Active = false;
				en.Save();
				try
				{
					// With en inactive, ru is the only active language left, so the default locale
					// becomes ru and the module name comes back in Russian.
					return BXLoc.DefaultLocale + " " + BXLoc.GetModuleMessage("", "main", "Module.Name");
				}
				finally
				{
					// The fixture is shared, so en is made active again and ru removed; otherwise
					// later tests would run with a Russian default.
					en.Active = true;
					en.Save();
					ru.Delete();
				}
			});
			Assert.Equal("ru Главный модуль", seen);
		}

		[Fact]
		public void MembershipCreatesValidatesChangesAndResetsAPassword()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus status;
				// The password contains &, < and >; validating with exactly the same text must
				// still succeed.
				MembershipUser created = Membership.CreateUser("anna", "p&ss<w>rd", "anna@example.org", null, null, true, out status);
				BXUser user = BXUserManager.GetById((int)created.ProviderUserKey, false);
				BXUserInfo info = new BXUserInfo(user.UserId);
				string read = status + " " + user.UserName + " " + user.Email + " " + info.Exists + " " + info.Name + " " + info.IsApproved;
				bool right = Membership.ValidateUser("anna", "p&ss<w>rd"), wrong = Membership.ValidateUser("anna", "guess");
				// ChangePassword needs the current password, and the new one validates at once,
				// giving "True True".
				string changed = Membership.Provider.ChangePassword("anna", "p&ss<w>rd", "second1") + " " + Membership.ValidateUser("anna", "second1");
				// With a null answer, ResetPassword returns a new password: after it, "second1"
				// fails (False) and the returned one works (True).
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
				// The chain is Editors containing Writers, Writers holding task.all, task.all
				// holding task.write, and task.write holding op.write; Editors holds op.publish
				// directly.
				BXRoleOperationManager.Create("op.write", "main");
				BXRoleOperationManager.Create("op.publish", "main");
				BXRoleOperationManager.Create("op.delete", "main");
				BXRoleTaskManager.Create("task.write", "Write", null);
				BXRoleTaskManager.Create("task.all", "All", null);
				BXRoleTaskManager.AddTasksToOperations(new[] { "task.write" }, new[] { "op.write" });
				BXRoleTaskManager.AddTasksToTask("task.all", new[] { "task.write" });
				BXRoleManager.AddRolesToTasks(new[] { "Writers" }, new[] { "task.all" });
				BXRoleManager.AddRolesToOperations(new[] { "Editors" }, new[] { "op.publish" });

				// The user is put only in Editors, so GetRolesForUser and RoleNames list just
				// "Editors". IsUserInRole still says True for Writers through the sub-role, and
				// both operations are reached through the nested tasks.
				Roles.Provider.AddUsersToRoles(new[] { "boris" }, new[] { "Editors" });
				string[] operations = BXAuthorizationManager.GetUserOperationsList(user.UserId, null).Cast<BXRoleOperationWork>()
					.Select(o => o.OperationName).OrderBy(n => n).ToArray();
				// GetSubRoles for Editors includes Editors itself as well as Writers, which gives
				// "Editors,Writers" once sorted.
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
				// s1 is the default site at the root; shop lives under shop/ and is limited to the
				// domain saved on the next lines.
				new BXSite { Id = "s1", Name = "Main", LanguageId = "en", Default = true, Active = true, Sort = 100, Directory = "" }.Save();
				new BXSite { Id = "shop", Name = "Shop", LanguageId = "en", Active = true, Sort = 200, Directory = "shop/", DomainLimited = true }.Save();
				new BXSiteDomain { SiteId = "shop", Domain = "shop.example.org" }.Save();
				new BXTemplateCondition("s1", "/news/", (int)ConditionType.FileOrFolder, 10, "news").Save();
				new BXTemplateCondition("s1", "", (int)ConditionType.None, 20, "plain").Save();
				// The shop path on shop's own domain resolves to shop; on any other host the
				// domain limit rules shop out, so it falls back to s1. /news/1.aspx meets the
				// folder condition and gets "news"; /about.aspx meets only the unconditioned one
				// and gets "plain". Shop has no conditions, so it gets ".default".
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
				// A null site stores the option for no particular site; the markup in the value
				// comes back unchanged.
				BXOptionManager.SetOptionString("main", "Greeting", "<hello & welcome>", null, "a greeting");
				BXOptionManager.SetOptionInt("main", "PageSize", 25, "s1");
				// PageSize is saved only for s1, so reading it without a site returns the default
				// 10. Reading the unset Missing option returns "none".
				return new[] { BXOptionManager.GetOptionString("main", "Greeting", "none"), BXOptionManager.GetOptionInt("main", "PageSize", 10, "s1").ToString(),
					BXOptionManager.GetOptionInt("main", "PageSize", 10).ToString(), BXOptionManager.GetOptionString("main", "Missing", "none") };
			});
			Assert.Equal(new[] { "<hello & welcome>", "25", "10", "none" }, seen);
		}

		[Fact]
		public void AnUploadedFileIsStoredListedByItsModuleAndDeletedWithItsRecord()
		{
			string[] seen = host.Run(() =>
			{
				// An upload's stream, file name and content type (an HttpPostedFile can only come from a real request).
				BXFile file = new BXFile(new MemoryStream(Encoding.UTF8.GetBytes("report")), "report.txt", null, "main", "a report", "text/plain");
				file.Save();
				// This file is owned by forum, so the owner filter below leaves it out of the main
				// listing.
				new BXFile(new MemoryStream(new byte[] { 1 }), "other.bin", null, "forum", null).Save();
				// A second upload with the same name in the same module is stored as report_1.txt.
				// Both files are 6 bytes ("report", "second"), which matches the listed sizes.
				BXFile again = new BXFile(new MemoryStream(Encoding.UTF8.GetBytes("second")), "report.txt", null, "main", null, "text/plain");
				again.Save();
				// The physical path is taken before Delete, because the record is gone afterwards.
				string path = BXPath.ToPhysicalPath(file.FileVirtualPath);
				string listed = string.Join(",", BXFile.GetList(new BXFilter(new BXFilterItem(BXFile.Fields.OwnerModuleId, BXSqlFilterOperators.Equal, "main")), null)
					.Select(f => f.FileName + ":" + f.FileSize + ":" + f.ContentType));
				string stored = File.ReadAllText(path);
				// Delete removes both the stored file and the record, but leaves the other upload
				// with the same original name in place.
				file.Delete();
				return new[] { listed, stored, File.Exists(path) + " " + (BXFile.GetById(file.Id) == null) + " " + File.Exists(BXPath.ToPhysicalPath(again.FileVirtualPath)) };
			});
			Assert.Equal(new[] { "report.txt:6:text/plain,report_1.txt:6:text/plain", "report", "False True True" }, seen);
		}

		[Fact]
		public void AFolderWhoseOwnRightIsDeniedIsNotDeletedNorAreTheFilesInside()
		{
			string seen = host.Run(() =>
			{
				Directory.CreateDirectory(HostingEnvironment.MapPath("~/box"));
				File.WriteAllText(HostingEnvironment.MapPath("~/box/note.txt"), "note");
				// Every user may write the files in the folder, but not the folder itself.
				BXFileAuthorizationManager.SetLocalRight("~/box", "*", "WriteNonExecutable", true);
				HttpContext previous = HttpContext.Current;
				// BXSecureIO checks the rights of the current user, so a request signed in as user
				// 2 is put in place for the delete.
				HttpContext.Current = Request("", TextWriter.Null);
				HttpContext.Current.User = new BXPrincipal(new BXIdentity(2, "visitor", Membership.Provider.Name));
				try
				{
					// The recursive delete is refused with BXSecureIOException, and note.txt is
					// still there afterwards, which gives "refused True".
					BXSecureIO.DirectoryDelete("~/box", true);
					return "deleted";
				}
				catch (BXSecureIOException)
				{
					return "refused " + File.Exists(HostingEnvironment.MapPath("~/box/note.txt"));
				}
				finally
				{
					// HttpContext.Current is static, so the earlier context is put back before
					// later code runs.
					HttpContext.Current = previous;
				}
			});
			Assert.Equal("refused True", seen);
		}

		[Fact]
		public void AReaderGivesANullSqlStringForANullColumnAndMayBeClosedTwice()
		{
			string seen = host.Run(() =>
			{
				using (BXSqlCommand command = new BXSqlCommand("SELECT CAST(NULL AS nvarchar(10)), N'a<b'"))
				using (BXSqlDataReader reader = command.ExecuteReader())
				{
					reader.Read();
					// The expected "a&lt;b" shows that GetSqlString returns the text value
					// HTML-encoded, while the NULL column comes back as a SqlString whose IsNull
					// is true.
					string read = reader.GetSqlString(0).IsNull + " " + reader.GetSqlString(1).Value;
					reader.Close();
					// The using block closes the reader once more.
					return read + " " + reader.IsClosed;
				}
			});
			Assert.Equal("True a&lt;b True", seen);
		}

		[Fact]
		public void CustomFieldsOfEachTypeGetColumnsKeepValuesFilterAndAreDropped()
		{
			string[] seen = host.Run(() =>
			{
				MembershipCreateStatus status;
				BXUser user = BXUserManager.Create("carla", null, "secret1", "carla@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				BXUserManager.Create("dmitri", null, "secret1", "dmitri@example.org", null, null, true, null, null, null, null, DateTime.MinValue, null, out status);
				string[] types = { "Int", "Text", "Boolean", "DateTime", "Double", "Enumeration", "File" };
				// Named as a user may type them: the columns and values take the corrected names (UF_INT, ...).
				foreach (string type in types)
					new BXCustomField("USER", "uf-" + type.ToLowerInvariant(), "Nordenex.System." + type) { Multiple = type == "Text" }.Save();
				// COL_LENGTH returns NULL for a column that does not exist, so DBNull means the
				// custom field has no column in b_cts_user.
				Func<string, object> column = name => { using (var c = new BXSqlCommand("SELECT COL_LENGTH('b_cts_user', @name)")) { c.AddParameter("@name", SqlDbType.NVarChar, name); return c.ExecuteScalar(); } };
				// "+" for all seven types means each field got its UF_ column.
				string columns = string.Join(",", types.Select(t => column("UF_" + t.ToUpperInvariant()) is DBNull ? "-" : "+"));

				user = BXUser.GetById(user.UserId);
				user.CustomPublicValues["UF_INT"] = 7;
				// Text is the only multiple field, so it takes an array of values.
				user.CustomPublicValues["UF_TEXT"] = new[] { "red", "green" };
				user.CustomPublicValues["UF_BOOLEAN"] = true;
				user.CustomPublicValues["UF_DATETIME"] = new DateTime(2026, 5, 4);
				user.CustomPublicValues["UF_DOUBLE"] = 2.5;
				user.CustomPublicValues["UF_ENUMERATION"] = 3;
				user.CustomPublicValues["UF_FILE"] = 9;
				user.Save();
				BXCustomPropertyValueModificator read = BXUser.GetById(user.UserId).CustomPublicValues;
				// GetString joins the multiple Text values with ",", giving "red,green".
				string values = string.Join("|", read.GetInt32("UF_INT", 0), read.GetString("UF_TEXT", "", ","), read.GetBoolean("UF_BOOLEAN", false),
					read.GetDateTime("UF_DATETIME", DateTime.MinValue).ToString("yyyy-MM-dd"), read.GetDouble("UF_DOUBLE", 0), read.GetInt32("UF_ENUMERATION", 0), read.GetInt32("UF_FILE", 0));
				// The second user has no UF_INT value, so filtering on UF_INT = 7 returns only the
				// user saved above.
				string found = string.Join(",", BXUser.GetList(new BXFilter(new BXFilterItem(BXUser.Fields.CustomFields.DefaultFields.GetFieldByKey("UF_INT"), BXSqlFilterOperators.Equal, 7)), null)
					.Select(u => u.UserName));

				BXCustomField doubleField;
				BXCustomEntityManager.GetFields("USER").TryGetValue("UF_DOUBLE", out doubleField);
				// Deleting one field drops its column but keeps the other fields' values: "True
				// 7".
				doubleField.Delete();
				string afterDelete = (column("UF_DOUBLE") is DBNull) + " " + BXUser.GetById(user.UserId).CustomPublicValues.GetInt32("UF_INT", 0);
				// RemoveEntity removes every USER field: no rows remain under either spelling of
				// the entity, the UF_INT column is gone, and neither table exists, giving "0 True
				// 1".
				BXCustomEntityManager.RemoveEntity("USER", null);
				string dropped;
				using (var c = new BXSqlCommand("SELECT COUNT(*) FROM b_Custom_Field WHERE OwnerEntityID = 'USER' OR OwnerEntityID = 'user'"))
					dropped = c.ExecuteScalar() + " " + (column("UF_INT") is DBNull);
				using (var c = new BXSqlCommand("SELECT CASE WHEN OBJECT_ID('b_cts_user', 'U') IS NULL AND OBJECT_ID('b_ctm_user', 'U') IS NULL THEN 1 ELSE 0 END"))
					dropped += " " + c.ExecuteScalar();
				return new[] { columns, values, found, afterDelete, dropped };
			});
			Assert.Equal(new[] { "+,+,+,+,+,+,+", "7|red,green|True|2026-05-04|2.5|3|9", "carla", "True 7", "0 True 1" }, seen);
		}

		[Fact]
		public void TheSqlLogKeepsEntriesAndTheDisposeAgentKeepsTheNewest()
		{
			string[] seen = host.Run(() =>
			{
				BXSqlLogProvider log = new BXSqlLogProvider();
				log.Initialize("BXSqlLogProvider", new NameValueCollection());
				// Four warnings with codes 1 to 4; the Warning type is read back as the byte 3.
				for (int i = 1; i <= 4; i++)
					log.LogMessage(new BXLogMessage(i, "Entry " + i, "Text " + i, BXLogMessageType.Warning, "test"));
				Func<string> entries = () =>
				{
					// The source filter keeps only the entries this test wrote.
					using (var c = new BXSqlCommand("SELECT title, message, type, code FROM b_Log WHERE source LIKE 'test%' ORDER BY id"))
					using (var r = c.ExecuteReader())
					{
						var list = new List<string>();
						while (r.Read())
							list.Add(r.GetString(0) + "/" + r.GetString(1) + "/" + r.GetByte(2) + "/" + r.GetInt32(3));
						return string.Join(",", list);
					}
				};
				string written = entries();
				Nordenex.DataTypes.BXParamsBag<object> parameters = new Nordenex.DataTypes.BXParamsBag<object>();
				// With Count set to 1, the agent returns true and leaves entries 3 and 4, the two
				// newest.
				parameters["Count"] = 1;
				bool again = new BXDisposeLogRecordsAgent().Execute(null, parameters);
				return new[] { written, again + " " + entries() };
			});
			Assert.Equal(new[] { "Entry 1/Text 1/3/1,Entry 2/Text 2/3/2,Entry 3/Text 3/3/3,Entry 4/Text 4/3/4", "True Entry 3/Text 3/3/3,Entry 4/Text 4/3/4" }, seen);
		}

		[Fact]
		public void ALicensedModuleStopsAtTheLicenceItsScriptsMakeItsTablesAndUninstallRemovesThem()
		{
			string installed = host.Run(() =>
			{
				Start();
				try
				{
					// InstallDB throws InvalidOperationException at the licence before it makes
					// any tables, so both counts are 0.
					new Nordenex.Currency.BXCurrencyModule().GetInstaller().InstallDB();
					return "installed";
				}
				catch (InvalidOperationException)
				{
					return TableCount("b_Currency") + " " + TableCount("b_CurrencyExchRate");
				}
			});
			// The currency install scripts are then run directly, which makes both tables ("1 1").
			host.ExecuteModuleSql(typeof(Nordenex.Currency.BXCurrencyModule), "install*.sql");
			string[] seen = host.Run(() =>
			{
				string made = TableCount("b_Currency") + " " + TableCount("b_CurrencyExchRate");
				new BXFile(new MemoryStream(new byte[] { 1, 2 }), "rates.csv", null, "currency", null).Save();
				new BXFile(new MemoryStream(new byte[] { 3 }), "kept.csv", null, "main", null).Save();
				// UninstallDB drops both tables and removes the currency-owned file, while the
				// main-owned one stays, so only kept.csv is listed.
				new Nordenex.Currency.BXCurrencyModule().GetInstaller().UninstallDB();
				string owners = string.Join(",", BXFile.GetList(new BXFilter(new BXFilterItem(BXFile.Fields.OwnerModuleId, BXSqlFilterOperators.In, new[] { "currency", "main" })), null)
					.Where(f => f.FileName.EndsWith(".csv")).Select(f => f.FileName));
				return new[] { made, TableCount("b_Currency") + " " + TableCount("b_CurrencyExchRate"), owners };
			});
			Assert.Equal("0 0", installed);
			Assert.Equal(new[] { "1 1", "0 0", "kept.csv" }, seen);
		}

		[Fact]
		public void HandlersFindUsersByNameUndoTheUsersOwnActionAndKeepTokens()
		{
			string[] seen = host.Run(() =>
			{
				Start();
				MembershipCreateStatus status;
				// All 22 logins contain "alter", but the list handler returns 20 'id' entries, and
				// walter1 is among them.
				for (int i = 1; i <= 22; i++)
					BXUserManager.Create("walter" + i, null, "secret1", "walter" + i + "@example.org", null, null, true, "Walter", null, "Weiss" + i, null, DateTime.MinValue, null, out status);
				BXUser owner = BXUserManager.GetByName("walter1", null, false), other = BXUserManager.GetByName("walter2", null, false);
				string list = Handle(new BXUserListHandler(), "query=alter", 0);
				string none = Handle(new BXUserListHandler(), "query=nobody", 0);

				// The recorded action is a page creation with no page left, whose undo needs no file rights.
				BXUndoInfo own = new BXUndoInfo { UserId = owner.UserId, Operation = new BXUndoPageCreationOperation() };
				own.Save();
				BXUndoInfo others = new BXUndoInfo { UserId = other.UserId, Operation = new BXUndoPageCreationOperation() };
				others.Save();
				// Undoing another user's action answers status 200, yet the record is kept.
				string refused = Handle(new BXUndoHandler(), "id=" + others.Id + "&" + BXCsrfToken.TokenKey + "={token}", owner.UserId).Substring(0, 3);
				refused += " " + (BXUndoInfo.GetById(others.Id) != null);
				// A wrong token gives status 400 with an empty body and leaves the record in
				// place.
				string forged = Handle(new BXUndoHandler(), "id=" + own.Id + "&" + BXCsrfToken.TokenKey + "=0badc0de", owner.UserId);
				forged += " " + (BXUndoInfo.GetById(own.Id) != null);
				// With the session's real token the owner's own action is undone: status 200,
				// empty body, and the record is deleted.
				string undone = Handle(new BXUndoHandler(), "id=" + own.Id + "&" + BXCsrfToken.TokenKey + "={token}", owner.UserId);
				undone += " " + (BXUndoInfo.GetById(own.Id) == null);

				// The token expires one hour after it is created, so the span works out to 60
				// minutes.
				string token = BXUserToken.RegisterToken(owner.UserId, BXUserTokenType.EmailChange, TimeSpan.FromHours(1), "new@example.org", null);
				BXUserToken stored = BXUserToken.GetList(new BXFilter(new BXFilterItem(BXUserToken.Fields.Token, BXSqlFilterOperators.Equal, token)), null)[0];
				return new[]
				{
					list.Split(new[] { "'id'" }, StringSplitOptions.None).Length - 1 + " " + list.StartsWith("200 ([") + " " + list.Contains("(walter1)"), none,
					refused, forged, undone,
					stored.User.UserName + " " + stored.Type + " " + stored.Info + " " + (stored.DateExpiresUtc - stored.DateCreatedUtc).TotalMinutes
				};
			});
			Assert.Equal(new[] { "20 True True", "200 ()", "200 True", "400  True", "200  True", "walter1 EmailChange new@example.org 60" }, seen);
		}

		/// <summary>
		/// Runs the handler on a request of the site with the query (where "{token}" stands for the
		/// session's CSRF token), signed in as the user (0: a visitor); returns status and body.
		/// </summary>
		private static string Handle(IHttpHandler handler, string query, int userId)
		{
			StringWriter output = new StringWriter();
			HttpContext previous = HttpContext.Current, context;
			try
			{
				// The CSRF token belongs to the session, so it is read in a request of the same session.
				HttpContext.Current = Request("", output);
				// Both requests get session1, so the token put into the query is the one the
				// handler will find in its session.
				context = Request(query.Replace("{token}", BXCsrfToken.GenerateToken()), output);
				if (userId > 0)
					context.User = new BXPrincipal(new BXIdentity(userId, BXUser.GetById(userId).UserName, Membership.Provider.Name));
			}
			finally
			{
				// The earlier context is restored before the handler runs; the handler gets its
				// context as an argument.
				HttpContext.Current = previous;
			}
			DatabaseSiteHost.ProcessRequest(handler, context);
			// Flush writes the buffered body into the StringWriter before it is read.
			context.Response.Flush();
			return context.Response.StatusCode + " " + output;
		}

		internal static HttpContext Request(string query, TextWriter output)
		{
			HttpContext context = new HttpContext(new SimpleWorkerRequest("handler.ashx", query, output));
			// Every request gets the same named session, which is how a CSRF token carries over
			// from one request to the next.
			SessionStateUtility.AddHttpSessionStateToContext(context, DatabaseSiteHost.Session("session1"));
			return context;
		}

		/// <summary>The site's start, once: it hands the licence part its hooks and loads the event listeners.</summary>
		private static void Start()
		{
			if (!BXApplicationHelper.Started)
				BXApplicationHelper.ApplicationStart(new HttpApplication());
		}

		private static int TableCount(string table)
		{
			// OBJECT_ID with type 'U' is NULL unless a user table of that name exists, so the
			// result is 1 or 0.
			using (BXSqlCommand command = new BXSqlCommand("SELECT CASE WHEN OBJECT_ID(@name, 'U') IS NULL THEN 0 ELSE 1 END"))
			{
				command.AddParameter("@name", SqlDbType.NVarChar, table);
				return Convert.ToInt32(command.ExecuteScalar());
			}
		}
	}
}
