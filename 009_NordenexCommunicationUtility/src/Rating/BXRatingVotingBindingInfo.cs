/*
 * Links a rated item to an optional parent binding, so bindings can form a chain. RatedItem never
 * returns null, because the getter creates and stores an empty item on first access when none was
 * supplied.
 */
using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating
{
	public class BXRatingVotingBindingInfo
	{
		public BXRatingVotingBindingInfo()
		{
		}

		public BXRatingVotingBindingInfo(BXRatedItem ratedItem)
		{
			this.ratedItem = ratedItem;
		}

		public BXRatingVotingBindingInfo(BXRatedItem ratedItem, BXRatingVotingBindingInfo parent)
		{
			this.ratedItem = ratedItem;
			this.parent = parent;
		}

		private BXRatedItem ratedItem;
		public BXRatedItem RatedItem
		{
			get { return ratedItem ?? (ratedItem = new BXRatedItem()); }
		}

		private BXRatingVotingBindingInfo parent;
		public BXRatingVotingBindingInfo Parent
		{
			get { return parent; }
			set { parent = value; }
		}
	}
}
