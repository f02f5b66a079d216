using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.XPath;

namespace SiteUpdater
{
	/// <summary>
	/// Манифест сервера обновлений: ответ на запрос к списку обновлений (UpdateUrlFull) с версиями
	/// сайта. It names what the server offers (modules, languages, the update system), the client's
	/// license state, the addresses of the further requests and the errors the server reported:
	/// <code>
	/// &lt;DATA&gt;
	///   &lt;ERROR TYPE="code"&gt;text&lt;/ERROR&gt;
	///   &lt;CLIENT RESERVED="Y|N" ENCODE_TYPE="Demo|Encoded|Source" /&gt;
	///   &lt;UPDATE_SYSTEM VERSION="1.0.1" /&gt;
	///   &lt;MODULES&gt;&lt;MODULE ID="main"&gt;&lt;VERSION ID="1.2.3" /&gt;&lt;/MODULE&gt;&lt;/MODULES&gt;
	///   &lt;LANGS&gt;&lt;LANG ID="en" VERSION="1.0.2" /&gt;&lt;/LANGS&gt;
	///   &lt;UPDATE_URL&gt;, &lt;REGISTER_URL&gt;, &lt;ACTIVATE_URL&gt;, &lt;LICENSE_DATA_URL&gt;, &lt;COUPON_URL&gt;
	/// &lt;/DATA&gt;
	/// </code>
	/// Relative addresses are taken relative to the list address.
	/// </summary>
	public class BXUpdaterServerManifest
	{
		/// <summary>
		/// Сведения о клиенте (лицензии сайта) на сервере обновлений.
		/// </summary>
		public class BXClient
		{
			/// <summary>
			/// Ключ зарезервирован, но еще не активирован.
			/// </summary>
			public bool reserved;

			/// <summary>
			/// Вид поставки сайта.
			/// </summary>
			public BXUpdaterSiteEncodeType encodeType;
		}

		private BXSiteUpdater updater;

		private List<BXUpdaterServerManifestError> errors;
		private BXClient client;
		private BXUpdaterVersion updateSystemVersion;
		private Dictionary<string, List<BXUpdaterVersion>> modules = new Dictionary<string, List<BXUpdaterVersion>>();
		private Dictionary<string, BXUpdaterVersion> languages = new Dictionary<string, BXUpdaterVersion>();
		private string updateUrl;
		private string registerUrl;
		private string activatePath;
		private string licenseDataPath;
		private string couponPath;

		// Versions the request was made with.
		private Dictionary<string, BXUpdaterVersion> currentModules;
		private Dictionary<string, BXUpdaterVersion> currentLanguages;
		private BXUpdaterVersion currentUpdaterVersion;

		public BXUpdaterServerManifest(BXSiteUpdater updater)
		{
			this.updater = updater;
		}

		/// <summary>
		/// Ошибки, которые вернул сервер; null, если их нет.
		/// </summary>
		public List<BXUpdaterServerManifestError> Errors
		{
			get { return errors; }
		}

		/// <summary>
		/// Сведения о клиенте; null, если сервер их не прислал.
		/// </summary>
		public BXClient Client
		{
			get { return client; }
		}

		/// <summary>
		/// Адрес загрузки пакета обновлений.
		/// </summary>
		public string UpdateUrl
		{
			get { return updateUrl; }
		}

		/// <summary>
		/// Адрес загрузки пакета регистрации.
		/// </summary>
		public string RegisterUrl
		{
			get { return registerUrl; }
		}

		/// <summary>
		/// Адрес активации лицензионного ключа.
		/// </summary>
		public string ActivatePath
		{
			get { return activatePath; }
		}

		/// <summary>
		/// Адрес получения лицензионных данных.
		/// </summary>
		public string GetLicenseDataPath
		{
			get { return licenseDataPath; }
		}

		/// <summary>
		/// Адрес активации купона.
		/// </summary>
		public string CouponPath
		{
			get { return couponPath; }
		}

		/// <summary>
		/// Requests the manifest for an action ("check", "download", "register", "activate",
		/// "licensedata", ...) with the given versions of the site. Network errors throw; errors
		/// reported by the server land in Errors.
		/// </summary>
		public void Load(string action, string lang, Dictionary<string, BXUpdaterVersion> modulesVersions, Dictionary<string, BXUpdaterVersion> languagesVersions, BXUpdaterVersion updaterVersion)
		{
			currentModules = modulesVersions;
			currentLanguages = languagesVersions;
			currentUpdaterVersion = updaterVersion;

			Dictionary<string, string> parameters = updater.GetRequestParametersData(lang, modulesVersions, languagesVersions, updaterVersion, null, null);
			parameters.Add("action", action);

			string url = updater.UpdateUrlFull;
			using (HttpWebResponse response = updater.Requester.Request(url, lang, parameters))
			using (Stream stream = response.GetResponseStream())
			{
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				readerSettings.DtdProcessing = DtdProcessing.Ignore;
				readerSettings.XmlResolver = null;

				Read(new XPathDocument(XmlReader.Create(stream, readerSettings)).CreateNavigator(), new Uri(url));
			}
		}

		private void Read(XPathNavigator nav, Uri baseUri)
		{
			errors = null;
			XPathNodeIterator it = nav.Select("/DATA/ERROR");
			while (it.MoveNext())
			{
				if (errors == null)
					errors = new List<BXUpdaterServerManifestError>();

				BXUpdaterServerManifestError error = new BXUpdaterServerManifestError();
				error.errorCode = it.Current.GetAttribute("TYPE", "");
				error.errorMessage = it.Current.Value;
				errors.Add(error);
			}

			client = null;
			XPathNavigator node = nav.SelectSingleNode("/DATA/CLIENT");
			if (node != null)
			{
				client = new BXClient();
				client.reserved = string.Equals(node.GetAttribute("RESERVED", ""), "Y", StringComparison.OrdinalIgnoreCase);
				string encodeType = node.GetAttribute("ENCODE_TYPE", "");
				if (!string.IsNullOrEmpty(encodeType))
					client.encodeType = (BXUpdaterSiteEncodeType)Enum.Parse(typeof(BXUpdaterSiteEncodeType), encodeType, true);
			}

			updateSystemVersion = null;
			node = nav.SelectSingleNode("/DATA/UPDATE_SYSTEM");
			if (node != null)
				updateSystemVersion = new BXUpdaterVersion(node.GetAttribute("VERSION", ""));

			modules.Clear();
			it = nav.Select("/DATA/MODULES/MODULE");
			while (it.MoveNext())
			{
				string moduleId = it.Current.GetAttribute("ID", "").ToLowerInvariant();
				if (!modules.ContainsKey(moduleId))
					modules.Add(moduleId, new List<BXUpdaterVersion>());

				XPathNodeIterator versions = it.Current.SelectChildren("VERSION", "");
				while (versions.MoveNext())
					modules[moduleId].Add(new BXUpdaterVersion(versions.Current.GetAttribute("ID", "")));
			}

			languages.Clear();
			it = nav.Select("/DATA/LANGS/LANG");
			while (it.MoveNext())
				languages[it.Current.GetAttribute("ID", "").ToLowerInvariant()] = new BXUpdaterVersion(it.Current.GetAttribute("VERSION", ""));

			updateUrl = ReadUrl(nav, "/DATA/UPDATE_URL", baseUri);
			registerUrl = ReadUrl(nav, "/DATA/REGISTER_URL", baseUri);
			activatePath = ReadUrl(nav, "/DATA/ACTIVATE_URL", baseUri);
			licenseDataPath = ReadUrl(nav, "/DATA/LICENSE_DATA_URL", baseUri);
			couponPath = ReadUrl(nav, "/DATA/COUPON_URL", baseUri);
		}

		private static string ReadUrl(XPathNavigator nav, string xpath, Uri baseUri)
		{
			XPathNavigator node = nav.SelectSingleNode(xpath);
			if (node == null || node.Value.Trim().Length == 0)
				return null;

			return new Uri(baseUri, node.Value.Trim()).ToString();
		}

		/// <summary>
		/// Whether the server offers anything newer than the versions the manifest was loaded with:
		/// a module or language that is missing on the site or has a higher version, or a newer
		/// update system.
		/// </summary>
		public bool IsServerVersionNewer()
		{
			foreach (KeyValuePair<string, List<BXUpdaterVersion>> module in modules)
			{
				foreach (BXUpdaterVersion version in module.Value)
				{
					if (currentModules == null || !currentModules.ContainsKey(module.Key) || currentModules[module.Key] < version)
						return true;
				}
			}

			foreach (KeyValuePair<string, BXUpdaterVersion> language in languages)
			{
				if (currentLanguages == null || !currentLanguages.ContainsKey(language.Key) || currentLanguages[language.Key] < language.Value)
					return true;
			}

			return IsServerUpdateSystemVersionNewer();
		}

		/// <summary>
		/// Whether the server's update system is newer than the one the manifest was loaded with.
		/// </summary>
		public bool IsServerUpdateSystemVersionNewer()
		{
			return updateSystemVersion != null && updateSystemVersion > currentUpdaterVersion;
		}
	}
}
