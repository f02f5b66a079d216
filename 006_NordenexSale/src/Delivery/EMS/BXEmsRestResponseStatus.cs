/*
 * Status of an EMS REST response: unknown, ok or fail.
 */
namespace Nordenex.Sale.Delivery.EMS
{
	public enum BXEmsRestResponseStatus
	{ 
		Unknown = 0,
		Ok = 1,
		Fail = 2
	}
}
