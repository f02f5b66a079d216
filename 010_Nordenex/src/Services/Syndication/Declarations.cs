using System;
using System.Xml;

namespace Nordenex.Services.Syndication
{
#if false // Duplicate of BXAtom10LinkRelationType in Atom10Link.cs, the fuller copy, which is built.
	public enum BXAtom10LinkRelationType
	{
		Alternate = 0,
		Related = 1,
		Self = 2,
		Enclosure = 3,
		Via = 4
	}
#endif

	/// <summary>
	/// Flags combine; All accepts any of the three formats.
	/// </summary>
	[Flags]
	public enum BXSyndicationDateTimeFormat
	{
		Rfc1123 = 1,
		Iso8601 = 2,
		Rfc3339 = 4,
		All = Rfc1123 | Iso8601 | Rfc3339
	}

	public enum SyndicationFormat
	{
		Rss20 = 1,
		Atom = 2
	}

	public interface IBXSyndicationElement
	{
		BXXmlUniversalName XmlUniversalName { get; }
		BXXmlNamespaceCollection XmlNamespaces { get; }
		BXSyndicationAttributeCollection AttributeExtensions { get; }
		BXSyndicationElementCollection ElementExtensions { get; }
		BXSyndicationElementFactoryCollection ElementFactories { get; }
		void SaveToXml(XmlWriter writer);
		/// <summary>
		/// The bool result tells the caller whether the element was read.
		/// </summary>
		bool ReadFromXml(XmlReader reader);
		string InnerXml { get; }
		string Prefix { get; }
		string XmlName { get; }
	}

	public interface IBXSyndicationElementAttribute
	{
		BXXmlUniversalName XmlUniversalName { get; }
		string Prefix { get; }
		string XmlName { get; }
		string Value { get; }
	}

	public interface IBXSyndicationElementFactory
	{
		BXXmlUniversalName[] SupportedNames { get; }
		IBXSyndicationElement CreateInstance(BXXmlUniversalName name);
	}

	public interface IBXSyndicationFeed
	{
		SyndicationFormat SyndicationFormat { get; }
	}
}
