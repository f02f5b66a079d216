/*
 * Keeps the assemblies list of a compilation section in step with its XML. Entries are add
 * elements found by their assembly attribute, and adding an entry either reuses the matching
 * element or appends a new one to the section root.
 */
using System;
using System.Collections.Generic;
using Nordenex.DataTypes;
using System.Xml;

namespace Nordenex.Configuration
{
	/// <summary>
	/// The system.web/compilation/assemblies section: each entry is an "add" element whose
	/// assembly attribute is both its key and its value.
	/// </summary>
	public class BXCompilationAssemblies : BXWebConfigSection<string>
	{
		public BXCompilationAssemblies(XmlNode assembliesRoot)
			: base(assembliesRoot)
		{

		}

		protected override void AddNode(string key, string value)
		{
			XmlNode sectionNode = this.FindNodeByKey(key);
			if (sectionNode == null)
			{
				sectionNode = sectionRoot.OwnerDocument.CreateElement("add");
				sectionRoot.AppendChild(sectionNode);
			}
			// Appending an attribute with the same name as an existing one replaces it, so a
			// reused element keeps one assembly attribute. A null value stores the key.
			XmlAttribute assemblyAttribute = (XmlAttribute)sectionRoot.OwnerDocument.CreateNode(XmlNodeType.Attribute, "assembly", sectionNode.NamespaceURI);
			assemblyAttribute.Value = value ?? key;
			sectionNode.Attributes.Append(assemblyAttribute);
		}
		protected override XmlNode FindNodeByKey(string key)
		{
			BXParamsBag<string> parameters = new BXParamsBag<string>();
			parameters.Add("assembly", key);
			return this.FindNode("add", parameters);
		}

		public override string this[string key]
		{
			get
			{
				if (ContainsKey(key))
					return FindNodeByKey(key).Attributes["assembly"].Value;

				// An absent key throws instead of returning null, as a dictionary indexer does.
				throw new KeyNotFoundException();
			}
			set
			{
				Add(key, value);
			}
		}
	}
}
