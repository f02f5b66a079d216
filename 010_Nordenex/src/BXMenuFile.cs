/*
 * Keeps an ordered list of menu items in step with an XML menu file. Load reads the file with a
 * forward-only reader and builds one item per menuitem element, filling it from the child elements
 * that follow, then sorts the list with the item sort comparer. Save puts the list in ascending
 * Sort order and writes the same element layout back. After a write, the written path becomes the
 * target of the parameterless Save. The remembered path is the only state the two share.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Nordenex.IO;
using Nordenex.DataTypes;
using Nordenex.Configuration;

namespace Nordenex
{
    [Obsolete("use BXPublicMenu")]
    public class BXMenuFile : List<BXPublicMenuItem>
    {
        /// <summary>
        /// Load lowercases each element name before comparing it with these names, so they must
        /// stay lowercase to match.
        /// </summary>
        private const string MenuElement = "menu";
        private const string MenuItemElement = "menuitem";
        private const string TitleElement = "title";
        private const string LinkElement = "link";
        private const string SortElement = "sort";
        private const string ParamElement = "parameter";
        private const string NameAttr = "name";
        private const string ValueAttr = "value";
        private const string ConditionElement = "condition";
        private const string TypeAttr = "type";
        private const string ExtraLinksElement = "links";

        private string resourceFilePath;
        /// <summary>
        /// Returns an empty string rather than null when no path has been set or loaded.
        /// </summary>
        public string ResourceFileVirtualPath
        {
            get
            {
                if (!String.IsNullOrEmpty(this.resourceFilePath))
                {
                    return BXPath.ToVirtualRelativePath(resourceFilePath);
                }
                return String.Empty;
            }
        }

        protected BXMenuFile() { ; }

        /// <summary>
        /// Loads at once; a missing file only records the path and reads nothing.
        /// </summary>
        protected BXMenuFile(string resourceFilePath)
        {
            Load(resourceFilePath);
        }

        /// <summary>
        /// The path is stored before the existence check, so a later Save() writes to it even when
        /// nothing was read. With a missing file the list also keeps whatever it already held,
        /// because Clear is only reached once the file is open.
        /// </summary>
        protected void Load(string resourceFilePath)
        {
            this.resourceFilePath = resourceFilePath;
            if (!File.Exists(resourceFilePath))
            {
                return;
            }

            using (XmlTextReader reader = new XmlTextReader(resourceFilePath))
            {
                // With no resolver, the reader does not fetch external DTDs or entities that the
                // file references.
                reader.XmlResolver = null;
                this.Clear();
                BXPublicMenuItem menuItem = null;

                //read menu element && menuitems
                if (reader.Read() && reader.Read())
                {
                    // The two reads before the loop skip the first two nodes, and every later node
                    // goes through the switch. End elements, whitespace and names with no case,
                    // such as menu and links, fall through without effect.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.EndElement)
                        {
                            string elementName = reader.Name.ToLower();
                            switch (elementName)
                            {
                                // An item is committed only when the next menuitem starts or after
                                // the loop, so child elements always fill the most recent item.
                                case BXMenuFile.MenuItemElement:
                                    if (menuItem != null)
                                    {
                                        this.Add(menuItem);
                                    }
                                    menuItem = new BXPublicMenuItem();
                                    break;
                                case BXMenuFile.TitleElement:
                                    menuItem.Title = reader.ReadString();
                                    break;
                                case BXMenuFile.SortElement:
                                    // Sort text that is not numeric throws FormatException and
                                    // ends the load with the list partly built.
                                    menuItem.Sort = Int32.Parse(reader.ReadString());
                                    break;
                                case BXMenuFile.ConditionElement:
                                    menuItem.Condition = reader.GetAttribute(BXMenuFile.ValueAttr);
                                    // Enum.Parse here is case-sensitive and throws when the type
                                    // attribute is missing or names no ConditionType member.
                                    menuItem.ConditionType = (ConditionType)Enum.Parse(typeof(ConditionType), reader.GetAttribute(BXMenuFile.TypeAttr));
                                    break;
                                case BXMenuFile.ParamElement:
                                    menuItem.ParamName = reader.GetAttribute(BXMenuFile.NameAttr);
                                    menuItem.ParamValue = reader.GetAttribute(BXMenuFile.ValueAttr);
                                    break;
                                case BXMenuFile.LinkElement:
                                    // Link elements are matched at any depth, so those nested in
                                    // links, as Save writes them, are read. Whitespace and leading
                                    // slashes or backslashes are stripped, e.g. " /news/a.aspx "
                                    // becomes "news/a.aspx".
                                    menuItem.Links.Add(reader.ReadString().Trim().TrimStart('/', '\\'));
                                    break;
                            }
						}
                    }
                }
                // Commits the last item, which no following menuitem pushed into the list.
                if (menuItem != null)
                {
                    this.Add(menuItem);
                }

                this.Sort(new BXPublicMenuItemSortComparer());
            }
        }
        public void Save()
        {
            // Does nothing when no path is known, since Save(string) returns on an empty path.
            Save(this.resourceFilePath);
        }

        public virtual void Save(string filePath)
        {
            // Nothing is written when no path is known.
            if (String.IsNullOrEmpty(filePath))
            {
                return;
            }

            //sort by sort value
            for (int i = 0; i < this.Count - 1; i++)
            {
                // For each position i, any later item whose Sort is less than or equal is swapped
                // in, so the list ends in ascending Sort order. Because equal values also swap,
                // items sharing a Sort can change places: Sorts 10a,10b become 10b,10a.
                for (int j = i + 1; j < this.Count; j++)
                {
                    if (this[i].Sort >= this[j].Sort)
                    {
                        BXPublicMenuItem temp = this[i];
                        this[i] = this[j];
                        this[j] = temp;
                    }
                }
            }

			// Overwrites the file in the configured default encoding; the using block disposes the
			// writer, which flushes and closes it.
			using (XmlTextWriter writer = new XmlTextWriter(filePath, BXConfigurationUtility.DefaultEncoding))
            {
                writer.Formatting = Formatting.Indented;
                writer.WriteStartDocument();
                writer.WriteStartElement(BXMenuFile.MenuElement);

                foreach (BXPublicMenuItem menuItem in this)
                {
                    writer.WriteStartElement(BXMenuFile.MenuItemElement);

                    writer.WriteStartElement(BXMenuFile.TitleElement);
                    writer.WriteString(menuItem.Title);
                    writer.WriteEndElement();
                    writer.WriteStartElement(BXMenuFile.SortElement);
                    writer.WriteString(menuItem.Sort.ToString());
                    writer.WriteEndElement();

                    // The parameter element is written only when both name and value are
                    // non-empty, so a half-filled pair is dropped from the file.
                    if (!string.IsNullOrEmpty(menuItem.ParamName) && !string.IsNullOrEmpty(menuItem.ParamValue))
                    {
                        writer.WriteStartElement(BXMenuFile.ParamElement);
                        writer.WriteAttributeString(BXMenuFile.NameAttr, menuItem.ParamName);
                        writer.WriteAttributeString(BXMenuFile.ValueAttr, menuItem.ParamValue);
                        writer.WriteEndElement();
                    }

                    // The condition element is always written, so when Load reads a file produced
                    // here it finds a type attribute.
                    writer.WriteStartElement(BXMenuFile.ConditionElement);
                    writer.WriteAttributeString(BXMenuFile.TypeAttr, menuItem.ConditionType.ToString());
                    writer.WriteAttributeString(BXMenuFile.ValueAttr, menuItem.Condition);
                    writer.WriteEndElement();

                    //extra links
                    writer.WriteStartElement(ExtraLinksElement);
                    foreach (string link in menuItem.Links)
                    {
                        if (link != null)
                        {
                            // Each link gets the same trimming that Load applies. Links that BXUri
                            // does not class as absolute, judged on the untrimmed string, are then
                            // made app-relative; any exception there keeps the trimmed form.
                            string normalLink = link.Trim().TrimStart('/', '\\');
                            try
                            {
                                if (BXUri.GetUriType(link) != BXUriType.Absolute)
                                    normalLink = BXUri.ToAppRelativeUri(normalLink);
                            }
                            catch { }

                            writer.WriteStartElement(BXMenuFile.LinkElement);
                            writer.WriteString(normalLink);
                            writer.WriteEndElement();
                        }
                    }
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
            }
            // The path is recorded only after a write that did not throw.
            this.resourceFilePath = filePath;
        }
    }
}
