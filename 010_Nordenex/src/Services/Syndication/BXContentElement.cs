using Nordenex.DataTypes;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// Represents an XML element used to describe full content of a news entry.
	/// </summary>
	public class BXContentElement : BXSyndicationElement
	{
		/// <summary>
		/// Namespace of the element.
		/// </summary>
		private static readonly BXXmlNamespace xmlNameSpace = new BXXmlNamespace("http://purl.org/rss/1.0/modules/content/", "content");

		/// <summary>
		/// Initializes a new instance of the BXContentElement class using the default constructor.
		/// </summary>
		protected BXContentElement() : base(){}

		/// <summary>
		/// Initializes a new instance of the BXContentElement class using the factory that will be used
		/// to create child elements.
		/// </summary>
		/// <param name="producer">A factory that will be used to create child elements.</param>
		protected BXContentElement(IBXSyndicationElementFactory producer) : base(producer) { }

		/// <summary>
		/// Instance prefix starts as "content", matching the static namespace's default prefix, but
		/// can be changed per element.
		/// </summary>
		private string prefix = "content";
		/// <summary>
		/// URI of the element namespace.
		/// </summary>
		public static BXXmlNamespace XmlNameSpace
		{
			get
			{
				return xmlNameSpace;
			}
		}

		/// <summary>
		/// Gets a factory of certain type, that will be used to create elements if no any factories have been
		/// specified.
		/// </summary>
		public IBXSyndicationElementFactory DefaultFactory
		{
			get
			{
				// Falls back to the RSS 2.0 factory when no producer was given.
				if (this.Producer != null)
					return this.Producer;
				else
					return BXRss20ElementFactory.Current;
			}
		}

		/// <summary>
		/// Creates an element of certain type with the specified namespace and local name.
		/// </summary>
		/// <param name="name">Universal name, specifying namespace and local name of the element.</param>
		/// <returns>An instance of the element.</returns>
		public override IBXSyndicationElement CreateElement(BXXmlUniversalName name)
		{
			if (name == null)
				return null;

			// The base creation is tried first; the default factory is used only when it returns
			// null.
			IBXSyndicationElement element = base.CreateElement(name);
			if (element != null)
				return element;
			else
				return DefaultFactory.CreateInstance(name);
		}

		/// <summary>
		/// Gets or sets text prefix that will be used to describe a full name of the element.
		/// </summary>
		public override string Prefix
		{
			get
			{
				return prefix;
			}
			set
			{
				// Null is stored as an empty prefix so the element name can always be formed.
				this.prefix = (value == null) ? string.Empty : value;
			}
		}
	}
}
