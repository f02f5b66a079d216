/*
 * Typed collection of location entities for the data layer.
 */
#region Using directives

using Nordenex.DataLayer;

#endregion

namespace Nordenex.Services.Location
{
	public class BXLocationCollection : BXEntityCollection<BXLocation, BXLocationCollection, BXLocation.Scheme>
	{
	}
}
