using Nordenex.IO;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Configuration;
using Nordenex.Modules;
using Nordenex.Components;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Represents the collection of BXRatingCounter instances.
	/// </summary>
	public class BXRatingCounterCollection : BXEntityCollection<BXRatingCounter, BXRatingCounterCollection, BXRatingCounter.Scheme>
	{
	}
}
