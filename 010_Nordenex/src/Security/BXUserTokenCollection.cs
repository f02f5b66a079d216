/*
 * Collection type the entity base classes use for user token lists.
 */
namespace Nordenex.Security
{
	public class BXUserTokenCollection : DataLayer.BXEntityCollection<BXUserToken, BXUserTokenCollection, BXUserToken.Scheme>
	{
	}
}
