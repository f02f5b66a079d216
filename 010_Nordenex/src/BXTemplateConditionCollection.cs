namespace Nordenex
{
	/// <summary>
	/// Typed collection of BXTemplateCondition entities; all behavior comes from BXEntityCollection.
	/// </summary>
	public class BXTemplateConditionCollection : Nordenex.DataLayer.BXEntityCollection<BXTemplateCondition, BXTemplateConditionCollection, BXTemplateCondition.Scheme>
	{
	}
}
