/*
 * Setup contract with a validation group name and a parameterless Save.
 */
namespace Nordenex
{
	public interface IBXCustomFieldSetUp
	{
		string ValidationGroup { get; set; }
		void Save();
	}
}
