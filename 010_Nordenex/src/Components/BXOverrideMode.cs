/*
 * Three override choices; Default is zero, so an unset value reads as Default.
 */
namespace Nordenex.Components
{
	public enum BXOverrideMode
	{
		Default = 0,
		None = 1,
		All = 2
	}
}
