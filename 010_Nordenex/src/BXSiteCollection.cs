namespace Nordenex
{
	/// <summary>
	/// Typed collection of BXSite entities; all behavior comes from BXEntityCollection.
	/// </summary>
	public class BXSiteCollection : Nordenex.DataLayer.BXEntityCollection<BXSite, BXSiteCollection, BXSite.Scheme>
	{
	}
}
