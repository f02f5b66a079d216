using System;
using System.Text;
using Nordenex.DataLayer;

namespace Nordenex.Search
{
	/// <summary>
	/// One sort key of a search query: a content field and its direction.
	/// </summary>
	public class BXSearchOrderByPair
	{
		private BXSearchField field;
		private BXOrderByDirection direction;

		public BXSearchField Field
		{
			get
			{
				return this.field;
			}
		}

		public BXSearchOrderByPair(BXSearchField field, BXOrderByDirection direction)
		{
			this.field = field;
			this.direction = direction;
		}

		internal void MakeOrderBy(StringBuilder command)
		{
			if (command == null)
				throw new ArgumentNullException("command");

			// The column is taken from the content schema and qualified with the "content." alias,
			// as the filters do.
			BXTableField tf = BXSearchContentManager.schema[field.ToString()];
			command.Append("content.");
			command.Append(tf.Name);
			command.Append(direction == BXOrderByDirection.Desc ? " DESC" : " ASC");
		}
	}
}
