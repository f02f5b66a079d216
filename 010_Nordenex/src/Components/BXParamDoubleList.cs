/*
 * Declares a component parameter of the DoubleList type, built from a title, a string value and a
 * category, with an optional AllowDuplicates flag that is otherwise false.
 */
namespace Nordenex.Components
{
	public class BXParamDoubleList : BXParam
	{
		#region Constructors

		public BXParamDoubleList(string title, string value, BXCategory category)
			: base(title, BXParamType.DoubleList, value, category, null)
		{ }

		public BXParamDoubleList(string title, string value, bool allowDuplicates, BXCategory category)
			: this(title, value, category)
		{
			AllowDuplicates = allowDuplicates;
		}
		#endregion

		#region Properties

		#region public bool AllowDuplicates { get; set; }
		public bool AllowDuplicates
		{
			get;
			set;
		}
		#endregion
		#endregion
	}
}
