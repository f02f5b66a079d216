/*
 * Combines any number of query criteria, including nested combinations, into one SQL condition
 * joined by AND or OR. Items are held in a list created on first add, and GenerateSql asks each in
 * order for its own SQL, passing the same parameter collection to all of them. The And and Or
 * subclasses fix the operator by rejecting any other value through the HandleOperatorChanging hook
 * that the Operator setter calls.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    public class BXEntityQueryCriterionCombination : IBXEntityQueryCriterion
    {
        /// <summary>
        /// Stays null until the first AddItem; every reader checks for null as well as for an empty
        /// list.
        /// </summary>
        private List<IBXEntityQueryCriterion> _itemsList;
        private BXEntityQueryCriterionCombinationOperator _operator = BXEntityQueryCriterionCombinationOperator.And;

        public BXEntityQueryCriterionCombination()
        {
        }

        public BXEntityQueryCriterionCombination(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
            _operator = combinationOperator;
        }

        /// <summary>
        /// Null items are ignored rather than rejected, and the same item may be added more than
        /// once; returns this so calls can be chained.
        /// </summary>
        public BXEntityQueryCriterionCombination AddItem(IBXEntityQueryCriterion item)
        {
            if (item == null)
            {
                return this;
            }

            if (_itemsList == null)
            {
                _itemsList = new List<IBXEntityQueryCriterion>();
            }

            _itemsList.Add(item);
            return this;
        }

        /// <summary>
        /// Removes only the first matching entry, so an item added twice needs two calls; an item
        /// not in the list leaves it unchanged.
        /// </summary>
        public BXEntityQueryCriterionCombination RemoveItem(IBXEntityQueryCriterion item)
        {
            if (item == null || _itemsList == null || _itemsList.Count == 0)
            {
                return this;
            }

            int index = _itemsList.IndexOf(item);
            if (index >= 0)
            {
                _itemsList.RemoveAt(index);
            }

            return this;
        }

        /// <summary>
        /// Called with the new value before it is stored, so an override that throws leaves the
        /// current operator in place. Constructors assign the field directly and do not pass
        /// through this hook.
        /// </summary>
        protected virtual void HandleOperatorChanging(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
        }

        public BXEntityQueryCriterionCombinationOperator Operator
        {
            get { return _operator; }
            set
            {
                HandleOperatorChanging(value);
                _operator = value;
            }
        }

        /// <summary>
        /// An empty or never-filled combination yields an empty string, which a parent combination
        /// then skips. Any operator other than Or joins with AND.
        /// </summary>
        public string GenerateSql(SqlParameterCollection parameterCol)
        {
            if (_itemsList == null || _itemsList.Count == 0)
            {
                return String.Empty;
            }

            string concatenationString = (_operator == BXEntityQueryCriterionCombinationOperator.Or) ? " OR " : " AND ";
            StringBuilder sb = new StringBuilder();
            // Children that yield empty SQL are skipped so no dangling AND or OR appears. Child
            // output is parenthesised, so nesting an OR inside an AND keeps its grouping.
            for (int index = 0; index < _itemsList.Count; index++)
            {
                string itemString = _itemsList[index].GenerateSql(parameterCol);
                if (!String.IsNullOrEmpty(itemString))
                {
                    if (sb.Length > 0)
                    {
                        sb.Append(concatenationString);
                    }

                    sb.Append("(").Append(itemString).Append(")");
                }
            }

            return sb.ToString();
        }
    }

    public class BXEntityQueryCriterionCombinationAnd : BXEntityQueryCriterionCombination
    {
        public BXEntityQueryCriterionCombinationAnd()
            : base(BXEntityQueryCriterionCombinationOperator.And)
        {
        }

        protected override void HandleOperatorChanging(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
            if (combinationOperator != BXEntityQueryCriterionCombinationOperator.And)
            {
                throw new NotSupportedException();
            }
        }
    }

    public class BXEntityQueryCriterionCombinationOr : BXEntityQueryCriterionCombination
    {
        public BXEntityQueryCriterionCombinationOr()
            : base(BXEntityQueryCriterionCombinationOperator.Or)
        {
        }

        protected override void HandleOperatorChanging(BXEntityQueryCriterionCombinationOperator combinationOperator)
        {
            if (combinationOperator != BXEntityQueryCriterionCombinationOperator.Or)
            {
                throw new NotSupportedException();
            }
        }
    }
}
