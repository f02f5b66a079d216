namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Lists various XML-RPC value types.
	/// </summary>
	public enum BXXmlRpcValueType
	{
		/// <summary>
		/// Integer value.
		/// </summary>
		Integer = 0x00,

		/// <summary>
		/// Boolean value.
		/// </summary>
		Boolean = 0x01,

		/// <summary>
		/// String value.
		/// </summary>
		String = 0x02,

		/// <summary>
		/// Floating-point value.
		/// </summary>
		Double = 0x03,

		/// <summary>
		/// Date time value.
		/// </summary>
		DateTime = 0x04,

		/// <summary>
		/// Binary string value.
		/// </summary>
		Binary = 0x05,

		/// <summary>
		/// List of values.
		/// </summary>
		Array = 0x06,

		/// <summary>
		/// Dictionary of values.
		/// </summary>
		Struct = 0x07
	}
}
