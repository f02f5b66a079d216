using System;
using System.IO;
using System.Xml.Serialization;

namespace SiteUpdater
{
	/// <summary>
	/// Состояние текущей операции обновлятора (_updater_manifest.config в каталоге обновлений).
	/// It is saved after every phase, so an operation cut short by a restart goes on from the
	/// phase it reached.
	/// </summary>
	[XmlRoot("BXUpdaterManifest")]
	public class BXUpdaterManifest
	{
		/// <summary>
		/// Тип и фаза текущей операции и ее рабочие пути.
		/// </summary>
		public class BXState
		{
			public BXUpdaterPhasesType Type = BXUpdaterPhasesType.Idle;
			public BXUpdaterPhases Phase = BXUpdaterPhases.Complete;
			public string DownloadSource = "";
			public string DownloadDestination = "";
			public int UpdateFailureCount;
			public bool UpdateFailureEncoutered;
		}

		private string path;
		private readonly object syncLock = new object();

		public BXState State = new BXState();

		/// <summary>
		/// Модули, выбранные для установки; null - все доступные.
		/// </summary>
		public BXUpdaterList<string> RequiredModules;

		/// <summary>
		/// Языки, выбранные для установки; null - все доступные.
		/// </summary>
		public BXUpdaterList<string> RequiredLanguages;

		/// <summary>
		/// Reads the manifest from path. A missing file gives a new idle manifest; a file that
		/// cannot be read throws.
		/// </summary>
		public static BXUpdaterManifest Load(string path)
		{
			BXUpdaterManifest manifest;
			if (File.Exists(path))
			{
				using (FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					manifest = (BXUpdaterManifest)BXUpdaterSerializerCache.GetSerializer(typeof(BXUpdaterManifest)).Deserialize(stream);
				}
			}
			else
			{
				manifest = new BXUpdaterManifest();
			}
			manifest.path = path;
			return manifest;
		}

		/// <summary>
		/// Saves the manifest over the file it was loaded from.
		/// </summary>
		public void Update()
		{
			lock (syncLock)
			{
				FileAttributes attr = BXUpdaterHelper.FileClearAttributes(path);
				using (FileStream stream = File.Create(path))
				{
					BXUpdaterSerializerCache.GetSerializer(typeof(BXUpdaterManifest)).Serialize(stream, this);
				}
				BXUpdaterHelper.FileSetAttributes(path, attr);
			}
		}
	}
}
