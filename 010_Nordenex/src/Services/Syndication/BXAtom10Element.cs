/*
 * Base for Atom 1.0 syndication elements: it supplies the shared Atom namespace and a settable
 * prefix, and creates child elements by name, first through the base class and, when that gives
 * null, through the producer or the current Atom factory.
 */
namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Базовый класс элементов формата Atom 1.0.
	/// </summary>
	public abstract class BXAtom10Element : BXSyndicationElement
	{
		static readonly BXXmlNamespace xmlNameSpace = new BXXmlNamespace("http://www.w3.org/2005/Atom", "atom");
		public static BXXmlNamespace XmlNameSpace
		{
			get { return BXAtom10Element.xmlNameSpace; }
		}

		string prefix = "atom";

		protected BXAtom10Element()
		{
		}

		protected BXAtom10Element(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		public IBXSyndicationElementFactory DefaultFactory
		{
			// Falls back to the current Atom 1.0 factory when the element has no producer.
			get { return (null != this.Producer ? this.Producer : BXAtom10ElementFactory.Current); }
		}

		public override IBXSyndicationElement CreateElement(BXXmlUniversalName name)
		{
			// A null name yields null without asking any factory.
			if (null == name)
				return null;

			return (base.CreateElement(name) ?? this.DefaultFactory.CreateInstance(name));
		}

		public override string Prefix
		{
			get { return prefix; }
			// A null prefix is stored as an empty string, so Prefix never returns null.
			set { prefix = (value ?? string.Empty); }
		}
	}
}
