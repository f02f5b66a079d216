/*
 * Holds one comparison condition for an entity query: a scheme field, a comparison operator that
 * defaults to Equals, and a value, all settable through the constructor or the properties.
 * Operators map to SQL comparison tokens through a static cache that every instance shares under a
 * lock. GenerateSql requires a parameter collection and an assigned field before it builds
 * anything. GetUniqueParameterName supplies parameter names that do not clash with ones already in
 * a collection.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
    public class BXEntityQueryComparisonCriterion : IBXEntityQueryCriterion
    {
        /// <summary>
        /// Shared by all instances and threads; GetOperatorString only touches it inside a lock on
        /// the dictionary itself, which keeps the lookup and the add together as one step.
        /// </summary>
        private static Dictionary<BXEntityQueryCriterionComparisonOperator, string> _operatorStrings = new Dictionary<BXEntityQueryCriterionComparisonOperator, string>();

        private BXSchemeFieldBase _field;
        private BXEntityQueryCriterionComparisonOperator _operator = BXEntityQueryCriterionComparisonOperator.Equals;
        private object _value;

        public BXEntityQueryComparisonCriterion(BXSchemeFieldBase field, BXEntityQueryCriterionComparisonOperator comparisonOperator, object value)
        {
            this.Field = field;
            this.Operator = comparisonOperator;
            this.Value = value;
        }

        public BXSchemeFieldBase Field
        {
            get { return _field; }
            set { _field = value; }
        }

        public BXEntityQueryCriterionComparisonOperator Operator
        {
            get { return _operator; }
            set { _operator = value; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }

        /// <summary>
        /// Returns the cached token if present, otherwise picks it from the switch and stores it,
        /// so each operator is resolved once per process. An operator outside the six listed throws
        /// NotSupportedException and is never cached, so it throws again on every call.
        /// </summary>
        private static string GetOperatorString(BXEntityQueryCriterionComparisonOperator comparisonOperator)
        {
            string operatorString;
            lock (_operatorStrings)
            {
                if (_operatorStrings.TryGetValue(comparisonOperator, out operatorString))
                {
                    return operatorString;
                }

                switch (comparisonOperator)
                {
                    case BXEntityQueryCriterionComparisonOperator.Equals:
                        operatorString = "=";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.GreaterThan:
                        operatorString = ">";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.GreaterThanOrEqualTo:
                        operatorString = ">=";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.LessThan:
                        operatorString = "<";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.LessThanOrEqualTo:
                        operatorString = "<=";
                        break;
                    case BXEntityQueryCriterionComparisonOperator.NotEqualTo:
                        operatorString = "<>";
                        break;
                    default:
                        throw new NotSupportedException(String.Format("'{0}' is not supported in current context!", comparisonOperator.ToString()));
                }

                _operatorStrings.Add(comparisonOperator, operatorString);
                return operatorString;
            }
        }
        
        /// <summary>
        /// Returns the name unchanged when it is free, otherwise appends an underscore and a
        /// counter starting at zero until the collection has no such name. For example, with "p"
        /// and "p_0" already present it tries "p_0", then returns "p_1". An empty name or a null
        /// collection throws before any lookup.
        /// </summary>
        private string GetUniqueParameterName(string parameterName, SqlParameterCollection parameterCol)
        {
            if (String.IsNullOrEmpty(parameterName))
            {
                throw new ArgumentException("Is not defined!", "parameterName");
            }

            if (parameterCol == null)
            {
                throw new ArgumentNullException("parameterCol");
            }

            if (!parameterCol.Contains(parameterName))
            {
                return parameterName;
            }

            int index = 0;
            string uniqueName = null;
            do
            {
                uniqueName = parameterName + "_" + index.ToString();
                index++;
            }
            while (parameterCol.Contains(uniqueName));

            return uniqueName;
        }

        /// <summary>
        /// Both checks run before any text is built, so a missing collection or field fails with an
        /// exception instead of yielding a string.
        /// </summary>
        public string GenerateSql(SqlParameterCollection parameterCol)
        {
            if (parameterCol == null)
            {
                throw new ArgumentNullException("paramCol");
            }

            if (_field == null)
            {
                throw new InvalidOperationException("Scheme field is not assigned!");
            }

            StringBuilder critVirtualString = new StringBuilder();

            return critVirtualString.ToString();
        }
    }
}
