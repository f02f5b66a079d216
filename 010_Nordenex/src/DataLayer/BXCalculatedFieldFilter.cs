/*
 * Signature mapping a calculated field, a SQL operator and a value to a filter result.
 */
namespace Nordenex.DataLayer
{
	public delegate BXCalculatedFieldFilterResult BXCalculatedFieldFilter<T>(BXCalculatedField<T> field, BXSqlFilterOperators operation, object value) where T : BXSchemeBase;
}
