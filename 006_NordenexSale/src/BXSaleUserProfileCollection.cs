/*
 * Typed collection of saved user profiles; all of its behaviour comes from the entity collection
 * base.
 */
namespace Nordenex.Sale
{
	public class BXSaleUserProfileCollection :
		Nordenex.DataLayer.BXEntityCollection<Nordenex.Sale.BXSaleUserProfile, Nordenex.Sale.BXSaleUserProfileCollection, Nordenex.Sale.BXSaleUserProfile.Scheme>
	{
	}
}
