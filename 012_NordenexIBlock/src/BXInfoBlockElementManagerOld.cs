/*
 * Reads, counts, creates, updates and deletes info block element rows in b_IBlockElement, together
 * with their section links in b_IBlockElementInSection. GetList and Count both pass a form filter
 * to MakeFilter, which splits it into element, section and iblock condition strings with their
 * parameter arrays. When the filter fixes an iblock id by equality, they add custom property
 * clauses, then hand every fragment to MakeSql, which assembles one SELECT on a shared command.
 * GetList turns each row into an object through FillElementFromReader, whose column positions must
 * match the fixed select list. Writes run inside a transaction on their own connection, while
 * event commands and search indexing are sent only after that connection closes.
 */
namespace Nordenex.IBlock
{
    using Nordenex.DataLayer;
    using Nordenex.DataTypes;
    using Nordenex.Modules;
    using Nordenex.Security;
    using Nordenex.Services.Text;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Web;

    /// <summary>
    /// Every member is static, and the only shared state is the fields map. The static constructor
    /// writes that map once, and MakeFilter and GetList only read it afterwards.
    /// </summary>
    [Obsolete("use BXIBlockElement instead")]
    public class BXInfoBlockElementManagerOld
    {
        /// <summary>
        /// Maps lowercase filter and sort keys to a SQL column and its SqlDbType. The aliases must
        /// match the ones MakeSql writes: e for b_IBlockElement in the main FROM, s inside the
        /// section subqueries, and b and bs inside the iblock subquery. MakeFilter silently ignores
        /// a filter item whose name is not a key here.
        /// </summary>
        private static Dictionary<string, BXFieldDescription> fields;

        /// <summary>
        /// Runs once, before the class is first used. Every key is lowercase because MakeFilter
        /// lowercases each filter name before looking it up, so a key written with capitals would
        /// never match. Dictionary.Add throws on a repeated key, and a duplicate here would make
        /// the whole type fail to initialize.
        /// </summary>
        static BXInfoBlockElementManagerOld()
        {
            fields = new Dictionary<string, BXFieldDescription>();
            fields.Add("id", new BXFieldDescription("e.ID", SqlDbType.Int));
            fields.Add("updatedate", new BXFieldDescription("e.UpdateDate", SqlDbType.DateTime));
            fields.Add("createdate", new BXFieldDescription("e.CreateDate", SqlDbType.DateTime));
            fields.Add("modifiedby", new BXFieldDescription("e.ModifiedBy", SqlDbType.Int));
            fields.Add("createdby", new BXFieldDescription("e.CreatedBy", SqlDbType.Int));
            fields.Add("iblockid", new BXFieldDescription("e.IBlockId", SqlDbType.Int));
            fields.Add("active", new BXFieldDescription("e.Active", SqlDbType.Char));
            fields.Add("activefromdate", new BXFieldDescription("e.ActiveFromDate", SqlDbType.DateTime));
            fields.Add("activetodate", new BXFieldDescription("e.ActiveToDate", SqlDbType.DateTime));
            fields.Add("sort", new BXFieldDescription("e.Sort", SqlDbType.Int));
            fields.Add("name", new BXFieldDescription("e.Name", SqlDbType.NVarChar));
            fields.Add("previewimageid", new BXFieldDescription("e.PreviewImageId", SqlDbType.Int));
            fields.Add("previewtext", new BXFieldDescription("e.PreviewText", SqlDbType.NVarChar));
            fields.Add("previewtexttype", new BXFieldDescription("e.PreviewTextType", SqlDbType.Char));
            fields.Add("detailimageid", new BXFieldDescription("e.DetailImageId", SqlDbType.Int));
            fields.Add("detailtext", new BXFieldDescription("e.DetailText", SqlDbType.NVarChar));
            fields.Add("detailtexttype", new BXFieldDescription("e.DetailTextType", SqlDbType.Char));
            fields.Add("xmlid", new BXFieldDescription("e.XmlId", SqlDbType.VarChar));
            fields.Add("code", new BXFieldDescription("e.Code", SqlDbType.VarChar));
            // Keys with the "section." prefix are routed by MakeFilter into the section group.
            // Their alias s exists only inside the section subquery that MakeSql builds, not in
            // the main FROM.
            fields.Add("section.id", new BXFieldDescription("s.ID", SqlDbType.Int));
            fields.Add("section.sort", new BXFieldDescription("s.Sort", SqlDbType.Int));
            fields.Add("section.active", new BXFieldDescription("s.Active", SqlDbType.Char));
            fields.Add("section.activeglobal", new BXFieldDescription("s.ActiveGlobal", SqlDbType.Char));
            fields.Add("section.name", new BXFieldDescription("s.Name", SqlDbType.NVarChar));
            fields.Add("section.code", new BXFieldDescription("s.Code", SqlDbType.VarChar));
            fields.Add("section.xmlid", new BXFieldDescription("s.XmlId", SqlDbType.VarChar));
            // Keys with the "iblock." prefix use b, and iblock.siteid uses bs. Both aliases exist
            // only in the iblock subquery, which joins b_IBlock to b_IBlockInSite.
            fields.Add("iblock.id", new BXFieldDescription("b.ID", SqlDbType.Int));
            fields.Add("iblock.typeid", new BXFieldDescription("b.TypeId", SqlDbType.Int));
            fields.Add("iblock.code", new BXFieldDescription("b.Code", SqlDbType.VarChar));
            fields.Add("iblock.name", new BXFieldDescription("b.Name", SqlDbType.NVarChar));
            fields.Add("iblock.active", new BXFieldDescription("b.Active", SqlDbType.Char));
            fields.Add("iblock.sort", new BXFieldDescription("b.Sort", SqlDbType.Int));
            fields.Add("iblock.xmlid", new BXFieldDescription("b.XmlId", SqlDbType.VarChar));
            fields.Add("iblock.siteid", new BXFieldDescription("bs.SiteId", SqlDbType.VarChar));
        }

        /// <summary>
        /// Builds one element from the current reader row, so the caller must already have had Read
        /// return true. Ordinals 0 to 18 follow the column order of the select list in GetList, and
        /// changing that list shifts every index here. When loadProperties is true, the reader
        /// itself is passed to GetProperties, so the custom property columns that GetList appends
        /// after ordinal 18 can be read from the same row.
        /// </summary>
        private static BXInfoBlockElementOld FillElementFromReader(BXSqlDataReader reader, bool loadProperties)
        {
            int elementId = reader.GetInt32(0);
            DateTime updateDate = reader.ValueRaw<DateTime>(1);
            DateTime createDate = reader.ValueRaw<DateTime>(2);
            int modifiedBy = reader.ValueRaw<int>(3);
            int createdBy = reader.ValueRaw<int>(4);
            int iblockId = reader.ValueRaw<int>(5);
            string active = reader.ValueRaw<string>(6);
            DateTime activeFromDate = reader.ValueRaw<DateTime>(7);
            DateTime activeToDate = reader.ValueRaw<DateTime>(8);

            // A MinValue end date becomes MaxValue, so an element with no end compares later than
            // any real date. Create and Update write MaxValue back as NULL, which keeps the round
            // trip stable.
            if (activeToDate == DateTime.MinValue)
                activeToDate = DateTime.MaxValue;

            int elementSort = reader.ValueRaw<int>(9);
            string elementName = reader.ValueRaw<string>(10);
            int previewImageId = reader.ValueRaw<int>(11);
            string previewText = reader.ValueRaw<string>(12);
            string previewTextType = reader.ValueRaw<string>(13);
            int detailImageId = reader.ValueRaw<int>(14);
            string detailText = reader.ValueRaw<string>(15);
            string detailTextType = reader.ValueRaw<string>(16);
            string xmlId = reader.ValueRaw<string>(17);
            string code = reader.ValueRaw<string>(18);
            BXInfoBlockElementOld result;
            // The two constructor calls differ only in the trailing properties argument. Active is
            // true only for "Y" in any case. A text type is Text only for "T", and any other
            // value, null included, becomes Html.
            if (loadProperties)
            {
                // The custom entity name is "IBlock_" followed by the element's own iblock id, for
                // example IBlock_5 for an element of iblock 5.
                BXCustomPropertyCollection properties =
                    BXCustomEntityManager.GetProperties(string.Format("IBlock_{0}", iblockId), elementId, reader);

                result = new BXInfoBlockElementOld(elementId, updateDate, createDate,
                    modifiedBy, createdBy, iblockId,
                    "Y".Equals(active, StringComparison.InvariantCultureIgnoreCase),
                    activeFromDate, activeToDate,
                    elementSort, elementName, previewImageId,
                    previewText, "T".Equals(previewTextType, StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html,
                    detailImageId, detailText, "T".Equals(detailTextType, StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html,
                    xmlId, code, properties);
            }
            else
            {
                result = new BXInfoBlockElementOld(elementId, updateDate, createDate,
                    modifiedBy, createdBy, iblockId,
                    "Y".Equals(active, StringComparison.InvariantCultureIgnoreCase),
                    activeFromDate, activeToDate,
                    elementSort, elementName, previewImageId,
                    previewText, "T".Equals(previewTextType, StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html,
                    detailImageId, detailText, "T".Equals(detailTextType, StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html,
                    xmlId, code);
            }

            return result;
        }

        /// <summary>
        /// Shorthand for the full overload with no field list and no query parameters.
        /// </summary>
        public static BXInfoBlockElementCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
        {
            return GetList(filter, sortOrder, null);
        }

        /// <summary>
        /// This parameter named fields hides the static map of the same name inside this overload
        /// and the next one.
        /// </summary>
        public static BXInfoBlockElementCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, string[] fields)
        {
            return GetList(filter, sortOrder, fields, null);
        }

        /// <summary>
        /// Fills the filter fragments through MakeFilter, applies paging, builds ORDER BY from the
        /// static map, optionally adds the custom property query, lets MakeSql build the command,
        /// then reads rows while skipping those before the page start. The result is an empty
        /// collection, never null, when nothing matches.
        /// </summary>
        public static BXInfoBlockElementCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, string[] fields, BXQueryParams queryParams)
        {
            // A null argument is replaced by a default instance, so AllowPaging can be read below
            // without a null check.
            if (queryParams == null)
                queryParams = new BXQueryParams();

            BXInfoBlockElementCollectionOld result = new BXInfoBlockElementCollectionOld();

            // This column order is the ordinal contract with FillElementFromReader. Property
            // columns, when present, are appended after it by MakeSql.
            string commandTextSelect = "e.ID, e.UpdateDate, e.CreateDate, e.ModifiedBy, e.CreatedBy, e.IBlockId, " +
                "e.Active, e.ActiveFromDate, e.ActiveToDate, e.Sort, e.Name, e.PreviewImageId, e.PreviewText, e.PreviewTextType, " +
                "e.DetailImageId, e.DetailText, e.DetailTextType, e.XmlId, e.Code";

            // MakeFilter assigns all of its out values, so the starting values of the variables it
            // fills are overwritten. The property fragments keep these empty values unless a
            // property query is found.
            string commandTextSelectProperties = "";

            string commandTextFrom = "b_IBlockElement e";
            string commandTextFromProperties = "";
            string commandTextFromSection = "";
            string commandTextFromIBlock = "";

            string commandTextWhere = "";
            string commandTextWhereProperties = "";
            string commandTextWhereSection = "";
            string commandTextWhereIBlock = "";

            SqlParameter[] commandTextWhereParam = null;
            SqlParameter[] commandTextWherePropertiesParam = null;
            SqlParameter[] commandTextWhereSectionParam = null;
            SqlParameter[] commandTextWhereIBlockParam = null;

            string commandTextOrderBy = "";
            string commandTextOrderByProperties = "";

            bool includeSubSections = false;
            bool inRootSection = false;
            int iblockTypeId = 0;

            MakeFilter(
                filter,
                out commandTextFromSection,
                out commandTextFromIBlock,
                out commandTextFrom,
                out commandTextWhereSection,
                out commandTextWhereIBlock,
                out commandTextWhere,
                out commandTextWhereSectionParam,
                out commandTextWhereIBlockParam,
                out commandTextWhereParam,
                out includeSubSections,
                out inRootSection,
                out iblockTypeId
            );

            // Paging fetches start plus count rows with TOP and drops the first ones while
            // reading. For example, start 20 and count 10 give TOP (30), the loop skips rows 1 to
            // 20, and rows 21 to 30 are returned.
            int? topValues = null;
            if (queryParams.AllowPaging)
            {
                topValues = queryParams.PagingStartIndex + queryParams.PagingRecordCount;

                // A null order is replaced so an ID key can be added. When the caller passed an
                // order, that same BXOrderBy_old object gains the ID entry.
                if (sortOrder == null)
                    sortOrder = new BXOrderBy_old();

                // Adding ID ascending gives rows that tie on the requested sort a fixed sequence,
                // so consecutive pages neither overlap nor skip rows.
                if (!sortOrder.ContainsKey("ID"))
                    sortOrder.Add("ID", "ASC");
            }

            // The name is qualified to reach the static column map, because the fields parameter
            // hides it here. Sort keys are resolved through the same map that filtering uses.
            commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, BXInfoBlockElementManagerOld.fields);

            // The id that MakeFilter returns is set only by an "iblockid" item with the Equal
            // operator. Otherwise it stays 0, and no property columns, joins, conditions or orders
            // are added.
            if (iblockTypeId > 0)
            {
                BXCustomPropertyQuery query =
                    BXCustomEntityManager.GetQuery(string.Format("IBlock_{0}", iblockTypeId), filter, sortOrder, fields);
                if (query != null)
                {
                    commandTextSelectProperties = query.Select;
                    // The join is given "e.ID", the element alias used by the main FROM, so
                    // property rows are matched to element rows.
                    commandTextFromProperties = query.Join("e.ID");
                    commandTextWherePropertiesParam = query.SqlParameters;
                    commandTextWhereProperties = query.Where;
                    commandTextOrderByProperties = query.Order;
                }
            }

            // The command is disposed when the block ends, after the reader inside it has been
            // fully consumed.
            using (BXSqlCommand qcmd = new BXSqlCommand())
            {
                MakeSql(
                    qcmd,
                    commandTextSelect,
                    commandTextOrderBy,
                    commandTextFrom,
                    commandTextWhere,
                    commandTextWhereParam,
                    commandTextFromSection,
                    commandTextWhereSection,
                    commandTextWhereSectionParam,
                    commandTextFromIBlock,
                    commandTextWhereIBlock,
                    commandTextWhereIBlockParam,
                    commandTextSelectProperties,
                    commandTextFromProperties,
                    commandTextWhereProperties,
                    commandTextWherePropertiesParam,
                    commandTextOrderByProperties,
                    inRootSection,
                    includeSubSections,
                    topValues
                );

                // Properties are read from each row only when the property query contributed
                // select columns. Otherwise FillElementFromReader gets false and builds the object
                // without properties.
                bool needProperties = !string.IsNullOrEmpty(commandTextSelectProperties);
                using (BXSqlDataReader reader = qcmd.ExecuteReader())
                {
                    // The counter counts every row read, skipped ones included, so it can be
                    // compared directly with the paging start index.
                    int counter = 0;
                    while (reader.Read())
                    {
                        counter++;
                        if (queryParams.AllowPaging)
                        {
                            if (counter <= queryParams.PagingStartIndex)
                                continue;
                        }

                        result.Add(FillElementFromReader(reader, needProperties));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Translates a form filter into three condition groups with their parameter arrays. It
        /// also reports three flags taken from special items and an iblock id. Recognised items are
        /// routed by name prefix, an active-date window is added when requested, and a
        /// read-permission limit on e.IBlockId is appended last. With a null filter, every output
        /// keeps its empty default and the permission step is skipped, because checkPermissions can
        /// only be set inside the loop.
        /// </summary>
        private static void MakeFilter(BXFormFilter filter,
            out string commandTextFromSection,
            out string commandTextFromIBlock,
            out string commandTextFrom,
            out string commandTextWhereSection,
            out string commandTextWhereIBlock,
            out string commandTextWhere,
            out SqlParameter[] commandTextWhereSectionParam,
            out SqlParameter[] commandTextWhereIBlockParam,
            out SqlParameter[] commandTextWhereParam,
            out bool includeSubSections,
            out bool inRootSection,
            out int iblockId
           )
        {
            // Out parameters must be assigned on every path. These are the "no condition" values,
            // which MakeSql treats as "add nothing".
            includeSubSections = false;
            inRootSection = false;
            iblockId = 0;
            commandTextFrom = "b_IBlockElement e";
            commandTextFromSection = "";
            commandTextFromIBlock = "";
            commandTextWhere = "";
            commandTextWhereSection = "";
            commandTextWhereIBlock = "";
            commandTextWhereParam = null;
            commandTextWhereSectionParam = null;
            commandTextWhereIBlockParam = null;
            bool checkPermissions = false;
            int userId = 0;
            bool checkActiveDate = false;

            if (filter != null)
            {
                BXSqlFilterCollection sqlFilter = new BXSqlFilterCollection();
                BXSqlFilterCollection sqlFilterSection = new BXSqlFilterCollection();
                BXSqlFilterCollection sqlFilterIBlock = new BXSqlFilterCollection();

                foreach (BXFormFilterItem item in filter)
                {
                    // The name is lowercased once, so the lookup in the fields map, whose keys are
                    // all lowercase, matches whatever case the caller used.
                    string filterName = item.filterName.ToLowerInvariant();

                    // The three special names below are not keys in the fields map, so they only
                    // set flags and add no condition of their own. Apart from checkpermissions,
                    // their values are ignored.
                    if (!includeSubSections && filterName.Equals("section.includesubsections", StringComparison.InvariantCultureIgnoreCase))
                    {
                        includeSubSections = true;
                    }

                    if (!checkActiveDate && filterName.Equals("activedate", StringComparison.InvariantCultureIgnoreCase))
                    {
                        checkActiveDate = true;
                    }

                    if (!checkPermissions && filterName.Equals("checkpermissions", StringComparison.InvariantCultureIgnoreCase))
                    {
                        checkPermissions = true;
                        // The item value is parsed as the user id. If parsing fails and the
                        // current user is authenticated, that user's id is used instead. For
                        // example, "17" gives 17, while an unparsable value with logged-in user 42
                        // gives 42. A failed TryParse leaves userId at 0.
                        if (!int.TryParse(item.filterValue.ToString(), out userId) && ((BXIdentity)HttpContext.Current.User.Identity).IsAuthenticated)
                            userId = ((BXIdentity)HttpContext.Current.User.Identity).Id;
                    }

                    // The value is unboxed with a cast, so it must be a boxed int. The item still
                    // falls through to the lookup below and also adds an e.IBlockId condition. If
                    // there are several such items, the last one wins.
                    if (filterName.Equals("iblockid", StringComparison.InvariantCultureIgnoreCase) && item.filterOperator == BXSqlFilterOperators.Equal)
                    {
                        iblockId = (int)item.filterValue;
                    }

                    // Routing uses the key prefix: "section." keys go to the section group,
                    // "iblock." keys to the iblock group, and all others to the element group. Any
                    // extra FROM text in a field description is appended to the matching FROM
                    // fragment.
                    if (fields.ContainsKey(filterName))
                    {
                        if (filterName.StartsWith("section.", StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (filterName.Equals("section.id", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // A section.id of null or "0" selects elements that are in no
                                // section. The flag makes MakeSql emit a NOT EXISTS test, and
                                // continue stops the item from also adding an s.ID condition.
                                if (item.filterValue == null || "0".Equals(item.filterValue.ToString(), StringComparison.InvariantCultureIgnoreCase))
                                {
                                    inRootSection = true;
                                    continue;
                                }
                            }

                            sqlFilterSection.Add(new BXSqlFilter(fields[filterName].fieldName, item.filterOperator, item.filterValue, fields[filterName].fieldType));
                            if (!string.IsNullOrEmpty(fields[filterName].fromString))
                                commandTextFromSection = string.Concat(commandTextFromSection, " ", fields[filterName].fromString);
                        }
                        else if (filterName.StartsWith("iblock.", StringComparison.InvariantCultureIgnoreCase))
                        {
                            sqlFilterIBlock.Add(new BXSqlFilter(fields[filterName].fieldName, item.filterOperator, item.filterValue, fields[filterName].fieldType));
                            if (!string.IsNullOrEmpty(fields[filterName].fromString))
                                commandTextFromIBlock = string.Concat(commandTextFromIBlock, " ", fields[filterName].fromString);
                        }
                        else
                        {
                            sqlFilter.Add(new BXSqlFilter(fields[filterName].fieldName, item.filterOperator, item.filterValue, fields[filterName].fieldType));
                            if (!string.IsNullOrEmpty(fields[filterName].fromString))
                                commandTextFrom = string.Concat(commandTextFrom, " ", fields[filterName].fromString);
                        }
                    }
                }

                // Keeps elements whose window contains the current local time. The start must be
                // no later than now or NULL, and the end must be no earlier than now or NULL.
                // DateTime.Now is taken while the filter is built, not when the query runs.
                if (checkActiveDate)
                {
                    BXSqlFilterOr orFilter;
                    orFilter = new BXSqlFilterOr(
                        new BXSqlFilter(fields["activefromdate"].fieldName, BXSqlFilterOperators.LessOrEqual, DateTime.Now, fields["activefromdate"].fieldType),
                        new BXSqlFilter(fields["activefromdate"].fieldName, BXSqlFilterOperators.Equal, null, fields["activefromdate"].fieldType));
                    sqlFilter.Add(orFilter);
                    orFilter = new BXSqlFilterOr(
                        new BXSqlFilter(fields["activetodate"].fieldName, BXSqlFilterOperators.GreaterOrEqual, DateTime.Now, fields["activetodate"].fieldType),
                        new BXSqlFilter(fields["activetodate"].fieldName, BXSqlFilterOperators.Equal, null, fields["activetodate"].fieldType));
                    sqlFilter.Add(orFilter);
                }

                // The three groups are rendered separately because MakeSql places them in
                // different spots. Element conditions go straight into WHERE, while section and
                // iblock conditions go inside their own IN subqueries. Each string travels with
                // the parameter array from the same BXSqlFilterAnd.
                BXSqlFilterAnd filterAnd;
                filterAnd = new BXSqlFilterAnd(sqlFilter);
                commandTextWhere = filterAnd.FilterString;
                commandTextWhereParam = filterAnd.FilterParameter;

                filterAnd = new BXSqlFilterAnd(sqlFilterSection);
                commandTextWhereSection = filterAnd.FilterString;
                commandTextWhereSectionParam = filterAnd.FilterParameter;

                filterAnd = new BXSqlFilterAnd(sqlFilterIBlock);
                commandTextWhereIBlock = filterAnd.FilterString;
                commandTextWhereIBlockParam = filterAnd.FilterParameter;
            }

            // Asks which iblocks the chosen user may read. When showAllIBlocks comes back true, no
            // limit is added. Otherwise an IN test on e.IBlockId is joined to the element
            // conditions with AND.
            if (checkPermissions)
            {
                bool showAllIBlocks = false;
                int[] allowedIBlocksForRead = BXInfoBlockManagerOld.GetAllowedIBlocksList(userId, out showAllIBlocks);
                if (!showAllIBlocks)
                {
                    BXSqlFilterIn iblockFilterIn = new BXSqlFilterIn("e.IBlockId", allowedIBlocksForRead);
                    string filterIBlock = iblockFilterIn.FilterString;
                    if (!string.IsNullOrEmpty(filterIBlock) && !string.IsNullOrEmpty(commandTextWhere))
                    {
                        commandTextWhere = string.Concat("(", commandTextWhere, ") AND (", filterIBlock, ")");
                    }
                    else if (!string.IsNullOrEmpty(filterIBlock))
                    {
                        commandTextWhere = string.Concat("(", filterIBlock, ")");
                    }
                    else if (!string.IsNullOrEmpty(commandTextWhere))
                    {
                        // An empty IN text would drop the limit, so the "1 = 2" clause makes the query
                        // return no rows instead.
                        commandTextWhere = string.Concat("(", commandTextWhere, ") AND (1 = 2)");
                    }
                    else
                    {
                        // The user may read no iblock and there is no other condition, so this
                        // clause, which is always false, makes the query return no rows.
                        commandTextWhere = "(1 = 2)";
                    }
                }
            }
        }

        /// <summary>
        /// Assembles "SELECT [TOP] columns [, property columns] FROM from [property join]". It then
        /// chains WHERE clauses in a fixed order: element conditions, property conditions,
        /// root-section test, section subquery and iblock subquery. After each clause it adds that
        /// clause's parameters to qcmd, and it finishes with ORDER BY. The whereAdded flag makes
        /// the first clause open with WHERE and each later one with AND.
        /// </summary>
        private static void MakeSql(BXSqlCommand qcmd,
            string commandTextSelect,
            string commandTextOrderBy,
            string commandTextFrom,
            string commandTextWhere,
            SqlParameter[] commandTextWhereParam,
            string commandTextFromSection,
            string commandTextWhereSection,
            SqlParameter[] commandTextWhereSectionParam,
            string commandTextFromIBlock,
            string commandTextWhereIBlock,
            SqlParameter[] commandTextWhereIBlockParam,
            string commandTextSelectProperties,
            string commandTextFromProperties,
            string commandTextWhereProperties,
            SqlParameter[] commandTextWherePropertiesParam,
            string commandTextOrderByProperties,
            bool inRootSection,
            bool includeSubSections,
            int? topValues
         )
        {
            // Placeholders: {4} is the TOP text, {0} the select list, {2} the property columns,
            // {1} the FROM text and {3} the property join. Null arguments format as nothing. A
            // topValues of 30 gives "SELECT TOP (30) e.ID, ..." and a null or negative value gives
            // no TOP, which is how Count gets a plain COUNT.
            string commandText = string.Format("SELECT {4}{0}{2} FROM {1}{3} ", commandTextSelect, commandTextFrom,
                !string.IsNullOrEmpty(commandTextSelectProperties) ? ", " + commandTextSelectProperties : null,
                !string.IsNullOrEmpty(commandTextFromProperties) ? " " + commandTextFromProperties : null,
                topValues.HasValue && topValues.Value >= 0 ? string.Format("TOP ({0}) ", topValues) : null);

            bool whereAdded = false;
            if (!string.IsNullOrEmpty(commandTextWhere))
            {
                // Each fragment ends with a space, so the next keyword appended does not run into
                // it.
                commandText += string.Format("WHERE {0} ", commandTextWhere);
                whereAdded = true;
                // The parameter array is added only together with its non-empty text, so a group
                // without a condition contributes no parameters.
                foreach (SqlParameter param in commandTextWhereParam)
                {
                    qcmd.Parameters.Add(param);
                }
            }

            if (!string.IsNullOrEmpty(commandTextWhereProperties))
            {
                if (whereAdded)
                {
                    commandText += "AND ";
                }
                else
                {
                    commandText += "WHERE ";
                }
                whereAdded = true;

                commandText += commandTextWhereProperties;
                foreach (SqlParameter param in commandTextWherePropertiesParam)
                {
                    qcmd.Parameters.Add(param);
                }
            }

            // The root-section test comes before the section subquery, and both can appear at
            // once, joined by AND.
            if (inRootSection)
            {
                if (whereAdded)
                {
                    commandText += "AND ";
                }
                else
                {
                    commandText += "WHERE ";
                }
                whereAdded = true;

                // Matches elements that have no row at all in b_IBlockElementInSection, meaning
                // elements linked to no section.
                commandText += "(NOT EXISTS(SELECT 'x' FROM b_IBlockElementInSection se WHERE e.ID = se.ElementId))";
            }

            if (!string.IsNullOrEmpty(commandTextWhereSection))
            {
                if (whereAdded)
                {
                    commandText += "AND ";
                }
                else
                {
                    commandText += "WHERE ";
                }
                whereAdded = true;

                // With subsections, s is the section the filter names and s1 is any section of the
                // same iblock whose margins lie within s's margins. For example, s spanning 2..9
                // includes a child s1 spanning 3..4, because 3 >= 2 and 4 <= 9. An element linked
                // to any such descendant then matches. Without subsections, only direct links to a
                // matching s count.
                if (includeSubSections)
                {
                    commandText += string.Format("e.ID IN (SELECT se.ElementId FROM b_IBlockElementInSection se INNER JOIN b_IBlockSection s1 ON (se.SectionId = s1.ID) " +
                        "INNER JOIN b_IBlockSection s ON (s1.IBlockId = s.IBlockId) {0} WHERE s1.LeftMargin >= s.LeftMargin AND s1.RightMargin <= s.RightMargin AND {1}) ", commandTextFromSection, commandTextWhereSection);
                }
                else
                {
                    commandText += string.Format("e.ID IN (SELECT se.ElementId FROM b_IBlockElementInSection se INNER JOIN b_IBlockSection s ON (se.SectionId = s.ID) {0} WHERE {1}) ", commandTextFromSection, commandTextWhereSection);
                }

                foreach (SqlParameter param in commandTextWhereSectionParam)
                {
                    qcmd.Parameters.Add(param);
                }
            }

            if (!string.IsNullOrEmpty(commandTextWhereIBlock))
            {
                if (whereAdded)
                {
                    commandText += "AND ";
                }
                else
                {
                    commandText += "WHERE ";
                }

                // The iblock conditions are tested inside a subquery that inner-joins b_IBlock to
                // b_IBlockInSite, so iblock.siteid can be filtered. An iblock with no site row can
                // never match here. Repeated ids from several sites do not duplicate elements,
                // because the test is IN.
                commandText += string.Format("e.IBlockId IN (SELECT b.ID FROM b_IBlock b INNER JOIN b_IBlockInSite bs ON (b.ID = bs.IBlockId) {0} WHERE {1}) ", commandTextFromIBlock, commandTextWhereIBlock);
                foreach (SqlParameter param in commandTextWhereIBlockParam)
                {
                    qcmd.Parameters.Add(param);
                }
            }

            // Element ordering comes first and property ordering is appended after a comma. When
            // only one is present, it alone forms the ORDER BY.
            string commandTextEnd = string.Empty;
            if (!string.IsNullOrEmpty(commandTextOrderBy))
            {
                commandTextEnd += string.Format("ORDER BY {0} ", commandTextOrderBy);
            }

            if (!string.IsNullOrEmpty(commandTextOrderByProperties))
            {
                if (!string.IsNullOrEmpty(commandTextOrderBy))
                {
                    commandTextEnd += ", ";
                }
                else
                {
                    commandTextEnd += "ORDER BY ";
                }

                commandTextEnd += commandTextOrderByProperties;
            }

            commandText += commandTextEnd;
            qcmd.CommandText = commandText;
        }

        /// <summary>
        /// Counts elements with the same filtering as GetList: COUNT(e.ID) replaces the column
        /// list, and there is no ordering, no property columns and no TOP. Property joins and
        /// conditions are still applied when an iblock id is filtered by equality, so the count
        /// covers the same rows that GetList would return for that filter without paging.
        /// </summary>
        public static int Count(BXFormFilter filter)
        {
            int count = 0;

            string commandTextSelect = "COUNT(e.ID)";

            string commandTextFromProperties = "";
            string commandTextWhereProperties = "";

            string commandTextFrom;
            string commandTextFromSection = "";
            string commandTextFromIBlock = "";

            string commandTextWhere;
            string commandTextWhereSection = "";
            string commandTextWhereIBlock = "";

            SqlParameter[] commandTextWhereParam;
            SqlParameter[] commandTextWhereSectionParam;
            SqlParameter[] commandTextWhereIBlockParam;
            SqlParameter[] commandTextWherePropertiesParam = null;

            bool includeSubSections = false;
            bool inRootSection = false;
            int iblockTypeId = 0;

            MakeFilter(
                filter,
                out commandTextFromSection,
                out commandTextFromIBlock,
                out commandTextFrom,
                out commandTextWhereSection,
                out commandTextWhereIBlock,
                out commandTextWhere,
                out commandTextWhereSectionParam,
                out commandTextWhereIBlockParam,
                out commandTextWhereParam,
                out includeSubSections,
                out inRootSection,
                out iblockTypeId
            );

            // Same rule as in GetList: the property query is used only when MakeFilter found an
            // iblockid item with the Equal operator.
            if (iblockTypeId > 0)
            {
                BXCustomPropertyQuery query =
                    BXCustomEntityManager.GetQuery(string.Format("IBlock_{0}", iblockTypeId), filter, null, null);

                if (query != null)
                {
                    commandTextFromProperties = query.Join("e.ID");
                    commandTextWhereProperties = query.Where;
                    commandTextWherePropertiesParam = query.SqlParameters;
                }
            }

            using (BXSqlCommand qcmd = new BXSqlCommand())
            {
                MakeSql(
                    qcmd,
                    commandTextSelect,
                    null,
                    commandTextFrom,
                    commandTextWhere,
                    commandTextWhereParam,
                    commandTextFromSection,
                    commandTextWhereSection,
                    commandTextWhereSectionParam,
                    commandTextFromIBlock,
                    commandTextWhereIBlock,
                    commandTextWhereIBlockParam,
                    null,
                    commandTextFromProperties,
                    commandTextWhereProperties,
                    commandTextWherePropertiesParam,
                    null,
                    inRootSection,
                    includeSubSections,
                    null
                );
                // SQL Server returns COUNT as int, so the unboxing cast matches the scalar's type.
                count = (int)qcmd.ExecuteScalar();
            }

            return count;
        }

        /// <summary>
        /// Sends the element's title and plain text to the search index through the
        /// "Nordenex.Search.IndexContent" command. It returns Ignored when the iblock is missing or
        /// has indexing turned off, and Success after sending. Any exception is caught and returned
        /// as an Error result carrying the message instead of being thrown. The optional cache,
        /// keyed by iblock id, lets a caller indexing many elements look each iblock up only once.
        /// Create and Update pass null.
        /// </summary>
        internal static BXCommandResult IndexContent(BXInfoBlockElementOld e, Dictionary<int, BXInfoBlockOld> iblockCache)
        {
            BXCommandResult result = new BXCommandResult(BXCommandResultType.Success);
            try
            {
                BXInfoBlockOld iblock;
                if (iblockCache != null && iblockCache.ContainsKey(e.IBlockId))
                {
                    iblock = iblockCache[e.IBlockId];
                }
                else
                {
                    iblock = BXInfoBlockManagerOld.GetById(e.IBlockId);
                    // Only iblocks that were found are stored, so a missing id is looked up again
                    // on every call.
                    if (iblock != null && iblockCache != null)
                    {
                        iblockCache[e.IBlockId] = iblock;
                    }
                }

                if (iblock == null || !iblock.IndexContent)
                {
                    result.CommandResult = BXCommandResultType.Ignored;
                    return result;
                }

                string previewText = e.PreviewTextRaw;
                // HTML text has script blocks, style blocks and tags removed before entities are
                // decoded. Decoding last keeps an escaped "&lt;b&gt;" as literal text instead of
                // stripping it as a tag.
                if (e.PreviewTextType == BXTextType.Html)
                {
                    previewText = BXStringUtility.StripOffScriptTag(previewText);
                    previewText = BXStringUtility.StripOffStyleTag(previewText);
                    previewText = BXStringUtility.StripOffSimpleTags(previewText);
                    previewText = HttpUtility.HtmlDecode(previewText);
                }
                // Trimming happens after decoding, so the text sent is the decoded text without
                // outer whitespace. Plain text is only trimmed.
                previewText = previewText.Trim();

                string detailText = e.DetailTextRaw;
                if (e.DetailTextType == BXTextType.Html)
                {
                    detailText = BXStringUtility.StripOffScriptTag(detailText);
                    detailText = BXStringUtility.StripOffStyleTag(detailText);
                    detailText = BXStringUtility.StripOffSimpleTags(detailText);
                    detailText = HttpUtility.HtmlDecode(detailText);
                }
                detailText = detailText.Trim();

                BXCommand indexElement = new BXCommand("Nordenex.Search.IndexContent");
                indexElement.Parameters.Add("title", e.NameRaw);
                // The body is the preview, then " ... " and the detail, and the separator is used
                // only when both parts are non-empty. Preview "Short" with detail "Long text"
                // gives "Short ... Long text", while an empty preview gives just "Long text".
                string content = previewText.Trim();
                if (!string.IsNullOrEmpty(detailText))
                {
                    if (!string.IsNullOrEmpty(content))
                        content += " ... ";
                    content += detailText;
                }
                indexElement.Parameters.Add("body", content);
                // The content date is the moment of indexing, not the element's own update date.
                indexElement.Parameters.Add("contentDate", DateTime.Now);
                indexElement.Parameters.Add("moduleId", "iblock");
                indexElement.Parameters.Add("itemGroup", e.IBlockId);
                indexElement.Parameters.Add("itemId", e.ElementId);
                // Sites come from the iblock, so the entry is tied to every site the iblock
                // belongs to.
                indexElement.Parameters.Add("sites", iblock.Sites);
                indexElement.Parameters.Add("fromDate", e.ActiveFromDate);
                indexElement.Parameters.Add("toDate", e.ActiveToDate);
                indexElement.Parameters.Add("toDate", e.ActiveToDate);
                // These values name the IBlockRead operation of the iblock module for this
                // element's iblock id, and they travel with the index entry as its permission.
                BXParamsBag<object> securityParams = new BXParamsBag<object>();
                securityParams.Add("operationName", "IBlockRead");
                securityParams.Add("moduleId", "iblock");
                securityParams.Add("externalId", e.IBlockId);
                indexElement.Parameters.Add("operationPermission", securityParams);
                indexElement.Send();
            }
            catch(Exception exc)
            {
                result.CommandResult = BXCommandResultType.Error;
                result.Exception = exc;
                result.Result = exc.Message;
            }

            return result;
        }

        /// <summary>
        /// Checks the name, then inserts the element row and its section links in one transaction
        /// and reads back the new id before committing. After the connection closes, it sends
        /// OnCreateElement, reloads the element by id and indexes it. Errors reported by event
        /// handlers raise BXEventException only after the commit, so the element stays saved even
        /// then.
        /// </summary>
        public static BXInfoBlockElementOld Create(int createdBy, int iblockId, bool active, DateTime activeFromDate,
            DateTime activeToDate, int sort, string name, int previewImageId, string previewText, BXTextType previewTextType,
            int detailImageId, string detailText, BXTextType detailTextType, string xmlId, string code, int[] sections)
        {
            // An empty name is rejected the same way as a null one, before any connection is
            // opened.
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            int elementId = 0;
            BXSqlConnection conn = null;
            BXSqlTransaction transaction = null;

            try
            {
                conn = new BXSqlConnection();
                conn.Open();
                transaction = conn.BeginTransaction();

                BXSqlCommand cmd;
                cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                // ModifiedBy and CreatedBy both receive createdBy. ID, UpdateDate and CreateDate
                // are not in the column list, so the element returned at the end carries whatever
                // the table assigned to them.
                cmd.CommandText = "INSERT INTO b_IBlockElement(ModifiedBy, CreatedBy, \tIBlockId, Active, ActiveFromDate, ActiveToDate, Sort, Name, PreviewImageId, \tPreviewText, PreviewTextType, DetailImageId, DetailText, DetailTextType, \tXmlId, Code) VALUES(@ModifiedBy, @CreatedBy, \t@IBlockId, @Active, @ActiveFromDate, @ActiveToDate, @Sort, @Name, @PreviewImageId, \t@PreviewText, @PreviewTextType, @DetailImageId, @DetailText, @DetailTextType, \t@XmlId, @Code)";
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ModifiedBy", SqlDbType.Int, createdBy));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@CreatedBy", SqlDbType.Int, createdBy));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, active ? "Y" : "N"));

                // MinValue for the start and MaxValue for the end are stored as NULL, the same
                // markers FillElementFromReader and the active-date filter treat as "no limit".
                if (activeFromDate == DateTime.MinValue)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate", SqlDbType.DateTime, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate", SqlDbType.DateTime, activeFromDate));

                if (activeToDate == DateTime.MaxValue)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate", SqlDbType.DateTime, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate", SqlDbType.DateTime, activeToDate));

                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, sort));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, name));
                // An image id of 0 or less is stored as NULL, so 0 means "no image".
                if (previewImageId <= 0)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId", SqlDbType.Int, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId", SqlDbType.Int, previewImageId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewText", SqlDbType.NVarChar, previewText));
                // Text types are stored as a single 'T' or 'H'. On read, only 'T' maps back to
                // Text.
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewTextType", SqlDbType.Char, previewTextType == BXTextType.Text ? "T" : "H"));
                if (detailImageId <= 0)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, detailImageId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailText", SqlDbType.NVarChar, detailText));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailTextType", SqlDbType.Char, detailTextType == BXTextType.Text ? "T" : "H"));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, xmlId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, code));

                cmd.ExecuteNonQuery();

                // Элемент добавлен
                cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                // Run on the same connection and transaction as the insert. SQL Server returns the
                // identity as decimal, hence GetDecimal and the cast to int.
                cmd.CommandText = "SELECT @@IDENTITY";
                using (BXSqlDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        elementId = (int)reader.GetDecimal(0);
                    }
                }

                // Without a positive id, the exception below is caught, the transaction is rolled
                // back, and the exception is rethrown.
                if (elementId <= 0)
                    throw new Exception(BXIBlockModule.GetMessage("Element.CanNotCreate"));

                // A null array adds no links, so the element is in no section, which is what the
                // section.id = 0 filter finds. Each array entry becomes one link row.
                if(sections != null)
                {
                    foreach (int section in sections)
                    {
                        cmd = conn.CreateCommand();
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = "INSERT INTO b_IBlockElementInSection(SectionId, ElementId) VALUES(@SectionId, @ElementId)";
                        cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, section));
                        cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, elementId));
                        cmd.ExecuteNonQuery();
                    }
                }

                // Commits only after the element row and every link row have been written.
                transaction.Commit();
            }
            catch
            {
                // A failing rollback is swallowed, so the bare throw below rethrows the original
                // exception with its stack trace.
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the connection is closed before events are
                // sent and before any exception leaves the method.
                if (conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }

            if (elementId > 0)
            {
                List<string> messages = new List<string>();
                BXCommand command = new BXCommand("Nordenex.IBlock.OnCreateElement");
                command.Parameters.Add("ElementId", elementId);
                command.Send();
                // Results from every handler are gathered, and all error messages are reported
                // together in one exception.
                foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
                {
                    if (item.Value.CommandResult == BXCommandResultType.Error)
                        messages.Add(item.Value.Result.ToString());
                }
                if (messages.Count > 0)
                    throw new BXEventException(messages);

                // Reloading reads back the values the database holds. The indexing result is not
                // checked, so an indexing error does not fail the call.
                BXInfoBlockElementOld element = GetById(elementId);
                IndexContent(element, null);
                return element;
            }

            return null;
        }

        /// <summary>
        /// Filters on "ID" with Equal, which MakeFilter lowercases to the e.ID column. Without an
        /// iblockid item no property query runs, so the returned element has no custom properties
        /// loaded. Returns null when no row matches, and throws for ids of 0 or less.
        /// </summary>
        public static BXInfoBlockElementOld GetById(int elementId)
        {
            if (elementId <= 0)
                throw new ArgumentOutOfRangeException("elementId");

            BXInfoBlockElementOld result = null;
            BXInfoBlockElementCollectionOld collection
                = GetList(new BXFormFilter(new BXFormFilterItem("ID", elementId, BXSqlFilterOperators.Equal)), null);
            if (collection.Count > 0)
                result = collection[0];

            return result;
        }

        /// <summary>
        /// Sends OnBeforeUpdateElement first, and any error result aborts the update before the
        /// database is touched. Then, in one transaction, it rewrites every column of the row and
        /// optionally replaces the section links. After the connection closes, it indexes the
        /// element and sends OnUpdateElement, whose errors raise BXEventException after the change
        /// is already committed.
        /// </summary>
        public static void Update(BXInfoBlockElementOld element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            if (string.IsNullOrEmpty(element.Name))
                throw new ArgumentNullException("Name");

            // The same list collects errors after the update. It is always empty again by then,
            // because any earlier message throws first.
            List<string> messages = new List<string>();
            BXCommand command = new BXCommand("Nordenex.IBlock.OnBeforeUpdateElement");
            command.Parameters.Add("ElementId", element.ElementId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
            {
                if (item.Value.CommandResult == BXCommandResultType.Error)
                    messages.Add(item.Value.Result.ToString());
            }
            if (messages.Count > 0)
                throw new BXEventException(messages);

            BXSqlConnection conn = null;
            BXSqlTransaction transaction = null;
            try
            {
                conn = new BXSqlConnection();
                conn.Open();
                transaction = conn.BeginTransaction();

                BXSqlCommand cmd;
                cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                // CreatedBy and UpdateDate are not in the SET list, so the row keeps its creator.
                // The statement matches on ID alone.
                cmd.CommandText = "UPDATE b_IBlockElement SET " +
                    "\tModifiedBy = @ModifiedBy, \tIBlockId = @IBlockId, \tActive = @Active, \tActiveFromDate = @ActiveFromDate, " +
                    "\tActiveToDate = @ActiveToDate, \tSort = @Sort, \tName = @Name, \tPreviewImageId = @PreviewImageId, " +
                    "\tPreviewText = @PreviewText, \tPreviewTextType = @PreviewTextType, \tDetailImageId = @DetailImageId, " +
                    "\tDetailText = @DetailText, \tDetailTextType = @DetailTextType, \tXmlId = @XmlId, \tCode = @Code " +
                    "WHERE ID = @ElementId";
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ModifiedBy", SqlDbType.Int, element.ModifiedBy));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@CreatedBy", SqlDbType.Int, element.CreatedBy));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, element.IBlockId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, element.Active ? "Y" : "N"));

                // The same NULL markers as in Create apply: a MinValue start and a MaxValue end
                // are stored as NULL.
                if (element.ActiveFromDate == DateTime.MinValue)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate", SqlDbType.DateTime, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveFromDate", SqlDbType.DateTime, element.ActiveFromDate));

                if (element.ActiveToDate == DateTime.MaxValue)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate", SqlDbType.DateTime, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ActiveToDate", SqlDbType.DateTime, element.ActiveToDate));

                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, element.Sort));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, element.NameRaw));

                if (element.PreviewImageId <= 0)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId", SqlDbType.Int, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewImageId", SqlDbType.Int, element.PreviewImageId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewText", SqlDbType.NVarChar, element.PreviewTextRaw));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@PreviewTextType", SqlDbType.Char, element.PreviewTextType == BXTextType.Text ? "T" : "H"));
                if (element.DetailImageId <= 0)
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, null));
                else
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, element.DetailImageId));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailText", SqlDbType.NVarChar, element.DetailTextRaw));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailTextType", SqlDbType.Char, element.DetailTextType == BXTextType.Text ? "T" : "H"));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, element.XmlIdRaw));
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, element.CodeRaw));

                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, element.ElementId));

                cmd.ExecuteNonQuery();

                // Null sections leave the existing links untouched. Any non-null array, empty
                // included, replaces them: all links are deleted, then one row is inserted per
                // entry, so an empty array removes the element from every section.
                if (element.Sections != null)
                {
                    cmd = conn.CreateCommand();
                    cmd.Connection = conn;
                    cmd.Transaction = transaction;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = "DELETE FROM b_IBlockElementInSection WHERE ElementId = @ElementId";
                    cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, element.ElementId));
                    cmd.ExecuteNonQuery();

                    foreach (int section in element.Sections)
                    {
                        cmd = conn.CreateCommand();
                        cmd.Connection = conn;
                        cmd.Transaction = transaction;
                        cmd.CommandType = CommandType.Text;
                        cmd.CommandText = "INSERT INTO b_IBlockElementInSection(SectionId, ElementId) VALUES(@SectionId, @ElementId)";
                        cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, section));
                        cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, element.ElementId));
                        cmd.ExecuteNonQuery();
                    }
                }

                transaction.Commit();
            }
            catch
            {
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }

            // Indexes the object that was passed in, not a reloaded copy, so the index gets
            // exactly the values just written.
            IndexContent(element, null);
            command = new BXCommand("Nordenex.IBlock.OnUpdateElement");
            command.Parameters.Add("ElementId", element.ElementId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
            {
                if (item.Value.CommandResult == BXCommandResultType.Error)
                    messages.Add(item.Value.Result.ToString());
            }
            if (messages.Count > 0)
                throw new BXEventException(messages);
        }

        /// <summary>
        /// Sends OnBeforeDeleteElement, and any error result aborts before the database is touched.
        /// It then deletes the links and the element row in one transaction, removes the search
        /// entry and sends OnDeleteElement. Failures inside the transaction are rethrown, so
        /// whenever the method returns, it returns true.
        /// </summary>
        public static bool Delete(int elementId)
        {
            if (elementId <= 0)
                throw new ArgumentOutOfRangeException("elementId");

            bool result = false;
            List<string> messages = new List<string>();
            BXCommand command = new BXCommand("Nordenex.IBlock.OnBeforeDeleteElement");
            command.Parameters.Add("ElementId", elementId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
            {
                if (item.Value.CommandResult == BXCommandResultType.Error)
                    messages.Add(item.Value.Result.ToString());
            }
            if (messages.Count > 0)
                throw new BXEventException(messages);

            BXSqlConnection conn = null;
            BXSqlTransaction transaction = null;
            try
            {
                conn = new BXSqlConnection();
                conn.Open();
                transaction = conn.BeginTransaction();

                BXSqlCommand cmd;
                cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                // Links are removed before the element row, and both deletes share one
                // transaction, so either both happen or neither does.
                cmd.CommandText = "DELETE FROM b_IBlockElementInSection WHERE ElementId = @ElementId";
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, elementId));
                cmd.ExecuteNonQuery();

                cmd = conn.CreateCommand();
                cmd.Connection = conn;
                cmd.Transaction = transaction;
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "DELETE FROM b_IBlockElement WHERE ID = @ElementId";
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementId", SqlDbType.Int, elementId));
                cmd.ExecuteNonQuery();

                transaction.Commit();
                result = true;
            }
            catch
            {
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }

            // Removes the search entry for this item id in the iblock module. The result of this
            // command is not checked.
            new BXCommand("Nordenex.Search.DeleteContent").
                AddP("moduleId", "iblock").
                AddP("itemId", elementId).
                Send();

            // Errors from these handlers raise BXEventException after the delete is committed, so
            // the row is already gone when they are reported.
            command = new BXCommand("Nordenex.IBlock.OnDeleteElement");
            command.Parameters.Add("ElementId", elementId);
            command.Send();
            foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
            {
                if (item.Value.CommandResult == BXCommandResultType.Error)
                    messages.Add(item.Value.Result.ToString());
            }
            if (messages.Count > 0)
                throw new BXEventException(messages);

            return result;
        }

        /// <summary>
        /// Уведомляет инфоблоковые элементы, что пользователь был удален
        /// </summary>
        internal static void OnDeleteUser(int userId)
        {
            // Clears the deleted user from both audit columns by setting them to NULL. The two
            // updates run as separate commands without a transaction, so if the second one fails,
            // the first stays applied. Ids of 0 or less throw before any command runs.
            if (userId <= 0)
                throw new ArgumentOutOfRangeException("userId");

            using (BXSqlCommand cmd = new BXSqlCommand("UPDATE b_IBlockElement SET ModifiedBy = NULL WHERE ModifiedBy = @UserId"))
            {
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@UserId", SqlDbType.Int, userId));
                cmd.ExecuteNonQuery();
            }

            using (BXSqlCommand cmd = new BXSqlCommand("UPDATE b_IBlockElement SET CreatedBy = NULL WHERE CreatedBy = @UserId"))
            {
                cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@UserId", SqlDbType.Int, userId));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Converts each new-style element in enumeration order. A null item becomes a null entry,
        /// and a null source throws when it is enumerated.
        /// </summary>
        public static BXInfoBlockElementCollectionOld ConvertToOldElements(BXIBlockElementCollection source)
        {
            BXInfoBlockElementCollectionOld result = new BXInfoBlockElementCollectionOld();
            foreach (BXIBlockElement item in source)
            {
                result.Add(ConvertToOldElement(item));
            }

            return result;
        }

        /// <summary>
        /// Copies the element's fields positionally into the old constructor without custom
        /// properties. A null argument returns null.
        /// </summary>
        public static BXInfoBlockElementOld ConvertToOldElement(BXIBlockElement item)
        {
            if (item != null)
                return new BXInfoBlockElementOld(item.Id, item.UpdateDate, item.CreateDate, item.ModifiedBy, item.CreatedBy,
                    item.IBlockId, item.Active, item.ActiveFromDate, item.ActiveToDate, item.Sort, item.Name, item.PreviewImageId, item.PreviewText,
                    item.PreviewTextType, item.DetailImageId, item.DetailText, item.DetailTextType, item.XmlId, item.Code);
            return null;
        }
    }
}
