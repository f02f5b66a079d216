/*
 * Common base for promo condition configs; it adds no members to the nested-type config it
 * extends.
 */
using Nordenex;
using Nordenex.IO;
using Nordenex.DataTypes;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	public abstract class BXPromoConditionConfig : BXNestedTypeConfig
	{
		protected BXPromoConditionConfig()
			: base()
		{
		}
	}
}
