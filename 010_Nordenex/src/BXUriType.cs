/*
 * Names five URI forms; Unknown is zero, which an unset field holds.
 */
namespace Nordenex
{
	public enum BXUriType
	{
		Unknown = 0,
		Absolute = 1,
		Relative = 2,
		AppRelative = 3,
		Query = 4
	}
}
