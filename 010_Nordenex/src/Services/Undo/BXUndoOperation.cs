/*
 * Base class for undo steps that can be run and round-tripped through XmlSerializer via
 * IXmlSerializable. The parameterless Process runs the abstract overload with a new default
 * context. Subclasses supply Process with a context, ReadXml and WriteXml.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Nordenex.Security;

namespace Nordenex.Services.Undo
{
    public abstract class BXUndoOperation : IXmlSerializable
    {
        public abstract BXUndoOperationResult Process(BXUndoOperationContext context);
        public virtual BXUndoOperationResult Process()
        {
            return Process(new BXUndoOperationContext());
        }
        public XmlSchema GetSchema()
        {
            // Возвращать null. http://msdn.microsoft.com/en-us/library/system.xml.serialization.ixmlserializable.aspx
            return null;
        }
        public abstract void ReadXml(XmlReader reader);
        public abstract void WriteXml(XmlWriter writer);
    }
}
