/*
 * Older data-layer helpers in three groups. Form sort and filter types hold column/direction pairs
 * and name-value-operator items; a form filter can be serialized to text, each of its items can be
 * tested against a value in memory, and the whole can be turned into a DataView row-filter
 * expression with items parenthesised and joined by AND. The SQL filter classes produce
 * WHERE-clause text and a matching SqlParameter array, with the text built on first read and kept;
 * AND and OR wrappers nest other filters and concatenate their text and parameters in child order.
 * BXSqlManager keeps process-wide connection settings in static fields and hands out new
 * connections built from them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.Services.Text;
using System.Collections;
using Nordenex.Services.Xml;

using Nordenex.Activation;

using System.Data;
using System.Data.SqlClient;
using System.Web.Configuration;

namespace Nordenex.DataLayer
{
    /// <summary>
    /// Adds nothing to BXFormOrderBy. Both constructors pass straight through, so it behaves the
    /// same as its base.
    /// </summary>
    [Obsolete]
    public class BXOrderBy_old : BXFormOrderBy
    {
        public BXOrderBy_old()
            : base()
        {
        }

        public BXOrderBy_old(params string[] items)
            : base(items)
        {
        }
    }

    /// <summary>
    /// Класс для сортировки в форме
    /// </summary>
    public class BXFormOrderBy : Dictionary<string, string>
    {
        /// <summary>
        /// Keys compare case-insensitively under the invariant culture, so "Name" and "name" are
        /// one column. Adding both throws the Dictionary duplicate-key ArgumentException.
        /// </summary>
        public BXFormOrderBy()
            : base(StringComparer.InvariantCultureIgnoreCase)
        {
        }

        public BXFormOrderBy(params string[] items)
            : this()
        {
            // Items are read as column/direction pairs, and a trailing unpaired item is ignored.
            // Example: ("Name", "asc", "Id") stores only Name → asc, because i + 1 < 3 fails at i
            // = 2.
            for (int i = 0; i + 1 < items.Length; i += 2)
                Add(items[i], items[i + 1]);
        }

        /// <summary>
        /// Builds a comma-separated "column DIRECTION" list in the dictionary's enumeration order
        /// and passes it to BXOrderBy with the scheme. Example: Name → asc, Id → desc gives "Name
        /// ASC, Id DESC". A null direction leaves just the column followed by a space.
        /// </summary>
        public BXOrderBy ToBXOrderBy(BXSchemeBase scheme)
        {
            StringBuilder res = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in this)
            {
                if (res.Length > 0) res.Append(", ");
                res.Append(kvp.Key);
                res.Append(" ");
                res.Append((kvp.Value ?? string.Empty).ToUpperInvariant());
            }
            return new BXOrderBy(scheme, res.ToString());
        }
    }

    /// <summary>
    /// Класс для фильтра в форме
    /// </summary>
    [Serializable]
    public class BXFormFilter : List<BXFormFilterItem>, ICloneable
    {
        /// <summary>
        /// Items are added in the given order, which is also the order their expressions take in
        /// BuildDataViewFilter and in Serialize.
        /// </summary>
        public BXFormFilter(params BXFormFilterItem[] items)
            : base()
        {
            foreach (BXFormFilterItem item in items)
                Add(item);
        }

        /// <summary>
        /// Accepts any sequence and adds its items in enumeration order.
        /// </summary>
        public BXFormFilter(IEnumerable<BXFormFilterItem> items)
        {
            foreach (BXFormFilterItem item in items)
                Add(item);
        }

        public BXFormFilter()
            : base()
        {
        }

        /// <summary>
        /// Each item is first turned into its own pipe-separated string. The array of those strings
        /// is then serialized as one value, which Deserialize reverses.
        /// </summary>
        public static string Serialize(BXFormFilter item)
        {
            List<string> parts = new List<string>();
            foreach (BXFormFilterItem filterItem in item)
                parts.Add(BXFormFilterItem.Serialize(filterItem));
            return BXSerializer.Serialize(parts.ToArray());
        }

        public static BXFormFilter Deserialize(string data)
        {
            // Null or empty input throws ArgumentNullException rather than returning an empty
            // filter.
            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException();
            BXFormFilter res = new BXFormFilter();
            // The payload must decode to a string array, otherwise the cast throws
            // InvalidCastException. Each element is then parsed by BXFormFilterItem.Deserialize.
            string[] parts = (string[])BXSerializer.Deserialize(data);
            foreach (string part in parts)
                res.Add(BXFormFilterItem.Deserialize(part));
            return res;
        }

        /// <summary>
        /// Produces a DataView/DataTable row-filter expression by wrapping each item's expression
        /// in parentheses and joining them with AND. Items that yield null, meaning their operator
        /// has no expression for that value type, are dropped, and an empty filter gives an empty
        /// string. Example: [A] = 1 and [B] LIKE '*x*' become ([A] = 1) AND ([B] LIKE '*x*').
        /// </summary>
        public string BuildDataViewFilter()
        {
            List<string> parts = new List<string>();
            foreach (BXFormFilterItem item in this)
            {
                string itemFilter = item.DataViewFilter();
                if (itemFilter != null) parts.Add("(" + itemFilter + ")");
            }
            return String.Join(" AND ", parts.ToArray());
        }

        /// <summary>
        /// Each item is copied into a new BXFormFilterItem, but the filterValue objects are shared
        /// between the original and the copy.
        /// </summary>
        public BXFormFilter Clone()
        {
            return new BXFormFilter(this.ConvertAll<BXFormFilterItem>(delegate(BXFormFilterItem input) { 
                return input.Clone(); }).ToArray());
        }

        /// <summary>
        /// Builds the item from the three values and appends it, so it comes last in
        /// BuildDataViewFilter and Serialize output.
        /// </summary>
        public void Add(string filterName, object filterValue, BXSqlFilterOperators filterOperator)
        {
            this.Add(new BXFormFilterItem(filterName, filterValue, filterOperator));
        }

        #region ICloneable Members

        /// <summary>
        /// The explicit ICloneable form delegates to the typed Clone, so both paths return the same
        /// kind of copy.
        /// </summary>
        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion
    }

    /// <summary>
    /// Pair of field name, value and filter operator for form
    /// </summary>
    [Serializable]
    public class BXFormFilterItem : ICloneable
    {
        private static System.Text.RegularExpressions.Regex escapeString
            = new System.Text.RegularExpressions.Regex(@"([\~\(\)\#\\\/\=\>\<\+\-\*\%\&\|\^\'\""\[\]])");

        /// <summary>
        /// These public fields are read directly by IsTrue, DataViewFilter, Serialize and Clone, so
        /// changes made after construction affect every later call.
        /// </summary>
        public string filterName;
        public object filterValue;
        public BXSqlFilterOperators filterOperator;

        /// <summary>
        /// The two-argument form defaults to an equality test.
        /// </summary>
        public BXFormFilterItem(string filterName, object filterValue)
            : this(filterName, filterValue, BXSqlFilterOperators.Equal)
        {
        }

        public BXFormFilterItem(string filterName, object filterValue, BXSqlFilterOperators filterOperator)
        {
            this.filterName = filterName;
            this.filterValue = filterValue;
            this.filterOperator = filterOperator;
        }

        /// <summary>
        /// Writes the three serialized fields joined by '|' in name, value, operator order. The
        /// operator is stored as its integer value.
        /// </summary>
        public static string Serialize(BXFormFilterItem item)
        {
            return string.Format("{0}|{1}|{2}",
                    BXSerializer.Serialize(item.filterName),
                    BXSerializer.Serialize(item.filterValue),
                    BXSerializer.Serialize((int)item.filterOperator));
        }

        public static BXFormFilterItem Deserialize(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new ArgumentNullException();
            // Splits on '|', drops empty pieces and requires exactly three, matching what
            // Serialize writes; any other count throws ArgumentException. The operator text goes
            // through Enum.Parse, which accepts the numeric form Serialize produced.
            string[] parts = data.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
                throw new ArgumentException();
            return new BXFormFilterItem(
                (string)BXSerializer.Deserialize(parts[0]),
                BXSerializer.Deserialize(parts[1]),
                (BXSqlFilterOperators)Enum.Parse(typeof(BXSqlFilterOperators),
                    BXSerializer.Deserialize(parts[2]).ToString()));
        }

        /// <summary>
        /// Возвращает результат вычисления фильтра применительно к значению поля
        /// </summary>
        /// <param name="item">Колонка таблицы</param>
        /// <returns>Результат вычисления фильтра относительно конкретной таблицы</returns>
        public bool IsTrue(object item)
        {
            // Each operator compares the given value on the left with filterValue on the right.
            // In, and any operator not listed, falls to default and returns false.
            switch (this.filterOperator)
            {
                case BXSqlFilterOperators.Equal:
                    // Equality goes through item.Equals, so a boxed value matches only one of the
                    // same type and value: an int 5 does not equal a long 5. Two nulls count as
                    // equal.
                    if (item == null)
                        return this.filterValue == null;
                    else
                        return item.Equals(this.filterValue);
                case BXSqlFilterOperators.NotEqual:
                    if (item == null)
                        return this.filterValue != null;
                    else
                        return !item.Equals(this.filterValue);
                case BXSqlFilterOperators.Greater:
                    // Ordering tests need an IComparable item, so a null or non-comparable item
                    // gives false. The comparison itself is left to the item's CompareTo.
                    if (!(item is IComparable))
                        return false;
                    // Example: item 10 with filterValue 5 gives CompareTo > 0, so Greater and
                    // GreaterOrEqual are true while Less is false.
                    return ((IComparable)item).CompareTo(this.filterValue) > 0;
                case BXSqlFilterOperators.GreaterOrEqual:
                    if (!(item is IComparable))
                        return false;
                    return ((IComparable)item).CompareTo(this.filterValue) >= 0;
                case BXSqlFilterOperators.Less:
                    if (!(item is IComparable))
                        return false;
                    return ((IComparable)item).CompareTo(this.filterValue) < 0;
                case BXSqlFilterOperators.LessOrEqual:
                    if (!(item is IComparable))
                        return false;
                    return ((IComparable)item).CompareTo(this.filterValue) <= 0;
                case BXSqlFilterOperators.Like:
                    // Text operators compare ToString output, ignoring case under the invariant
                    // culture. A null on either side gives false, including for NotLike. Example:
                    // item "Hello" with value "ELL" is true for Like.
                    return item != null && this.filterValue != null
                        && item.ToString().IndexOf(this.filterValue.ToString(), StringComparison.InvariantCultureIgnoreCase) >= 0;
                case BXSqlFilterOperators.NotLike:
                    return item != null && this.filterValue != null
                        && item.ToString().IndexOf(this.filterValue.ToString(), StringComparison.InvariantCultureIgnoreCase) < 0;
                case BXSqlFilterOperators.StartsLike:
                    return item != null && this.filterValue != null
                        && item.ToString().StartsWith(this.filterValue.ToString(), StringComparison.InvariantCultureIgnoreCase);
                case BXSqlFilterOperators.EndsLike:
                    return item != null && this.filterValue != null
                        && item.ToString().EndsWith(this.filterValue.ToString(), StringComparison.InvariantCultureIgnoreCase);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps only the six comparison operators to expression symbols. Text and set operators
        /// return null, which DataViewFilter treats as having no expression.
        /// </summary>
        private string StandardOperator(BXSqlFilterOperators op)
        {
            switch (op)
            {
                case BXSqlFilterOperators.Equal:
                    return "=";
                case BXSqlFilterOperators.NotEqual:
                    return "<>";
                case BXSqlFilterOperators.Greater:
                    return ">";
                case BXSqlFilterOperators.GreaterOrEqual:
                    return ">=";
                case BXSqlFilterOperators.Less:
                    return "<";
                case BXSqlFilterOperators.LessOrEqual:
                    return "<=";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds the expression for string values. Comparison operators quote the value and double
        /// single quotes, so O'Neil becomes 'O''Neil'. The LIKE forms first wrap [, ], * and % in
        /// brackets so they match literally, then add * wildcards on the open side or sides.
        /// Example: 50% with Like gives [col] LIKE '*50[%]*'. Operators outside this switch return
        /// null.
        /// </summary>
        private string DataViewStringFilter(string column)
        {
            switch (this.filterOperator)
            {
                case BXSqlFilterOperators.Equal:
                    return column + " = '" + ((string)this.filterValue).Replace("'", "''") + "'";
                case BXSqlFilterOperators.NotEqual:
                    return column + " <> '" + ((string)this.filterValue).Replace("'", "''") + "'";
                case BXSqlFilterOperators.Greater:
                    return column + " > '" + ((string)this.filterValue).Replace("'", "''") + "'";
                case BXSqlFilterOperators.GreaterOrEqual:
                    return column + " >= '" + ((string)this.filterValue).Replace("'", "''") + "'";
                case BXSqlFilterOperators.Less:
                    return column + " < '" + ((string)this.filterValue).Replace("'", "''") + "'";
                case BXSqlFilterOperators.LessOrEqual:
                    return column + " <= '" + ((string)this.filterValue).Replace("'", "''") + "'";
                case BXSqlFilterOperators.Like:
                    string mystr = System.Text.RegularExpressions.Regex.Replace((string)this.filterValue, @"([\[\]\*\%])", "[$1]").Replace("'", "''");
                    return column + " LIKE '*" + mystr + "*'";
                case BXSqlFilterOperators.NotLike:
                    string mystr1 = System.Text.RegularExpressions.Regex.Replace((string)this.filterValue, @"([\[\]\*\%])", "[$1]").Replace("'", "''");
                    return "NOT (" + column + " LIKE '*" + mystr1 + "*')";
                case BXSqlFilterOperators.StartsLike:
                    string mystr2 = System.Text.RegularExpressions.Regex.Replace((string)this.filterValue, @"([\[\]\*\%])", "[$1]").Replace("'", "''");
                    return column + " LIKE '" + mystr2 + "*'";
                case BXSqlFilterOperators.EndsLike:
                    string mystr3 = System.Text.RegularExpressions.Regex.Replace((string)this.filterValue, @"([\[\]\*\%])", "[$1]").Replace("'", "''");
                    return column + " LIKE '*" + mystr3 + "'";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Nulls are tested by replacing a null cell with a fixed marker string and comparing the
        /// result with that same marker, so Equal is true for null cells. Every operator other than
        /// Equal, text operators included, falls to the &lt;&gt; form.
        /// </summary>
        private string DataViewNullFilter(string column)
        {
            bool eq = this.filterOperator == BXSqlFilterOperators.Equal;
            return "ISNULL(" + column + ", '{FD7CEBD7-685A-4400-B65B-6AE547B3BA05}') " + (eq ? "=" : "<>") + " '{FD7CEBD7-685A-4400-B65B-6AE547B3BA05}'";
        }

        public string DataViewFilter()
        {
            // The name is wrapped in brackets as a DataView column reference. Inside it, a closing
            // bracket and newline, carriage-return and tab characters are backslash-escaped.
            // Example: a]b becomes [a\]b].
            string column = "[" + this.filterName
                .Replace("]", "\\]").Replace("\n", "\\n")
                .Replace("\r", "\\r").Replace("\t", "\\t") + "]";

            // Checks run in a fixed order: null first, then string, then the standard operators
            // for every other type.
            if (this.filterValue == null)
                return DataViewNullFilter(column);

            if (this.filterValue is string)
                return DataViewStringFilter(column);

            // Non-string values support only the six comparison operators. Like, In and the rest
            // yield null here and are then skipped by BuildDataViewFilter.
            string op = StandardOperator(this.filterOperator);
            if (op == null)
                return null;
            op = " " + op + " ";

            // int, float, double and byte are written unquoted in invariant culture. Other types,
            // such as long or decimal, fall to the quoted branch, and DateTime is wrapped in #
            // delimiters. Example: Price Greater 5 gives [Price] > 5.
            if (this.filterValue is int || this.filterValue is float || this.filterValue is double || this.filterValue is byte)
                return column + op + Convert.ToString(this.filterValue, CultureInfo.InvariantCulture);
            else if (this.filterValue is DateTime)
                return column + op + "#" + ((DateTime)this.filterValue).ToString(CultureInfo.InvariantCulture) + "#";
            else
                return column + op + "'" + this.filterValue.ToString().Replace("'", "''") + "'";
        }

        /// <summary>
        /// Shallow copy: the three fields are copied as they are, so a reference-type filterValue
        /// is shared with the original.
        /// </summary>
        public BXFormFilterItem Clone()
        {
            return new BXFormFilterItem(filterName, filterValue, filterOperator);
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            return this.Clone();
        }

        #endregion
    }

    [Obsolete("Use class BXSchemeField")]
    public class BXFieldDescription
    {
        public string fieldName;
        public System.Data.SqlDbType fieldType;
        /// <summary>
        /// Stays null unless the three-argument constructor supplies it.
        /// </summary>
        public string fromString;

        public BXFieldDescription(string fieldName, System.Data.SqlDbType fieldType)
        {
            this.fieldName = fieldName;
            this.fieldType = fieldType;
            this.fromString = null;
        }

        public BXFieldDescription(string fieldName, System.Data.SqlDbType fieldType, string fromString) : this(fieldName, fieldType)
        {
            this.fromString = fromString;
        }
    }

    /// <summary>
    /// Описывает фильтр SQL запроса для определнного поля
    /// </summary>
    [Obsolete("Use class BXFilter")]
    [Serializable]
    public class BXSqlFilter : IBXSqlFilter
    {
        /// <summary>
        /// filterName is written unchanged into the SQL text. filterNameFormated is the parameter
        /// name derived from it in the constructor.
        /// </summary>
        private string filterName;
        private BXSqlFilterOperators filterOperator;
        private object filterValue;
        private SqlDbType filterValueType;

        /// <summary>
        /// filterString and filterParameter are caches that stay null until the first read of
        /// FilterString or FilterParameter.
        /// </summary>
        private string filterNameFormated;
        private string filterString;
        private SqlParameter[] filterParameter;

        /// <summary>
        /// Shared by every instance so that each new filter gets its own parameter-name suffix.
        /// </summary>
        private static int filterNameInc = 0;
        /// <summary>
        /// formatNameRegex turns each run of dots, parentheses and asterisks into one underscore
        /// for use in a parameter name. escapeLikeRegex finds %, _ and [ so they can be bracketed
        /// and matched literally in a LIKE pattern.
        /// </summary>
        private readonly System.Text.RegularExpressions.Regex formatNameRegex = new System.Text.RegularExpressions.Regex(@"[\.\(\)\*]+", System.Text.RegularExpressions.RegexOptions.Compiled);
        private readonly System.Text.RegularExpressions.Regex escapeLikeRegex = new System.Text.RegularExpressions.Regex(@"[%_\[]", System.Text.RegularExpressions.RegexOptions.Compiled);
        
        public BXSqlFilter(string filterName, BXSqlFilterOperators filterOperator, object filterValue, SqlDbType filterValueType)
        {
            this.filterName = filterName;
            this.filterOperator = filterOperator;
            this.filterValue = filterValue;
            this.filterValueType = filterValueType;

            // Takes the current counter value and then advances it. Once the counter passes 100000
            // it restarts at 0, so suffixes run from 0 to 100000.
            int id = BXSqlFilter.filterNameInc++;
            if (BXSqlFilter.filterNameInc > 100000)
                BXSqlFilter.filterNameInc = 0;
                // Runs on every construction; only the reset above is conditional. Example: name
                // t.ID with id 7 gives t_ID_7, used in SQL as @t_ID_7.
                this.filterNameFormated = this.formatNameRegex.Replace(filterName, "_") + "_" + id.ToString();

            this.filterString = null;
            this.filterParameter = null;
        }

        public string FilterString
        {
            get
            {
                // Built once on first read and returned unchanged after that.
                if (this.filterString == null)
                {
                    this.filterString = "";

                    switch (this.filterOperator)
                    {
                        case BXSqlFilterOperators.Greater:
                            this.filterString = this.filterName + " > @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.Less:
                            this.filterString = this.filterName + " < @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.Equal:
                            // A null value turns Equal into IS NULL, because = @param would not
                            // match NULL under standard SQL comparison. FilterParameter then
                            // supplies no parameter to match.
                            if (this.filterValue == null)
                                this.filterString = this.filterName + " IS NULL";
                            else
                                this.filterString = this.filterName + " = @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.LessOrEqual:
                            this.filterString = this.filterName + " <= @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.GreaterOrEqual:
                            this.filterString = this.filterName + " >= @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.NotEqual:
                            if (this.filterValue == null)
                                this.filterString = this.filterName + " IS NOT NULL";
                            else
                                this.filterString = this.filterName + " <> @" + this.filterNameFormated;
                            break;
                        // All LIKE operators share the same text here. The wildcard placement that
                        // tells them apart is added to the parameter value in FilterParameter.
                        case BXSqlFilterOperators.StartsLike:
                            this.filterString = this.filterName + " LIKE @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.EndsLike:
                            this.filterString = this.filterName + " LIKE @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.Like:
                            this.filterString = this.filterName + " LIKE @" + this.filterNameFormated;
                            break;
                        case BXSqlFilterOperators.NotLike:
                            this.filterString = this.filterName + " NOT LIKE @" + this.filterNameFormated;
                            break;
                        // For In, the element count comes from an array whose type must match
                        // filterValueType: string[] for varchar types, char[] for char types,
                        // DateTime[] for date types and int[] for integer types. Any other
                        // SqlDbType leaves the count at 0.
                        case BXSqlFilterOperators.In:
                            string param_in = "";
                            int i, count = 0;
                            switch (this.filterValueType)
                            {
                                case SqlDbType.NVarChar:
                                case SqlDbType.VarChar:
                                    count = ((string[])this.filterValue).Length;
                                    break;
                                case SqlDbType.Char:
                                case SqlDbType.NChar:
                                    count = ((char[])this.filterValue).Length;
                                    break;
                                case SqlDbType.DateTime:
                                case SqlDbType.SmallDateTime:
                                    count = ((DateTime[])this.filterValue).Length;
                                    break;
                                case SqlDbType.Int:
                                case SqlDbType.SmallInt:
                                case SqlDbType.TinyInt:
                                    count = ((int[])this.filterValue).Length;
                                    break;
                            }

                            // Writes one placeholder per element, suffixed _0, _1 and so on, which
                            // are the same names FilterParameter creates. Example: three ints on
                            // ID with base ID_4 give ID IN (@ID_4_0, @ID_4_1, @ID_4_2). With no
                            // elements, 1 = 2 is used, which never matches.
                            if (count > 0)
                            {
                                for (i = 0; i < count - 1; i++) param_in += "@" + filterNameFormated + "_" + i.ToString() + ", ";
                                i = count - 1;
                                param_in += "@" + filterNameFormated + "_" + i.ToString();
                                filterString = this.filterName + " IN (" + param_in + ")";
                            }
                            else
                                filterString = "1 = 2";
                            break;
                        default:
                            throw new Exception("This operator type is not supported");
                    }
                }
                return this.filterString;
            }
        }

        public SqlParameter[] FilterParameter
        {
            get
            {
                if (this.filterParameter == null)
                {
                    // Null Equal and NotEqual produce no parameters, matching the IS NULL and IS
                    // NOT NULL text.
                    if ((this.filterOperator == BXSqlFilterOperators.Equal
                            || this.filterOperator == BXSqlFilterOperators.NotEqual)
                            && this.filterValue == null)
                    {
                        this.filterParameter = new SqlParameter[] { };
                    }
                    else
                    {
                        List<SqlParameter> list = new List<SqlParameter>();

                        // Comparison operators bind filterValue to the single parameter named in
                        // FilterString. A null value can only reach this point with the ordering
                        // operators, and it is sent as DBNull.
                        if (this.filterOperator == BXSqlFilterOperators.Greater || this.filterOperator == BXSqlFilterOperators.Less
                            || this.filterOperator == BXSqlFilterOperators.Equal || this.filterOperator == BXSqlFilterOperators.LessOrEqual
                            || this.filterOperator == BXSqlFilterOperators.GreaterOrEqual || this.filterOperator == BXSqlFilterOperators.NotEqual)
                        {
                            // The name repeats the @name used in FilterString, which keeps the
                            // text and the parameter in step.
                            SqlParameter param = new SqlParameter("@" + this.filterNameFormated, this.filterValueType);
                            if (filterValue == null)
                            {
                                param.IsNullable = true;
                                param.Value = DBNull.Value;
                            }
                            else
                                param.Value = this.filterValue;
                            list.Add(param);
                        }
                        else if (this.filterOperator == BXSqlFilterOperators.In)
                        {
                            int i, count = 0;
                            // Builds one parameter per array element with the same _i suffixes
                            // that FilterString uses; the cast must match filterValueType as it
                            // does there. Only the string case maps null elements to DBNull.
                            switch (this.filterValueType)
                            {
                                case SqlDbType.NVarChar:
                                case SqlDbType.VarChar:
                                    string[] svalue = (string[])this.filterValue;
                                    count = svalue.Length;
                                    if (count > 0)
                                        for (i = 0; i < count; i++)
                                        {
                                            SqlParameter param = new SqlParameter("@" + this.filterNameFormated + "_" + i.ToString(), this.filterValueType);
                                            if (svalue[i] == null)
                                            {
                                                param.IsNullable = true;
                                                param.Value = DBNull.Value;
                                            }
                                            else
                                                param.Value = svalue[i];
                                            list.Add(param);
                                        }
                                    break;
                                case SqlDbType.Char:
                                case SqlDbType.NChar:
                                    char[] cvalue = (char[])this.filterValue;
                                    count = cvalue.Length;
                                    if (count > 0)
                                        for (i = 0; i < count; i++)
                                        {
                                            SqlParameter param = new SqlParameter("@" + this.filterNameFormated + "_" + i.ToString(), this.filterValueType);
                                            param.Value = cvalue[i];
                                            list.Add(param);
                                        }
                                    break;
                                case SqlDbType.DateTime:
                                case SqlDbType.SmallDateTime:
                                    DateTime[] dvalue = (DateTime[])this.filterValue;
                                    count = dvalue.Length;
                                    if (count > 0)
                                        for (i = 0; i < count; i++)
                                        {
                                            SqlParameter param = new SqlParameter("@" + this.filterNameFormated + "_" + i.ToString(), this.filterValueType);
                                            param.Value = dvalue[i];
                                            list.Add(param);
                                        }
                                    break;
                                case SqlDbType.Int:
                                case SqlDbType.SmallInt:
                                case SqlDbType.TinyInt:
                                    int[] ivalue = (int[])this.filterValue;
                                    count = ivalue.Length;
                                    if (count > 0)
                                        for (i = 0; i < count; i++)
                                        {
                                            SqlParameter param = new SqlParameter("@" + this.filterNameFormated + "_" + i.ToString(), this.filterValueType);
                                            param.Value = ivalue[i];
                                            list.Add(param);
                                        }
                                    break;
                            }
                        }
                        else
                        {
                            // The remaining operators are the LIKE family. The value is treated as
                            // a string, null becomes empty, and %, _ and [ are bracketed so they
                            // match literally before wildcards are added. Example: a_b with
                            // StartsLike becomes a[_]b%, and an empty value with Like becomes %%,
                            // which matches any non-null text.
                            SqlParameter param = new SqlParameter("@" + this.filterNameFormated, this.filterValueType);

                            string escapedValue = (string)this.filterValue;
                            if(string.IsNullOrEmpty(escapedValue))
                                escapedValue = string.Empty;
                            escapedValue = escapeLikeRegex.Replace(escapedValue, "[$0]");
                            
                            switch (this.filterOperator)
                            {
                                case BXSqlFilterOperators.StartsLike:
                                    param.Value = escapedValue + "%";
                                    break;
                                case BXSqlFilterOperators.EndsLike:
                                    param.Value = "%" + escapedValue;
                                    break;
                                case BXSqlFilterOperators.Like:
                                    param.Value = "%" + escapedValue + "%";
                                    break;
                                case BXSqlFilterOperators.NotLike:
                                    param.Value = "%" + escapedValue + "%";
                                    break;
                                default:
                                    throw new Exception("This operator type is not supported");
                            }
                            list.Add(param);
                        }

                        // The array is cached, so later reads return the same SqlParameter
                        // objects.
                        this.filterParameter = list.ToArray();
                    }
                }
                return this.filterParameter;
            }
        }
    }

    /// <summary>
    /// Описывает фильтр SQL запроса для поля, значения которого вхоходят в заданное множество
    /// </summary>
    [Obsolete("Use class BXFilter")]
    [Serializable]
    public class BXSqlFilterIn : IBXSqlFilter
    {
        private string filterName;
        /// <summary>
        /// Holds its own copy of the integers, so later changes to the caller's list or array do
        /// not change the filter.
        /// </summary>
        private List<int> filterValue = new List<int>();
        private string filterString;

        public BXSqlFilterIn(string filterName, List<int> filterValue)
        {
            this.filterName = filterName;
            this.filterValue.AddRange(filterValue);
        }

        public BXSqlFilterIn(string filterName, int[] filterValue)
        {
            this.filterName = filterName;
            foreach (int value in filterValue)
                this.filterValue.Add(value);
        }

        public string FilterString
        {
            get
            {
                if (this.filterString == null)
                {
                    this.filterString = "";
                    // Values are integers written straight into the text, so no parameters are
                    // needed; an empty list gives a condition that is never true.
                    if (this.filterValue.Count > 0)
                    {
                        // Example: values 1, 2, 3 on ID give ID IN (1,2,3), and a single value 5
                        // gives ID IN (5).
                        for (int i = 0; i < this.filterValue.Count - 1; i++)
                            this.filterString = this.filterString + this.filterValue[i].ToString() + ",";
                        this.filterString += this.filterValue[this.filterValue.Count - 1].ToString();
                        this.filterString = this.filterName + " IN (" + this.filterString + ")";
                    }
                    else
                        this.filterString = "1 = 2";
                }
                return this.filterString;
            }
        }

        public SqlParameter[] FilterParameter
        {
            get
            {
                // Returns a new empty array on each read.
                return new SqlParameter[] { };
            }
        }
    }

    /// <summary>
    /// Объединяет фильтры SQL запроса условием AND
    /// </summary>
    [Obsolete("Use class BXFilter")]
    [Serializable]
    public class BXSqlFilterAnd : IBXSqlFilter
    {
        /// <summary>
        /// These fields cache the combined text and parameters. filter holds the child filters in
        /// the order they were given.
        /// </summary>
        private string filterString;
        private SqlParameter[] filterParameter;

        private BXSqlFilterCollection filter = new BXSqlFilterCollection();

        /// <summary>
        /// Both caches start unset, so text and parameters are built on first read.
        /// </summary>
        public BXSqlFilterAnd()
        {
            this.filterString = null;
            this.filterParameter = null;
        }

        public BXSqlFilterAnd(IBXSqlFilter filterLeft, IBXSqlFilter filterRight)
            : this()
        {
            this.filter.Add(filterLeft);
            this.filter.Add(filterRight);
        }

        public BXSqlFilterAnd(params IBXSqlFilter[] items)
            : this()
        {
            // Children are appended in argument order, which sets the order of both the joined
            // text and the gathered parameters.
            this.filter.Add(items);
        }

        public BXSqlFilterAnd(BXSqlFilterCollection filter)
            : this()
        {
            // Copies the children out of the given collection, so adding to that collection later
            // does not affect this filter.
            this.filter.Add(filter);
        }

        public string FilterString
        {
            get
            {
                // Because the check uses IsNullOrEmpty, an empty child list is recomputed on every
                // read, while a non-empty result is built once. Children are joined with AND and
                // the whole is wrapped in parentheses. Example: A = @A_1 and B IS NULL give (A =
                // @A_1 AND B IS NULL).
                if (string.IsNullOrEmpty(this.filterString))
                {
                    this.filterString = "";
                    if (this.filter.Count > 0)
                    {
                        for (int i = 0; i < this.filter.Count - 1; i++)
                            this.filterString = this.filterString + this.filter[i].FilterString + " AND ";
                        this.filterString += this.filter[this.filter.Count - 1].FilterString;
                        this.filterString = "(" + this.filterString + ")";
                    }
                }
                return this.filterString;
            }
        }

        public SqlParameter[] FilterParameter
        {
            get
            {
                if (this.filterParameter == null)
                {
                    List<SqlParameter> fparam = new List<SqlParameter>();
                    // Parameters are gathered from every child in child order, and nested AND/OR
                    // children contribute their own gathered lists. Each BXSqlFilter carries its
                    // own counter suffix, so two children on the same column get different names.
                    if (this.filter.Count > 0)
                    {
                        for (int i = 0; i < filter.Count; i++)
                        {
                            foreach (SqlParameter param in filter[i].FilterParameter)
                                fparam.Add(param);
                        }
                    }
                    this.filterParameter = fparam.ToArray();
                }
                return this.filterParameter;
            }
        }
    }

    /// <summary>
    /// Объединяет фильтры SQL запроса условием OR
    /// </summary>
    [Obsolete("Use class BXFilter")]
    [Serializable]
    public class BXSqlFilterOr : IBXSqlFilter
    {
        private string filterString;
        private SqlParameter[] filterParameter;

        private BXSqlFilterCollection filter = new BXSqlFilterCollection();

        public BXSqlFilterOr()
        {
            this.filterString = null;
            this.filterParameter = null;
        }

        public BXSqlFilterOr(IBXSqlFilter filterLeft, IBXSqlFilter filterRight)
            : this()
        {
            this.filter.Add(filterLeft);
            this.filter.Add(filterRight);
        }

        public BXSqlFilterOr(params IBXSqlFilter[] items)
            : this()
        {
            this.filter.Add(items);
        }

        public BXSqlFilterOr(BXSqlFilterCollection filter)
            : this()
        {
            // Copies the children out of the given collection, as BXSqlFilterAnd does.
            this.filter.Add(filter);
        }

        public string FilterString
        {
            get
            {
                // Children are joined with OR and parenthesised, so the group can sit inside an
                // AND without changing precedence. An empty list gives an empty string, which is
                // rebuilt on each read.
                if (string.IsNullOrEmpty(this.filterString))
                {
                    this.filterString = "";
                    if (this.filter.Count > 0)
                    {
                        for (int i = 0; i < this.filter.Count - 1; i++)
                            this.filterString = this.filterString + this.filter[i].FilterString + " OR ";
                        this.filterString += this.filter[this.filter.Count - 1].FilterString;
                        this.filterString = "(" + this.filterString + ")";
                    }
                }
                return this.filterString;
            }
        }

        public SqlParameter[] FilterParameter
        {
            get
            {
                if (this.filterParameter == null)
                {
                    // Collects child parameters in child order in the same way as BXSqlFilterAnd,
                    // and caches the result after the first read.
                    List<SqlParameter> fparam = new List<SqlParameter>();
                    if (this.filter.Count > 0)
                    {
                        for (int i = 0; i < filter.Count; i++)
                        {
                            foreach (SqlParameter param in filter[i].FilterParameter)
                                fparam.Add(param);
                        }
                    }
                    this.filterParameter = fparam.ToArray();
                }
                return this.filterParameter;
            }
        }
    }

    /// <summary>
    /// Коллекция фильтров
    /// </summary>
    [Obsolete("Use class BXFilter")]
    public class BXSqlFilterCollection : List<IBXSqlFilter>
    {
        /// <summary>
        /// These overloads let one call append several filters, a list or another collection. Each
        /// item goes through the base List.Add in order, and null entries are stored as they are.
        /// </summary>
        public void Add(params IBXSqlFilter[] items)
        {
            for (int i = 0; i < items.Length; i++)
                base.Add(items[i]);
        }

        public void Add(List<IBXSqlFilter> items)
        {
            foreach (IBXSqlFilter item in items)
                base.Add(item);
        }

        public void Add(BXSqlFilterCollection filter)
        {
            foreach (IBXSqlFilter item in filter)
                base.Add(item);
        }
    }

    /// <summary>
    /// Менеджер SQL соединений
    /// </summary>
    public class BXSqlManager
    {
        /// <summary>
        /// Process-wide settings shared by every caller. defaultConnectionString caches the value
        /// derived from the original string.
        /// </summary>
        private static string originalConnectionString = null;
        private static string defaultConnectionString = null;
        private static System.Data.IsolationLevel defaultTransactionIsolationLevel = System.Data.IsolationLevel.Unspecified;
        private static bool propagateCurrentTransaction = true;
        private static int defaultCommandTimeout = 30;

        /// <summary>
        /// Строка подключения к SQL серверу
        /// </summary>
        public static string OriginalConnectionString
        {
            get
            {
                // Without an explicit value, each read looks up the BXConnectionString entry in
                // the web configuration. If that entry is missing, the indexer returns null and
                // the property access throws.
                return originalConnectionString ?? WebConfigurationManager.ConnectionStrings["BXConnectionString"].ConnectionString;
            }
            set
            {
                originalConnectionString = value;
                // Clearing the cache makes the next DefaultConnectionString read rebuild from the
                // new value.
                defaultConnectionString = null;
            }
        }

        /// <summary>
        /// Устанаваливает или возвращает уровень изоляции транзакций MARS, принимаемый по умолчанию
        /// </summary>
        public static System.Data.IsolationLevel DefaultTransactionIsolationLevel
        {
            get { return BXSqlManager.defaultTransactionIsolationLevel; }
            set { BXSqlManager.defaultTransactionIsolationLevel = value; }
        }

        /// <summary>
        /// Устанаваливает или возвращает признак распространения текущей транзакции
        /// на соединения, создаваемые через BXSqlManager.GetConnection()
        /// </summary>
        public static bool PropagateCurrentTransaction
        {
            get { return BXSqlManager.propagateCurrentTransaction; }
            set { BXSqlManager.propagateCurrentTransaction = value; }
        }

        /// <summary>
        /// Строка подключения к SQL серверу, создаваемая по умолчанию
        /// </summary>
        public static string DefaultConnectionString
        {
            get
            {
                // Built once from OriginalConnectionString with MultipleActiveResultSets switched
                // on. Only setting OriginalConnectionString clears it, so a configuration-based
                // value is read just for the first build.
                if (defaultConnectionString == null)
                {
                    defaultConnectionString = new System.Data.SqlClient.SqlConnectionStringBuilder(OriginalConnectionString)
                    {
                        MultipleActiveResultSets = true,
                    }.ToString();
                }
                return defaultConnectionString;
            }
        }

        public static int DefaultCommandTimeout
        {
            get { return BXSqlManager.defaultCommandTimeout; }
            set { BXSqlManager.defaultCommandTimeout = value; }
        }

        /// <summary>
        /// Создает объект подключения к SQL серверу
        /// </summary>
        public static BXSqlConnection GetConnection()
        {
            // Each call returns a new connection built from DefaultConnectionString, so the
            // MultipleActiveResultSets setting applies to every one.
            return new BXSqlConnection(BXSqlManager.DefaultConnectionString);
        }
    }
}
