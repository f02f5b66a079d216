namespace Nordenex.Services
{
	/// <summary>
	/// A cache of objects of type T, as returned by <see cref="IBXCache.GetTyped{T}"/>.
	/// </summary>
	public interface IBXCache<T>
	{
	}
}
