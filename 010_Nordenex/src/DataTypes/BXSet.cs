using System;
using System.Collections.Generic;

namespace Nordenex.DataTypes
{
    /// <summary>
    /// Set operations over plain arrays.
    /// </summary>
    public static class BXSet
    {
        /// <summary>
        /// Whether the array holds the item (default equality); a null array holds nothing.
        /// </summary>
        public static bool Contains<T>(T[] set, T item)
        {
            if (set == null)
                return false;
            return Array.IndexOf(set, item) >= 0;
        }
    }
}
