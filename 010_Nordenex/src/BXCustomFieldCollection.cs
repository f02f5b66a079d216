using System;
using System.Collections.Generic;

namespace Nordenex
{
	/// <summary>
	/// Typed collection of custom fields that can also be searched by field name.
	/// </summary>
	public class BXCustomFieldCollection : Nordenex.DataLayer.BXEntityCollection<BXCustomField, BXCustomFieldCollection, BXCustomField.Scheme>
	{
		public BXCustomFieldCollection()
		{
		}

		public BXCustomFieldCollection(IEnumerable<BXCustomField> list)
			: base(list)
		{
		}

		/// <summary>
		/// Finds the field by name; the name is corrected first, the same way field names are.
		/// </summary>
		public bool TryGetValue(string name, out BXCustomField field)
		{
			string correctedName = BXCustomField.CorrectName(name);
			field = Find(delegate(BXCustomField x) { return string.Equals(x.CorrectedName, correctedName, StringComparison.Ordinal); });
			return field != null;
		}
	}
}
