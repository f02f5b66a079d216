/*
 * Keeps channel items in insertion order. Create asks the stored factory, or
 * BXRss20ElementFactory.Current when none was given, for a new item, appends it and returns it.
 */
using System.Collections.ObjectModel;

namespace Nordenex.Services.Syndication
{
	public class BXRss20ChannelItemCollection : Collection<BXRss20ChannelItem>
	{
		protected IBXSyndicationElementFactory _producer;

		/// <summary>
		/// Leaves _producer null, so Create falls back to the current factory.
		/// </summary>
		public BXRss20ChannelItemCollection()
			: base()
		{}

		public BXRss20ChannelItemCollection(IBXSyndicationElementFactory producer)
		{
			_producer = producer;
		}

		public IBXSyndicationElementFactory Producer
		{
			get
			{
				return _producer;
			}
		}

		public BXRss20ChannelItem Create()
		{
			BXRss20ChannelItem item = (BXRss20ChannelItem)(_producer ?? BXRss20ElementFactory.Current).CreateInstance(
				BXRss20ChannelItem.Rss20ElementUniversalName
				);

			this.Add(item);

			return item;
		}
	}
}
