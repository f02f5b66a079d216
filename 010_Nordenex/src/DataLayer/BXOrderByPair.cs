/*
 * Pairs a scheme field with a sort direction. Both are set once in the constructor and cannot
 * change, and BXOrderBy builds its sort lists from these pairs.
 */
using System;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Поле схемы и направление сортировки по нему.
	/// </summary>
	[Serializable]
	public class BXOrderByPair
	{
		private BXSchemeFieldBase field;
		private BXOrderByDirection direction;

		public BXOrderByPair(BXSchemeFieldBase field)
			: this(field, BXOrderByDirection.Asc)
		{
		}

		public BXOrderByPair(BXSchemeFieldBase field, BXOrderByDirection direction)
		{
			// A null field is refused here, so anyone reading Field never needs a null check.
			if (field == null)
				throw new ArgumentNullException("field");

			this.field = field;
			this.direction = direction;
		}

		public BXSchemeFieldBase Field
		{
			get { return this.field; }
		}

		public BXOrderByDirection Direction
		{
			get { return direction; }
		}
	}
}
