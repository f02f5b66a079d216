/*
 * Cargo kinds a delivery can carry, and the flags a delivery response uses to report what went
 * wrong.
 */
using System;

namespace Nordenex.Sale
{
	public enum BXSaleDeliveryCargoType:int
	{
		Unknown = 0,
		PrintOrManuscript = 1,
		Commodity = 2
	}

	/// <summary>
	/// Each error holds its own bit, so several can be combined in one value; for example
	/// EmptySource | EmptyDestination is 16 + 256 = 272, and None (0) means no bits are set.
	/// </summary>
	[Flags]
	public enum BXSaleDeliveryResponseError : int
	{
		None = 0,
		General = 1,
		NotEnabled = 1 << 1,
		NotAvailable = 1 << 2,
		EmptySourcePostalCode = 1 << 3,
		EmptySource = 1 << 4,
		SourceNotSupported = 1 << 5,
		InvalidSource = 1 << 6,
		EmptyDestinationPostalCode = 1 << 7,
		EmptyDestination = 1 << 8,
		DestinationNotSupported = 1 << 9,
		InvalidDestination = 1 << 10,
		UnsupportedCargoType = 1 << 11,
		OutOfRange = 1 << 12,
		SiteOutOfRange = 1 << 13,
		SourceOutOfRange = 1 << 14,
		DestinationOutOfRange = 1 << 15,
		CostOutOfRange = 1 << 16,
		WeightOutOfRange = 1 << 17,
		EmptyResponse = 1 << 18
	}
}
