/*
 * Installs a downloaded update of the update system itself as phases recorded in the shared
 * manifest, so that an interrupted install can resume. Start marks the manifest as UpdateUpdating,
 * runs RunThread on a separate thread and waits for it. RunThread walks from Complete through
 * UnPacking, Updating and Finalizing, saving the manifest after each step. UnPack extracts the
 * package's "updater" entries into a timestamped folder, Update moves them over the site root, and
 * FinalizeUpdate records the new version and clears the storage data and the folder. On success,
 * failure or abort, the finally block returns the manifest to Idle and Complete.
 */
using System;
using System.IO;
using System.Threading;

namespace SiteUpdater
{
	/// <summary>
	/// Устанавливает загруженное обновление самой системы обновлений. The package entries under
	/// "updater\" mirror the site root and are copied over it; then the new version is recorded
	/// and the update system data is dropped from the storage.
	/// </summary>
	public class BXUpdaterUpdateSystem
	{
		private const string UpdateSystemFolder = "updater";

		internal delegate void UpdateUpdateCompleteEventHandler(object sender, BXUpdateUpdateCompleteEventArgs e);

		internal event UpdateUpdateCompleteEventHandler OnUpdateUpdateComplete;

		private BXSiteUpdater updater;
		private Thread updaterThread;
		private BXUpdateUpdateCompleteEventArgs updateEventArgs;

		public BXUpdaterUpdateSystem(BXSiteUpdater updater)
		{
			this.updater = updater;
			this.updateEventArgs = new BXUpdateUpdateCompleteEventArgs();
		}

		public void Start()
		{
			updater.Log.AddMessage("BXUpdaterUpdateSystem.Start, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			// Only an idle updater, or one already in this operation and resumed after a restart,
			// goes on; during any other operation Start returns without doing anything.
			if (updater.manifest.State.Type != BXUpdaterPhasesType.Idle && updater.manifest.State.Type != BXUpdaterPhasesType.UpdateUpdating)
				return;

			updater.manifest.State.Type = BXUpdaterPhasesType.UpdateUpdating;
			updater.manifest.Update();

			// A thread that has finished can't be started again, so a new one is built; a live
			// thread is reused.
			if (updaterThread == null || !updaterThread.IsAlive)
				updaterThread = new Thread(new ThreadStart(this.RunThread));

			updaterThread.Name = "UpdateSystem Thread";

			if (!updaterThread.IsAlive)
			{
				updater.Log.AddMessage("BXUpdaterUpdateSystem.Start, Thread Starting");
				updaterThread.Start();
				// Join blocks Start until the whole install has finished, so the caller sees the
				// final manifest state.
				updaterThread.Join();
			}
		}

		public void Stop()
		{
			updater.Log.AddMessage("BXUpdaterUpdateSystem.Stop, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());
			if (updaterThread != null && updaterThread.IsAlive)
			{
				updaterThread.Abort();
				updaterThread = null;
			}
		}

		public void RunThread()
		{
			updater.Log.AddMessage("BXUpdaterUpdateSystem.RunThread, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString() + ", updater.manifest.State.Phase=" + updater.manifest.State.Phase.ToString());
			try
			{
				// Complete means a fresh start; a resumed run skips to its saved phase. Each block
				// sets the next phase, so one run goes through every remaining phase in order.
				if (updater.manifest.State.Phase == BXUpdaterPhases.Complete)
				{
					BXUpdaterVersion version;
					string storageFile;
					if (!updater.Storage.IsUpdateSystemUpdated(out version, out storageFile))
						throw new Exception("Нет загруженного обновления системы обновлений");

					updater.manifest.State.Phase = BXUpdaterPhases.UnPacking;
					updater.manifest.State.UpdateFailureCount = 0;
					updater.manifest.State.UpdateFailureEncoutered = false;
					updater.manifest.State.DownloadSource = storageFile;
					// ToBinary turns the current time into a long, so each extraction gets its own
					// all-digit folder name under UpdateDirectory.
					updater.manifest.State.DownloadDestination = Path.Combine(updater.UpdateDirectory, string.Format("{0}", DateTime.Now.ToBinary()));
					// Saved before unpacking, so a restart resumes with the same source file and
					// destination folder.
					updater.manifest.Update();
				}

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

				if (updater.manifest.State.Phase == BXUpdaterPhases.Finalizing)
				{
					FinalizeUpdate();
				}

				updateEventArgs.UpdateSucceeded = true;
				try
				{
					updater.Log.AddSuccess(BXUpdaterPhasesType.UpdateUpdating, updater.manifest.State.Phase, null, null);
				}
				catch
				{
				}
			}
			catch (ThreadAbortException)
			{
				// ResetAbort stops the abort from going past this catch. The finally block still
				// resets the manifest, and return skips the event and Stop.
				Thread.ResetAbort();
				return;
			}
			catch (Exception e)
			{
				updateEventArgs.FailureException = e;
				updateEventArgs.UpdateSucceeded = false;
				try
				{
					updater.Log.AddError(BXUpdaterPhasesType.UpdateUpdating, updater.manifest.State.Phase, e.ToString());
				}
				catch
				{
				}
			}
			finally
			{
				// Reset whatever the outcome, so the next operation starts from Idle.
				updater.manifest.State.Type = BXUpdaterPhasesType.Idle;
				updater.manifest.State.Phase = BXUpdaterPhases.Complete;
				updater.manifest.State.UpdateFailureCount = 0;
				updater.manifest.State.UpdateFailureEncoutered = false;
				updater.manifest.State.DownloadSource = "";
				updater.manifest.State.DownloadDestination = "";
				updater.manifest.Update();
			}

			if (OnUpdateUpdateComplete != null)
			{
				if (updateEventArgs.ErrorMessage == "")
					updateEventArgs.ErrorMessage = "Unknown Error";
				OnUpdateUpdateComplete(this, updateEventArgs);
			}

			Stop();
		}

		private void UnPack()
		{
			updater.Log.AddMessage("BXUpdaterUpdateSystem.UnPack, storageFile=" + updater.manifest.State.DownloadSource);
			using (FileStream stream = File.Open(Path.Combine(updater.UpdateDirectory, updater.manifest.State.DownloadSource), FileMode.Open))
			{
				// Only the "updater" entries of the "module" part of the storage file are
				// extracted into DownloadDestination.
				BXUpdaterModifier.ExtractUpdateFromStorage(stream, "module", UpdateSystemFolder, updater.manifest.State.DownloadDestination, null);
			}
		}

		private void Update()
		{
			string source = Path.Combine(updater.manifest.State.DownloadDestination, UpdateSystemFolder);
			updater.Log.AddMessage("BXUpdaterUpdateSystem.Update, BXUpdaterHelper.CopyDirectory(" + source + ", " + BXUpdaterModuleManager.RootPath + ", " + BXUpdaterHelper.BXCopyType.Recursive.ToString() + ", " + BXUpdaterHelper.BXCopyMode.MoveWithOverwrite.ToString() + ", null);");
			// The package mirrors the root layout, so a file at updater\x is moved to the root as
			// x, replacing any existing file there.
			BXUpdaterHelper.CopyDirectory(
				source,
				BXUpdaterModuleManager.RootPath,
				BXUpdaterHelper.BXCopyType.Recursive,
				BXUpdaterHelper.BXCopyMode.MoveWithOverwrite,
				null);
		}

		private void FinalizeUpdate()
		{
			updater.Log.AddMessage("BXUpdaterUpdateSystem.FinalizeUpdate, Thread.Name=" + Thread.CurrentThread.Name + ", Thread.ThreadState=" + Thread.CurrentThread.ThreadState.ToString());

			BXUpdaterVersion version;
			string storageFile;
			// If the storage no longer reports an update, the configured version is left
			// unchanged.
			if (updater.Storage.IsUpdateSystemUpdated(out version, out storageFile))
			{
				updater.Config.Version = version;
				updater.Config.Update();
			}

			updater.Storage.RemoveOldData(null, null, null, true);

			// The check lets a resumed Finalizing phase finish even when the folder was already
			// deleted before the restart.
			if (Directory.Exists(updater.manifest.State.DownloadDestination))
				Directory.Delete(updater.manifest.State.DownloadDestination, true);
		}
	}
}
