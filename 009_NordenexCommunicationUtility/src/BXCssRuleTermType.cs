namespace Nordenex.CommunicationUtility
{
	/// <summary>
	/// Lists types of CSS rule terms.
	/// </summary>
	internal enum BXCssRuleTermType
	{
		/// <summary>
		/// Type is not known.
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Length in ems.
		/// </summary>
		Ems = 1,

		/// <summary>
		/// Length in exs.
		/// </summary>
		Exs = 2,

		/// <summary>
		/// Absolute length (px, cm, mm, in, pt, pc).
		/// </summary>
		Length = 3,

		/// <summary>
		/// Angle (deg, rad, grad).
		/// </summary>
		Angle = 4,

		/// <summary>
		/// Time (ms, s).
		/// </summary>
		Time = 5,

		/// <summary>
		/// Frequency (hz, khz).
		/// </summary>
		Freq = 6,

		/// <summary>
		/// Number with an unknown unit.
		/// </summary>
		Dimension = 7,

		/// <summary>
		/// Percentage.
		/// </summary>
		Percentage = 8,

		/// <summary>
		/// Plain number.
		/// </summary>
		Number = 9,

		/// <summary>
		/// Identifier.
		/// </summary>
		Identifier = 10,

		/// <summary>
		/// Quoted string.
		/// </summary>
		String = 11,

		/// <summary>
		/// Hexadecimal color.
		/// </summary>
		HexColor = 12,

		/// <summary>
		/// URI in form of url(...).
		/// </summary>
		Uri = 13,

		/// <summary>
		/// Function with arguments.
		/// </summary>
		Function = 14
	}
}
