/*
 * Entity base whose records can only be inserted or deleted in bulk by filter. IsNew stays true,
 * and single-record Update, Delete and GetByIdInternal throw NotSupportedException. Create builds
 * a parameterised INSERT from the scheme's table fields that hold values, after dropping the
 * identity value. It runs inside the caller's connection and transaction or a pair it opens
 * itself. Before-action, action and after-action commands are sent around verification and the
 * insert, in that order. DeleteInternal builds a DELETE from the filter's FROM and WHERE text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.DataLayer
{
    public abstract class BXLinkedEntity<EntityType, EntityCollectionType, EntryScheme> :
        BXEntity<EntityType, EntityCollectionType, EntryScheme>
        where EntityType : BXLinkedEntity<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntityCollectionType : BXEntityCollection<EntityType, EntityCollectionType, EntryScheme>, new()
        where EntryScheme : BXScheme<EntryScheme>, new()
    {
        /// <summary>
        /// Always returns true;
        /// </summary>
        public override bool IsNew { get { return true; } }

        /// <summary>
        /// Creates entity.
        /// </summary>
        public BXLinkedEntity() : base () { }
        public BXLinkedEntity(BXTextEncoder textEncoder) : base(textEncoder) { }

     

        public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
        {
            // Connection and transaction must come together: with both null Create opens its own,
            // and with only one supplied it throws ArgumentException.
            if ((conn == null && trans != null) || (conn != null && trans == null))
                throw new ArgumentException(BXLoc.GetModuleMessage("main", "Entity.Exception.DbConnectionAndTransactionShouldBeSuppliedBothOrNotSuppliedBoth"));

            // The isNew field stays true until ExecuteNonQuery returns, so a failed insert leaves
            // it set.
            isNew = true;

            // Removing identity column
            foreach (KeyValuePair<string, BXSchemeFieldBase> current in Fields)
            {
                BXTableField field = current.Value as BXTableField;
                if (field != null && field.IsIdentity)
                {
                    values.Remove(current.Key);
                    break;
                }
            }

            SendOnBeforeActionCommand("Create");


            // Verification runs after the before-action command and throws on failure. The action
            // command and the insert therefore happen only for an entry that passes.
            BXModifyStatus status = VerifyEntry();
            status.TryThrowException();

            SendOnActionCommand("Create");

            StringBuilder fieldsData = new StringBuilder();
            StringBuilder valuesData = new StringBuilder();
            List<System.Data.SqlClient.SqlParameter> parameters = new List<System.Data.SqlClient.SqlParameter>();

            foreach (KeyValuePair<string, BXSchemeFieldBase> current in Fields)
            {
                BXTableField field = current.Value as BXTableField;

                // Only fields backed by a table column and present in values are inserted; fields
                // never assigned are left out of the statement.
                if (current.Value.IsTableField && field != null && values.ContainsKey(current.Key))
                {
                    if (fieldsData.Length > 0)
                    {
                        fieldsData.Append(", ");
                        valuesData.Append(", ");
                    }

                    // Take two fields, say Name and Sort with parameter names pName and pSort: the
                    // lists become "Name, Sort" and "@pName, @pSort".
                    fieldsData.Append(field.Name);
                    valuesData.Append("@");
                    valuesData.Append(field.ParameterName);

                    System.Data.SqlClient.SqlParameter parameter = new System.Data.SqlClient.SqlParameter(
                        string.Format("@{0}", field.ParameterName), field.Type);

                    // ADO.NET needs DBNull.Value to send SQL NULL, so a null value is translated
                    // here.
                    if (values[current.Key] == null)
                    {
                        parameter.IsNullable = true;
                        parameter.Value = DBNull.Value;
                    }
                    else
                    {
                        parameter.Value = values[current.Key];
                    }
                    parameters.Add(parameter);
                }
            }

            bool isLocalTransaction = false;
            try
            {
                // With no caller pair, a connection and transaction are opened here, then
                // committed or rolled back and closed here. A caller's pair is neither committed
                // nor closed.
                if (conn == null || trans == null)
                {
                    isLocalTransaction = true;
                    conn = new BXSqlConnection();
                    conn.Open();
                    trans = conn.BeginTransaction();
                }

                BXSqlCommand myCommand = conn.CreateCommand();
                myCommand.Connection = conn;
                myCommand.Transaction = trans;

                myCommand.CommandType = System.Data.CommandType.Text;
                myCommand.CommandText = string.Format("INSERT INTO {0}({1}) VALUES({2})",
                    Fields.FieldsTable, fieldsData.ToString(),
                    valuesData.ToString());

                myCommand.Parameters.AddRange(parameters.ToArray());

                myCommand.ExecuteNonQuery();

                isNew = false;

                if (isLocalTransaction) trans.Commit();
            }
            catch
            {
                // Rollback errors are swallowed so the original exception is the one rethrown.
                try
                {
                    if (isLocalTransaction)
                        trans.Rollback();
                }
                catch { }

                throw;
            }
            finally
            {
                if (isLocalTransaction && conn != null)
                {
                    conn.Close();
                    conn = null;
                }
            }

            // Sent only when the insert did not throw.
            SendOnAfterActionCommand("Create");

        }

        /// <summary>
        /// Update and Delete of a single entity always throw, with a localized message naming the
        /// method.
        /// </summary>
        public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
        {
            throw new NotSupportedException(string.Format(BXLoc.GetModuleMessage("main", "Entity.Exception.FormatMethodIsNotSupporded"), "Update()"));
        }

        public override void Delete(BXSqlConnection conn, BXSqlTransaction trans)
        {
            throw new NotSupportedException(string.Format(BXLoc.GetModuleMessage("main", "Entity.Exception.FormatMethodIsNotSupporded"), "Delete()"));
        }

        protected override sealed void DeleteInternal(BXFilter filter)
        {
            DeleteInternal(filter, null, null);
        }

        /// <summary>
        /// Builds "DELETE table" followed by the FROM text from PrepareFromForGetList. When the
        /// filter has an entry under the empty key, its WHERE text is added. Parameters come from
        /// the same filter, and the command gets tran, which is null when called through the
        /// one-argument overload.
        /// </summary>
        protected override sealed void DeleteInternal(BXFilter filter, BXSqlConnection con, BXSqlTransaction tran)
        {
            EntryScheme fields = Fields;
            StringBuilder commandText = new StringBuilder();
            commandText.AppendLine(string.Format("DELETE {0}", fields.FieldsTable));
            commandText.Append(PrepareFromForGetList(string.Empty, Fields, filter, null, null));
            if (filter != null && filter.FilterString.ContainsKey(string.Empty))
                commandText.AppendLine(string.Format("WHERE {0}", filter.FilterString[string.Empty]));
            System.Data.SqlClient.SqlParameter[] parameters = PrepareParametersForGetList(filter, null, null);
            ExecuteSqlNonQuery(commandText.ToString(), parameters, tran);
        }

        /// <summary>
        /// Lookup by id always throws, so entities of this kind cannot be loaded by key.
        /// </summary>
        protected override EntityType GetByIdInternal(object id, Services.Text.IBXTextEncoder textEncoder)
        {
            throw new NotSupportedException(string.Format(BXLoc.GetModuleMessage("main", "Entity.Exception.FormatMethodIsNotSupporded"), "GetByIdInternal()"));
        }

        #region Not supported Members

        /// <summary>
        /// Not supported. Always throws an exception.
        /// </summary>
        public override string ModuleId
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Not supported. Always throws an exception.
        /// </summary>
        public override string EntityId
        {
            get { throw new Exception("The method or operation is not implemented."); }
        }

        /// <summary>
        /// Not supported. Always returns null.
        /// </summary>
        protected override string CustomFieldsKey
        {
            get { return null; }
        }

        #endregion 
    }
}
