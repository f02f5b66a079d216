using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Nordenex.DataLayer;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Modules
{
	/// <summary>
	/// <para>Фабрика модулей.</para>
	/// </summary>
	public class BXModuleFactory
	{
		#region Fields
		/// <summary>
		/// Guards the one-time creation of the shared factory in GetFactory.
		/// </summary>
		private static object syncLock = new Object();
		private static volatile BXModuleFactory factory;
		private List<Type> appDomainModules;
		private List<string> installedModules;
		/// <summary>
		/// Modules loaded so far, keyed by module id. Lookups ignore case, so "Main" and "main"
		/// share one entry.
		/// </summary>
		private Dictionary<string, BXModule> moduleDictionary;
		#endregion
		#region Constructors
		/// <summary>
		/// <para>Инициализирует новый экземпляр класса BXModuleFactory.</para>
		/// </summary>
		protected BXModuleFactory()
		{
			this.moduleDictionary = new Dictionary<string, BXModule>(StringComparer.InvariantCultureIgnoreCase);
		}
		#endregion
		#region Properties
		/// <summary>
		/// <para> Список модулей доступных из домена приложения.</para>
		/// </summary>
		internal List<Type> AppDomainModules
		{
			get { return this.appDomainModules; }
		}
		#endregion
		#region Methods
		/// <summary>
		/// <para>Получить экземпляр класса фабрики модулей.</para>
		/// </summary>
		/// <returns>
		/// <para>Экземпляр класса фабрики модулей.</para>
		/// </returns>
		public static BXModuleFactory GetFactory()
		{
			// Double-checked locking. The outer check avoids the lock once the factory exists. The
			// inner check stops a second thread that waited on the lock from creating another
			// factory.
			if (factory == null)
			{
				lock (syncLock)
				{
					if (factory == null)
					{
						// Init runs inside the lock before the factory is returned, so no caller
						// sees a factory whose lists are still null.
						BXModuleFactory newFactory = new BXModuleFactory();
						newFactory.Init();
						factory = newFactory;
					}
				}
			}
			return factory;
		}
		/// <summary>
		/// <para>Удалить модуль.</para>
		/// </summary>
		/// <param name="moduleID">
		/// <para>ID удаляемого модуля.</para>
		/// </param>
		internal void Remove(string moduleID)
		{
			lock (this.moduleDictionary)
			{
				this.moduleDictionary.Remove(moduleID);
				this.installedModules.RemoveAll(x => string.Equals(x, moduleID, StringComparison.InvariantCultureIgnoreCase));
			}
		}
		/// <summary>
		/// <para>Добавить модуль.</para>
		/// </summary>
		/// <param name="module">
		/// <para>Добавляемый модуль.</para>
		/// </param>
		internal void Add(BXModule module)
		{
			// Dictionary.Add throws on a duplicate id before the installed list changes. A
			// successful call records the module in both places and marks it installed.
			lock (this.moduleDictionary)
			{
				this.moduleDictionary.Add(module.ModuleId, module);
				this.installedModules.Add(module.ModuleId);
			}
			module.IsInstalled = true;
		}
		/// <summary>
		/// <para>Инициирует необходимые переменные.</para>
		/// </summary>
		internal void Init()
		{
			this.installedModules = new List<string>();
			// Every BXModule subclass found in the application domain. BXAssemblylessModule is
			// taken out below because it is built from a config file rather than found by type.
			this.appDomainModules = BXReflector.FindChildTypes(typeof(BXModule), true);
            this.appDomainModules.Remove(typeof(BXAssemblylessModule));

			// The installed set comes from the b_Modules table and is read once, during Init.
			using (BXSqlCommand command = new BXSqlCommand("SELECT ID FROM b_Modules"))
			using (BXSqlDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
			{
				while (reader.Read())
				{
					this.installedModules.Add(reader[0].ToString());
				}
			}
			// The listeners come from the installed modules, so they are gathered again.
			BXEventManager.ResetEventHandlers();
		}
		/// <summary>
		/// <para>Получить модуль по его идентификатору.</para>
		/// </summary>
		/// <param name="moduleId">
		/// <para>Идентификатор модуля.</para>
		/// </param>
		/// <returns>
		/// <para>Возвращает модуль с полным именем</para>
		/// </returns>
		public BXModule GetModule(string moduleId)
		{
			BXModule module;
			// Cached modules are returned first, so each id is created at most once while it stays
			// in the dictionary.
			lock (this.moduleDictionary)
			{
				if (this.moduleDictionary.TryGetValue(moduleId, out module))
				{
					return module;
				}
			}
            // Ids missing from b_Modules return null even if a matching type exists. The
            // comparison ignores case, like the dictionary.
            if (!this.installedModules.Exists( x => string.Equals(x, moduleId,StringComparison.InvariantCultureIgnoreCase)))
			{
				return null;
			}

			// Each candidate type is instantiated just to read its ModuleId, so finding a module
			// can create several throwaway objects.
			foreach (Type moduleType in this.appDomainModules)
			{
				module = (BXModule)BXReflector.CreateObject(moduleType);
				if (string.Equals(module.ModuleId, moduleId, StringComparison.InvariantCultureIgnoreCase))
				{
					module.IsInstalled = true;
					lock (this.moduleDictionary)
					{
						this.moduleDictionary[moduleId] = module;
					}
					return module;
				}
			}

            // Check assemblyless modules
            string configurationFilePath;

            // No type matched, so the module's own config file decides whether it can be built
            // without an assembly. For example, id "forum" maps to
            // ~/nordenex/modules/forum/module.config.
            configurationFilePath = BXPath.MapPath(string.Format("~/nordenex/modules/{0}/module.config", moduleId));

            BXModuleConfig moduleConfig =  new BXModuleConfig(configurationFilePath);

            if (moduleConfig.IsAssemblyless)
            {
                module = new BXAssemblylessModule(moduleConfig);
                module.IsInstalled = true;
                lock (this.moduleDictionary)
                {
                    this.moduleDictionary[moduleId] = module;
                }
                return module;
            }
            
            // Installed in the database but matched by neither a type nor an assemblyless config.
            return null;
		}
		/// <summary>
		/// <para>Получить все установленные модули в системе.</para>
		/// </summary>
		public Collection<BXModule> AllModules
		{
			get
			{
				Collection<BXModule> modules = new Collection<BXModule>();
				BXModule module;
				// Installed ids that fail to resolve are skipped, so the result can be shorter
				// than the installed list.
				foreach (string moduleId in this.installedModules)
				{
					module = this.GetModule(moduleId);
					if (module != null)
					{
						modules.Add(module);
					}
				}
				return modules;
			}
		}
		#endregion
	}
}
