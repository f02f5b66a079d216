/*
 * Reads the installed module and language versions from config files under the application's
 * mapped folders, works out whether the copy is a trial from a license file or an older module
 * config, and downloads and checks update packages. BXUpdaterDownloader.Start sets the shared
 * manifest state to Downloading, then runs RunThread on a worker thread and waits for it to
 * finish. RunThread moves through the manifest phases Complete, Downloading, Validating and
 * Finalizing, calling manifest.Update after each change. Validation unpacks the gzip package,
 * checks each item's CRC, and compares file count and total size with the embedded update_info.xml
 * description, whose entries FinalizeDownload then adds to updater storage. Whatever the outcome,
 * the manifest is reset to Idle/Complete and a registered completion handler receives the result.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Threading;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO.Compression;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SiteUpdater
{
	#region Public interface components

	/// <summary>
	/// Arguments for preprocessing one update file; Content and Length are kept in step by the
	/// Content setter.
	/// </summary>
	public class BXUpdaterModifierPreprocessFileArgs
	{
		private byte[] bytes;

		public string Type { get; internal set; }
		public string Path { get; internal set; }
		public BXUpdaterVersion Version { get; internal set; }
		public int Length { get; internal set; }
		/// <summary>
		/// The setter rejects null and copies the array's length into Length, so after any
		/// assignment Length equals Content.Length; Length can still be set on its own internally.
		/// </summary>
		public byte[] Content
		{
			get
			{
				return this.bytes;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				this.bytes = value;
				this.Length = value.Length;
			}
		}
	}

	/// <summary>
	/// Plain carrier for the result of a site update: success flag, exception, message and the new
	/// module and language version maps.
	/// </summary>
	public class BXUpdateSiteCompleteEventArgs : EventArgs
	{
		private bool updateSucceeded;
		private Exception failureException;
		private string errorMessage;
		private Dictionary<string, BXUpdaterVersion> newModuleVersions;
		private Dictionary<string, BXUpdaterVersion> newLanguageVersions;

		public bool UpdateSucceeded
		{
			get
			{
				return this.updateSucceeded;
			}
			set
			{
				updateSucceeded = value;
			}
		}

		public Exception FailureException
		{
			get
			{
				return failureException;
			}

			set
			{
				failureException = value;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return errorMessage;
			}

			set
			{
				errorMessage = value;
			}
		}

		public Dictionary<string, BXUpdaterVersion> NewModuleVersions
		{
			get
			{
				return newModuleVersions;
			}

			set
			{
				newModuleVersions = value;
			}
		}

		public Dictionary<string, BXUpdaterVersion> NewLanguageVersions
		{
			get
			{
				return newLanguageVersions;
			}

			set
			{
				newLanguageVersions = value;
			}
		}
	}

	#endregion

	#region Public components

	/// <summary>
	/// Static helpers that read the installed state of the site from disk; every path below is
	/// app-relative and is resolved through BXUpdaterHelper.MapPath when used.
	/// </summary>
	public class BXUpdaterModuleManager
	{
		#region Static fields

		/// <summary>
		/// App-relative roots; the modules and language folders hold one subfolder per id, each
		/// with its own config file.
		/// </summary>
		private const string rootPath = "~";
		private const string nordenexPath = "~/nordenex";
		private const string modulesPath = "~/nordenex/modules";
		private const string moduleConfigFile = "module.config";
		private const string licenseFile = "license.dat";

		private const string langsPath = "~/nordenex/lang";
		private const string langConfigFile = "language.config";

		#endregion

		#region Delegates

		private delegate bool GetTrialVersion();

		#endregion

		private static GetTrialVersion isTrialVersion;

		public static string ModulesPath
		{
			get { return BXUpdaterHelper.MapPath(modulesPath); }
		}

		public static string RootPath
		{
			get { return BXUpdaterHelper.MapPath(rootPath); }
		}

		public static string NordenexPath
		{
			get { return BXUpdaterHelper.MapPath(nordenexPath); }
		}


		/// <summary>
		/// Checks if current copy is a trial version.
		/// </summary>
		/// <returns>true if copy is trial version, false otherwice</returns>
		public static bool IsTrialVersion()
		{
			bool result = false;
			// The license file in the "main" module folder takes precedence; only when it is
			// absent is the older module.config flag consulted.
			string moduleDir = Path.Combine(BXUpdaterHelper.MapPath(modulesPath), "main");
			string fileName = Path.Combine(moduleDir, licenseFile);
			if (File.Exists(fileName))
			{
				result = IsTrialVersionNew(fileName);
			}
			else
			{
				result = IsTrialVersionOld();
			}
			
			return result;
		}

		/// <summary>
		/// Reads license.dat as XML after skipping its first four bytes; the stream is freshly
		/// opened, so Seek from Current lands at offset 4.
		/// </summary>
		private static bool IsTrialVersionNew(string path)
		{
			try
			{
				using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					fs.Seek(4, SeekOrigin.Current);
					using (XmlReader xml = XmlReader.Create(fs))
					{
						// No trial element counts as a trial copy.
						if (!xml.ReadToDescendant("trial"))
							return true;

						bool isTrial;
						// Only text that Boolean.TryParse accepts counts, e.g. "True" gives true;
						// text such as "Y" fails to parse and gives false.
						if (Boolean.TryParse(xml.ReadElementContentAsString(), out isTrial))
							return isTrial;

						return false; // default
					}
				}
			}
			catch
			{
				// Any failure to open or parse, such as truncated XML, is treated as a trial copy.
				return true; // one of possible reasons is EndOfXmlData, in this case return true
			}
		}

		/// <summary>
		/// Older format: true only when /module/trial equals "Y" ignoring case; a missing file or
		/// node gives false, and "true" also gives false here.
		/// </summary>
		private static bool IsTrialVersionOld()
		{
			string moduleDir = Path.Combine(BXUpdaterHelper.MapPath(modulesPath), "main");
			string fileName = Path.Combine(moduleDir, moduleConfigFile);
			if (File.Exists(fileName))
			{
				XPathDocument DataDocument = new XPathDocument(fileName);
				XPathNavigator Accessor = DataDocument.CreateNavigator();
				XPathNavigator aNode = Accessor.SelectSingleNode("/module/trial");
				if ((aNode != null))
				{
					if (StringComparer.InvariantCultureIgnoreCase.Equals("Y", aNode.Value))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Builds a map from lower-cased module folder name to version. A folder is included only
		/// if its module.config exists, its /module/name matches the folder name ignoring case, and
		/// its /module/version parses; otherwise it is skipped silently.
		/// </summary>
		public static Dictionary<string, BXUpdaterVersion> GetCurrentVersions()
		{
			Dictionary<string, BXUpdaterVersion> result = new Dictionary<string, BXUpdaterVersion>();
			string localModulesPath = BXUpdaterHelper.MapPath(modulesPath);
			// Directory.GetDirectories throws if the modules folder does not exist, so a missing
			// folder ends the call rather than giving an empty map.
			string[] modules = Directory.GetDirectories(localModulesPath);

			foreach (string path in modules)
			{
				string moduleId = Path.GetFileName(path);
				BXUpdaterVersion moduleVersion = null;
				string moduleConfigPath = Path.Combine(Path.Combine(localModulesPath, moduleId), moduleConfigFile);
				if (File.Exists(moduleConfigPath))
				{
					// An unreadable module.config is not caught here and ends the whole scan.
					XPathDocument moduleConfigDocument = new XPathDocument(moduleConfigPath);
					XPathNavigator moduleConfigAccessor = moduleConfigDocument.CreateNavigator();

					XPathNavigator tmpNode = moduleConfigAccessor.SelectSingleNode("/module/name");
					if (tmpNode != null)
					{
						if (moduleId.Equals(tmpNode.Value, StringComparison.InvariantCultureIgnoreCase))
						{
							tmpNode = moduleConfigAccessor.SelectSingleNode("/module/version");
							if (tmpNode != null)
							{
								try
								{
									// A version string that BXUpdaterVersion rejects is treated as
									// no version, so that module is left out.
									moduleVersion = new BXUpdaterVersion(tmpNode.Value.Trim());
								}
								catch
								{
									moduleVersion = null;
								}
							}
						}
					}
				}

				if (moduleVersion != null)
				{
					// Keys are lower-cased; two folders whose names differ only by case would make
					// Add throw on a duplicate key.
					result.Add(moduleId.ToLowerInvariant(), moduleVersion);
				}
			}

			return result;
		}

		/// <summary>
		/// Same scan as GetCurrentVersions, but over the language folders, reading /language/name
		/// and /language/version from language.config.
		/// </summary>
		public static Dictionary<string, BXUpdaterVersion> GetCurrentLangVersions()
		{
			Dictionary<string, BXUpdaterVersion> result = new Dictionary<string, BXUpdaterVersion>();
			string localLanguagesPath = BXUpdaterHelper.MapPath(langsPath);
			string[] languages = Directory.GetDirectories(localLanguagesPath);

			foreach (string path in languages)
			{
				string languageId = Path.GetFileName(path);
				BXUpdaterVersion languageVersion = null;
				string languageConfigPath = Path.Combine(Path.Combine(localLanguagesPath, languageId), langConfigFile);
				if (File.Exists(languageConfigPath))
				{
					XPathDocument languageConfigDocument = new XPathDocument(languageConfigPath);
					XPathNavigator languageConfigAccessor = languageConfigDocument.CreateNavigator();
					XPathNavigator tmpNode = languageConfigAccessor.SelectSingleNode("/language/name");
					if (tmpNode != null)
					{
						if (languageId.Equals(tmpNode.Value, StringComparison.InvariantCultureIgnoreCase))
						{
							tmpNode = languageConfigAccessor.SelectSingleNode("/language/version");
							if (tmpNode != null)
							{
								try
								{
									languageVersion = new BXUpdaterVersion(tmpNode.Value.Trim());
								}
								catch
								{
									languageVersion = null;
								}
							}
						}
					}
				}

				if (languageVersion != null)
				{
					result.Add(languageId.ToLowerInvariant(), languageVersion);
				}
			}

			return result;
		}
	}

	/// <summary>
	/// Plain data holder for an id, its path and its update path.
	/// </summary>
	internal class BXUpdaterContext
	{
		public string Id;
		public string Path;
		public string UpdatePath;
	}

	#endregion

	#region Internal components
	/// <summary>
	/// Stopwatch over the Win32 high-resolution counter; elapsed seconds are (stop - start) /
	/// frequency.
	/// </summary>
	internal struct BXPerfCounter
	{
		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceCounter(
			ref long performanceCount);

		[DllImport("Kernel32.dll")]
		private static extern bool QueryPerformanceFrequency(
			ref long frequency);

		/// <summary>
		/// One shared instance used by the static StartCounter and Point helpers.
		/// </summary>
		private static BXPerfCounter _timer;

		private long _start;

		internal void Start()
		{
			_start = 0;
			QueryPerformanceCounter(ref _start);
		}
		/// <summary>
		/// Does not reset the start mark. Example: a counter difference of 5,000,000 ticks at a
		/// frequency of 10,000,000 per second returns 0.5.
		/// </summary>
		internal float Finish()
		{
			long stop = 0, f = 0;
			QueryPerformanceCounter(ref stop);
			QueryPerformanceFrequency(ref f);

			return (float) (stop - _start) / (float) f;
		}

		/// <summary>
		/// Call this before Point; otherwise _timer still has a start of zero and the first Point
		/// measures from the counter's origin.
		/// </summary>
		internal static void StartCounter()
		{
			BXDump.ToFile("Starting performance counter...");
			_timer = new BXPerfCounter();
			_timer.Start();
		}
		internal static void Point()
		{
			Point("Execution time - {0} sec");
		}

		/// <summary>
		/// Logs the time since the previous StartCounter or Point, then restarts, so each call
		/// measures one interval. The inner format groups digits with spaces and keeps five
		/// decimals, and that string is placed into txt's {0}.
		/// </summary>
		internal static void Point(string txt)
		{
			float elapsedTime = _timer.Finish();
			BXDump.ToFile(string.Format(txt, string.Format("{0:### ### ##0.00000} sec", elapsedTime)));
			_timer.Start();
		}
	}

	/// <summary>
	/// Debug log: appends a timestamp line and the data's text to ~/_test.tmp, or one blank line
	/// with no timestamp for null. Every error is swallowed, so logging never breaks the caller.
	/// </summary>
	internal static class BXDump
	{
		internal static void ToFile(object data)
		{
			try
			{
				string fileName = BXUpdaterHelper.MapPath("~/_test.tmp");

				FileStream fs = null;
				FileInfo myFile = new FileInfo(fileName);
				if (!myFile.Exists)
				{
					fs = File.Open(fileName, FileMode.CreateNew, FileAccess.Write);
				}
				else
				{
					fs = File.Open(fileName, FileMode.Append, FileAccess.Write);
				}
				StreamWriter sw = new StreamWriter(fs);
				if (data == null)
				{
					sw.WriteLine("");
				}
				else
				{
					sw.WriteLine("{0}:", DateTime.Now);
					sw.WriteLine("{0}", data);
				}
				sw.Close();
				fs.Close();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Downloads an update package, checks it and records its contents in updater storage, driven
	/// by the phase saved in updater.manifest.
	/// </summary>
	public class BXUpdaterDownloader
	{
		#region Constants
		/// <summary>Represents a predefined file name where the data descriptions are stored.</summary>
		private const string dataDescriptionFilename = "/update_info.xml";
		#endregion

		#region Events

		#region Handlers
		/// <summary>
		/// Signature of the completion callback raised at the end of RunThread.
		/// </summary>
		internal delegate void DownloadCompleteEventHandler(object sender, BXDownloadCompleteEventArgs e);
		#endregion

		#region Event definitions
		private DownloadCompleteEventHandler downloadCompleteHandler;
		#region Download complete event details.
		/// <summary>
		/// Add and remove run with MethodImplOptions.Synchronized, so changes to the handler chain
		/// lock on this instance.
		/// </summary>
		internal event DownloadCompleteEventHandler OnDownloadComplete
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { downloadCompleteHandler = (DownloadCompleteEventHandler)Delegate.Combine(downloadCompleteHandler, value); }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { downloadCompleteHandler = (DownloadCompleteEventHandler)Delegate.Remove(downloadCompleteHandler, value); }
		}
		#endregion

		#endregion

		#endregion

		#region Public properties

		/// <summary>Gets and sets a boolean value specifiying whether package contents should be validated when
		/// downloaded.</summary>
		public bool ValidateDownloads { get { return validateDownloads; } set { validateDownloads = value; } }

		/// <summary>Gets and sets an integer value specifying the seconds between download retry attempts.</summary>
		public int SecondsBetweenDownloadRetry { get { return secondsBetweenDownloadRetry; } set { secondsBetweenDownloadRetry = value; } }

		/// <summary>Gets and sets an integer value specifying the number of times to retry the download operation.</summary>
		public int DownloadRetryAttempts { get { return downloadRetryAttempts; } set { downloadRetryAttempts = value; } }

		#endregion

		/// <summary>
		/// Owner that supplies the manifest, config, log, requester, storage and update directory
		/// used by every step.
		/// </summary>
		private BXSiteUpdater updater;

		private const int downloadBlockSize = 1024; // 1 Kb
		private Thread updaterThread;
		/// <summary>
		/// A single instance serves every run of this downloader, so values from a previous run
		/// stay until overwritten.
		/// </summary>
		private BXDownloadCompleteEventArgs updateEventArgs;
		private bool validateDownloads;
		/// <summary>
		/// Defaults: wait 60 seconds between attempts and allow three attempts in total.
		/// </summary>
		private int secondsBetweenDownloadRetry = 60;
		private int downloadRetryAttempts = 3;
		/// <summary>
		/// Filled by ReadDataDescription during validation and read by FinalizeDownload, so they
		/// hold data only if Validate ran earlier on this same instance.
		/// </summary>
		private List<BXUpdaterModule> modules;
		private List<BXUpdaterLanguage> languages;
		private List<BXUpdaterHelp> helps;
		private BXUpdaterVersion updateSystemVersion;

		public BXUpdaterDownloader(BXSiteUpdater updater)
		{
			this.updater = updater;
			this.updateEventArgs = new BXDownloadCompleteEventArgs();
		}
		#region Thread methods
		/// <summary>
		/// Does nothing unless the manifest is Idle or already Downloading. A new thread is created
		/// when there is none or the old one has ended. Join makes Start block the caller until
		/// RunThread returns.
		/// </summary>
		public void Start()
		{
			updater.Log
				.AddMessage(string.Format("BXDownloader.Start, Thread.Name={0}, Thread.ThreadState={1}",
				Thread.CurrentThread.Name,
				Thread.CurrentThread.ThreadState));

			if ((updater.manifest.State.Type != BXUpdaterPhasesType.Idle) && (updater.manifest.State.Type != BXUpdaterPhasesType.Downloading))
			{
				return;
			}
			updater.manifest.State.Type = BXUpdaterPhasesType.Downloading;
			updater.manifest.Update();

			if (this.updaterThread == null)
			{
				this.updaterThread = new Thread(new ParameterizedThreadStart(this.RunThread));
			}
			else if (!this.updaterThread.IsAlive)
			{
				this.updaterThread = new Thread(new ParameterizedThreadStart(this.RunThread));
			}
			updaterThread.Name = "Downloader Thread";
			if (!this.updaterThread.IsAlive)
			{
				updater.Log.AddMessage("BXDownloader.Start, Thread Starting");
				this.updaterThread.Start(null);
				this.updaterThread.Join();
			}
		}

		/// <summary>
		/// Aborts a running worker; RunThread catches the abort and resets it.
		/// </summary>
		public void Stop()
		{
			updater.Log
				.AddMessage(string.Format("BXDownloader.Stop, Thread.Name={0}, Thread.ThreadState={1}",
				Thread.CurrentThread.Name,
				Thread.CurrentThread.ThreadState));
			if ((this.updaterThread != null) && this.updaterThread.IsAlive)
			{
				this.updaterThread.Abort();
				this.updaterThread = null;
			}
		}

		/// <summary>
		/// Each phase block runs only if the phase is the one it checks, and each sets the next
		/// phase, so one call can run from Complete through Finalizing. Starting in a later phase
		/// skips the earlier blocks.
		/// </summary>
		public void RunThread(object data)
		{
			updater.Log
				.AddMessage(string.Format("BXDownloader.RunThread, Thread.Name={0}, Thread.ThreadState={1}, updater.manifest.State.Phase={2}",
				Thread.CurrentThread.Name,
				Thread.CurrentThread.ThreadState, 
				this.updater.manifest.State.Phase));

			try
			{
				// Complete marks a fresh run: the server manifest is asked for, quoting the
				// versions already downloaded; any server errors become one exception of "[code]
				// message. " pairs.
				if (updater.manifest.State.Phase == BXUpdaterPhases.Complete)
				{
					BXUpdaterServerManifest serverManifest = new BXUpdaterServerManifest(this.updater);
					serverManifest.Load(
						"download",
						this.updater.Config.Language,
						this.updater.GetDownloadedModulesVersions(),
						this.updater.GetDownloadedLanguagesVersions(),
						this.updater.GetDownloadedUpdaterVersion());
					this.updater.ServerManifest = serverManifest;
					if (serverManifest.Errors != null && serverManifest.Errors.Count > 0)
					{
						StringBuilder errorList = new StringBuilder();
						foreach (BXUpdaterServerManifestError current in serverManifest.Errors)
						{
							errorList.AppendFormat("[{0}] {1}. ", current.errorCode, current.errorMessage);
						}

						throw new Exception(errorList.ToString());
					}

					updater.manifest.State.Phase = BXUpdaterPhases.Downloading;
					updater.manifest.State.UpdateFailureCount = 0;
					updater.manifest.State.UpdateFailureEncoutered = false;
					// The package is saved under UpdateDirectory with a name taken from
					// DateTime.Now.ToBinary() plus ".gzip".
					updater.manifest.State.DownloadDestination = Path.Combine(updater.UpdateDirectory, string.Format("{0}.gzip", DateTime.Now.ToBinary()));
					updater.manifest.State.DownloadSource = serverManifest.UpdateUrl;

					// When the server has nothing newer, the phase goes back to Complete so the
					// following blocks are skipped and the run still counts as a success.
					if (!serverManifest.IsServerVersionNewer())
					{
						updater.manifest.State.Phase = BXUpdaterPhases.Complete;
					}

					updater.manifest.Update();
				}

				if (updater.manifest.State.Phase == BXUpdaterPhases.Downloading)
				{
					this.Download();
					updater.manifest.State.Phase = BXUpdaterPhases.Validating;
					updater.manifest.Update();
				}

				if (updater.manifest.State.Phase == BXUpdaterPhases.Validating)
				{
					this.Validate();
					updater.manifest.State.Phase = BXUpdaterPhases.Finalizing;
					updater.manifest.Update();
				}

				if (updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
				{
					this.FinalizeDownload();
				}

				this.updateEventArgs.UpdateSucceeded = true;

				try
				{
					updater.Log.AddSuccess(BXUpdaterPhasesType.Downloading, updater.manifest.State.Phase, null, null);
				}
				catch
				{
				}
			}
			catch (ThreadAbortException)
			{
				Thread.ResetAbort();
				return;
			}
			catch (Exception ex)
			{
				// Any other failure, including the retries running out in Download, ends up here
				// with the message Download may have set.
				this.updateEventArgs.FailureException = ex;
				this.updateEventArgs.UpdateSucceeded = false;

				try
				{
					updater.Log.AddError(BXUpdaterPhasesType.Downloading, updater.manifest.State.Phase, ex.ToString());
				}
				catch
				{
				}
			}
			finally
			{
				// Runs on success, failure and abort alike, returning the manifest to
				// Idle/Complete with no source or destination.
				updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
				updater.manifest.State.Phase = BXUpdaterPhases.Complete;
				updater.manifest.State.UpdateFailureCount = 0;
				updater.manifest.State.UpdateFailureEncoutered = false;
				updater.manifest.State.DownloadSource = "";
				updater.manifest.State.DownloadDestination = "";
				updater.manifest.Update();
			}

			try
			{
				// LastUpdateDownload is stamped after each run that was not aborted, whether it
				// succeeded or failed; a failure to save the config is ignored.
				updater.Config.LastUpdateDownload = DateTime.Now;
				updater.Config.Update();
			}
			catch
			{
			}

			if (this.downloadCompleteHandler != null)
			{
				// An empty message is replaced with "Unknown Error" before the handler is called;
				// a null message is passed on unchanged.
				if (this.updateEventArgs.ErrorMessage == "")
				{
					this.updateEventArgs.ErrorMessage = "Unknown Error";
				}
				this.downloadCompleteHandler(this, this.updateEventArgs);
			}

			this.Stop();
		}

		/// <summary>
		/// Builds one storage entry holding only the package's file name plus the modules,
		/// languages, help items and update-system version read from its description, then appends
		/// it to updater.Storage and saves it. Lists with no items stay null in the entry.
		/// </summary>
		private void FinalizeDownload()
		{
			updater.Log.AddMessage(string.Format("BXDownloader.FinalizeDownload, Thread.Name={0}, Thread.ThreadState={1}", Thread.CurrentThread.Name, Thread.CurrentThread.ThreadState));
			BXUpdaterStorageFile storageFile = new BXUpdaterStorageFile();
			storageFile.fileName = Path.GetFileName(updater.manifest.State.DownloadDestination);
			if (this.modules != null && this.modules.Count > 0)
			{
				if (storageFile.modules == null)
					storageFile.modules = new BXUpdaterList<BXUpdaterModule>();

				foreach (BXUpdaterModule m in this.modules)
				{
					storageFile.modules.Add(m);
				}
			}
			if (this.languages != null && this.languages.Count > 0)
			{
				if (storageFile.languages == null)
					storageFile.languages = new BXUpdaterList<BXUpdaterLanguage>();

				foreach (BXUpdaterLanguage l in this.languages)
				{
					storageFile.languages.Add(l);
				}
			}
			if (this.helps != null && this.helps.Count > 0)
			{
				if (storageFile.helps == null)
					storageFile.helps = new BXUpdaterList<BXUpdaterHelp>();

				foreach (BXUpdaterHelp h in this.helps)
				{
					storageFile.helps.Add(h);
				}
			}
			if (this.updateSystemVersion != null)
			{
				if (storageFile.updateSystem == null)
					storageFile.updateSystem = new BXUpdaterList<BXUpdaterVersion>();
				
				storageFile.updateSystem.Add(this.updateSystemVersion);
			}

			updater.Storage.Files.Add(storageFile);
			updater.Storage.Update();
		}

		/// <summary>
		/// Opens the downloaded package and checks it with this instance as context, which also
		/// fills the module, language and help lists; the using block closes the file.
		/// </summary>
		private void Validate()
		{
			updater.Log.AddMessage(string.Format("BXDownloader.Validate, Thread.Name={0}, Thread.ThreadState={1}", Thread.CurrentThread.Name, Thread.CurrentThread.ThreadState));

			using (FileStream f = File.Open(updater.manifest.State.DownloadDestination, FileMode.Open))
			{
				ValidatePackage(f, this);
			}
		}

		/// <summary>
		/// Parses the package description. Any /DATA/ERROR elements become one exception with
		/// "[TYPE] text " parts. When /DATA/FILES exists, COUNT and SIZE must both be positive
		/// integers; when it is missing, both outputs stay 0.
		/// </summary>
		private static XPathNavigator ValidateDataDescription(string dataDescription, out int numberOfFiles, out int totalSizeOfFiles)
		{
			if (string.IsNullOrEmpty(dataDescription))
				throw new ArgumentNullException("dataDescription");

			StringReader sr = new StringReader(dataDescription);

			XPathDocument dataDocument = new XPathDocument(XmlReader.Create(sr));
			if (dataDocument == null)
			{
				throw new Exception("Bad file format [09]");
			}
			XPathNavigator nav = dataDocument.CreateNavigator();

			StringBuilder errorList = null;
			XPathNodeIterator errorListIterator = nav.Select("/DATA/ERROR");
			while (errorListIterator.MoveNext())
			{
				if (errorList == null)
					errorList = new StringBuilder();

				errorList.AppendFormat("[{0}] {1} ", errorListIterator.Current.GetAttribute("TYPE", ""), errorListIterator.Current.Value);
			}
			if (errorList != null)
			{
				throw new Exception(errorList.ToString());
			}

			numberOfFiles = 0;
			totalSizeOfFiles = 0;
			XPathNavigator filesNode = nav.SelectSingleNode("/DATA/FILES");
			if (filesNode != null)
			{
				string countText = filesNode.GetAttribute("COUNT", "");
				string sizeText = filesNode.GetAttribute("SIZE", "");

				if (!int.TryParse(countText, out numberOfFiles))
				{
					throw new Exception("Bad description format [10]");
				}
				if (!int.TryParse(sizeText, out totalSizeOfFiles))
				{
					throw new Exception("Bad description format [11]");
				}
				if (numberOfFiles <= 0)
				{
					throw new Exception("Bad description format [12]");
				}
				if (totalSizeOfFiles <= 0)
				{
					throw new Exception("Bad description format [13]");
				}

			}
			return nav;
		}

		/// <summary>
		/// Rebuilds all four description fields from scratch; each list is reset to null and stays
		/// null when the description has no entries of that kind.
		/// </summary>
		private void ReadDataDescription(XPathNavigator nav)
		{
			// license file
			XPathNavigator licenseFileNode = nav.SelectSingleNode("/DATA/LICENSE_FILE");
			if (licenseFileNode != null)
			{
				try
				{
					// The license payload is Base64-decoded and passed on; bad Base64 or a failure
					// in the report is ignored.
					BXUpdaterHelper.ReportLicenseFile(Convert.FromBase64String(licenseFileNode.Value));
				}
				catch
				{
				}
			}

			// module update system
			this.updateSystemVersion = null;
			XPathNavigator updateSystemNode = nav.SelectSingleNode("/DATA/UPDATE_SYSTEM");
			if (updateSystemNode != null)
			{
				this.updateSystemVersion = new BXUpdaterVersion(updateSystemNode.GetAttribute("VERSION", ""));
			}

			// modules
			this.modules = null;
			XPathNodeIterator NameList = nav.Select("/DATA/MODULES/MODULE");
			while (NameList.MoveNext())
			{
				if (this.modules == null)
				{
					this.modules = new List<BXUpdaterModule>();
				}

				BXUpdaterModule module = new BXUpdaterModule();
				// Ids are lower-cased to match the keys GetCurrentVersions and
				// GetCurrentLangVersions produce.
				module.moduleId = NameList.Current.GetAttribute("ID", "").ToLowerInvariant();
				module.name = NameList.Current.GetAttribute("NAME", "");
				module.description = NameList.Current.GetAttribute("DESCRIPTION", "");
				module.versions = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();

				XPathNodeIterator versionIter = NameList.Current.SelectChildren("VERSION", "");
				while (versionIter.MoveNext())
				{
					BXUpdaterModule.BXVersion version = new BXUpdaterModule.BXVersion();
					version.version = new BXUpdaterVersion(versionIter.Current.GetAttribute("ID", ""));
					version.description = "";

					XPathNodeIterator iterator = versionIter.Current.SelectChildren("DESCRIPTION", "");
					while (iterator.MoveNext())
					{
						// All DESCRIPTION children are joined with nothing between them.
						version.description += iterator.Current.Value;
					}

					iterator = versionIter.Current.SelectChildren("VERSION_CONTROL", "");
					while (iterator.MoveNext())
					{
						if (version.versionControl == null)
							version.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();

						BXUpdaterModule.BXVersionControl v = new BXUpdaterModule.BXVersionControl();
						v.moduleId = iterator.Current.GetAttribute("MODULE", "");
						v.version = new BXUpdaterVersion(iterator.Current.GetAttribute("VERSION", ""));
						version.versionControl.Add(v);
					}

					iterator = versionIter.Current.SelectChildren("FRAMEWORK_CONTROL", "");
					// Only the first FRAMEWORK_CONTROL child is used; the break ends the loop
					// after it.
					while (iterator.MoveNext())
					{
						version.frameworkControl = iterator.Current.GetAttribute("VERSION", "");
						break;
					}

					// Versions are keyed by their version value in the sorted list.
					module.versions.Add(version.version, version);
				}
				this.modules.Add(module);
			}

			// langs
			this.languages = null;
			NameList = nav.Select("/DATA/LANGS/LANG");
			while (NameList.MoveNext())
			{
				if (this.languages == null)
				{
					this.languages = new List<BXUpdaterLanguage>();
				}

				BXUpdaterLanguage newLanguage = new BXUpdaterLanguage();
				newLanguage.languageId = NameList.Current.GetAttribute("ID", "").ToLowerInvariant();
				newLanguage.name = NameList.Current.GetAttribute("NAME", "");
				newLanguage.version = new BXUpdaterVersion(NameList.Current.GetAttribute("VERSION", ""));

				this.languages.Add(newLanguage);
			}

			// helps
			this.helps = null;
			NameList = nav.Select("/DATA/HELPS/HELP");
			while (NameList.MoveNext())
			{
				if (this.helps == null)
				{
					this.helps = new List<BXUpdaterHelp>();
				}

				BXUpdaterHelp newHelp = new BXUpdaterHelp();
				newHelp.helpId = NameList.Current.GetAttribute("ID", "").ToLowerInvariant();
				newHelp.name = NameList.Current.GetAttribute("NAME", "");
				newHelp.version = new BXUpdaterVersion(NameList.Current.GetAttribute("VERSION", ""));

				this.helps.Add(newHelp);
			}
		}

		/// <summary>
		/// Retry loop: the first attempt waits zero seconds, and later ones wait
		/// SecondsBetweenDownloadRetry. With the defaults, attempts start at about 0, 60 and 120
		/// seconds, and a failure on the third is rethrown with ErrorMessage set.
		/// </summary>
		private void Download()
		{
			updater.Log.AddMessage(string.Format("BXDownloader.Download, Thread.Name={0}, Thread.ThreadState={1}", Thread.CurrentThread.Name, Thread.CurrentThread.ThreadState));
			bool retryDownload = true;
			int numRetries = 0;
			int numSecondsBlocking = 0;
			while (retryDownload)
			{
				Thread.Sleep(TimeSpan.FromSeconds(numSecondsBlocking));
				numSecondsBlocking = SecondsBetweenDownloadRetry;
				numRetries++;
				try
				{
					this.LoadUpdates(updater.manifest.State.DownloadSource, updater.manifest.State.DownloadDestination);
					retryDownload = false;
				}
				catch (WebException webExp)
				{
					if (numRetries >= DownloadRetryAttempts)
					{
						updateEventArgs.ErrorMessage = "Download of a new update from '" + updater.manifest.State.DownloadSource + "' failed with the network error:  " + webExp.Message;
						throw webExp;
					}
				}
				catch (IOException ioExp)
				{
					if (numRetries >= DownloadRetryAttempts)
					{
						updateEventArgs.ErrorMessage = "Saving the new update to disk at '" + updater.manifest.State.DownloadDestination + "' failed with the following error:  " + ioExp.Message;
						throw ioExp;
					}
				}
				catch (BXUpdaterException e)
				{
					updateEventArgs.ErrorMessage = "Server refused to provide data for the following reason:";
					throw new Exception(e.Message, null);
				}
				catch (Exception exp)
				{
					if (numRetries >= DownloadRetryAttempts)
					{
						updateEventArgs.ErrorMessage = "Update failed with the following error:  '" + exp.Message + "'";
						throw exp;
					}
				}
			}
		}

		/// <summary>
		/// Posts the request with the versions already downloaded. An XML response is read as a
		/// server error and thrown as BXUpdaterException; any other content is written over the
		/// destination file in 1 KB blocks. Always returns 1.
		/// </summary>
		private int LoadUpdates(string downloadSource, string downloadDestination)
		{
			updater.Log.AddMessage(string.Format("BXDownloader.LoadUpdates, Thread.Name={0}, Thread.ThreadState={1}, downloadSource={2}, downloadDestination={3}",
				Thread.CurrentThread.Name,
				Thread.CurrentThread.ThreadState,
				downloadSource,
				downloadDestination));

			using (HttpWebResponse updateResponse = updater.Requester.Request(
				downloadSource,
				updater.Config.Language,
				updater.GetRequestParametersData(
					updater.Config.Language,
					updater.GetDownloadedModulesVersions(),    // modules
					updater.GetDownloadedLanguagesVersions(),  // languages
					updater.GetDownloadedUpdaterVersion(),     // updater
					null,                                      // licenses
					null)))                                    // module updaters
			{
				using (Stream responseStream = updateResponse.GetResponseStream())
				{
					if (updateResponse.ContentType.StartsWith("text/xml", StringComparison.OrdinalIgnoreCase))
					{
						XmlDocument doc = new XmlDocument();
						// With no XmlResolver, the error document's external references are not
						// fetched.
						doc.XmlResolver = null;
						doc.Load(responseStream);
						XmlElement errorElement = (doc.SelectSingleNode("/DATA/ERROR") as XmlElement);
						if (errorElement == null)
						{
							throw new BXUpdaterException("No error data in response");
						}
						throw new BXUpdaterException(string.Format("[{0}] {1} ", errorElement.GetAttribute("TYPE"), errorElement.InnerText));
					}
					else
					{
						using (FileStream updateStream = File.Open(downloadDestination, FileMode.Create, FileAccess.Write))
						{
							int bytesRead;
							byte[] buffer = new byte[downloadBlockSize];
							while ((bytesRead = responseStream.Read(buffer, 0, downloadBlockSize)) > 0)
							{
								updateStream.Write(buffer, 0, bytesRead);
							}
						}
					}
				}
			}

			return 1;
		}

		#endregion

		#region Package Validation
		/// <summary>
		/// Package layout after gzip: a run of items, each made of a 5-byte ASCII length field, a
		/// header of that many bytes reading "size|name|crc-hex", then size bytes of content. The
		/// stream is opened with leaveOpen, so the caller keeps ownership of it.
		/// </summary>
		private static void ValidatePackage(Stream stream, BXUpdaterDownloader context)
		{
			if (stream == null)
				throw new Exception();	// "No stream."

			int totalFilesSize = 0;
			int numFiles = 0;
			string itemDataDescription = null;

			using (BXUpdaterHelper.Crc32 hashAlgo = new BXUpdaterHelper.Crc32())
			{
				using (GZipStream gzipStream = new GZipStream(stream, CompressionMode.Decompress, true))
				{
					int bytesRead = 0;
					while (true)
					{
						byte[] itemLengthBuffer = new byte[5]; /* 4 byte int32 file length plus | character */
						int bytesInLengthBuffer = 0;
						int chunkRead;
						// Reads until the 5 bytes are filled, because a GZipStream read may return
						// fewer bytes than asked.
						while (bytesInLengthBuffer < 5 && (chunkRead = gzipStream.Read(itemLengthBuffer, bytesInLengthBuffer, 5 - bytesInLengthBuffer)) > 0)
							bytesInLengthBuffer += chunkRead;
						// Zero bytes at an item boundary is the normal end of the package; a
						// length field cut short fails to parse below.
						if (bytesInLengthBuffer == 0)    // normal end of stream
						{
							break;
						}
						bytesRead += bytesInLengthBuffer;
						string itemLengthBufferString;
						ASCIIEncoding enc = new ASCIIEncoding();
						itemLengthBufferString = enc.GetString(itemLengthBuffer);
						// Trim removes only surrounding whitespace, so "   42" parses as 42, while
						// any other padding fails with [01].
						itemLengthBufferString = itemLengthBufferString.Trim();

						int itemLength; /* length of file info and content */
						if (!int.TryParse(itemLengthBufferString, out itemLength))
						{
							throw new Exception("Bad file format [01]");
						}

						byte[] itemDataBuffer = new byte[itemLength];
						bytesInLengthBuffer = 0;
						while (bytesInLengthBuffer < itemLength && (chunkRead = gzipStream.Read(itemDataBuffer, bytesInLengthBuffer, itemLength - bytesInLengthBuffer)) > 0)
							bytesInLengthBuffer += chunkRead;
						if (bytesInLengthBuffer == 0 || bytesInLengthBuffer != itemLength)    // unexpected end of stream
						{
							throw new Exception("Bad file format [02]");
						}
						bytesRead += bytesInLengthBuffer;

						string itemData;
						ASCIIEncoding enc1 = new ASCIIEncoding();
						itemData = enc1.GetString(itemDataBuffer);

						// A header with fewer than three fields throws IndexOutOfRangeException,
						// not one of the format errors.
						string[] itemFields = itemData.Split('|');

						int itemFileSize; /* size of the file found in the item data */
						if (!int.TryParse(itemFields[0], out itemFileSize))
						{
							throw new Exception("Bad file format [03]");
						}

						string itemFileName; /* name of the file found in the item data */
						itemFileName = itemFields[1];
						if (string.IsNullOrEmpty(itemFileName))
						{
							throw new Exception("Bad file format [04]");
						}

						uint itemSourceCRC; /* crc value read from source */
						if (!uint.TryParse(itemFields[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out itemSourceCRC))
						{
							throw new Exception("Bad file format [04-1]");
						}

						// The description file itself is left out of the file count and total size
						// it is later compared with.
						bool isDataDescriptionFile = BXUpdaterDownloader.dataDescriptionFilename.Equals(itemFileName, StringComparison.InvariantCultureIgnoreCase);
						if (!isDataDescriptionFile)
						{
							totalFilesSize += itemFileSize;
							numFiles += 1;
						}

						// Zero-size items carry no content and skip the CRC check.
						if (itemFileSize > 0)
						{
							byte[] itemFileData = new byte[itemFileSize];
							bytesInLengthBuffer = 0;
							while (bytesInLengthBuffer < itemFileSize && (chunkRead = gzipStream.Read(itemFileData, bytesInLengthBuffer, itemFileSize - bytesInLengthBuffer)) > 0)
								bytesInLengthBuffer += chunkRead;
							if (bytesInLengthBuffer == 0 || bytesInLengthBuffer != itemFileSize)    // unexpected end of stream
							{
								throw new Exception("Bad file format [05]");
							}
							bytesRead += bytesInLengthBuffer;
							// The CRC is computed over the item's content alone and compared with
							// the value from its header.
							hashAlgo.ComputeHash(itemFileData);
							if (itemSourceCRC != hashAlgo.CrcValue)
							{
								throw new Exception("Bad file format [05-1]");
							}
							if (isDataDescriptionFile)
							{
								itemDataDescription = BXUpdaterHelper.GetStringFromByteArray(itemFileData, 0, itemFileData.Length, Encoding.UTF8);
							}
						}
					}
				}
			}

			// A package must contain a non-empty description file.
			if (string.IsNullOrEmpty(itemDataDescription))
			{
				throw new Exception("Bad file format [06]");
			}

			int numFilesInDescription, totalFileSizeInDescription;
			XPathNavigator nav = ValidateDataDescription(itemDataDescription, out numFilesInDescription, out totalFileSizeInDescription);
			// The description's entries are copied into the downloader before the count and size
			// checks, so they are filled even when those checks then fail.
			if (context != null)
				context.ReadDataDescription(nav);

			// If the description had no FILES node, both expected values are 0, so only a package
			// with no files besides the description passes.
			if (numFilesInDescription != numFiles)
			{
				throw new Exception("Bad file format [07]");
			}

			if (totalFileSizeInDescription != totalFilesSize)
			{
				throw new Exception("Bad file format [08]");
			}
		}

		/// <summary>
		/// Checks a package without filling any downloader's lists.
		/// </summary>
		public static void ValidatePackage(Stream stream)
		{
			ValidatePackage(stream, null);
		}
		#endregion
	}

	/// <summary>
	/// Result passed to the download-complete handler; this code sets UpdateSucceeded,
	/// FailureException and ErrorMessage but not NewVersions.
	/// </summary>
	public class BXDownloadCompleteEventArgs : EventArgs
	{

		private bool updateSucceeded;
		private Exception failureException;
		private string errorMessage;
		private Dictionary<string, BXUpdaterVersion> newVersions;

		public bool UpdateSucceeded
		{
			get
			{
				return this.updateSucceeded;
			}
			set
			{
				this.updateSucceeded = value;
			}
		}

		public Exception FailureException
		{
			get
			{
				return this.failureException;
			}

			set
			{
				this.failureException = value;
			}
		}

		public string ErrorMessage
		{
			get
			{
				return this.errorMessage;
			}

			set
			{
				this.errorMessage = value;
			}
		}

		public Dictionary<string, BXUpdaterVersion> NewVersions
		{
			get
			{
				return this.newVersions;
			}

			set
			{
				this.newVersions = value;
			}
		}

	}
	#endregion
}
