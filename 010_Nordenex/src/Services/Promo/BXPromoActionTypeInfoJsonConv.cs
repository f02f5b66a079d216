using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Класс-преобразователь для получения доступа к информации о действиях.
	/// </summary>
	public class BXPromoActionTypeInfoJsonConv : BXNestedTypeInfoJsonConv
	{
		/// <summary>
		/// Maps a serialized type name to the registered promotion action description.
		/// </summary>
		protected override BXNestedTypeInfo CreateTypeInfo(string typeName)
		{
			return BXPromoManager.GetActionInfo(typeName);
		}
	}
}
