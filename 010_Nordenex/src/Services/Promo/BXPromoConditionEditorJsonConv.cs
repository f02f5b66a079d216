namespace Nordenex.Services.Promo
{
	/// <summary>
	/// A JS JSON converter for BXPromoConditionEditor.
	/// </summary>
	public class BXPromoConditionEditorJsonConv : Nordenex.Services.TypeInfo.BXNestedTypeConfigEditorJsonConv
	{
		/// <summary>
		/// Creates a proper instance of nestable type config editor.
		/// </summary>
		protected override Nordenex.Services.TypeInfo.BXNestedTypeConfigEditor CreateNestedTypeConfigEditor(string typeName)
		{
			// Maps the client-side type name to a promo condition editor; a null result makes
			// Deserialize return null.
			return Nordenex.Services.Promo.BXPromoManager.CreateConditionConfigEditor(typeName);
		}
	}
}
