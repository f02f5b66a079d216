#region Imports

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Xml;

#endregion

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Represents a rating.
	/// </summary>
	public partial class BXRating
		: BXEntity<BXRating, BXRatingCollection, BXRating.Scheme>
	{
		private static readonly object calculationLock = new object();
		private List<BXRatingComponentConfig> componentConfigLst = null; // for dynamic xml internalization
		private ReadOnlyCollection<BXRatingComponentConfig> componentConfigLstRO = null;

		#region Constructor

		/// <summary>
		/// Initializes a new <see cref="BXRating"/>.
		/// </summary>
		public BXRating()
		{
			// All four timestamps start at the same construction time, so a new rating has no gap
			// between them.
			LastCalculationStarted = LastCalculated = LastModified = Created = DateTime.Now;
		}

		#endregion

		#region Overridden BXEntity members

		/// <summary>
		/// Gets a module identifier that uniquely identifies the entity.
		/// </summary>
		/// <value>A module identifier.</value>
		public override string ModuleId
		{
			get
			{
				return "Main";
			}
		}

		/// <summary>
		/// Gets an entity identifier that uniquely identifies the entity within the current module.
		/// </summary>
		/// <value>An entity identifier.</value>
		public override string EntityId
		{
			get
			{
				return "Rating";
			}
		}

		/// <summary>
		/// Verifies the instance fields to guarantee their validity.
		/// </summary>
		/// <returns>If the method returns <see cref="BXModifyStatus.OK"/>, then the operation may continue, otherwise, it shouldn't.</returns>
		protected override BXModifyStatus VerifyEntry()
		{
			string type = GetValueOrDefault<string>("BoundEntityTypeId", string.Empty);
			if (type.Length > 0)
			{
				// The setter also upper-cases, but the value may have been set by another path, so
				// it is normalized again before saving.
				SetValue("BoundEntityTypeId", type = type.ToUpperInvariant()); // force to store in upper case to make value comparable
			}
			// The hash is taken after the upper-casing, so the same type id in any letter case
			// gets the same stored hash. An empty id hashes the empty string.
			SetValue("BoundEntityTypeHash", type.GetHashCode());

			// component config XML
			if (this.componentConfigLst != null)
			{
				if (this.componentConfigLst.Count == 0)
				{
					SetValue("ComponentConfigXml", string.Empty);
				}
				else
				{
					BXXmlExternalizationContext xectx = new BXXmlExternalizationContext();
					StringBuilder sb = new StringBuilder();
					using (StringWriter sw = new StringWriter(sb))
					{
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.CloseOutput = false;
						// Several configs are written side by side with no single root element,
						// which document conformance would reject.
						settings.ConformanceLevel = ConformanceLevel.Fragment; // or documents starting with a nested document could not be saved
						settings.OmitXmlDeclaration = true;
						settings.Indent = false;
						using (XmlWriter writer = XmlWriter.Create(sw, settings))
						{
							foreach (BXRatingComponentConfig config in this.componentConfigLst)
							{
								config.SaveToXml(writer, xectx);
							}
						}
					}
					SetValue("ComponentConfigXml", sb.ToString());
				}
			}

			// capture the previous values if the entity is not new
			if (!IsNew)
			{
				SetValue("LastModified", DateTime.Now);
				BXFilter filter = new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, Id));
				BXRatingCollection coll = GetList(
					filter, null,
					new BXSelect(BXSelectFieldPreparationMode.Normal,
					Fields.Id,
					Fields.Active,
					Fields.CurValCustomFieldName,
					Fields.PrevValCustomFieldName,
					Fields.ComponentConfigXml),
					null);
				if (coll.Count > 0)
				{
					// A separate key keeps the old row apart from the fields about to be written.
					SetValue("_PREVIOUS", coll[0]); // store these values in a way that we don't mix it up with data from DB
				}
			}

			return base.VerifyEntry();
		}

		/// <summary>
		/// Called after creation into the database has been successful.
		/// May be overridden in the derived classes to implement the specific behavior.
		/// This should not rise any exception, because otherwise the database can become inconsistent.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			List<string> ccTypeNameList = null;
			// An inactive rating or one with no components has nothing to engage, so no background
			// work starts.
			if (!Active || (ccTypeNameList = BuildComponentConfigTypeNameList()).Count == 0)
			{
				return;
			}
			BXRatingSynchronizer.Start(new BXRatingSynchronizerSettings(
				Id,
				BXRatingSynchronizerMode.EngageComponets
				| BXRatingSynchronizerMode.CalculateComponents
				| BXRatingSynchronizerMode.CalculateRating,
				null,
				ccTypeNameList.ToArray(),
				ccTypeNameList.ToArray()));
		}

		/// <summary>
		/// Called after updating in the database has been successful.
		/// May be overridden in the derived classes to implement the specific behavior.
		/// This should not rise any exception, because otherwise the database can become inconsistent.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			// synchronize in any case
			BXRatingCounter.SynchronizeRating(Id);

			// determine what to do
			BXRatingSynchronizerSettings syncSettings = null;
			// VerifyEntry stores the database state under "_PREVIOUS" before the update, so
			// comparing against it shows what this update changed.
			BXRating prev = GetValueOrDefault<BXRating>("_PREVIOUS", null); // get with a value that VerifyEntry placed into
			if (prev == null)
			{
				// Without the stored previous state nothing can be compared, so no resync starts;
				// SynchronizeRating above has already run.
				return; // it should not happen
			}

			// analyze Active
			if (!Active && !prev.Active)
			{
				return;
			}
			// Becoming active engages and calculates all current components, the same as a new
			// rating.
			if (Active && !prev.Active)
			{
				List<string> ccTypeNameList = BuildComponentConfigTypeNameList();
				syncSettings = new BXRatingSynchronizerSettings(
					Id,
					BXRatingSynchronizerMode.EngageComponets
					| BXRatingSynchronizerMode.CalculateComponents
					| BXRatingSynchronizerMode.CalculateRating,
					null,
					ccTypeNameList.ToArray(),
					ccTypeNameList.ToArray());
			}
			if (!Active && prev.Active)
			{
				// Becoming inactive disengages the components the rating had before, taken from
				// the previous state, since the current list may differ.
				List<string> ccTypeNameList = prev.BuildComponentConfigTypeNameList();
				syncSettings = new BXRatingSynchronizerSettings(
					Id,
					BXRatingSynchronizerMode.DisengageComponents,
					ccTypeNameList.ToArray(),
					null,
					null);
			}

			// analyze changes in component configs and custom fields
			if (Active && prev.Active)
			{
				List<string> ccTypeNameList1 = prev.BuildComponentConfigTypeNameList();
				List<string> ccTypeNameList2 = BuildComponentConfigTypeNameList();
				// The index advances only when the current name is kept; after a pair is removed
				// the same index now holds the next name, so it must not advance.
				for (int i = 0; i < ccTypeNameList2.Count; )
				{
					string type2 = ccTypeNameList2[i];
					int j = ccTypeNameList1.FindIndex(
						delegate(string s)
						{
							return String.Equals(s, type2, StringComparison.OrdinalIgnoreCase);
						});
					if (j < 0)
					{
						i++;
						continue;
					}
					BXRatingComponentConfig config1 = prev.GetComponentConfig(type2); // performance note: we could use results of building the list
					BXRatingComponentConfig config2 = GetComponentConfig(type2);
					// A config present in both lists but not equal stays in both, so it is
					// disengaged and then engaged again with the new settings.
					if (config1 == null || config2 == null || !config1.Equals(config2))
					{
						i++;
						continue;
					}
					// items have typed nonempty names, config objects are equal
					ccTypeNameList1.RemoveAt(j);
					ccTypeNameList2.RemoveAt(i);
				}
				// Component changes take priority; a custom field name change alone only
				// recalculates the rating, since a full component resync already recalculates it.
				if (ccTypeNameList2.Count > 0 || ccTypeNameList1.Count > 0)
				{
					syncSettings = new BXRatingSynchronizerSettings(
						Id,
						BXRatingSynchronizerMode.DisengageComponents
						| BXRatingSynchronizerMode.EngageComponets
						| BXRatingSynchronizerMode.CalculateComponents
						| BXRatingSynchronizerMode.CalculateRating,
						ccTypeNameList1.ToArray(),
						ccTypeNameList2.ToArray(),
						ccTypeNameList2.ToArray());
				}
				else if (!String.Equals(CurValCustomFieldName, prev.CurValCustomFieldName, StringComparison.InvariantCultureIgnoreCase)
					|| !String.Equals(PrevValCustomFieldName, prev.PrevValCustomFieldName, StringComparison.InvariantCultureIgnoreCase))
				{
					syncSettings = new BXRatingSynchronizerSettings(Id, BXRatingSynchronizerMode.CalculateRating);
				}
			}
			if (syncSettings != null)
			{
				// Cached counts are marked for rebuild before the synchronizer starts, so the
				// recalculation does not read stale values.
				BXRatingCounter.MarkForRebuild(Id);
				BXRatingSynchronizer.Start(syncSettings);
			}
		}

		/// <summary>
		/// Removes the entity from the database.
		/// </summary>
		/// <param name="con">A connection, in the context of which a <see cref="BXSqlCommand"/> should be executed.</param>
		/// <param name="tran">A transaction, in the context of which a <see cref="BXSqlCommand"/> should be executed.</param>
		/// <exception cref="ArgumentException"><paramref name="con"/> is specified and <paramref name="tran"/> is not specified or they both are specified but <paramref name="tran"/> is not associated with <paramref name="con"/>.</exception>
		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			// Associations go first, in the same connection and transaction, so no link rows are
			// left pointing at a deleted rating.
			BXRatingCounter.Delete(Id, con, tran); // first delete all associations
			base.Delete(con, tran); // after that delete the rating itself
		}

		/// <summary>
		/// Called after deletion from the database has been successful.
		/// May be overridden in the derived classes to implement the specific behavior.
		/// This should not rise any exception, because otherwise the database can become inconsistent.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			// analyze whether the service actually uses the rating
			if (!Active || InnerComponentConfigList.Count == 0)
			{
				return;
			}

			List<string> ccTypeNameList = BuildComponentConfigTypeNameList();
			BXRatingSynchronizer.Start(new BXRatingSynchronizerSettings(
				Id,
				BXRatingSynchronizerMode.DisengageComponents,
				ccTypeNameList.ToArray(),
				null,
				null));
		}

		#endregion

		#region Fields

		/// <summary>
		/// Gets and sets a rating identifier.
		/// </summary>
		/// <value>A rating identifier, <c>0</c> if not specified.</value>
		public int Id
		{
			get
			{
				return GetValueOrDefault<int>("Id", 0);
			}
			set
			{
				// Zero or negative ids are stored as 0, which means no id.
				SetValue("Id", value > 0 ? value : 0);
			}
		}

		/// <summary>
		/// Gets and sets whether a rating is active and should be processed.
		/// </summary>
		/// <value><c>true</c> if the rating is active; otherwise, <c>false</c>.</value>
		public bool Active
		{
			get
			{
				return GetValueOrDefault<bool>("Active", true);
			}
			set
			{
				SetValue("Active", value);
			}
		}

		/// <summary>
		/// Gets and sets a human-friendly name (title) of a rating.
		/// </summary>
		/// <value>A name (title).</value>
		public string Name
		{
			get
			{
				// The name is encoded on read; the setter stores the raw value.
				return TextEncoder.Encode(GetValueOrDefault<string>("Name", string.Empty));
			}
			set
			{
				SetValue("Name", value);
			}
		}

		/// <summary>
		/// Gets and sets a bound entity type identifier.
		/// </summary>
		/// <value>A bound entity type identifier.</value>
		public string BoundEntityTypeId
		{
			get
			{
				return GetValueOrDefault<string>("BoundEntityTypeId", string.Empty);
			}
			set
			{
				// Stored upper-cased so comparisons and the type hash ignore letter case.
				SetValue("BoundEntityTypeId", !string.IsNullOrEmpty(value) ? value.ToUpperInvariant() : string.Empty); // store in upper case to make value comparable
			}
		}

		/// <summary>
		/// Gets and sets a custom property (field) entity identifier.
		/// </summary>
		/// <value>A custom property (field) entity identifier.</value>
		public string CustomPropertyEntityId
		{
			get
			{
				return GetValueOrDefault<string>("CustomPropertyEntityId", string.Empty);
			}
			set
			{
				SetValue("CustomPropertyEntityId", value ?? string.Empty);
			}
		}

		/// <summary>
		/// Gets and sets a name of a custom field to store the current value of the rating, may include '#RATINGID#' as a replacement to the current rating ID.
		/// </summary>
		/// <value>A name of a custom field to store the current value of the rating.</value>
		public string CurValCustomFieldName
		{
			get
			{
				return GetValueOrDefault<string>("CurValCustomFieldName", string.Empty);
			}
			set
			{
				SetValue("CurValCustomFieldName", value ?? string.Empty);
			}
		}

		/// <summary>
		/// Gets and sets a name of a custom field to store the previous value of the rating, may include '#RATINGID#' as a replacement to the current rating ID.
		/// </summary>
		/// <value>A name of a custom field to store the previous value of the rating.</value>
		public string PrevValCustomFieldName
		{
			get
			{
				return GetValueOrDefault<string>("PrevValCustomFieldName", string.Empty);
			}
			set
			{
				SetValue("PrevValCustomFieldName", value ?? string.Empty);
			}
		}

		/// <summary>
		/// Gets and sets a calculation method.
		/// </summary>
		/// <value>A <see cref="BXRatingCalculationMethod"/> value.</value>
		public BXRatingCalculationMethod CalculationMethod
		{
			get
			{
				return GetValueOfEnumOrDefault<BXRatingCalculationMethod>("CalculationMethod", BXRatingCalculationMethod.Sum, false);
			}
			set
			{
				SetValue("CalculationMethod", value);
			}
		}

		/// <summary>
		/// Gets and sets a refresh method.
		/// </summary>
		/// <value>A <see cref="BXRatingRefreshMethod"/> value.</value>
		public BXRatingRefreshMethod RefreshMethod
		{
			get
			{
				return GetValueOfEnumOrDefault<BXRatingRefreshMethod>("RefreshMethod", BXRatingRefreshMethod.Instant, false);
			}
			set
			{
				SetValue("RefreshMethod", value);
			}
		}

		/// <summary>
		/// Gets a collection of the directly associated rating component configs.
		/// This can be used for modification operations with the lowest overhead.
		/// Never takes into account entities being inserted, updated or deleted at the moment.
		/// </summary>
		protected List<BXRatingComponentConfig> InnerComponentConfigList
		{
			get
			{
				if (this.componentConfigLst != null)
				{
					return this.componentConfigLst;
				}

				// The list is built once and cached; later edits change this list, and VerifyEntry
				// writes it back as XML.
				this.componentConfigLst = new List<BXRatingComponentConfig>();
				string s = GetValueOrDefault<string>("ComponentConfigXml", string.Empty);
				if (!string.IsNullOrEmpty(s))
				{
					// perform dynamic internalization
					BXXmlExternalizationContext xectx = new BXXmlExternalizationContext();

					// parse XML
					using (StringReader sr = new StringReader(s))
					{
						XmlReaderSettings settings = new XmlReaderSettings();
						settings.CloseInput = false;
						settings.ConformanceLevel = ConformanceLevel.Fragment;
						settings.IgnoreComments = true;
						settings.IgnoreWhitespace = true;
						settings.ValidationType = ValidationType.None;
						settings.ValidationFlags = XmlSchemaValidationFlags.None;
						using (XmlReader reader = XmlReader.Create(sr, settings))
						{
							while (reader.Read())
							{
								BXRatingComponentConfig config = null;
								if (reader.NodeType == XmlNodeType.Element)
								{
									// Elements whose tag name gives no config type are skipped, so
									// unknown configs are dropped on the next save.
									if ((config = BXRatingManager.CreateRatingComponentConfigByXmlTagName(reader.Name)) != null)
									{
										config.ReadFromXml(reader, xectx);
										this.componentConfigLst.Add(config);
									}
								}
							}
						}
					}
				}
				return this.componentConfigLst;
			}
		}

		internal List<string> BuildComponentConfigTypeNameList()
		{
			List<string> nameList = new List<string>();
			foreach (BXRatingComponentConfig config in InnerComponentConfigList)
			{
				// Names are full type names; lookups compare them ignoring case.
				nameList.Add(config.Type.FullName);
			}
			return nameList;
		}

		/// <summary>
		/// Gets a collection of directly associated rating component configs.
		/// </summary>
		public IList<BXRatingComponentConfig> ComponentConfigList
		{
			get
			{
				// The read-only wrapper is cached and is reset to null by every method that
				// changes the list.
				return this.componentConfigLstRO ?? (this.componentConfigLstRO = new ReadOnlyCollection<BXRatingComponentConfig>(InnerComponentConfigList));
			}
		}

		/// <summary>
		/// Returns the directly associated rating component config for a component of a specified type.
		/// </summary>
		/// <param name="typeName">A component type name to search a configuration for.</param>
		/// <returns>If found, a direct rating component configurations, otherwise, <c>null</c>.</returns>
		public BXRatingComponentConfig GetComponentConfig(string typeName)
		{
			if ((String.IsNullOrEmpty(typeName))
				|| InnerComponentConfigList.Count == 0)
			{
				return null;
			}

			int index = InnerComponentConfigList.FindIndex(
				delegate(BXRatingComponentConfig item)
				{
					return String.Equals(typeName, item.Type.FullName, StringComparison.OrdinalIgnoreCase);
				});
			if (index < 0)
			{
				return null;
			}
			return InnerComponentConfigList[index];
		}

		/// <summary>
		/// Clears the list and adds the specified items to it.
		/// </summary>
		/// <param name="source">Items to add.</param>
		public void SetComponentConfigList(IEnumerable<BXRatingComponentConfig> source)
		{
			InnerComponentConfigList.Clear();
			// The cached read-only wrapper is dropped along with the old items.
			this.componentConfigLstRO = null;

			if (source == null)
			{
				return;
			}
			foreach (BXRatingComponentConfig config in source)
			{
				InnerComponentConfigList.Add(config);
			}
		}

		/// <summary>
		/// Adds a rating component config to the list.
		/// Multiple component config objects of the same type is not allowed, after addition items should be checked for uniqueness manually.
		/// </summary>
		/// <param name="config">An item to add.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="config"/> is <c>null</c>.</exception>
		public void AddComponentConfig(BXRatingComponentConfig config)
		{
			// verify parameters
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}

			InnerComponentConfigList.Add(config);
			this.componentConfigLstRO = null;
		}

		/// <summary>
		/// Removes a rating component config from the list.
		/// </summary>
		/// <param name="config">An item to remove.</param>
		public void RemoveComponentConfig(BXRatingComponentConfig config)
		{
			if (config == null)
			{
				throw new ArgumentNullException("config");
			}

			InnerComponentConfigList.Remove(config);
			this.componentConfigLstRO = null;
		}

		/// <summary>
		/// Removes all rating component configs from the list.
		/// </summary>
		public void ClearComponetConfigs()
		{
			InnerComponentConfigList.Clear();
			this.componentConfigLstRO = null;
		}

		/// <summary>
		/// Gets a date and time when the rating has been created.
		/// </summary>
		/// <value>A date and time of the rating creation.</value>
		public DateTime Created
		{
			get
			{
				return GetValue<DateTime>("Created");
			}
			private set
			{
				SetValue("Created", value);
			}
		}

		/// <summary>
		/// Gets a date and time when the rating was last modified.
		/// </summary>
		/// <value>A date and time of the last rating modification.</value>
		public DateTime LastModified
		{
			get
			{
				return GetValue<DateTime>("LastModified");
			}
			private set
			{
				SetValue("LastModified", value);
			}
		}

		/// <summary>
		/// Gets a date and time when the last rating calculation was started.
		/// </summary>
		/// <value>A date and time of the last rating calculation start.</value>
		public DateTime LastCalculationStarted
		{
			get
			{
				return GetValue<DateTime>("LastCalculationStarted");
			}
			private set
			{
				SetValue("LastCalculationStarted", value);
			}
		}

		/// <summary>
		/// Gets a date and time when the last rating calculation has been finished, successfully or not.
		/// </summary>
		/// <value>A date and time of the last rating calculation.</value>
		public DateTime LastCalculated
		{
			get
			{
				return GetValue<DateTime>("LastCalculated");
			}
			private set
			{
				SetValue("LastCalculated", value);
			}
		}

		/// <summary>
		/// Gets whether the rating is under calculation.
		/// </summary>
		/// <value><c>true</c> if the rating is under calculation; otherwise, <c>false</c>.</value>
		public bool IsUnderCalculation
		{
			get
			{
				return GetValueOrDefault<bool>("IsUnderCalculation", false);
			}
			private set
			{
				SetValue("IsUnderCalculation", value);
			}
		}

		/// <summary>
		/// Gets and sets the XML identifier of the rating. 
		/// </summary>
		/// <value>The XML identifier of the rating.</value>
		public string XmlId
		{
			get
			{
				return GetValueOrDefault<string>("XmlId", string.Empty);
			}
			set
			{
				SetValue("XmlId", value);
			}
		}

		#endregion

		private static string PrepareCustomFieldName(string name, int ratingId)
		{
			if (String.IsNullOrEmpty(name))
			{
				return string.Empty;
			}
			int index = -1;
			// The search is case-insensitive, but the replaced span has the marker's length, which
			// matches because upper-casing here keeps lengths. For example, "Val_#ratingid#" with
			// id 7 gives "Val_7" before name correction.
			while ((index = name.ToUpperInvariant().IndexOf("#RATINGID#")) >= 0)
			{
				name = name.Substring(0, index) + ratingId.ToString() + name.Substring(index + "#RATINGID#".Length);
			}
			// The final name passes through BXCustomField.CorrectName, so the result can differ
			// from a plain substitution.
			return BXCustomField.CorrectName(name);
		}

		/// <summary>
		/// Prepares current value custom field name by replacing all occurrences of '#RATINGID#' with real rating ID and treating the returned value as a valid CustomField name. 
		/// </summary>
		/// <returns>A valid current value custom field name.</returns>
		public string PrepareCurValCustomFieldName()
		{
			return PrepareCustomFieldName(CurValCustomFieldName, Id);
		}

		/// <summary>
		/// Prepares previous value custom field name by replacing all occurrences of '#RATINGID#' with real rating ID and treating the returned value as a valid CustomField name. 
		/// </summary>
		/// <returns>A valid previous value custom field name.</returns>
		public string PreparePrevValCustomFieldName()
		{
			return PrepareCustomFieldName(PrevValCustomFieldName, Id);
		}

		#region Database Task Methods

		internal static bool CheckUnderCalculation(int ratingId)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_CheckUnderCalculation", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
				return Convert.ToByte(cmd.ExecuteScalar()) > 0;
			}
		}

		internal static bool CheckUnderSpecificCalculation(int ratingId, int synchronizerId)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_CheckUnderSpecifiedCalculation", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
				cmd.AddParameter("@SynchronizerId", SqlDbType.Int, synchronizerId);
				return Convert.ToByte(cmd.ExecuteScalar()) > 0;
			}
		}

		internal static bool PutUnderCalculation(int ratingId, int synchronizerId, out DateTime calculationStarted)
		{
			// The lock serializes start requests within this process only; the stored procedure
			// decides across processes whether the rating was taken.
			lock (calculationLock)
			{
				calculationStarted = DateTime.Now;
				using (BXSqlCommand cmd = new BXSqlCommand("Rating_PutUnderCalculation", CommandType.StoredProcedure))
				{
					cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
					cmd.AddParameter("@SynchronizerId", SqlDbType.Int, synchronizerId);
					cmd.AddParameter("@Started", SqlDbType.DateTime, calculationStarted);
					// A result above zero means this synchronizer now holds the rating.
					return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
				}
			}
		}

		internal static bool PutOutOfCalculation(int ratingId, int synchronizerId)
		{
			DateTime completed = DateTime.Now;
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_PutOutOfCalculation", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@RatingId", SqlDbType.Int, ratingId);
				cmd.AddParameter("@SynchronizerId", SqlDbType.Int, synchronizerId);
				cmd.AddParameter("@Completed", SqlDbType.DateTime, completed);
				return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
			}
		}

		internal static int[] GetRequiredForCalculation(int maxCount, DateTime lockOutExpiried)
		{
			// A count of zero or less is raised to one, so at least one rating can be returned.
			if (maxCount <= 0)
			{
				maxCount = 1;
			}
			List<int> ratingIdList = null;
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_GetRequiredForCalculation", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@MaxCount", SqlDbType.Int, maxCount);
				cmd.AddParameter("@LockOutExpiried", SqlDbType.DateTime, lockOutExpiried);
				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						(ratingIdList ?? (ratingIdList = new List<int>())).Add(Convert.ToInt32(reader[0]));
					}
				}
			}
			// An empty array is returned instead of null when no rows come back.
			return ratingIdList == null ? new int[] { } : ratingIdList.ToArray();
		}

		/// <summary>
		/// Refreshes all rating to consider rated item filters.
		/// </summary>
		public static void RefreshAll()
		{
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_Refresh", CommandType.StoredProcedure))
			{
				// filter search works only if the now time is less than the current time, 
				// so here we should use UTC because of we can't be sure, that the SQL server is in UTC
				cmd.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);
				cmd.ExecuteNonQuery();
			}
			// After refreshing, all ratings are recalculated in the background.
			BXRatingSynchronizer.StartMode(BXRatingSynchronizerMode.CalculateAllRatings);
		}

		/// <summary>
		/// Engages ratings to a rated item according to a rating component configuration info.
		/// Usually, ratings are engaged to rated items as soon as the rated item is marked to be processed by the rating.
		/// This method should not rise any exception, because otherwise the database can become inconsistent.
		/// </summary>
		/// <param name="componentConfigInfo">A rating component configuration to take into account.</param>
		/// <param name="ratedItem">A rated item to check first.</param>
		/// <exception cref="ArgumentNullException"><paramref name="componentConfigInfo"/> is <c>null</c> or <paramref name="ratedItem"/> is <c>null</c>.</exception>
		public static void EngageRatings(BXRatingComponentConfigInfo componentConfigInfo, BXRatedItem ratedItem)
		{
			if (componentConfigInfo == null)
			{
				throw new ArgumentNullException("componentConfigInfo");
			}
			if (ratedItem == null)
			{
				throw new ArgumentNullException("ratedItem");
			}

			int affectedRowNumber = 0;
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_EngageRatings", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@BoundEntityId", SqlDbType.NVarChar, ratedItem.Identity);
				cmd.AddParameter("@BoundEntityTypeHash", SqlDbType.Int, ratedItem.GetTypeNameHashCode());
				cmd.AddParameter("@BoundEntityHash", SqlDbType.Int, ratedItem.GetRatedItemHashCode());
				cmd.AddParameter("@ConfigXmlTagName", SqlDbType.NVarChar, componentConfigInfo.XmlTagName);
				cmd.AddParameter("@Now", SqlDbType.DateTime, DateTime.Now);
				affectedRowNumber = (int)cmd.ExecuteScalar();
			}
			// Recalculation starts only when the procedure reports changed links.
			if (affectedRowNumber > 0)
			{
				BXRatingSynchronizer.StartMode(BXRatingSynchronizerMode.CalculateAllRatings);
			}
		}

		/// <summary>
		/// Disengages ratings from a rated item and component config info (removes links)
		/// This should not rise any exception, because otherwise the database can become inconsistent.
		/// </summary>
		/// <param name="componentConfigInfo">A rating component configuration to take into account.</param>
		/// <param name="ratedItem">A rated item to check first.</param>
		public static void DisengageRatings(BXRatingComponentConfigInfo componentConfigInfo, BXRatedItem ratedItem)
		{
			int affectedRowNumber = 0;
			using (BXSqlCommand cmd = new BXSqlCommand("Rating_DisengageRatings", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@BoundEntityTypeHash", SqlDbType.Int, ratedItem.GetTypeNameHashCode());
				cmd.AddParameter("@BoundEntityHash", SqlDbType.Int, ratedItem.GetRatedItemHashCode());
				cmd.AddParameter("@ConfigXmlTagName", SqlDbType.NVarChar, componentConfigInfo.XmlTagName);
				affectedRowNumber = (int)cmd.ExecuteScalar();
			}
			if (affectedRowNumber > 0)
			{
				BXRatingSynchronizer.StartMode(BXRatingSynchronizerMode.CalculateAllRatings);
			}
		}

		#endregion

		/// <summary>
		/// Starts an async process to mark all links as not counted, clear counter cache and recalculate the rating.
		/// </summary>
		/// <param name="ratingId">A ratign identifier.</param>
		public static void Recalculate(int ratingId)
		{
			// Counters are marked for rebuild first so the calculation started next uses fresh
			// values.
			BXRatingCounter.MarkForRebuild(ratingId);
			BXRatingSynchronizer.Start(new BXRatingSynchronizerSettings(ratingId, BXRatingSynchronizerMode.CalculateRating, null, null, null));
		}
	}

	#region Entity Classes

	/// <summary>
	/// Represents information about <see cref="BXRating">BXRating</see> fields stored in the database.
	/// </summary>
	public partial class BXRating
	{
		/// <summary>
		///  Represents information about <see cref="BXRating">BXRating</see> fields stored in the database.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Rating", "R");
				AddField(
					"Id",
					new BXTableField(
						"ID",
						SqlDbType.Int,
						0,
						false,
						true,
						true));
				AddField(
					"Active",
					new BXTableField(
						"Active",
						SqlDbType.Bit,
						false,
						true));
				AddField(
					"Name",
					new BXTableField(
						"Name",
						SqlDbType.NVarChar,
						512,
						true));
				AddField(
					"BoundEntityTypeId",
					new BXTableField(
						"BoundEntityTypeId",
						SqlDbType.NVarChar,
						256,
						false,
						string.Empty));
				AddField(
					"BoundEntityTypeHash",
					new BXTableField(
						"BoundEntityTypeHash",
						SqlDbType.Int,
						false,
						0));
				AddField(
					"CustomPropertyEntityId",
					new BXTableField(
						"CustomPropertyEntityId",
						SqlDbType.NVarChar,
						64,
						false,
						string.Empty));
				AddField(
					"CurValCustomFieldName",
					new BXTableField(
						"CurValCustomFieldName",
						SqlDbType.NVarChar,
						255,
						false,
						string.Empty));
				AddField(
					"PrevValCustomFieldName",
					new BXTableField(
						"PrevValCustomFieldName",
						SqlDbType.NVarChar,
						255,
						false,
						string.Empty));
				AddField(
					"CalculationMethod",
					new BXTableField(
						"CalculationMethod",
						SqlDbType.TinyInt,
						false,
						(byte)BXRatingCalculationMethod.Sum));
				AddField(
					"RefreshMethod",
					new BXTableField(
						"RefreshMethod",
						SqlDbType.TinyInt,
						false,
						(byte)BXRatingRefreshMethod.Instant));
				AddField(
					"ComponentConfigXml",
					new BXTableField(
						"ComponentConfigXml",
						SqlDbType.Xml,
						true));
				AddField(
					"Created",
					new BXTableField(
						"Created",
						SqlDbType.DateTime,
						false,
						DateTimeDefaultValueGenerator));
				AddField(
					"LastModified",
					new BXTableField(
						"LastModified",
						SqlDbType.DateTime,
						false,
						DateTimeDefaultValueGenerator));
				AddField(
					"LastCalculationStarted",
					new BXTableField(
						"LastCalculationStarted",
						SqlDbType.DateTime,
						false,
						DateTimeDefaultValueGenerator));
				AddField(
					"LastCalculated",
					new BXTableField(
						"LastCalculated",
						SqlDbType.DateTime,
						false,
						DateTimeDefaultValueGenerator));
				AddField(
					"IsUnderCalculation",
					new BXTableField(
						"IsUnderCalculation",
						SqlDbType.Bit,
						false,
						false));
				AddField(
					"XmlId",
					new BXTableField(
						"XmlId",
						SqlDbType.VarChar,
						256,
						true));
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase Id
			{
				get
				{
					return GetField("Id");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase Active
			{
				get
				{
					return GetField("Active");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase Name
			{
				get
				{
					return GetField("Name");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase BoundEntityTypeId
			{
				get
				{
					return GetField("BoundEntityTypeId");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase BoundEntityTypeHash
			{
				get
				{
					return GetField("BoundEntityTypeHash");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase CustomPropertyEntityId
			{
				get
				{
					return GetField("CustomPropertyEntityId");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase CurValCustomFieldName
			{
				get
				{
					return GetField("CurValCustomFieldName");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase PrevValCustomFieldName
			{
				get
				{
					return GetField("PrevValCustomFieldName");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase CalculationMethod
			{
				get
				{
					return GetField("CalculationMethod");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase RefreshMethod
			{
				get
				{
					return GetField("RefreshMethod");
				}
			}
			
			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			internal BXSchemeFieldBase ComponentConfigXml
			{
				get
				{
					return GetField("ComponentConfigXml");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase Created
			{
				get
				{
					return GetField("Created");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase LastModified
			{
				get
				{
					return GetField("LastModified");
				}
			}
			
			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase LastCalculationStarted
			{
				get
				{
					return GetField("LastCalculationStarted");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase LastCalculated
			{
				get
				{
					return GetField("LastCalculated");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase IsUnderCalculation
			{
				get
				{
					return GetField("IsUnderCalculation");
				}
			}

			///<summary>
			/// Gets information about the corresponding database table field.
			///</summary>
			public BXSchemeFieldBase XmlId
			{
				get
				{
					return GetField("XmlId");
				}
			}
		}
	}

	/// <summary>
	/// Represemts a collection of <see cref="BXRating">BXRating</see> objects.
	/// </summary>
	public class BXRatingCollection
		: BXEntityCollection<BXRating, BXRatingCollection, BXRating.Scheme>
	{
	}

	#endregion
}
