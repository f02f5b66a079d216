using System;

using Nordenex;

namespace Nordenex.Components
{
	/// <summary>
	/// Parameter fixed to the CustomFieldFilter type: a filter over the given custom fields. Its
	/// value is the serialized filter, empty when no field is filtered.
	/// </summary>
	public class BXParamCustomFieldFilter : BXParam
	{
		private BXCustomField[] customFields;

		public BXParamCustomFieldFilter(String title, BXCustomField[] customFields, BXCategory category)
			: base(title, BXParamType.CustomFieldFilter, String.Empty, category, null)
		{
			this.customFields = customFields ?? new BXCustomField[0];
		}

		/// <summary>
		/// The fields the filter is offered for.
		/// </summary>
		public BXCustomField[] CustomFields
		{
			get { return customFields; }
		}
	}
}
