/*
 * Models syndication-feed XML as a tree of elements that can be read from an XmlReader and written
 * back to an XmlWriter. BXSyndicationElement is the generic node: reading captures its name,
 * prefix, namespace declarations and other attributes, and keeps its children as raw inner XML.
 * Saving writes that inner XML back verbatim unless element extensions have been added. Child
 * objects are built by asking the element's own factories in order, then its producer; RSS 2.0
 * elements add a default factory as a last resort and are never prefixed. BXSyndicationElementText
 * stores a whole element's outer XML and replays it, while BXRss20ChannelTextInput parses and
 * writes the four fixed children of an RSS textInput.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Web;

namespace Nordenex.Services.Syndication
{
	public class BXSyndicationElement : IBXSyndicationElement
	{
		/// <summary>
		/// Fallback factory that CreateElement asks when none of ElementFactories yields an
		/// element; it stays null with the parameterless constructor.
		/// </summary>
		protected IBXSyndicationElementFactory _producer = null;

		/// <summary>
		/// Qualified name of the element; XmlName takes its local name from here.
		/// </summary>
		protected BXXmlUniversalName du = null;
		System.String _prefix = String.Empty;
		/// <summary>
		/// Raw markup of the children, captured by ReadFromXml; SaveElementExtensionsToXml writes
		/// it back only while ElementExtensions is empty.
		/// </summary>
		String _innerXml = String.Empty;
		private BXXmlNamespaceCollection _namespaces = null;
		/// <summary>
		/// Cached result of XmlName; the Prefix and XmlUniversalName setters reset it to null so it
		/// is rebuilt on the next read.
		/// </summary>
		private string _name = null;
		private BXSyndicationAttributeCollection _attributeExtensions = null;
		private BXSyndicationElementCollection _elementExtensions = null;
		private BXSyndicationElementFactoryCollection _elementFactories = null;

		protected  BXSyndicationElement()
		{
		}

		protected BXSyndicationElement(IBXSyndicationElementFactory producer)
		{
			_producer = producer;
		}

		public IBXSyndicationElementFactory Producer
		{
			get { return _producer; }
		}

		public virtual IBXSyndicationElement CreateElement(BXXmlUniversalName name)
		{
			if (name == null)
				return null;

			IBXSyndicationElement el = null;
			System.Collections.Generic.IList<IBXSyndicationElementFactory> factories = ElementFactories;

			// The increment clause runs after the empty body, so each pass asks one factory, and
			// the condition stops at the first non-null result or the end of the list; with
			// factories A and B, where A returns null, B's element is returned.
			for (int i = 0; (i < factories.Count) && (el == null); el = factories[i].CreateInstance(name), i++) ;

			if ((el == null) && (_producer != null))
				el = _producer.CreateInstance(name);

			return el;
		}

		public virtual void ReadElementExtension(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// A name no factory recognises still yields a generic element, so unknown extensions
			// are kept rather than dropped.
			IBXSyndicationElement el = CreateElement(new BXXmlUniversalName(reader)) ?? (new BXSyndicationElement());

			el.ReadFromXml(reader);
			ElementExtensions.Add(el);
		}

		protected String ReadXmlAttributeString(XmlReader reader, string attrName, String defaultValue)
		{
			return BXSyndicationXmlHelpler.ReadXmlAttributeString(reader, attrName, defaultValue);
		}

		protected int ReadXmlAttributeInt32(XmlReader reader, string attrName, int defaultValue)
		{
			return BXSyndicationXmlHelpler.ReadXmlAttributeInt32(reader, attrName, defaultValue);
		}

		protected bool ReadXmlAttributeBoolean(XmlReader reader, string attrName, bool defaultValue)
		{
			return BXSyndicationXmlHelpler.ReadXmlAttributeBoolean(reader, attrName, defaultValue);
		}

		protected String ReadXmlElementString(XmlReader reader, String defaultValue)
		{
			return BXSyndicationXmlHelpler.ReadXmlElementString(reader, defaultValue);
		}

		protected int ReadXmlElementInt32(XmlReader reader, int defaultValue)
		{
			return BXSyndicationXmlHelpler.ReadXmlElementInt32(reader, defaultValue);
		}

		protected DateTime? ReadXmlElementDateTime(XmlReader reader, BXSyndicationDateTimeFormat format, out String source, DateTime? defaultValue)
		{
			return BXSyndicationXmlHelpler.ReadXmlElementDateTime(reader, format, out source, defaultValue);
		}

		public virtual BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return this.du;
			}
			set
			{
				this.du = value;

				if (this._name != null)
					this._name = null;
			}
		}

		public virtual BXXmlNamespaceCollection XmlNamespaces 
		{
			get { return this._namespaces ?? (this._namespaces = new BXXmlNamespaceCollection()); }
		}

		public virtual String Prefix
		{
			get { return _prefix; }
			set 
			{
				_prefix = value ?? String.Empty;  
				
				if (_name != null)
					_name  = null;  
			}
		}

		public virtual String XmlName
		{
			get 
			{
				// Example: prefix "dc" and local name "creator" give "dc:creator"; an empty prefix
				// gives just "creator", and no universal name gives an empty string.
				return _name ?? (_name = ((du != null) ? (!String.IsNullOrEmpty(_prefix) ? _prefix + ":" + du.XmlLocalName : du.XmlLocalName) : String.Empty)); 
			}
		}
		
		public virtual BXSyndicationAttributeCollection AttributeExtensions
		{
			get { return this._attributeExtensions ?? (_attributeExtensions = new BXSyndicationAttributeCollection()); }
		}
	
		public virtual BXSyndicationElementCollection ElementExtensions
		{
			get { return this._elementExtensions ?? (_elementExtensions = new BXSyndicationElementCollection()); }
		}
		
		public virtual BXSyndicationElementFactoryCollection ElementFactories
		{
			get { return this._elementFactories ?? (_elementFactories = new BXSyndicationElementFactoryCollection()); }
		}

		public virtual void SaveToXml(XmlWriter writer)
		{
			this.SaveToXml(writer, null);
		}

		public virtual void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// An element without a name is skipped and nothing is written, rather than a nameless
			// tag.
			if (this.XmlUniversalName == null)
				return;

			if (this.Prefix.Length > 0)
				writer.WriteStartElement(this.Prefix, this.XmlUniversalName.XmlLocalName, this.XmlUniversalName.XmlNameSpace);
			else
				writer.WriteStartElement(this.XmlUniversalName.XmlLocalName, this.XmlUniversalName.XmlNameSpace);
				
			// Attributes go first because XmlWriter accepts attributes only while the start tag is
			// still open.
			SaveAttributeExtensionsToXml(writer, options);
			SaveElementExtensionsToXml(writer, options);
			writer.WriteEndElement();
		}

		protected void SaveAttributeExtensionsToXml(XmlWriter writer)
		{
			this.SaveAttributeExtensionsToXml(writer, null);
		}

		protected void SaveAttributeExtensionsToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Namespace declarations are written as xmlns attributes ahead of the other
			// attributes.
			foreach (BXXmlNamespace ns in this.XmlNamespaces)
				writer.WriteAttributeString("xmlns", ns.Name, null, ns.Uri);

			foreach (BXSyndicationElementAttribute ext in this.AttributeExtensions)
			{
				if (ext == null)
					continue;

				var du = ext.XmlUniversalName;
				string value = ext.Value;

				// Entries with no name or a null value are skipped, but an empty string value is
				// still written.
				if ((du == null) || (value == null))
					continue;

				if (ext.Prefix.Length > 0)
					writer.WriteAttributeString(ext.Prefix, du.XmlLocalName, du.XmlNameSpace, value);
				else
					writer.WriteAttributeString(du.XmlLocalName, du.XmlNameSpace, value);
			}
		}
		
		protected void SaveElementExtensionsToXml(XmlWriter writer)
		{
			this.SaveElementExtensionsToXml(writer, null);
		}

		protected void SaveElementExtensionsToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			int count = this.ElementExtensions.Count;

			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					IBXSyndicationElement el = this.ElementExtensions[i];

					// Children are saved through the one-argument overload, so the options given
					// here are not passed on to them.
					if (el != null)
						el.SaveToXml(writer);
				}
			}
			else if (!String.IsNullOrEmpty(this.InnerXml))
			{
				// The captured inner XML is used only when there are no extensions, so adding any
				// extension replaces that markup on output.
				writer.WriteRaw(this.InnerXml);
			}
		}

		protected void SaveElementContent(String content, XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (String.IsNullOrEmpty(content))
				return;

			if (writer == null)
				throw new ArgumentNullException("writer");

			// CDATA is the default: null options also mean CDATA, so markup in the content is not
			// escaped.
			if ((options == null) || options.UseCData)
				writer.WriteCData(content);
			else
				writer.WriteString(content);
		}

		public virtual String InnerXml
		{
			get { return (_innerXml); }
		}

		protected void ReadAttributeExtensionsFromXml(XmlReader reader, params String[] ignoredNames)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Skips whitespace, comments and declarations so that the attribute walk starts on the
			// element itself.
			reader.MoveToContent();

			if (this.AttributeExtensions.Count > 0)
				this.AttributeExtensions.Clear();

			if (this.XmlNamespaces.Count > 0)
				this.XmlNamespaces.Clear();

			if (!reader.HasAttributes)
				return;

			bool filterIgnored = ((ignoredNames != null) && (ignoredNames.Length > 0));

			while (reader.MoveToNextAttribute())
			{
				// A default-namespace declaration is recorded with an empty name; ToUpperInvariant
				// makes the xmlns test case-insensitive.
				if (String.Equals(reader.Name.ToUpperInvariant(), "XMLNS", StringComparison.Ordinal))
					this.XmlNamespaces.Add(new BXXmlNamespace(reader.Value, String.Empty));
				else if (String.Equals(reader.Prefix.ToUpperInvariant(), "XMLNS", StringComparison.Ordinal))
					this.XmlNamespaces.Add(new BXXmlNamespace(reader.Value, reader.LocalName));
				else
				{
					// Ignored names are matched ordinally against the qualified attribute name,
					// e.g. "xml:lang" for a prefixed attribute or "version" for an unprefixed one.
					if (filterIgnored && (Array.FindIndex(ignoredNames, obj => String.Equals(obj, String.IsNullOrEmpty(reader.Prefix) ? reader.LocalName : reader.Prefix + ":" + reader.LocalName)) >= 0))
						continue;
			
					this.AttributeExtensions.Add(new BXSyndicationElementAttribute(new BXXmlUniversalName(reader.LocalName, reader.NamespaceURI), reader.Prefix, reader.Value));
				}
			}

			// Moves the reader from the last attribute back to the element node, so callers can go
			// on to read content or call ReadSubtree.
			reader.MoveToElement();
		}

		public virtual bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");
			
			reader.MoveToContent();

			// Name and prefix are assigned to the fields directly, which bypasses the property
			// setters and their overrides.
			this.du = new BXXmlUniversalName(reader);
			this._prefix = reader.Prefix;

			if (this.AttributeExtensions.Count > 0)
				this.AttributeExtensions.Clear();

			// Passing null disables filtering, so every attribute that is not a namespace
			// declaration is kept.
			ReadAttributeExtensionsFromXml(reader, null);

			// Children are not parsed into extensions here; earlier ones are dropped, so SaveToXml
			// writes back the captured inner XML.
			if (this.ElementExtensions.Count > 0)
				this.ElementExtensions.Clear();

			if (!reader.IsEmptyElement)
			{
				// A subtree reader keeps the read inside this element; once it is disposed, the
				// outer reader sits on the element's end tag.
				using (XmlReader subReader = reader.ReadSubtree())
				{
					subReader.MoveToContent();
					_innerXml = subReader.ReadInnerXml();
				}
			}
			
			return true;
		}
	}
	
	/// <summary>
	/// Keeps an element's complete outer XML as text and writes it back unchanged; its name lives
	/// in its own field, which the XmlUniversalName override uses in place of the base field.
	/// </summary>
	public class BXSyndicationElementText : BXSyndicationElement
	{
		BXXmlUniversalName _xmlUniversalName = null;
		string _xmlContents = String.Empty;

		public BXSyndicationElementText()
		{
		}

		public BXSyndicationElementText(BXXmlUniversalName universalName)
		{
			_xmlUniversalName = universalName;
		}

		public String XmlContents
		{
			get { return this._xmlContents; }
			set { this._xmlContents = value ?? String.Empty; }
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return this._xmlUniversalName;
			}
			set
			{
				this._xmlUniversalName = value;
			}
		}

		public override void SaveToXml(XmlWriter writer)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Stored markup takes priority; without it, an empty element with the stored name is
			// written, and with neither nothing is written.
			if (!String.IsNullOrEmpty(this._xmlContents))
				writer.WriteRaw(this._xmlContents);
			else if (this._xmlUniversalName != null)
				writer.WriteElementString(this._xmlUniversalName.XmlLocalName, this._xmlUniversalName.XmlNameSpace, String.Empty);
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Expects the reader to be on the element already, since no MoveToContent is done
			// here.
			this._xmlUniversalName = new BXXmlUniversalName(reader.LocalName, reader.NamespaceURI);
			// ReadOuterXml takes the whole element, children included, and advances the reader
			// past it.
			this._xmlContents = reader.ReadOuterXml();

			return true;
		}
	}

	/// <summary>
	/// Base for RSS 2.0 elements: names are never prefixed, and element creation falls back to the
	/// shared RSS 2.0 factory.
	/// </summary>
	public abstract class BXRss20Element : BXSyndicationElement
	{
		protected BXRss20Element()
		{
		}

		protected BXRss20Element(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		public IBXSyndicationElementFactory DefaultFactory
		{
			// Uses the producer when one was supplied, otherwise BXRss20ElementFactory.Current.
			get { return (((this.Producer) ?? BXRss20ElementFactory.Current)); }
		}

		public override IBXSyndicationElement CreateElement(BXXmlUniversalName name)
		{
			if (name == null)
				return null;

			// When a producer is set, DefaultFactory returns that same producer, which the base
			// call has already asked; the fallback adds a new candidate only when there is no
			// producer.
			return (base.CreateElement(name) ?? this.DefaultFactory.CreateInstance(name));
		}

		public override String Prefix
		{
			get
			{
				return String.Empty;
			}
			set
			{
				// Setting a prefix is refused; the base ReadFromXml writes the prefix field
				// directly, so reading a prefixed element does not reach this throw.
				throw new NotSupportedException();
			}
		}
	}
	
	public class BXRss20ChannelTextInput : BXRss20Element
	{
		/// <summary>
		/// Fixed name shared by every instance; the XmlUniversalName setter refuses to change it.
		/// </summary>
		private static readonly BXXmlUniversalName _universalName = new BXXmlUniversalName("textInput");
		string _title = String.Empty;
		string _description = String.Empty;
		string _name = String.Empty;
		string _link = String.Empty;

		public BXRss20ChannelTextInput() 
		{
		}

		public BXRss20ChannelTextInput(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		/// <summary>
		/// The result of ReadFromXml is ignored, so a reader that is not on a textInput element
		/// leaves all four values empty.
		/// </summary>
		public BXRss20ChannelTextInput(XmlReader reader)
		{
			this.ReadFromXml(reader);
		}
		
		public static BXXmlUniversalName Rss20ElementUniversalName
		{
			get { return _universalName; }
		}

		public override BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return _universalName;
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public String Title
		{
			get { return _title; }
			// Null is stored as an empty string, so the four text properties never return null.
			set { _title = ((value != null) ? (value) : (String.Empty)); }
		}
	
		public String Description
		{
			get { return _description; }
			set { _description = ((value != null) ? (value) : (String.Empty)); }
		}

		public String Name
		{
			get { return _name; }
			set { _name = ((value != null) ? (value) : (String.Empty)); }
		}
		
		public String Link
		{
			get { return _link; }
			set { _link = ((value != null) ? (value) : (String.Empty)); }
		}

		public override void SaveToXml(XmlWriter writer, BXSyndicationElementXmlSavingOptions options)
		{
			if (writer == null)
				throw new ArgumentNullException("writer");

			// Writes description, title, link and name in that order; attribute and element
			// extensions are not written.
			writer.WriteStartElement("textInput");

			writer.WriteStartElement("description");
			this.SaveElementContent(_description, writer, options);
			writer.WriteEndElement();

			writer.WriteStartElement("title");
			this.SaveElementContent(_title, writer, options);
			writer.WriteEndElement();

			// Link is written as escaped text, while the other three go through
			// SaveElementContent, which leaves an empty element for an empty value.
			writer.WriteElementString("link", _link);

			writer.WriteStartElement("name");
			this.SaveElementContent(_name, writer, options);
			writer.WriteEndElement();
			
			writer.WriteEndElement();
		}

		public override bool ReadFromXml(XmlReader reader)
		{
			if (reader == null)
				throw new ArgumentNullException("reader");

			// Returns false without changing any state when the reader is not on a textInput
			// element.
			if ((reader.MoveToContent() != XmlNodeType.Element) || !BXXmlUniversalName.IsBelongsTo(Rss20ElementUniversalName, reader))
				return (false);

			this.ElementExtensions.Clear();
			this.AttributeExtensions.Clear();

			// Values are reset first, so that values from an earlier read do not survive a
			// document that omits a child.
			_description = _title = _link = _name = String.Empty;

			// <textInput/> counts as a successful read and leaves all four values empty.
			if (reader.IsEmptyElement)
				return (true);

			using (XmlReader subReader = reader.ReadSubtree())
			{
				// Bit mask of children already taken: bit 0 description, 1 title, 2 link, 3 name.
				// After description and link it is 1 | 4 = 5, and 0x0f (15) means all four have
				// been read and ends the loop.
				int read = 0;
				subReader.MoveToContent();
				// Consumes the textInput start tag so the loop begins on its first child.
				subReader.ReadStartElement();

				// The loop stops once all four children are read or the subtree runs out; unknown
				// children are skipped and not kept as extensions.
				do
				{
					// In a do-while, continue jumps to the loop condition, so non-element nodes
					// are passed over by the Read call there.
					if (subReader.NodeType != XmlNodeType.Element)
						continue;

					// Only the first occurrence of each child is taken, and later duplicates fail
					// the bit test. Names are compared ordinally on the qualified name, so a
					// prefixed child does not match.
					if (((read & (1 << 0)) == 0) && String.Equals(subReader.Name, "description", StringComparison.Ordinal))
					{
						_description = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 0);
					}
					else if (((read & (1 << 1)) == 0) && String.Equals(subReader.Name, "title", StringComparison.Ordinal))
					{
						_title = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 1);
					}
					else if (((read & 1 << 2) == 0) && String.Equals(subReader.Name, "link", StringComparison.Ordinal))
					{
						_link = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 2);
					}
					
					// Tested in its own if rather than in the else-if chain, so it is checked
					// again in the same pass after one of the other branches has run.
					if (((read & (1 << 3)) == 0) && String.Equals(subReader.Name, "name", StringComparison.Ordinal))
					{
						_name = this.ReadXmlElementString(subReader, String.Empty);
						read |= (1 << 3);
					}
				} while ((read != 0x0f) && subReader.Read());
			}

			return (true);
		}
	}
}
