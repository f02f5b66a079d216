/*
 * Declares what a public editor for an element field must supply: load from an element and
 * settings, render a form field, validate it into an error list, and save to an element and
 * properties.
 */
using System.Collections.Generic;
using System.Web.UI;

namespace Nordenex.IBlock
{
	public abstract class BXIBlockElementFieldPublicEditor
	{
		#region Public methods
		public abstract void Load(BXIBlockElement iblockElement, Nordenex.DataTypes.BXParamsBag<object> settings);
		public abstract string Render(string formFieldName, string uniqueID);
		public abstract void Save(string formFieldName, BXIBlockElement iblockElement, BXCustomPropertyCollection properties);
		public abstract bool Validate(string formFieldName, ICollection<string> errors);
		#endregion
	}
}
