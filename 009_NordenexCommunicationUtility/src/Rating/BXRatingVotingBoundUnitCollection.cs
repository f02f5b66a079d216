using System.Diagnostics.CodeAnalysis;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

#region [Generated code] Iterators
namespace Nordenex.CommunicationUtility.Rating
{
	/// <summary>
	/// <para>Represents the collection of objects of RatingVotingBoundUnit type at its entirety or in a part.</para> 
	/// </summary>
	internal class BXRatingVotingBoundUnitCollection : BXEntityCollection<BXRatingVotingBoundUnit, BXRatingVotingBoundUnitCollection, BXRatingVotingBoundUnit.Scheme>
	{
		public BXRatingVotingBoundUnitCollection()
		{
		}
	}
}
#endregion
