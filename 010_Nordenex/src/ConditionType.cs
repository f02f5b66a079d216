/*
 * Five condition kinds; None is zero, so an unset value reads as None.
 */
namespace Nordenex
{
	public enum ConditionType
	{
		None = 0,
		FileOrFolder = 1,
		Group = 2,
		Time = 3,
		Url = 4
	}
}
