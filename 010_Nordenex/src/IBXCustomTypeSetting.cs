/*
 * Reads and writes settings as an object parameter bag, with a validation group.
 */
using Nordenex.DataTypes;

namespace Nordenex
{
	public interface IBXCustomTypeSetting
	{
		string ValidationGroup { get; set; }
		BXParamsBag<object> GetSettings();
		void SetSettings(BXParamsBag<object> settings);
	}
}
