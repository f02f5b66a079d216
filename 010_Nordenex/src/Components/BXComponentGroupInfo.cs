/*
 * Describes a component group as a chain of group records linked through Parent, kept in a "group"
 * XML element. The constructor copies key, sort index and title from a BXComponentGroup and from
 * each of its ancestors. A virtual path set on one record is pushed into its title localization
 * and up through every parent, so the whole chain shares one localization source. For keys that
 * match a system group, ReadXml ignores the stored child elements and takes sort, title and parent
 * from the system group, and WriteXml writes only the key. Reading or writing marks the record as
 * persistent.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Nordenex.Components
{
	public sealed class BXComponentGroupInfo : IXmlSerializable
	{
		#region VARs

		private string _key = string.Empty;
		private BXLocalize _title;
		private int _sortIndex = 0;
		private BXComponentGroupInfo _parent;
		private string _virtualPath = string.Empty;
		private bool _isSystem = false;
		private bool _isPersistent = false;

		#endregion VARs

		#region CONSTRUCTORS

		public BXComponentGroupInfo()
			: base()
		{
		}

		/// <summary>
		/// Builds a parallel chain: each ancestor of group becomes a new record hung on the
		/// previous record's Parent, so a group with two ancestors yields three linked records.
		/// </summary>
		public BXComponentGroupInfo(BXComponentGroup group)
			: this()
		{
			if (group == null)
				throw new ArgumentNullException("group");

			this.Key = group.Key;
			this.IsSystem = FindSystemGroup(this.Key) != null;
			this.SortIndex = group.Sort;
			this.Title = group.Title;

			BXComponentGroupInfo curGroupInfo = this;
			for (BXComponentGroup curGroup = group.Parent; curGroup != null; curGroup = curGroup.Parent)
			{
				// Assigning through the Parent property pushes the current record's virtual path
				// into the new record before the cursor moves on to it.
				curGroupInfo =
					(curGroupInfo.Parent = new BXComponentGroupInfo());
				curGroupInfo.Key = curGroup.Key;
				curGroupInfo.IsSystem = FindSystemGroup(curGroup.Key) != null;
				curGroupInfo.SortIndex = curGroup.Sort;
				curGroupInfo.Title = curGroup.Title;
			}
		}

		#endregion CONSTRUCTORS

		#region ACTIONS

		#region Ключ

		public string Key { get { return _key; } set { _key = value ?? string.Empty; } }
		
		#endregion Ключ

		#region Заголовок

		/// <summary>
		/// The title is created on first use, bound to whatever VirtualPath holds then;
		/// SetVirtualPath rebinds it later.
		/// </summary>
		internal BXLocalize InternalTitle { get { return _title ?? (_title = new BXLocalize("title", this.VirtualPath)); } }
		public string Title
		{
			get { return this.InternalTitle.Text; }
			set { this.InternalTitle.SetupByText(value); }
		}

		#endregion Заголовок

		#region Индекс сортировки

		public int SortIndex { get { return _sortIndex; } set { _sortIndex = value; } }

		#endregion Индекс сортировки

		#region Виртуальный путь к файлу component.ascx

		internal string VirtualPath { get { return _virtualPath; } }

		/// <summary>
		/// Recurses through _parent so every ancestor ends up with the same path as this record.
		/// </summary>
		internal void SetVirtualPath(string virtualPath)
		{
			_virtualPath = virtualPath ?? string.Empty;
			if (_title != null)
				_title.SetLocalizationVirtualPath(_virtualPath);
			if (_parent != null)
				_parent.SetVirtualPath(_virtualPath);
		}

		#endregion Виртуальный путь к файлу component.ascx

		#region Родительская группа

		public BXComponentGroupInfo Parent { get { return _parent; } set { _parent = value; if (_parent != null) _parent.SetVirtualPath(this.VirtualPath); } }

		#endregion Родительская группа

		#region Системная

		internal bool IsSystem { get { return _isSystem; } private set { _isSystem = value; } }

		#endregion Системная

		#region Локализация

		/// <summary>
		/// True only when this record is a system group or has a localized title, and the same
		/// holds for every ancestor.
		/// </summary>
		internal bool IsLocalized()
		{
			return (this.IsSystem || this.InternalTitle.IsLocalized) && (this.Parent == null || this.Parent.IsLocalized());
		}
		/// <summary>
		/// Stops as soon as the whole chain reports localized; otherwise localizes this title under
		/// "Group" and repeats for the parent.
		/// </summary>
		internal void TryLocalize()
		{
			if (this.IsLocalized())
				return;
			this.InternalTitle.TryLocalize("Group");
			if (this.Parent != null)
				this.Parent.TryLocalize();
		}

		#endregion Локализация

		private static BXComponentGroup FindSystemGroup(string key)
		{
			if (string.IsNullOrEmpty(key))
				return null;
			foreach (BXComponentGroup group in BXComponentGroup.SystemGroups)
			{
				if (string.Equals(group.Key, key, StringComparison.Ordinal))
					return group;
			}
			return null;
		}

		public bool IsPersistent
		{
			get { return _isPersistent; }
			private set { _isPersistent = value; }
		}

		public void Reset()
		{
			this.Reset(true);
		}

		/// <summary>
		/// ReadXml passes false so a virtual path set by the owner before reading survives, and the
		/// title keeps its localization source.
		/// </summary>
		private void Reset(bool resetPath)
		{
			_key = string.Empty;
			if (_title != null)
				_title.Reset();
			_sortIndex = 0;
			if (resetPath)
				_virtualPath = string.Empty;
			_parent = null;

			_isSystem = false;
			_isPersistent = false;
		}

		#endregion ACTIONS

		#region ACTIONS : IXmlSerializable Members

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader xr)
		{
			if (xr == null)
				throw new ArgumentNullException("xr");
			// Leaves the record untouched unless the reader sits on a "group" element.
			if (xr.MoveToContent() != XmlNodeType.Element || !string.Equals(xr.Name, "group", StringComparison.Ordinal))
				return;

			this.Reset(false);
			this.IsPersistent = true;

			if(xr.MoveToAttribute("key") && !string.IsNullOrEmpty(xr.Value))
				_key = xr.Value;
			BXComponentGroup systemGroup = FindSystemGroup(_key);
			_isSystem = systemGroup != null;
			// A sortIndex that fails to parse leaves _sortIndex at 0; system groups skip it
			// because their sort is taken from the system list below.
			if (xr.MoveToAttribute("sortIndex") && !string.IsNullOrEmpty(xr.Value) && !_isSystem)
				Int32.TryParse(xr.Value, out _sortIndex);

			if (xr.NodeType == XmlNodeType.Attribute)
				xr.MoveToElement();
			
			int flags = 0;
			// An empty element such as <group key="x"/> has no children, so the loop is skipped.
			bool isEmptyGroup = xr.IsEmptyElement;
			while (!isEmptyGroup && xr.Read())
			{
				if (xr.NodeType == XmlNodeType.Element)
				{
					if (this.IsSystem)
						continue;

					// Bit 1 marks title and bit 2 marks parent, so only the first element of each
					// kind is read.
					if ((flags & 1) == 0 && string.Equals(xr.Name, "title", StringComparison.Ordinal))
					{
						this.InternalTitle.ReadXml(xr);
						flags |= 1;
					}
					else if ((flags & 2) == 0 && string.Equals(xr.Name, "parent", StringComparison.Ordinal))
					{
						if (!xr.IsEmptyElement)
						{
							// The subtree reader keeps the nested group's own closing "group" tag
							// from ending this loop; after disposal the outer reader resumes after
							// the parent element.
							using (XmlReader subTree = xr.ReadSubtree())
							{
								subTree.MoveToContent();
								if (subTree.ReadToDescendant("group"))
									(_parent = new BXComponentGroupInfo()).ReadXml(subTree);
							}
						}
						flags |= 2;
					}
				}
				else if (xr.NodeType == XmlNodeType.EndElement && string.Equals(xr.Name, "group", StringComparison.Ordinal))
					break;
			}

			// необходимо перезаписать локализованные данные
			if (this.IsSystem)
			{
				// System group data replaces whatever the file held, including any parent read
				// earlier.
				_sortIndex = systemGroup.Sort;
				this.InternalTitle.SetupByText(systemGroup.Title);
				if (systemGroup.Parent != null)
				{
					this.Parent = new BXComponentGroupInfo(systemGroup.Parent);
				}
			}

		}

		public void WriteXml(XmlWriter xw)
		{
			if (xw == null)
				throw new ArgumentNullException("xw");

			xw.WriteStartElement("group");

			xw.WriteAttributeString("key", _key);
			// Only the key is written for system groups, since ReadXml restores the rest from the
			// system list.
			if (!this.IsSystem)
			{
				if (_sortIndex != 0)
					xw.WriteAttributeString("sortIndex", _sortIndex.ToString());
				if (!this.InternalTitle.IsEmpty())
					this.InternalTitle.WriteXml(xw);
				if (_parent != null)
				{
					xw.WriteStartElement("parent");
					_parent.WriteXml(xw);
					xw.WriteEndElement();
				}
			}

			xw.WriteEndElement();

			_isPersistent = true;
		}

		#endregion ACTIONS : IXmlSerializable Members
	}
}
