using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

// The parts keep process-wide state (caches, the current request, the licence hooks, hosted sites in
// one temp folder), so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Nordenex.Tests
{
	/// <summary>
	/// What every hosted test site shares: it lives in the site's ASP.NET application domain, and
	/// on closing it removes the site's root and the folders ASP.NET made for the site in the temp
	/// folder (the shadow copies of bin/ and the compiled pages), so a run leaves nothing behind.
	/// </summary>
	public abstract class SiteHostBase : MarshalByRefObject
	{
		public string[] TempFolders()
		{
			AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
			return new[]
			{
				setup.CachePath == null || setup.ApplicationName == null ? null : Path.Combine(setup.CachePath, setup.ApplicationName),
				setup.DynamicBase
			};
		}

		/// <summary>
		/// Unloads the site a moment after this call has returned: the unload aborts the threads that
		/// are still in the site's domain, the caller's among them.
		/// </summary>
		public void Unload()
		{
			System.Threading.ThreadPool.QueueUserWorkItem(delegate
			{
				System.Threading.Thread.Sleep(200);
				HttpRuntime.UnloadAppDomain();
			});
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>Starts the site whose files lie in root; a site that fails to start leaves no root behind.</summary>
		public static T Open<T>(string root) where T : SiteHostBase
		{
			try
			{
				return (T)ApplicationHost.CreateApplicationHost(typeof(T), "/", root);
			}
			catch
			{
				Delete(root);
				throw;
			}
		}

		public static void Close(SiteHostBase host, string root)
		{
			string[] folders = host.TempFolders();
			try { host.Unload(); } catch (AppDomainUnloadedException) { }
			Delete(folders[0]);
			Delete(folders[1]);
			Delete(root);
		}

		private static void Delete(string folder)
		{
			if (folder == null || !Directory.Exists(folder))
				return;
			try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
		}
	}
}
