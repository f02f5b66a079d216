/*
 * Supplies promo condition type information to the base JSON converter: CreateTypeInfo resolves a
 * type name through BXPromoManager.GetConditionInfo and returns what it finds.
 */
using System.Configuration.Provider;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using Nordenex;
using Nordenex.Services.Text;
using Nordenex.Services.TypeInfo;
using System.Web.Script.Serialization;
using Nordenex.Configuration;
using Nordenex.IO;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Класс-преобразователь для получения доступа к информации об условиях.
	/// </summary>
	public class BXPromoConditionTypeInfoJsonConv : BXNestedTypeInfoJsonConv
	{
		protected override BXNestedTypeInfo CreateTypeInfo(string typeName)
		{
			return BXPromoManager.GetConditionInfo(typeName);
		}
	}
}
