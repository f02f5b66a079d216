/*
 * Eleven component parameter kinds numbered zero to ten; an unset value reads as YesNo.
 */
namespace Nordenex.Components
{
	public enum BXParamType
	{
		YesNo = 0,
		Text = 1,
		SingleSelection = 2,
		MultiSelection = 3,
		MultiSelectionWithText = 4,
		SingleSelectionWithText = 5,
		DoubleList = 6,
		MultilineText = 7,
		CustomFieldFilter = 8,
		GoogleMapsInitialState = 9,
		YandexMapsInitialState = 10
	}
}
