/*
 * Reads and writes information-block sections, which are rows of b_IBlockSection arranged as a
 * nested set through LeftMargin, RightMargin and DepthLevel. GetList and Count turn a BXFormFilter
 * into SQL in two steps: MakeFilter splits the filter items into section conditions and info-block
 * conditions and can add a permission restriction, then MakeSql assembles the statement. Create,
 * Update and Delete each run inside their own transaction. Around that transaction they send
 * BXCommand events and raise BXEventException when a handler reports a problem. GetMixedList and
 * CountMixed combine sections with elements taken from BXInfoBlockElementManagerOld under one
 * filter, and the Convert methods map BXIBlockSection objects to the old section type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Collections.Generic;
using System.Web;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Security;
using Nordenex.Main;
using Nordenex.DataTypes;
using Nordenex.Services.Text;
using Nordenex.Modules;
using System.Linq;
using Nordenex.IBlock;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Static manager for BXInfoBlockSectionOld objects that holds no per-call state; the only
	/// shared state is the fields map built once by the static constructor.
	/// </summary>
	[System.Obsolete("use BXIBlockSection instead")]
	public class BXInfoBlockSectionManagerOld
	{
		/// <summary>
		/// Maps lower-case filter and sort names to a column expression and its SQL type.
		/// MakeFilter lower-cases incoming names before the lookup, so every key here must be lower
		/// case. A name that is not in the map is dropped without error.
		/// </summary>
		private static Dictionary<string, BXFieldDescription> fields;

		#region Constructor
		/// <summary>
		/// Runs once before first use, so the map is complete before any GetList or Count call
		/// reads it.
		/// </summary>
		static BXInfoBlockSectionManagerOld()
		{
			fields = new Dictionary<string, BXFieldDescription>();
			// Keys without a prefix use the alias "s", which MakeSql gives to b_IBlockSection in
			// the outer FROM clause.
			fields.Add("id", new BXFieldDescription("s.ID", SqlDbType.Int));
			fields.Add("updatedate", new BXFieldDescription("s.UpdateDate", SqlDbType.DateTime));
			fields.Add("createdate", new BXFieldDescription("s.CreateDate", SqlDbType.DateTime));
			fields.Add("iblockid", new BXFieldDescription("s.IBlockId", SqlDbType.Int));
			fields.Add("sectionid", new BXFieldDescription("s.SectionId", SqlDbType.Int));
			fields.Add("active", new BXFieldDescription("s.Active", SqlDbType.Char));
			fields.Add("activeglobal", new BXFieldDescription("s.ActiveGlobal", SqlDbType.Char));
			fields.Add("sort", new BXFieldDescription("s.Sort", SqlDbType.Int));
			fields.Add("name", new BXFieldDescription("s.Name", SqlDbType.NVarChar));
			fields.Add("imageid", new BXFieldDescription("s.ImageId", SqlDbType.Int));
			fields.Add("detailimageid", new BXFieldDescription("s.DetailImageId", SqlDbType.Int));
			fields.Add("leftmargin", new BXFieldDescription("s.LeftMargin", SqlDbType.Int));
			fields.Add("rightmargin", new BXFieldDescription("s.RightMargin", SqlDbType.Int));
			fields.Add("depthlevel", new BXFieldDescription("s.DepthLevel", SqlDbType.Int));
			fields.Add("description", new BXFieldDescription("s.Description", SqlDbType.NVarChar));
			fields.Add("descriptiontype", new BXFieldDescription("s.DescriptionType", SqlDbType.Char));
			fields.Add("code", new BXFieldDescription("s.Code", SqlDbType.VarChar));
			fields.Add("xmlid", new BXFieldDescription("s.XmlId", SqlDbType.VarChar));

			// Keys starting with "iblock." use the aliases "b" and "bs". These aliases exist only
			// inside the info-block subquery that MakeSql writes, which is why MakeFilter sends
			// these keys into a separate condition list.
			fields.Add("iblock.id", new BXFieldDescription("b.ID", SqlDbType.Int));
			fields.Add("iblock.typeid", new BXFieldDescription("b.TypeId", SqlDbType.Int));
			fields.Add("iblock.code", new BXFieldDescription("b.Code", SqlDbType.VarChar));
			fields.Add("iblock.name", new BXFieldDescription("b.Name", SqlDbType.NVarChar));
			fields.Add("iblock.active", new BXFieldDescription("b.Active", SqlDbType.Char));
			fields.Add("iblock.sort", new BXFieldDescription("b.Sort", SqlDbType.Int));
			fields.Add("iblock.xmlid", new BXFieldDescription("b.XmlId", SqlDbType.VarChar));
			// Site id is read from the b_IBlockInSite join, so filtering on it finds a section
			// when its info block is bound to that site.
			fields.Add("iblock.siteid", new BXFieldDescription("bs.SiteId", SqlDbType.VarChar));
		}
		#endregion

		#region private methods
		/// <summary>
		/// Builds one section from the current reader row by column position. The ordinals 0 to 17
		/// must follow the order of the select lists in GetList and GetNavChain exactly; adding or
		/// moving a column there shifts every value read after it.
		/// </summary>
		private static BXInfoBlockSectionOld FillSectionFromReader(BXSqlDataReader reader)
		{
			int id = reader.GetInt32(0);
			DateTime updateDate = reader.ValueRaw<DateTime>(1);
			DateTime createDate = reader.ValueRaw<DateTime>(2);
			int iblockId = reader.GetInt32(3);

			int sectionId = reader.ValueRaw<int>(4);
			string active = reader.ValueRaw<String>(5);
			string activeGlobal = reader.ValueRaw<String>(6);
			int sort = reader.GetInt32(7);
			string name = reader.ValueRaw<String>(8);
			int imageId = reader.ValueRaw<int>(9);
			int detailImageId = reader.ValueRaw<int>(10);
			int leftMargin = reader.GetInt32(11);
			int rightMargin = reader.GetInt32(12);
			int depthLevel = reader.GetInt32(13);
			string description = reader.ValueRaw<String>(14);
			string descriptionType = reader.ValueRaw<String>(15);
			string code = reader.ValueRaw<String>(16);
			string xmlId = reader.ValueRaw<String>(17);

			// Flags are stored as single characters: "Y" or "y" becomes true and anything else
			// becomes false. A DescriptionType of "T" becomes Text and any other value becomes
			// Html.
			return new BXInfoBlockSectionOld(id, updateDate, createDate, iblockId, sectionId, 
				"Y".Equals(active, StringComparison.InvariantCultureIgnoreCase),
				"Y".Equals(activeGlobal, StringComparison.InvariantCultureIgnoreCase), sort, name, imageId, 
				detailImageId, leftMargin, rightMargin, depthLevel, description, "T".Equals(descriptionType, StringComparison.InvariantCultureIgnoreCase) ? BXTextType.Text : BXTextType.Html, code, xmlId);
		}
		#endregion

		#region Operations
		/// <summary>
		/// Shorthand that passes a row count of 0, which MakeSql reads as no TOP limit.
		/// </summary>
		public static BXInfoBlockSectionCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			return GetList(filter, sortOrder, 0);
		}
		
		/// <summary>
		/// Returns the sections that match the filter, sorted by sortOrder. When numberOfRows is
		/// above 0, at most that many rows are returned.
		/// </summary>
		public static BXInfoBlockSectionCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
		{
			BXInfoBlockSectionCollectionOld l = new BXInfoBlockSectionCollectionOld();

			// The column order here fixes the ordinals that FillSectionFromReader reads.
			string commandTextSelect = "s.ID, s.UpdateDate, s.CreateDate, s.IBlockId, s.SectionId, " +
				"	s.Active, s.ActiveGlobal, s.Sort, s.Name, s.ImageId, s.DetailImageId, s.LeftMargin, " +
				"	s.RightMargin, s.DepthLevel, s.Description, s.DescriptionType, s.Code, s.XmlId";
			string commandTextFrom = "b_IBlockSection s";
			string commandTextFromIBlock = "";
			string commandTextWhere = "";
			string commandTextWhereIBlock = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereIBlockParam = null;
			// make filter
			MakeFilter(filter, out commandTextFromIBlock, out commandTextFrom, 
				out commandTextWhereIBlock, out commandTextWhere, 
				out commandTextWhereIBlockParam, out commandTextWhereParam);
			// sort order
			string commandTextOrderBy = BXDatabaseHelper.GetOrderBy(sortOrder, fields);

			// The command is disposed of after the reader is done, so the reader has to be used up
			// inside this block.
			using(BXSqlCommand qcmd = new BXSqlCommand())
			{
				MakeSql(qcmd, numberOfRows, commandTextSelect, commandTextOrderBy,
					commandTextFrom, commandTextWhere, commandTextWhereParam,
					commandTextFromIBlock, commandTextWhereIBlock, commandTextWhereIBlockParam);

				using(BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					while(reader.Read())
					{
						l.Add(FillSectionFromReader(reader));
					}
				}
			}

			return l;
		}

		/// <summary>
		/// Turns the filter into FROM and WHERE fragments plus their parameters. Section conditions
		/// go into commandTextWhere, and "iblock." conditions go into commandTextWhereIBlock for
		/// the subquery. With a null filter everything stays empty and no permission check runs.
		/// </summary>
		private static void MakeFilter(BXFormFilter filter,
			out string commandTextFromIBlock, out string commandTextFrom, 
			out string commandTextWhereIBlock, out string commandTextWhere,
			out SqlParameter[] commandTextWhereIBlockParam, out SqlParameter[] commandTextWhereParam)
		{
			bool checkPermissions = false;
			int userId = 0;
			commandTextFrom = "b_IBlockSection s";
			commandTextFromIBlock = "";
			commandTextWhere = "";
			commandTextWhereIBlock = "";
			commandTextWhereParam = null;
			commandTextWhereIBlockParam = null;

			if(filter != null)
			{
				// filter sections
				BXSqlFilterCollection fc = new BXSqlFilterCollection();
				// filter info block
				BXSqlFilterCollection fciblock = new BXSqlFilterCollection();

				string filterNameToLowerInvariant;
				foreach(BXFormFilterItem filterItem in filter)
				{
					filterNameToLowerInvariant = filterItem.filterName.ToLowerInvariant();

					// Only the first "checkpermissions" item is handled here. A later one falls
					// through to the fields lookup, has no key there, and is skipped.
					if(!checkPermissions && filterNameToLowerInvariant.Equals("checkpermissions", StringComparison.InvariantCultureIgnoreCase))
					{
						checkPermissions = true;
						// A numeric value is taken as the user id to check. Any other value uses
						// the current HTTP user when authenticated, and otherwise leaves userId at
						// 0.
						if(!int.TryParse(filterItem.filterValue.ToString(), out userId))
						{
							if((HttpContext.Current.User.Identity as BXIdentity).IsAuthenticated)
								userId = (HttpContext.Current.User.Identity as BXIdentity).User.UserId;
						}
					}
					else if(fields.ContainsKey(filterNameToLowerInvariant))
					{
						if(filterNameToLowerInvariant.StartsWith("iblock.", StringComparison.InvariantCultureIgnoreCase))
						{
							fciblock.Add(new BXSqlFilter(
								fields[filterNameToLowerInvariant].fieldName,
								filterItem.filterOperator,
								filterItem.filterValue,
								fields[filterNameToLowerInvariant].fieldType));
							// A field description with a FROM fragment adds that fragment to the
							// matching FROM text, either the subquery or the outer query.
							if(!string.IsNullOrEmpty(fields[filterNameToLowerInvariant].fromString))
								commandTextFromIBlock = commandTextFromIBlock + " " + fields[filterNameToLowerInvariant].fromString;
						}
						else
						{
							fc.Add(new BXSqlFilter(
								fields[filterNameToLowerInvariant].fieldName,
								filterItem.filterOperator,
								filterItem.filterValue,
								fields[filterNameToLowerInvariant].fieldType));
							if(!string.IsNullOrEmpty(fields[filterNameToLowerInvariant].fromString))
								commandTextFrom = commandTextFrom + " " + fields[filterNameToLowerInvariant].fromString;
						}
					}
				}

				// All section conditions are combined with AND. The same combination is then built
				// a second time for the info-block conditions.
				BXSqlFilterAnd filterAnd = new BXSqlFilterAnd(fc);
				commandTextWhere = filterAnd.FilterString;
				commandTextWhereParam = filterAnd.FilterParameter;

				filterAnd = new BXSqlFilterAnd(fciblock);
				commandTextWhereIBlock = filterAnd.FilterString;
				commandTextWhereIBlockParam = filterAnd.FilterParameter;
			}

			// Restricts sections to the info blocks the user may access, unless
			// GetAllowedIBlocksList reports that all of them are allowed.
			if(checkPermissions)
			{
				bool allAllowed = false;
				int[] allowedIBlocks = BXInfoBlockManagerOld.GetAllowedIBlocksList(userId, out allAllowed);
				if(!allAllowed)
				{
					BXSqlFilterIn filterIn = new BXSqlFilterIn("s.IBlockId", allowedIBlocks);
					string whereIBlockIn = filterIn.FilterString;
					// Joins the IN clause with any existing conditions. If the IN clause comes
					// back empty, "1 = 2" is used in its place, so the query returns no sections
					// rather than all of them.
					if(!string.IsNullOrEmpty(whereIBlockIn) && !string.IsNullOrEmpty(commandTextWhere))
						commandTextWhere = "(" + commandTextWhere + ") AND (" + whereIBlockIn + ")";
					else if(!string.IsNullOrEmpty(whereIBlockIn))
						commandTextWhere = "(" + whereIBlockIn + ")";
					else if(!string.IsNullOrEmpty(commandTextWhere))
						commandTextWhere = "(" + commandTextWhere + ") AND (1 = 2)";
					else
						commandTextWhere = "(1 = 2)";
				}
			}
		}

		/// <summary>
		/// Builds the statement text in a fixed order: SELECT, optional TOP, FROM, WHERE, the
		/// info-block subquery and ORDER BY. Parameters are added only for the parts actually
		/// written. For example, numberOfRows 5 with no filters gives "SELECT TOP 5 s.ID, ... FROM
		/// b_IBlockSection s ".
		/// </summary>
		private static void MakeSql(BXSqlCommand qcmd, int numberOfRows, string commandTextSelect, string commandTextOrderBy,
			string commandTextFrom, string commandTextWhere, SqlParameter[] commandTextWhereParam,
			string commandTextFromIBlock, string commandTextWhereIBlock, 
			SqlParameter[] commandTextWhereIBlockParam)
		{
			qcmd.CommandText = string.Format("SELECT {0}{1} FROM {2} ",
				(numberOfRows > 0) ? string.Format("TOP {0} ", numberOfRows) : "",
				commandTextSelect,
				commandTextFrom);
			if(!string.IsNullOrEmpty(commandTextWhere))
			{
				qcmd.CommandText += string.Format("WHERE {0} ", commandTextWhere);
				// Runs only when a WHERE text exists; that is the case in which MakeFilter set a
				// parameter array alongside it.
				foreach(SqlParameter param in commandTextWhereParam)
				{
					qcmd.Parameters.Add(param);
				}
			}
			// Info-block conditions become a subquery on s.IBlockId. The subquery is joined with
			// AND to the section conditions, or begins the WHERE clause when there are none.
			if(!string.IsNullOrEmpty(commandTextWhereIBlock))
			{
				if(!string.IsNullOrEmpty(commandTextWhere))
					qcmd.CommandText += "AND ";
				else
					qcmd.CommandText += "WHERE ";
				// Each info block appears once for every site it is bound to through the
				// b_IBlockInSite join; IN still matches each section only once.
				qcmd.CommandText += string.Format("s.IBlockId IN (SELECT b.ID FROM b_IBlock b INNER JOIN b_IBlockInSite bs ON (b.ID = bs.IBlockId) {0} WHERE {1}) ",
					commandTextFromIBlock,
					commandTextWhereIBlock);
				foreach(SqlParameter param in commandTextWhereIBlockParam)
				{
					qcmd.Parameters.Add(param);
				}
			}
			// Count passes null here, so no ORDER BY is added to the COUNT query.
			if(!string.IsNullOrEmpty(commandTextOrderBy))
			{
				qcmd.CommandText += string.Format("ORDER BY {0} ", commandTextOrderBy);
			}
		}

		/// <summary>
		/// Counts the matching sections with the same filter and permission handling as GetList. It
		/// returns 0 when the reader yields no row.
		/// </summary>
		public static int Count(BXFormFilter filter)
		{
			int count = 0;

			string commandTextSelect = "COUNT(s.ID)";
			string commandTextFrom = "b_IBlockSection s";
			string commandTextFromIBlock = "";
			string commandTextWhere = "";
			string commandTextWhereIBlock = "";
			SqlParameter[] commandTextWhereParam = null;
			SqlParameter[] commandTextWhereIBlockParam = null;
			// make filter
			MakeFilter(filter, out commandTextFromIBlock, out commandTextFrom, 
				out commandTextWhereIBlock, out commandTextWhere, 
				out commandTextWhereIBlockParam, out commandTextWhereParam);

			using(BXSqlCommand qcmd = new BXSqlCommand())
			{
				MakeSql(qcmd, 0, commandTextSelect, null,
					commandTextFrom, commandTextWhere, commandTextWhereParam,
					commandTextFromIBlock, commandTextWhereIBlock, commandTextWhereIBlockParam);

				using(BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					if(reader.Read())
					{
						count = reader.GetInt32(0);
					}
				}
			}

			return count;
		}

		/// <summary>
		/// Inserts a new section and returns it as re-read from the database. The insert does not
		/// set columns such as LeftMargin, DepthLevel or the dates, so the returned object shows
		/// whatever values the database stored for them.
		/// </summary>
		public static BXInfoBlockSectionOld Create(int iblockId, int parentSectionId, bool active, int sort, string name, int imageId, int detailImageId, string description, BXTextType descriptionType, string code, string xmlId)
		{
			if(string.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			// A positive info-block id and a non-empty name are required before any connection is
			// opened.
			if(iblockId <= 0)
				throw new ArgumentNullException("iblockId");

			int res = 0;

			BXSqlConnection conn = null;
			BXSqlTransaction transaction = null;
			try
			{
				conn = new BXSqlConnection();
				conn.Open();
				transaction = conn.BeginTransaction();

				BXSqlCommand qcmd = conn.CreateCommand();
				qcmd.Connection = conn;
				qcmd.Transaction = transaction;
				qcmd.CommandType = CommandType.Text;
				qcmd.CommandText = "INSERT INTO b_IBlockSection(IBlockId, SectionId, " +
					"	Active, Sort, Name, ImageId, DetailImageId, " +
					"	Description, DescriptionType, Code, XmlId) VALUES(@IBlockId, @SectionId, " +
					"	@Active, @Sort, @Name, @ImageId, @DetailImageId, " +
					"	@Description, @DescriptionType, @Code, @XmlId)";
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, iblockId));
				// A parent id, image id or detail image id of 0 or less is stored as NULL. A NULL
				// SectionId marks a top-level section, the case GetMixedList asks for with a
				// SectionId of "0".
				if(parentSectionId <= 0)
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, null));
				else
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, parentSectionId));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, active ? "Y" : "N"));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, sort));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, name));
				if(imageId <= 0)
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, null));
				else
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, imageId));
				if(detailImageId <= 0)
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, null));
				else
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, detailImageId));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Description", SqlDbType.NVarChar, description));
				// Text is stored as "T" and every other type as "H", which matches the way
				// FillSectionFromReader reads the column back.
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DescriptionType", SqlDbType.Char, (descriptionType == BXTextType.Text ? "T" : "H")));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, code));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, xmlId));
				qcmd.ExecuteNonQuery();

				qcmd = conn.CreateCommand();
				qcmd.Connection = conn;
				qcmd.Transaction = transaction;
				qcmd.CommandType = CommandType.Text;
				// Runs on the same connection and transaction as the insert so that @@IDENTITY
				// refers to this insert. SQL Server returns it as a decimal, so it is read with
				// GetDecimal and cast to int.
				qcmd.CommandText = "SELECT @@IDENTITY";
				using(BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					if(reader.Read())
						res = (int)reader.GetDecimal(0);
				}

				// Throwing here lands in the catch block, which rolls the insert back before
				// rethrowing.
				if(res <= 0)
					throw new Exception(BXIBlockModule.GetMessage("Section.CanNotCreate"));

				transaction.Commit();
			}
			catch
			{
				try
				{
					// A failure during rollback is ignored so that the original exception is the
					// one rethrown.
					transaction.Rollback();
				}
				catch
				{
				}
				throw;
			}
			finally
			{
				if(conn != null)
				{
					conn.Close();
					conn = null;
				}
			}

			// The OnCreateSection event is sent only after commit. Handler results of type Error
			// are collected, and if there are any the method throws even though the row is already
			// saved.
			if(res > 0)
			{
				List<string> command_errors = new List<string>();
				// отсылаем команду
				BXCommand bxCommand = new BXCommand("Nordenex.IBlock.OnCreateSection");
				bxCommand.Parameters.Add("SectionId", res);
				bxCommand.Send();
				foreach(KeyValuePair<string, BXCommandResult> pair in bxCommand.CommandResultDictionary)
					if(pair.Value.CommandResult == BXCommandResultType.Error)
						command_errors.Add(pair.Value.Result.ToString());

				if(command_errors.Count > 0)
				{
					throw new BXEventException(command_errors);
				}
				else
				{
					return GetById(res);
				}
			}

			return null;
		}

		/// <summary>
		/// Writes every editable column of a section. In this method the object's SectionId is the
		/// row id used in the WHERE clause, and its ParentSectionId goes into the SectionId column.
		/// </summary>
		public static void Update(BXInfoBlockSectionOld section)
		{
			if(section == null)
				throw new ArgumentNullException("section");
			if(section.SectionId <= 0)
				throw new ArgumentNullException("SectionId");
			if(string.IsNullOrEmpty(section.Name))
				throw new ArgumentNullException("Name");
			if(section.IBlockId <= 0)
				throw new ArgumentNullException("IBlockId");

			List<string> command_errors = new List<string>();
			BXCommand bxCommand = new BXCommand("Nordenex.IBlock.OnBeforeUpdateSection");
			bxCommand.Parameters.Add("SectionId", section.SectionId);
			bxCommand.Send();
			// The before-update event is checked for Warning results, not Error results. Any
			// warning aborts the update before the database is touched.
			foreach(KeyValuePair<string, BXCommandResult> pair in bxCommand.CommandResultDictionary)
				if(pair.Value.CommandResult == BXCommandResultType.Warning)
					command_errors.Add(pair.Value.Result.ToString());
			if(command_errors.Count > 0)
				throw new BXEventException(command_errors);

			BXSqlConnection conn = null;
			BXSqlTransaction transaction = null;
			try
			{
				conn = new BXSqlConnection();
				conn.Open();
				transaction = conn.BeginTransaction();

				BXSqlCommand qcmd = conn.CreateCommand();
				qcmd.Connection = conn;
				qcmd.Transaction = transaction;
				qcmd.CommandType = CommandType.Text;
				qcmd.CommandText = "UPDATE b_IBlockSection SET " +
					"	IBlockId = @IBlockId, " +
					"	SectionId = @ParentSectionId, " +
					"	Active = @Active, " +
					"	Sort = @Sort, " +
					"	Name = @Name, " +
					"	ImageId = @ImageId, " +
					"	DetailImageId = @DetailImageId, " +
					"	Description = @Description, " +
					"	DescriptionType = @DescriptionType, " +
					"	Code = @Code, " +
					"	XmlId = @XmlId " +
					"WHERE ID = @SectionId";
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@IBlockId", SqlDbType.Int, section.IBlockId));
				// A parent id of 0 or less is written as NULL, which makes the section top-level,
				// the same rule Create follows.
				if(section.ParentSectionId <= 0)
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ParentSectionId", SqlDbType.Int, null));
				else
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ParentSectionId", SqlDbType.Int, section.ParentSectionId));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Active", SqlDbType.Char, section.Active ? "Y" : "N"));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, section.Sort));
				// The Raw variants of name, description, code and xmlId are the values written to
				// the database.
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, section.NameRaw));
				if(section.ImageId <= 0)
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, null));
				else
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ImageId", SqlDbType.Int, section.ImageId));
				if(section.DetailImageId <= 0)
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, null));
				else
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DetailImageId", SqlDbType.Int, section.DetailImageId));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Description", SqlDbType.NVarChar, section.DescriptionRaw));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@DescriptionType", SqlDbType.Char, (section.DescriptionType == BXTextType.Text ? "T" : "H")));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Code", SqlDbType.VarChar, section.CodeRaw));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@XmlId", SqlDbType.VarChar, section.XmlIdRaw));
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, section.SectionId));
				qcmd.ExecuteNonQuery();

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
				if(conn != null)
				{
					conn.Close();
					conn = null;
				}
			}

			// The after-update event reuses command_errors, which is empty at this point because
			// any earlier warning would already have thrown.
			bxCommand = new BXCommand("Nordenex.IBlock.OnUpdateSection");
			bxCommand.Parameters.Add("SectionId", section.SectionId);
			bxCommand.Send();
			foreach(KeyValuePair<string, BXCommandResult> pair in bxCommand.CommandResultDictionary)
				if(pair.Value.CommandResult == BXCommandResultType.Error)
					command_errors.Add(pair.Value.Result.ToString());

			if(command_errors.Count > 0)
			{
				throw new BXEventException(command_errors);
			}
		}

		/// <summary>
		/// Deletes a section together with its subsections. It returns false when the id does not
		/// exist, and also when deleting a subsection returns false. An id of 0 or less throws
		/// instead.
		/// </summary>
		public static bool Delete(int sectionId)
		{
			if(sectionId <= 0)
				throw new ArgumentOutOfRangeException("sectionId");

			bool res = false;

			BXInfoBlockSectionOld section = GetById(sectionId);
			if(section != null)
			{
				List<string> command_errors = new List<string>();
				BXCommand bxCommand = new BXCommand("Nordenex.IBlock.OnBeforeDeleteSection");
				bxCommand.Parameters.Add("SectionId", sectionId);
				bxCommand.Send();
				// As in Update, Warning results of the before-delete event cancel the whole
				// operation.
				foreach(KeyValuePair<string, BXCommandResult> pair in bxCommand.CommandResultDictionary)
					if(pair.Value.CommandResult == BXCommandResultType.Warning)
						command_errors.Add(pair.Value.Result.ToString());
				if(command_errors.Count > 0)
					throw new BXEventException(command_errors);

				BXSqlConnection conn = null;
				BXSqlTransaction transaction = null;
				try
				{
					conn = new BXSqlConnection();
					conn.Open();
					transaction = conn.BeginTransaction();

					// Elements that belong to this section and to no other section are deleted
					// completely. Elements that belong to other sections too are kept, and only
					// their link to this section is removed further down.
					BXInfoBlockElementCollectionOld elements=BXInfoBlockElementManagerOld.GetList(
						new BXFormFilter(new BXFormFilterItem("Section.Id",sectionId),
						new BXFormFilterItem("IBlockId",section.IBlockId)),null,(string[])null);
					foreach(BXInfoBlockElementOld el in elements)
					{
						List<int> sections=el.Sections;
						if(sections.Count<=1)
							BXInfoBlockElementManagerOld.Delete(el.ElementId);
					}

					// Child sections are those whose parent column equals this id. Each child is
					// removed by a recursive Delete call, so a whole subtree goes away depth
					// first.
					BXInfoBlockSectionCollectionOld subSections=GetList(new BXFormFilter(new BXFormFilterItem("SectionId",sectionId)),null);
					foreach(BXInfoBlockSectionOld s in subSections)
						if(!Delete(s.SectionId))
							return false;

					BXSqlCommand qcmd = conn.CreateCommand();
					qcmd.Connection = conn;
					qcmd.Transaction = transaction;
					qcmd.CommandType = CommandType.Text;
					// Element links are removed before the section row itself.
					qcmd.CommandText = "DELETE FROM b_IBlockElementInSection WHERE SectionId = @SectionId";
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, sectionId));
					qcmd.ExecuteNonQuery();

					qcmd = conn.CreateCommand();
					qcmd.Connection = conn;
					qcmd.Transaction = transaction;
					qcmd.CommandType = CommandType.Text;
					qcmd.CommandText = "DELETE FROM b_IBlockSection WHERE ID = @SectionId";
					qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, sectionId));
					qcmd.ExecuteNonQuery();

					transaction.Commit();
					res = true;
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
					if(conn != null)
					{
						conn.Close();
						conn = null;
					}
				}

				// OnDeleteSection runs only after the delete has succeeded. Error results then
				// throw, although the data is already removed.
				bxCommand = new BXCommand("Nordenex.IBlock.OnDeleteSection");
				bxCommand.Parameters.Add("SectionId", sectionId);
				bxCommand.Send();
				foreach(KeyValuePair<string, BXCommandResult> pair in bxCommand.CommandResultDictionary)
					if(pair.Value.CommandResult == BXCommandResultType.Error)
						command_errors.Add(pair.Value.Result.ToString());
				if(command_errors.Count > 0)
					throw new BXEventException(command_errors);
			}

			return res;
		}

		/// <summary>
		/// Returns the sections of one info block in nested-set order: ascending LeftMargin lists
		/// each parent before its children, depth first. A depthLevel above 0 keeps only levels
		/// below it; for example, 3 returns depths 1 and 2. A depthLevel of 0 or less returns the
		/// whole tree.
		/// </summary>
		public static BXInfoBlockSectionCollectionOld GetTree(int iblockId, int depthLevel)
		{
			if(iblockId <= 0)
				throw new ArgumentOutOfRangeException("iblockId");

			BXFormFilter filter = new BXFormFilter(
				new BXFormFilterItem("IBlockId", iblockId));
			if(depthLevel > 0)
				filter.Add(new BXFormFilterItem("DepthLevel", depthLevel, BXSqlFilterOperators.Less));

			return GetList(filter, new BXOrderBy_old("LeftMargin", "ASC"));
		}

		/// <summary>
		/// Returns the path from the root down to the given section, the section itself included. A
		/// nested-set ancestor encloses the target: its LeftMargin is at most the target's and its
		/// RightMargin is at least the target's.
		/// </summary>
		public static BXInfoBlockSectionCollectionOld GetNavChain(int sectionId)
		{
			if(sectionId <= 0)
				throw new ArgumentOutOfRangeException("sectionId");

			BXInfoBlockSectionCollectionOld l = new BXInfoBlockSectionCollectionOld();

			using(BXSqlCommand qcmd = new BXSqlCommand())
			{
				// For example, a root (1,10), a child (2,7) and a target (3,4) all pass the margin
				// test, and ordering by LeftMargin yields root, child, target. An unknown id
				// returns an empty collection.
				qcmd.CommandText = "SELECT s.ID, s.UpdateDate, s.CreateDate, s.IBlockId, s.SectionId, " +
					"	s.Active, s.ActiveGlobal, s.Sort, s.Name, s.ImageId, s.DetailImageId, s.LeftMargin, " +
					"	s.RightMargin, s.DepthLevel, s.Description, s.DescriptionType, s.Code, s.XmlId " +
					"FROM b_IBlockSection s, b_IBlockSection s1, b_IBlock b WHERE s1.ID = @SectionId " +
					"	AND s1.IBlockId = b.ID " +
					"	AND s1.IBlockId = s.IBlockId " +
					"	AND b.ID = s.IBlockId " +
					"	AND s1.LeftMargin >= s.LeftMargin " +
					"	AND s1.RightMargin <= s.RightMargin ORDER BY s.LeftMargin";
				qcmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionId", SqlDbType.Int, sectionId));
				using(BXSqlDataReader reader = qcmd.ExecuteReader())
				{
					while(reader.Read())
					{
						l.Add(FillSectionFromReader(reader));
					}
				}
			}

			return l;
		}

		/// <summary>
		/// Looks a section up through GetList with an "ID" filter, which maps to s.ID. It returns
		/// null when nothing matches.
		/// </summary>
		public static BXInfoBlockSectionOld GetById(int sectionId)
		{
			if(sectionId <= 0)
				throw new ArgumentOutOfRangeException("sectionId");

			BXInfoBlockSectionOld section = null;
			BXInfoBlockSectionCollectionOld l = GetList(new BXFormFilter(
				new BXFormFilterItem("ID", sectionId)), null);
			if(l.Count > 0)
				section = l[0];

			return section;
		}

		/// <summary>
		/// int.MaxValue is greater than 0, so GetList still adds TOP, with a limit no result can
		/// reach.
		/// </summary>
		public static BXInfoBlockCommonElementCollectionOld GetMixedList(BXFormFilter filter, BXOrderBy_old sortOrder)
		{
			return GetMixedList(filter, sortOrder, int.MaxValue);
		}

		/// <summary>
		/// Returns sections first and then elements, up to numberOfRows items in total, with both
		/// queries using the same sort order. For example, with 10 rows and 4 matching sections,
		/// the element query is paged to 6 rows starting at offset 0.
		/// </summary>
		public static BXInfoBlockCommonElementCollectionOld GetMixedList(BXFormFilter filter, BXOrderBy_old sortOrder, int numberOfRows)
		{
			BXInfoBlockCommonElementCollectionOld collection=new BXInfoBlockCommonElementCollectionOld();

			BXFormFilter newFilter=new BXFormFilter();
			foreach(BXFormFilterItem item in filter)
			{
				switch(item.filterName.ToLowerInvariant())
				{
					case "sectionid":
						// A SectionId of "0" becomes a null filter value, which is meant to match
						// top-level sections whose parent column is NULL.
						if("0".Equals(item.filterValue.ToString()))
							newFilter.Add(new BXFormFilterItem(item.filterName, null, item.filterOperator));
						else
							newFilter.Add(new BXFormFilterItem(item.filterName, item.filterValue, item.filterOperator));
						break;

					default:
						newFilter.Add(new BXFormFilterItem(item.filterName, item.filterValue, item.filterOperator));
						break;
				}
			}
			BXInfoBlockSectionCollectionOld sections=BXInfoBlockSectionManagerOld.GetList(newFilter, sortOrder, numberOfRows);
			collection.AddRange(sections.ToArray());
			// Elements are queried only when the sections did not already fill the requested
			// count.
			if(collection.Count<numberOfRows)
			{
				// For elements, the SectionId filter is expressed as "Section.ID", the element
				// manager's name for an element's section link.
				BXFormFilter newFilter2=new BXFormFilter(filter.ToArray());
				foreach(BXFormFilterItem item in filter)
				{
					switch(item.filterName.ToLowerInvariant())
					{
						case "sectionid":
							if("0".Equals(item.filterValue.ToString()))
								newFilter2.Add(new BXFormFilterItem("Section.ID", null, item.filterOperator));
							else
								newFilter2.Add(new BXFormFilterItem("Section.ID", item.filterValue, item.filterOperator));
							break;

						default:
							newFilter2.Add(new BXFormFilterItem(item.filterName, item.filterValue, item.filterOperator));
							break;
					}
				}
				BXInfoBlockElementCollectionOld elements=BXInfoBlockElementManagerOld.GetList(newFilter2, sortOrder, (string[])null,
					new BXQueryParams(new BXPagingOptions(0, numberOfRows-collection.Count)));
				collection.AddRange(elements.ToArray());
			}

			return collection;
		}

		/// <summary>
		/// Adds the section count to the element count. The filters are translated the same way as
		/// in GetMixedList, so the total matches what that method can return without a row limit.
		/// </summary>
		public static int CountMixed(BXFormFilter filter)
		{
			int count=0;

			BXFormFilter newFilter=new BXFormFilter();
			foreach(BXFormFilterItem item in filter)
			{
				switch(item.filterName.ToLowerInvariant())
				{
					case "sectionid":
						if("0".Equals(item.filterValue.ToString()))
							newFilter.Add(new BXFormFilterItem(item.filterName, null, item.filterOperator));
						else
							newFilter.Add(new BXFormFilterItem(item.filterName, item.filterValue, item.filterOperator));
						break;

					default:
						newFilter.Add(new BXFormFilterItem(item.filterName, item.filterValue, item.filterOperator));
						break;
				}
			}
			count=BXInfoBlockSectionManagerOld.Count(newFilter);

			BXFormFilter newFilter2=new BXFormFilter(filter.ToArray());
				foreach(BXFormFilterItem item in filter)
				{
					switch(item.filterName.ToLowerInvariant())
					{
						case "sectionid":
							if("0".Equals(item.filterValue.ToString()))
								newFilter2.Add(new BXFormFilterItem("Section.ID", null, item.filterOperator));
							else
								newFilter2.Add(new BXFormFilterItem("Section.ID", item.filterValue, item.filterOperator));
							break;

						default:
							newFilter2.Add(new BXFormFilterItem(item.filterName, item.filterValue, item.filterOperator));
							break;
					}
				}
				count+=BXInfoBlockElementManagerOld.Count(newFilter2);

			return count;
		}

		/// <summary>
		/// Copies a BXIBlockSection field by field into the old type and returns null for a null
		/// item. Here the SectionId passed on is the source item's SectionId.
		/// </summary>
		public static BXInfoBlockSectionOld ConvertToOldElement(BXIBlockSection item)
		{
			if(item != null)
				return new BXInfoBlockSectionOld(item.Id, item.UpdateDate, item.CreateDate, item.IBlockId, item.SectionId,
					item.Active, item.ActiveGlobal, item.Sort, item.Name, item.ImageId,
					item.DetailImageId, item.LeftMargin, item.RightMargin, item.DepthLevel, item.Description, item.DescriptionType, item.Code,
					item.XmlId);
			return null;
		}

		/// <summary>
		/// Converts each item in the order given, so the result has the same count and order as the
		/// source.
		/// </summary>
		public static BXInfoBlockSectionCollectionOld ConvertToOldElements(BXIBlockSectionCollection source)
		{
			BXInfoBlockSectionCollectionOld res=new BXInfoBlockSectionCollectionOld();
			foreach(BXIBlockSection item in source)
			{
				res.Add(ConvertToOldElement(item));
			}
			return res;
		}
		#endregion
	}
}
