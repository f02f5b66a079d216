/*
 * Typed entity collection of BXUser objects, built on the generic BXEntityCollection with the user
 * scheme.
 */
using Nordenex.DataLayer;

namespace Nordenex.Security {
	public class BXUserCollection : BXEntityCollection<BXUser, BXUserCollection, BXUser.Scheme>
	{
		public BXUserCollection()
		{
		}
	}
}
