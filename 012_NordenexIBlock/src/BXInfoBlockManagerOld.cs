/*
 * Reads, counts, creates, updates and deletes info block rows in b_IBlock and their site links in
 * b_IBlockInSite, building the SQL by hand. GetList and Count share one path: MakeFilter splits
 * the filter items into plain, site and type groups and may add a permission restriction, then
 * MakeSql joins those fragments into one statement in which the site and type conditions become IN
 * subqueries. For GetList, FillIBlockFromReader then turns each row into an object by column
 * position. The static dictionaries fields and sortFields are built once in the static constructor
 * and decide which filter and sort keys are recognized. Create and Update write inside their own
 * SqlTransaction and raise events or search commands only after the connection is closed. Delete
 * first lets listeners cancel, then removes dependent data inside one transaction, then notifies
 * search and listeners.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using Nordenex;
using Nordenex.Components;
using Nordenex.DataLayer;
using Nordenex.Modules;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.UI;
using System.Collections.Generic;
using Nordenex.Services.Text;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Holds no instance state: all members are static and work on the shared field maps and the
	/// database.
	/// </summary>
	[Obsolete("use BXIBlock instead")]
	public class BXInfoBlockManagerOld
	{
		/// <summary>
		/// Maps lower-case filter keys to SQL columns; "site." and "type." keys point to
		/// aliases that exist only inside the subqueries built by MakeSql.
		/// </summary>
		private static Dictionary<string, BXFieldDescription> fields;
		/// <summary>
		/// Sort keys; "site." and "type." keys are mapped to scalar subqueries usable in ORDER BY.
		/// </summary>
		private static Dictionary<string, BXFieldDescription> sortFields;

		/// <summary>
		/// Runs once before first use, so every lookup in MakeFilter and GetList sees fully built
		/// maps. Keys are stored in lower case because MakeFilter lowers each incoming filter name
		/// with ToLowerInvariant before looking it up.
		/// </summary>
		static BXInfoBlockManagerOld()
		{
			fields = new Dictionary<string, BXFieldDescription>();
			fields.Add("id", new BXFieldDescription("b.ID", SqlDbType.Int));
			fields.Add("typeid", new BXFieldDescription("b.TypeId", SqlDbType.Int));
			fields.Add("updatedate", new BXFieldDescription("b.UpdateDate", SqlDbType.DateTime));
			fields.Add("createdate", new BXFieldDescription("b.CreateDate", SqlDbType.DateTime));
			fields.Add("code", new BXFieldDescription("b.Code", SqlDbType.VarChar));
			fields.Add("name", new BXFieldDescription("b.Name", SqlDbType.NVarChar));
			fields.Add("active", new BXFieldDescription("b.Active", SqlDbType.Char));
			fields.Add("sort", new BXFieldDescription("b.Sort", SqlDbType.Int));
			fields.Add("imageid", new BXFieldDescription("b.ImageId", SqlDbType.Int));
			fields.Add("description", new BXFieldDescription("b.Description", SqlDbType.NVarChar));
			fields.Add("descriptiontype", new BXFieldDescription("b.DescriptionType", SqlDbType.Char));
			fields.Add("xmlid", new BXFieldDescription("b.XmlId", SqlDbType.VarChar));
			fields.Add("sectionsname", new BXFieldDescription("b.SectionsName", SqlDbType.NVarChar));
			fields.Add("sectionname", new BXFieldDescription("b.SectionName", SqlDbType.NVarChar));
			fields.Add("elementsname", new BXFieldDescription("b.ElementsName", SqlDbType.NVarChar));
			fields.Add("elementname", new BXFieldDescription("b.ElementName", SqlDbType.NVarChar));
			fields.Add("indexcontent", new BXFieldDescription("b.IndexContent", SqlDbType.Char));
			// The bs alias is declared only inside the site subquery that MakeSql emits, so
			// MakeFilter routes this key by its prefix into the site group rather than the main
			// WHERE.
			fields.Add("site.id", new BXFieldDescription("bs.SiteId", SqlDbType.VarChar));
			// Likewise, t exists only inside the type subquery, and the three type-prefixed keys
			// are routed to the type group.
			fields.Add("type.name", new BXFieldDescription("t.Name", SqlDbType.VarChar));
			fields.Add("type.havesections", new BXFieldDescription("t.HaveSections", SqlDbType.Char));
			fields.Add("type.sort", new BXFieldDescription("t.Sort", SqlDbType.Int));

			// Copying the map keeps every plain b column sort key identical to its filter column.
			// The four prefixed keys are replaced below because the outer query has no bs or t
			// alias to sort by.
			sortFields = new Dictionary<string, BXFieldDescription>(fields);
			// MIN picks one site when a block is linked to several. For example, a block in sites
			// a and b sorts under a, and a block with no site link gets NULL.
			sortFields["site.id"] = new BXFieldDescription("(SELECT MIN(bs.SiteId) FROM b_IBlockInSite bs WHERE bs.IBlockId = b.ID)", SqlDbType.VarChar);
			sortFields["type.name"] = new BXFieldDescription("(SELECT t.Name FROM b_IBlockType t WHERE t.ID = b.TypeId)", SqlDbType.VarChar);
			sortFields["type.havesections"] = new BXFieldDescription("(SELECT t.HaveSections FROM b_IBlockType t WHERE t.ID = b.TypeId)", SqlDbType.Char);
			sortFields["type.sort"] = new BXFieldDescription("(SELECT t.Sort FROM b_IBlockType t WHERE t.ID = b.TypeId)", SqlDbType.Int);
		}
		
		/// <summary>
		/// Reads columns strictly by position, so it depends on the order of the select list in
		/// GetList: ordinal 0 is ID, through ordinal 16 for IndexContent. Adding or reordering a
		/// column there requires the matching change here.
		/// </summary>
		private static BXInfoBlockOld FillIBlockFromReader(BXSqlDataReader reader)
		{
			int id = reader.GetInt32(0);
			int typeid = reader.GetInt32(1);
			DateTime updateDat = reader.ValueRaw<DateTime>(2);
			DateTime createDat = reader.ValueRaw<DateTime>(3);
			string code = reader.ValueRaw<string>(4);
			string name = reader.ValueRaw<string>(5);
			// Any value other than Y in either case, including NULL, yields false; Create and
			// Update write Y or N.
			bool active = ("Y".Equals(reader.ValueRaw<string>(6), StringComparison.InvariantCultureIgnoreCase)) ? true : false;
			int sort = reader.ValueRaw<int>(7);
			int imageId = reader.ValueRaw<int>(8);
			string description = reader.ValueRaw<string>(9);
			// Only T, compared case-insensitively, maps to Text. Every other stored value,
			// including H and NULL, maps to Html, which mirrors the T/H encoding used when
			// writing.
			BXTextType descriptionType = ("T".Equals(reader.ValueRaw<string>(10), StringComparison.InvariantCultureIgnoreCase)) ? BXTextType.Text : BXTextType.Html;
			string xmlId = reader.ValueRaw<string>(11);
			string sectionsName = reader.ValueRaw<string>(12);
			string sectionName = reader.ValueRaw<string>(13);
			string elementsName = reader.ValueRaw<string>(14);
			string elementName = reader.ValueRaw<string>(15);
			bool indexContent = ("Y".Equals(reader.ValueRaw<string>(16), StringComparison.InvariantCultureIgnoreCase)) ? true : false;
			return new BXInfoBlockOld(id, typeid, updateDat, createDat, code, name, active, sort, imageId, description, descriptionType, xmlId, sectionsName, sectionName, elementsName, elementName, indexContent);
		}

		/// <summary>
		/// Passing 0 rows makes MakeSql omit TOP, so every matching block is returned.
		/// </summary>
		public static BXInfoBlockCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			return GetList(filter, sortOrder, 0);
		}

		public static BXInfoBlockCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
		{
			BXInfoBlockCollectionOld list = new BXInfoBlockCollectionOld();
			// The order of these columns is the contract that FillIBlockFromReader reads by
			// ordinal.
			string commandTextSelect = @"b.ID, b.TypeId, b.UpdateDate, b.CreateDate, b.Code, b.Name, b.Active, 	b.Sort, b.ImageId, b.Description, b.DescriptionType, b.XmlId, b.SectionsName, 	b.SectionName, b.ElementsName, b.ElementName, b.IndexContent";
			string commandTextFrom = "b_IBlock b";
			string commandTextFromSite = "";
			string commandTextFromType = "";
			string commandTextWhere = "";
			string commandTextWhereSite = "";
			string commandTextWhereType = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereSiteParam = null;
			SqlParameter[] commandTextWhereTypeParam = null;
			string commandTextOrderBy = "";
			// The initial values above are overwritten here, since MakeFilter assigns every out
			// parameter.
			MakeFilter(filter, out commandTextFromSite, out commandTextFromType, out commandTextFrom, out commandTextWhereSite, out commandTextWhereType, out commandTextWhere, out commandTextWhereSiteParam, out commandTextWhereTypeParam, out commandTextWhereParam);
			// Sort keys resolve against sortFields, not fields, so site and type orderings become
			// scalar subqueries that are valid in the outer query.
			commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, sortFields);
			using (BXSqlCommand qcmd = new BXSqlCommand())
			{
				// A numberOfRows above zero becomes a TOP clause; for example, 5 produces SELECT
				// TOP 5 b.ID, ... FROM b_IBlock b.
				MakeSql(qcmd, numberOfRows, commandTextSelect, commandTextOrderBy, commandTextFrom, commandTextWhere, commandTextWhereParam, commandTextFromSite, commandTextWhereSite, commandTextWhereSiteParam, commandTextFromType, commandTextWhereType, commandTextWhereTypeParam);
				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					while (reader.Read())
					{
						list.Add(FillIBlockFromReader(reader));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Uses the same filter and permission path as GetList, so the count agrees with the rows
		/// GetList would return for the same filter with no row limit.
		/// </summary>
		public static int Count(BXFormFilter filter)
		{
			int ret = 0;
			string commandTextSelect = @"COUNT(b.ID)";
			string commandTextFrom = "b_IBlock b";
			string commandTextFromSite = "";
			string commandTextFromType = "";
			string commandTextWhere = "";
			string commandTextWhereSite = "";
			string commandTextWhereType = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereSiteParam = null;
			SqlParameter[] commandTextWhereTypeParam = null;
			MakeFilter(filter, out commandTextFromSite, out commandTextFromType, out commandTextFrom, out commandTextWhereSite, out commandTextWhereType, out commandTextWhere, out commandTextWhereSiteParam, out commandTextWhereTypeParam, out commandTextWhereParam);
			using(BXSqlCommand qcmd = new BXSqlCommand())
			{
				// No ORDER BY and no TOP are passed because the query yields a single aggregate
				// row.
				MakeSql(qcmd, 0, commandTextSelect, null, commandTextFrom, commandTextWhere, commandTextWhereParam, commandTextFromSite, commandTextWhereSite, commandTextWhereSiteParam, commandTextFromType, commandTextWhereType, commandTextWhereTypeParam);
				using (BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					// If no row is read, 0 is returned.
					if (reader.Read())
						ret = reader.GetInt32(0);
				}
			}
			return ret;
		}

		/// <summary>
		/// Splits the filter items into three groups by key prefix, so that MakeSql can place plain
		/// conditions on b directly and site or type conditions inside IN subqueries. Keys absent
		/// from fields are ignored. With a null filter all outputs stay empty or null and no
		/// permission check runs, since the checkpermissions flag can only be set from a filter
		/// item.
		/// </summary>
		private static void MakeFilter(BXFormFilter filter, out string commandTextFromSite, out string commandTextFromType, out string commandTextFrom, 
			out string commandTextWhereSite, out string commandTextWhereType, out string commandTextWhere, 
			out SqlParameter[] commandTextWhereSiteParam, out SqlParameter[] commandTextWhereTypeParam, out SqlParameter[] commandTextWhereParam)
		{
			commandTextFrom = "b_IBlock b";
			commandTextFromSite = "";
			commandTextFromType = "";
			commandTextWhere = "";
			commandTextWhereSite = "";
			commandTextWhereType = "";
			commandTextWhereParam = null;
			commandTextWhereSiteParam = null;
			commandTextWhereTypeParam = null;
			bool filterByCheckPermissions = false;
			string[] rawValues = null;
			if (filter != null)
			{
				BXSqlFilterCollection filterIBlock = new BXSqlFilterCollection();
				BXSqlFilterCollection filterIBlockSite = new BXSqlFilterCollection();
				BXSqlFilterCollection filterIBlockType = new BXSqlFilterCollection();

				string lowerKey;
				foreach (BXFormFilterItem item in filter)
				{
					lowerKey = item.filterName.ToLowerInvariant();
					// Only the first checkpermissions item is honored. Its value, when not null,
					// is cast to a string array of operation names that is handed to
					// GetAllowedIBlocksList. The key is not in fields, so it never becomes a SQL
					// condition itself.
					if (!filterByCheckPermissions && lowerKey.Equals("checkpermissions", StringComparison.InvariantCultureIgnoreCase))
					{
						filterByCheckPermissions = true;
						if (item.filterValue != null)
							rawValues = (string[])item.filterValue;
					}
					// Keys are matched after lowering, so ID, Id and id all select the b.ID
					// column.
					if (fields.ContainsKey(lowerKey))
					{
						if (lowerKey.StartsWith("site.", StringComparison.InvariantCultureIgnoreCase))
						{
							filterIBlockSite.Add(new BXSqlFilter(fields[lowerKey].fieldName, item.filterOperator, item.filterValue, fields[lowerKey].fieldType));
							// Any extra FROM text carried by the field description is appended to
							// the FROM fragment of its group.
							if (!string.IsNullOrEmpty(fields[lowerKey].fromString))
								commandTextFromSite += " " + fields[lowerKey].fromString;
						}
						else if (lowerKey.StartsWith("type.", StringComparison.InvariantCultureIgnoreCase))
						{
							filterIBlockType.Add(new BXSqlFilter(fields[lowerKey].fieldName, item.filterOperator, item.filterValue, fields[lowerKey].fieldType));
							if (!string.IsNullOrEmpty(fields[lowerKey].fromString))
								commandTextFromType += " " + fields[lowerKey].fromString;
						}
						else
						{
							filterIBlock.Add(new BXSqlFilter(fields[lowerKey].fieldName, item.filterOperator, item.filterValue, fields[lowerKey].fieldType));
							if (!string.IsNullOrEmpty(fields[lowerKey].fromString))
								commandTextFrom += " " + fields[lowerKey].fromString;
						}
					}
				}

				// Each group is combined with AND on its own. MakeSql skips any group whose
				// resulting string is null or empty, and it adds a group's parameters only when it
				// emits that group's string.
				BXSqlFilterAnd qSqlFilterAnd = new BXSqlFilterAnd(filterIBlock);
				commandTextWhere = qSqlFilterAnd.FilterString;
				commandTextWhereParam = qSqlFilterAnd.FilterParameter;

				qSqlFilterAnd = new BXSqlFilterAnd(filterIBlockSite);
				commandTextWhereSite = qSqlFilterAnd.FilterString;
				commandTextWhereSiteParam = qSqlFilterAnd.FilterParameter;

				qSqlFilterAnd = new BXSqlFilterAnd(filterIBlockType);
				commandTextWhereType = qSqlFilterAnd.FilterString;
				commandTextWhereTypeParam = qSqlFilterAnd.FilterParameter;
			}//end of filter process

			if (filterByCheckPermissions)
			{
				bool allIBlocks = false;
				int userId = 0;
				// Needs a current HTTP context. Anonymous requests check user 0; otherwise the Id
				// of the current BXIdentity is used.
				if (HttpContext.Current.User.Identity.IsAuthenticated)
					userId = (HttpContext.Current.User.Identity as BXIdentity).Id;
				int[] iblocks = GetAllowedIBlocksList(userId, rawValues, out allIBlocks);
				// When the user may access every block, no restriction is added; otherwise the
				// allowed ids are ANDed with any existing condition. For example, b.Name = @x with
				// allowed ids 3 and 5 becomes (b.Name = @x) AND (the IN text). If the IN text
				// comes back empty, (1 = 2) is used, so no block matches rather than the
				// restriction being dropped.
				if (!allIBlocks)
				{
					BXSqlFilterIn filterIBlockIn = new BXSqlFilterIn("b.ID", iblocks);
					string commandTextWhereIBlockIn = filterIBlockIn.FilterString;
					if (!string.IsNullOrEmpty(commandTextWhereIBlockIn) && !string.IsNullOrEmpty(commandTextWhere))
						commandTextWhere = "(" + commandTextWhere + ") AND (" + commandTextWhereIBlockIn + ")";
					else if (!string.IsNullOrEmpty(commandTextWhereIBlockIn))
						commandTextWhere = "(" + commandTextWhereIBlockIn + ")";
					else if (!string.IsNullOrEmpty(commandTextWhere))
						commandTextWhere = "(" + commandTextWhere + ") AND (1 = 2)";
					else
						commandTextWhere = "(1 = 2)";
				}
			}

		}

		/// <summary>
		/// Assembles the final statement in a fixed order: optional TOP, select list, main FROM,
		/// plain WHERE, site subquery, type subquery, then ORDER BY. Each fragment ends with a
		/// space so the next one can be appended directly. The first condition present starts with
		/// WHERE and later ones start with AND.
		/// </summary>
		private static void MakeSql(BXSqlCommand qcmd, int numberOfRows, string commandTextSelect, string commandTextOrderBy, string commandTextFrom,
			string commandTextWhere, SqlParameter[] commandTextWhereParam, 
			string commandTextFromSite, string commandTextWhereSite, SqlParameter[] commandTextWhereSiteParam, 
			string commandTextFromType, string commandTextWhereType, SqlParameter[] commandTextWhereTypeParam)
		{
			qcmd.CommandText = string.Format("SELECT {0}{1} FROM {2} ", (numberOfRows > 0) ? string.Format("TOP {0} ", numberOfRows) : "", commandTextSelect, commandTextFrom);
			if (!string.IsNullOrEmpty(commandTextWhere))
			{
				qcmd.CommandText += string.Format("WHERE {0} ", commandTextWhere);
				// This group's parameters are added only when its condition text is emitted.
				foreach (SqlParameter param in commandTextWhereParam)
					qcmd.Parameters.Add(param);
			}
			if (!string.IsNullOrEmpty(commandTextWhereSite))
			{
				if (!string.IsNullOrEmpty(commandTextWhere))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";
				// Site conditions use the bs alias from the fields map. For example, filtering
				// site.id equal to s1 yields b.ID IN (SELECT bs.IBlockId FROM b_IBlockInSite bs
				// WHERE a condition on bs.SiteId), which matches a block linked to that site even
				// if it is linked to others too.
				qcmd.CommandText += string.Format("b.ID IN (SELECT bs.IBlockId FROM b_IBlockInSite bs {0} WHERE {1}) ", commandTextFromSite, commandTextWhereSite);
				foreach (SqlParameter param in commandTextWhereSiteParam)
					qcmd.Parameters.Add(param);
			}
			if (!string.IsNullOrEmpty(commandTextWhereType))
			{
				// AND is needed if either earlier group produced text; otherwise this is the first
				// condition.
				if (!string.IsNullOrEmpty(commandTextWhere) || !string.IsNullOrEmpty(commandTextWhereSite))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";
				// Type conditions restrict b.TypeId through the t alias of b_IBlockType.
				qcmd.CommandText += string.Format("b.TypeId IN (SELECT t.ID FROM b_IBlockType t {0} WHERE {1}) ", commandTextFromType, commandTextWhereType);
				foreach (SqlParameter param in commandTextWhereTypeParam)
					qcmd.Parameters.Add(param);
			}
			if (!string.IsNullOrEmpty(commandTextOrderBy))
				qcmd.CommandText += string.Format("ORDER BY {0} ", commandTextOrderBy);
		}

		/// <summary>
		/// MakeFilter lowers the key ID to id, so it filters on b.ID. Returns null when no row
		/// matches.
		/// </summary>
		public static BXInfoBlockOld GetById(int iblockId)
		{
			if (iblockId <= 0)
				throw new ArgumentOutOfRangeException("iblockId");
			BXInfoBlockCollectionOld list = GetList(
				new BXFormFilter(
					new BXFormFilterItem("ID", iblockId, BXSqlFilterOperators.Equal)
				), null);
			if (list.Count > 0)
				return list[0];
			return null;
		}

		/// <summary>
		/// Inserts the block and its site links in one transaction and reads back the new identity.
		/// Only after the connection is closed does it raise OnCreateIBlock and reload the block
		/// through GetById.
		/// </summary>
		public static BXInfoBlockOld Create(int typeId, string code, string name, bool active, int sort, int imageId, string description, BXTextType descriptionType, 
			string xmlId, string sectionsName, string sectionName, string elementsName, string elementName, bool indexContent, string[] sites)
		{
			if (string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			if (typeId <= 0)
				throw new ArgumentOutOfRangeException("typeId");

			int iblockId = 0;
			SqlConnection connection = null;
			SqlTransaction transaction = null;
			try
			{
				try
				{
					connection = new SqlConnection(BXServices.ConnectionString);
					connection.Open();
					transaction = connection.BeginTransaction();

					SqlCommand command = new SqlCommand();
					command.Connection = connection;
					command.Transaction = transaction;
					command.CommandType = CommandType.Text;
					command.CommandText = "INSERT INTO b_IBlock(TypeId, Code, Name, Active, 	Sort, ImageId, Description, DescriptionType, XmlId, SectionsName, 	SectionName, ElementsName, ElementName, IndexContent) VALUES(@TypeId, @Code, @Name, @Active, 	@Sort, @ImageId, @Description, @DescriptionType, @XmlId, @SectionsName, 	@SectionName, @ElementsName, @ElementName, @IndexContent)";
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, code));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, name));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, active ? "Y" : "N"));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, sort));
					// A non-positive image id is passed as null instead of the number.
					if (imageId <= 0)
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, null));
					else
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, imageId));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Description", SqlDbType.NVarChar, description));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DescriptionType", SqlDbType.Char, descriptionType == BXTextType.Text ? "T" : "H"));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, xmlId));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionsName", SqlDbType.NVarChar, sectionsName));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, sectionName));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementsName", SqlDbType.NVarChar, elementsName));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, elementName));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IndexContent", SqlDbType.Char, indexContent ? "Y" : "N"));
					command.ExecuteNonQuery();

					command = new SqlCommand();
					command.Connection = connection;
					command.Transaction = transaction;
					command.CommandType = CommandType.Text;
					// @@IDENTITY is read on the same connection and transaction as the insert, and
					// its value arrives as a decimal, hence GetDecimal followed by the int cast.
					command.CommandText = "SELECT @@IDENTITY";
					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
							iblockId = (int)reader.GetDecimal(0);
					}
					// A missing or non-positive id aborts through the catch below, which rolls
					// back the insert.
					if (iblockId <= 0)
						throw new Exception(BXIBlockModule.GetMessage("IBlock.CanNotCreate"));

					// A null sites array links the block to no site; otherwise each entry gets its
					// own insert.
					if (sites != null)
					{
						foreach (string siteId in sites)
						{
							command = new SqlCommand();
							command.Connection = connection;
							command.Transaction = transaction;
							command.CommandType = CommandType.Text;
							command.CommandText = "INSERT INTO b_IBlockInSite(IBlockId, SiteId) VALUES(@IBlockId, @SiteId)";
							command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
							command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SiteId", SqlDbType.VarChar, siteId));
							command.ExecuteNonQuery();
						}
					}
					transaction.Commit();
				}
				catch
				{
					// Rollback failures are swallowed so that the original exception is the one
					// rethrown.
					try
					{
						transaction.Rollback();
					}
					catch //for the case when transaction could not completed because connection failed
					{
					}
					throw;
				}
			}
			finally
			{
				// The connection is closed on both success and failure.
				if (connection != null)
				{
					connection.Close();
					connection = null;
				}
			}

			// Handlers are notified only after the commit. If any of them returns Error,
			// BXEventException is thrown while the new block remains stored; otherwise the freshly
			// read block is returned.
			if (iblockId > 0)
			{
				List<string> ret = new List<string>();
				BXCommand command = new BXCommand("Nordenex.IBlock.OnCreateIBlock");
				command.Parameters.Add("IBlockId", iblockId);
				command.Send();
				foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
				{
					if (item.Value.CommandResult == BXCommandResultType.Error)
						ret.Add(item.Value.Result.ToString());
				}
				if (ret.Count > 0)
					throw new BXEventException(ret);

				return GetById(iblockId);
			}
			return null;
		}


		/// <summary>
		/// Overwrites every column of the row identified by IBlockId in one transaction and
		/// replaces its site links when Sites is set. It requires a non-empty Name and a positive
		/// TypeId but does not check that the row exists.
		/// </summary>
		public static void Update(BXInfoBlockOld iblock)
		{
			if (iblock == null)
				throw new ArgumentNullException("iblock");
			if (string.IsNullOrEmpty(iblock.Name))
				throw new ArgumentNullException("Name");
			if (iblock.TypeId <= 0)
				throw new ArgumentOutOfRangeException("TypeId");

			SqlConnection connection = null;
			SqlTransaction transaction = null;
			// oldIndexContent holds the incoming value being written. localOldIndexContent starts
			// equal to it and is replaced by the stored value read back from the UPDATE below.
			bool oldIndexContent = iblock.IndexContent;
			bool localOldIndexContent = oldIndexContent;
			try
			{
				try
				{
					connection = new SqlConnection(BXServices.ConnectionString);
					connection.Open();
					transaction = connection.BeginTransaction();

					SqlCommand command = new SqlCommand();
					command.Connection = connection;
					command.Transaction = transaction;
					command.CommandType = CommandType.Text;
					// The OUTPUT DELETED clause captures the pre-update IndexContent into a table
					// variable in the same batch, and the final SELECT returns it, so the previous
					// value is read together with the write.
					command.CommandText = 
						"DECLARE @oldIndexContent table(indexContent char) " +
						"UPDATE b_IBlock SET " +
						"TypeId = @TypeId, " +
						"Code = @Code, " +
						"Name = @Name, " +
						"Active = @Active, " +
						"Sort = @Sort, " +
						"ImageId = @ImageId, " +
						"Description = @Description, " +
						"DescriptionType = @DescriptionType, " +
						"XmlId = @XmlId, " +
						"SectionsName = @SectionsName, " +
						"SectionName = @SectionName, " +
						"ElementsName = @ElementsName, " +
						"ElementName = @ElementName, " +
						"IndexContent = @IndexContent " +
						"OUTPUT DELETED.IndexContent INTO @oldIndexContent " +
						"WHERE ID = @IBlockId " +
						"SELECT indexContent FROM @oldIndexContent";
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, iblock.TypeId));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, iblock.CodeRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, iblock.NameRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, iblock.Active ? "Y" : "N"));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, iblock.Sort));
					if (iblock.ImageId <= 0)
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, null));
					else
						command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, iblock.ImageId));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Description", SqlDbType.NVarChar, iblock.DescriptionRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DescriptionType", SqlDbType.Char, iblock.DescriptionType == BXTextType.Text ? "T" : "H"));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, iblock.XmlIdRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionsName", SqlDbType.NVarChar, iblock.SectionsNameRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, iblock.SectionNameRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementsName", SqlDbType.NVarChar, iblock.ElementsNameRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, iblock.ElementNameRaw));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IndexContent", SqlDbType.Char, iblock.IndexContent ? "Y" : "N"));
					command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblock.IBlockId));
					// ExecuteScalar yields the first column of the first row. When no row matched
					// the id, the table variable is empty and result is null, so the stored value
					// counts as unchanged.
					string result = command.ExecuteScalar() as string;
					if (result != null)
						localOldIndexContent = "Y".Equals(result, StringComparison.InvariantCultureIgnoreCase);

					// A null Sites leaves the existing links untouched, while a non-null one, even
					// an empty one, deletes all links and inserts the given ones.
					if (iblock.Sites != null)
					{
						command = new SqlCommand();
						command.Connection = connection;
						command.Transaction = transaction;
						command.CommandType = CommandType.Text;
						command.CommandText = "DELETE FROM b_IBlockInSite WHERE IBlockId = @IBlockId";
						command.Parameters.Add(new SqlParameter("@IBlockId", SqlDbType.Int));
						command.Parameters["@IBlockId"].Value = iblock.IBlockId;
						command.ExecuteNonQuery();

						foreach (string siteId in iblock.Sites)
						{
							command = new SqlCommand();
							command.Connection = connection;
							command.Transaction = transaction;
							command.CommandType = CommandType.Text;
							command.CommandText = "INSERT INTO b_IBlockInSite(IBlockId, SiteId) VALUES(@IBlockId, @SiteId)";
							command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblock.IBlockId));
							command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SiteId", SqlDbType.VarChar, siteId));
							command.ExecuteNonQuery();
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
					catch //for the case when transaction could not completed because connection failed
					{
					}
					throw;
				}
			}
			finally 
			{
				if (connection != null)
				{
					connection.Close();
					connection = null;
				}
			}

			// Sends a search deletion only when indexing is being turned off. For example, if the
			// stored value was Y and the incoming IndexContent is false, result Y makes
			// localOldIndexContent true, which differs from false. Turning indexing on sends
			// nothing here.
			if (localOldIndexContent != oldIndexContent && oldIndexContent == false)
			{
				BXCommand deleteOldIndexCommand = new BXCommand("Nordenex.Search.DeleteContent");
				deleteOldIndexCommand.AddP("moduleId", "iblock");
				deleteOldIndexCommand.AddP("itemGroup", iblock.IBlockId);
				deleteOldIndexCommand.Send();
			}
		}

		/// <summary>
		/// Indexes each element of the given block through BXInfoBlockElementManagerOld. It passes
		/// a cache already holding this block under its id, so each element indexing call can look
		/// the block up there.
		/// </summary>
		internal static void IndexIBlock(BXInfoBlockOld iblock)
		{
			Dictionary<int, BXInfoBlockOld> iblockCache = new Dictionary<int, BXInfoBlockOld>();
			iblockCache.Add(iblock.IBlockId, iblock);
			foreach (BXInfoBlockElementOld element in BXInfoBlockElementManagerOld.GetList(new BXFormFilter(
				new BXFormFilterItem("iblock.id", iblock.IBlockId, BXSqlFilterOperators.Equal)), null))
			{
				BXInfoBlockElementManagerOld.IndexContent(element, iblockCache);
			}
		}

		/// <summary>
		/// Runs in three stages. First, listeners may cancel through OnBeforeDeleteIBlock. Second,
		/// dependent data and the block row are removed inside one BXSqlTransaction. Third, search
		/// content is dropped and OnDeleteIBlock listeners are told. Returns true on success, and
		/// false if a section or element delete reports failure, in which case Commit is not
		/// reached.
		/// </summary>
		public static bool Delete(int iblockId)
		{
			if (iblockId <= 0)
				throw new ArgumentOutOfRangeException("iblockId");
			bool ret = false;
			List<string> messages = new List<string>();
			BXCommand command = new BXCommand("Nordenex.IBlock.OnBeforeDeleteIBlock");
			command.Parameters.Add("IBlockId", iblockId);
			command.Send();
			foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
			{
				// Only Cancel results block the deletion, and their messages are thrown together
				// before anything is removed.
				if (item.Value.CommandResult == BXCommandResultType.Cancel)
					messages.Add(item.Value.Result.ToString());
			}
			if (messages.Count > 0)
				throw new BXEventException(messages);

			using (BXSqlTransaction transaction = new BXSqlTransaction())
			{
				// Only sections at depth level 1 are fetched and deleted here.
				BXInfoBlockSectionCollectionOld list = BXInfoBlockSectionManagerOld.GetList(new BXFormFilter(
					new BXFormFilterItem("IBlockId", iblockId, BXSqlFilterOperators.Equal),
					new BXFormFilterItem("DepthLevel", 1, BXSqlFilterOperators.Equal)), null);
				foreach (BXInfoBlockSectionOld item in list)
				{
					if (!BXInfoBlockSectionManagerOld.Delete(item.SectionId))
						return false;
				}

				BXInfoBlockElementCollectionOld eList = BXInfoBlockElementManagerOld.GetList(new BXFormFilter(
					new BXFormFilterItem("IBlockId", iblockId, BXSqlFilterOperators.Equal)), null);
				foreach (BXInfoBlockElementOld item in eList)
				{
					if (!BXInfoBlockElementManagerOld.Delete(item.ElementId))
						return false;
				}

				// Role links keyed by the block id as a string are removed; these calls are not
				// given the transaction object.
				BXRoleManager.RemoveRoleFromOperations("iblock", iblockId.ToString());
				BXRoleManager.RemoveRoleFromTasks("iblock", iblockId.ToString());

				// Site links are removed before the block row itself.
				using (BXSqlCommand sqlCommand = new BXSqlCommand(@"DELETE 
					FROM b_IBlockInSite 
					WHERE IBlockId = @IBlockId").InTransaction(transaction))
				{
					sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
					sqlCommand.ExecuteNonQuery();
				}

				using (BXSqlCommand sqlCommand = new BXSqlCommand(@"DELETE 
					FROM b_IBlock 
					WHERE ID = @IBlockId").InTransaction(transaction))
				{
					sqlCommand.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
					sqlCommand.ExecuteNonQuery();
				}

				// Custom field definitions for both the element and section entities of this block
				// are removed within the same transaction.
				BXCustomEntityManager.RemoveEntity(BXIBlockElement.GetCustomFieldsKey(iblockId), transaction);
				BXCustomEntityManager.RemoveEntity(BXIBlockSection.GetCustomFieldsKey(iblockId), transaction);

				transaction.Commit();
				ret = true;
			}

			// Runs after the commit, so search content is dropped only for a block that was
			// actually deleted.
			BXCommand deleteIndexCommand = new BXCommand("Nordenex.Search.DeleteContent");
			deleteIndexCommand.AddP("moduleId", "iblock");
			deleteIndexCommand.AddP("itemGroup", iblockId);
			deleteIndexCommand.Send();

			command = new BXCommand("Nordenex.IBlock.OnDeleteIBlock");
			command.Parameters.Add("IBlockId", iblockId);
			command.Send();
			// messages is empty at this point, because any earlier entries caused a throw. Error
			// results now raise BXEventException even though the block is already gone.
			foreach (KeyValuePair<string, BXCommandResult> item in command.CommandResultDictionary)
			{
				if (item.Value.CommandResult == BXCommandResultType.Error)
					messages.Add(item.Value.Result.ToString());
			}
			if (messages.Count > 0)
				throw new BXEventException(messages);

			return ret;
		}

		/// <summary>
		/// This overload checks the single operation IBlockRead.
		/// </summary>
		internal static int[] GetAllowedIBlocksList(int checkPermissionsUserId, out bool allIBlocks)
		{
			return GetAllowedIBlocksList(checkPermissionsUserId, new string[1] { "IBlockRead" }, out allIBlocks);
		}

		/// <summary>
		/// Returns the ids of blocks allowed for operationNames, or sets allIBlocks when access is
		/// unrestricted. When checkPermissionsUserId is the current request's user, meaning 0 for
		/// an anonymous request or the authenticated user's id, the permissions come from the
		/// current principal. Any other id is looked up through BXAuthorizationManager.
		/// </summary>
		internal static int[] GetAllowedIBlocksList(int checkPermissionsUserId, string[] operationNames, out bool allIBlocks)
		{
			List<int> iblocks = new List<int>();
			allIBlocks = false;

			if ((!HttpContext.Current.User.Identity.IsAuthenticated && checkPermissionsUserId == 0)
				|| (HttpContext.Current.User.Identity.IsAuthenticated &&
					checkPermissionsUserId == (HttpContext.Current.User.Identity as BXIdentity).User.UserId))
			{
				string[] res = (HttpContext.Current.User as BXPrincipal).GetOperatableExternalIds(operationNames);
				// A single result of 0 is treated as all blocks, leaving the list empty. Otherwise
				// each entry that parses as an int is kept, and the others are skipped.
				if ((res.Length == 1) && ("0".Equals(res[0], StringComparison.InvariantCultureIgnoreCase)))
					allIBlocks = true;
				else
				{
					int checkIBlockId;
					foreach (string item in res)
					{
						if (int.TryParse(item, out checkIBlockId))
							iblocks.Add(checkIBlockId);
					}
				}
			}
			else
			{
				BXRoleOperationWorkCollection collection = BXAuthorizationManager.GetUserOperationsList(checkPermissionsUserId, operationNames);
				int checkIBlockId;
				foreach (BXRoleOperationWork item in collection)
				{
					// A grant with neither a module nor an external id is unrestricted, so
					// allIBlocks is set and the loop stops. Ids collected before that grant are
					// still returned.
					if (string.IsNullOrEmpty(item.WorkModuleId) && string.IsNullOrEmpty(item.WorkExternalId))
					{
						allIBlocks = true;
						break;
					}
					if (int.TryParse(item.WorkExternalId, out checkIBlockId))
						iblocks.Add(checkIBlockId);
				}
			}

			return iblocks.ToArray();
		}
	}
}
