using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using Nordenex.Services.Text;

namespace Nordenex.Modules
{
	/// <summary>
	/// вспомагательный класс который содержит информацию из файла config.xml из папки модуля
	/// </summary>
	public class BXModuleConfig
	{
		private bool installed;
		private string moduleAssembly;
		private bool isAssemblyless;
		private string moduleId = String.Empty;
		private string version = String.Empty;
		private List<BXModuleDependency> dependencies = new List<BXModuleDependency>();
		private List<BXModuleLibraryInfo> privateLibraries = new List<BXModuleLibraryInfo>();

		/// <summary>
		/// A missing file leaves ModuleId and Version empty, so Loaded is false. Dependency and
		/// assembly files are only read from the same directory when config.xml exists.
		/// </summary>
		public BXModuleConfig(string path)
		{
			FileInfo fi = new FileInfo(path);
			if (!fi.Exists)
				return;

			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				using (XmlReader reader = XmlReader.Create(stream))
				{
					XmlDocument xm = new XmlDocument();
					xm.Load(reader);
					XmlNode one = xm.SelectSingleNode("/module/name");
					if (one != null)
						moduleId = one.InnerText;
					XmlNode two = xm.SelectSingleNode("/module/version");
					if (two != null)
						version = two.InnerText;
				}
			}
			GetDependencies(Path.Combine(fi.Directory.FullName, "dependencies.config"));
			GetAssemblies(Path.Combine(fi.Directory.FullName, "assemblies.config"));
		}

		private void GetAssemblies(String path)
		{
			if (!File.Exists(path))
				return;
			XmlDocument doc = new XmlDocument();
			// Clearing the resolver stops the document from fetching external resources such as a
			// DTD while loading.
			doc.XmlResolver = null;
			doc.Load(path);
			XmlNode node = doc.SelectSingleNode("/assemblies/module");
			if (node != null)
			{
				XmlAttribute attr = node.Attributes["assemblyless"];
				// When assemblyless is true, any assembly name in the element text is ignored.
				if (attr != null && String.Equals(attr.Value, "true", StringComparison.OrdinalIgnoreCase))
				{
					isAssemblyless = true;
				}
				else
				{
					string temp = node.InnerText;
					if (!BXStringUtility.IsNullOrTrimEmpty(temp))
						moduleAssembly = temp.Trim();
				}
			}
			node = doc.SelectSingleNode("/assemblies/private");
			if (node != null)
			{
				// An empty library name or a non-boolean managed attribute throws and stops the
				// constructor. A missing managed attribute defaults to true.
				foreach (XmlElement libNode in node.SelectNodes("library"))
				{
					string libraryName = libNode.InnerText.Trim();
					if (string.IsNullOrEmpty(libraryName))
					{
						throw new InvalidDataException("Library name is not set");
					}

					bool managedFlag = true;
					XmlAttribute managedAttribute = libNode.Attributes["managed"];
					if (managedAttribute != null && !Boolean.TryParse(managedAttribute.Value, out managedFlag))
					{
						throw new InvalidDataException("Managed flag should be boolean value");
					}

					privateLibraries.Add(new BXModuleLibraryInfo {Name = libraryName, Managed = managedFlag});
				}
			}
		}

		/// <summary>
		/// Поиск информации в файле dependencies.config который находится в /nordenex/modules/&lt;module&gt;/
		/// из него берем информацию о всех зависимосятх
		/// </summary>
		[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "")]
		private void GetDependencies(String path)
		{
			if (!File.Exists(path))
				return;
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				using (XmlReader reader = XmlReader.Create(stream))
				{
					XmlDocument xm = new XmlDocument();
					xm.Load(reader);
					XmlNode node = xm.SelectSingleNode("/dependencies");

					if (node != null)
					{
						XmlNodeList dependecyModules = node.SelectNodes("module");

						if (dependecyModules != null)
						{
							BXModuleVersionDependency dependency;
							foreach (XmlNode depNode in dependecyModules)
							{
								dependency = new BXModuleVersionDependency();
								// Dependency nodes that fail Init are left out silently instead of
								// throwing.
								if (dependency.Init(depNode))
								{
									dependencies.Add(dependency);
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// id модуля
		/// </summary>
		public string ModuleId
		{
			get
			{
				return moduleId;
			}
		}
		/// <summary>
		/// версия модуля
		/// </summary>
		public string Version
		{
			get
			{
				return version;
			}
		}

		/// <summary>
		/// список зависимостей от модулей
		/// </summary>
		public List<BXModuleDependency> Dependencies
		{
			get
			{
				return dependencies;
			}
			set
			{
				dependencies = value;
			}
		}

		/// <summary>
		/// Список сборок модуля
		/// </summary>
		public List<BXModuleLibraryInfo> PrivateLibraries
		{
			get
			{
				return privateLibraries;
			}
		}

		/// <summary>
		/// Индикатор состояния установлен/не установлен модуль
		/// </summary>
		public bool Installed
		{
			get
			{
				return installed;
			}
			internal set
			{
				installed = value;
			}
		}

		/// <summary>
		/// Загружено свойство с заполенными значениями
		/// </summary>
		public bool Loaded
		{
			get
			{
				return !String.IsNullOrEmpty(version) && !String.IsNullOrEmpty(moduleId);
			}
		}

		/// <summary>
		/// Сборка модуля
		/// </summary>
		public string ModuleAssembly
		{
			get
			{
				// Null for assemblyless modules. Otherwise the explicit assembly name, falling
				// back to the module id. For example, a module named "forum" with no
				// assemblies.config gives "forum".
				return isAssemblyless ? null : (moduleAssembly ?? moduleId);
			}
		}

		/// <summary>
		/// Модуль может быть не представлен сборкой.
		/// Тогда в каталоге модуля будет настроечный файл asssemblies.config с единственным
		/// свойством /assemblies/module/@assemblyless = true
		/// </summary>
		public bool IsAssemblyless
		{
			get
			{
				return isAssemblyless;
			}
		}
	}

	/// <summary>
	/// Информация о библиотеках модуля
	/// </summary>
	public class BXModuleLibraryInfo
	{
		/// <summary>
		/// Простое имя библиотеки. Имя файла без расширения
		/// </summary>
		public string Name
		{
			get;
			internal set;
		}

		/// <summary>
		/// Управляемая или нет библиотека
		/// </summary>
		public bool Managed
		{
			get;
			internal set;
		}
	}
}
