/*
 * RSS element for the slash extension namespace, written with the "slash" prefix unless that is
 * changed. Child elements it cannot create itself come from its producer factory, or from the
 * current RSS 2.0 factory when it has no producer.
 */
namespace Nordenex.Services.Syndication
{
	/*<summary>Класс, представляющий расширение slash для Rss</summary>*/
	public class BXSlashElement : BXSyndicationElement
	{
		static readonly BXXmlNamespace xmlNameSpace = new BXXmlNamespace("http://purl.org/rss/1.0/modules/slash/", "slash");
		public static BXXmlNamespace XmlNameSpace
		{
			get { return BXSlashElement.xmlNameSpace; }
		}

		string prefix = "slash";

		protected BXSlashElement()
		{
		}

		protected BXSlashElement(IBXSyndicationElementFactory producer)
			: base(producer)
		{
		}

		public IBXSyndicationElementFactory DefaultFactory
		{
			get { return (null != this.Producer ? this.Producer : BXRss20ElementFactory.Current); }
		}

		public override IBXSyndicationElement CreateElement(BXXmlUniversalName name)
		{
			if (null == name)
				return null;

			// The base factory is asked first; a null name returns null without asking either
			// factory.
			return (base.CreateElement(name) ?? this.DefaultFactory.CreateInstance(name));
		}

		/*<summary>Gets or sets the prefix defined by the current namespace.</summary>*/
		public override string Prefix
		{
			get { return prefix; }
			// A null prefix is stored as an empty string.
			set { prefix = (value ?? string.Empty); }
		}
	}
}
