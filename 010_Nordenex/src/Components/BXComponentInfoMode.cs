/*
 * Three component-info modes from one; OpenOrCreate's value, 3, equals Create | Open.
 */
namespace Nordenex.Components
{
	public enum BXComponentInfoMode
	{
		Create = 1,
		Open = 2,
		OpenOrCreate = 3
	}
}
