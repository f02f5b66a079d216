using System;
using System.Data;
using System.Data.SqlTypes;
using System.Collections.Generic;

using Nordenex.DataLayer;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Class for work with rating counters. Provides methods for persistence, communication with fields of the data source. 
	/// </summary>
    public class BXRatingCounter
        : BXEntity<BXRatingCounter, BXRatingCounterCollection, BXRatingCounter.Scheme>
    {
        private static readonly object creationLock = new object();

        public BXRatingCounter()
            : base()
        {
            // All three timestamps start at the same construction time.
            LastCalculated = LastModified = Created = DateTime.Now;
        }

        #region Identification

        /// <summary>
        /// Gets the base module identifier. 
        /// </summary>
        /// <value></value>
        public override string ModuleId
        {
            get
            {
                return "Main";
            }
        }

        /// <summary>
        /// Gets an intrinsic identifier of the entity.
        /// </summary>
        /// <value></value>
        public override string EntityId
        {
            get
            {
                return "RatingCounter";
            }
        }

        #endregion

        #region Entity members

        /// <summary>
        /// Verifies the entry before write data to the DB. 
        /// </summary>
        /// <returns></returns>
        protected override BXModifyStatus VerifyEntry()
        {
            // restore RatedItem info 
            SetValue("BoundEntityTypeId", RatedItem.TypeName);
            SetValue("BoundEntityId", RatedItem.Identity);
            SetValue("CustomPropertyEntityId", RatedItem.CustomPropertyEntityId);
            SetValue("BoundEntityHash", RatedItem.GetRatedItemHashCode());

            // and last modified date
            if (!IsNew)
            {
                LastModified = DateTime.Now;
            }

            return base.VerifyEntry();
        }

        /// <summary>
        /// Some additional updations after INSERT operation in the DB.
        /// </summary>
        /// <param name="con">Connection to the database</param>
        /// <param name="tran">Transaction.</param>
        protected override void CreateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
        {
            // Component entities made by Build on a new counter have no counter Id yet. The Id
            // becomes known only after the INSERT, so it is copied onto them here, before they are
            // saved.
            if (componentEntities != null && componentEntities.Count > 0)
            {
                foreach (BXRatingComponentEntity ce in componentEntities)
                {
                    ce.RatingCounterId = Id;
                }
            }

            SynchronizeComponentData(con, tran);
        }

        /// <summary>
        /// Some additional updations after UPDATE operation in the DB.
        /// </summary>
        /// <param name="con">Connection to the database</param>
        /// <param name="tran">Transaction.</param>
        protected override void UpdateAdditionalEntities(BXSqlConnection con, BXSqlTransaction tran)
        {
            SynchronizeComponentData(con, tran);
        }

        /// <summary>
        /// Deletes the entity in transaction.
        /// </summary>
        /// <param name="con">Connection to the database</param>
        /// <param name="tran">Transaction.</param>
        public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
        {
            // Component rows are removed before the counter row itself, inside the same
            // transaction.
            BXRatingComponentEntity.Delete(Id, con, tran);
            base.Delete(con, tran);
        }

        #endregion

        private void StoreCustomProperty(BXCustomPropertyCollection storage, string fieldName, double value)
        {
            if (storage == null)
            {
                throw new ArgumentNullException("storage");
            }

            if (string.IsNullOrEmpty(fieldName))
            {
                throw new ArgumentException("Is not defined.", "fieldName");
            }

            // The field lookup and field creation below require the item's custom-property entity.
            // The field name is also refused if it is empty.
            string customPropertyEntityId = RatedItem.CustomPropertyEntityId;
            if (string.IsNullOrEmpty(customPropertyEntityId))
            {
                throw new InvalidOperationException("Could not find CustomPropertyEntityId!");
            }

            string preparedFieldName = fieldName;
            int pos = -1;
            // Searches an upper-cased copy so the token matches in any letter case, but cuts the
            // unchanged string at the same position; 10 is the token's length. For example,
            // "Rating_#RatingId#_CurVal" with RatingId 7 becomes "Rating_7_CurVal". Every
            // occurrence is replaced, because the loop runs until none is left.
            while ((pos = preparedFieldName.ToUpperInvariant().IndexOf("#RATINGID#")) >= 0)
            {
                preparedFieldName = preparedFieldName.Substring(0, pos) + RatingId.ToString() + preparedFieldName.Substring(pos + 10);
            }
            
            // The name is matched against each field's CorrectedName only after the same
            // correction has been applied to it, so both sides compare in the same form.
            preparedFieldName = BXCustomField.CorrectName(preparedFieldName);

            BXCustomFieldCollection fields = BXCustomEntityManager.GetFields(customPropertyEntityId);
            int recordPos = fields.FindIndex(
                delegate(BXCustomField obj)
                {
                    return string.Equals(obj.CorrectedName, preparedFieldName, StringComparison.Ordinal);
                }
            );
            BXCustomField customField = null;
            if (recordPos >= 0)
            {
                customField = fields[recordPos];
                // An existing field of any other type is rejected, because the value is written as
                // a Float property.
                if (!string.Equals(customField.CustomTypeId, "Nordenex.System.Double", StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("CurValCustomField must be 'Nordenex.System.Double' type.");
                }
            }
            else
            {
                // A missing field is created immediately, outside any transaction of the caller.
                customField = new BXCustomField(customPropertyEntityId, preparedFieldName, "Nordenex.System.Double");
                customField.Create();
            }

            BXCustomProperty customProp = new BXCustomProperty(preparedFieldName, customField.Id, SqlDbType.Float, false, value);
            storage.Add(preparedFieldName, customProp);
        }

        /// <summary>
        /// Synchronizes custom fields of the Entity bound by the rating with the rating counter value.
        /// Can be called only when counter is attached to the Entity (via CustomProperty facility).
        /// </summary>
        public void SynchronizeEntityCustomProperies()
        {
            string customPropertyEntityId = RatedItem.CustomPropertyEntityId;
            if (string.IsNullOrEmpty(customPropertyEntityId))
            {
                throw new InvalidOperationException("Could not find CustomPropertyEntityId!");
            }
            // The item's identity must be present and parse as an Int32, because it is used as the
            // value row id when the entity is saved.
            if (string.IsNullOrEmpty(RatedItem.Identity))
            {
                throw new InvalidOperationException("Could not find CustomPropertyEntityId!");
            }

            int valueId;
            if (!RatedItem.TryGetIdentityAsInt32(out valueId))
            {
                throw new InvalidOperationException(
                    string.Format("Could not convert '{0}' to int CustomProperty ValueId.", RatedItem.Identity)
                );
            }

            BXCustomPropertyCollection storage = new BXCustomPropertyCollection(customPropertyEntityId, 0);

            // An empty field name in the counter's setup skips that value. If neither name is set,
            // an empty collection is saved.
            string curValCustomFieldNameLocal = CurValCustomFieldName;
            if (!string.IsNullOrEmpty(curValCustomFieldNameLocal))
            {
                StoreCustomProperty(storage, curValCustomFieldNameLocal, CurrentValue);
            }
            
            string prevValCustomFieldNameLocal = PrevValCustomFieldName;
            if (!string.IsNullOrEmpty(prevValCustomFieldNameLocal))
            {
                StoreCustomProperty(storage, prevValCustomFieldNameLocal, PreviousValue);
            }

            BXCustomEntityManager.SaveEntity(customPropertyEntityId, valueId, storage);
        }

        private void SynchronizeComponentData(BXSqlConnection con, BXSqlTransaction tran)
        {
            // Component data is written only once it has been loaded or built. A counter whose
            // components were never touched keeps its stored rows.
            if (componentEntities == null)
            {
                return;
            }

            bool useOwnConnTran = false;
            try
            {
                // With no connection passed in, this method opens its own connection and
                // transaction, and it commits, rolls back and closes only those. A caller-supplied
                // transaction is left for the caller to finish.
                if (con == null)
                {
                    // No current transaction;  start our own.
                    useOwnConnTran = true;

                    con = new BXSqlConnection();
                    con.Open();
                    tran = con.BeginTransaction();
                }

                // Set only by Build. Existing component rows for this counter are deleted first,
                // so that rows for components dropped from the rating's setup do not remain next
                // to the re-saved ones.
                if (aboutRebuildingOfComponents)
                {
                    using (BXSqlCommand cmd = new BXSqlCommand())
                    {
                        cmd.Connection = con;
                        if (tran != null)
                        {
                            cmd.Transaction = tran;
                        }

                        cmd.CommandText = "RatingCounterComponent_Delete";
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.AddParameter("@RatingCounterId", SqlDbType.Int, Id);

                        cmd.ExecuteNonQuery();
                    }
                }

                foreach (BXRatingComponentEntity ce in componentEntities)
                {
                    ce.Save(con, tran);
                }

                if (useOwnConnTran)
                {
                    tran.Commit();
                }

                aboutRebuildingOfComponents = false;
            }
            catch
            {
                if (useOwnConnTran && tran != null)
                {
                    tran.Rollback();
                }

                throw;
            }
            finally
            {
                if (useOwnConnTran && (con != null) && (con.State == ConnectionState.Open))
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Non-positive rating ids are ignored here, as in MarkForRebuild and Delete by rating.
        /// </summary>
        internal static void SynchronizeRating(int ratingId)
        {
            if (ratingId <= 0)
            {
                return;
            }

            using (BXSqlCommand com = new BXSqlCommand("RatingCounter_SynchronizeRating", CommandType.StoredProcedure))
            {
                com.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                com.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the rating and all his counters for rebuilding.        
        /// </summary>
        /// <param name="ratingId">Identifier of the rating.</param>
        public static void MarkForRebuild(int ratingId)
        {
            if (ratingId <= 0)
            {
                return;
            }

            using (BXSqlCommand com = new BXSqlCommand("RatingCounter_MarkForRebuild", CommandType.StoredProcedure))
            {
                com.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                com.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Marks the rating and all his counters for rebuilding (with trasaction).
        /// </summary>
        /// <param name="ratingId">Identifier of the rating.</param>
        /// <param name="ratedItemId">Identifier of the component (by Entity) which performs calculation (should not be null or empty string)</param>
        /// <param name="con">Connection to the database</param>
        /// <param name="tran">Transaction.</param>
        public static void MarkForRebuild(int ratingId, string ratedItemId, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (ratingId <= 0)
            {
                return;
            }

            using (BXSqlCommand com = new BXSqlCommand("RatingCounter_MarkForRebuild", CommandType.StoredProcedure).InTransaction(tran))
            {
                com.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                // A null item id is passed as DBNull.
                com.AddParameter("@BoundEntityId", SqlDbType.NVarChar, (object)ratedItemId ?? DBNull.Value);
                com.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes the counter by rating (with trasaction).
        /// </summary>
        /// <param name="ratingId">Identifier of the rating.</param>
        /// <param name="con">Connection to the database.</param>
        /// <param name="tran">Transaction.</param>
        public static void Delete(int ratingId, BXSqlConnection con, BXSqlTransaction tran)
        {
            if (ratingId <= 0)
            {
                return;
            }

            using (BXSqlCommand com = new BXSqlCommand("RatingCounter_Delete", CommandType.StoredProcedure).InTransaction(tran))
            {
                com.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                com.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks the counter presence.
        /// </summary>
        /// <param name="ratingId">Identifier of the rating.</param>
        /// <param name="ratedItem">RatedItem instance.</param>
        /// <param name="id">Identifier of the counter.</param>
        /// <returns></returns>
        public static bool CheckPresence(int ratingId, BXRatedItem ratedItem, out int id)
        {
            // The lookup uses the rating id and the item's hash. The Id of the matching counter,
            // if any, is returned through id, and the method reports true only when that Id is
            // positive.
            if (ratingId <= 0)
            {
                throw new ArgumentException("Is not defined", "ratingId");
            }
            if (ratedItem == null)
            {
                throw new ArgumentNullException("ratedItem");
            }

            using (BXSqlCommand com = new BXSqlCommand("RatingVoting_CheckPresence", CommandType.StoredProcedure))
            {
                com.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                com.AddParameter("@BoundEntityHash", SqlDbType.Int, ratedItem.GetRatedItemHashCode());

                id = (int)com.ExecuteScalar();
                return id > 0;
            }
        }

        /// <summary>
        /// Gets counter instance by rating, attached entity and entityId.
        /// </summary>
        /// <param name="ratedItem">RatedItem instance (thread-safety will be guaranteed).</param>
        /// <param name="ratingId">Identifier of the rating.</param>
        /// <returns>If rating not found - return null.</returns>
        public static BXRatingCounter GetByRatedItem(BXRatedItem ratedItem, int ratingId)
        {
            return GetByRatedItem(ratedItem, ratingId, null);
        }

        internal static BXRatingCounter GetByRatedItem(BXRatedItem ratedItem, int ratingId, params BXSchemeFieldBase[] selectList)
        {
            if (ratedItem == null)
            {
                throw new ArgumentNullException("ratedItem");
            }
            if (ratingId <= 0)
            {
                throw new ArgumentException("Is not defined", "ratingId");
            }

            BXSelect selectedFields = null;
            // A null or empty select list loads the default field set.
            if (selectList != null && selectList.Length > 0)
            {
                selectedFields = new BXSelect(BXSelectFieldPreparationMode.Normal);
                selectedFields.AddRange(selectList);
            }

            // At most one counter is fetched for the rating and item hash. Null is returned when
            // none exists.
            BXRatingCounterCollection found = GetList(
                new BXFilter(
                    new BXFilterItem(Fields.RatingId, BXSqlFilterOperators.Equal, ratingId), 
                    new BXFilterItem(Fields.BoundEntityHash, BXSqlFilterOperators.Equal, ratedItem.GetRatedItemHashCode())
                ), 
                null, 
                selectedFields, 
                new BXQueryParams(new BXPagingOptions(0, 1))
            );

            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// Creates the rating counter if counter is not found.
        /// </summary>
        /// <param name="ratingId">Identifier of the rating.</param>
        /// <param name="ratedItem">RatedItem instance (thread-safety will be guaranteed).</param>
        /// <returns>Creates new rating counter and returns identifier, NOT a BXRatingCounter instance.
        /// Thread-safely.</returns>
        public static int CreateIfNeed(int ratingId, BXRatedItem ratedItem)
        {
            if (ratingId <= 0)
            {
                throw new ArgumentException("Is not defined", "ratingId");
            }
            if (ratedItem == null)
            {
                throw new ArgumentNullException("ratedItem");
            }

            // The fast path returns an existing counter's Id without loading the rating.
            int counterId;
            if (CheckPresence(ratingId, ratedItem, out counterId))
            {
                return counterId;
            }

            BXFilter filter = new BXFilter(new BXFilterItem(BXRating.Fields.Id, BXSqlFilterOperators.Equal, ratingId));
            BXRatingCollection found = BXRating.GetList(filter, null, new BXSelect(BXSelectFieldPreparationMode.Normal,
                BXRating.Fields.Id,
                BXRating.Fields.BoundEntityTypeId,
                BXRating.Fields.CustomPropertyEntityId,
                BXRating.Fields.CurValCustomFieldName,
                BXRating.Fields.PrevValCustomFieldName,
                BXRating.Fields.CalculationMethod,
                BXRating.Fields.RefreshMethod
            ), new BXQueryParams(new BXPagingOptions(0, 1)));

            if (found.Count == 0)
            {
                throw new InvalidOperationException(
                    string.Format("Could not create BXRatingCounter. BXRating (ID ='{0}') is not found.", ratingId.ToString())
                );
            }

            BXRating rating = found[0];

            // The rating's bound type and the item's type name must match, ignoring case.
            // Otherwise the counter would be stored under a type that differs from its rating's.
            if (!string.Equals(rating.BoundEntityTypeId.ToUpperInvariant(), ratedItem.TypeName.ToUpperInvariant(), StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    string.Format(
                        "Contradiction of RatedItem and Rating. RatedItem TypeName is '{0}', but Rating BoundEntityTypeId is '{1}'.",
                        ratedItem.TypeName.ToString(), rating.BoundEntityTypeId.ToString()
                    )
                );
            }

            // A second presence check inside the lock keeps two threads in this process from both
            // creating a counter for the same rating and item. The lock is per process and the
            // check runs outside any transaction, so it does not cover other processes.
            lock (creationLock)
            {
                BXRatingCounter newCounter = new BXRatingCounter();

                newCounter.RatingId = rating.Id;
                // The new counter takes the type name and custom-property entity from the rating,
                // and only the identity from the caller's item.
                newCounter.RatedItem.TypeName = rating.BoundEntityTypeId;
                newCounter.RatedItem.Identity = ratedItem.Identity;
                newCounter.RatedItem.CustomPropertyEntityId = rating.CustomPropertyEntityId;

                newCounter.CurValCustomFieldName = rating.CurValCustomFieldName;
                newCounter.PrevValCustomFieldName = rating.PrevValCustomFieldName;

                newCounter.CalculationMethod = rating.CalculationMethod;
                newCounter.RefreshMethod = rating.RefreshMethod;

                // A new counter starts neither built nor calculated, so it must go through Build
                // before Calculate will accept it.
                newCounter.IsBuilt = false;
                newCounter.IsCalculated = false;

                // double-check after lock without transaction
                if (CheckPresence(ratingId, ratedItem, out counterId))
                {
                    return counterId;
                }

                newCounter.Create();

                return newCounter.Id;
            }
        }

        internal static int[] GetRequiredForCalculation(int ratingId, int maxCount, DateTime lockOutExpiried)
        {
            // A non-positive maxCount is raised to 1, so at least one id is requested.
            if (maxCount <= 0)
            {
                maxCount = 1;
            }

            List<int> ids = null;
            using (BXSqlCommand com = new BXSqlCommand("Rating_GetCountersToProcess", CommandType.StoredProcedure))
            {
                com.AddParameter("@RatingId", SqlDbType.Int, ratingId);
                com.AddParameter("@MaxCount", SqlDbType.Int, maxCount);
                com.AddParameter("@LockOutExpiried", SqlDbType.DateTime, lockOutExpiried);

                using (BXSqlDataReader reader = com.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        (ids ?? (ids = new List<int>())).Add(Convert.ToInt32(reader[0]));
                    }
                }
            }

            // An empty array is returned when no rows come back, never null.
            return (ids ?? new List<int>()).ToArray();
        }

        #region Scheme - Database scheme for rating counter

        public class Scheme
            : BXScheme<Scheme>
        {
            static Scheme()
            {
                SetTable("b_RatingCounter", "RC");

                AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
                AddField("RatingId", new BXTableField("RatingId", SqlDbType.Int, false));
                AddField("BoundEntityTypeId", new BXTableField("BoundEntityTypeId", SqlDbType.NVarChar, 256, false, string.Empty));
                AddField("BoundEntityId", new BXTableField("BoundEntityId", SqlDbType.NVarChar, 64, false, string.Empty));
                AddField("CustomPropertyEntityId", new BXTableField("CustomPropertyEntityId", SqlDbType.NVarChar, 64, false, string.Empty));
                AddField("BoundEntityHash", new BXTableField("BoundEntityHash", SqlDbType.Int, false, 0));

                AddField("CurValCustomFieldName", new BXTableField("CurValCustomFieldName", SqlDbType.NVarChar, 255, false, string.Empty));
                AddField("PrevValCustomFieldName", new BXTableField("PrevValCustomFieldName", SqlDbType.NVarChar, 255, false, string.Empty));

                AddField("CalculationMethod", new BXTableField("CalculationMethod", SqlDbType.TinyInt, false, (byte)1));
                AddField("RefreshMethod", new BXTableField("RefreshMethod", SqlDbType.TinyInt, false, (byte)1));

                AddField("CurrentValue", new BXTableField("CurrentValue", SqlDbType.Float, 53, false, 0.0));
                AddField("PreviousValue", new BXTableField("PreviousValue", SqlDbType.Float, 53, false, 0.0));

                AddField("Created", new BXTableField("Created", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
                AddField("LastModified", new BXTableField("LastModified", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));
                AddField("LastCalculated", new BXTableField("LastCalculated", SqlDbType.DateTime, false, DateTimeDefaultValueGenerator));

                AddField("IsCalculated", new BXTableField("IsCalculated", SqlDbType.Bit, false, false));
                AddField("IsBuilt", new BXTableField("IsBuilt", SqlDbType.Bit, false, false));

                AddField("IsLockedOut", new BXTableField("IsLockedOut", SqlDbType.Bit, false, false));
                AddField("LockOutStarted", new BXTableField("LockOutStarted", SqlDbType.DateTime, true));

                AddField("LastCalculationError", new BXTableField("LastCalculationError", SqlDbType.NVarChar, true));

                AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

                // Joins the counter's RatingId to the rating's ID under the "RCR" alias, which the
                // Rating property reads through.
                AddField("Rating", new BXSchemeField(
                    "Rating", typeof(BXRating), new BXSchemeFieldBase.BXAssignField(SelectField("RatingId"), "ID", "RCR", false)
                ));
            }

            public BXSchemeFieldBase Id { get { return GetField("Id"); } }
            public BXSchemeFieldBase RatingId { get { return GetField("RatingId"); } }
            public BXRating.Scheme Rating { get { return (BXRating.Scheme)(((BXSchemeField)GetField("Rating")).Scheme); } }
            public BXSchemeFieldBase BoundEntityTypeId { get { return GetField("BoundEntityTypeId"); } }
            public BXSchemeFieldBase BoundEntityId { get { return GetField("BoundEntityId"); } }
            public BXSchemeFieldBase BoundEntityHash { get { return GetField("BoundEntityHash"); } }
            public BXSchemeFieldBase CustomPropertyEntityId { get { return GetField("CustomPropertyEntityId"); } }

            public BXSchemeFieldBase CurValCustomFieldName { get { return GetField("CurValCustomFieldName"); } }
            public BXSchemeFieldBase PrevValCustomFieldName { get { return GetField("PrevValCustomFieldName"); } }

            public BXSchemeFieldBase CalculationMethod { get { return GetField("CalculationMethod"); } }
            public BXSchemeFieldBase RefreshMethod { get { return GetField("RefreshMethod"); } }
            
            public BXSchemeFieldBase CurrentValue { get { return GetField("CurrentValue"); } }
            public BXSchemeFieldBase PreviousValue { get { return GetField("PreviousValue"); } }
            
            public BXSchemeFieldBase Created { get { return GetField("Created"); } }
            public BXSchemeFieldBase LastModified { get { return GetField("LastModified"); } }
            public BXSchemeFieldBase LastCalculated { get { return GetField("LastCalculated"); } }
            
            public BXSchemeFieldBase IsCalculated { get { return GetField("IsCalculated"); } }
            public BXSchemeFieldBase IsBuilt { get { return GetField("IsBuilt"); } }

            public BXSchemeFieldBase IsLockedOut { get { return GetField("IsLockedOut"); } }
            public BXSchemeFieldBase LockOutStarted { get { return GetField("LockOutStarted"); } }

            public BXSchemeFieldBase LastCalculationError { get { return GetField("LastCalculationError"); } }

            public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
        }

        #endregion

        private BXRatedItem ratedItem;

        /// <summary>
        /// Gets RatedItem instance.
        /// </summary>
        /// <value>RatedItem instance.</value>
        public BXRatedItem RatedItem
        {
            get
            {
                // The item is built once from the stored columns and cached. Later changes to
                // those columns through SetValue do not refresh it, though VerifyEntry copies the
                // item back onto the columns when saving.
                return ratedItem ?? 
                    (ratedItem = new BXRatedItem((string)GetValue("BoundEntityTypeId"), (string)GetValue("BoundEntityId"), (string)GetValue("CustomPropertyEntityId")));
            }
        }

        #region Custom property

        /// <summary>
        /// Gets or sets name of the user field for storage CurrentValue value.
        /// </summary>
        /// <value>Field name. Default 'Rating_#RatingId#_CurVal' .</value>
        public string CurValCustomFieldName
        {
            // An unset name falls back to a template containing the #RatingId# token, which
            // StoreCustomProperty resolves. Assigning null stores an empty string instead, and an
            // empty name means no field is written.
            get { return GetValueOrDefault<string>("CurValCustomFieldName", "Rating_#RatingId#_CurVal"); }
            set { SetValue("CurValCustomFieldName", value ?? string.Empty); }
        }

        /// <summary>
        /// Gets or sets name of the user field for storage PreviousValue value.
        /// </summary>
        /// <value>Field name. Default 'Rating_#RatingId#_PrevVal' .</value>
        public string PrevValCustomFieldName
        {
            get { return GetValueOrDefault<string>("PrevValCustomFieldName", "Rating_#RatingId#_PrevVal"); }
            set { SetValue("PrevValCustomFieldName", value ?? string.Empty); }
        }

        #endregion

        #region Components

        private BXRatingComponentEntityCollection GetComponentEntities()
        {
            // Loaded lazily once per instance. Build clears and refills this same collection, so
            // the cache and the pending save share one list.
            if (componentEntities != null)
            {
                return componentEntities;
            }

            return (componentEntities = 
                BXRatingComponentEntity.GetList(new BXFilter(new BXFilterItem(BXRatingComponentEntity.Fields.RatingCounterId, BXSqlFilterOperators.Equal, Id)), null, null, null));
        }

        private BXRatingComponentEntityCollection componentEntities;
        private BXRatingComponent[] components;
        private bool aboutRebuildingOfComponents;

        /// <summary>
        /// Gets all rating components of the counter. 
        /// </summary>
        public BXRatingComponent[] Components
        {
            get
            {
                // The component objects are cached separately from the entity list, and Build
                // resets this cache to null so it is rebuilt from the new entities.
                if (components != null)
                {
                    return components;
                }

                BXRatingComponentEntityCollection ces = GetComponentEntities();
                components = new BXRatingComponent[ces.Count];
                for (int i = 0; i < ces.Count; i++)
                {
                    components[i] = ces[i].GetComponent();
                }

                return components;
            }
        }

        #endregion

        /// <summary>
        /// Gets or sets a value indicating whether this counter is calculated.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if calculated; otherwise, <c>false</c>.
        /// </value>
        public bool IsCalculated
        {
            get { return GetValueOrDefault<bool>("IsCalculated", false); }
            private set { SetValue("IsCalculated", value); }
        }

        /// <summary>
        /// Calculates counter by calling each component Calculate() method. 
        /// Calculates final weighed value depending on CalculationMethod.
        /// If value is successfuly calculated than updates persist date fields IsCalculated, LastCalculated, CurrentValue and PreviousValue.
        /// If calculation were crashed then sets IsCalculated to false and fill LastCalculationError.
        /// </summary>
        /// <param name="force">if set to <c>true</c> value should be recalculated anyway (even if has already been calculated).</param>
        public void Calculate(bool force)
        {
            // Calculation requires a built counter. Any error raised during the component
            // calculations is recorded on the counter rather than thrown.
            if (!IsBuilt)
            {
                throw new InvalidOperationException("The rating counter could not be calculated. Has not been built yet.");
            }

            double valueSum = 0.0;
            try
            {
                BXRatingComponentEntityCollection ces = GetComponentEntities();
                int componentsCount = ces.Count;
                if (componentsCount > 0)
                {
                    for (int i = 0; i < componentsCount; i++)
                    {
                        // Each component is calculated and read in entity order. A failure in any
                        // one of them aborts the whole sum.
                        BXRatingComponent component = ces[i].GetComponent();
                        component.Calculate(force);
                        valueSum += component.GetValue();
                    }
                    // With Avg the sum is divided by the number of component entities, so
                    // component values 2, 4 and 6 give 12 under Sum and 4 under Avg. The division
                    // only runs when the count is above zero, so it never divides by zero.
                    if (CalculationMethod == BXRatingCalculationMethod.Avg)
                    {
                        valueSum /= componentsCount;
                    }

                    // The old CurrentValue moves to PreviousValue before being overwritten. This
                    // shift happens on every successful run, with or without components, so
                    // PreviousValue always holds the value from the run before.
                    PreviousValue = CurrentValue;
                    CurrentValue = valueSum;
                }
                else
                {
                    // With no persisted components the counter still counts as calculated, and its
                    // value resets to 0.0.
                    PreviousValue = CurrentValue;
                    CurrentValue = 0.0;
                }

                IsCalculated = true;
                LastCalculationError = null;
                LastCalculated = DateTime.Now;
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Exception should be re-raised
            }
            catch (Exception ex)
            {
                IsCalculated = false;
                LastCalculationError = ex.Message;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is built.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if built; otherwise, <c>false</c>.
        /// </value>
        public bool IsBuilt
        {
            get { return GetValueOrDefault<bool>("IsBuilt", false); }
            private set { SetValue("IsBuilt", value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether counter is locked out (calculation crashed and should no longer run).
        /// </summary>
        /// <value>
        /// 	<c>true</c> if calculation is crashed and counter is locked out, <c>false</c> otherwise.
        /// </value>
        public bool IsLockedOut
        {
            get { return GetValueOrDefault<bool>("IsLockedOut", false); }
            set { SetValue("IsLockedOut", value); }
        }

        /// <summary>
        /// Gets or sets time value of the LockOutStarted field.
        /// </summary>
        /// <value>
        /// Date and time of the begin of the LockOut state.
        /// </value>
        public DateTime LockOutStarted
        {
            get { return this.GetValue<DateTime>("LockOutStarted"); }
            set { SetValue("LockOutStarted", value); }
        }

        /// <summary>
        /// Builds counter instance depending on definition of the Rating and saves to DB Components data.
        /// </summary>
        public void Build()
        {
            BXRating rating = Rating;
            if (rating == null)
            {
                throw new InvalidOperationException("The rating counter could not be build. Rating is not found.");
            }

            BXRatingComponentEntityCollection ces = GetComponentEntities();
            // The existing component list is emptied, and one entity is added per configured
            // component that needs persisted state. Components with no state to persist are left
            // out and do not count toward Avg.
            ces.Clear();
            components = null;
            foreach (BXRatingComponentConfig config in rating.ComponentConfigList)
            {
                BXRatingComponent rc = BXRatingManager.CreateRatingComponent(config.Type.FullName, RatingId, RatedItem);
                if (rc != null && rc.NeedToPersistState)
                {
                    rc.SetConfig(config);
                    BXRatingComponentEntity ce = new BXRatingComponentEntity(RatingId, RatedItem, rc);
                    // For a new counter the Id is assigned later, in CreateAdditionalEntities.
                    if (!IsNew)
                    {
                        ce.RatingCounterId = Id;
                    }
                    ces.Add(ce);
                }
            }

            // Rebuilding invalidates any earlier result, so IsCalculated is reset and the next
            // save also deletes the old component rows.
            IsBuilt = true;

            if (IsCalculated)
            {
                IsCalculated = false;
            }

            aboutRebuildingOfComponents = true;
        }

        /// <summary>
        /// Gets whole Rating instance.
        /// </summary>
        public BXRating Rating
        {
            get
            {
                return GetJoinedEntity<BXRating, BXRatingCollection, BXRating.Scheme>("Rating", "Rating", "RatingId");
            }
        }

        #region RatingId

        public int RatingId
        {
            get { return GetValueOrDefault<int>("RatingId", 0); }
            // Changing the rating id drops the cached joined Rating, so the next read loads the
            // matching rating.
            set
            {
                SetValue("RatingId", value);
                values.Remove("Rating");
            }
        }

        #endregion

        #region Id

        /// <summary>
        /// Gets or sets unique identifier of the entry.
        /// </summary>
        public int Id
        {
            get { return GetValueOrDefault<int>("Id", 0); }
            // Non-positive ids are stored as 0, the value used for an entity that has no id yet.
            set { SetValue("Id", value > 0 ? value : 0); }
        }

        /// <summary>
        /// Gets or sets current value (calculated after CalculationMethod performed). 
        /// </summary>
        /// <value>Current value. Default value 0.0.</value>
        public double CurrentValue
        {
            get { return GetValueOrDefault<double>("CurrentValue", 0.0); }
            private set { SetValue("CurrentValue", value); }
        }

        /// <summary>
        /// Gets or sets previous value. 
        /// </summary>
        /// <value>Previous value. Default value 0.0.</value>
        public double PreviousValue
        {
            get { return GetValueOrDefault<double>("PreviousValue", 0.0); }
            private set { SetValue("PreviousValue", value); }
        }

        /// <summary>
        /// Gets or sets the method which combines the component values into the counter value. 
        /// </summary>
        /// <value>Method definition. Default BXRatingCalculationMethod.Sum.</value>
        public BXRatingCalculationMethod CalculationMethod
        {
            get { return GetValueOfEnumOrDefault<BXRatingCalculationMethod>("CalculationMethod", BXRatingCalculationMethod.Sum, false); }
            set { SetValue("CalculationMethod", value); }
        }

        /// <summary>
        /// Gets or sets the bit-flags-based value which defines behavior of the refreshing counter when entiy is updated. 
        /// </summary>
        /// <value>Method definition. Default BXRatingRefreshMethod.Instant.</value>
        public BXRatingRefreshMethod RefreshMethod
        {
            get { return GetValueOfEnumOrDefault<BXRatingRefreshMethod>("RefreshMethod", BXRatingRefreshMethod.Instant, false); }
            set { SetValue("RefreshMethod", value); }
        }

        /// <summary>
        /// Gets or sets date and time of counter created.
        /// </summary>
        /// <value>The date and time of counter created.</value>
        public DateTime Created
        {
            get { return GetValue<DateTime>("Created"); }
            set { SetValue("Created", value); }
        }

        /// <summary>
        /// Gets or sets date and time of counter last modified.
        /// </summary>
        /// <value>The date and time of counter last modification.</value>
        public DateTime LastModified
        {
            get { return GetValue<DateTime>("LastModified"); }
            set { SetValue("LastModified", value); }
        }

        /// <summary>
        /// Gets or sets date and time of counter's value last calculation.
        /// </summary>
        /// <value>The date and time of counter's value last calculation.</value>
        public DateTime LastCalculated
        {
            get { return GetValue<DateTime>("LastCalculated"); }
            set { SetValue("LastCalculated", value); }
        }

        /// <summary>
        /// Gets or sets error message which was obtained during last calculation.
        /// </summary>
        /// <value>Error message '' or null.</value>
        public string LastCalculationError
        {
            get { return GetValueOrDefault<string>("LastCalculationError", string.Empty); }
            set { SetValue("LastCalculationError", value); }
        }

        /// <summary>
        /// Gets or sets the external ID string of the item (often it's GUID).
        /// </summary>
        /// <value>External ID. Default '' (empty string).</value>
        public string XmlId
        {
            get { return GetValueOrDefault<string>("XmlId", string.Empty); }
            set { SetValue("XmlId", value); }
        }

        #endregion
    }
}
