namespace Nordenex
{
	/// <summary>
	/// Typed collection of BXLanguage entities; all behavior comes from BXEntityCollection.
	/// </summary>
	public class BXLanguageCollection : Nordenex.DataLayer.BXEntityCollection<BXLanguage, BXLanguageCollection, BXLanguage.Scheme>
	{
	}
}
