using System;
using System.Web.Configuration;

namespace Nordenex.Services
{
	/// <summary>
	/// Logger of the system: sends messages to the providers configured in the BXSection/logService
	/// section of web.config.
	/// </summary>
	public static class BXLogService
	{
		private const string SectionName = "BXSection/logService";

		private static object _Lock = new object();
		private static BXLogProviderCollection _Providers;

		/// <summary>
		/// The configured providers; a name that is not configured gives a provider that drops messages.
		/// </summary>
		public static BXLogProviderCollection Providers
		{
			get
			{
				if (_Providers == null)
				{
					lock (_Lock)
					{
						if (_Providers == null)
						{
							BXLogProviderCollection providers = new BXLogProviderCollection();
							BXLogServiceConfigSection section = WebConfigurationManager.GetSection(SectionName) as BXLogServiceConfigSection;
							if (section != null)
								ProvidersHelper.InstantiateProviders(section.Providers, providers, typeof(BXLogProvider));
							providers.SetReadOnly();
							_Providers = providers;
						}
					}
				}
				return _Providers;
			}
		}

		/// <summary>
		/// Sends the message to every configured provider.
		/// </summary>
		public static void LogAll(BXLogMessage message)
		{
			foreach (BXLogProvider provider in Providers)
				provider.LogMessage(message);
		}

		public static void LogAll(string title, string message, BXLogMessageType messageType)
		{
			LogAll(new BXLogMessage(title, message, messageType));
		}

		public static void LogAll(string title, string message, BXLogMessageType messageType, string source)
		{
			LogAll(new BXLogMessage(title, message, messageType, source));
		}

		public static void LogAll(Exception ex, uint code, BXLogMessageType messageType, string source)
		{
			LogAll(new BXLogMessage(ex, (int)code, messageType, source));
		}

		public static void LogAll(Exception ex, BXLogMessageType messageType, string source)
		{
			LogAll(new BXLogMessage(ex, 0, messageType, source));
		}

		/// <summary>
		/// Logs an error message to every provider.
		/// </summary>
		public static void Error(string message)
		{
			LogAll(new BXLogMessage("Error", message, BXLogMessageType.Error));
		}

		/// <summary>
		/// Text of the exception with its stack trace and inner exceptions.
		/// </summary>
		public static string ExceptionResponseText(Exception ex)
		{
			return ex != null ? ex.ToString() : string.Empty;
		}
	}
}
