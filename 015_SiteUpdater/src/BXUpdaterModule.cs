using System.Collections.Generic;

namespace SiteUpdater
{
	/// <summary>
	/// Обновляемый модуль сайта.
	/// </summary>
	public class BXUpdaterModule
	{
		/// <summary>
		/// Информация о версии фреймворка, в которой должен присутствовать модуль с данным идентификатором.
		/// </summary>
		public class BXVersionControl
		{
			/// <summary>
			/// Идентификатор модуля.
			/// </summary>
			public string moduleId;

			/// <summary>
			/// Версия, в которой должен присутствовать модуль с данным идентификатором.
			/// </summary>
			public BXUpdaterVersion version;

			/// <summary>Создание копии объекта.</summary>
			/// <returns>Копия объекта.</returns>
			public BXVersionControl Clone()
			{
				// The version reference is shared with the original rather than cloned.
				return new BXVersionControl() { moduleId = moduleId, version = version };
			}
		}
		
		/// <summary>
		/// Информация о версии модуля и загружаемых в момент обновления элементах.
		/// </summary>
		public class BXVersion
		{
			/// <summary>
			/// Версия модуля.
			/// </summary>
			public BXUpdaterVersion version;

			/// <summary>
			/// Название версии модуля (commet).
			/// </summary>
			public string description;

			/// <summary>
			/// Список идентификаторов модулей и минимальных версий ядра, которых требует данная версия данного модуля.
			/// </summary>
			public BXUpdaterList<BXVersionControl> versionControl;

			/// <summary>
			/// Версия ядра, в которой появился модуль.
			/// </summary>
			public string frameworkControl;

			/// <summary>Создание копии объекта.</summary>
			/// <returns>Копия объекта.</returns>
			public BXVersion Clone()
			{
				BXVersion module = new BXVersion();
				// Version is assigned by reference, not cloned.
				module.version = version;
				module.description = description;
				if (versionControl != null)
				{
					// The copy gets its own list of cloned entries, so editing the clone's
					// requirements never touches the original; a null list stays null.
					module.versionControl = new BXUpdaterList<BXVersionControl>();;
					foreach (BXVersionControl bxModuleVersionControl in this.versionControl)
						module.versionControl.Add(bxModuleVersionControl.Clone());
				}
				module.frameworkControl = frameworkControl;
				return module;
			}
		}

		/// <summary>
		/// Идентификатор модуля.
		/// </summary>
		public string moduleId;

		/// <summary>
		/// Название модуля.
		/// </summary>
		public string name;

		/// <summary>
		/// Описание модуля.
		/// </summary>
		public string description;

		/// <summary>
		/// Версии модуля.
		/// </summary>
		public BXUpdaterSortedList<BXUpdaterVersion, BXVersion> versions;

		/// <summary>Создание копии объекта.</summary>
		/// <returns>Копия объекта.</returns>
		public BXUpdaterModule Clone()
		{
			BXUpdaterModule module = new BXUpdaterModule();
			module.moduleId = moduleId;
			module.name = name;
			module.description = description;
			// A null versions collection stays null in the copy instead of becoming empty.
			if (versions != null)
			{
				// Keys are reused as they are, while every version entry is cloned deeply, so the
				// copy can be changed without altering this module's versions.
				module.versions = new BXUpdaterSortedList<BXUpdaterVersion, BXVersion>();
				foreach (KeyValuePair<BXUpdaterVersion, BXVersion> bxModuleVersion in versions)
					module.versions.Add(bxModuleVersion.Key, bxModuleVersion.Value.Clone());
			}
			return module;
		}
	}
}
