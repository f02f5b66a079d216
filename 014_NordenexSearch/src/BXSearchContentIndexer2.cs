using System;
using System.Collections.Generic;
using System.Web;
using System.Threading;
using System.IO;
using System.Data;
using System.Text;
using Nordenex.Modules;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.IO;
using Nordenex.UI;
using Nordenex.Services.Text;
using Nordenex.Services;

namespace Nordenex.Search
{
	/// <summary>
	/// Represents an indexer options.
	/// </summary>
	public class BXSearchIndexingOptions
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXSearchIndexingOptions"/> class.
		/// </summary>
		public BXSearchIndexingOptions()
		{
			// The host name is captured only when options are built during a web request, because
			// the worker thread has no HttpContext; otherwise HostName reads as an empty string.
			if (HttpContext.Current != null && HttpContext.Current.Request != null)
			{
				hostName = HttpContext.Current.Request.Url.Host;
			}
		}

		private List<string> sites;

		/// <summary>
		/// Gets the list of site IDs.
		/// </summary>
		/// <value>The list of site IDs to index.</value>
		public List<string> Sites
		{
			get
			{
				return sites ?? (sites = new List<string>());
			}
		}

		private List<BXSearchIndexerInfo> indexers;

		/// <summary>
		/// Gets the list of event indexer IDs.
		/// </summary>
		/// <value>The list of event indexer IDs to run.</value>
		public List<BXSearchIndexerInfo> Indexers
		{
			get
			{
				return indexers ?? (indexers = new List<BXSearchIndexerInfo>());
			}
		}

		private bool updateOnly;

		/// <summary>
		/// Gets or sets a value indicating whether indexer should work in a update search content mode.
		/// </summary>
		/// <value><c>true</c> to update search content; <c>false</c>, if search content should be rebuilt from scratch.</value>
		public bool UpdateOnly
		{
			get
			{
				return updateOnly;
			}
			set
			{
				updateOnly = value;
			}
		}

		private bool resumeOnRestart;

		/// <summary>
		/// Gets or sets a value indicating whether indexer should automatically continue to work on application restart.
		/// </summary>
		/// <value><c>true</c> to automatically continue work after application domain is unloaded.</value>
		public bool ResumeOnRestart
		{
			get
			{
				return resumeOnRestart;
			}
			set
			{
				resumeOnRestart = value;
			}
		}

		private string hostName;

		/// <summary>
		/// Gets or sets the name of current host.
		/// </summary>
		/// <value>The host name.</value>
		public string HostName
		{
			get
			{
				return hostName ?? "";
			}
			set
			{
				hostName = value;
			}
		}


		internal bool NoSites
		{
			get
			{
				return sites == null || sites.Count == 0;
			}
		}

		internal bool NoIndexers
		{
			get
			{
				return indexers == null || indexers.Count == 0;
			}
		}

		internal bool ShouldTruncate
		{
			get
			{
				// The whole index is truncated only on a full rebuild with no site and no indexer
				// limits; any limit clears just part of it.
				return !UpdateOnly && NoSites && NoIndexers;
			}
		}

		internal IEnumerable<string> GetSitesToClear()
		{
			// Returns null when nothing should be cleared: in update mode, or when specific
			// indexers were chosen. Otherwise it returns the site list, which may be empty.
			if (UpdateOnly || !NoIndexers)
			{
				return null;
			}
			return Sites;
		}
	}


	/// <summary>
	/// Computes and updates the index of search content.
	/// </summary>
	[BXMessageReceiverAttribute]
	public static class BXSearchContentIndexer2
	{
		#region Public API
		/// <summary>
		/// Ensures that indexing is stopped.
		/// </summary>
		/// <param name="wait">
		/// 	<see langword="true"/> to wait until background work stopped;
		/// 	<see langword="false"/> to stop indexing in background.
		/// </param>
		public static void Stop(bool wait)
		{
			lock (threadSync)
			{
				if (worker == null)
				{
					return;
				}
				try
				{
					stopCommand = true;
					// stopping thread
					worker.Abort();
					if (wait)
					{
						worker.Join(TimeSpan.FromSeconds(5));
					}
				}
				catch (ThreadStateException)
				{
				}
			}
		}

		private static bool stopCommand = false;

		/// <summary>
		/// Reads the current state of indexers.
		/// </summary>
		/// <param name="sink">A destination for retrieved state.</param>
		/// <returns>
		/// 	<see langword="true"/> indexation is currently running;
		/// 	<see langword="false"/>otherwise.
		/// </returns>
		public static bool ReadState(List<BXSearchIndexerStatus> sink)
		{
			var isRunning = IsRunning;
			if (sink == null)
			{
				return isRunning;
			}
			var indexerIds = new BXParamsBag<object>();
			var progressByIndexerId = new Dictionary<string, double?>();
			// A running worker is read from memory under stateSync; otherwise the last stored
			// state file is read, which may hold an interrupted run.
			if (isRunning)
			{
				// reading state from module
				lock (stateSync)
				{
					foreach (var kv in indexerStatus)
					{
						indexerIds[kv.Key] = kv.Value.Status;
						progressByIndexerId[kv.Key] = kv.Value.Progress;
					}
				}
			}
			else
			{
				// reading state from file
				IndexingState file = IndexingState.Recover();
				if (file != null && file.State != null)
				{
					var indexers = file.State.Get<BXParamsBag<object>>("state");
					if (indexers != null)
					{
						foreach (var kv in indexers)
						{
							new BXSearchIndexerStatus(kv.Key);
							var status = kv.Value as BXParamsBag<object>;
							indexerIds[kv.Key] = (status != null) ? status.Get("status") : null;
							double? progress = null;
							object value;
							// A progress value that cannot be converted to a number is left as
							// null rather than failing the whole read.
							if (status != null && status.TryGetValue("progress", out value) && value != null)
							{
								try
								{
									progress = Convert.ToDouble(value);
								}
								catch
								{ }
							}
							progressByIndexerId[kv.Key] = progress;
						}
					}
				}
			}
			// asking indexer to translate statuses into human-readable strings
			var request = new BXCommand("Nordenex.Search.DescribeIndexers")
				.AddP("status", indexerIds);
			var result = request.Send();
			foreach (var key in indexerIds.Keys)
			{
				BXParamsBag<object> htmlStatus = null;
				BXCommandResult r;
				// Indexers that give no usable description are reported as not started.
				if (result.CommandResultDictionary.TryGetValue(key, out r) && r != null && r.CommandResult == BXCommandResultType.Ok)
				{
					htmlStatus = r.Result as BXParamsBag<object>;
				}

				var info = new BXSearchIndexerStatus(key);
				if (htmlStatus != null)
				{
					info.htmlMessage = htmlStatus.GetString("htmlMessage");
				}
				else
				{
					// not started
					info.htmlMessage = BXSearchModule.GetMessage("Status.NotStarted");
				}
				double? progress;
				progressByIndexerId.TryGetValue(key, out progress);
				info.progress = progress;
				sink.Add(info);
			}
			return isRunning;
		}
		#endregion

		#region Thread manipulation
		/// <summary>
		/// Gets a value indicating whether this indexer is currently running.
		/// </summary>
		/// <value><c>true</c> if indexer is currently performing work; otherwise, <c>false</c>.</value>
		public static bool IsRunning
		{
			get
			{
				bool result;
				lock (threadSync)
				{
					// A worker counts as running only while its state has no bits other than
					// Background and WaitSleepJoin; Unstarted, Stopped, Aborted or AbortRequested
					// all make this false.
					result =
						worker != null &&
						(worker.ThreadState & ~(ThreadState.Background | ThreadState.WaitSleepJoin)) == 0;
				}
				return result;
			}
		}

		/// <summary>
		/// This is actual indexer.
		/// </summary>
		/// <param name="parameters">Indexing options to start from scratch, or null to continue from the saved state.</param>
		static void Process(object parameters)
		{
			stopCommand = false;
			try
			{
				var stemCache = new Dictionary<string, BXParamsBag<string>>();
				var options = (BXSearchIndexingOptions)parameters;
				// Fresh options overwrite any saved state; null options resume from the state
				// file, and with no readable file there is nothing to do.
				var file = (options != null) ? IndexingState.StartNew(options) : IndexingState.Recover();
				// checking if we can skip this step
				lock (stateSync)
				{
					// On resume the in-memory status is seeded from the file so ReadState reports
					// progress before the first callback arrives.
					if (options == null && file != null)
					{
						var states = file.State.Get<BXParamsBag<object>>("state");
						if (states != null)
						{
							indexerStatus.Clear();
							foreach (var indexer in states.Keys)
							{
								UpdateIndexersState(indexer, file.State);
							}
						}
					}
				}
				var shouldCleanup = false;
				try
				{
					if (file == null)
					{
						// no state file to continue or start from scratch
						shouldCleanup = true;
						return;
					}
					var cmd = new BXCommand("Nordenex.Search.RunIndexers");
					// The whole saved state, including the per-indexer "state" bag, becomes the
					// command parameters, so indexers write their progress back into the same bag
					// that is later stored.
					cmd.Parameters.Assign(file.State); // pull command params from pointer file
					cmd.Parameters.Add("stemCache", stemCache);
					if (options != null)
					{
						if (options.ShouldTruncate)
						{
							BXSearchContentManager.DeleteAll(null);
						}
						else
						{
							// When the sites could not be cleared here, the indexers are asked to
							// clear them through the "shouldClear" parameter.
							if (!BXSearchContentManager.ClearSites(options.GetSitesToClear(), null))
							{
								cmd.Parameters.Add("shouldClear", true);
							}
						}
					}
					// Called by indexers as they progress; args[0] must be the indexer id, and
					// other calls are ignored.
					cmd.CallbackFunction = delegate(object[] args)
					{
						string indexerId;
						if (args == null || args.Length < 1 || string.IsNullOrEmpty(indexerId = args[0] as string))
						{
							return null;
						}
						UpdateIndexersState(indexerId, cmd.Parameters);
						return null;
					};
					cmd.Send();
					// cleaning up or saving state
					bool retry = false;
					// Work counts as complete only when every indexer entry has "finished" set;
					// any unfinished entry keeps the state file so the job can be continued later.
					foreach (BXParamsBag<object> indexerState in (cmd.Parameters["state"] as BXParamsBag<object>).Values)
					{
						if (!indexerState.GetBool("finished"))
						{
							retry = true;
							break;
						}
					}
					shouldCleanup = !retry;
				}
				catch (ThreadAbortException)
				{
					throw;
				}
				catch (Exception e)
				{
					// let's not crash
					BXLogService.LogAll(e, 0, BXLogMessageType.Warning, "BXSearchContentIndexer.Process");
				}
				finally
				{
					// Live status is dropped in every outcome, so ReadState falls back to the
					// state file once the thread ends.
					lock (stateSync)
					{
						indexerStatus.Clear();
					}
					stemCache.Clear();
					stemCache = null;
					// if we are done, clear the state. otherwise, update it.
					if (shouldCleanup)
					{
						IndexingState.Clear();
					}
					else
					{
						// pass stopCommand state
						file.State["stopCommand"] = stopCommand;
						file.Store();
					}
					stopCommand = false;
				}
			}
			catch (ThreadAbortException)
			{
				// Thread.AbortThread will resurface
			}
			catch (Exception e)
			{
				BXLogService.LogAll(new BXLogMessage(e, 0, BXLogMessageType.Error, "BXSearchContentIndexer.Process"));
				// let's not crash
			}
		}
		#endregion

		#region Shared state implementation
		private static object threadSync = new object();
		private static object stateSync = new object();

		private class IndexerStatus
		{
			public object Status;
			public double? Progress;

			public BXParamsBag<object> BuildParamsBag()
			{
				var result = new BXParamsBag<object>();
				result["status"] = Status;
				if (Progress.HasValue)
				{
					result["progress"] = Progress.Value;
				}
				return result;
			}
		}

		private static BXParamsBag<IndexerStatus> indexerStatus = new BXParamsBag<IndexerStatus>();

		/// <summary>
		/// Copies one indexer's status and progress out of the shared parameter bag; nothing
		/// changes when the bag has no "state" entry.
		/// </summary>
		private static void UpdateIndexersState(string indexerId, BXParamsBag<object> p)
		{
			var states = p.Get<BXParamsBag<object>>("state");
			if (states == null)
			{
				return;
			}
			var status = states.Get<BXParamsBag<object>>(indexerId);
			lock (stateSync)
			{
				IndexerStatus stat;
				if (!indexerStatus.TryGetValue(indexerId, out stat))
				{
					indexerStatus[indexerId] = stat = new IndexerStatus();
				}
				stat.Status = (status != null) ? status.Get("status") : null;
				stat.Progress = null;
				object value;
				if (status != null && status.TryGetValue("progress", out value) && value != null)
				{
					try
					{
						stat.Progress = Convert.ToDouble(value);
					}
					catch
					{ }
				}
			}
		}
		#endregion

		static void FillIndexerStatus(BXSearchIndexerStatus info, BXParamsBag<object> state)
		{

			if (state == null)
			{
				info.state = BXSearchIndexerState.Unstarted;
			}
			else if (state.GetBool("finished"))
			{
				info.state = BXSearchIndexerState.Finished;
			}
			else if (state.GetBool("started"))
			{
				info.state = BXSearchIndexerState.Started;
			}
			info.progress = null;
			object value;
			if (state != null && state.TryGetValue("progress", out value))
			{
				try
				{
					info.progress = Convert.ToDouble(value);
				}
				catch {}
			}
			if (state != null)
			{
				info.htmlMessage = state.GetString("htmlMessage");
			}
		}

		static void PrepareWorker()
		{
			// A Thread object cannot be started twice, so a new one is created once the old thread
			// has stopped or aborted; a thread that is still alive is reused, and starting it
			// again throws ThreadStateException, which the callers catch.
			if (worker == null || (worker.ThreadState & (ThreadState.Stopped | ThreadState.Aborted)) != 0)
			{
				// our thread refuses to die - renewing it
				worker = new Thread(Process);
				worker.Name = "BXSearchContentIndexer2";
				worker.IsBackground = true;
				worker.Priority = ThreadPriority.Lowest;
			}
		}

		/// <summary>
		/// Launches the indexer in a background thread with specified parameters.
		/// </summary>
		/// <param name="options">An options structure to provide the worker.</param>
		public static void Launch(BXSearchIndexingOptions options)
		{
			lock (threadSync)
			{
				PrepareWorker();
				try
				{
					// run the _indexer
					worker.Start(options);
				}
				catch (ThreadStateException)
				{
					// oops did I just race it? spawning it again should help
				}
			}
		}

		/// <summary>
		/// Continues indexation that was possibly interrupted.
		/// </summary>
		public static void Continue()
		{
			lock (threadSync)
			{
				PrepareWorker();
				try
				{
					// run the _indexer
					worker.Start(null);
				}
				catch (ThreadStateException)
				{
					// oops did I just race it? spawning it again should help
				}
			}
		}

		static Thread worker;

		class IndexingState
		{
			private static readonly object fileLock = new object();
			private static string path = null;
			private static string Path
			{
				get
				{
					// The path is resolved once and cached for the lifetime of the application
					// domain.
					return path ?? (path = BXPath.MapPath("~/nordenex/modules/Search/state2.temp"));
				}
			}
			
			private BXParamsBag<object> state;

			private IndexingState()
			{
				state = new BXParamsBag<object>();
			}
			
			private IndexingState(BXParamsBag<object> state)
			{
				if (state == null)
				{
					throw new ArgumentNullException("state");
				}
				this.state = state;
			}

			public void Store()
			{
				lock (fileLock)
				{
					File.WriteAllText(Path,
						state.ToString(),
						Encoding.UTF8);
				}
			}

			public BXParamsBag<object> State
			{
				get
				{
					return state;
				}
			}


			public static IndexingState Recover()
			{
				BXParamsBag<object> state = null;
				lock (fileLock)
				{
					if (File.Exists(Path))
					{
						try
						{
							// trying to recover the state
							state = BXParamsBag<object>.FromString(File.ReadAllText(Path, Encoding.UTF8));
						}
						catch
						{
							// broken state
						}
					}
				}
				if (state == null)
				{
					// no state file - nothing to continue
					return null;
				}
				return new IndexingState(state);
			}

			public static IndexingState StartNew(BXSearchIndexingOptions options)
			{
				if (options == null)
				{
					throw new ArgumentNullException("options");
				}
				// Any earlier state file is deleted first so a new run never mixes with the
				// leftovers of an old one.
				Clear();
				var result = new IndexingState();
				result.state.Add("hostName", options.HostName);
				result.state.Add("updateOnly", options.UpdateOnly);
				result.state.Add("resumeOnRestart", options.ResumeOnRestart);
				if (options.UpdateOnly)
				{
					// add update session id
					int updateSessionId = (int)DateTime.Now.Ticks;
					if (updateSessionId == 0)
					{
						updateSessionId++;
					}
					result.state.Add("updateSessionId", updateSessionId);
				}
				var indexerStates = new BXParamsBag<object>();
				result.state.Add("state", indexerStates);
				if (!options.NoSites)
				{
					result.state.Add("sites", options.Sites.ToArray());
				}
				if (!options.NoIndexers)
				{
					var indexerList = new List<string>();
					foreach (var indexer in options.Indexers)
					{
						// Indexers with an empty id are skipped and get no state entry.
						if (!string.IsNullOrEmpty(indexer.Id))
						{
							indexerList.Add(indexer.Id);
							var indState = new BXParamsBag<object>();
							indexerStates[indexer.Id] = indState;
							indState["options"] = indexer.Options;
						}
					}
					result.state.Add("indexers", indexerList.ToArray());
				}
				return result;
			}

			public static void Clear()
			{
				lock (fileLock)
				{
					try
					{
						if (File.Exists(Path))
						{
							// Attributes are reset first because File.Delete fails on a read-only
							// file; failures are swallowed.
							File.SetAttributes(Path, FileAttributes.Normal);
							File.Delete(Path);
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Called on application start to resume all interrupted processes.
		/// </summary>
		/// <param name="cmd">A command should be passed.</param>
		[BXEventListener("Nordenex.Modules.BXSystemEvents.ApplicationStart")]
		public static void OnApplicationStart(BXCommand cmd)
		{
			try
			{
				var file = IndexingState.Recover();
				if (file != null)
				{
					// Resumes only runs started with ResumeOnRestart that were not stopped
					// explicitly.
					if (file.State.GetBool("resumeOnRestart") && !file.State.GetBool("stopCommand"))
					{
						// resume all settings
						Continue();
					}
				}
			}
			catch
			{
			}
		}
	}
}
