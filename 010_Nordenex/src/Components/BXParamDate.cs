/*
 * A text-type component parameter with an empty default that also records whether the time is
 * shown with the date.
 */
namespace Nordenex.Components
{
	#region using

	#endregion

	public class BXParamDate : BXParam
	{
		public BXParamDate(string title, BXCategory category)
			: base(title, BXParamType.Text, string.Empty, category, null)
		{ }

		public BXParamDate(string title, BXCategory category, bool displayTime)
			: base(title, BXParamType.Text, string.Empty, category, null)
		{
			this.displayTime = displayTime;
		}

		/// <summary>
		/// Выводить ли время
		/// </summary>
		public bool DisplayTime { get { return displayTime; } }

		#region Private Members

		/// <summary>
		/// Stays false when the two-argument constructor is used.
		/// </summary>
		private bool displayTime;
		#endregion
	}
}
