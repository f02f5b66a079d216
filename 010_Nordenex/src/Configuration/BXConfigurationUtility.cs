using System;
using System.Text;
using System.Web;

namespace Nordenex.Configuration
{
	/// <summary>
	/// Общие настройки системы: кодировка файлов, пути модулей, режимы показа и опции главного
	/// модуля.
	/// </summary>
	public static class BXConfigurationUtility
	{
		private const string SqlStatisticsSessionKey = "BX_SQL_STATISTICS_MODE";
		private const string IncludeAreasSessionKey = "BX_HERMITAGE_INCLUDE_AREAS";
		private const string ShowModeSessionKey = "BX_SHOW_MODE";

		private static bool sqlStatisticsMode;

		/// <summary>
		/// Encoding of the files the system writes (pages, menus, configs).
		/// </summary>
		public static Encoding DefaultEncoding
		{
			get { return Encoding.UTF8; }
		}

		/// <summary>
		/// Name of the machine that serves the request, written into logs.
		/// </summary>
		public static string ServerName
		{
			get { return Environment.MachineName; }
		}

		/// <summary>
		/// True when no request is running, as when a designer renders the controls.
		/// </summary>
		public static bool IsDesignMode
		{
			get { return HttpContext.Current == null; }
		}

		/// <summary>
		/// The site update system is part of every installation.
		/// </summary>
		public static bool _SiteUpdateSystemAvailable
		{
			get { return true; }
		}

		/// <summary>
		/// Virtual folder of the module, e.g. "~/nordenex/modules/forum/".
		/// </summary>
		public static string GetModulePath(string moduleId)
		{
			if (string.IsNullOrEmpty(moduleId))
				throw new ArgumentException("Is not defined!", "moduleId");
			return string.Format("~/nordenex/modules/{0}/", moduleId);
		}

		private static System.Web.SessionState.HttpSessionState CurrentSession
		{
			get
			{
				HttpContext context = HttpContext.Current;
				return context != null ? context.Session : null;
			}
		}

		/// <summary>
		/// Whether SQL statistics are gathered; kept in the session of the user who turned it on,
		/// or for the whole application when there is no session.
		/// </summary>
		public static bool IsSqlStatisticsMode
		{
			get
			{
				var session = CurrentSession;
				if (session != null)
					return session[SqlStatisticsSessionKey] is bool && (bool)session[SqlStatisticsSessionKey];
				return sqlStatisticsMode;
			}
			set
			{
				var session = CurrentSession;
				if (session != null)
					session[SqlStatisticsSessionKey] = value;
				else
					sqlStatisticsMode = value;
			}
		}

		/// <summary>
		/// Public panel mode of the current user, kept in the session; View when none is set.
		/// </summary>
		public static BXShowMode ShowMode
		{
			get
			{
				var session = CurrentSession;
				if (session != null && session[ShowModeSessionKey] is BXShowMode)
					return (BXShowMode)session[ShowModeSessionKey];
				return BXShowMode.View;
			}
			set
			{
				var session = CurrentSession;
				if (session != null)
					session[ShowModeSessionKey] = value;
			}
		}

		public static bool GetHermitageIncludeAreasFlag()
		{
			return GetHermitageIncludeAreasFlag(null);
		}

		/// <summary>
		/// Whether the panel outlines the include areas: a "Y"/"N" request parameter sets it for
		/// the session, otherwise the session value is used; off by default.
		/// </summary>
		public static bool GetHermitageIncludeAreasFlag(HttpContext context)
		{
			if (context == null)
				context = HttpContext.Current;
			if (context == null)
				return false;

			var session = context.Session;
			string requested = context.Request != null ? context.Request.QueryString[Constants.HermitageIncludeAreasParamName] : null;
			if (!string.IsNullOrEmpty(requested))
			{
				bool value = string.Equals(requested, "Y", StringComparison.OrdinalIgnoreCase);
				if (session != null)
					session[IncludeAreasSessionKey] = value;
				return value;
			}
			return session != null && session[IncludeAreasSessionKey] is bool && (bool)session[IncludeAreasSessionKey];
		}

		/// <summary>
		/// Fixed names and paths.
		/// </summary>
		public static class Constants
		{
			public const string PublicHandlersVirtualPath = "~/nordenex/handlers/";
			public const string HermitageIncludeAreasParamName = "bx_include_areas";
			public const string CaptchaConfigPath = "~/nordenex/modules/Main/captcha.config";
		}

		/// <summary>
		/// Options of the main module with their defaults.
		/// </summary>
		public static class Options
		{
			private const string ModuleId = "main";
			private static readonly BXSiteOptionsContainer site = new BXSiteOptionsContainer();

			public static BXSiteOptionsContainer Site
			{
				get { return site; }
			}

			/// <summary>
			/// Whether missing pages are answered by the system's own 404 handling.
			/// </summary>
			public static bool Handle404
			{
				get { return BXOptionManager.GetOptionBoolean(ModuleId, "Handle404", true); }
				set { BXOptionManager.SetOption<bool>(ModuleId, "Handle404", value); }
			}

			/// <summary>
			/// Language of the pages the system creates.
			/// </summary>
			public static string ProgrammingLanguage
			{
				get { return BXOptionManager.GetOptionString(ModuleId, "ProgrammingLanguage", "C#"); }
				set { BXOptionManager.SetOptionString(ModuleId, "ProgrammingLanguage", value); }
			}

			public static string MainContentPlaceholderID
			{
				get { return BXOptionManager.GetOptionString(ModuleId, "MainContentPlaceholderID", "bxcontent"); }
				set { BXOptionManager.SetOptionString(ModuleId, "MainContentPlaceholderID", value); }
			}

			public static string UploadFolderPath
			{
				get { return BXOptionManager.GetOptionString(ModuleId, "UploadFolderPath", "~/upload"); }
				set { BXOptionManager.SetOptionString(ModuleId, "UploadFolderPath", value); }
			}

			/// <summary>
			/// Whether the visual editor renders components instead of showing placeholders.
			/// </summary>
			public static bool RenderComponents
			{
				get { return BXOptionManager.GetOptionBoolean(ModuleId, "RenderComponents", true); }
				set { BXOptionManager.SetOption<bool>(ModuleId, "RenderComponents", value); }
			}

			/// <summary>
			/// Base class of the pages the system creates.
			/// </summary>
			public static string PageBaseClass
			{
				get { return BXOptionManager.GetOptionString(ModuleId, "PageBaseClass", "Nordenex.UI.BXPublicPage"); }
				set { BXOptionManager.SetOptionString(ModuleId, "PageBaseClass", value); }
			}

			/// <summary>
			/// Extra paths kept out of site remapping, stored separated by ";" or ",".
			/// </summary>
			public static string[] MultisitingExceptions
			{
				get
				{
					string value = BXOptionManager.GetOptionString(ModuleId, "MultisitingExceptions", string.Empty);
					string[] parts = (value ?? string.Empty).Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < parts.Length; i++)
						parts[i] = parts[i].Trim();
					return Array.FindAll(parts, delegate(string s) { return s.Length > 0; });
				}
				set { BXOptionManager.SetOptionString(ModuleId, "MultisitingExceptions", value != null ? string.Join(";", value) : string.Empty); }
			}

			/// <summary>
			/// Stores the defaults of the options, at installation.
			/// </summary>
			public static void Init()
			{
				Handle404 = Handle404;
				ProgrammingLanguage = ProgrammingLanguage;
				MainContentPlaceholderID = MainContentPlaceholderID;
				UploadFolderPath = UploadFolderPath;
				RenderComponents = RenderComponents;
				PageBaseClass = PageBaseClass;
				MultisitingExceptions = MultisitingExceptions;
				site.DropOptionsCaches();
			}
		}
	}
}
