/*
 * Applies downloaded update packages to the site as a pipeline of phases that can resume after an
 * interruption. Start saves the requested modules and languages in the manifest, runs RunThread on
 * a worker thread and joins it, so the caller blocks until the run ends. RunThread moves
 * manifest.State.Phase through Validating, UnPacking, Updating and Finalizing, and saves the
 * manifest after each step. Validate, UnPack and Update share the cached availableModulesUpdates
 * and availableLanguagesUpdates maps, which are built from updater.Storage.Files and filtered by
 * RequiredModules and RequiredLanguages, where null means every entry. The static
 * ExtractUpdateFromStorage parses a gzipped stream of length-prefixed records and writes the
 * matching files under the download destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Threading;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Web;
using System.Web.Hosting;

namespace SiteUpdater
{
	// Class for updater

	public class BXUpdaterModifier
	{
		/// <summary>
		/// Signature of the completion callback; it receives this modifier and the shared args that
		/// carry the success flag, the failure exception and the new versions.
		/// </summary>
		internal delegate void UpdateSiteCompleteEventHandler(object sender, BXUpdateSiteCompleteEventArgs e);
		
		/// <summary>
		/// Raised near the end of RunThread on the thread that runs it; an aborted run returns
		/// before reaching it.
		/// </summary>
		internal event UpdateSiteCompleteEventHandler OnUpdateSiteComplete;

		/// <summary>
		/// Supplies the manifest, log, storage, config and update directory; the manifest holds the
		/// saved phase that RunThread resumes from.
		/// </summary>
		private BXSiteUpdater updater;
		/// <summary>
		/// Worker that runs RunThread; Start recreates it when it is null or no longer alive, and
		/// Stop clears it.
		/// </summary>
		private Thread updaterThread;
		/// <summary>
		/// Created once per modifier; RunThread fills its fields before raising
		/// OnUpdateSiteComplete.
		/// </summary>
		private BXUpdateSiteCompleteEventArgs updateEventArgs;

		/// <summary>
		/// Module id to its versions newer than the installed one, in ascending order, each mapped
		/// to a single storage file name and its version info. Validate always rebuilds it; the
		/// other methods build it only when it is null.
		/// </summary>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> availableModulesUpdates;
		/// <summary>
		/// Language id to its newer versions in ascending order, each mapped to the storage file
		/// that holds it; UnPack always rebuilds it, the other methods build it only when it is
		/// null.
		/// </summary>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> availableLanguagesUpdates;

		public BXUpdaterModifier(BXSiteUpdater updater)
		{
			this.updater = updater;
			updateEventArgs = new BXUpdateSiteCompleteEventArgs();
		}

        /// <summary>
        /// Restarts with the filters already stored in the manifest, for example to resume an
        /// interrupted run.
        /// </summary>
        public void Start()
        {
            updater.Log.AddMessage("BXUpdaterModifier.Start, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            // Only an updater whose type is Idle or already Updating may continue; any other type
            // returns silently with no log entry or event.
            if (updater.manifest.State.Type != BXUpdaterPhasesType.Idle && updater.manifest.State.Type != BXUpdaterPhasesType.Updating)
                return;

            // Setting Updating first is harmless, because the overload's guard also accepts
            // Updating.
            updater.manifest.State.Type = BXUpdaterPhasesType.Updating;

            // The lists are copied out because the overload replaces the manifest lists with new
            // BXUpdaterList instances.
            List<string> mods = null;
            if (updater.manifest.RequiredModules != null)
                mods = updater.manifest.RequiredModules.ToList();

            List<string> langs = null;
            if (updater.manifest.RequiredLanguages != null)
                langs = updater.manifest.RequiredLanguages.ToList();

            Start(mods, langs);
        }

        /// <summary>
        /// Stores the filters, saves the manifest and runs RunThread on a named worker thread. Join
        /// makes this call return only after the run has finished, including the completion event.
        /// </summary>
        public void Start(List<string> modules, List<string> languages)
		{
            updater.Log.AddMessage("BXUpdaterModifier.Start, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            if (updater.manifest.State.Type != BXUpdaterPhasesType.Idle && updater.manifest.State.Type != BXUpdaterPhasesType.Updating)
				return;

			updater.manifest.State.Type = BXUpdaterPhasesType.Updating;

			// Null is stored as null, not as an empty list: every filter check treats null as "all
			// updates", while an empty list would match nothing.
			if (modules != null)
				updater.manifest.RequiredModules = new BXUpdaterList<string>(modules);
			else
				updater.manifest.RequiredModules = null;

			if (languages != null)
				updater.manifest.RequiredLanguages = new BXUpdaterList<string>(languages);
			else
				updater.manifest.RequiredLanguages = null;

			// Saved before the thread starts, so a restart sees the Updating type and the same
			// filters.
			updater.manifest.Update();

			// A Thread object cannot be started twice, so a missing or finished thread is
			// replaced; a live thread is kept.
			if (updaterThread == null)
				updaterThread = new Thread(new ThreadStart(this.RunThread));
			else if (! updaterThread.IsAlive)
				updaterThread = new Thread(new ThreadStart(this.RunThread));

			updaterThread.Name = "Modifier Thread";

			// When the thread is already running, nothing is started and the call returns at once
			// without waiting.
			if (! updaterThread.IsAlive)
			{
                updater.Log.AddMessage("BXUpdaterModifier.Start, Thread Starting");
				updaterThread.Start();
                updaterThread.Join();
            }
		}
		/// <summary>
		/// Aborts a running worker. RunThread catches the ThreadAbortException, resets the abort
		/// and returns; its finally block still resets the manifest.
		/// </summary>
		public void Stop()
		{
            updater.Log.AddMessage("BXUpdaterModifier.Stop, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
            if (updaterThread != null && updaterThread.IsAlive)
			{
				updaterThread.Abort();
				updaterThread = null;
			}
		}

		/// <summary>
		/// Each phase block runs only when the saved phase matches, and the phase moves forward
		/// only after its method returns. If the process ends before the finally block, the next
		/// run resumes at the saved phase; otherwise the finally block resets the phase to Complete
		/// whether the run succeeded or failed.
		/// </summary>
		public void RunThread() 
		{
            updater.Log.AddMessage("BXUpdaterModifier.RunThread, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString() + ", updater.manifest.State.Phase=" + updater.manifest.State.Phase.ToString());
			Dictionary<string, BXUpdaterVersion> updatedModules = null;
			Dictionary<string, BXUpdaterVersion> updatedLanguages = null;

			try
			{
				// Validate
				if (updater.manifest.State.Phase == BXUpdaterPhases.Complete)
				{
					// A fresh run starts from Complete and refuses to go on, with an exception,
					// while IsUpdateSystemUpdated reports true.
					if (updater.IsUpdateSystemUpdated())
						throw new Exception("Необходимо установить обновление системы обновлений");
					
					updater.manifest.State.Phase = BXUpdaterPhases.Validating;
					updater.manifest.State.UpdateFailureCount = 0;
					updater.manifest.State.UpdateFailureEncoutered = false;
					// Each fresh run extracts into a new subfolder of UpdateDirectory named after
					// DateTime.Now.ToBinary(), a 64-bit integer, so separate runs never share an
					// extraction folder.
					updater.manifest.State.DownloadDestination = Path.Combine(updater.UpdateDirectory, string.Format("{0}", DateTime.Now.ToBinary()));
					// Saving the destination here lets a resumed run extract into and read from
					// the same folder.
					updater.manifest.Update();
				}

				if (updater.manifest.State.Phase == BXUpdaterPhases.Validating)
				{
					// Validate throws when a prerequisite is missing, so the phase never advances
					// to UnPacking.
					Validate();
					updater.manifest.State.Phase = BXUpdaterPhases.UnPacking;
					updater.manifest.Update();
				}

				// UnPack
				if (updater.manifest.State.Phase == BXUpdaterPhases.UnPacking)
				{
					UnPack();
					updater.manifest.State.Phase = BXUpdaterPhases.Updating;
					updater.manifest.Update();
				}

				if (updater.manifest.State.Phase == BXUpdaterPhases.Updating)
				{
					Update();
					updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
					updater.manifest.Update();
				}

				// Finalize
				if (updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
				{
					// The phase is not advanced after finalizing; the finally block sets it to
					// Complete.
					FinalizeModifier();
				}

				// Set before the versions are gathered; if GetUpdatedModules or
				// GetUpdatedLanguages throws, the catch below sets it back to false.
				updateEventArgs.UpdateSucceeded = true;
				// Runs inside the try, before the finally block drops the filters, so the reported
				// versions follow this run's filters.
				updatedModules = GetUpdatedModules();
				updatedLanguages = GetUpdatedLanguages();

                try
                {
                    // Logging errors are swallowed so that they cannot turn a finished update into
                    // a failure.
                    updater.Log.AddSuccess(BXUpdaterPhasesType.Updating, updater.manifest.State.Phase, updatedModules, updatedLanguages);
                }
                catch
                {
                }
			}
			catch (ThreadAbortException)
			{
                // ResetAbort cancels the rethrow that would otherwise happen at the end of this
                // catch. The return skips the config timestamp and the event, but the finally
                // block has already reset the manifest.
                Thread.ResetAbort();
                return;
			}
			catch (Exception e)
			{
				// Kept so that event handlers can inspect the cause of the failure.
				updateEventArgs.FailureException = e;
				updateEventArgs.UpdateSucceeded = false;

                try
                {
                    updater.Log.AddError(BXUpdaterPhasesType.Updating, updater.manifest.State.Phase, e.ToString());
                }
                catch
                {
                }
			}
			finally
			{
				// The filters are dropped, so a later parameterless Start sees null and covers
				// every available update.
				if (updater.manifest.RequiredModules != null)
					updater.manifest.RequiredModules.Clear();
				updater.manifest.RequiredModules = null;

				if (updater.manifest.RequiredLanguages != null)
					updater.manifest.RequiredLanguages.Clear();
				updater.manifest.RequiredLanguages = null;

				// Reset after success, failure and abort alike; the next run enters through the
				// Complete branch and gets a new destination folder.
				updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
				updater.manifest.State.Phase = BXUpdaterPhases.Complete;

				updater.manifest.State.UpdateFailureCount = 0;
				updater.manifest.State.UpdateFailureEncoutered = false;

				// Cleared to empty strings rather than null.
				updater.manifest.State.DownloadSource = "";
				updater.manifest.State.DownloadDestination = "";

				updater.manifest.Update();
			}

			try
			{
				// The install time is stamped even when the update failed, and errors while saving
				// the config are swallowed.
				updater.Config.LastUpdateInstall = DateTime.Now;
				updater.Config.Update();
			}
			catch
			{
			}

			if (OnUpdateSiteComplete != null)
			{
				// On failure both dictionaries are null, unless only the gathering of versions
				// failed after the phases had completed.
				updateEventArgs.NewModuleVersions = updatedModules;
				updateEventArgs.NewLanguageVersions = updatedLanguages;

				// Replaces only an empty message with a generic text; a null message is passed on
				// unchanged.
				if (updateEventArgs.ErrorMessage == "")
					updateEventArgs.ErrorMessage = "Unknown Error";

				OnUpdateSiteComplete(this, updateEventArgs);
			}

			Stop();
		}



		/// <summary>
		/// For each module in the available updates that passes the filter, reports its highest
		/// available version. For example, available 1.0.1 and 1.0.3 give 1.0.3. The map is built
		/// here when no earlier phase built it.
		/// </summary>
		private Dictionary<string, BXUpdaterVersion> GetUpdatedModules()
		{
			Dictionary<string, BXUpdaterVersion> updatedModules = new Dictionary<string, BXUpdaterVersion>();

			if (availableModulesUpdates == null)
			{
				availableModulesUpdates = GetAvailableModulesUpdates();
			}
			
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> moduleUpdate in availableModulesUpdates)
			{
				if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(moduleUpdate.Key))
				{
					BXUpdaterVersion ver = null;
					// SortedDictionary enumerates its keys in ascending order, so the last key
					// visited is the highest; GetAvailableModulesUpdates never stores an empty
					// version map.
					foreach (BXUpdaterVersion version in moduleUpdate.Value.Keys)
					{
						ver = version;
					}
					updatedModules.Add(moduleUpdate.Key, ver);
				}
			}

			return updatedModules;
		}

		/// <summary>
		/// Same as GetUpdatedModules for languages: the highest available version of each language
		/// that passes the filter.
		/// </summary>
		private Dictionary<string, BXUpdaterVersion> GetUpdatedLanguages()
		{
			Dictionary<string, BXUpdaterVersion> updatedLanguages = new Dictionary<string, BXUpdaterVersion>();

			if (availableLanguagesUpdates == null)
			{
				availableLanguagesUpdates = GetAvailableLanguagesUpdates();
			}
			
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> moduleUpdate in availableLanguagesUpdates)
			{
				if (updater.manifest.RequiredLanguages == null || updater.manifest.RequiredLanguages.Contains(moduleUpdate.Key))
				{
					BXUpdaterVersion ver = null;
					foreach (BXUpdaterVersion version in moduleUpdate.Value.Keys)
					{
						ver = version;
					}
					updatedLanguages.Add(moduleUpdate.Key, ver);
				}
			}

			return updatedLanguages;
		}

		/// <summary>
		/// Passes the ids of installed modules and languages that pass the filter to
		/// Storage.RemoveOldData, then deletes this run's extraction folder recursively.
		/// </summary>
		private void FinalizeModifier()
		{
            updater.Log.AddMessage("BXUpdaterModifier.FinalizeModifier, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

			// Modifie Storage
			Dictionary<string, BXUpdaterVersion> modules = BXUpdaterModuleManager.GetCurrentVersions();
			// Stays null when nothing is installed or nothing passes the filter, and is passed to
			// RemoveOldData as null in that case.
			List<string> remainingModules = null;
			if (modules != null)
			{
				foreach (KeyValuePair<string, BXUpdaterVersion> module in modules)
				{
					if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(module.Key))
					{
						if (remainingModules == null)
							remainingModules = new List<string>();
						remainingModules.Add(module.Key);
					}
				}
			}

			Dictionary<string, BXUpdaterVersion> languages = BXUpdaterModuleManager.GetCurrentLangVersions();
			List<string> remainingLanguages = null;
			if (languages != null)
			{
				foreach (KeyValuePair<string, BXUpdaterVersion> language in languages)
				{
					if (updater.manifest.RequiredLanguages == null || updater.manifest.RequiredLanguages.Contains(language.Key))
					{
						if (remainingLanguages == null)
							remainingLanguages = new List<string>();
						remainingLanguages.Add(language.Key);
					}
				}
			}

			// Runs before the folder is deleted; if it throws, the extraction folder is kept and
			// the error reaches RunThread's catch.
			updater.Storage.RemoveOldData(remainingModules, remainingLanguages, null, false);

			// Remove Update Directory
			Directory.Delete(updater.manifest.State.DownloadDestination, true);
		}

		/// <summary>
		/// Works in three stages, in order: copy every selected module's files, with an optional
		/// backup; run each module's SQL scripts and then its command scripts; move the language
		/// files. Scripts run only after all file copies have succeeded.
		/// </summary>
		private void Update()
		{
            updater.Log.AddMessage("BXUpdaterModifier.Update, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			if (availableModulesUpdates == null)
			{
				availableModulesUpdates = GetAvailableModulesUpdates();
			}

			// If the lookup throws, modules stays null and every module is treated as installed.
			List<string> modules = null;
			try
			{
				modules = GetInstalledModules();
			}
			catch
			{
			}

			try
			{
				foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> moduleUpdate in availableModulesUpdates)
				{
					if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(moduleUpdate.Key))
					{
						bool installationUpdateRequired = true;
						// A module counts as not installed only when the list exists and lacks its
						// lower-cased id. Such a module still gets its files, but not the
						// install/system and install/bin copies.
						if (modules != null && !modules.Contains(moduleUpdate.Key.ToLowerInvariant()))
						{
							installationUpdateRequired = false;
						}
						updater.Log.AddMessage(String.Format("BXUpdaterModifier.Update, Module {0} is {1}", moduleUpdate, (installationUpdateRequired ? "installed" : "not installed")));

						UpdateModuleFiles(moduleUpdate.Key, installationUpdateRequired);
					}
				}
			}
			catch (Exception e)
			{
                updater.Log.AddMessage(String.Format("BXUpdaterModifier.Update, COPY ERROR: {0}{1}", e.Message, (e.InnerException != null ? " (" + e.InnerException.Message + ")" : "")));

				// With SafeUpdating on, the backup folder is moved back over the site root
				// (MapPath("~")) to undo the partial copies, and then the original exception is
				// rethrown.
				if (updater.Config.SafeUpdating && Directory.Exists(Path.Combine(this.updater.UpdateDirectory, "__update_backup")))
				{
                    updater.Log.AddMessage("BXUpdaterModifier.Update, Try restore from backup");
                    BXUpdaterHelper.CopyDirectory(Path.Combine(this.updater.UpdateDirectory, "__update_backup"), BXUpdaterHelper.MapPath("~"), BXUpdaterHelper.BXCopyType.Recursive, BXUpdaterHelper.BXCopyMode.MoveWithOverwrite, null, null, true);
				}

				throw;
			}
			finally
			{
				// The backup is deleted after success and after a restore alike, so it is gone
				// before any SQL or command script runs.
				if (updater.Config.SafeUpdating && Directory.Exists(Path.Combine(this.updater.UpdateDirectory, "__update_backup")))
				{
					BXFileSystemHelper.DeleteDirectory(Path.Combine(this.updater.UpdateDirectory, "__update_backup"), true);
				}
			}

			// A failing script stops the run at this point, and the files copied above stay in
			// place because the backup was already deleted.
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> moduleUpdate in availableModulesUpdates)
			{
				if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(moduleUpdate.Key))
				{
					// For each module its SQL runs before its commands; modules are handled in the
					// dictionary's enumeration order.
					ExecuteSql(moduleUpdate.Key);
					ExecuteCustomCommand(moduleUpdate.Key);
				}
			}

			if (availableLanguagesUpdates == null)
			{
				availableLanguagesUpdates = GetAvailableLanguagesUpdates();
			}

			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> langaugeUpdate in availableLanguagesUpdates)
			{
				if (updater.manifest.RequiredLanguages == null || updater.manifest.RequiredLanguages.Contains(langaugeUpdate.Key))
					UpdateLanguageFiles(langaugeUpdate.Key);
			}
		}

		/// <summary>
		/// Returns the lower-cased ids of modules that have a current version and also appear in
		/// the database list. The test is an exact Contains, so with disk ids {"Main", "Blog"} and
		/// database ids {"main"} the result is ["main"].
		/// </summary>
		private List<string> GetInstalledModules()
		{
			List<string> installedModules = new List<string>();
			Dictionary<string, BXUpdaterVersion> currentModuleVersions = BXUpdaterModuleManager.GetCurrentVersions();
			foreach (string module in currentModuleVersions.Keys)
			{
				if (!String.IsNullOrEmpty(module))
				{
					installedModules.Add(module.ToLowerInvariant());
				}
			}

			List<string> dbModules = BXUpdaterHelper.GetModulesFromDB();
			installedModules.RemoveAll(value => !dbModules.Contains(value));

			return installedModules;
		}

		/// <summary>
		/// Moves each subfolder of &lt;destination&gt;/__lang/&lt;language&gt; into place; files
		/// that lie directly in the language folder are not copied. Directory.GetDirectories throws
		/// DirectoryNotFoundException when no files were extracted for this language.
		/// </summary>
		private void UpdateLanguageFiles(string language)
		{
            updater.Log.AddMessage("BXUpdaterModifier.UpdateLanguageFiles, language=" + language);
			
			string languageFilesDirectory = Path.Combine(Path.Combine(updater.manifest.State.DownloadDestination, "__lang"), language);
			Dictionary<string, BXUpdaterVersion> modules = BXUpdaterModuleManager.GetCurrentVersions();

			string[] directories = Directory.GetDirectories(languageFilesDirectory);
			if (directories.Length > 0)
			{
				foreach (string directory in directories)
				{
					// A "modules" subfolder is split per module and copied only for modules
					// present on disk. Other folders go to NordenexPath.
					if (Path.GetFileName(directory).ToLowerInvariant() == "modules")
					{
						string[] subdirectories = Directory.GetDirectories(directory);
						if (subdirectories.Length > 0)
						{
							foreach (string subdirectory in subdirectories)
							{
								// Language folders of modules that have no current version stay in
								// the extraction folder and are deleted with it by
								// FinalizeModifier.
								if (modules.ContainsKey(Path.GetFileName(subdirectory).ToLowerInvariant()))
								{
									string moduleDirectory = BXUpdaterHelper.MatchCase(BXUpdaterModuleManager.ModulesPath, Path.GetFileName(subdirectory));
                                    updater.Log.AddMessage("BXUpdaterModifier.UpdateLanguageFiles, BXUpdaterHelper.CopyDirectory(" + subdirectory + ", " + moduleDirectory + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
									BXUpdaterHelper.CopyDirectory(
										subdirectory,
										moduleDirectory,
										BXUpdaterHelper.BXCopyType.Recursive,
										BXUpdaterHelper.BXCopyMode.MoveWithOverwrite,
										null);
								}
							}
						}
					}
					else
					{
                        updater.Log.AddMessage("BXUpdaterModifier.UpdateLanguageFiles, BXUpdaterHelper.CopyDirectory(" + directory + ", " + Path.Combine(BXUpdaterModuleManager.NordenexPath, Path.GetFileName(directory)) + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
						BXUpdaterHelper.CopyDirectory(
							directory,
							Path.Combine(BXUpdaterModuleManager.NordenexPath, Path.GetFileName(directory)),
							BXUpdaterHelper.BXCopyType.Recursive,
							BXUpdaterHelper.BXCopyMode.MoveWithOverwrite,
							null);
					}
				}
			}
		}

		/// <summary>
		/// Runs a module's *.sqlupdater files in ascending version order and throws on the first
		/// error text. The version comes from the regex, so "update2.1.3.sqlupdater" gives "2.1.3";
		/// otherwise it is the text between the first dot and the extension, so
		/// "mod.2.1.sqlupdater" gives "2.1". Two files with the same version make
		/// SortedDictionary.Add throw ArgumentException.
		/// </summary>
		private void ExecuteSql(string module)
		{
            updater.Log.AddMessage("BXUpdaterModifier.ExecuteSql, module=" + module);

			string moduleFilesDirectory = BXUpdaterHelper.MatchCase(updater.manifest.State.DownloadDestination, module);
			// GetFiles searches only the top level by default, so scripts in subfolders are not
			// run.
			string[] sqlFiles = Directory.GetFiles(moduleFilesDirectory, "*.sqlupdater");

			if (sqlFiles.Length > 0)
			{
				SortedDictionary<BXUpdaterVersion, string> sqlFilesBySpace = new SortedDictionary<BXUpdaterVersion, string>();
				foreach (string sqlFile in sqlFiles)
				{
					string versionString = Path.GetFileName(sqlFile);
					Match versionMatch = Regex.Match(versionString, @"[a-z]*(\d+\.\d+\.\d+)\.sqlupdater", RegexOptions.IgnoreCase);
					if (versionMatch.Success)
					{
						versionString = versionMatch.Groups[1].Value;
					}
					else
					{
						int p = versionString.IndexOf('.');
						versionString = versionString.Substring(p + 1, versionString.Length - ".sqlupdater".Length - p - 1);
					}
					
					sqlFilesBySpace.Add(new BXUpdaterVersion(versionString), sqlFile);
				}

				foreach (KeyValuePair<BXUpdaterVersion, string> sqlFileBySpace in sqlFilesBySpace)
				{
                    updater.Log.AddMessage("BXUpdaterModifier.ExecuteSql, file=" + sqlFileBySpace.Value);
					string sql = File.ReadAllText(sqlFileBySpace.Value);
					// The helper reports failure as a returned string rather than an exception;
					// any non-empty text stops this module and the whole run.
					string error = BXUpdaterHelper.ExecuteSql(sql);
					if (! String.IsNullOrEmpty(error))
					{
						throw new Exception(error);
					}
				}
			}
		}

		/// <summary>
		/// Runs a module's *.command files in ascending version order, parsed as in ExecuteSql:
		/// "cmd1.0.0.command" gives "1.0.0", and "x.5.command" falls back to "5". A duplicate
		/// version throws on Add.
		/// </summary>
		private void ExecuteCustomCommand(string module)
		{
            updater.Log.AddMessage("BXUpdaterModifier.ExecuteCustomCommand, module=" + module);

			string moduleFilesDirectory = BXUpdaterHelper.MatchCase(updater.manifest.State.DownloadDestination, module);
			string[] commandFiles = Directory.GetFiles(moduleFilesDirectory, "*.command");

			if (commandFiles.Length > 0)
			{
				SortedDictionary<BXUpdaterVersion, string> commandFilesBySpace = new SortedDictionary<BXUpdaterVersion, string>();
				foreach (string commandFile in commandFiles)
				{
					string versionString = Path.GetFileName(commandFile);
					Match versionMatch = Regex.Match(versionString, @"[a-z]*(\d+\.\d+\.\d+)\.command", RegexOptions.IgnoreCase);
					if (versionMatch.Success)
					{
						versionString = versionMatch.Groups[1].Value;
					}
					else
					{
						int p = versionString.IndexOf('.');
						versionString = versionString.Substring(p + 1, versionString.Length - ".command".Length - p - 1);
					}
					
					commandFilesBySpace.Add(new BXUpdaterVersion(versionString), commandFile);
				}

				foreach (KeyValuePair<BXUpdaterVersion, string> commandFileBySpace in commandFilesBySpace)
				{
                    updater.Log.AddMessage("BXUpdaterModifier.ExecuteCustomCommand, file=" + commandFileBySpace.Value);
					string command = File.ReadAllText(commandFileBySpace.Value);
					// Besides the script text, the helper receives the updater and the module's
					// extraction folder.
					string error = BXUpdaterHelper.ExecuteCustomCommands(updater, command, moduleFilesDirectory);
					if (! String.IsNullOrEmpty(error))
					{
						throw new Exception(error);
					}
				}
			}
		}

		/// <summary>
		/// Copies the module's extracted folder over its folder under ModulesPath with overwrite.
		/// When SafeUpdating is on, it passes the shared __update_backup folder, the same one
		/// Update restores from and deletes.
		/// </summary>
		private void UpdateModuleFiles(string module, bool updateInstallation)
		{
            updater.Log.AddMessage("BXUpdaterModifier.UpdateModuleFiles, module=" + module);
			string moduleFilesDirectory = BXUpdaterHelper.MatchCase(updater.manifest.State.DownloadDestination, module);
			string moduleDirectory = BXUpdaterHelper.MatchCase(BXUpdaterModuleManager.ModulesPath, module);
			
            updater.Log.AddMessage("BXUpdaterModifier.UpdateModuleFiles, BXUpdaterHelper.CopyDirectory(" + moduleFilesDirectory + ", " + moduleDirectory + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.CopyWithOverwrite.ToString() + ", new string[] { @\"\\d\\.sqlupdater\" }, " + updater.Config.SafeUpdating.ToString() + ", false);");
			// The patterns match names with a digit right before the script extension, for example
			// "1.0.0.sqlupdater" or "2.0.1.command".
			BXUpdaterHelper.CopyDirectory(
				moduleFilesDirectory,
				moduleDirectory,
				BXUpdaterHelper.BXCopyType.Recursive,
				BXUpdaterHelper.BXCopyMode.CopyWithOverwrite,
				new string[] { @"\d\.sqlupdater", @"\d\.command" },
				updater.Config.SafeUpdating ? Path.Combine(this.updater.UpdateDirectory, "__update_backup") : null,
				false);

			// Only for modules judged installed: install/system goes into NordenexPath and
			// install/bin into RootPath/Bin, each only if that folder was extracted.
			if (updateInstallation)
			{
				string installFilesDirectory = Path.Combine(moduleFilesDirectory, "install/system");
				if (Directory.Exists(installFilesDirectory))
				{
					updater.Log.AddMessage("BXUpdaterModifier.UpdateModuleFiles, BXUpdaterHelper.CopyDirectory(" + installFilesDirectory + ", " + BXUpdaterModuleManager.NordenexPath + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.CopyWithOverwrite.ToString() + ", new string[] { @\"\\d\\.sqlupdater\" }, " + updater.Config.SafeUpdating.ToString() + ", false);");
					BXUpdaterHelper.CopyDirectory(
						installFilesDirectory,
						BXUpdaterModuleManager.NordenexPath,
						BXUpdaterHelper.BXCopyType.Recursive,
						BXUpdaterHelper.BXCopyMode.CopyWithOverwrite,
						new string[] { @"\d\.sqlupdater", @"\d\.command" },
						this.updater.Config.SafeUpdating ? Path.Combine(this.updater.UpdateDirectory, "__update_backup") : null,
						false);
				}

				string binFilesDirectory = Path.Combine(moduleFilesDirectory, "install/bin");
				if (Directory.Exists(binFilesDirectory))
				{
                    updater.Log.AddMessage("BXUpdaterModifier.UpdateModuleFiles, BXUpdaterHelper.CopyDirectory(" + binFilesDirectory + ", " + Path.Combine(BXUpdaterModuleManager.RootPath, "Bin") + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.CopyWithOverwrite.ToString() + ", null, " + updater.Config.SafeUpdating.ToString() + ", false);");
					BXUpdaterHelper.CopyDirectory(
						binFilesDirectory,
						Path.Combine(BXUpdaterModuleManager.RootPath, "Bin"),
						BXUpdaterHelper.BXCopyType.Recursive,
						BXUpdaterHelper.BXCopyMode.CopyWithOverwrite,
						null,
						this.updater.Config.SafeUpdating ? Path.Combine(this.updater.UpdateDirectory, "__update_backup") : null,
						false);
				}
			}
		}

		/// <summary>
		/// Stops the run when a prerequisite is missing: on runtimes older than version 4 it checks
		/// the 3.5 framework assemblies and configuration, and then it checks version dependencies
		/// between modules.
		/// </summary>
		private void Validate()
		{
            updater.Log.AddMessage("BXUpdaterModifier.Validate, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			if (Environment.Version.Major < 4)
			{
				if (!BXUpdaterHelper.Validate35FrameworkAssemblies() || !BXUpdaterHelper.Validate35FrameworkConfiguration())
				{
					List<BXUpdaterError> errors = new List<BXUpdaterError>();
					errors.Add(new BXUpdaterError(BXUpdaterErrorType.Framework35Required));

					throw new BXUpdaterException("Для установки обновления необходимо наличие Microsoft .NET Framework версии 3.5 SP1 или выше. Подробности можно узнать на <a href=\"UpdateSystemUpdateFramework.aspx\">странице обновления Microsoft .NET Framework</a>.", errors);
				}
			}

			// Dependent module id, then dependency module id, then the versions it requires; a
			// null list marks a dependency that is already met.
			Dictionary<string, Dictionary<string, List<BXUpdaterVersion>>> requiredModules = new Dictionary<string, Dictionary<string,List<BXUpdaterVersion>>>();

			// Always rebuilt here, so the later phases of this run reuse this map; a run that
			// resumes at a later phase rebuilds it lazily.
			availableModulesUpdates = GetAvailableModulesUpdates();
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> moduleUpdate in availableModulesUpdates)
			{
				if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(moduleUpdate.Key))
				{
					// В модуле она одна
					foreach (KeyValuePair<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>> kvp in moduleUpdate.Value)
					{
						foreach (KeyValuePair<string, BXUpdaterModule.BXVersion> versionInfo in kvp.Value)
						{
							// Only the first storage entry of each version is read, and an entry
							// with no version controls adds nothing. Requirements from all of a
							// module's newer versions accumulate.
							if (versionInfo.Value.versionControl == null || versionInfo.Value.versionControl.Count <= 0)
								break;

							if (!requiredModules.ContainsKey(moduleUpdate.Key))
								requiredModules.Add(moduleUpdate.Key, new Dictionary<string, List<BXUpdaterVersion>>());

							foreach (BXUpdaterModule.BXVersionControl ctrl in versionInfo.Value.versionControl)
							{
								if (!requiredModules[moduleUpdate.Key].ContainsKey(ctrl.moduleId))
									requiredModules[moduleUpdate.Key].Add(ctrl.moduleId, new List<BXUpdaterVersion>());

								requiredModules[moduleUpdate.Key][ctrl.moduleId].Add(ctrl.version);
							}
							break;
						}
					}
				}
			}

			Dictionary<string, BXUpdaterVersion> currentModuleVersions = BXUpdaterModuleManager.GetCurrentVersions();

			// Check that every module is already updated
			foreach (KeyValuePair<string, Dictionary<string, List<BXUpdaterVersion>>> required in requiredModules)
			{
				// An installed dependency drops every required version that is not greater than
				// its installed version. For example, a requirement of 2.0.0 against installed
				// 2.0.0 is met, but against 1.5.0 it remains.
				foreach (KeyValuePair<string, BXUpdaterVersion> current in currentModuleVersions)
				{
					if (required.Value.ContainsKey(current.Key))
					{
						List<BXUpdaterVersion> remainingRequiredForModule = new List<BXUpdaterVersion>();
						foreach (BXUpdaterVersion requiredVersionForModule in required.Value[current.Key])
						{
							if (requiredVersionForModule > current.Value)
							{
								remainingRequiredForModule.Add(requiredVersionForModule);
							}
						}

						requiredModules[required.Key][current.Key].Clear();
						if (remainingRequiredForModule.Count > 0)
						{
							requiredModules[required.Key][current.Key] = remainingRequiredForModule;
						}
						else
						{
							requiredModules[required.Key][current.Key] = null;
						}
					}
				}

				// Remaining requirements are met by any selected available update whose version is
				// at least the required one; for example, a remaining 2.0.0 is met by an available
				// 2.1.0. A dependency excluded by the filter cannot meet them. Module ids are
				// compared as exact strings.
				foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> module in availableModulesUpdates)
				{
					if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(module.Key))
					{
						if (required.Value.ContainsKey(module.Key) && required.Value[module.Key] != null)
						{
							List<BXUpdaterVersion> remainingRequiredForModule = new List<BXUpdaterVersion>();
							foreach (BXUpdaterVersion requiredVersionForModule in required.Value[module.Key])
							{
								bool isUnavailable = true;
								foreach (KeyValuePair<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>> version in module.Value)
								{
									if (requiredVersionForModule <= version.Key)
									{
										isUnavailable = false;
										break;
									}
								}

								if (isUnavailable)
								{
									remainingRequiredForModule.Add(requiredVersionForModule);
								}
							}

							requiredModules[required.Key][module.Key].Clear();
							if (remainingRequiredForModule.Count > 0)
							{
								requiredModules[required.Key][module.Key] = remainingRequiredForModule;
							}
							else
							{
								requiredModules[required.Key][module.Key] = null;
							}
						}
					}
				}
			}

			StringBuilder errorReport = new StringBuilder();
			List<BXUpdaterError> errors2 = new List<BXUpdaterError>();

			foreach (KeyValuePair<string, Dictionary<string, List<BXUpdaterVersion>>> required in requiredModules)
			{
				foreach (KeyValuePair<string, List<BXUpdaterVersion>> module in required.Value)
				{
					if (module.Value != null && module.Value.Count > 0)
					{
						// One error per unmet dependent–dependency pair; the message collects all
						// of them.
						errors2.Add(new BXUpdaterError(BXUpdaterErrorType.ModuleVersionRequired, required.Key, module.Key));
						errorReport.AppendFormat("Модулю {0} для установки обновления необходим обновленный модуль {1}. ", required.Key, module.Key);
					}
				}
			}

			if (errors2.Count > 0)
				throw new BXUpdaterException(errorReport.ToString(), errors2);
		}

		/// <summary>
		/// For each selected module, walks its versions in ascending order and extracts the storage
		/// file that holds each version, unless it is the same file as the previous version's
		/// (compared case-insensitively). For example, 1.0.1 and 1.0.2 in a.gz and 1.0.3 in b.gz
		/// extract a.gz once and then b.gz, so newer files overwrite older ones. For languages,
		/// only the file of the highest version is extracted.
		/// </summary>
		private void UnPack()
		{
            updater.Log.AddMessage("BXUpdaterModifier.UnPack, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			if (availableModulesUpdates == null)
			{
				availableModulesUpdates = GetAvailableModulesUpdates();
			}

			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> moduleUpdate in availableModulesUpdates)
			{
				if (updater.manifest.RequiredModules == null || updater.manifest.RequiredModules.Contains(moduleUpdate.Key))
				{
					string storageFile = "";
					foreach (KeyValuePair<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>> update in moduleUpdate.Value)
					{
						foreach (KeyValuePair<string, BXUpdaterModule.BXVersion> versionInfo in update.Value)
						{
							if (String.IsNullOrEmpty(storageFile) || !storageFile.Equals(versionInfo.Key, StringComparison.InvariantCultureIgnoreCase))
								ExtractUpdateFromStorage("module", versionInfo.Key, moduleUpdate.Key);
							
							storageFile = versionInfo.Key;
							break;
						}
					}
				}
			}
			
			// Rebuilt here, unlike the module map, which Validate has already filled.
			availableLanguagesUpdates = GetAvailableLanguagesUpdates();
			foreach (KeyValuePair<string, SortedDictionary<BXUpdaterVersion, string>> languageUpdate in availableLanguagesUpdates)
			{
				if (updater.manifest.RequiredLanguages == null || updater.manifest.RequiredLanguages.Contains(languageUpdate.Key))
				{
					string storageFile = "";
					foreach (KeyValuePair<BXUpdaterVersion, string> update in languageUpdate.Value)
					{
						storageFile = update.Value;
					}
					ExtractUpdateFromStorage("language", storageFile, languageUpdate.Key);
				}
			}
		}

		/// <summary>
		/// Opens the named storage file in UpdateDirectory, which throws if it is missing, and
		/// extracts this module's or language's entries into the run's destination without a
		/// preprocessor.
		/// </summary>
		private void ExtractUpdateFromStorage(string type, string storageFile, string module)
		{
            updater.Log.AddMessage("BXUpdaterModifier.ExtractUpdateFromStorage, storageFile=" + storageFile + ", module=" + module);
			using (FileStream instream = File.Open(Path.Combine(updater.UpdateDirectory, storageFile), FileMode.Open))
			{
				ExtractUpdateFromStorage(instream, type, module, updater.manifest.State.DownloadDestination, null);
			}
		}

		/// <summary>
		/// Collects, from every storage file, the module versions newer than the installed one, or
		/// every listed version when the module has no current version. With 1.0.0 installed and
		/// 1.0.0 and 1.0.1 listed, only 1.0.1 is kept. When several files list the same version,
		/// the first file wins.
		/// </summary>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> GetAvailableModulesUpdates()
		{
			Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>> validUpdates = new Dictionary<string, SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>>();
			Dictionary<string, BXUpdaterVersion> currentModuleVersions = BXUpdaterModuleManager.GetCurrentVersions();

			if (updater.Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile storageFile in updater.Storage.Files)
				{
					if (storageFile.modules != null)
					{
						foreach (BXUpdaterModule module in storageFile.modules)
						{
							if (module.versions != null)
							{
								foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> versionInfo in module.versions)
								{
									if ((currentModuleVersions.ContainsKey(module.moduleId) && currentModuleVersions[module.moduleId] < versionInfo.Key)
										|| (!currentModuleVersions.ContainsKey(module.moduleId)))
									{
										if (!validUpdates.ContainsKey(module.moduleId))
										{
											validUpdates.Add(module.moduleId, new SortedDictionary<BXUpdaterVersion, Dictionary<string, BXUpdaterModule.BXVersion>>());
										}
										
										if (!validUpdates[module.moduleId].ContainsKey(versionInfo.Key))
										{
											validUpdates[module.moduleId].Add(versionInfo.Key, new Dictionary<string, BXUpdaterModule.BXVersion>());
											validUpdates[module.moduleId][versionInfo.Key].Add(storageFile.fileName, versionInfo.Value);
										}
									}
								}
							}
						}
					}
				}
			}

			return validUpdates;
		}

		/// <summary>
		/// Same as the module scan, for languages; each language entry carries a single version,
		/// and the first file that lists a version wins.
		/// </summary>
		private Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> GetAvailableLanguagesUpdates()
		{
			Dictionary<string, SortedDictionary<BXUpdaterVersion, string>> validUpdates = new Dictionary<string, SortedDictionary<BXUpdaterVersion, string>>();
			Dictionary<string, BXUpdaterVersion> currentLanguageVersions = BXUpdaterModuleManager.GetCurrentLangVersions();

			if (updater.Storage.Files != null)
			{
				foreach (BXUpdaterStorageFile storageFile in updater.Storage.Files)
				{
					if (storageFile.languages != null)
					{
						foreach (BXUpdaterLanguage language in storageFile.languages)
						{
							if ((currentLanguageVersions.ContainsKey(language.languageId) && currentLanguageVersions[language.languageId] < language.version)
								|| (!currentLanguageVersions.ContainsKey(language.languageId)))
							{
								if (!validUpdates.ContainsKey(language.languageId))
								{
									validUpdates.Add(language.languageId, new SortedDictionary<BXUpdaterVersion, string>());
								}

								if (!validUpdates[language.languageId].ContainsKey(language.version))
								{
									validUpdates[language.languageId].Add(language.version, storageFile.fileName);
								}
							}
						}
					}
				}
			}

			return validUpdates;
		}

		/// <summary>
		/// Reads records until the stream ends: a 5-byte ASCII length header, an ASCII stamp of
		/// that length split on '|' (size, relative path, optional version in field 3), then the
		/// file body. Entries outside the module's, language's or help folder are read but not
		/// written. The stream is left open for the caller to dispose.
		/// </summary>
		public static void ExtractUpdateFromStorage(Stream stream, string type, string module, string destination, BXUpdaterModifierPreprocessFile preprocessor)
		{
			using (GZipStream zipStream = new GZipStream(stream, CompressionMode.Decompress, true))
			{
				int read = 0;
				while (true)
				{
					byte[] header = new byte[5];
					// The header is read until 5 bytes arrive or a read returns zero bytes. Only an
					// empty header ends the loop; a short one is passed on to the parse below.
					int bytesRead = 0;
					int headerReadTmp;
					while (bytesRead < 5 && (headerReadTmp = zipStream.Read(header, bytesRead, 5 - bytesRead)) > 0)
						bytesRead += headerReadTmp;
					// A stream that ends exactly on a record boundary finishes extraction
					// normally.
					if (bytesRead == 0)
						break;

					read += bytesRead;

					string sizeHeaderValue;
					ASCIIEncoding enc = new ASCIIEncoding();
					// Padding is trimmed, so a header of "   42" gives a stamp length of 42.
					sizeHeaderValue = enc.GetString(header);
					sizeHeaderValue = sizeHeaderValue.Trim();

					int size;
					if (! Int32.TryParse(sizeHeaderValue, out size))
					{
						throw new Exception("Bad file format [01]");
					}

					byte[] stamp = new byte[size];
					// The stamp is read until size bytes arrive or a read returns zero bytes. A
					// shortfall against size means the archive is truncated.
					bytesRead = 0;
					int stampReadTmp = zipStream.Read(stamp, 0, size);
					while (stampReadTmp > 0)
					{
						bytesRead += stampReadTmp;
						stampReadTmp = zipStream.Read(stamp, bytesRead, size - bytesRead);
					}
					// A zero-length stamp is rejected too, because reading zero bytes leaves
					// bytesRead at 0.
					if (bytesRead == 0 || bytesRead != size)
					{
						throw new Exception("Bad file format [02]");
					}
					read += bytesRead;

					string stampHeaderValue;
					ASCIIEncoding enc2 = new ASCIIEncoding();
					stampHeaderValue = enc2.GetString(stamp);

					// For example, "1024|main\\a.dll|x|1.2.3" gives a 1024-byte body, the path
					// main\a.dll and the version 1.2.3.
					string[] stampValues = stampHeaderValue.Split(new char[] { '|' });
					int fileSize;
					if (! Int32.TryParse(stampValues[0], out fileSize))
					{
						throw new Exception("Bad file format [03]");
					}

					string fileName = stampValues[1];
					if (String.IsNullOrEmpty(fileName))
					{
						throw new Exception("Bad file format [04]");
					}

					// Entries with a size of zero or less have no body, so the next header follows
					// the stamp directly and nothing is written.
					if (fileSize > 0)
					{
						fileName = BXUpdaterHelper.NormalizePath(fileName, true);

						byte[] file = new byte[fileSize];
						bytesRead = 0;
						// The body is read in full even for entries that are then skipped, which
						// keeps the stream aligned on the next header; a short body fails with
						// [05].
						int readTmp = zipStream.Read(file, bytesRead, file.Length);
						while (readTmp > 0)
						{
							bytesRead += readTmp;
							readTmp = zipStream.Read(file, bytesRead, file.Length - bytesRead);
						}

						if (bytesRead != fileSize)
						{
							throw new Exception("Bad file format [05]");
						}

						read += fileSize;

						// With type "module" and module "main", the path must start with "main"
						// plus the directory separator, compared case-insensitively; "language"
						// and "help" add the "__lang" or "__help" folder in front. Any other type
						// matches nothing.
						if ((type.Equals("module", StringComparison.OrdinalIgnoreCase) &&
									(fileName.StartsWith(module + System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCultureIgnoreCase))) ||

								(type.Equals("language", StringComparison.OrdinalIgnoreCase) &&
									(fileName.StartsWith("__lang" + System.IO.Path.DirectorySeparatorChar.ToString() + module + System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCultureIgnoreCase))) ||

								(type.Equals("help", StringComparison.OrdinalIgnoreCase) &&
									(fileName.StartsWith("__help" + System.IO.Path.DirectorySeparatorChar.ToString() + module + System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.InvariantCultureIgnoreCase))))
						{
							if (preprocessor != null)
							{
								BXUpdaterModifierPreprocessFileArgs args = new BXUpdaterModifierPreprocessFileArgs();
								args.Content = file;
								// Uses the fourth stamp field as the version when it is present,
								// and a default BXUpdaterVersion otherwise.
								args.Version = stampValues.Length > 3 ? new BXUpdaterVersion(stampValues[3]) : new BXUpdaterVersion();
								args.Type = type;
								args.Path = fileName;
								// A preprocessor that returns false makes this entry be skipped;
								// one that returns true lets it be written, with any content it
								// placed in args.Content.
								bool save = !preprocessor(args);
								file = args.Content;

								if (save)
									continue;
							}

							string fileDestination = Path.Combine(destination, fileName);
							Directory.CreateDirectory(Path.GetDirectoryName(fileDestination));
							// Attributes such as read-only are cleared first so that WriteAllBytes
							// can overwrite the existing file.
							if (File.Exists(fileDestination))
								File.SetAttributes(fileDestination, FileAttributes.Normal);
							File.WriteAllBytes(fileDestination, file);
						}
					}
				}
			}
		}
	}
}
