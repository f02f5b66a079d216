/*
 * Three unserialization modes; Default is zero, the value an unset field takes.
 */
namespace Nordenex.Components
{
	public enum ComponentUnserializationMode
	{
		Default = 0,
		ComponentInstance = 1,
		IncludeComponentInstance = 2
	}
}
