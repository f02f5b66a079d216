using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Microsoft.CSharp;
using Nordenex.DataLayer;
using SiteUpdater;
using UpdateServerStandIn;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The site updater's jobs, run through BXSiteUpdater as the admin's update page calls them, in a
	/// hosted site whose updater config's updateUrl points at the update server stand-in
	/// (stubs/UpdateServer) serving the packages that the test builds.
	/// </summary>
	public class SiteUpdaterJobTests
	{
		[Fact]
		public void CheckForUpdatesTellsAnOlderSiteOfTheUpdateAndAnUpToDateOneOfNone()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", null))
			{
				site.AddPackage("main-1.1.0", MainPackage("1.1.0", false));
				Assert.True(site.Run(UpdaterJobs.CheckForUpdates));

				site.WriteMainVersion("1.1.0");
				Assert.False(site.Run(UpdaterJobs.CheckForUpdates));
			}
		}

		[Fact]
		public void DownloadStoresAValidPackageAndRefusesAWrongChecksum()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", null))
			{
				site.AddPackage("main-1.1.0", MainPackage("1.1.0", false));
				Assert.Null(site.Run(UpdaterJobs.DownloadUpdate));
				string[] stored = site.Run(UpdaterJobs.StoredPackages);
				Assert.Single(stored);
				using (FileStream package = File.OpenRead(stored[0]))
					BXUpdaterDownloader.ValidatePackage(package);

				site.AddPackage("main-1.2.0", MainPackage("1.2.0", true));
				Assert.Equal("Bad file format [05-1]", site.Run(UpdaterJobs.DownloadUpdate));
				Assert.Equal(stored, site.Run(UpdaterJobs.StoredPackages));
			}
		}

		[Fact]
		public void UpdateSiteReplacesTheModulesFilesAndRaisesItsVersion()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", null))
			{
				// Main is installed (its row in b_Modules, which main's installer makes behind the licence
				// check), so the updater copies its install files too.
				site.Run(() => { Nordenex.Modules.BXModuleManager.RegisterModuleInstallation("main"); return true; });
				site.AddPackage("main-1.1.0", MainPackage("1.1.0", false));
				Assert.Null(site.Run(UpdaterJobs.DownloadUpdate));

				Assert.Equal("main=1.1.0", site.Run(UpdaterJobs.UpdateSite));
				Assert.Equal("page 1.1.0", File.ReadAllText(site.MainFile("page.txt")));
				// The module's install\system files go to the site's nordenex folder, its install\bin ones to Bin,
				// whose updater assembly the site's start runs and deletes.
				Assert.Equal("handler 1.1.0", File.ReadAllText(Path.Combine(site.Root, "nordenex", "handlers", "main.txt")));
				Assert.Equal("main 1.1.0", site.Run(() => { BXSiteUpdater.GetUpdater().CheckUpdateComplete(); return AppDomain.CurrentDomain.GetData("updater"); }));
				Assert.False(File.Exists(Path.Combine(site.Root, "Bin", "updater.main.1.1.0.dll")));
				// The package's script ran on the site's database and was not copied into the module.
				Assert.Equal("1.1.0", site.Run(() =>
				{
					using (BXSqlCommand command = new BXSqlCommand("SELECT NAME FROM b_UpdaterTest WHERE ID = 1"))
						return (string)command.ExecuteScalar();
				}));
				Assert.False(File.Exists(site.MainFile("1.1.0.sqlupdater")));
				Assert.Equal("1.1.0", site.Run(UpdaterJobs.ModuleVersion, "main"));
				Assert.Empty(site.Run(UpdaterJobs.StoredPackages));
			}
		}

		[Fact]
		public void AnUpdaterAssemblyThatFailedRunsAtTheNextCheckAfterTheOnesBeforeIt()
		{
			using (UpdaterSite site = new UpdaterSite("1.2.0", null))
			{
				// Two updater assemblies of main in Bin; the second fails while "fail" is set.
				foreach (string version in new[] { "1.1.0", "1.2.0" })
				{
					string dll = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(),
						"public static class Updater { public static void ExecuteUpdater(string connection) { System.AppDomain d = System.AppDomain.CurrentDomain; "
						+ (version == "1.2.0" ? "if (d.GetData(\"fail\") != null) throw new System.Exception(\"fail\"); " : "")
						+ "d.SetData(\"updater\", d.GetData(\"updater\") + \"" + version + ";\"); } }").PathToAssembly;
					File.Move(dll, Path.Combine(site.Root, "Bin", "updater.main." + version + ".dll"));
				}
				Assert.Equal("1.1.0;1.2.0;", site.Run(() =>
				{
					AppDomain.CurrentDomain.SetData("fail", true);
					BXSiteUpdater.GetUpdater().CheckUpdateComplete();
					AppDomain.CurrentDomain.SetData("fail", null);
					BXSiteUpdater.GetUpdater().CheckUpdateComplete();
					return AppDomain.CurrentDomain.GetData("updater");
				}));
			}
		}

		[Fact]
		public void UpdateSiteUpdatesAModuleWhoseFolderHasCapitalsFromEitherCasingOfThePackage()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", null))
			{
				foreach (string version in new[] { "1.1.0", "1.2.0" })
				{
					site.AddPackage("blog-" + version, Package("<MODULES><MODULE ID=\"blog\" NAME=\"Blog\"><VERSION ID=\"" + version + "\"/></MODULE></MODULES>", false,
						new KeyValuePair<string, string>((version == "1.1.0" ? "Blog" : "blog") + "\\module.config", "<module><name>Blog</name><version>" + version + "</version></module>")));
					Assert.Null(site.Run(UpdaterJobs.DownloadUpdate));
					Assert.Equal("blog=" + version, site.Run(UpdaterJobs.UpdateSite));
				}
				// A language package names the module's folder by its id in lower case; its files go to the
				// module's folder of whatever case, and its language.config records the language's version.
				site.AddPackage("lang-en-1.1.0", Package("<LANGS><LANG ID=\"en\" NAME=\"English\" VERSION=\"1.1.0\"/></LANGS>", false,
					new KeyValuePair<string, string>("__lang\\en\\modules\\blog\\lang\\en\\include.lang", "Module.Name=Blogs 1.1.0"),
					new KeyValuePair<string, string>("__lang\\en\\lang\\en\\language.config", "<language><name>en</name><version>1.1.0</version></language>")));
				Assert.Null(site.Run(UpdaterJobs.DownloadUpdate));
				Assert.Equal("", site.Run(UpdaterJobs.UpdateSite));
				Assert.Equal("Module.Name=Blogs 1.1.0", File.ReadAllText(Path.Combine(site.Root, "nordenex", "modules", "Blog", "lang", "en", "include.lang")));
				Assert.Equal("Blog", Path.GetFileName(Assert.Single(Directory.GetDirectories(Path.Combine(site.Root, "nordenex", "modules"), "?log"))));
				Assert.Equal("1.2.0", site.Run(UpdaterJobs.ModuleVersion, "blog"));
				Assert.False(site.Run(UpdaterJobs.CheckForUpdates));
			}
		}

		[Fact]
		public void UpdateUpdateSystemInstallsItsPackageAndRecordsTheVersion()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", "1.0.0"))
			{
				site.AddPackage("updater-1.1.0", Package("<UPDATE_SYSTEM VERSION=\"1.1.0\"/>", false,
					new KeyValuePair<string, string>("updater\\nordenex\\tools\\updater.txt", "updater 1.1.0")));
				Assert.True(site.Run(UpdaterJobs.CheckForUpdates));
				Assert.Null(site.Run(UpdaterJobs.DownloadUpdate));

				Assert.Equal("1.1.0", site.Run(UpdaterJobs.UpdateUpdateSystem));
				Assert.Equal("updater 1.1.0", File.ReadAllText(Path.Combine(site.Root, "nordenex", "tools", "updater.txt")));
				Assert.False(site.Run(UpdaterJobs.CheckForUpdates));
			}
		}

		[Fact]
		public void AnOlderStorageRecordKeepsTheDescriptionAndVersionsOfAModuleWithoutAName()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", null))
			{
				string updates = Directory.CreateDirectory(Path.Combine(site.Root, "nordenex", "updates", "nordenex")).FullName;
				File.WriteAllText(Path.Combine(updates, "storage.config"), "<BXUpdaterStorage><BXUpdaterStorage><BXUpdaterListOfBXUpdaterStorageFile><List><Item><BXUpdaterStorageFile>" +
					"<fileName>main-1.1.0</fileName><modules><List><Item><BXUpdaterModule><moduleId>main</moduleId><description>Main</description><versions><List><Key><BXUpdaterVersion><BXUpdaterVersion><string>1.1.0</string></BXUpdaterVersion></BXUpdaterVersion></Key>" +
					"<Value><BXVersion><description>Fixes</description></BXVersion></Value></List></versions></BXUpdaterModule></Item></List></modules></BXUpdaterStorageFile></Item></List></BXUpdaterListOfBXUpdaterStorageFile></BXUpdaterStorage></BXUpdaterStorage>");
				Assert.Equal(new[] { "main Main 1.1.0" }, site.Run(UpdaterJobs.StoredModules));
			}
		}

		[Fact]
		public void RegisterActivateAndCouponAreRefused()
		{
			using (UpdaterSite site = new UpdaterSite("1.0.0", null))
			{
				Assert.StartsWith("[REGISTER] Registration is refused", site.Run(UpdaterJobs.RegisterSystem));
				Assert.StartsWith("[ACTIVATE] Activation is refused", site.Run(UpdaterJobs.ActivateSystem));
				Assert.StartsWith("[COUPON] The coupon is refused", site.Run(UpdaterJobs.ActivateCoupon, "A1B2-C3D4"));
			}
		}

		/// <summary>
		/// The main module at version: its module.config, page.txt, an install\system file, an updater
		/// assembly in install\bin and an update script of the version, two batches split by GO.
		/// </summary>
		private static byte[] MainPackage(string version, bool wrongChecksum)
		{
			string dll = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(),
				"public static class Updater { public static void ExecuteUpdater(string connection) { System.AppDomain.CurrentDomain.SetData(\"updater\", \"main " + version + "\"); } }").PathToAssembly;
			string updater = Latin1.GetString(File.ReadAllBytes(dll));
			File.Delete(dll);
			return Package(string.Format("<MODULES><MODULE ID=\"main\" NAME=\"Main\"><VERSION ID=\"{0}\"/></MODULE></MODULES>", version), wrongChecksum,
				new KeyValuePair<string, string>("main\\module.config", UpdaterSite.ModuleConfig(version)),
				new KeyValuePair<string, string>("main\\page.txt", "page " + version),
				new KeyValuePair<string, string>("main\\install\\system\\handlers\\main.txt", "handler " + version),
				new KeyValuePair<string, string>("main\\install\\bin\\updater.main." + version + ".dll", updater),
				new KeyValuePair<string, string>("main\\" + version + ".sqlupdater",
					"CREATE TABLE b_UpdaterTest (ID int NOT NULL PRIMARY KEY, NAME nvarchar(50) NOT NULL)\r\nGO\r\nINSERT INTO b_UpdaterTest (ID, NAME) VALUES (1, N'" + version + "')\r\nGO\r\n"));
		}

		/// <summary>
		/// An update package as the downloader validates it and BXUpdaterModifier.ExtractUpdateFromStorage
		/// reads it: a gzip of entries (5 character stamp length, stamp "size|name|crc", content), the
		/// description "/update_info.xml" last, naming what the package holds and its files' count and size.
		/// A file's text is written in Latin-1, which keeps an assembly's bytes.
		/// </summary>
		private static byte[] Package(string contents, bool wrongChecksum, params KeyValuePair<string, string>[] files)
		{
			MemoryStream result = new MemoryStream();
			using (GZipStream gzip = new GZipStream(result, CompressionMode.Compress, true))
			{
				int size = 0;
				foreach (KeyValuePair<string, string> file in files)
				{
					byte[] content = Latin1.GetBytes(file.Value);
					WriteEntry(gzip, file.Key, content, wrongChecksum);
					size += content.Length;
				}
				string description = string.Format("<DATA>{0}<FILES COUNT=\"{1}\" SIZE=\"{2}\"/></DATA>", contents, files.Length, size);
				WriteEntry(gzip, "/update_info.xml", Encoding.UTF8.GetBytes(description), false);
			}
			return result.ToArray();
		}

		private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

		private static void WriteEntry(Stream stream, string name, byte[] content, bool wrongChecksum)
		{
			uint crc;
			using (BXUpdaterHelper.Crc32 hash = new BXUpdaterHelper.Crc32())
			{
				hash.ComputeHash(content);
				crc = hash.CrcValue ^ (wrongChecksum ? 1u : 0u);
			}
			byte[] stamp = Encoding.ASCII.GetBytes(string.Format("{0}|{1}|{2:X8}", content.Length, name, crc));
			byte[] header = Encoding.ASCII.GetBytes(stamp.Length.ToString().PadLeft(5));
			stream.Write(header, 0, header.Length);
			stream.Write(stamp, 0, stamp.Length);
			stream.Write(content, 0, content.Length);
		}
	}

	/// <summary>
	/// A site of its own on a database of its own (DatabaseSite, with main's tables: every request to the
	/// update server carries the site count, which BXUpdaterHelper.GetSitesCount reads from b_Site),
	/// whose updater config (updater.config in ~/nordenex/updates/) sets updateUrl to an update server
	/// stand-in serving the packages added here.
	/// </summary>
	public sealed class UpdaterSite : IDisposable
	{
		private readonly string packages = Path.Combine(Path.GetTempPath(), "nordenex-update-packages-" + Guid.NewGuid().ToString("N"));
		private readonly UpdateServer server;
		private readonly DatabaseSite site;

		public UpdaterSite(string mainVersion, string updaterVersion)
		{
			Directory.CreateDirectory(packages);
			server = new UpdateServer(packages, 0);
			server.Start();
			try
			{
				site = new DatabaseSite(typeof(Nordenex.Main.BXMain));
			}
			catch
			{
				server.Dispose();
				Directory.Delete(packages, true);
				throw;
			}

			WriteMainVersion(mainVersion);
			File.WriteAllText(MainFile("page.txt"), "page " + mainVersion);
			string updates = Path.Combine(Root, "nordenex", "updates");
			Directory.CreateDirectory(updates);
			File.WriteAllText(Path.Combine(updates, "updater.config"), string.Format("<updaterConfig><updateUrl>{0}</updateUrl>{1}</updaterConfig>",
				server.Url, updaterVersion == null ? "" : "<version>" + updaterVersion + "</version>"));
		}

		public string Root
		{
			get { return site.Root; }
		}

		/// <summary>Runs a job of UpdaterJobs in the site's application domain.</summary>
		public T Run<T>(Func<T> job)
		{
			return site.Host.Run(job);
		}

		public T Run<TArg, T>(Func<TArg, T> job, TArg arg)
		{
			return site.Host.Run(job, arg);
		}

		public static string ModuleConfig(string version)
		{
			return "<module><name>main</name><version>" + version + "</version></module>";
		}

		public string MainFile(string name)
		{
			return Path.Combine(Root, "nordenex", "modules", "main", name);
		}

		public void WriteMainVersion(string version)
		{
			File.WriteAllText(MainFile("module.config"), ModuleConfig(version));
		}

		public void AddPackage(string name, byte[] package)
		{
			File.WriteAllBytes(Path.Combine(packages, name), package);
		}

		public void Dispose()
		{
			site.Dispose();
			server.Dispose();
			Directory.Delete(packages, true);
		}
	}

	/// <summary>
	/// The updater's jobs, run in the site's application domain as the admin's update page runs them,
	/// each answering what the updater's events say.
	/// </summary>
	public static class UpdaterJobs
	{
		private static bool initialized;

		/// <summary>
		/// Runs a job inside a request, as the admin's update page does (the updater's own threads run
		/// without one).
		/// </summary>
		private static T InRequest<T>(Func<T> job)
		{
			HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));
			try
			{
				return job();
			}
			finally
			{
				HttpContext.Current = null;
			}
		}

		private static BXSiteUpdater Updater
		{
			get
			{
				BXSiteUpdater updater = BXSiteUpdater.GetUpdater();
				if (!initialized)
				{
					updater.Initialize();
					initialized = true;
				}
				return updater;
			}
		}

		/// <summary>Whether OnUpdateDetected fired.</summary>
		public static bool CheckForUpdates()
		{
			return InRequest(() =>
			{
				bool detected = false;
				BXSiteUpdater.UpdateDetectedEventHandler handler = (sender, e) => detected = true;
				Updater.OnUpdateDetected += handler;
				try
				{
					Updater.CheckForUpdates();
				}
				finally
				{
					Updater.OnUpdateDetected -= handler;
				}
				return detected;
			});
		}

		/// <summary>Null when the update was downloaded and validated, else the failure.</summary>
		public static string DownloadUpdate()
		{
			return InRequest(() =>
			{
				BXDownloadCompleteEventArgs result = null;
				BXSiteUpdater.DownloadCompleteEventHandler handler = (sender, e) => result = e;
				Updater.OnDownloadComplete += handler;
				try
				{
					Updater.DownloadUpdate();
				}
				finally
				{
					Updater.OnDownloadComplete -= handler;
				}
				return result == null ? "no OnDownloadComplete" : result.UpdateSucceeded ? null : result.FailureException.Message;
			});
		}

		public static string[] StoredPackages()
		{
			return InRequest(() =>
			{
				List<string> files = new List<string>();
				foreach (BXUpdaterStorageFile file in Updater.Storage.Files)
					files.Add(Path.Combine(Updater.UpdateDirectory, file.fileName));
				return files.ToArray();
			});
		}

		/// <summary>Each stored module as "id description versions", storage.config read afresh.</summary>
		public static string[] StoredModules()
		{
			return InRequest(() =>
			{
				Updater.Storage.ReadXml();
				List<string> modules = new List<string>();
				foreach (BXUpdaterStorageFile file in Updater.Storage.Files)
					foreach (BXUpdaterModule module in file.modules)
						modules.Add(module.moduleId + " " + module.description + " " + (module.versions == null ? "none" : string.Join(",", module.versions.Keys)));
				return modules.ToArray();
			});
		}

		/// <summary>The new module versions that OnUpdateSiteComplete reports ("id=version"), else the failure.</summary>
		public static string UpdateSite()
		{
			return InRequest(() =>
			{
				BXUpdateSiteCompleteEventArgs result = null;
				BXSiteUpdater.UpdateSiteCompleteEventHandler handler = (sender, e) => result = e;
				Updater.OnUpdateSiteComplete += handler;
				try
				{
					Updater.UpdateSite();
				}
				finally
				{
					Updater.OnUpdateSiteComplete -= handler;
				}
				if (result == null)
					return "no OnUpdateSiteComplete";
				if (!result.UpdateSucceeded)
					return result.FailureException.Message;
				List<string> modules = new List<string>();
				foreach (KeyValuePair<string, BXUpdaterVersion> module in result.NewModuleVersions)
					modules.Add(module.Key + "=" + module.Value);
				return string.Join(",", modules);
			});
		}

		public static string ModuleVersion(string id)
		{
			return InRequest(() => BXUpdaterModuleManager.GetCurrentVersions()[id].ToString());
		}

		/// <summary>The update system's version after OnUpdateUpdateComplete, else the failure.</summary>
		public static string UpdateUpdateSystem()
		{
			return InRequest(() =>
			{
				BXUpdateUpdateCompleteEventArgs result = null;
				BXSiteUpdater.UpdateUpdateCompleteEventHandler handler = (sender, e) => result = e;
				Updater.OnUpdateUpdateComplete += handler;
				try
				{
					Updater.UpdateUpdateSystem();
				}
				finally
				{
					Updater.OnUpdateUpdateComplete -= handler;
				}
				if (result == null)
					return "no OnUpdateUpdateComplete";
				return result.UpdateSucceeded ? Updater.Config.Version.ToString() : result.FailureException.Message;
			});
		}

		/// <summary>The failure that OnRegisterComplete reports.</summary>
		public static string RegisterSystem()
		{
			return InRequest(() =>
			{
				BXRegisterCompleteEventArgs result = null;
				BXSiteUpdater.RegisterCompleteEventHandler handler = (sender, e) => result = e;
				Updater.OnRegisterComplete += handler;
				try
				{
					Updater.RegisterSystem();
				}
				finally
				{
					Updater.OnRegisterComplete -= handler;
				}
				return result == null ? "no OnRegisterComplete" : result.UpdateSucceeded ? "registered" : result.FailureException.Message;
			});
		}

		/// <summary>The refusal that ActivateSystem throws.</summary>
		public static string ActivateSystem()
		{
			return InRequest(() =>
			{
				try
				{
					Updater.ActivateSystem("Owner", "+10000000000", "owner@example.org", "http://127.0.0.1/", "Contact", "+10000000001", "contact@example.org", "", false, "", "", "", "");
					return "activated";
				}
				catch (Exception e)
				{
					return e.Message;
				}
			});
		}

		/// <summary>The refusal that ActivateCoupon throws.</summary>
		public static string ActivateCoupon(string code)
		{
			return InRequest(() =>
			{
				try
				{
					Updater.ActivateCoupon(code);
					return "activated";
				}
				catch (Exception e)
				{
					return e.Message;
				}
			});
		}
	}
}
