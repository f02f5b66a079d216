/*
 * Lets the nested-type editor JSON converter build promo action editors by type name through
 * BXPromoManager's registered factories.
 */
using System.Web.Script.Serialization;

using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	public class BXPromoActionEditorJsonConv : BXNestedTypeConfigEditorJsonConv
	{
		protected override BXNestedTypeConfigEditor CreateNestedTypeConfigEditor(string typeName)
		{
			return BXPromoManager.CreateActionConfigEditor(typeName);
		}
	}
}
