/*
 * Connects the web application's lifecycle hooks to the platform. On start it installs the licence
 * hooks, starts the site and partner updaters when this host is allowed to run them, loads every
 * assembly under ~/Bin, fires the handler-loading and start notifications, and only then sets
 * Started. On end it stops both updaters and sends the end notification. On error it stores and
 * logs the server's last exception, unless the licence manager claims it. The updater flag is read
 * from appSettings once and cached, and a random hex id is built once per AppDomain.
 */
using System;
using System.Text;
using System.Web;
using System.Web.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Configuration;
using System.Web.Hosting;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Web.Caching;
using Nordenex.Modules;
using SiteUpdater;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.IO;
using Nordenex.Activation;
using BxSettings = Nordenex.Configuration.BXConfigurationUtility;

namespace Nordenex
{
	public static class BXApplicationHelper
	{
		/// <summary>
		/// The static initializer runs once per AppDomain; four random bytes become eight
		/// upper-case hex characters, e.g. 0A FF 01 3C gives "0AFF013C".
		/// </summary>
		static string domainUniqueId = BuildUniqueId();
		static Exception _lastError = null;

		static private bool? updaterEnabled;

		public static bool Started { get; private set; }
		
		internal static bool UpdaterEnabled
		{
			get
			{
				// The first read runs CheckSiteUpdaterEnabled and stores the result in the
				// nullable field; later reads return the stored value, so appSettings changes are
				// not seen until the domain restarts.
				return (updaterEnabled ?? (updaterEnabled = CheckSiteUpdaterEnabled())).Value;
			}
		}
		
		internal static string DomainUniqueId
		{
			get { return domainUniqueId; }
		}
		
		private static string BuildUniqueId()
		{
			byte[] bytes = new byte[4];
			new RNGCryptoServiceProvider().GetBytes(bytes);
			StringBuilder stringBuilder = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes)
			{
				// "X2" pads each byte to two digits, so the result length is always bytes.Length *
				// 2.
				stringBuilder.AppendFormat("{0:X2}", b);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Hands the licence part what it reads from the core. The site keeps no licence data of
		/// its own store, so the data hook returns null and the licence checks treat the site as
		/// holding none. The flag is whether the updater runs on this site.
		/// </summary>
		private static void SetLicenseDelegates()
		{
			// The licence file lies where the site updater looks for it (SiteUpdater.IsTrialVersion).
			LicenseDelegates.al = () =>
			{
				// Returns the raw bytes of the file when it exists and null when it is absent.
				string path = BXPath.MapPath("~/nordenex/modules/main/license.dat");
				return File.Exists(path) ? File.ReadAllBytes(path) : null;
			};
			LicenseDelegates.am = (moduleId, name) => BXLoc.GetModuleMessage(moduleId, name);
			LicenseDelegates.an = () => BXModuleManager.GetInstalledModules();
			LicenseDelegates.ao = () => UpdaterEnabled;

			// While a trial licence is loaded, its steps are kept by BXHashAdminManager.
			LicenseActions.TrialCheck = BXHashAdminManager.Check;
			LicenseActions.TrialActive = BXHashAdminManager.Check2;
			LicenseActions.TrialInstall = () => BXHashAdminManager.InitHash(null);
			LicenseActions.TrialRequest = (request, response) => BXHashAdminManager.SetResponseFilter(response);
			LicenseActions.TrialLeft = BXHashAdminManager.CalcLeft;
		}

		public static void ApplicationStart(HttpApplication app)
		{
			// The licence hooks come first, since the start steps below may already ask
			// LicenseManager.
			SetLicenseDelegates();

			BXLogService.LogAll("Application Start", "", BXLogMessageType.Debug);

			// Initialize runs before CheckUpdateComplete; the partner updater starts only under
			// the same flag.
			if (UpdaterEnabled)
			{
				BXSiteUpdater siteUpdater = BXSiteUpdater.GetUpdater();
				siteUpdater.Initialize();
				siteUpdater.CheckUpdateComplete();
				BXSiteUpdater.GetPartnerUpdater().Initialize();
			}

			// Loads every .dll under Bin and its subfolders before event handlers are loaded; a
			// file that fails to load is skipped so startup continues.
			foreach (var path in Directory.GetFiles(BXPath.MapPath("~/Bin"), "*.dll", SearchOption.AllDirectories))
			{
				try
				{
					Assembly.LoadFrom(path);
				}
				catch
				{
				}
			}

			BXEventManager.LoadEventHandlers();
			BXSystemEvents.SendListenersLoaded();
			BXSystemEvents.SendRegisterMailEventTypes();
			BXSystemEvents.SendApplicationStart();

			// Set last, so an exception in any earlier step leaves Started false.
			Started = true;
		}

		/// <summary>
		/// Each key that is present must list the current host value, matched exactly and
		/// case-sensitively; an absent key imposes nothing, e.g. MachineName "WEB1" on machine
		/// "WEB2" returns false.
		/// </summary>
		private static bool CheckSiteUpdaterEnabled()
		{
			var settings = WebConfigurationManager.AppSettings;
			var values = settings.GetValues("Nordenex.Updater.MachineName");
			if (values != null)
			{
				if (Array.IndexOf(values, Environment.MachineName) < 0)
					return false;
			}
			values = settings.GetValues("Nordenex.Updater.SiteName");
			if (values != null)
			{
				if (Array.IndexOf(values, HostingEnvironment.SiteName) < 0)
					return false;
			}
			values = settings.GetValues("Nordenex.Updater.VirtualPath");
			if (values != null)
			{
				if (Array.IndexOf(values, HostingEnvironment.ApplicationVirtualPath) < 0)
					return false;
			}
			values = settings.GetValues("Nordenex.Updater.ApplicationId");
			if (values != null)
			{
				if (Array.IndexOf(values, HostingEnvironment.ApplicationID) < 0)
					return false;
			}
			return true;
		}

		public static void ApplicationEnd(HttpApplication app)
		{
			// Both updaters are stopped even when UpdaterEnabled is false.
			BXSiteUpdater.GetUpdater().StopUpdater();
			BXSiteUpdater.GetPartnerUpdater().StopUpdater();

			BXSystemEvents.SendApplicationEnd();

			BXLogService.LogAll("Application End", "", BXLogMessageType.Debug);
		}

		public static void RoleManagerGetRoles(RoleManagerEventArgs e)
		{
			// Marks roles as populated without adding any.
			e.RolesPopulated = true;
		}
		
		public static void SessionStart()
		{
			
		}
		
		public static void SessionEnd()
		{
			
		}

		public static void ApplicationError(HttpApplication app)
		{
			HttpContext context = app.Context;
			if (context == null)
			{
				return;
			}
			Exception lastError = context.Server.GetLastError();
			// Errors for which LicenseManager.VerifyError returns true are neither stored nor
			// logged.
			if (lastError == null || LicenseManager.VerifyError(lastError, context))
			{
				return;
			}
			_lastError = lastError;
			// Stays 0 for non-HTTP exceptions; an HttpException supplies its status code, e.g.
			// 404.
			int num = 0;
			HttpException ex = lastError as HttpException;
			if (ex != null)
			{
				num = ex.GetHttpCode();
			}

			BXLogMessage message = new BXLogMessage(lastError, num, BXLogMessageType.Error, "global_asax.Application_Error");

			BXLogService.LogAll(message);
			// The same message is written through all providers and then again to the "BXErrorLog"
			// provider.
			BXLogService.Providers["BXErrorLog"].LogMessage(message);
		}

		/// <summary>
		/// A static value shared by all requests, holding the most recent exception that was
		/// logged.
		/// </summary>
		public static Exception LastError
		{
			get { return _lastError; }
		}
	}
}
