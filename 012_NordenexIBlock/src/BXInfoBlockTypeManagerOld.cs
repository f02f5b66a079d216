/*
 * Reads and writes iblock type rows and their per-language names with hand-written SQL. GetList
 * turns a form filter and sort order into a parameterized SELECT on b_IBlockType. It uses the
 * static field map both to check filter names and to build ORDER BY. GetById reads one row.
 * Create, Update and Delete each open their own connection and transaction. Each of them runs the
 * statements for b_IBlockType and b_IBlockTypeLang in that one transaction, rolls back and
 * rethrows on any error, and closes the connection in all cases. All read paths build their result
 * objects through FillTypeFromReader, which depends on the fixed column order of the SELECT lists.
 */
namespace Nordenex.IBlock
{
    using Nordenex.DataLayer;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Runtime.CompilerServices;

    [Obsolete("use BXIBlockType instead")]
    public class BXInfoBlockTypeManagerOld
    {
        /// <summary>
        /// Maps lowercase filter and sort names to a column and its SQL type. The map is built once
        /// by the static constructor and shared by all calls to GetList.
        /// </summary>
        private static Dictionary<string, BXFieldDescription> fields;

        static BXInfoBlockTypeManagerOld()
        {
            fields = new Dictionary<string, BXFieldDescription>();
            fields.Add("id", new BXFieldDescription("t.ID", SqlDbType.Int));
            fields.Add("name", new BXFieldDescription("t.Name", SqlDbType.VarChar));
            // HaveSections is stored as a one-character flag. Create and Update write "Y" or "N".
            fields.Add("havesections", new BXFieldDescription("t.HaveSections", SqlDbType.Char));
            fields.Add("sort", new BXFieldDescription("t.sort", SqlDbType.Int));
        }

        /// <summary>
        /// Reads by column position, so the columns must come in the order ID, Name, HaveSections,
        /// Sort, as in the SELECT lists of GetList and GetById.
        /// </summary>
        private static BXInfoBlockTypeOld FillTypeFromReader(BXSqlDataReader reader)
        {
            int id = reader.GetInt32(0);
            string name = reader.ValueRaw<string>(1);
            string haveSections = reader.GetString(2);
            int sort = reader.GetInt32(3);
            // Any "Y", in either case, gives true. Every other value, such as "N", gives false.
            return new BXInfoBlockTypeOld(id, name, "Y".Equals(haveSections, StringComparison.InvariantCultureIgnoreCase), sort);
        }

        public static BXInfoBlockTypeCollectionOld GetList(BXFormFilter filter, BXOrderBy_old sortOrder)
        {
            BXInfoBlockTypeCollectionOld list = new BXInfoBlockTypeCollectionOld();
            // This column order is what FillTypeFromReader reads by position. Changing it would
            // shift the values into the wrong properties.
            string fieldsList = "t.ID, t.Name, t.HaveSections, t.Sort";
            string fromString = "b_IBlockType t";
            string filterString = "";
            SqlParameter[] parameters = null;
            string orderBy = "";
            if (filter != null)
            {
                BXSqlFilterCollection filters = new BXSqlFilterCollection();
                foreach (BXFormFilterItem item in filter)
                {
                    // Names are lowercased to match the map keys, so "Name" and "NAME" both find
                    // "name". Names that are not in the map are skipped without any error.
                    string key = item.filterName.ToLowerInvariant();
                    if (fields.ContainsKey(key))
                    {
                        filters.Add(new IBXSqlFilter[] { new BXSqlFilter(fields[key].fieldName, item.filterOperator, item.filterValue, fields[key].fieldType) });
                        if (!string.IsNullOrEmpty(fields[key].fromString))
                        {
                            // A field description that carries its own FROM fragment has it
                            // appended, so filtering on that field brings in the extra table.
                            fromString = fromString + " " + fields[key].fromString;
                        }
                    }
                }
                // All matched items are joined with AND. The parameter array belongs to this
                // filter string and is added to the command only when a WHERE clause is written.
                BXSqlFilterAnd and = new BXSqlFilterAnd(filters);
                filterString = and.FilterString;
                parameters = and.FilterParameter;
            }
            // The sort order is resolved through the same field map. An empty result leaves out
            // ORDER BY, and the rows then come back in the database's own order.
            orderBy = BXDatabaseHelper.GetOrderBy(sortOrder, fields);
            using (BXSqlCommand command = new BXSqlCommand())
            {
                command.CommandText = string.Format("SELECT {0} FROM {1} ", fieldsList, fromString);
                if (!string.IsNullOrEmpty(filterString))
                {
                    command.CommandText += string.Format("WHERE {0} ", filterString);
                    foreach (SqlParameter parameter in parameters)
                    {
                        command.Parameters.Add(parameter);
                    }
                }
                if (!string.IsNullOrEmpty(orderBy))
                {
                    command.CommandText += string.Format("ORDER BY {0} ", orderBy);
                }
                using (BXSqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        list.Add(FillTypeFromReader(reader));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null when no type has the given id.
        /// </summary>
        public static BXInfoBlockTypeOld GetById(int typeId)
        {
            using (BXSqlCommand command = new BXSqlCommand())
            {
                command.CommandText = "SELECT t.ID, t.Name, t.HaveSections, t.Sort FROM b_IBlockType t WHERE t.ID = @TypeId";
                command.Parameters.Add(new SqlParameter("@TypeId", SqlDbType.Int));
                command.Parameters["@TypeId"].Value = typeId;
                using (BXSqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return FillTypeFromReader(reader);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Inserts the type row and then one language row for each entry of typeLang, all in one
        /// transaction. The new type is returned only after the commit.
        /// </summary>
        public static BXInfoBlockTypeOld Create(string name, bool haveSections, int sort, BXInfoBlockTypeOld.BXIBlockTypeLang[] typeLang)
        {
            int typeId = 0;
            BXSqlConnection connection = null;
            BXSqlTransaction transaction = null;
            try
            {
                connection = new BXSqlConnection();
                connection.Open();
                transaction = connection.BeginTransaction();
                BXSqlCommand command = connection.CreateCommand();
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.Text;
                command.CommandText = "INSERT INTO b_IBlockType(Name, HaveSections, Sort) VALUES(@Name, @HaveSections, @Sort)";
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.VarChar, name));
                // The bool becomes the "Y"/"N" flag that FillTypeFromReader reads back.
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@HaveSections", SqlDbType.Char, haveSections ? "Y" : "N"));
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, sort));
                command.ExecuteNonQuery();
                BXSqlCommand command2 = connection.CreateCommand();
                command2.Connection = connection;
                command2.Transaction = transaction;
                command2.CommandType = CommandType.Text;
                // @@IDENTITY is run on the same connection and transaction right after the insert,
                // so it returns the identity value that this session just generated.
                command2.CommandText = "SELECT @@IDENTITY";
                using (BXSqlDataReader reader = command2.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // SQL Server returns @@IDENTITY as a numeric value, so it is read as a
                        // decimal and then cast to int.
                        typeId = (int) reader.GetDecimal(0);
                    }
                }
                // If no row came back, typeId is still 0. The exception then goes to the catch
                // block, which rolls back the inserted type row.
                if (typeId <= 0)
                {
                    throw new Exception(BXIBlockModule.GetMessage("Type.CanNotCreate"));
                }
                // A null typeLang creates the type with no language rows.
                if (typeLang != null)
                {
                    foreach (BXInfoBlockTypeOld.BXIBlockTypeLang lang in typeLang)
                    {
                        BXSqlCommand command3 = connection.CreateCommand();
                        command3.Connection = connection;
                        command3.Transaction = transaction;
                        command3.CommandType = CommandType.Text;
                        command3.CommandText = "INSERT INTO b_IBlockTypeLang(TypeId, LanguageId, Name, SectionName, ElementName) VALUES(@TypeId, @LanguageId, @Name, @SectionName, @ElementName)";
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@LanguageId", SqlDbType.VarChar, lang.LanguageId));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, lang.NameRaw));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, lang.SectionNameRaw));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, lang.ElementNameRaw));
                        command3.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
                // The result is built from the arguments and the new id, not read again from the
                // database.
                return new BXInfoBlockTypeOld(typeId, name, haveSections, sort);
            }
            catch
            {
                // The rollback is wrapped because transaction is still null if opening the
                // connection or starting the transaction failed. Its own error is ignored so that
                // the original exception is the one rethrown.
                try
                {
                    transaction.Rollback();
                }
                catch
                {
                }
                // A bare throw rethrows the original exception with its stack trace.
                throw;
            }
            finally
            {
                // The finally block closes the connection on both success and failure.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Updates the type row and, when TypeLang is given, replaces all of its language rows, all
        /// in one transaction.
        /// </summary>
        public static void Update(BXInfoBlockTypeOld type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            BXSqlConnection connection = null;
            BXSqlTransaction transaction = null;
            try
            {
                connection = new BXSqlConnection();
                connection.Open();
                transaction = connection.BeginTransaction();
                BXSqlCommand command = connection.CreateCommand();
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.Text;
                command.CommandText = "UPDATE b_IBlockType SET \tName = @Name, \tHaveSections = @HaveSections, \tSort = @Sort WHERE ID = @TypeId";
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.VarChar, type.NameRaw));
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@HaveSections", SqlDbType.Char, type.HaveSections ? "Y" : "N"));
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Sort", SqlDbType.Int, type.Sort));
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, type.TypeId));
                command.ExecuteNonQuery();
                // A null TypeLang leaves the existing language rows as they are. A non-null but
                // empty dictionary deletes them all and inserts none.
                if (type.TypeLang != null)
                {
                    BXSqlCommand command2 = connection.CreateCommand();
                    command2.Connection = connection;
                    command2.Transaction = transaction;
                    command2.CommandType = CommandType.Text;
                    // Deleting first and then inserting every entry makes the stored languages
                    // exactly match the dictionary, dropping languages that are no longer in it.
                    command2.CommandText = "DELETE FROM b_IBlockTypeLang WHERE TypeId = @TypeId";
                    command2.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, type.TypeId));
                    command2.ExecuteNonQuery();
                    foreach (KeyValuePair<string, BXInfoBlockTypeOld.BXIBlockTypeLang> pair in type.TypeLang)
                    {
                        BXSqlCommand command3 = connection.CreateCommand();
                        command3.Connection = connection;
                        command3.Transaction = transaction;
                        command3.CommandType = CommandType.Text;
                        command3.CommandText = "INSERT INTO b_IBlockTypeLang(TypeId, LanguageId, Name, SectionName, ElementName) VALUES(@TypeId, @LanguageId, @Name, @SectionName, @ElementName)";
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, type.TypeId));
                        // The language id is taken from each entry's value, not from its
                        // dictionary key.
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@LanguageId", SqlDbType.VarChar, pair.Value.LanguageId));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@Name", SqlDbType.NVarChar, pair.Value.NameRaw));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@SectionName", SqlDbType.NVarChar, pair.Value.SectionNameRaw));
                        command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@ElementName", SqlDbType.NVarChar, pair.Value.ElementNameRaw));
                        command3.ExecuteNonQuery();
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
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Deletes a type and its language rows, but only when no iblock uses the type. Returns
        /// true on success; every failure is thrown instead of returned as false.
        /// </summary>
        public static bool Delete(int typeId)
        {
            // Ids of zero or less are rejected before any connection is opened.
            if (typeId <= 0)
            {
                throw new ArgumentOutOfRangeException("typeId");
            }
            BXSqlConnection connection = null;
            BXSqlTransaction transaction = null;
            try
            {
                connection = new BXSqlConnection();
                connection.Open();
                transaction = connection.BeginTransaction();
                BXSqlCommand command = connection.CreateCommand();
                command.Connection = connection;
                command.Transaction = transaction;
                command.CommandType = CommandType.Text;
                // The count runs inside the same transaction as the deletes that follow.
                command.CommandText = "SELECT COUNT(*) FROM b_IBlock WHERE TypeId = @TypeId";
                command.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
                int iblockCount = 0;
                using (BXSqlDataReader reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        iblockCount = reader.GetInt32(0);
                    }
                }
                // When iblocks still use the type, the method throws with a localized message, and
                // the catch block rolls back before rethrowing, so nothing is deleted.
                if (iblockCount > 0)
                {
                    throw new Exception(BXIBlockModule.GetMessage("Type.ContainsIBlock"));
                }
                BXSqlCommand command2 = connection.CreateCommand();
                command2.Connection = connection;
                command2.Transaction = transaction;
                command2.CommandType = CommandType.Text;
                // The language rows are deleted before the type row, so no b_IBlockTypeLang row is
                // left pointing at a type id that no longer exists.
                command2.CommandText = "DELETE FROM b_IBlockTypeLang WHERE TypeId = @TypeId";
                command2.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
                command2.ExecuteNonQuery();
                BXSqlCommand command3 = connection.CreateCommand();
                command3.Connection = connection;
                command3.Transaction = transaction;
                command3.CommandType = CommandType.Text;
                command3.CommandText = "DELETE FROM b_IBlockType WHERE ID = @TypeId";
                command3.Parameters.Add(BXDatabaseHelper.CreateInputParam("@TypeId", SqlDbType.Int, typeId));
                command3.ExecuteNonQuery();
                transaction.Commit();
                return true;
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
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }
    }
}
