using System.Diagnostics.CodeAnalysis;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

#region [Generated code] Iterators
namespace Nordenex.CommunicationUtility.Rating
{
	/// <summary>
	/// <para>Represents the collection of objects of RatingVote type at its entirety or in a part.</para> 
	/// </summary>
	public class BXRatingVoteCollection : BXEntityCollection<BXRatingVote, BXRatingVoteCollection, BXRatingVote.Scheme>
	{
		public BXRatingVoteCollection()
		{
		}
	}
}
#endregion
