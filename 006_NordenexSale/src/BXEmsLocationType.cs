/*
 * Kinds of location: city, region, country, or unknown as zero.
 */
namespace Nordenex.Sale
{
	public enum BXEmsLocationType
	{
		Unknown = 0,
		City = 1,
		Region = 2,
		Country = 3
	}
}
