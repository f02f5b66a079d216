namespace Nordenex
{
	///<summary>Represents collection of BXCustomPropertySet instances.</summary>
	class BXCustomPropertySetCollection : Nordenex.DataLayer.BXEntityCollection<BXCustomPropertySet, BXCustomPropertySetCollection, BXCustomPropertySet.Scheme>
	{
	}
}
