/*
 * Keeps a sorted list of CSS rule names with no two names equal when case is ignored, and uses it
 * as a filter that lets a rule through only when its name is in the list. Every lookup, insert and
 * removal uses binary search with StringComparer.OrdinalIgnoreCase. The list must therefore stay
 * sorted by that same comparer, which the constructors and Add maintain, and the enumerator yields
 * names in that order.
 */
namespace Nordenex.CommunicationUtility
{
    using System;
	using System.Collections;
    using System.Collections.Generic;

    internal class BXAllowedCssRulesCollection : IBXCssRuleFilter, ICollection<string>
    {
        /// <summary>
        /// Sorted by StringComparer.OrdinalIgnoreCase with no two entries equal under it; every
        /// BinarySearch below depends on both rules.
        /// </summary>
        private List<string> rules;

        public BXAllowedCssRulesCollection()
        {
            this.rules = new List<string>();
        }

        public BXAllowedCssRulesCollection(IEnumerable<string> items)
        {
            // Sorting first puts names that differ only in case next to each other, so one pass
            // comparing neighbours removes them; for example "Color", "color", "margin" keeps one
            // of the two colour entries plus "margin".
            this.rules = new List<string>(items);
            this.rules.Sort(StringComparer.OrdinalIgnoreCase);
            // Walks from the end so RemoveAt only shifts entries already checked; it stops at
            // index 1 because each entry is compared with the one before it.
            for (int i = this.rules.Count - 1; i > 0; i--)
            {
                if (StringComparer.OrdinalIgnoreCase.Compare(this.rules[i], this.rules[i - 1]) == 0)
                    this.rules.RemoveAt(i);
            }
        }

        #region ICollection<string> Members

        public void Add(string item)
        {
            // A negative BinarySearch result is the bitwise complement of the insertion point, so
            // ~index inserts where the order is kept; a name already present in any letter case
            // throws instead.
            int index = this.rules.BinarySearch(item, StringComparer.OrdinalIgnoreCase);
            if (index >= 0)
                throw new InvalidOperationException("Item is already in collection");
            this.rules.Insert(~index, item);
        }

        public void Clear()
        {
            this.rules.Clear();
        }

        public bool Contains(string item)
        {
            return this.rules.BinarySearch(item, StringComparer.OrdinalIgnoreCase) >= 0;
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            this.rules.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return this.rules.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(string item)
        {
            // Matches ignoring case, so removing "COLOR" drops a stored "color"; returns false
            // when nothing matches.
            int index = this.rules.BinarySearch(item, StringComparer.OrdinalIgnoreCase);
            if (index < 0)
                return false;
            this.rules.RemoveAt(index);
            return true;
        }

        #endregion

        #region IEnumerable<string> Members

        public IEnumerator<string> GetEnumerator()
        {
            return this.rules.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
			return this.GetEnumerator();
        }

        #endregion

		#region IBXCssRuleFilter Members

		public bool Process(BXCssRule rule)
		{
			// A rule passes only when its name matches a stored entry ignoring case, e.g.
			// "Font-Size" passes when "font-size" is stored.
			if (this.rules.BinarySearch(rule.Name, StringComparer.OrdinalIgnoreCase) >= 0)
				return true;
			return false;
		}

		#endregion
	}
}
