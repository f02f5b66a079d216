/*
 * Loads, saves and deletes the metadata of one component folder under ~/nordenex/components/. Open
 * fills an instance from a config file, from a live component, or from the file with the component
 * as fallback when no file was read. The relative directory path drives cached values (directory
 * and file virtual paths, name, namespace, full name, system flag); SetDirectoryPath clears them
 * and rebinds the title, description and group localization to the new component file. Save
 * localizes first and then writes to component.config when everything is localized, otherwise to
 * the language-specific file. ReadXml and WriteXml map the fields to a "component" element with
 * attributes and child elements.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web;
using System.Web.UI;
using System.Web.Hosting;
using System.Web.Management;
using System.Web.Security;
using Nordenex.UI;

namespace Nordenex.Components
{
	/// <summary>
	/// Metadata for one component folder under ~/nordenex/components/, read from and written to
	/// component.config or component.&lt;language&gt;.config beside component.ascx.
	/// </summary>
	public sealed class BXComponentInfo : IXmlSerializable
	{
		#region VARs

		private string _name;
		private string[] _namespaceParts;
		ReadOnlyCollection<string> _namespacePartsRO;
		private string _fullName;
		private BXLocalize _title;
		private BXLocalize _description;
		private BXComponentGroupInfo _group;
		private string _iconPath = string.Empty;
		private bool _isComplex = false;
		private int _sortIndex = BXComponent.DefaultSortIndex;
		private string _directoryPath = string.Empty;
		private string _directoryVirtualPath;
		private string _fileVirtualPath;
		private bool _isPersistent = false;
		private bool?_isSystem = null;

		#endregion VARs


		#region CONSTRUCTORS

		/// <summary>
		/// Instances are made only through Open.
		/// </summary>
		private BXComponentInfo()
		{
		}

		#endregion CONSTROCTORS

		#region STATIC

		public static string DefaultComponentFileName { get { return "component.ascx"; } }

		/// <summary>
		/// Maps "a:b:name" to ~/nordenex/components/a/b/name/component.ascx; the last colon
		/// separates the name, earlier colons become folders. A bare "name" maps to
		/// ~/nordenex/components/name/component.ascx. Returns false on null, empty or a trailing
		/// colon.
		/// </summary>
		public static bool TryGetComponentFileVirtualPath(string fullyQualifiedName, out string virtualPath)
		{
			virtualPath = string.Empty;

			if (string.IsNullOrEmpty(fullyQualifiedName))
				return false;

			string groupName = string.Empty, componentName = string.Empty;
			// For "a:b:btn" the last colon gives groupName "a:b" and componentName "btn",
			// producing ~/nordenex/components/a/b/btn/component.ascx.
			int colonIndex = fullyQualifiedName.LastIndexOf(':');
			if (colonIndex >= 0)
			{
				groupName = fullyQualifiedName.Substring(0, colonIndex);
				componentName = fullyQualifiedName.Substring(colonIndex + 1);
			}
			else
				componentName = fullyQualifiedName;

			// A trailing colon, as in "a:", leaves an empty component name and fails.
			if (componentName.Length == 0)
				return false;

			if (groupName.Length > 0)
			{
				StringBuilder sb = new StringBuilder();
				string[] groupNameParts = groupName.Split(':');
				for (int i = 0; i < groupNameParts.Length; i++)
				{
					if (i > 0)
						sb.Append("/");
					sb.Append(groupNameParts[i]);
				}
				if (sb.Length > 0)
					virtualPath =
						VirtualPathUtility.Combine(
							VirtualPathUtility.AppendTrailingSlash(
								VirtualPathUtility.Combine(
									VirtualPathUtility.AppendTrailingSlash(
										VirtualPathUtility.Combine("~/nordenex/components/", sb.ToString())),
									componentName)),
							DefaultComponentFileName);
			}

			// Reached when there is no group part, so the component sits directly under the
			// components folder.
			if (virtualPath.Length == 0)
			{
				virtualPath =
					VirtualPathUtility.Combine(
						VirtualPathUtility.AppendTrailingSlash(
							VirtualPathUtility.Combine("~/nordenex/components/", componentName)),
						DefaultComponentFileName);
			}

			return true;
		}

		#endregion STATIC

		#region METHODs

		/// <summary>
		/// Prefers component.config, then component.&lt;LanguageId&gt;.config; when neither exists
		/// IsPersistent stays false, which Open uses to fall back to the component.
		/// </summary>
		private void LoadFromXml(string directoryPath)
		{
			if (string.IsNullOrEmpty(directoryPath))
 				throw new ArgumentException("Is not specified!", "directoryPath");

			this.SetDirectoryPath(directoryPath);

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(this.DirectoryVirtualPath, "component.config")));
			if (!fileInfo.Exists)
				fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(this.DirectoryVirtualPath, string.Concat("component.", BXSite.Current.LanguageId, ".config"))));
			if (!fileInfo.Exists)
				return;

			// Comments, whitespace and processing instructions are skipped so ReadXml sees only
			// elements, text and end tags.
			XmlReaderSettings xrs = new XmlReaderSettings();
			xrs.ConformanceLevel = ConformanceLevel.Document;
			xrs.CloseInput = true;
			xrs.IgnoreComments = true;
			xrs.IgnoreWhitespace = true;
			xrs.IgnoreProcessingInstructions = true;
			xrs.ValidationType = ValidationType.None;
			xrs.CheckCharacters = true;
			// CloseInput makes disposing the reader also close the file stream.
			using (XmlReader xr = XmlReader.Create(fileInfo.Open(FileMode.Open, FileAccess.Read, FileShare.Read), xrs))
				this.ReadXml(xr);
		}

		/// <summary>
		/// Creates the component by the name derived from the directory virtual path and copies its
		/// title, description, icon, sort index and group; a null instance leaves the defaults.
		/// </summary>
		private void LoadFromComponent(string directoryPath, Control containerStub)
		{
			if (string.IsNullOrEmpty(directoryPath))
 				throw new ArgumentException("Is not specified!", "directoryPath");
			if (containerStub == null)
				throw new ArgumentNullException("containerStub");

			this.SetDirectoryPath(directoryPath);

			BXComponent component = BXComponentManager.CreateInstance(BXComponentManager.GetName(this.DirectoryVirtualPath));
			if (component == null)
				return;
			component.ForcePreLoadComponentDefinition();
			this.Title = component.Title;
			this.Description = component.Description;
			this.IconPath = component.Icon;
			this.SortIndex = component.SortIndex;
			if (component.Group != null)
				this.Group = new BXComponentGroupInfo(component.Group);
		}

		/// <summary>
		/// Open reads only the file and Create only the component; OpenOrCreate reads the file and
		/// uses the component when nothing was loaded (&amp;&amp; binds tighter than ||). Any other
		/// mode leaves the instance unloaded.
		/// </summary>
		public static BXComponentInfo Open(string path, BXComponentInfoMode mode, Control containerStub)
		{
			BXComponentInfo result = new BXComponentInfo();
			if (mode == BXComponentInfoMode.Open || mode == BXComponentInfoMode.OpenOrCreate)
				result.LoadFromXml(path);
			if (mode == BXComponentInfoMode.Create || mode == BXComponentInfoMode.OpenOrCreate && !result.IsPersistent)
				result.LoadFromComponent(path, containerStub);
			return result;
		}

		/// <summary>
		/// Deletes the config files in the folder whose extension is exactly ".config" (ordinal); a
		/// match like "component.xconfig" is skipped. Failed deletions are ignored, and the result
		/// is true if at least one file went.
		/// </summary>
		public static bool Delete(string startPath)
		{
			string componentVirtualPath = VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash("~/nordenex/components/"), startPath ?? string.Empty);
			DirectoryInfo dirInfo = new DirectoryInfo(HostingEnvironment.MapPath(componentVirtualPath));

			var componentFiles = dirInfo.GetFiles("component.*config");
			int deletedCount = 0;
			for (int i = 0; i < componentFiles.Length; i++)
			{
				FileInfo fileInfo = componentFiles[i];
				if (!string.Equals(fileInfo.Extension, ".config", StringComparison.Ordinal))
					continue;
				try
				{
					fileInfo.Delete();
					deletedCount++;
				}
				catch { }
			}
			return deletedCount > 0;
		}

		public void Save()
		{
			if (string.IsNullOrEmpty(this.DirectoryVirtualPath))
				throw new InvalidOperationException("Could not get component virtual path!");

			// Localizing first lets IsLocalized below decide between the shared file and the
			// language-specific one.
			this.TryLocalize();

			FileInfo fileInfo = new FileInfo(HostingEnvironment.MapPath(VirtualPathUtility.Combine(this.DirectoryVirtualPath, this.IsLocalized() ? "component.config" : string.Concat("component.", BXSite.Current.LanguageId, ".config"))));
			// OpenOrCreate keeps an existing file, so it is truncated first to stop a shorter
			// document leaving old bytes at the end.
			using (FileStream outputStream = fileInfo.Open(FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
			{
				if (outputStream.Length > 0)
					outputStream.SetLength(0);

				XmlWriterSettings xws = new XmlWriterSettings();
				// The writer leaves the stream open because the outer using owns and disposes it.
				xws.CloseOutput = false;
				xws.ConformanceLevel = ConformanceLevel.Document;
				xws.Indent = true;
				using (XmlWriter xw = XmlWriter.Create(outputStream, xws))
					this.WriteXml(xw);
			}
		}

		#endregion METHODs

		#region PROPSs

		#region Нейминг

		public string Name
		{
			get
			{
				if (_name == null)
					this.PrepareNamespaceAndName();
				return _name;
			}
		}

		internal string[] InternalNamespaceParts
		{
			get
			{
				if (_namespaceParts == null)
					this.PrepareNamespaceAndName();
				return _namespaceParts;
			}
		}

		public IList<string> NamespaceParts
		{
			get
			{
				// A read-only wrapper over the cached array; SetDirectoryPath and Reset drop it so
				// it is rebuilt for a new path.
				return _namespacePartsRO ?? (_namespacePartsRO = new ReadOnlyCollection<string>(this.InternalNamespaceParts));
			}
		}

		/// <summary>
		/// "a/b/name" gives namespace ["a","b"] and name "name"; a path without a slash yields an
		/// empty namespace and the whole path as the name.
		/// </summary>
		private void PrepareNamespaceAndName()
		{
			// For "a/b/name" the last slash splits namespace ["a","b"] from name "name".
			int lastSlashIndex = this.DirectoryPath.Length > 0 ? this.DirectoryPath.LastIndexOf('/') : -1;
			if (lastSlashIndex >= 0)
			{
				_namespaceParts = this.DirectoryPath.Substring(0, lastSlashIndex).Split('/');
				_name = this.DirectoryPath.Substring(lastSlashIndex + 1);
			}
			else
			{
				_namespaceParts = new string[] { };
				_name = this.DirectoryPath;
			}
		}

		public string GetFullyQualifiedName()
		{
			// Joins namespace and name with colons, e.g. "a:b:name"; an empty namespace gives
			// ":name". Cached until the path changes.
			return _fullName ?? (_fullName = string.Concat(string.Join(":", this.InternalNamespaceParts), ":", this.Name));
		}

		public string GetNamespaceString(string separator)
		{
			// Falls back to "." when the separator is null or empty.
			return string.Join(!string.IsNullOrEmpty(separator) ? separator : ".", this.InternalNamespaceParts);
		}

		#endregion Нейминг

		#region Тайтл

		/// <summary>
		/// Bound to FileVirtualPath when first created; SetDirectoryPath rebinds it if the path
		/// changes afterwards.
		/// </summary>
		internal BXLocalize InternalTitle { get { return _title ?? (_title = new BXLocalize("title", this.FileVirtualPath)); } }
		public string Title
		{
			get { return this.InternalTitle.Text; }
			set { this.InternalTitle.SetupByText(value); }
		}

		#endregion Тайтл

		#region Описание

		internal BXLocalize InternalDescription { get { return _description ?? (_description = new BXLocalize("description", this.FileVirtualPath)); } }
		public string Description
		{
			get { return this.InternalDescription.Text; }
			set { this.InternalDescription.SetupByText(value); }
		}

		#endregion Описание

		#region Группа

		public BXComponentGroupInfo Group
		{
			get { return _group; }
			set
			{
				_group = value;
				// The group chain shares the component file path as its localization source.
				if (_group != null)
					_group.SetVirtualPath(this.FileVirtualPath);
			}
		}

		#endregion Группа

		#region Иконка

		/// <summary>
		/// Resolved once; if ToAbsolute throws, an empty string is cached and returned from then
		/// on.
		/// </summary>
		private static string defaultIconPath = null;
		public static string DefaultIconPath
		{
			get
			{
				if (defaultIconPath != null)
					return defaultIconPath;

				try
				{
					defaultIconPath = VirtualPathUtility.ToAbsolute("~/nordenex/images/component.gif");
				}
				catch
				{
					defaultIconPath = string.Empty;
				}
				return defaultIconPath;
			}
		}
		public string IconPath
		{
			get
			{
				// An empty stored path reads as the default icon, while WriteXml still sees the
				// empty field and omits it.
				return _iconPath.Length <= 0 ? DefaultIconPath : _iconPath;
			}
			set
			{
				_iconPath = value ?? string.Empty;
			}
		}

		#endregion Иконка

		#region Комплексный

		public bool IsComplex { get { return _isComplex; } set { _isComplex = value; } }

		#endregion Комплексный

		#region Индекс сортировки

		public int SortIndex { get { return _sortIndex; } set { _sortIndex = value; } }

		#endregion Индекс сортировки

		#region Путь компонента

		public string DirectoryPath { get { return _directoryPath; } }

		private void SetDirectoryPath(string path)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			// Rejects app-relative paths starting with "~"; the expected form is relative to the
			// components folder, such as "a/b/name".
			if (VirtualPathUtility.IsAppRelative(path))
				throw new ArgumentException("Is not app relative!", "path");

			_directoryPath = path;

			// Every cached value derived from the old path is dropped so the getters rebuild it
			// from the new one.
			_directoryVirtualPath = null;
			_fileVirtualPath = null;
			_namespaceParts = null;
			_namespacePartsRO = null;
			_name = null;
			_fullName = null;
			_isSystem = null;
			var virtualPath = VirtualPathUtility.Combine(this.DirectoryVirtualPath, DefaultComponentFileName);
			if (_title != null)
				_title.SetLocalizationVirtualPath(virtualPath);
			if (_description != null)
				_description.SetLocalizationVirtualPath(virtualPath);
			if (_group != null)
				_group.SetVirtualPath(virtualPath);
		}
		/// <summary>
		/// For "a/b/name" this yields "~/nordenex/components/a/b/name/"; an empty DirectoryPath
		/// yields empty.
		/// </summary>
		internal string DirectoryVirtualPath { get { return _directoryVirtualPath ?? (_directoryVirtualPath = !string.IsNullOrEmpty(this.DirectoryPath) ? VirtualPathUtility.AppendTrailingSlash(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash("~/nordenex/components/"), this.DirectoryPath)) : string.Empty); } }

		#endregion Путь компонента

		#region Вирт. путь фала file

		internal string FileVirtualPath { get { return _fileVirtualPath ?? (_fileVirtualPath = !string.IsNullOrEmpty(this.DirectoryVirtualPath) ? VirtualPathUtility.Combine(this.DirectoryVirtualPath, "component.ascx") : string.Empty); } }

		#endregion Вирт. путь фала file

		#region Локализация

		/// <summary>
		/// True only when title, description and, if present, the whole group chain are localized.
		/// </summary>
		internal bool IsLocalized()
		{
			return this.InternalTitle.IsLocalized && this.InternalDescription.IsLocalized && (this.Group == null || this.Group.IsLocalized());
		}

		internal void TryLocalize()
		{
			if (this.IsLocalized())
				return;

			this.InternalTitle.TryLocalize("Title");
			this.InternalDescription.TryLocalize("Description");
			if (this.Group != null)
				this.Group.TryLocalize();
		}

		#endregion Локализация

		#region Персистентность

		public bool IsPersistent { get { return _isPersistent; } private set { _isPersistent = value; } }

		#endregion Персистентность

		#region Системный

		/// <summary>
		/// True when the folder lies under ~/nordenex/components/nordenex/; cached until the path
		/// changes.
		/// </summary>
		public bool IsSystem
		{
			get
			{
				if (_isSystem.HasValue)
					return _isSystem.Value;

				try
				{
					// True for a directory virtual path such as
					// "~/nordenex/components/nordenex/x/", compared by prefix; any exception
					// counts as false.
					_isSystem = this.DirectoryVirtualPath.StartsWith(VirtualPathUtility.Combine(VirtualPathUtility.AppendTrailingSlash("~/nordenex/components/"), "nordenex/"), StringComparison.InvariantCulture);
				}
				catch
				{
					_isSystem = false;
				}
				return _isSystem.Value;
			}
		}

		#endregion Системный

		#endregion PROPSs

		#region ACTIONs

		public void Reset()
		{
			this.Reset(true);
		}

		/// <summary>
		/// ReadXml passes false so the path set by LoadFromXml and its caches survive. The group is
		/// reset, not removed.
		/// </summary>
		private void Reset(bool resetPath)
		{
			if (_title != null)
				_title.Reset();
			if (_description != null)
				_description.Reset();
			if (_group != null)
				_group.Reset();
			_iconPath = string.Empty;
			_isComplex = false;
			_sortIndex = BXComponent.DefaultSortIndex;

			_isPersistent = false;

			if (resetPath)
			{
				_directoryPath = string.Empty;
				_directoryVirtualPath = null;
				_fileVirtualPath = null;
				_name = null;
				_namespaceParts = null;
				_namespacePartsRO = null;
				_fullName = null;
				_isSystem = null;
			}
		}

		#endregion ACTIONs

		#region IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader xr)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");
			if (xr.MoveToContent() != XmlNodeType.Element || !string.Equals(xr.Name, "component", StringComparison.Ordinal))
				return;

			this.Reset(false);
			this.IsPersistent = true;

			// A value that fails to parse sets _sortIndex to 0, and isComplex to false.
			if (xr.MoveToAttribute("sortIndex") && !string.IsNullOrEmpty(xr.Value))
				Int32.TryParse(xr.Value, out _sortIndex);

			if (xr.MoveToAttribute("isComplex") && !string.IsNullOrEmpty(xr.Value))
				Boolean.TryParse(xr.Value, out _isComplex);

			if (xr.NodeType == XmlNodeType.Attribute)
				xr.MoveToElement();

			// An empty <component .../> carries only attributes, so there are no children to read.
			if (xr.IsEmptyElement)
				return;

			// Bits 1, 2, 4 and 8 mark title, description, group and iconPath; only the first
			// element of each kind is read.
			int flags = 0;
			while (xr.Read())
			{
				if (xr.NodeType == XmlNodeType.Element)
				{
					if ((flags & 0x1) == 0 && string.Equals(xr.Name, "title", StringComparison.Ordinal))
					{
						// Reading through a subtree means the outer reader resumes after the
						// child's end tag, so a nested "component" or "group" tag cannot end this
						// loop.
						using (XmlReader subTree = xr.ReadSubtree())
							this.InternalTitle.ReadXml(subTree);
						flags |= 0x1;
					}
					else if ((flags & 0x2) == 0 && string.Equals(xr.Name, "description", StringComparison.Ordinal))
					{
						using (XmlReader subTree = xr.ReadSubtree())
							this.InternalDescription.ReadXml(subTree);
						flags |= 0x2;
					}
					else if ((flags & 0x4) == 0 && string.Equals(xr.Name, "group", StringComparison.Ordinal))
					{
						// The path is set before reading so the group's title binds to this
						// component's file.
						_group = new BXComponentGroupInfo();
						_group.SetVirtualPath(this.FileVirtualPath);
						using (XmlReader subTree = xr.ReadSubtree())
							_group.ReadXml(subTree);
						flags |= 0x4;
					}
					else if ((flags & 0x8) == 0 && string.Equals(xr.Name, "iconPath", StringComparison.Ordinal))
					{
						// An absolute URI is stored as is; a relative one resolves against the
						// component folder, e.g. "icon.gif" under "a/name" becomes the
						// application-absolute path of ~/nordenex/components/a/name/icon.gif.
						string val = xr.ReadString();
						Uri path;
						if (!string.IsNullOrEmpty(val) && Uri.TryCreate(val, UriKind.RelativeOrAbsolute, out path))
						{
							if (path.IsAbsoluteUri)
								this.IconPath = path.AbsoluteUri;
							else
							{
								try
								{
									this.IconPath = VirtualPathUtility.ToAbsolute(VirtualPathUtility.Combine(this.DirectoryVirtualPath, path.ToString()));
								}
								catch
								{
									this.IconPath = path.AbsoluteUri;
								}
							}
						}
						flags |= 0x8;
					}
				}
				else if (xr.NodeType == XmlNodeType.EndElement && string.Equals(xr.Name, "component", StringComparison.Ordinal))
					break;
			}
		}

		public void WriteXml(XmlWriter xw)
		{
			if (xw == null)
				throw new ArgumentNullException("xw");

			xw.WriteStartElement("component");
			// Default sort index and false isComplex are omitted, matching the defaults ReadXml
			// assumes.
			if (_sortIndex != BXComponent.DefaultSortIndex)
				xw.WriteAttributeString("sortIndex", _sortIndex.ToString());
			if (_isComplex)
				xw.WriteAttributeString("isComplex", Boolean.TrueString);
			if (!this.InternalTitle.IsEmpty())
				this.InternalTitle.WriteXml(xw);
			if (!this.InternalDescription.IsEmpty())
				this.InternalDescription.WriteXml(xw);
			// An icon inside the component folder is written relative to it, e.g.
			// "/app/nordenex/components/a/name/icon.gif" becomes "icon.gif", which ReadXml
			// resolves back.
			if (!string.IsNullOrEmpty(_iconPath))
			{
				var iconPath = _iconPath;
				string dirVirtPath = string.Empty;
				try
				{
					dirVirtPath = VirtualPathUtility.ToAbsolute(this.DirectoryVirtualPath);
				}
				catch { }
				if (!string.IsNullOrEmpty(dirVirtPath) && iconPath.StartsWith(dirVirtPath, StringComparison.InvariantCultureIgnoreCase))
					iconPath = iconPath.Substring(dirVirtPath.Length);
				xw.WriteElementString("iconPath", iconPath);
			}
			if (_group != null)
				_group.WriteXml(xw);
			xw.WriteEndElement();

			_isPersistent = true;
		}

		#endregion
	}
}
