/*
 * Loads, caches, merges and saves folder settings stored as XML in a "section.config" file under a
 * virtual folder: a name plus name/value keywords. GetSection reads a folder's file once into a
 * static cache guarded by a reader-writer lock. It always returns a copy, so callers can edit the
 * result without changing the cache. GetCumulativeSection walks from the root "~" down to the
 * requested folder and layers each loaded section onto one result, so deeper folders win. Save
 * writes a section to its file and then puts a copy into the cache.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Nordenex;
using Nordenex.Configuration;
using Nordenex.DataTypes;
using Nordenex.IO;

namespace Nordenex
{
	public sealed class BXSectionInfo : ICloneable
	{
		#region Конструкторы и деструкторы

		BXSectionInfo() { } // object creation by factory only

		/// <summary>
		/// Copy constructor used for every copy that leaves or enters the cache; keywords are
		/// copied entry by entry into a new bag, so the copy shares no dictionary with the
		/// prototype.
		/// </summary>
		BXSectionInfo(BXSectionInfo prototype)
		{
			if (null == prototype)
				throw new ArgumentNullException("prototype");

			path = prototype.path;
			name = prototype.name;
			isNew = prototype.isNew;
			if (null != prototype.keywords)
			{
				foreach (KeyValuePair<string, string> keyword in prototype.keywords)
					this.Keywords.Add(keyword);
			}
		}

		/// <summary>
		/// Builds a cache entry by reading the folder's "section.config"; if the file is missing,
		/// the section stays empty and IsNew stays true.
		/// </summary>
		BXSectionInfo(string virtualPath)
		{
			this.path = virtualPath;

			string physicalPath = BXPath.ToPhysicalPath(BXPath.Combine(virtualPath, SectionXmlFilename));

			LoadSection(this, physicalPath);
		}

		#endregion

		#region Поля

		const string SectionXmlFilename = "section.config";
		const string SectionRootElement = "section";
		/// <summary>
		/// When a file carries both attributes, "name" wins, because LoadSection reads this array
		/// from last to first; SaveSection writes only the first.
		/// </summary>
		static readonly string[] SectionNameAttributes = { "name", "sectionName" };
		const string SectionKeywordsElement = "keywords";
		const string SectionSetElement = "set";
		const string NameAttribute = "name";
		const string ValueAttribute = "value";

		static System.Threading.ReaderWriterLock rwLock = new System.Threading.ReaderWriterLock();
		/// <summary>
		/// Loaded sections keyed by virtual path; read and written only under rwLock, and its
		/// instances are never handed out directly.
		/// </summary>
		static Dictionary<string, BXSectionInfo> sections = new Dictionary<string, BXSectionInfo>(BXPathComparer.Instance);

		bool isCumulative = false;
		/// <summary>
		/// True until the section is read from or written to its file; GetCumulativeSection skips
		/// sections that are still new.
		/// </summary>
		bool isNew = true;

		string path;
		string name;
		BXParamsBag<string> keywords;

		#endregion

		#region Вложенные типы
		private enum ReaderMode
		{
			Root,
			Keywords
		}
		#endregion

		#region Статические методы

		/*<summary>Сохранить секцию в файле</summary>*/
		static void SaveSection(BXSectionInfo section, string physicalPath)
		{
			using (XmlTextWriter writer = new XmlTextWriter(physicalPath, BXConfigurationUtility.DefaultEncoding))
			{
				writer.Indentation = 1;
				writer.IndentChar = '\t';
				writer.Formatting = System.Xml.Formatting.Indented;

				writer.WriteStartDocument();
				writer.WriteStartElement(SectionRootElement);

				writer.WriteAttributeString(SectionNameAttributes[0], section.Name);

				// The keywords element is written whenever the bag exists, even if empty; a null
				// value omits the value attribute, and that reads back as null.
				if (null != section.keywords)
				{
					writer.WriteStartElement(SectionKeywordsElement);

					foreach (KeyValuePair<string, string> keyword in section.Keywords)
					{
						writer.WriteStartElement(SectionSetElement);
						writer.WriteAttributeString(NameAttribute, keyword.Key);

						if (null != keyword.Value)
							writer.WriteAttributeString(ValueAttribute, keyword.Value);

						writer.WriteEndElement();
					}

					writer.WriteEndElement();
				}

				writer.WriteEndElement();
				writer.WriteEndDocument();
			}

			section.isNew = false;
		}

		/*<summary>Загрузить секцию из файла</summary>*/
		static void LoadSection(BXSectionInfo section, string physicalPath)
		{
			// Clearing first also creates the keyword bag, so a loaded section always has one.
			section.Keywords.Clear();

			if (!System.IO.File.Exists(physicalPath))
				return;

			try
			{
				using (XmlTextReader reader = new XmlTextReader(physicalPath))
				{
					reader.XmlResolver = null;

					bool foundRootElement = true;
					while (reader.Read())
					{
						if (XmlNodeType.Element == reader.NodeType && SectionRootElement == reader.Name)
						{
							// The first pass stops at the first "section" element, and only its
							// name attributes are read here.
							for (int i = SectionNameAttributes.Length - 1; i >= 0; i--)
							{
								string sectionName = reader[SectionNameAttributes[i]];
								if (null != sectionName)
									section.Name = sectionName;
							}

							foundRootElement = true;
							break;
						}
					}

					if (!foundRootElement)
						return;

					// Set elements outside a keywords element are ignored, a set without a name
					// attribute is skipped, and a repeated name keeps its last value.
					ReaderMode mode = ReaderMode.Root;
					while (reader.Read())
					{
						switch (mode)
						{
							case ReaderMode.Root:
								{
									if (XmlNodeType.Element == reader.NodeType && SectionKeywordsElement == reader.Name)
									{
										mode = ReaderMode.Keywords;
									}
									break;
								}

							case ReaderMode.Keywords:
								{
									if (XmlNodeType.EndElement == reader.NodeType && SectionKeywordsElement == reader.Name)
									{
										mode = ReaderMode.Root;
									}
									else if (XmlNodeType.Element == reader.NodeType && SectionSetElement == reader.Name)
									{
										string name = reader.GetAttribute(NameAttribute);
										if (null != name)
										{
											string value = reader.GetAttribute(ValueAttribute);
											section.Keywords[name] = value;
										}
									}
									break;
								}
						}
					}
				}
				// Reached only when the whole file parsed; any exception is swallowed, which
				// leaves the keywords read so far and IsNew unchanged.
				section.isNew = false;
			}
			catch { }
		}

		/*<summary>Получить секцию </summary>*/
		public static BXSectionInfo GetSection(string virtualPath)
		{
			virtualPath = BXPath.ToVirtualRelativePath(virtualPath);

			rwLock.AcquireReaderLock(-1);
			try
			{
				BXSectionInfo info;
				if (!sections.TryGetValue(virtualPath, out info))
				{
					// Upgrading may briefly release the reader lock, so another thread can add the
					// same path in the meantime; the second lookup keeps the first instance.
					System.Threading.LockCookie cookie = rwLock.UpgradeToWriterLock(-1);
					try
					{
						if (!sections.TryGetValue(virtualPath, out info))
						{
							info = new BXSectionInfo(virtualPath);
							sections.Add(virtualPath, info);
						}
					}
					finally
					{
						rwLock.DowngradeFromWriterLock(ref cookie);
					}
				}

				return new BXSectionInfo(info);
			}
			finally
			{
				rwLock.ReleaseReaderLock();
			}
		}

		/*<summary>Возвращает информацию о cекции, полученную в т.ч. и с наследованием</summary>*/
		public static BXSectionInfo GetCumulativeSection(string virtualPath)
		{
			virtualPath = BXPath.ToVirtualRelativePath(virtualPath);

			// For example, "~/a/b" splits into "~", "a" and "b", and the loop below visits "~",
			// then "~/a", then "~/a/b"; a path whose first part is not "~" is rejected.
			string[] pathParts = virtualPath.Split(BXPath.AltDirectorySeparatorChar);
			if (0 == pathParts.Length || pathParts[0] != "~")
				throw new InvalidOperationException("Provided path is not virtual");

			string currentPath = null;

			BXSectionInfo result = new BXSectionInfo();
			result.path = virtualPath;
			result.isCumulative = true;

			foreach (string pathPart in pathParts)
			{
				currentPath = BXPath.Combine(currentPath, pathPart);

				BXSectionInfo info = BXSectionInfo.GetSection(currentPath);
				// Folders without a file are skipped, so the result keeps IsNew true only when no
				// folder on the path has one.
				if (!info.IsNew)
					info.Override(result);
			}

			return result;
		}

		#endregion

		#region Свойства

		public string Path
		{
			get { return path; }
		}

		public string Name
		{
			get { return name ?? string.Empty; }
			set { name = value; }
		}

		public IDictionary<string, string> Keywords
		{
			get
			{
				if (null == keywords)
					this.keywords = new BXParamsBag<string>();

				return keywords;
			}
		}

		public bool IsNew
		{
			get { return isNew; }
		}

		#endregion

		#region Публичные методы

		/*<summary>Переопределить настройки секции</summary>*/
		void Override(BXSectionInfo section)
		{
			if (!isNew)
				section.isNew = false;

			if (!String.IsNullOrEmpty(name))
				section.name = name;

			if (null != keywords)
			{
				foreach (KeyValuePair<string, string> keyword in keywords)
				{
					// A non-empty value always overrides; an empty or null value only fills a
					// missing key. For example, with "k"="x" from a parent and "k"="" in a child,
					// the result keeps "x".
					if (!String.IsNullOrEmpty(keyword.Value) || !section.Keywords.ContainsKey(keyword.Key))
						section.Keywords[keyword.Key] = keyword.Value;
				}
			}
		}

		/*<summary>Сохранить секцию</summary>*/
		public void Save()
		{
			if (isCumulative)
				throw new InvalidOperationException("Cumulative sections can't be saved");

			// The file is written before the cache is touched, so a failed write leaves the cached
			// copy unchanged.
			SaveSection(this, BXPath.ToPhysicalPath(BXPath.Combine(path, SectionXmlFilename)));

			rwLock.AcquireWriterLock(-1);
			try
			{
				sections[path] = new BXSectionInfo(this); // clone
			}
			finally
			{
				rwLock.ReleaseWriterLock();
			}
		}

		#endregion

		#region ICloneable Members

		object ICloneable.Clone()
		{
			return new BXSectionInfo(this);
		}

		#endregion
	}
}
