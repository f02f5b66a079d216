using System;
using System.Threading;

namespace SiteUpdater
{
	/// <summary>
	/// Опрашивалка: раз в PollInterval проверяет наличие обновлений на сервере и, если это
	/// разрешено настройкой DownloadOnDetection, сразу загружает найденные.
	/// </summary>
	public class BXUpdaterPoller
	{
		/// <summary>
		/// Время между опросами сервера.
		/// </summary>
		private static readonly TimeSpan PollInterval = TimeSpan.FromHours(1);

		private BXSiteUpdater updater;
		private Timer timer;
		private int polling;
		private readonly object syncLock = new object();

		public BXUpdaterPoller(BXSiteUpdater updater)
		{
			this.updater = updater;
		}

		/// <summary>
		/// Starts polling; the first poll comes one interval later. A running poller is left as it is.
		/// </summary>
		public void Start()
		{
			lock (syncLock)
			{
				if (timer == null)
					timer = new Timer(Poll, null, PollInterval, PollInterval);
			}
		}

		public void Stop()
		{
			lock (syncLock)
			{
				if (timer != null)
				{
					timer.Dispose();
					timer = null;
				}
			}
		}

		private void Poll(object state)
		{
			// A poll that is still running when the next one is due makes that one skip.
			if (Interlocked.CompareExchange(ref polling, 1, 0) != 0)
				return;

			try
			{
				if (updater.CheckForUpdates() && updater.Config.DownloadOnDetection)
					updater.DownloadUpdate();
			}
			catch (Exception e)
			{
				// CheckForUpdates has already logged server errors; the poller keeps going.
				updater.Log.AddMessage("BXUpdaterPoller.Poll, " + e.Message);
			}
			finally
			{
				polling = 0;
			}
		}
	}
}
