using System.Collections.ObjectModel;

namespace Nordenex.Services.Syndication
{
	/// <summary>
	/// A list of categories that creates new entries through the producer set in the constructor.
	/// </summary>
	public class BXRss20CategoryCollection : Collection<BXRss20Category>
	{
		protected IBXSyndicationElementFactory _producer;

		public BXRss20CategoryCollection(IBXSyndicationElementFactory producer)
		{
			_producer = producer;
		}

		public BXRss20Category Create()
		{
			BXRss20Category category = (BXRss20Category)(_producer ?? BXRss20ElementFactory.Current).CreateInstance(
				BXRss20Category.Rss20ElementUniversalName
				);

			this.Add(category);

			return category;
		}
	}
}
