/*
 * Base for Dublin Core syndication elements: it fixes the dc namespace and a default "dc" prefix.
 * Child elements are resolved by the base implementation first, then by the producing factory, or
 * by the current RSS 2.0 factory when there is none.
 */
using System;
using System.Xml.Schema;


namespace Nordenex.Services.Syndication
{
	public class BXDublinCoreElement : BXSyndicationElement
	{
		protected BXDublinCoreElement()
			: base()
		{
		}

		protected BXDublinCoreElement(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		private static readonly BXXmlNamespace xmlNameSpace
			= new BXXmlNamespace("http://purl.org/dc/elements/1.1/", "dc");

		public static BXXmlNamespace XmlNameSpace
		{
			get { return xmlNameSpace; }
		}

		public IBXSyndicationElementFactory DefaultFactory
		{
			get
			{
				return this.Producer ?? BXRss20ElementFactory.Current;
			}
		}

		public override IBXSyndicationElement CreateElement(BXXmlUniversalName name)
		{
			// A null name returns null before either factory is asked.
			if (name == null)
			{ return null; }

			return base.CreateElement(name)
				?? this.DefaultFactory.CreateInstance(name);
		}

		private String prefix = "dc";


		public override string Prefix
		{
			get { return this.prefix; }
			// Null is stored as an empty string, so Prefix never returns null.
			set { this.prefix = (value == null) ? String.Empty : value; }
		}

	}
}
