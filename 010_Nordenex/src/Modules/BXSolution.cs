using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security;
using System.Web;
using System.Web.Hosting;
using System.IO;
using System.Xml;
using Nordenex.Services;

namespace Nordenex.Modules
{
	/// <summary>
	/// Provides method for solution management and is a single interface, that allows to gain access to all available solutions.
	/// </summary>
	public static class BXSolutionHelper
	{
		/// <summary>
		/// Held weakly: the list may be collected and is rebuilt from disk on the next access.
		/// </summary>
		private static WeakReference solutions = new WeakReference(null);

		/// <summary>
		/// Gets an object, representing a collection of available solutions.
		/// </summary>
		public static ReadOnlyCollection<BXSolutionInfo> AvailableSolutions
		{
			get
			{
				// The target is read once, so a collection between the check and the cast cannot
				// yield null.
				return (ReadOnlyCollection<BXSolutionInfo>)(solutions.Target ?? (BuildSolutionsList()));
			}
		}

		private static ReadOnlyCollection<BXSolutionInfo> BuildSolutionsList()
		{
			List<BXSolutionInfo> storage = new List<BXSolutionInfo>();

			DirectoryInfo directory;
			FileInfo file;
			foreach (BXModule module in BXModuleManager.InstalledModules)
			{
				directory = new DirectoryInfo(Nordenex.IO.BXPath.MapPath(Nordenex.Configuration.BXConfigurationUtility.GetModulePath(module.ModuleId)));
				if (directory.Exists)
				{
					foreach (string locale in BXLoc.Locales)
					{
						// One file per locale per module folder, named
						// "solutions.<locale>.config"; missing files are skipped.
						file = new FileInfo(Path.Combine(directory.FullName, "solutions." + locale + ".config"));
						if (file.Exists)
						{
							LoadSolutions(storage, file, module.ModuleId, locale);
						}
					}
				}
			}

			ReadOnlyCollection<BXSolutionInfo> result = storage.AsReadOnly();
			solutions.Target = result;

			return result;
		}

		private static void LoadSolutions(List<BXSolutionInfo> storage, FileInfo file, string module, string locale)
		{
			try
			{
				XmlDocument document = new XmlDocument();
				// External entities and DTDs are not resolved while loading.
				document.XmlResolver = null;
				document.Load(file.FullName);

				int n;
				foreach (XmlNode node in document.DocumentElement.SelectNodes("solution"))
				{
					BXSolutionInfo info = new BXSolutionInfo();
					info.Module = module;
					info.Locale = locale;

					XmlAttribute attr = node.Attributes["sort"];
					// A missing or non-numeric sort leaves Sort at zero.
					if (attr != null && attr.Value != null && Int32.TryParse(attr.Value, out n))
						info.Sort = n;

					// A solution without an id or path attribute throws here, and the catch below
					// drops that solution and all remaining ones in the file.
					info.Id = node.Attributes["id"].Value;
					info.Path = node.Attributes["path"].Value;

					// An empty path means the module folder itself; a relative path is taken from
					// the config file's folder; "~" paths map from the application root.
					if (string.IsNullOrEmpty(info.Path))
						info.Path = file.DirectoryName;
					else if (!info.Path.StartsWith("~/") && info.Path != "~")
						info.Path = IO.BXPath.Combine(file.DirectoryName, info.Path);
					else
						info.Path = IO.BXPath.MapPath(info.Path);

					XmlNode titleNode = node.SelectSingleNode("title");
					if (titleNode != null)
						info.TitleHtml = titleNode.InnerText;
					else
						info.TitleHtml = HttpUtility.HtmlEncode(info.Id);
					
					storage.Add(info);
				}
			}
			catch { /* prevents any exception */ }
		}
	}

	/// <summary>
	/// Provides access to solution data.
	/// </summary>
	public class BXSolutionInfo
	{
		/// <summary>
		/// Gets or sets the name of the module, the solution belongs to.
		/// </summary>
		public string Module
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets solution identifier.
		/// </summary>
		public string Id
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets HTML representation of the solution caption.
		/// </summary>
		public string TitleHtml
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets path to the solution root directory.
		/// </summary>
		public string Path
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets the locale of the solution.
		/// </summary>
		public string Locale
		{
			get;
			internal set;
		}

		/// <summary>
		/// Gets or sets an order index for sorting.
		/// </summary>
		public int Sort
		{
			get;
			internal set;
		}
	}
}
