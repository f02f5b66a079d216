using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Hosting;
using System.Xml;
using System.Xml.XPath;

namespace SiteUpdater
{
	/// <summary>
	/// Настройки системы обновлений (updater.config в ~\nordenex\updates\), общие для основного и
	/// партнерского обновлятора.
	/// </summary>
	public class BXUpdaterConfig
	{
		private const string FileName = "updater.config";

		private readonly object syncLock = new object();

		private string key = "";
		private string updateUrl = "";
		private string language = "en";
		private bool stableVersionsOnly = true;
		private bool safeUpdating = true;
		private bool autoStart;
		private bool downloadOnDetection;
		private bool useProxy;
		private string proxyAddress = "";
		private string proxyUsername = "";
		private string proxyPassword = "";
		private string proso = "";
		private BXUpdaterVersion version;
		private DateTime lastUpdateDownload = DateTime.MinValue;
		private DateTime lastUpdateInstall = DateTime.MinValue;
		private Dictionary<string, BXUpdaterVersion> currentModules = new Dictionary<string, BXUpdaterVersion>();
		private SortedList<int, string> applyLicences = new SortedList<int, string>();

		/// <summary>
		/// Raised after the settings have been saved.
		/// </summary>
		public event EventHandler Refresh;

		/// <summary>
		/// Raised when the settings cannot be saved, before the error is thrown.
		/// </summary>
		public event EventHandler<BXUpdaterConfigErrorEventArgs> Error;

		/// <summary>
		/// Collects the updaters that take part in the report.
		/// </summary>
		internal event EventHandler<BXUpdaterConfigGetUpdatersEventArgs> Report;

		/// <param name="load">true - read the settings of the update system from its file (a
		/// missing file leaves the defaults); false - defaults only.</param>
		public BXUpdaterConfig(bool load)
		{
			if (load)
				ReadXml();
		}

		#region Settings

		/// <summary>
		/// Лицензионный ключ.
		/// </summary>
		public string Key
		{
			get { return key; }
			set { key = value ?? ""; }
		}

		/// <summary>
		/// MD5 of the license key as 32 lowercase hex digits; the key itself is never sent.
		/// </summary>
		public string KeyMD5
		{
			get
			{
				StringBuilder sb = new StringBuilder(32);
				foreach (byte b in KeyMD5Binary)
					sb.AppendFormat("{0:x2}", b);
				return sb.ToString();
			}
		}

		/// <summary>
		/// MD5 of the license key, a new array on every call.
		/// </summary>
		public byte[] KeyMD5Binary
		{
			get
			{
				using (MD5 md5 = MD5.Create())
					return md5.ComputeHash(Encoding.UTF8.GetBytes(key));
			}
		}

		/// <summary>
		/// Адрес сервера обновлений без завершающего "/".
		/// </summary>
		public string UpdateUrl
		{
			get { return updateUrl; }
			set { updateUrl = value ?? ""; }
		}

		public string Language
		{
			get { return language; }
			set { language = value; }
		}

		/// <summary>
		/// Получать только стабильные версии модулей.
		/// </summary>
		public bool StableVersionsOnly
		{
			get { return stableVersionsOnly; }
			set { stableVersionsOnly = value; }
		}

		/// <summary>
		/// Сохранять заменяемые файлы, чтобы восстановить их при ошибке копирования.
		/// </summary>
		public bool SafeUpdating
		{
			get { return safeUpdating; }
			set { safeUpdating = value; }
		}

		/// <summary>
		/// Опрашивать сервер обновлений при запуске приложения.
		/// </summary>
		public bool AutoStart
		{
			get { return autoStart; }
			set { autoStart = value; }
		}

		/// <summary>
		/// Загружать обновления сразу, как только опрос их обнаружил.
		/// </summary>
		public bool DownloadOnDetection
		{
			get { return downloadOnDetection; }
			set { downloadOnDetection = value; }
		}

		public bool UseProxy
		{
			get { return useProxy; }
			set { useProxy = value; }
		}

		public string ProxyAddress
		{
			get { return proxyAddress; }
			set { proxyAddress = value; }
		}

		public string ProxyUsername
		{
			get { return proxyUsername; }
			set { proxyUsername = value; }
		}

		public string ProxyPassword
		{
			get { return proxyPassword; }
			set { proxyPassword = value; }
		}

		/// <summary>
		/// Протокол обмена с сервером (параметр "spd" запросов).
		/// </summary>
		public string Proso
		{
			get { return proso; }
			set { proso = value; }
		}

		/// <summary>
		/// Установленная версия системы обновлений; null, пока она не записана.
		/// </summary>
		public BXUpdaterVersion Version
		{
			get { return version; }
			set { version = value; }
		}

		public DateTime LastUpdateDownload
		{
			get { return lastUpdateDownload; }
			set { lastUpdateDownload = value; }
		}

		public DateTime LastUpdateInstall
		{
			get { return lastUpdateInstall; }
			set { lastUpdateInstall = value; }
		}

		/// <summary>
		/// Версии модулей, для которых уже выполнены сборки обновления (updater.*.dll).
		/// </summary>
		public Dictionary<string, BXUpdaterVersion> CurrentModules
		{
			get { return currentModules; }
		}

		/// <summary>
		/// Примененные лицензии по номерам; последний номер уходит на сервер (параметр "lic").
		/// </summary>
		public SortedList<int, string> ApplyLicences
		{
			get { return applyLicences; }
		}

		#endregion

		private static string FilePath
		{
			get { return Path.Combine(BXUpdaterHelper.MapPath(BXSiteUpdater.RootUpdateSystemPath), FileName); }
		}

		/// <summary>
		/// Saves the settings and raises Refresh. A failure raises Error and is thrown.
		/// </summary>
		public void Update()
		{
			try
			{
				lock (syncLock)
				{
					WriteXml();
				}
			}
			catch (Exception e)
			{
				if (Error != null)
					Error(this, new BXUpdaterConfigErrorEventArgs(e.Message));
				throw;
			}

			if (Refresh != null)
				Refresh(this, EventArgs.Empty);
		}

		private void ReadXml()
		{
			string path = FilePath;
			if (!File.Exists(path))
				return;

			XPathNavigator nav = new XPathDocument(path).CreateNavigator();
			XPathNavigator node = nav.SelectSingleNode("/updaterConfig");
			if (node == null)
				throw new XmlException(string.Format("'{0}' is not an updater config", path));

			key = ReadString(node, "key", key);
			updateUrl = ReadString(node, "updateUrl", updateUrl);
			language = ReadString(node, "language", language);
			stableVersionsOnly = ReadBool(node, "stableVersionsOnly", stableVersionsOnly);
			safeUpdating = ReadBool(node, "safeUpdating", safeUpdating);
			autoStart = ReadBool(node, "autoStart", autoStart);
			downloadOnDetection = ReadBool(node, "downloadOnDetection", downloadOnDetection);
			useProxy = ReadBool(node, "useProxy", useProxy);
			proxyAddress = ReadString(node, "proxyAddress", proxyAddress);
			proxyUsername = ReadString(node, "proxyUsername", proxyUsername);
			proxyPassword = ReadString(node, "proxyPassword", proxyPassword);
			proso = ReadString(node, "proso", proso);

			string s = ReadString(node, "version", null);
			version = string.IsNullOrEmpty(s) ? null : new BXUpdaterVersion(s);

			s = ReadString(node, "lastUpdateDownload", null);
			if (!string.IsNullOrEmpty(s))
				lastUpdateDownload = XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);
			s = ReadString(node, "lastUpdateInstall", null);
			if (!string.IsNullOrEmpty(s))
				lastUpdateInstall = XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind);

			currentModules.Clear();
			XPathNodeIterator it = node.Select("currentModules/module");
			while (it.MoveNext())
				currentModules[it.Current.GetAttribute("id", "").ToLowerInvariant()] = new BXUpdaterVersion(it.Current.GetAttribute("version", ""));

			applyLicences.Clear();
			it = node.Select("applyLicences/licence");
			while (it.MoveNext())
				applyLicences[XmlConvert.ToInt32(it.Current.GetAttribute("id", ""))] = it.Current.Value;
		}

		private static string ReadString(XPathNavigator node, string name, string defaultValue)
		{
			XPathNavigator child = node.SelectSingleNode(name);
			return child != null ? child.Value : defaultValue;
		}

		private static bool ReadBool(XPathNavigator node, string name, bool defaultValue)
		{
			XPathNavigator child = node.SelectSingleNode(name);
			return child != null ? XmlConvert.ToBoolean(child.Value.Trim()) : defaultValue;
		}

		private void WriteXml()
		{
			string path = FilePath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			FileAttributes attr = BXUpdaterHelper.FileClearAttributes(path);

			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "\t";
			using (XmlWriter w = XmlWriter.Create(path, settings))
			{
				w.WriteStartElement("updaterConfig");
				w.WriteElementString("key", key);
				w.WriteElementString("updateUrl", updateUrl);
				w.WriteElementString("language", language);
				w.WriteElementString("stableVersionsOnly", XmlConvert.ToString(stableVersionsOnly));
				w.WriteElementString("safeUpdating", XmlConvert.ToString(safeUpdating));
				w.WriteElementString("autoStart", XmlConvert.ToString(autoStart));
				w.WriteElementString("downloadOnDetection", XmlConvert.ToString(downloadOnDetection));
				w.WriteElementString("useProxy", XmlConvert.ToString(useProxy));
				w.WriteElementString("proxyAddress", proxyAddress);
				w.WriteElementString("proxyUsername", proxyUsername);
				w.WriteElementString("proxyPassword", proxyPassword);
				w.WriteElementString("proso", proso);
				if (version != null)
					w.WriteElementString("version", version.ToString());
				w.WriteElementString("lastUpdateDownload", XmlConvert.ToString(lastUpdateDownload, XmlDateTimeSerializationMode.RoundtripKind));
				w.WriteElementString("lastUpdateInstall", XmlConvert.ToString(lastUpdateInstall, XmlDateTimeSerializationMode.RoundtripKind));

				w.WriteStartElement("currentModules");
				foreach (KeyValuePair<string, BXUpdaterVersion> module in currentModules)
				{
					w.WriteStartElement("module");
					w.WriteAttributeString("id", module.Key);
					w.WriteAttributeString("version", module.Value.ToString());
					w.WriteEndElement();
				}
				w.WriteEndElement();

				w.WriteStartElement("applyLicences");
				foreach (KeyValuePair<int, string> licence in applyLicences)
				{
					w.WriteStartElement("licence");
					w.WriteAttributeString("id", XmlConvert.ToString(licence.Key));
					w.WriteString(licence.Value ?? "");
					w.WriteEndElement();
				}
				w.WriteEndElement();

				w.WriteEndElement();
			}

			BXUpdaterHelper.FileSetAttributes(path, attr);
		}
	}
}
