/*
 * Keeps an index of downloaded update archives in memory and persists it as storage.config in the
 * updater's update directory. The constructor loads the index through ReadXml. Clear,
 * RemoveOldData and CheckStorage change the in-memory list and then call Update, which clears the
 * file's attributes, rewrites it with WriteXml and reapplies the attributes. ReadXml accepts two
 * layouts: an older nested form with List/Item wrappers, and the flat StorageFile form. WriteXml
 * always emits the flat form, so an old-layout file is converted on the next save. Each entry
 * records the modules, languages, help items and update-system versions tied to one archive file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.XPath;

namespace SiteUpdater
{
	public class BXUpdaterStorage
	{
		/// <summary>
		/// Combined with updater.UpdateDirectory for both reading and writing, so the index always
		/// sits beside the archives it describes.
		/// </summary>
		private const string FileName="storage.config";

		private BXSiteUpdater updater = null;
		/// <summary>
		/// RemoveOldData and CheckStorage replace this list with a new instance rather than editing
		/// it, so a reference taken earlier from Files keeps the old contents.
		/// </summary>
		private BXUpdaterList<BXUpdaterStorageFile> files;
		public BXUpdaterList<BXUpdaterStorageFile> Files
		{
			get { return files; }
		}

		/// <summary>
		/// Taken only around the constructor's read and around Update; the other methods change the
		/// list without holding it.
		/// </summary>
		private readonly object syncLock = new object();

		/// <summary>
		/// Loads the index at once; a read failure logs the message and any inner message and then
		/// rethrows, so no instance is returned.
		/// </summary>
		internal BXUpdaterStorage(BXSiteUpdater updater)
		{
			files = new BXUpdaterList<BXUpdaterStorageFile>();
			this.updater = updater;
			try
			{
				lock (syncLock)
				{
					this.ReadXml();
				}
			}
			catch (Exception ee)
			{
                updater.Log.AddError(ee.Message);
                if (ee.InnerException != null)
                    updater.Log.AddError(ee.InnerException.Message);

				// A bare throw keeps the original stack trace of the read error.
				throw;
			}
		}

		public void Update()
		{
			lock (syncLock)
			{
				try
				{
					// The index path is rebuilt on each save from the updater's current update
					// directory.
					string fileFullName = Path.Combine(updater.UpdateDirectory, FileName);
					// The attributes are cleared first so that a read-only storage.config can be
					// overwritten; the returned attributes are reapplied after writing.
					System.IO.FileAttributes attr = BXUpdaterHelper.FileClearAttributes(fileFullName);

					this.WriteXml();

					BXUpdaterHelper.FileSetAttributes(fileFullName, attr);

				}
				catch (Exception e)
				{
					updater.Log.AddError(e.Message);
					if (e.InnerException != null)
						updater.Log.AddError(e.InnerException.Message);

					throw e;
				}
			}
		}

		/// <summary>
		/// Writes an empty index, but the archive files themselves stay on disk.
		/// </summary>
		public void Clear()
		{
			files.Clear();
			this.Update();
		}

		/// <summary>
		/// Removes the listed module, language and help ids from every entry; a null list leaves
		/// that category untouched, and updaterUpdated drops all update-system versions. An entry
		/// left with nothing is deleted from disk and from the index. Example: an entry holding
		/// modules [main, forum] and no other data, with modules = [main], keeps [forum]; with
		/// modules = [main, forum], it becomes empty and is deleted.
		/// </summary>
		public void RemoveOldData(List<string> modules, List<string> languages, List<string> helps, bool updaterUpdated)
		{
			for (int i = 0; i < files.Count; i++)
			{
				if (modules != null && files[i].modules != null)
				{
					BXUpdaterList<BXUpdaterModule> fileModules = new BXUpdaterList<BXUpdaterModule>();
					for (int j = 0; j < files[i].modules.Count; j++)
					{
						if (!modules.Contains(files[i].modules[j].moduleId))
							fileModules.Add(files[i].modules[j]);
					}
					// An empty filtered list is stored as null, because the emptiness test below
					// checks each category for null.
					if (fileModules.Count > 0)
						files[i].modules = fileModules;
					else
						files[i].modules = null;
				}

				if (languages != null && files[i].languages != null)
				{
					BXUpdaterList<BXUpdaterLanguage> fileLanguages = new BXUpdaterList<BXUpdaterLanguage>();
					for (int j = 0; j < files[i].languages.Count; j++)
					{
						if (!languages.Contains(files[i].languages[j].languageId))
							fileLanguages.Add(files[i].languages[j]);
					}
					if (fileLanguages.Count > 0)
						files[i].languages = fileLanguages;
					else
						files[i].languages = null;
				}

				if (helps != null && files[i].helps != null)
				{
					BXUpdaterList<BXUpdaterHelp> fileHelps = new BXUpdaterList<BXUpdaterHelp>();
					for (int j = 0; j < files[i].helps.Count; j++)
					{
						if (!helps.Contains(files[i].helps[j].helpId))
							fileHelps.Add(files[i].helps[j]);
					}
					if (fileHelps.Count > 0)
						files[i].helps = fileHelps;
					else
						files[i].helps = null;
				}

				if (updaterUpdated)
					files[i].updateSystem = null;

				// This entry no longer carries anything, so its archive file is no longer needed.
				if (files[i].modules == null && files[i].languages == null && files[i].helps == null && files[i].updateSystem == null)
				{
					// File.Delete does not throw when the file is already missing.
					File.Delete(Path.Combine(updater.UpdateDirectory, files[i].fileName));
					// The slot is nulled instead of removed so that the indexes in this loop stay
					// valid; the compaction below drops the nulls.
					files[i] = null;
				}
			}

			// Copies the surviving entries into a fresh list, keeping their order.
			var previousFiles = files;
			files = new BXUpdaterList<BXUpdaterStorageFile>();
			for (int i = 0; i < previousFiles.Count; i++)
				if (previousFiles[i] != null)
					files.Add(previousFiles[i]);

			Update();
		}

		/// <summary>
		/// Drops entries whose archive file no longer exists in the update directory, then saves
		/// the index; this rewrites storage.config even when nothing changed.
		/// </summary>
		public void CheckStorage()
		{
			BXUpdaterList<BXUpdaterStorageFile> filesTmp = new BXUpdaterList<BXUpdaterStorageFile>();
			if (this.Files != null)
			{
				foreach (BXUpdaterStorageFile file in this.Files)
				{
					if (File.Exists(Path.Combine(updater.UpdateDirectory, file.fileName)))
						filesTmp.Add(file);
				}
			}
			files = filesTmp;
			Update();
		}

		/// <summary>
		/// Convenience overload that discards the found version and file name.
		/// </summary>
		public bool IsUpdateSystemUpdated()
		{
			BXUpdaterVersion version;
			string filename;
			return IsUpdateSystemUpdated(out version, out filename);
		}

		/// <summary>
		/// Returns the highest update-system version above updater.Config.Version across all
		/// entries, along with the file that holds it. Example: with config 2.0, entry A [1.5, 2.1]
		/// and entry B [2.3], the result is 2.3 from B. On a tie the first file found wins, because
		/// only a strictly greater version replaces it. CheckStorage runs first so that missing
		/// archives are never reported.
		/// </summary>
		public bool IsUpdateSystemUpdated(out BXUpdaterVersion version, out string filename)
		{
			CheckStorage();

			version = null;
			filename = null;

			if (this.Files != null)
			{
				foreach (BXUpdaterStorageFile file in this.Files)
				{
					if (file.updateSystem != null)
					{
						foreach (BXUpdaterVersion versionTmp in file.updateSystem)
						{
							if (versionTmp > updater.Config.Version)
							{
								if (version == null || version < versionTmp)
								{
									// Built from the string form, so the out value is a new
									// instance rather than the one stored in the list.
									version = new BXUpdaterVersion(versionTmp.ToString());
									filename = file.fileName;
								}
							}
						}
					}
				}
			}
			if (version != null)
				return true;
			return false;
		}

		public void ReadXml()
		{
			// Cleared first, so a missing storage.config leaves an empty index.
			files.Clear();

			string filePath = Path.Combine(updater.UpdateDirectory, FileName);

			if (File.Exists(filePath))
			{
				XPathDocument doc = new XPathDocument(filePath);
				XPathNavigator nav = doc.CreateNavigator();

				// Whether this doubly nested root exists decides which of the two layouts is
				// parsed.
				XPathNavigator nodeTmp = nav.SelectSingleNode("/BXUpdaterStorage/BXUpdaterStorage");
				if (nodeTmp != null)
				{
					XPathNodeIterator itfiles = nav.Select("/BXUpdaterStorage/BXUpdaterStorage/BXUpdaterListOfBXUpdaterStorageFile/List/Item/BXUpdaterStorageFile");
					while (itfiles.MoveNext())
					{
						XPathNavigator nodeFile = itfiles.Current.Clone();
						// In the old layout, an item without a fileName child is skipped entirely.
						if (nodeFile.MoveToChild("fileName", ""))
						{
							BXUpdaterStorageFile file = new BXUpdaterStorageFile();
							file.fileName = nodeFile.Value;
							// After each child is read, the navigator returns to the file element
							// so the next MoveToChild searches from the right node.
							nodeFile.MoveToParent();
							if (nodeFile.MoveToChild("modules", ""))
							{
								if (nodeFile.MoveToChild("List", ""))
								{
									file.modules = new BXUpdaterList<BXUpdaterModule>();
									XPathNodeIterator itModules = nodeFile.SelectChildren("Item", "");
									while (itModules.MoveNext())
									{
										file.modules.Add(ReadXml_ProcessModule(itModules.Current.Clone(), false));
									}
									nodeFile.MoveToParent();
								}
								nodeFile.MoveToParent();
							}
							if (nodeFile.MoveToChild("updateSystem", ""))
							{
								if (nodeFile.MoveToChild("List", ""))
								{
									file.updateSystem = new BXUpdaterList<BXUpdaterVersion>();
									XPathNodeIterator itVersions = nodeFile.SelectChildren("Item", "");
									while (itVersions.MoveNext())
									{
										XPathNavigator nodeVersions = itVersions.Current.Clone();
										// The old layout wraps each version string as
										// BXUpdaterVersion/BXUpdaterVersion/string.
										if (nodeVersions.MoveToChild("BXUpdaterVersion", ""))
										{
											if (nodeVersions.MoveToChild("BXUpdaterVersion", ""))
											{
												if (nodeVersions.MoveToChild("string", ""))
												{
													file.updateSystem.Add(new BXUpdaterVersion(nodeVersions.Value));
													nodeVersions.MoveToParent();
												}
												nodeVersions.MoveToParent();
											}
											nodeVersions.MoveToParent();
										}
									}
									nodeFile.MoveToParent();
								}
								nodeFile.MoveToParent();
							}
							this.files.Add(file);
						}
					}
				}
				else
				{
					// Flat layout, as written by WriteXml; GetAttribute returns an empty string
					// for a missing attribute.
					XPathNodeIterator itfiles = nav.Select("/BXUpdaterStorage/StorageFile");
					while (itfiles.MoveNext())
					{
						XPathNavigator nodeFile = itfiles.Current.Clone();
						BXUpdaterStorageFile file = new BXUpdaterStorageFile();

						file.fileName = nodeFile.GetAttribute("fileName", "");
						if (nodeFile.MoveToChild("modules", ""))
						{
							XPathNodeIterator itModules = nodeFile.SelectChildren("module", "");
							while (itModules.MoveNext())
							{
								BXUpdaterModule module = ReadXml_ProcessModule(itModules.Current.Clone(), true);
								if (module != null)
								{
									// Lists are created only when the first child is found, so an
									// absent or empty section stays null, just as WriteXml omits
									// null sections.
									if (file.modules == null)
										file.modules = new BXUpdaterList<BXUpdaterModule>();
									file.modules.Add(module);
								}
							}
							nodeFile.MoveToParent();
						}

						if (nodeFile.MoveToChild("languages", ""))
						{
							XPathNodeIterator itLanguages = nodeFile.SelectChildren("language", "");
							while (itLanguages.MoveNext())
							{
								BXUpdaterLanguage language = ReadXml_ProcessLanguage(itLanguages.Current.Clone());
								if (language != null)
								{
									if (file.languages == null)
										file.languages = new BXUpdaterList<BXUpdaterLanguage>();
									
									file.languages.Add(language);
								}
							}
							nodeFile.MoveToParent();
						}

						if (nodeFile.MoveToChild("updateSystem", ""))
						{
							XPathNodeIterator itVersions = nodeFile.SelectChildren("item", "");
							while (itVersions.MoveNext())
							{
								if (file.updateSystem == null)
									file.updateSystem = new BXUpdaterList<BXUpdaterVersion>();

								// A missing version attribute passes an empty string to the
								// BXUpdaterVersion constructor.
								file.updateSystem.Add(new BXUpdaterVersion(itVersions.Current.GetAttribute("version", "")));
							}
							nodeFile.MoveToParent();
						}

						this.files.Add(file);
					}
				}
			}
		}

		/// <summary>
		/// Reads one flat-layout language element; its name is passed through XmlDecoder, mirroring
		/// the XmlEncode used in WriteXml.
		/// </summary>
		BXUpdaterLanguage ReadXml_ProcessLanguage(XPathNavigator nodeTmp)
		{
			BXUpdaterLanguage language = new BXUpdaterLanguage();
			language.languageId = nodeTmp.GetAttribute("languageId", "");
			language.name = BXUpdaterHelper.XmlDecoder(nodeTmp.GetAttribute("name", ""));
			language.version = new BXUpdaterVersion(nodeTmp.GetAttribute("version", ""));

			return language;
		}

		/// <summary>
		/// Old scheme: expects an Item that wraps a BXUpdaterModule element and returns null when
		/// the wrapper is absent; its values are taken as raw text. New scheme: moduleId comes from
		/// an attribute, and name and description are decoded with XmlDecoder.
		/// </summary>
		BXUpdaterModule ReadXml_ProcessModule(XPathNavigator nodeTmp, bool newScheme)
		{
			BXUpdaterModule module = null;
			if (!newScheme)
			{
				if (nodeTmp.MoveToChild("BXUpdaterModule", ""))
				{
					module = new BXUpdaterModule();

					if (nodeTmp.MoveToChild("moduleId", ""))
					{
						module.moduleId = nodeTmp.Value;
						nodeTmp.MoveToParent();
					}

					if (nodeTmp.MoveToChild("name", ""))
					{
						module.name = nodeTmp.Value;
						nodeTmp.MoveToParent();
					}

					if (nodeTmp.MoveToChild("description", ""))
					{
						module.description = nodeTmp.Value;
						nodeTmp.MoveToParent();
					}

					if (nodeTmp.MoveToChild("versions", ""))
					{
						if (nodeTmp.MoveToChild("List", ""))
						{
							module.versions = ReadXml_ProcessModuleVersions(nodeTmp, false);
						}
					}
				}
			}
			else
			{
				module = new BXUpdaterModule();
				module.moduleId = nodeTmp.GetAttribute("moduleId", "");
				if (nodeTmp.MoveToChild("name", "")) module.name = BXUpdaterHelper.XmlDecoder(nodeTmp.Value);
				nodeTmp.MoveToParent();
				if (nodeTmp.MoveToChild("description", "")) module.description = BXUpdaterHelper.XmlDecoder(nodeTmp.Value);
				nodeTmp.MoveToParent();

				if (nodeTmp.MoveToChild("versions", ""))
				{
					module.versions = ReadXml_ProcessModuleVersions(nodeTmp, true);
				}
			}
			return module;
		}

		/// <summary>
		/// Builds a sorted map from version to version details, and returns null when no entries
		/// are found. The old scheme pairs each Key element with the Value element that follows it.
		/// The new scheme reads version elements and uses their version attribute both as the key
		/// and as value.version.
		/// </summary>
		BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion> ReadXml_ProcessModuleVersions(XPathNavigator nodeTmp, bool newScheme)
		{
			BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion> versions = null;

			if (!newScheme)
			{
				if (nodeTmp.MoveToFirstChild())
				{
					versions = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();
					do
					{
						// Key and Value are siblings: MoveToNext below steps from a Key to its
						// Value, and the loop's own MoveToNext then steps on to the next Key.
						if (nodeTmp.LocalName.Equals("Key", StringComparison.InvariantCultureIgnoreCase))
						{
							BXUpdaterVersion key = null;
							BXUpdaterModule.BXVersion value = null;

							if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
							{
								if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
								{
									if (nodeTmp.MoveToChild("string", ""))
									{
										key = new BXUpdaterVersion(nodeTmp.Value);
										nodeTmp.MoveToParent();
									}
									nodeTmp.MoveToParent();
								}
								nodeTmp.MoveToParent();
							}

							if (nodeTmp.MoveToNext() && nodeTmp.LocalName.Equals("Value", StringComparison.InvariantCultureIgnoreCase))
							{
								if (nodeTmp.MoveToChild("BXVersion", ""))
								{
									value = new BXUpdaterModule.BXVersion();

									if (nodeTmp.MoveToChild("version", ""))
									{
										if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
										{
											if (nodeTmp.MoveToChild("string", ""))
											{
												value.version = new BXUpdaterVersion(nodeTmp.Value);
												nodeTmp.MoveToParent();
											}
											nodeTmp.MoveToParent();
										}
										nodeTmp.MoveToParent();
									}

									if (nodeTmp.MoveToChild("description", ""))
									{
										value.description = nodeTmp.Value;
										nodeTmp.MoveToParent();
									}

									if (nodeTmp.MoveToChild("versionControl", ""))
									{
										if (nodeTmp.MoveToChild("List", ""))
										{
											value.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();

											XPathNodeIterator ittmp = nodeTmp.SelectChildren("Item", "");
											while (ittmp.MoveNext())
											{
												BXUpdaterModule.BXVersionControl versionControl = ReadXml_ProcessModuleVersionsVersionControl(ittmp.Current.Clone(), false);
												if (versionControl != null)
													value.versionControl.Add(versionControl);
											}

											nodeTmp.MoveToParent();
										}
										nodeTmp.MoveToParent();
									}

									// In the old layout frameworkControl is element text; in the
									// new layout it is the version attribute.
									if (nodeTmp.MoveToChild("frameworkControl", ""))
									{
										value.frameworkControl = nodeTmp.Value;
										nodeTmp.MoveToParent();
									}

									nodeTmp.MoveToParent();
								}
							}

							versions.Add(key, value);
						}
					} while (nodeTmp.MoveToNext());
				}
			}
			else
			{
				// The map is created lazily, so a module whose versions section has no version
				// children keeps null versions.
				XPathNodeIterator ittmp = nodeTmp.SelectChildren("version", "");
				while (ittmp.MoveNext())
				{
					XPathNavigator nodeVersion = ittmp.Current.Clone();
					BXUpdaterVersion key = new BXUpdaterVersion(nodeVersion.GetAttribute("version", ""));
					BXUpdaterModule.BXVersion value = new BXUpdaterModule.BXVersion();
					value.version = new BXUpdaterVersion(nodeVersion.GetAttribute("version", ""));

					if (nodeVersion.MoveToChild("description", ""))
					{
						value.description = BXUpdaterHelper.XmlDecoder(nodeVersion.Value);
						nodeVersion.MoveToParent();
					}

					if (nodeVersion.MoveToChild("versionControl", ""))
					{
						XPathNodeIterator itVersion = nodeVersion.SelectChildren("item", "");
						while (itVersion.MoveNext())
						{
							BXUpdaterModule.BXVersionControl versionControl = ReadXml_ProcessModuleVersionsVersionControl(itVersion.Current.Clone(), true);
							if (versionControl != null)
							{
								if (value.versionControl == null)
									value.versionControl = new BXUpdaterList<BXUpdaterModule.BXVersionControl>();
								value.versionControl.Add(versionControl);
							}
						}
						nodeVersion.MoveToParent();
					}

					if (nodeVersion.MoveToChild("frameworkControl", ""))
					{
						// Matches WriteXml, which writes frameworkControl as a version attribute
						// on an empty element.
						value.frameworkControl = nodeVersion.GetAttribute("version", "");
						nodeVersion.MoveToParent();
					}

					if (key != null && value != null)
					{
						if (versions == null)
							versions = new BXUpdaterSortedList<BXUpdaterVersion, BXUpdaterModule.BXVersion>();
						versions.Add(key, value);
					}

				}
			}

			return versions;
		}

		/// <summary>
		/// Returns null unless both moduleId and version are non-empty; both callers skip null
		/// results.
		/// </summary>
		BXUpdaterModule.BXVersionControl ReadXml_ProcessModuleVersionsVersionControl(XPathNavigator nodeTmp, bool newScheme)
		{
			BXUpdaterModule.BXVersionControl versionControl = null;
			string moduleId = null, ver = null;

			if (!newScheme)
			{
				if (nodeTmp.MoveToChild("BXVersionControl", ""))
				{
					if (nodeTmp.MoveToChild("moduleId", ""))
					{
						moduleId = nodeTmp.Value;
						nodeTmp.MoveToParent();
					}
					if (nodeTmp.MoveToChild("version", ""))
					{
						if (nodeTmp.MoveToChild("BXUpdaterVersion", ""))
						{
							if (nodeTmp.MoveToChild("string", ""))
							{
								ver = nodeTmp.Value;
							}
						}
					}
				}
			}
			else
			{
				moduleId = nodeTmp.GetAttribute("moduleId", "");
				ver = nodeTmp.GetAttribute("version", "");
			}

			if (!string.IsNullOrEmpty(moduleId) && !string.IsNullOrEmpty(ver))
			{
				versionControl = new BXUpdaterModule.BXVersionControl();
				versionControl.moduleId = moduleId;
				versionControl.version = new BXUpdaterVersion(ver);
			}
			return versionControl;
		}

		/// <summary>
		/// Always writes the flat layout, building the whole document in memory and then replacing
		/// the file. Module names, descriptions and language names go through XmlEncode; ids, file
		/// names and versions are written as they are.
		/// </summary>
		public void WriteXml()
		{
			StringBuilder sb = new StringBuilder();

			sb.AppendLine("<?xml version=\"1.0\"?>");
			sb.AppendLine("<BXUpdaterStorage>");

			foreach (BXUpdaterStorageFile file in files)
			{
				sb.AppendFormat("\t<StorageFile fileName=\"{0}\">", file.fileName);
				sb.AppendLine();

				if (file.modules != null)
				{
					sb.AppendLine("\t\t<modules>");

					foreach (BXUpdaterModule module in file.modules)
					{
						sb.AppendFormat("\t\t\t<module moduleId=\"{0}\">", module.moduleId);
						sb.AppendLine();

						sb.AppendFormat("\t\t\t\t<name>{0}</name>", BXUpdaterHelper.XmlEncode(module.name));
						sb.AppendLine();

						sb.AppendFormat("\t\t\t\t<description>{0}</description>", BXUpdaterHelper.XmlEncode(module.description));
						sb.AppendLine();

						if (module.versions != null)
						{
							sb.AppendLine("\t\t\t\t<versions>");
							foreach (KeyValuePair<BXUpdaterVersion, BXUpdaterModule.BXVersion> version in module.versions)
							{
								// The key is written through its ToString, and the reader parses
								// it back as both the map key and value.version.
								sb.AppendFormat("\t\t\t\t\t<version version=\"{0}\">", version.Key);
								sb.AppendLine();

								sb.AppendFormat("\t\t\t\t\t\t<description>{0}</description>", BXUpdaterHelper.XmlEncode(version.Value.description));
								sb.AppendLine();

								if (version.Value.versionControl != null)
								{
									sb.AppendLine("\t\t\t\t\t\t<versionControl>");

									foreach (BXUpdaterModule.BXVersionControl versionControl in version.Value.versionControl)
									{
										sb.AppendFormat("\t\t\t\t\t\t\t<item moduleId=\"{0}\" version=\"{1}\"/>", versionControl.moduleId, versionControl.version);
										sb.AppendLine();
									}
									sb.AppendLine("\t\t\t\t\t\t</versionControl>");
								}

								// Omitted when null, so reading it back leaves frameworkControl
								// null.
								if (version.Value.frameworkControl != null)
								{
									sb.AppendFormat("\t\t\t\t\t\t<frameworkControl version=\"{0}\" />", version.Value.frameworkControl);
									sb.AppendLine();
								}

								sb.AppendLine("\t\t\t\t\t</version>");

							}
							sb.AppendLine("\t\t\t\t</versions>");
						}
						sb.AppendLine("\t\t\t</module>");
					}

					sb.AppendLine("\t\t</modules>");
				}

				if (file.languages != null)
				{
					sb.AppendLine("\t\t<languages>");

					foreach (BXUpdaterLanguage language in file.languages)
					{
						sb.AppendFormat("\t\t\t<language languageId=\"{0}\" name=\"{1}\" version=\"{2}\"/>", language.languageId, BXUpdaterHelper.XmlEncode(language.name), language.version);
						sb.AppendLine();
					}

					sb.AppendLine("\t\t</languages>");
				}

				if (file.updateSystem != null)
				{
					sb.AppendLine("\t\t<updateSystem>");

					foreach (BXUpdaterVersion version in file.updateSystem)
					{
						sb.AppendFormat("\t\t\t<item version=\"{0}\"/>", version);
						sb.AppendLine();
					}

					sb.AppendLine("\t\t</updateSystem>");
				}

				sb.AppendLine("\t</StorageFile>");
			}
			sb.AppendLine("</BXUpdaterStorage>");

			string filename = Path.Combine(updater.UpdateDirectory, FileName);
			
			// File.CreateText overwrites any existing file and writes UTF-8 text.
			StreamWriter textf = File.CreateText(filename);
			textf.Write(sb.ToString());
			textf.Close();
		}

	}

	/// <summary>
	/// One index entry per archive file in the update directory; a null list means the archive
	/// carries nothing of that kind, which RemoveOldData relies on to decide deletion.
	/// </summary>
	public class BXUpdaterStorageFile
	{
		public string fileName;
		public BXUpdaterList<BXUpdaterModule> modules;
		public BXUpdaterList<BXUpdaterLanguage> languages;
		public BXUpdaterList<BXUpdaterHelp> helps;
		/// <summary>
		/// Compared against updater.Config.Version by IsUpdateSystemUpdated and cleared by
		/// RemoveOldData when updaterUpdated is true.
		/// </summary>
		public BXUpdaterList<BXUpdaterVersion> updateSystem;
	}

}
