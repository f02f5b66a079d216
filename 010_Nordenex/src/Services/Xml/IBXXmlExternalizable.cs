/*
 * Objects write themselves to XML and read back, sharing a context.
 */
using System.Xml;

namespace Nordenex.Services.Xml
{
	public interface IBXXmlExternalizable
	{
		void SaveToXml(XmlWriter writer, BXXmlExternalizationContext context);
		void ReadFromXml(XmlReader reader, BXXmlExternalizationContext context);
	}
}
