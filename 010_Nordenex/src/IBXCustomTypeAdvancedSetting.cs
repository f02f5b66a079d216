/*
 * Initialized with a field, then gets, sets or saves its settings under a validation group.
 */
namespace Nordenex
{
	public interface IBXCustomTypeAdvancedSetting
	{
		string ValidationGroup { get; set; }
		void Initialize(BXCustomField currentField);
		object GetSettings();
		void SetSettings(object settings);
		void Save();
	}
}
