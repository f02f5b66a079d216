/*
 * Initialized with a field and its value, then saves into the given storage collection.
 */
namespace Nordenex
{
	public interface IBXCustomTypeEdit
	{
		string ValidationGroup { get; set; }
		void Initialize(BXCustomField currentField, BXCustomProperty propertyValue);
		void Save(BXCustomPropertyCollection storage);
	}
}
