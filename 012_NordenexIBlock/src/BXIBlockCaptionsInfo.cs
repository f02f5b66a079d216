/*
 * Holds the sixteen caption strings an info block shows for its elements and sections, reads them
 * from and writes them back to a small XML document, and falls back to module messages for any
 * caption left empty. Load fills the private fields from XML text once per instance, the setters
 * store raw strings, and Save serializes the raw fields. A string from Save can therefore be fed
 * to Load on a fresh instance to restore the same captions. Only the getters apply the injected
 * encoder, and only to captions that have a value.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	public class BXIBlockCaptionsInfo
	{
		/// <summary>
		/// The tag constants name the child elements of the stored XML; which field each tag fills
		/// is fixed by the switch in Load and the writes in Save, not by where the constant sits
		/// among the field declarations.
		/// </summary>
		public const string elementNameTag = "en";
		private string elementName = String.Empty;

		public const string elementsNameTag = "es";
		private string elementsName = String.Empty;

		public const string addElementTag = "ae";
		private string addElement = String.Empty;

		public const string deleteElementTag = "de";
		private string deleteElement = String.Empty;

		public const string changeElementTag = "ce";
		private string changeElement = String.Empty;

		public const string sectionNameTag = "sn";
		private string sectionName = String.Empty;

		public const string sectionsNameTag = "ss";
		private string sectionsName = String.Empty;

		public const string changeSectionTag = "cs";
		private string addSection = String.Empty;

		private string changeSection = String.Empty;

		public const string deleteSectionTag = "ds";
		private string deleteSection = String.Empty;

		public const string addSectionTag = "as";
		private string newSection = String.Empty;

		/// <summary>
		/// Root element wrapping all caption elements; Load's switch never matches it, so it is
		/// read past, and Save always writes it even when every caption is empty.
		/// </summary>
		public const string rootNodeName = "rn";

		public const string newSectionTag = "ns";
		private string sectionList = String.Empty;

		public const string sectionListTag = "sl";
		private string modifyingSection = String.Empty;

		public const string modifyingSectionTag = "ms";
		private string newElement = String.Empty;

		public const string newElementTag = "ne";
		private string elementList = String.Empty;

		public const string elementListTag = "el";
		private string modifyingElement = String.Empty;

		public const string modifyingElementTag = "me";

		/// <summary>
		/// Set only after a Load that parsed its input without an exception; once true, later Load
		/// calls return at once.
		/// </summary>
		private bool isLoaded = false;
		private IBXTextEncoder encoder;

		/// <summary>
		/// The encoder must be non-null for any caption that gets a value, since the getters call
		/// it without a check; captions left empty never reach it.
		/// </summary>
		public BXIBlockCaptionsInfo(IBXTextEncoder Encoder)
		{
			encoder = Encoder;
		}

		public bool IsLoaded
		{
			get { return this.isLoaded; }
		}

		public string ElementName
		{
			// An empty or null caption returns the module message under "Module.ElementName"
			// without encoding; a set one, say "Product", comes back as whatever the encoder makes
			// of it. Every caption getter below follows this pattern with its own message key.
			get
			{
				if (String.IsNullOrEmpty(this.elementName))
					return BXIBlockModule.GetMessage("Module.ElementName");
				return encoder.Encode(this.elementName);
			}
			// Stores the value raw; encoding happens on read, so Save writes exactly what was set
			// here or read by Load. Setting an empty string brings back the default caption.
			set { this.elementName = value; }
		}

		public string ElementsName
		{
			get
			{
				if (String.IsNullOrEmpty(this.elementsName))
					return BXIBlockModule.GetMessage("Module.ElementsName");
				return encoder.Encode(this.elementsName);
			}
			set { this.elementsName = value; }
		}

		public string AddElement
		{
			get
			{
				if (String.IsNullOrEmpty(this.addElement))
					return BXIBlockModule.GetMessage("Module.AddElement");
				return encoder.Encode(this.addElement);
			}
			set { this.addElement = value; }
		}

		public string ChangeElement
		{
			get
			{
				if (String.IsNullOrEmpty(this.changeElement))
					return BXIBlockModule.GetMessage("Module.ChangeElement");
				return encoder.Encode(this.changeElement);
			}
			set { this.changeElement = value; }
		}

		public string DeleteElement
		{
			get
			{
				if (String.IsNullOrEmpty(this.deleteElement))
					return BXIBlockModule.GetMessage("Module.DeleteElement");
				return encoder.Encode(this.deleteElement);
			}
			set { this.deleteElement = value; }
		}

		public string SectionName
		{
			get
			{
				if (String.IsNullOrEmpty(this.sectionName))
					return BXIBlockModule.GetMessage("Module.SectionName");
				return encoder.Encode(this.sectionName);
			}
			set { this.sectionName = value; }
		}

		public string SectionsName
		{
			get
			{
				if (String.IsNullOrEmpty(this.sectionsName))
					return BXIBlockModule.GetMessage("Module.SectionsName");
				return encoder.Encode(this.sectionsName);
			}
			set { this.sectionsName = value; }
		}

		public string AddSection
		{
			get
			{
				if (String.IsNullOrEmpty(this.addSection))
					return BXIBlockModule.GetMessage("Module.AddSection");
				return encoder.Encode(this.addSection);
			}
			set { this.addSection = value; }
		}

		public string ChangeSection
		{
			get
			{
				if (String.IsNullOrEmpty(this.changeSection))
					return BXIBlockModule.GetMessage("Module.ChangeSection");
				return encoder.Encode(this.changeSection);
			}
			set { this.changeSection = value; }
		}

		public string DeleteSection
		{
			get
			{
				if (String.IsNullOrEmpty(this.deleteSection))
					return BXIBlockModule.GetMessage("Module.DeleteSection");
				return encoder.Encode(this.deleteSection);
			}
			set { this.deleteSection = value; }
		}

		public string NewSection
		{
			get
			{
				if (String.IsNullOrEmpty(this.newSection))
					return BXIBlockModule.GetMessage("Module.NewSection");
				return encoder.Encode(this.newSection);
			}
			set { this.newSection = value; }
		}

		public string SectionList
		{
			get
			{
				if (String.IsNullOrEmpty(this.sectionList))
					return BXIBlockModule.GetMessage("Module.SectionList");
				return encoder.Encode(this.sectionList);
			}
			set { this.sectionList = value; }
		}

		public string ModifyingSection
		{
			get
			{
				if (String.IsNullOrEmpty(this.modifyingSection))
					return BXIBlockModule.GetMessage("Module.ModifyingSection");
				return encoder.Encode(this.modifyingSection);
			}
			set { this.modifyingSection = value; }
		}

		public string NewElement
		{
			get
			{
				if (String.IsNullOrEmpty(this.newElement))
					return BXIBlockModule.GetMessage("Module.NewElement");
				return encoder.Encode(this.newElement);
			}
			set { this.newElement = value; }
		}

		public string ElementList
		{
			get
			{
				if (String.IsNullOrEmpty(this.elementList))
					return BXIBlockModule.GetMessage("Module.ElementList");
				return encoder.Encode(this.elementList);
			}
			set { this.elementList = value; }
		}

		public string ModifyingElement
		{
			get
			{
				if (String.IsNullOrEmpty(this.modifyingElement))
					return BXIBlockModule.GetMessage("Module.ModifyingElement");
				return encoder.Encode(this.modifyingElement);
			}
			set { this.modifyingElement = value; }
		}

		public void Load(string xmlString)
		{
			// Empty input leaves the defaults in place and isLoaded false; a call after a
			// successful load does nothing, so reloading needs a new instance.
			if (String.IsNullOrEmpty(xmlString) || this.isLoaded)
				return;

			try
			{
				using (XmlTextReader reader = new XmlTextReader(new StringReader(xmlString)))
				{
					// DTDs are skipped and, with no resolver, no external entity or schema is
					// fetched while reading.
					reader.DtdProcessing = DtdProcessing.Ignore;
					reader.XmlResolver = null;
					while (reader.Read())
					{
						// Only start elements matter; text, whitespace and end nodes are stepped
						// over, and an element whose name matches no tag, including the root, is
						// passed without reading its content.
						if (!(reader.NodeType.Equals(XmlNodeType.Element)))
							continue;
						switch (reader.Name)
						{
							case elementNameTag:
								// ReadString returns the element's text content; if a tag occurs
								// twice, the later one wins.
								this.elementName = reader.ReadString();
								break;

							case elementsNameTag:
								this.elementsName = reader.ReadString();
								break;

							case addElementTag:
								this.addElement = reader.ReadString();
								break;

							case deleteElementTag:
								this.deleteElement = reader.ReadString();
								break;

							case changeElementTag:
								this.changeElement = reader.ReadString();
								break;

							case sectionNameTag:
								// Goes through the property setter, which only stores the value,
								// so the effect equals the direct field writes in the other cases.
								this.SectionName = reader.ReadString();
								break;

							case sectionsNameTag:
								this.SectionsName = reader.ReadString();
								break;

							case addSectionTag:
								this.addSection = reader.ReadString();
								break;

							case deleteSectionTag:
								this.deleteSection = reader.ReadString();
								break;

							case changeSectionTag:
								this.changeSection = reader.ReadString();
								break;

							case newSectionTag:
								this.newSection = reader.ReadString();
								break;

							case sectionListTag:
								this.sectionList = reader.ReadString();
								break;

							case modifyingSectionTag:
								this.modifyingSection = reader.ReadString();
								break;

							case newElementTag:
								this.newElement = reader.ReadString();
								break;

							case elementListTag:
								this.elementList = reader.ReadString();
								break;

							case modifyingElementTag:
								this.modifyingElement = reader.ReadString();
								break;
						}

					}
				}
				// Reached only when the whole document parsed; a malformed document throws inside
				// the loop, so isLoaded stays false while captions read before the error keep
				// their new values.
				this.isLoaded = true;
			}
			catch (Exception)
			{
			}
		}

		public string Save()
		{
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = Encoding.Unicode;
			// The writer is disposed before sb is read, which flushes the closing tags into the
			// builder.
			using (XmlWriter writer = XmlWriter.Create(sb, settings))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement(rootNodeName);

				// Empty captions are left out, so they load back as empty and keep showing the
				// module defaults; with only elementName set to "Product", the result holds root
				// rn with the single child en containing Product.
				if (!String.IsNullOrEmpty(this.elementName))
					writer.WriteElementString(elementNameTag, this.elementName);

				if (!String.IsNullOrEmpty(this.elementsName))
					writer.WriteElementString(elementsNameTag, this.elementsName);

				if (!String.IsNullOrEmpty(this.addElement))
					writer.WriteElementString(addElementTag, this.addElement);

				if (!String.IsNullOrEmpty(this.deleteElement))
					writer.WriteElementString(deleteElementTag, this.deleteElement);

				if (!String.IsNullOrEmpty(this.changeElement))
					writer.WriteElementString(changeElementTag, this.changeElement);

				if (!String.IsNullOrEmpty(this.sectionName))
					writer.WriteElementString(sectionNameTag, this.sectionName);

				if (!String.IsNullOrEmpty(this.sectionsName))
					writer.WriteElementString(sectionsNameTag, this.sectionsName);

				if (!String.IsNullOrEmpty(this.addSection))
					writer.WriteElementString(addSectionTag, this.addSection);

				if (!String.IsNullOrEmpty(this.deleteSection))
					writer.WriteElementString(deleteSectionTag, this.deleteSection);

				if (!String.IsNullOrEmpty(this.changeSection))
					writer.WriteElementString(changeSectionTag, this.changeSection);

				if (!String.IsNullOrEmpty(this.newSection))
					writer.WriteElementString(newSectionTag, this.newSection);

				if (!String.IsNullOrEmpty(this.sectionList))
					writer.WriteElementString(sectionListTag, this.sectionList);

				if (!String.IsNullOrEmpty(this.modifyingSection))
					writer.WriteElementString(modifyingSectionTag, this.modifyingSection);

				if (!String.IsNullOrEmpty(this.newElement))
					writer.WriteElementString(newElementTag, this.newElement);

				if (!String.IsNullOrEmpty(this.elementList))
					writer.WriteElementString(elementListTag, this.elementList);

				if (!String.IsNullOrEmpty(this.modifyingElement))
					writer.WriteElementString(modifyingElementTag, this.modifyingElement);

				writer.WriteEndElement();
				writer.WriteEndDocument();
			}

			// The returned XML carries raw, unencoded captions; encoding is left to the getters
			// after a later Load.
			return sb.ToString();
		}
	}
}
