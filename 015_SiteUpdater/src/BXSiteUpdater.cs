/*
 * Creates two lazily built, process-wide updater instances, main and partner, which share one
 * lazily built configuration. Each instance owns a log, request builder, storage, poller,
 * downloader and modifier, all created in its constructor. Initialize must run first: if a refresh
 * flag file exists it removes a leftover update directory, then it loads the update-state
 * manifest, may start polling, and subscribes to downloader and modifier completion so those
 * events are raised again as this class's own. CheckForUpdates sends installed and
 * already-downloaded module, language and updater versions to the server and reports whether
 * something newer exists. CheckUpdateComplete runs per-module "updater.*.dll" assemblies for
 * modules whose installed version has passed the recorded one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace SiteUpdater
{
	/// <summary>
	/// Обновлятор сайта
	/// </summary>
	public class BXSiteUpdater
	{
		#region Public methods

		/// <summary>
		/// Set once, when the class's static fields are initialized.
		/// </summary>
		internal static DateTime startDateTime = DateTime.Now;

		/// <summary>
		/// Получить конфигурацию для основных и партнерских обновлений 
		/// </summary>
		/// <returns>Конфигурация</returns>
		public static BXUpdaterConfig GetConfig()
		{
			// Double-checked locking: the outer test skips the lock once the configuration exists,
			// and the inner test stops a second thread that raced past the outer test from
			// creating another one.
			if (siteUpdaterConfig == null)
			{
				lock (syncLockConfig)
				{
					if (siteUpdaterConfig == null)
					{
						// По умолчанию используем настройки системы обновления
						siteUpdaterConfig = new BXUpdaterConfig(true);
					}
				}
			}

			return siteUpdaterConfig;
		}

		/// <summary>
		/// Возвращает конфигурацию системы обновления нужного продукта (модули или коннектор)
		/// </summary>
		public BXUpdaterConfig Config
		{
			// Holds the object that GetConfig returned when this instance was built, so the main
			// and partner updaters share one configuration.
			get
			{
				return localConfig;
			}
		}

		/// <summary>
		/// объект, отвечающий за загрузку обновлении
		/// </summary>
		public BXUpdaterDownloader Downloader
		{
			get
			{
				return this.downloader;
			}
			// Initialize subscribes to OnDownloadComplete on whichever downloader is set at that
			// moment; a downloader assigned later has no such subscription.
			set
			{
				this.downloader = value;
			}
		}

		/// <summary>
		/// объект, отвечающий за открытие потоков для скачивания файлов
		/// </summary>
		public BXUpdaterPoller Poller
		{
			get
			{
				return poller;
			}
			set
			{
				poller = value;
			}
		}

		/// <summary>
		/// объект, отвечающий за сохранение лога
		/// </summary>
		public BXUpdaterLog Log
		{
			get
			{
				return log;
			}
			set
			{
				log = value;
			}
		}

		/// <summary>
		/// объект, отвечающий за сохранение и поиск архивов и обновлений в хранилище
		/// </summary>
		public BXUpdaterStorage Storage
		{
			get
			{
				return storage;
			}
		}

		/// <summary>
		/// объект, отвечающий за формирование запросов к серверу
		/// </summary>
		public BXUpdaterRequest Requester
		{
			get
			{
				return requester;
			}
			set
			{
				requester = value;
			}
		}

		/// <summary>
		/// объект, отвечающий за обновление сайта и установку модулей
		/// </summary>
		public BXUpdaterModifier Modifier
		{
			get
			{
				return modifier;
			}
			set
			{
				modifier = value;
			}
		}

		/// <summary>
		/// Получить манифест обновлятора с сервера
		/// </summary>
		public BXUpdaterServerManifest ServerManifest
		{
			get
			{
				return serverManifest;
			}
			set
			{
				serverManifest = value;
			}
		}

		public string UpdateDirectory
		{
			get
			{
                // context.Path is app-relative and ends in a slash, which is removed before
                // mapping. A path ending in "partner/" maps to a physical folder ending in
                // "partner". The folder is created on every read if it is missing, so callers can
                // combine file names without checking.
                string updateDirectory = BXUpdaterHelper.MapPath(VirtualPathUtility.RemoveTrailingSlash(context.Path));

                if (!Directory.Exists(updateDirectory))
                {
                    Directory.CreateDirectory(updateDirectory);
                }

				return updateDirectory;
			}
		}

		public string UpdateUrlFull
		{
			get
			{
				// Both UpdatePath values set in this class begin with "/", and they are appended
				// to UpdateUrl with no separator added.
				return Config.UpdateUrl + context.UpdatePath;
			}
		}

		// delegates & events

		#region Public delegates

		public delegate bool CheckForUpdateEventHandler(object sender, EventArgs e);
		public delegate void UpdateDetectedEventHandler(object sender, EventArgs e);
		public delegate void DownloadCompleteEventHandler(object sender, BXDownloadCompleteEventArgs e);
		public delegate void UpdateSiteCompleteEventHandler(object sender, BXUpdateSiteCompleteEventArgs e);
		public delegate void UpdateUpdateCompleteEventHandler(object sender, BXUpdateUpdateCompleteEventArgs e);
		public delegate void RegisterCompleteEventHandler(object sender, BXRegisterCompleteEventArgs e);
		#endregion

		#region Public events

		/// <summary>
		/// When a handler is attached, CheckForUpdates uses its return value instead of asking the
		/// server; with several handlers, only the last handler's result is used.
		/// </summary>
		public event CheckForUpdateEventHandler OnCheckForUpdate;
		public event UpdateDetectedEventHandler OnUpdateDetected;
		public event DownloadCompleteEventHandler OnDownloadComplete;
		public event UpdateSiteCompleteEventHandler OnUpdateSiteComplete;
		public event UpdateUpdateCompleteEventHandler OnUpdateUpdateComplete;
		public event RegisterCompleteEventHandler OnRegisterComplete;

		#endregion


		#region Config events

		/// <summary>
		/// Rebuilds the request builder so it is created against the refreshed configuration. Both
		/// updaters subscribe to the shared configuration, so one Refresh rebuilds both requesters.
		/// </summary>
		private void OnConfigRefresh(object sender, EventArgs e)
		{
			requester = new BXUpdaterRequest(this);
		}

		/// <summary>
		/// Only the main updater subscribes, so configuration errors are logged only to its log.
		/// </summary>
		private void OnConfigError(object sender, BXUpdaterConfigErrorEventArgs e)
		{
			this.Log.AddMessage(e.Message);
		}

		/// <summary>
		/// Adds this instance to the list that the configuration gathers; only the main updater
		/// subscribes, so the partner updater is never added.
		/// </summary>
		private void OnConfigGetUpdaters(object sender, BXUpdaterConfigGetUpdatersEventArgs e)
		{
			e.Add(this);
		}
		#endregion

		#endregion

		#region Private fields

		/// <summary>
		/// The field initializer runs before the constructor body, so Config is usable from the
		/// first line of the constructor.
		/// </summary>
		private BXUpdaterConfig localConfig = GetConfig();

		// управление обновлением
		internal BXUpdaterContext context = null;
		/// <summary>
		/// Null until Initialize loads it; the error path of CheckForUpdates reads its State, so
		/// Initialize has to run before CheckForUpdates.
		/// </summary>
		internal BXUpdaterManifest manifest;
		BXUpdaterPoller poller;
		BXUpdaterDownloader downloader;
		BXUpdaterLog log;
		BXUpdaterStorage storage;
		BXUpdaterRequest requester;
		BXUpdaterModifier modifier;
		BXUpdaterUpdateSystem selfUpdater;
		BXUpdaterRegister registrator;

		// получение данных с сервера
		BXUpdaterServerManifest serverManifest;

		#endregion

		#region Constructors

		/// <summary>
		/// Private, so instances come only from GetUpdater and GetPartnerUpdater. The log is
		/// created before the other helpers, and each helper is given this instance.
		/// </summary>
		private BXSiteUpdater(BXUpdaterContext context)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			this.context = context;

			this.log = new BXUpdaterLog(this);
			this.requester = new BXUpdaterRequest(this);
			this.storage = new BXUpdaterStorage(this);
			this.poller = new BXUpdaterPoller(this);
			this.downloader = new BXUpdaterDownloader(this);
			this.modifier = new BXUpdaterModifier(this);
		}
		#endregion

		#region Static members
		public static BXSiteUpdater GetUpdater()
		{
			if (siteUpdater == null)
			{
				lock (syncLock)
				{
					if (siteUpdater == null)
					{
						// Event handlers are attached before the instance is stored in the static
						// field, so no other thread can get an instance that lacks them.
						BXSiteUpdater su = new BXSiteUpdater(new BXUpdaterContext() { Id = "nordenex", Path = "~/nordenex/updates/nordenex/", UpdatePath = "/nordenex/updates.net/net_updater_list.php" });
						su.Config.Refresh += new EventHandler(su.OnConfigRefresh);
						su.Config.Error += new EventHandler<BXUpdaterConfigErrorEventArgs>(su.OnConfigError);
						su.Config.Report += new EventHandler<BXUpdaterConfigGetUpdatersEventArgs>(su.OnConfigGetUpdaters);
						siteUpdater = su;
					}
				}
			}
			return siteUpdater;
		}
		public static BXSiteUpdater GetPartnerUpdater()
		{
			if (siteUpdaterPartner == null)
			{
				lock (syncLockPartner)
				{
					if (siteUpdaterPartner == null)
					{
						// The partner instance subscribes only to Refresh, so it does not log
						// configuration errors and is not added to the Report list.
						BXSiteUpdater su = new BXSiteUpdater(new BXUpdaterContext() { Id = "partner", Path = "~/nordenex/updates/partner/", UpdatePath = "/nordenex/updates_partners.net/net_updater_list.php" });
						su.Config.Refresh += new EventHandler(su.OnConfigRefresh);
						siteUpdaterPartner = su;
					}
				}
			}
			return siteUpdaterPartner;
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Проверяет наличие скачанных обновлений в промежуточном хранилище и, в случае необходимости, запускает опрос сервера на предмет обновлений
		/// </summary>
		public void Initialize()
		{
			// Every public operation logs the calling thread's name and state, so
			// background-thread activity can be traced in the log.
			log.AddMessage("BXSiteUpdater.Initialize, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

			bool updaterProcessed = false;

			// если есть файл-флаг, то удаляем директорию с обновлением, т.к. видимо файл _updater_manifest.config не был подготовлен
			try
			{
                // The flag path and the directory deleted below are fixed, so the main updater's
                // folder is cleared no matter which instance calls Initialize.
                string refreshFlagFile = BXUpdaterHelper.MapPath("~/nordenex/updates/refresh.flag");
				if (File.Exists(refreshFlagFile))
				{
					// защита от readonly
					try
					{
						// Clears attributes so a read-only flag does not block the delete; a
						// failure here is ignored and the delete is tried anyway.
						File.SetAttributes(refreshFlagFile, FileAttributes.Normal);
					}
					catch
					{

					}
					File.Delete(refreshFlagFile);
					// Turns off download-on-detection and remembers that the flag was handled, so
					// the change is passed to Config.Update at the end.
					Config.DownloadOnDetection = false;
					updaterProcessed = true;

                    BXFileSystemHelper.DeleteDirectory(BXUpdaterHelper.MapPath("~/nordenex/updates/nordenex"), true);
				}
			}
			catch (Exception e)
			{
				// Any cleanup failure, including a failed delete, is logged and initialization
				// goes on.
				log.AddError("BXSiteUpdater.Initialize#Cleanup, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString() + "\r\n" + e.ToString());
			}

			log.AddMessage("BXSiteUpdater.Initialize#Load, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

			// загружаем данные о текущем состоянии обновления
			this.manifest = BXUpdaterManifest.Load(Path.Combine(UpdateDirectory, BXSiteUpdater.ManifestFile));

			// For the main updater, reading UpdateDirectory to build the manifest path above has
			// already re-created the folder that the cleanup deleted.
			if (Config.AutoStart)
			{
				// запускаем опрашивалку для обновления каждые N минут
				Poller.Start();
			}

			// Each call adds another handler, so Initialize is meant to run once per instance; a
			// second call would raise every completion event twice.
			Downloader.OnDownloadComplete += new BXUpdaterDownloader.DownloadCompleteEventHandler(OnDownloaderComplete);
			// Событие завершения обновления сайта
			Modifier.OnUpdateSiteComplete += new BXUpdaterModifier.UpdateSiteCompleteEventHandler(OnUpdaterSiteComplete);

			// Config.Update runs only when the flag was processed, and it carries the
			// DownloadOnDetection change made above.
			if (updaterProcessed)
			{
				this.Config.Update();
			}
		}

		/// <summary>
		/// Only restarts polling. It neither loads the manifest nor subscribes to events, so it
		/// assumes Initialize has already run.
		/// </summary>
		public void CheckInitialize()
		{
			if (Config.AutoStart)
			{
				// запускаем опрашивалку для обновления каждые N минут
				Poller.Start();
			}
		}
		/// <summary>
		/// Останавливает все операции
		/// </summary>
		public void StopUpdater()
		{
			// Stops polling first, so no new check starts while the download and modification work
			// is being stopped.
			this.Poller.Stop();
			this.Downloader.Stop();
			this.Modifier.Stop();
		}

		public void DownloadUpdate()
		{
			// Загружаем имеющиеся обновления
			log.AddMessage("BXSiteUpdater.DownloadUpdate, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			// Completion is reported through OnDownloadComplete only if Initialize has already
			// subscribed to this downloader.
			Downloader.Start();
		}

		public Boolean CheckForUpdates()
		{
			log.AddMessage("BXSiteUpdater.CheckForUpdates, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

			bool res = false;
			// An attached handler replaces the server check completely, and no server manifest is
			// fetched.
			if (OnCheckForUpdate != null)
			{
				res = OnCheckForUpdate(this, new EventArgs());
			}
			else
			{
				try
				{
					// The new manifest is stored in the field before its errors are examined, so
					// ServerManifest holds the latest response even when that response reported
					// errors.
					BXUpdaterServerManifest _serverManifest = new BXUpdaterServerManifest(this);
					// The versions sent include updates already downloaded to storage, not only
					// installed ones.
					_serverManifest.Load("check", this.Config.Language, GetDownloadedModulesVersions(), GetDownloadedLanguagesVersions(), GetDownloadedUpdaterVersion());
					this.serverManifest = _serverManifest;

					// Server errors are joined into one message; two errors give "[c1] m1. [c2]
					// m2. ".
					if (_serverManifest.Errors != null && _serverManifest.Errors.Count > 0)
					{
						StringBuilder errors = new StringBuilder();
						foreach (BXUpdaterServerManifestError err in _serverManifest.Errors)
						{
							errors.AppendFormat("[{0}] {1}. ", err.errorCode, err.errorMessage);
						}
						throw new Exception(errors.ToString());
					}

					res = _serverManifest.IsServerVersionNewer();
				}
				catch (Exception e)
				{
					// Logs the failure with the current manifest's type and phase, then rethrows
					// the same exception to the caller.
					this.Log.AddError(manifest.State.Type, manifest.State.Phase, e.Message);
					res = false;
					throw;
				}
			}
			// Raised for a positive result from either a handler or the server check.
			if (res && OnUpdateDetected != null)
			{
				OnUpdateDetected(this, new EventArgs());
			}

			// Reached only when no exception was thrown.
			log.AddMessage(string.Format("BXSiteUpdater.CheckForUpdates, updatesAvailable={0}", res));
			return res;
		}

		public Dictionary<string, BXUpdaterVersion> GetDownloadedModulesVersions()
		{
			// Starts from the installed versions and raises each module to the highest version
			// found in any storage file; a module found only in storage is added. Installed 1.0
			// with stored 1.1 and 1.2 gives 1.2. Storage.Files is used as currently loaded.
			Dictionary<string, BXUpdaterVersion> modulesVersions = BXUpdaterModuleManager.GetCurrentVersions();

			if (Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile manifest in Storage.Files)
				{
					if (manifest.modules != null)
					{
						foreach (BXUpdaterModule module in manifest.modules)
						{
							if (module.versions != null)
							{
								foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> ver in module.versions)
								{
									if (modulesVersions.ContainsKey(module.moduleId))
									{
										if (modulesVersions[module.moduleId] < ver.Key)
										{
											modulesVersions[module.moduleId] = ver.Key;
										}
									}
									else
									{
										modulesVersions.Add(module.moduleId, ver.Key);
									}
								}
							}
						}
					}
				}
			}

			return modulesVersions;
		}

		public BXUpdaterVersion GetDownloadedUpdaterVersion()
		{
			BXUpdaterVersion updaterVersion;
			string updaterFile;
			// If storage holds a newer update-system package, its version is reported; otherwise
			// the configured version is. The file name is not used here.
			if (Storage.IsUpdateSystemUpdated(out updaterVersion, out updaterFile))
				return updaterVersion;

			return Config.Version;
		}

		public Dictionary<string, BXUpdaterVersion> GetDownloadedLanguagesVersions()
		{
			// Same merge as for modules, with one version per language entry; entries with a null
			// version are skipped.
			Dictionary<string, BXUpdaterVersion> languagesVersions = BXUpdaterModuleManager.GetCurrentLangVersions();

			if (Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile manifest in Storage.Files)
				{
					if (manifest.languages != null)
					{
						foreach (BXUpdaterLanguage lang in manifest.languages)
						{
							if (lang.version != null)
							{
								if (languagesVersions.ContainsKey(lang.languageId))
								{
									if (languagesVersions[lang.languageId] < lang.version)
									{
										languagesVersions[lang.languageId] = lang.version;
									}
								}
								else
								{
									languagesVersions.Add(lang.languageId, lang.version);
								}
							}
						}
					}
				}
			}

			return languagesVersions;
		}

		public Dictionary<string, string> GetRequestParametersData(string lang, Dictionary<string, BXUpdaterVersion> currentModulesVersions, Dictionary<string, BXUpdaterVersion> currentLanguagesVersions, BXUpdaterVersion updaterVersion, List<string> requestedModules, List<string> requestedLangs)
		{
			// Dictionary.Add is used throughout, so each key appears once. Module and language
			// keys get distinct "m_" and "l_" prefixes, so they cannot collide.
			Dictionary<string, string> parameters = new Dictionary<string, string>();

			parameters.Add("lang", lang);
			// версии модулей
			parameters.Add("stable", Config.StableVersionsOnly ? "Y" : "N");
			parameters.Add("xe", "N");
			// ключ
			parameters.Add("key", Config.KeyMD5);
			// количество сайтов
			parameters.Add("st", BXUpdaterHelper.GetSitesCount().ToString());
			// текущая версия агента
			if (updaterVersion != null)
				parameters.Add("suv", updaterVersion.ToString());
			// протокол
			parameters.Add("spd", Config.Proso);
			// trial
			parameters.Add("et", BXUpdaterModuleManager.IsTrialVersion() ? "Y" : "N");
			// последняя лицензия
			parameters.Add("lic", Config.ApplyLicences.Count > 0 ? Config.ApplyLicences.Keys[Config.ApplyLicences.Count - 1].ToString() : "");

			if (currentModulesVersions != null)
			{
				foreach (KeyValuePair<string, BXUpdaterVersion> kv in currentModulesVersions)
				{
					// A module "main" at version 1.2 becomes the pair "m_main" = "1.2".
					parameters.Add(string.Format("m_{0}", kv.Key), kv.Value.ToString());
				}
			}

			if (currentLanguagesVersions != null)
			{
				foreach (KeyValuePair<string, BXUpdaterVersion> kv in currentLanguagesVersions)
				{
					parameters.Add(string.Format("l_{0}", kv.Key), kv.Value.ToString());
				}
			}

			// Joined with commas, so ["a","b"] gives "a,b"; the parameter is left out when the
			// list is null or empty.
			if (requestedModules != null && requestedModules.Count > 0)
			{
				StringBuilder modulesString = new StringBuilder();
				modulesString.Append(requestedModules[0]);
				for (int i = 1; i < requestedModules.Count; i++)
				{
					modulesString.AppendFormat(",{0}", requestedModules[i]);
				}
				parameters.Add("modules", modulesString.ToString());
			}

			if (requestedLangs != null && requestedLangs.Count > 0)
			{
				StringBuilder langsString = new StringBuilder();
				langsString.Append(requestedLangs[0]);
				for (int i = 1; i < requestedLangs.Count; i++)
				{
					langsString.AppendFormat(",{0}", requestedLangs[i]);
				}
				parameters.Add("langs", langsString.ToString());
			}

			return parameters;
		}

		#endregion

		#region Event handlers


		/// <summary>
		/// These handlers pass on the original sender, the helper object, not this updater.
		/// </summary>
		private void OnDownloaderComplete(object sender, BXDownloadCompleteEventArgs args)
		{
			if (OnDownloadComplete != null)
				OnDownloadComplete(sender, args);
		}

		private void OnUpdaterSiteComplete(object sender, BXUpdateSiteCompleteEventArgs args)
		{
			if (OnUpdateSiteComplete != null)
				OnUpdateSiteComplete(sender, args);
		}

		private void OnUpdaterUpdateComplete(object sender, BXUpdateUpdateCompleteEventArgs args)
		{
			if (OnUpdateUpdateComplete != null)
				OnUpdateUpdateComplete(sender, args);
		}

		private void OnRegistratorComplete(object sender, BXRegisterCompleteEventArgs args)
		{
			if (OnRegisterComplete != null)
				OnRegisterComplete(sender, args);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Refreshes storage first, then collects for each module every stored version newer than
		/// the installed one; a module that is not installed takes all its versions. Installed 1.0
		/// with stored 1.0, 1.1 and 1.2 gives 1.1 and 1.2.
		/// </summary>
		public Dictionary<string, BXUpdaterModule> GetDownloadedModulesUpdates()
		{
			Dictionary<string, BXUpdaterModule> modulesToUpdate = new Dictionary<string, BXUpdaterModule>();
			Dictionary<string, BXUpdaterVersion> modulesVersions = BXUpdaterModuleManager.GetCurrentVersions();
			Storage.CheckStorage();
			if (Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile manifest in Storage.Files)
				{
					if (manifest.modules != null)
					{
						foreach (BXUpdaterModule module in manifest.modules)
						{
							if (module.versions != null)
							{
								foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> ver in module.versions)
								{
									// The check reads as "installed and older" or "not installed";
									// stored versions equal to or below the installed one are
									// skipped.
									if (modulesVersions.ContainsKey(module.moduleId) && modulesVersions[module.moduleId] < ver.Key || !modulesVersions.ContainsKey(module.moduleId))
									{
										if (!modulesToUpdate.ContainsKey(module.moduleId))
										{
											// A new module object copies only the id, name and
											// description, with an empty version list, so only
											// qualifying versions are added.
											modulesToUpdate.Add(module.moduleId, new BXUpdaterModule());
											modulesToUpdate[module.moduleId].moduleId = module.moduleId;
											modulesToUpdate[module.moduleId].name = module.name;
											modulesToUpdate[module.moduleId].description = module.description;
											modulesToUpdate[module.moduleId].versions = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();
										}
										if (!modulesToUpdate[module.moduleId].versions.ContainsKey(ver.Key))
										{
											// Each version is cloned, so callers cannot change
											// storage entries. When the same version appears in
											// several files, the first one found is kept.
											modulesToUpdate[module.moduleId].versions.Add(ver.Key, ver.Value.Clone());
										}
									}
								}
							}
						}
					}
				}
			}
			return modulesToUpdate;
		}

		public Dictionary<string, BXUpdaterVersion> GetDownloadedInstalledLanguagesUpdates()
		{
			Dictionary<string, BXUpdaterVersion> languagesToUpdate = new Dictionary<string, BXUpdaterVersion>();
			Dictionary<string, BXUpdaterVersion> languagesVersions = BXUpdaterModuleManager.GetCurrentLangVersions();
			Storage.CheckStorage();
			if (Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile manifest in Storage.Files)
				{
					if (manifest.languages != null)
					{
						foreach (BXUpdaterLanguage lang in manifest.languages)
						{
							// Only languages that are installed and older than the stored version
							// qualify. The first storage file that lists a language wins, even if
							// a later file holds a higher version.
							if (
								(languagesVersions.ContainsKey(lang.languageId) && languagesVersions[lang.languageId] < lang.version)
								&& !languagesToUpdate.ContainsKey(lang.languageId)
								)
							{
								languagesToUpdate.Add(lang.languageId, lang.version);
							}
						}
					}
				}
			}
			return languagesToUpdate;
		}

		public Dictionary<string, BXUpdaterVersion> GetDownloadedNonInstalledLanguagesUpdates()
		{
			Dictionary<string, BXUpdaterVersion> languagesToInstall = new Dictionary<string, BXUpdaterVersion>();
			Dictionary<string, BXUpdaterVersion> languagesVersions = BXUpdaterModuleManager.GetCurrentLangVersions();
			if (Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile manifest in Storage.Files)
				{
					if (manifest.languages != null)
					{
						foreach (BXUpdaterLanguage lang in manifest.languages)
						{
							// Picks languages with no installed version; the first stored entry
							// wins. Storage is not refreshed here, unlike the two methods above.
							if (!languagesVersions.ContainsKey(lang.languageId) && !languagesToInstall.ContainsKey(lang.languageId))
							{
								languagesToInstall.Add(lang.languageId, lang.version);
							}
						}
					}
				}
			}
			return languagesToInstall;
		}

		public void UpdateSite()
		{
			UpdateSite(null, null);
		}

		public void UpdateSite(List<string> modules, List<string> languages)
		{
			log.AddMessage("BXSiteUpdater.UpdateSite, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			Modifier.Start(modules, languages);
		}

		public void UpdateUpdateSystem()
		{
			log.AddMessage("BXSiteUpdater.UpdateUpdateSystem, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			// A new self-updater is created and subscribed on each call, and any earlier instance
			// keeps its own subscription.
			selfUpdater = new BXUpdaterUpdateSystem(this);
			selfUpdater.OnUpdateUpdateComplete += new BXUpdaterUpdateSystem.UpdateUpdateCompleteEventHandler(OnUpdaterUpdateComplete);
			selfUpdater.Start();
		}

		public void RegisterSystem()
		{
			log.AddMessage("BXSiteUpdater.RegisterSystem, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			// As with the self-updater, each call creates and subscribes a fresh registrator.
			registrator = new BXUpdaterRegister(this);
			registrator.OnRegisterComplete += new BXUpdaterRegister.RegisterCompleteEventHandler(OnRegistratorComplete);
			registrator.Start();
		}

		public void ActivateSystem(string ownerName, string ownerPhone, string ownerEMail, string siteUrl, string contactPerson, string contactPhone, string contactEMail, string contactInfo, bool generateUser, string userName, string userLastName, string userLogin, string userPassword)
		{
			log.AddMessage("BXSiteUpdater.ActivateSystem, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			// Adds the configured language as the last argument; all other values are passed on
			// unchanged.
			BXUpdaterActivate.Activate(this, ownerName, ownerPhone, ownerEMail, siteUrl, contactPerson, contactPhone, contactEMail, contactInfo, generateUser, userName, userLastName, userLogin, userPassword, this.Config.Language);
		}

		public void ActivateCoupon(string code)
		{
			log.AddMessage("BXSiteUpdater.ActivateCoupon, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			BXUpdaterCoupon.Activate(this, code, Config.Language);
		}

		public void GetLicenseData()
		{
			log.AddMessage("BXSiteUpdater.GetLicenseData, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			BXUpdaterLicenseData.Request(this, this.Config.Language);
		}

		public Boolean IsTrialVersion()
		{
			return BXUpdaterModuleManager.IsTrialVersion();
		}

		public Boolean IsCanBeRegistered()
		{
			// Registration is allowed only for a trial version, when an earlier CheckForUpdates
			// left a server manifest whose client encode type is Source.
			if (this.IsTrialVersion()
				&& ServerManifest != null
				&& ServerManifest.Client != null
				&& ServerManifest.Client.encodeType == BXUpdaterSiteEncodeType.Source)
				return true;

			return false;
		}

		public Boolean IsUpdateSystemUpdated()
		{
			return Storage.IsUpdateSystemUpdated();
		}

		#endregion


		public void CheckUpdateComplete()
		{
			// Compares installed versions with the versions recorded in Config.CurrentModules to
			// find modules whose installed version has moved past the record.
			Dictionary<string, BXUpdaterVersion> currentModulesVersions = BXUpdaterModuleManager.GetCurrentVersions();
			Dictionary<string, BXUpdaterVersion> updatedModules = new Dictionary<string, BXUpdaterVersion>();

			foreach (KeyValuePair<string, BXUpdaterVersion> kv in currentModulesVersions)
			{
				// A module with no recorded version gets a null bound, which means every updater
				// assembly found for it will run.
				if (!Config.CurrentModules.ContainsKey(kv.Key))
				{
					// Keys are lowercased because module ids taken from file names below are
					// lowercased too.
					updatedModules.Add(kv.Key.ToLowerInvariant(), null);
					continue;
				}
				// Otherwise the recorded version is the lower bound; a module whose record is at
				// or above its installed version is skipped.
				if (this.Config.CurrentModules[kv.Key] < kv.Value)
				{
					updatedModules.Add(kv.Key.ToLowerInvariant(), this.Config.CurrentModules[kv.Key]);
					continue;
				}
			}

			if (updatedModules.Count > 0)
			{

				Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> updaterAssemblies = new Dictionary<string, SortedDictionary<BXUpdaterVersion, string>>();

				// Searches the bin folder and all its subfolders.
				foreach (string fileName in Directory.GetFiles(BXUpdaterHelper.MapPath("~/Bin"), "updater.*.dll", SearchOption.AllDirectories))
				{
					string _f = Path.GetFileName(fileName);
					// Strips the "updater." prefix and the ".dll" suffix, then splits at the first
					// dot. "updater.main.2.1.0.dll" gives module "main" and version "2.1.0", so a
					// module id cannot contain a dot.
					string _m = _f.Substring("updater.".Length, _f.Length - "updater.".Length - ".dll".Length);
					int _i = _m.IndexOf('.');
					string moduleId = _m.Substring(0, _i).ToLowerInvariant();
					string strVersion = _m.Substring(_i + 1);

					if (updatedModules.ContainsKey(moduleId))
					{
						BXUpdaterVersion version = new BXUpdaterVersion(strVersion);
						// Keeps only assemblies newer than the recorded bound, or all of them when
						// the bound is null.
						if (updatedModules[moduleId] == null || updatedModules[moduleId] < version)
						{
							if (!updaterAssemblies.ContainsKey(moduleId))
							{
								// A SortedDictionary orders each module's assemblies by ascending
								// version, so they run oldest first.
								updaterAssemblies.Add(moduleId, new SortedDictionary<BXUpdaterVersion, string>());
							}
							updaterAssemblies[moduleId].Add(version, fileName);
						}
					}
				}

				foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> kv in updaterAssemblies)
				{
					// Counts assemblies not yet run and deleted, so the last deletion can be
					// detected.
					int pending = kv.Value.Count;
					foreach (KeyValuePair<BXUpdaterVersion, string> assembly_kv in kv.Value)
					{
						try
						{
							// The recorded version moves forward and is saved after each
							// successful run, so a later failure does not make earlier assemblies
							// run again.
							ExecuteAssembly(assembly_kv.Value);
							this.Config.CurrentModules[kv.Key] = assembly_kv.Key;
							this.Config.Update();
							pending--;
						}
						catch (Exception e)
						{
							this.Log.AddError(string.Format("Error executing '{0}': {1}{2}", assembly_kv.Value, e.Message, e.InnerException != null ? e.InnerException.Message : ""));
							// A failure stops the rest of this module's assemblies and leaves the
							// failed file in place; other modules still run.
							break;
						}

						try
						{
							File.Delete(assembly_kv.Value);
							// After the module's last pending file is deleted, the recorded version is set to the
							// currently installed module version. The next call then sees no
							// difference and finds nothing to run. If deletion fails, the recorded
							// version stays at the assembly version and the file remains on disk.
							if (pending == 0)
							{
								this.Config.CurrentModules[kv.Key] = currentModulesVersions[kv.Key];
								this.Config.Update();
							}
						}
						catch (Exception e)
						{
							this.Log.AddError(string.Format("Error deleting '{0}': {1}", assembly_kv.Value, e.Message));
						}
					}
				}
			}
		}

		private void ExecuteAssembly(string file)
		{
			this.Log.AddMessage(string.Format("Exec assembly '{0}'", file));
			// Loads the assembly into the current process.
			Assembly a = Assembly.LoadFrom(file);

			Type[] types = null;
			try
			{
				types = a.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// The Types array of this exception holds null for each type that failed to load,
				// which is why nulls are skipped below.
				types = e.Types;
			}

			if (types != null)
			{
				foreach (Type type in types)
				{
					if (type != null && type.IsClass)
					{
						// Each class with a public static ExecuteUpdater is called with the update
						// connection string. An exception it throws arrives wrapped in
						// TargetInvocationException, whose inner message CheckUpdateComplete logs.
						MethodInfo m = type.GetMethod("ExecuteUpdater", BindingFlags.Public | BindingFlags.Static);
						if (m != null)
						{
							m.Invoke(null, new object[] { BXUpdaterHelper.UpdateConnectionString });
							this.Log.AddMessage(string.Format("Exec success '{0}'", file));
						}
					}
				}
			}
		}

		// static vars

		static object syncLock = new object();
		/// <summary>
		/// Each singleton has its own lock, so creating one never waits on creating another.
		/// </summary>
		static object syncLockPartner = new object();
		static object syncLockConfig = new object();


		/// <summary>
		/// Filled in lazily by GetUpdater, GetPartnerUpdater and GetConfig.
		/// </summary>
		static BXSiteUpdater siteUpdater;
		static BXSiteUpdater siteUpdaterPartner;
		static BXUpdaterConfig siteUpdaterConfig;

		/// <summary>
		/// Combined with UpdateDirectory by Initialize to locate the update-state manifest.
		/// </summary>
		private const string ManifestFile = "_updater_manifest.config";
		
		/// <summary>
		/// The app-relative root that both contexts' Path values start with.
		/// </summary>
		internal const string RootUpdateSystemPath = "~/nordenex/updates/";

		public static byte[] GetKeyMD5()
		{
			// Reads the binary key from the shared configuration, creating that configuration on
			// first use.
			return BXSiteUpdater.GetConfig().KeyMD5Binary;
		}
	}
}
