/*
 * Declares a readable and writable IsDirty flag that implementers keep.
 */
namespace Nordenex.Components
{
	public interface IBXChangeable
	{
		bool IsDirty { get; set; }
	}
}
