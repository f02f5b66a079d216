/*
 * Three caching choices; Auto is zero, so an unset value means Auto.
 */
namespace Nordenex.Components
{
	public enum BXCacheMode
	{
		Auto = 0,
		Custom = 1,
		None = 2
	}
}
