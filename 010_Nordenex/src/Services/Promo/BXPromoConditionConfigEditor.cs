using System.Web.Script.Serialization;

using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Supplies the promo-condition JSON converters for the nested-type editor; subclasses provide
	/// the info, config and client script.
	/// </summary>
	public abstract class BXPromoConditionConfigEditor : BXNestedTypeConfigEditor
	{
		protected override JavaScriptConverter CreateInfoJsonConverter()
		{
			return new BXPromoConditionTypeInfoJsonConv();
		}

		protected override JavaScriptConverter CreateJsonConverter()
		{
			return new BXPromoConditionEditorJsonConv();
		}
	}
}
