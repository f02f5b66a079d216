/*
 * Loads from and saves to a custom property collection under a validation group.
 */
namespace Nordenex
{
	public interface IBXCustomFieldList
	{
		string ValidationGroup { get; set; }
		BXCustomPropertyCollection Save();
		void Load(BXCustomPropertyCollection properties);
	}
}
