/*
 * Two attribute exchange modes; Fetch is zero, the default value.
 */
namespace Nordenex.OpenId.PlugIns.Extensions
{
	public enum AttributeExchangeMode
	{
		Fetch = 0,
		Store = 1
	}
}
