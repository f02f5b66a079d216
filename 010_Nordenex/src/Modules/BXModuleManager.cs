/*
 * Installs, removes and looks up site modules, each kept in a folder under ~/nordenex/modules with
 * a module.config and optional install/bin files. Lookups of installed modules go through the
 * shared BXModuleFactory, while AllModules and CheckBeforeUninstall scan every module.config on
 * disk. Install runs the installer's own step, copies the module assemblies into ~/bin, edits
 * web.config when asked, and adds a row to b_Modules. On any failure it calls Uninstall with only
 * the optional steps it had reached. The public registration paths call the factory's Remove, Init
 * or both after changing b_Modules.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Nordenex.IO;
using Nordenex.Main;
using Nordenex.Services;

namespace Nordenex.Modules
{
	using System.Data.SqlClient;
	using System.Configuration;
	using System.Web.Hosting;
	using System.Web.Configuration;
	using System.Web;

	/// <summary>
	/// Класс-фабрика объектов модуля. Содержит мемберы, которые могут использоваться для манипулирования состоянием и получения информации об установленных и неустановленных модулях.
	/// </summary>
	public static class BXModuleManager
	{
		/// <summary>
		/// Свойство возвращает коллекцию всех установленных на текущем сайте модулей.
		/// </summary>
		public static Collection<BXModule> InstalledModules
		{
			get
			{
				// Reads the factory singleton's list, so the result reflects the factory's state
				// rather than a scan of the module folders.
				return BXModuleFactory.GetFactory().AllModules;
			}
		}

		/// <summary>
		/// Свойство возвращает коллекцию информации о всех установленных и неустановленных модулях.
		/// </summary>
		public static Collection<BXModuleConfig> AllModules
		{
			get
			{
				Collection<BXModuleConfig> moduleCollection = new Collection<BXModuleConfig>();
				// SearchOption.AllDirectories finds module.config at any depth under the modules
				// folder, so a config nested deeper than the module's own folder is picked up as
				// well.
				string[] configFiles = Directory.GetFiles(BXPath.MapPath("~/nordenex/modules"), "module.config", SearchOption.AllDirectories);
				foreach (string fileName in configFiles)
				{
					BXModuleConfig info = new BXModuleConfig(fileName);
					// Configs that fail to load are skipped, so a broken module.config makes that
					// module invisible here instead of raising an error.
					if (info.Loaded)
					{
						// Installed is not read from the config but filled in by asking the
						// factory for a module with this id.
						info.Installed = (BXModuleFactory.GetFactory().GetModule(info.ModuleId) != null);
						moduleCollection.Add(info);
					}
				}
				return moduleCollection;
			}
		}

		/// <summary>
		/// Метод возвращает модуль с указанным id, если модуль установлен.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля.</param>
		/// <returns>Объект типа BXModule или null</returns>
		public static BXModule GetModule(string moduleId)
		{
			BXModuleFactory factory = BXModuleFactory.GetFactory();
			return factory.GetModule(moduleId);
		}

		/// <summary>
		/// Метод возвращает модуль с указанным Id из установленных и неустановленных.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля.</param>
		/// <returns>Объект типа BXModule. Если параметры модуля не удалось загрузить из файла module.config, то будет возвращен объект BXModule.</returns>
		public static BXModule LoadModule(string moduleId)
		{
			// An installed module is returned as the factory already holds it; only an uninstalled
			// one is built from disk below.
			BXModule module = BXModuleFactory.GetFactory().GetModule(moduleId);
			if (module != null)
				return module;

			// The folder check comes first, so a missing module gives DirectoryNotFoundException
			// rather than a config that fails to load.
			DirectoryInfo moduleDir = new DirectoryInfo(BXPath.MapPath(string.Format("~/nordenex/modules/{0}/", moduleId)));
			if (!moduleDir.Exists)
				throw new DirectoryNotFoundException(string.Format("/nordenex/modules/{0}/", moduleId));

			BXModuleConfig moduleInfo;
			// Any unmet dependency stops loading: the ValidationError texts are joined with <br />
			// after each, e.g. two failures "A" and "B" give "A<br />B<br />", and thrown as one
			// InvalidOperationException message.
			Collection<BXModuleDependency> uninstalledDependencies = CheckBeforeInstall(moduleId, out moduleInfo);
			if (uninstalledDependencies != null && uninstalledDependencies.Count > 0)
			{
				StringBuilder messages = new StringBuilder();
				foreach (BXModuleDependency depend in uninstalledDependencies)
				{
					messages.Append(depend.ValidationError);
					messages.Append("<br />");
				}
				throw new InvalidOperationException(messages.ToString());
			}

			// Assemblyless modules are wrapped from the config alone, with no DLL lookup.
			if (moduleInfo.IsAssemblyless)
			{
				return new BXAssemblylessModule(moduleInfo);
			}

			// The DLL path uses ModuleAssembly, not moduleId: for moduleId "forum" and
			// ModuleAssembly "Forum.Core" it is ...\modules\forum\install\bin\Forum.Core.dll.
			string fileName = Path.Combine(moduleDir.FullName, string.Format(@"install\bin\{0}.dll", moduleInfo.ModuleAssembly));
			FileInfo infoAssembly = new FileInfo(fileName);
			if (!infoAssembly.Exists)
				throw new FileNotFoundException(fileName);

			return LoadModuleFrom(infoAssembly.FullName);
		}

		/// <summary>
		/// Метод возвращает список модулей, которые необходимы для установки модуля с указанным id.
		/// </summary>
		/// <param name="moduleId">Уникальный id на который выполняется проверка.</param>
		/// <returns>Коллекция невыполненных зависимостей</returns>
		public static Collection<BXModuleDependency> CheckBeforeInstall(string moduleId)
		{
			// Discards the loaded config and keeps only the unmet dependencies.
			BXModuleConfig moduleInfo;
			return CheckBeforeInstall(moduleId, out moduleInfo);
		}
		/// <summary>
		/// Проверка зависимостей для установки модуля с указанным id.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля на который выполняется проверка.</param>
		/// <param name="config">Параметры модуля из файла module.config.</param>
		/// <returns>Параметры, от которых зависит модуль.</returns>
		private static Collection<BXModuleDependency> CheckBeforeInstall(string moduleId, out BXModuleConfig config)
		{
			// When module.config cannot be loaded the returned collection is empty, which callers
			// cannot tell apart from a module whose dependencies are all met.
			string dir = BXPath.MapPath(string.Format("~/nordenex/modules/{0}/module.config", moduleId));
			config = new BXModuleConfig(dir);
			Collection<BXModuleDependency> uninstalledDependencies = new Collection<BXModuleDependency>();
			if (config.Loaded)
			{
				foreach (BXModuleDependency depend in config.Dependencies)
				{
					if (!depend.Validate())
						uninstalledDependencies.Add(depend);
				}
			}
			return uninstalledDependencies;
		}

		/// <summary>
		/// Определяется список установленных модулей, которые зависят от указанного модуля.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля.</param>
		/// <returns>Список зависимостей.</returns>
		public static Collection<BXModuleDependency> CheckBeforeUninstall(string moduleId)
		{
			// Scans every module.config, including those of uninstalled modules; a dependent only
			// counts when IsModuleInstalled reports its own module as installed.
			string[] configFiles = Directory.GetFiles(BXPath.MapPath("~/nordenex/modules"), "module.config", SearchOption.AllDirectories);
			Collection<BXModuleDependency> dependencies = new Collection<BXModuleDependency>();
			foreach (string file in configFiles)
			{
				BXModuleConfig info = new BXModuleConfig(file);
				if (info.Loaded)
				{
					foreach (BXModuleDependency dependency in info.Dependencies)
					{
						// Only version dependencies carry a ModuleId to match; other dependency
						// kinds are ignored. The match ignores case, so "Forum" and "forum" name
						// the same module.
						BXModuleVersionDependency d = dependency as BXModuleVersionDependency;
						if (d != null && string.Equals(d.ModuleId, moduleId, StringComparison.OrdinalIgnoreCase) && IsModuleInstalled(info.ModuleId))
						{
							// ValidationError is overwritten on the dependency object itself, with
							// a localized message naming the dependent module first and the module
							// being removed second.
							d.ValidationError = string.Format(BXMain.GetModuleMessage("Modules", "Error.ModuleIsDedendentOnModule"), GetModuleName(info.ModuleId), GetModuleName(moduleId));
							dependencies.Add(d);
						}
					}
				}
			}
			return dependencies;
		}

		#region Module actions
		internal static BXModule LoadModuleFrom(string assemblyFile)
		{
			var assembly = Assembly.LoadFrom(assemblyFile);
			Type[] assemblyTypes = null;
			try
			{
				assemblyTypes = assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				// When some types fail to load, e.Types still lists the ones that loaded, with
				// null entries in place of the failed ones; the null check in the loop skips
				// those.
				assemblyTypes = e.Types;
			}
			if (assemblyTypes == null)
				return null;

			BXModule module = null;
			Type baseModuleType = typeof(BXModule);
			// The first class assignable to BXModule wins, and the loop stops there even if
			// creating an instance of it failed.
			foreach (Type classType in assemblyTypes)
			{
				if (classType != null && classType.IsClass)
				{
					// baseModuleType is typeof(BXModule) and so never null, which leaves
					// IsAssignableFrom as the only test.
					bool baseFinded = (baseModuleType == null);
					if (!baseFinded)
						baseFinded = baseModuleType.IsAssignableFrom(classType);
					if (baseFinded)
					{
						try
						{
							// The false argument allows only a public parameterless constructor; a
							// MethodAccessException leaves module null, which turns into the
							// TypeLoadException below.
							module = (BXModule)Activator.CreateInstance(classType, false);
						}
						catch (MethodAccessException)
						{
						}
						break;
					}
				}
			}
			if (module == null)
				throw new TypeLoadException("BXModule not found in " + assemblyFile);
			return module;
		}

		/// <summary>
		/// Инсталлирует модуль в рамках текущего сайта.
		/// </summary>
		/// <param name="installer">Объект-инсталлятор модуля.</param>
		/// <param name="options">Параметры установки модуля.</param>
		public static void Install(BXModuleInstaller installer, BXModuleInstallOptions options)
		{
			if (installer == null)
				throw new ArgumentNullException("installer");

            // installerOptions records which optional steps have actually run, so a failure rolls
            // back only those; it starts at None and ForceInstall may add flags through the ref
            // parameter.
            BXModuleInstallOptions installerOptions = BXModuleInstallOptions.None;
            try
			{
				installer.InstallerInfo.AddStart("Start installation");
                //Установка (определение моделей данных модуля)
                installer.ForceInstall(options, ref installerOptions);

				installer.InstallerInfo.AddEnd("Finish installation");
				installer.InstallerInfo.AddStart("Start copy dll");
				
                //Установка бибилиотек
                InstallModuleDll(installer.ModuleId);
				installer.InstallerInfo.AddEnd("Finish copy dll");

                installer.InstallerInfo.AddStart("Start modifying configuration");
                
                //Настройка конфигураций приложения
                if ((options & BXModuleInstallOptions.AppConfiguration) != 0)
                {
                    // The flag is set before web.config is touched, so a failure while loading,
                    // editing or saving it still makes the rollback undo the configuration.
                    installerOptions |= BXModuleInstallOptions.AppConfiguration;
                    string configPath = HostingEnvironment.MapPath("~/web.config");
                    XmlDocument config = new XmlDocument();
                    config.Load(configPath);
                    // web.config is written back only when the installer reports a change.
                    if (installer.InstallAppConfiguration(config))
                    {
                        config.Save(configPath);
                    }
                }
                else
                {
                    installer.InstallerInfo.AddInfo("Configuration modification not required");
                }
                installer.InstallerInfo.AddEnd("Finish modifying configuration");
				
                // Registration in b_Modules is the last step, so a row is added only after the
                // installer step, the DLL copy and the configuration edit have all succeeded.
                installer.InstallerInfo.AddStart("Start module registration");
				
                //Регистрация модуля в таблице b_Modules
                RegisterModule(installer.ModuleId);
				installer.InstallerInfo.AddEnd("Finish module registration");
            }
            catch (Exception installException)
            {
                installer.InstallerInfo.AddFailure(installException);
                // Rollback failures are swallowed so the caller sees the original install
                // exception, which is thrown again after it has been logged on the installer.
                try
                {
                    Uninstall(installer, installerOptions);
                }
                catch
                { 
                }    
                throw installException;
            }

			// Runs only after the whole install succeeded; on failure the exception leaves the
			// method before this line.
			BXModuleFactory.GetFactory().Init();
		}

		/// <summary>
		/// Деинсталлирует установленный модуль в рамках текущего сайта.
		/// </summary>
		/// <param name="installer">Объект-инсталлятор модуля.</param>
		/// <param name="options">Параметры удаления модуля.</param>
		public static void Uninstall(BXModuleInstaller installer, BXModuleInstallOptions options)
		{
			if (installer == null)
				throw new ArgumentNullException("installer");

			try
			{
				// Unregistration runs first and the factory is reinitialized right after, before
				// the configuration, DLLs and installer data are removed.
				installer.InstallerInfo.AddStart("Start module unregistration");
				UnregisterModule(installer.ModuleId);
				installer.InstallerInfo.AddEnd("Finish module unregistration");

				BXModuleFactory.GetFactory().Init();

				//Настройка конфигураций приложения
				if ((options & BXModuleInstallOptions.AppConfiguration) != 0)
				{
					installer.InstallerInfo.AddStart("Start uninstall of app configuration");

					// Same load, edit and save-on-change pattern as Install, driven by
					// UninstallAppConfiguration.
					string configPath = HostingEnvironment.MapPath("~/web.config");
					XmlDocument config = new XmlDocument();
					config.Load(configPath);
					if (installer.UninstallAppConfiguration(config))
					{
						config.Save(configPath);
					}

					installer.InstallerInfo.AddEnd("Finish uninstall of app configuration");
				}

				// Files are removed before ForceUninstall runs the installer's own removal step.
				installer.InstallerInfo.AddStart("Start delete dll");
				UninstallModuleDll(installer.ModuleId);
				installer.InstallerInfo.AddStart("Finish delete dll");

				installer.InstallerInfo.AddStart("Start uninstallation");
				installer.ForceUninstall(options);
				installer.InstallerInfo.AddEnd("Finish uninstallation");
			}
			catch (Exception e)
			{
				// Each failure is logged on the installer and rethrown; steps already done before
				// the failure are not restored.
				installer.InstallerInfo.AddFailure(e);
				throw;
			}
		}

		internal static void InstallModuleDll(string moduleId)
		{
			string appBinPath = BXPath.MapPath("~/bin");
			// Returns without copying anything when the module has no install/bin folder.
			DirectoryInfo moduleDir = new DirectoryInfo(BXPath.MapPath(string.Format("~/nordenex/modules/{0}/install/bin/", moduleId)));
			if (!moduleDir.Exists)
				return;
			List<FileInfo> moduleFiles = new List<FileInfo>();
			bool isAssemblyless = false;
			// Defaults to moduleId and is replaced by ModuleAssembly when the config names one.
			string moduleAssemblyName = moduleId;
			string configFileName = BXPath.MapPath(string.Format("~/nordenex/modules/{0}/module.config", moduleId));
			// Without a module.config nothing is collected, so no files are copied even if
			// install/bin exists.
			if (File.Exists(configFileName))
			{
				var config = new BXModuleConfig(configFileName);
				foreach (var lib in config.PrivateLibraries)
				{
					// Each private library matches every file sharing its base name, e.g. "Foo"
					// picks up Foo.dll, Foo.pdb and Foo.xml.
					moduleFiles.AddRange(moduleDir.GetFiles(lib.Name + ".*"));
				}
				if (config.IsAssemblyless)
				{
					isAssemblyless = true;
				}
				else if (config.ModuleAssembly != null)
				{
					moduleAssemblyName = config.ModuleAssembly;
				}
				// Assemblyless modules copy only their private libraries.
				if (!isAssemblyless)
					moduleFiles.AddRange(moduleDir.GetFiles(moduleAssemblyName + ".*"));
			}
			foreach (FileInfo file in moduleFiles)
			{
				// The source file is set to Normal for the copy and given its original attributes
				// back afterwards; the true argument overwrites files already in ~/bin.
				FileAttributes atr = File.GetAttributes(file.FullName);
				File.SetAttributes(file.FullName, FileAttributes.Normal);
				file.CopyTo(Path.Combine(appBinPath, file.Name), true);
				File.SetAttributes(file.FullName, atr);
			}
		}

		internal static void UninstallModuleDll(string moduleId)
		{
			BXFileSystemHelper.ClearDirectory(HostingEnvironment.MapPath("~/bin/"), HostingEnvironment.MapPath("~/nordenex/modules/" + moduleId + "/install/bin/"), true);
		}

		internal static void RegisterModule(string moduleId)
		{
			if (string.IsNullOrEmpty(moduleId))
				throw new ArgumentNullException("moduleId");

            SqlConnection connection = null;
            try
            {
                // The connection string comes from the BXConnectionString entry in web.config; if
                // that entry is absent the indexer yields null and the ConnectionString access
                // throws.
                connection = new SqlConnection(WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString);
                // IF NOT EXISTS makes registration idempotent: registering a module twice leaves
                // one row with its first DateAdd.
                SqlCommand registerCommand = new SqlCommand(@"
					IF NOT EXISTS (SELECT ID FROM b_Modules WHERE ID=@ModuleID) 
						INSERT INTO b_Modules (ID, Type, DateAdd) VALUES (@ModuleID, @ModuleType, GETDATE())", connection);
                registerCommand.CommandType = System.Data.CommandType.Text;
                registerCommand.Parameters.Add("@ModuleID", System.Data.SqlDbType.VarChar);
                // Ids are stored lowercased, so "Forum" and "forum" map to the same row;
                // UnregisterModule lowercases the same way to find it.
                registerCommand.Parameters["@ModuleID"].Value = moduleId.ToLower();
				registerCommand.Parameters.Add("@ModuleType", System.Data.SqlDbType.VarChar);
				registerCommand.Parameters["@ModuleType"].Value = "BXModule";

                try
                {
                    connection.Open();
                    registerCommand.ExecuteNonQuery();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                // Closes the connection whether the insert succeeded or threw; the inner catch
                // only rethrows.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
		}

		internal static void UnregisterModule(string moduleId)
		{
			if (string.IsNullOrEmpty(moduleId))
				throw new ArgumentNullException("moduleId");

            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString);
                SqlCommand unregisterCommand = new SqlCommand(@"DELETE FROM b_Modules WHERE ID = @ModuleID", connection);
                unregisterCommand.CommandType = System.Data.CommandType.Text;
                unregisterCommand.Parameters.Add("@ModuleID", System.Data.SqlDbType.VarChar);
                unregisterCommand.Parameters["@ModuleID"].Value = moduleId.ToLower();

                try
                {
                    connection.Open();
                    unregisterCommand.ExecuteNonQuery();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

			// Reached only when the DELETE did not throw; deleting an id that has no row still
			// succeeds, so the factory entry is removed anyway.
			BXModuleFactory.GetFactory().Remove(moduleId);
		}

		/// <summary>
		/// Регистрирует модуль в таблице b_Modules без фактического выполнения его установки.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля для регистрации.</param>
		public static void RegisterModuleInstallation(string moduleId)
		{
            if (string.IsNullOrEmpty(moduleId))
                throw new ArgumentNullException("moduleId");

            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString);
                SqlCommand registerCommand = new SqlCommand(@"
					IF NOT EXISTS (SELECT ID FROM b_Modules WHERE ID=@ModuleID) 
						INSERT INTO b_Modules (ID, Type, DateAdd) VALUES (@ModuleID, @ModuleType, GETDATE())", connection);
                registerCommand.CommandType = System.Data.CommandType.Text;
                registerCommand.Parameters.Add("@ModuleID", System.Data.SqlDbType.VarChar);
                registerCommand.Parameters["@ModuleID"].Value = moduleId.ToLower();
                registerCommand.Parameters.Add("@ModuleType", System.Data.SqlDbType.VarChar);
                registerCommand.Parameters["@ModuleType"].Value = "BXModule";

                try
                {
                    connection.Open();
                    registerCommand.ExecuteNonQuery();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

			// Unlike RegisterModule, this public path calls the factory's Init itself; no
			// installer step, file copy or configuration change runs.
			BXModuleFactory.GetFactory().Init();
		}

		/// <summary>
		/// Снимает регистрацию модуля в таблице b_Modules без фактического выполнения его удаления.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля для снятия регистрации.</param>
		public static void UnregisterModuleInstallation(string moduleId)
		{
			if (string.IsNullOrEmpty(moduleId))
				throw new ArgumentNullException("moduleId");

            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString);
                SqlCommand unregisterCommand = new SqlCommand(@"DELETE FROM b_Modules WHERE ID = @ModuleID", connection);
                unregisterCommand.CommandType = System.Data.CommandType.Text;
                unregisterCommand.Parameters.Add("@ModuleID", System.Data.SqlDbType.VarChar);
                unregisterCommand.Parameters["@ModuleID"].Value = moduleId.ToLower();

                try
                {
                    connection.Open();
                    unregisterCommand.ExecuteNonQuery();
                }
                catch
                {
                    throw;
                }
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }

			// Remove followed by Init, the same order Uninstall gets from UnregisterModule and its
			// own Init call.
			BXModuleFactory.GetFactory().Remove(moduleId);
			BXModuleFactory.GetFactory().Init();
		}
		#endregion

		#region Утилиты

		internal static string GetModuleName(string moduleId)
		{
			// Falls back to the raw id when the localized Module.Name lookup returns null, e.g.
			// "forum" stays "forum".
			return BXLoc.GetModuleMessage(moduleId, "Module.Name", true) ?? moduleId;
		}

		/// <summary>
		/// Устанавливает, установлен ли модуль.
		/// </summary>
		/// <param name="moduleId">Уникальный id модуля.</param>
		/// <returns>True - если модуль установлен в системе, false - в противном случае.</returns>
		public static bool IsModuleInstalled(string moduleId)
		{
			// A null lookup result makes module.IsInstalled throw, and that or any other exception
			// is reported as false.
			try
			{
				BXModule module = BXModuleFactory.GetFactory().GetModule(moduleId);
				return module.IsInstalled;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Устанавливает список установленных модулей в системе.
		/// </summary>
		/// <returns>Возвращает только установленные модули.</returns>
		public static string[] GetInstalledModules()
		{
			Collection<BXModule> modules = InstalledModules;
			// Ids come out in the factory collection's order.
			List<string> list = new List<string>(modules.Count);
			foreach (BXModule module in modules)
			{
				list.Add(module.ModuleId);
			}
			return list.ToArray();
		}
		#endregion
	}
}
