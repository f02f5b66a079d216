/*
 * Yields the prefix followed by a counter that starts at zero: "p0", "p1", and so on.
 */
namespace Nordenex.Search
{
	internal class BXSearchParameterGenerator
	{
		private int i;
		private string prefix;

		public BXSearchParameterGenerator(string prefix)
		{
			this.prefix = prefix;
		}

		public string Next()
		{
			return prefix + (i++);
		}
	}
}
