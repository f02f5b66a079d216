/*
 * Orders public menu items by ascending Sort value, using that value's own CompareTo.
 */
using System;
using System.Collections.Generic;

namespace Nordenex
{
    public class BXPublicMenuItemSortComparer : IComparer<BXPublicMenuItem>
    {
        #region IComparer<BXPublicMenuItem> Members
        public int Compare(BXPublicMenuItem x, BXPublicMenuItem y)
        {
            return x.Sort.CompareTo(y.Sort);
        }
        #endregion
    }
}
