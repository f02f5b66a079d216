using System.Collections.Generic;
using Nordenex.DataTypes;

namespace Nordenex.Search
{
	/// <summary>
	/// Represents a collection of search content entities.
	/// </summary>
	public class BXSearchContentCollection : List<BXSearchContent>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXSearchContentCollection"/> class.
		/// </summary>
		public BXSearchContentCollection()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="BXSearchContentCollection"/> class with the
		/// specified items.
		/// </summary>
		/// <param name="source">The source.</param>
		public BXSearchContentCollection(IEnumerable<BXSearchContent> source): base(source)
		{
		}
	}
}
