using System;
using System.Collections.Generic;

namespace Nordenex.Modules
{
	/// <summary>
	/// <para>Упорядочивает элементы меню по возрастанию значения Sorting.</para>
	/// </summary>
	public class BXAdminMenuItemsComparer : IComparer<BXAdminMenuItem>
	{
		public int Compare(BXAdminMenuItem x, BXAdminMenuItem y)
		{
			if (x == null)
				return y == null ? 0 : -1;
			if (y == null)
				return 1;
			return x.Sorting.CompareTo(y.Sorting);
		}
	}
}
