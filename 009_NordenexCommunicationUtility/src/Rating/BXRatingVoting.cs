/*
 * Stores one rating voting per rated item, identified by the item's type name and identity, and
 * maps it to the b_RatingVoting table through the nested Scheme. CreateIfNeed returns the voting
 * for an item, first from the application memory cache and then from the database. If neither has
 * it, it raises a command so other modules can supply a hierarchy of bound units and group totals,
 * and then creates and caches the new record. Synchronize runs a stored procedure that returns the
 * current totals and copies them onto the instance. When the rated item names a custom property
 * entity, it also writes the total value and vote count into that entity's custom fields, creating
 * the fields on first use through CustomFieldInfo, and then starts the rating synchronizer.
 * VerifyEntry copies the rated item's type, identity and hashes into columns before the record is
 * written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Web.Caching;
using System.Drawing.Design;

using Nordenex;
using Nordenex.DataTypes;
using Nordenex.DataLayer;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Js;
using Nordenex.Services.Rating;
using Nordenex.Services.Text;
using Nordenex.Modules;

namespace Nordenex.CommunicationUtility.Rating
{
	#region public class BXRatingVoting
	public partial class BXRatingVoting
		: BXEntity<BXRatingVoting, BXRatingVotingCollection, BXRatingVoting.Scheme>
	{
		/// <summary>
		/// One chained assignment gives both timestamps the exact same UtcNow value.
		/// </summary>
		public BXRatingVoting()
		{
			this.CreatedUtc = this.LastCalculatedUtc = DateTime.UtcNow;
		}

		#region CustomField names
		/// <summary>
		/// Stored through customFieldInfos[0], the double-typed field that Synchronize fills with
		/// TotalValue.
		/// </summary>
		public static string TotalValueCustomFieldName
		{
			get { return "_BX_RATING_VOTING_TOTAL_VALUE"; }
		}
		public static string TotalVotesCustomFieldName
		{
			get { return "_BX_RATING_VOTING_TOTAL_VOTES"; }
		}
		#endregion // #region CustomField names


		#region public static string GetXmlTagName()
		public static string GetXmlTagName()
		{
			return "ratingVoting";
		}
		#endregion // #region public static string GetXmlTagName()


		#region public void Synchronize(BXSqlConnection con, BXSqlTransaction tran)
		/// <summary>
		/// Reads one row from the stored procedure for this Id: column 0 as double TotalValue, then
		/// TotalVotes, TotalPositiveVotes and TotalNegativeVotes as ints. It copies them onto this
		/// instance only, and then mirrors two of them into custom properties.
		/// </summary>
		public void Synchronize(BXSqlConnection con, BXSqlTransaction tran)
		{
			bool exists = false;

			using (BXSqlCommand cmd = new BXSqlCommand("RatingVoting_Synchronize", CommandType.StoredProcedure).InTransaction(tran))
			{
				cmd.AddParameter("@RatingVotingId", SqlDbType.Int, this.Id);

				using (BXSqlDataReader reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						this.TotalValue = reader.GetDouble(0);
						this.TotalVotes = reader.GetInt32(1);
						this.TotalPositiveVotes = reader.GetInt32(2);
						this.TotalNegativeVotes = reader.GetInt32(3);

						exists = true;
					}
				}
			}

			// When the procedure returns no row, the method stops here, so neither the custom
			// properties nor the rating synchronizer are touched.
			if (!exists)
				return;

			int entityValueId = 0;
			{
				// RatedItem is built lazily from the loaded columns, which is why the static
				// overload selects BoundEntityTypeId, BoundEntityId and CustomPropertyEntityId.
				string entityId = this.RatedItem.CustomPropertyEntityId;
				if (!String.IsNullOrEmpty(entityId))
				{
					// Custom entity values are saved under an int id, so a non-numeric Identity
					// such as "abc" throws instead of being written under id 0.
					if (!this.RatedItem.TryGetIdentityAsInt32(out entityValueId))
					{
						throw new InvalidOperationException(
							String.Format("Could not convert '{0}' to int CustomProperty ValueId.", this.RatedItem.Identity)
						);
					}

					// Each CreateProperty call finds the custom field on this entity, or creates
					// it through con and tran, so the first sync for an entity type adds both
					// fields.
					BXCustomPropertyCollection properties = new BXCustomPropertyCollection(entityId, 0);

					// total value
					properties.Add(
						customFieldInfos[0].GetCorrectedName(),
						customFieldInfos[0].CreateProperty(entityId, this.TotalValue, con, tran)
					);

					// total votes
					properties.Add(
						customFieldInfos[1].GetCorrectedName(),
						customFieldInfos[1].CreateProperty(entityId, this.TotalVotes, con, tran)
					);

					// Saves only the two mirrored values for the entity row entityValueId, inside
					// the same transaction.
					BXCustomEntityManager.SaveEntity(entityId, entityValueId, properties, tran);
				}

				// Runs whenever the procedure returned a row, even when the item has no custom
				// property entity and nothing was mirrored.
				BXRatingSynchronizer.StartMode(BXRatingSynchronizerMode.CalculateAllRatings);
			}
		}


		/// <summary>
		/// Non-positive ids are ignored. Only the columns needed to rebuild RatedItem are loaded,
		/// and paging (0, 1) keeps at most one row. An unknown id does nothing.
		/// </summary>
		public static void Synchronize(int id, BXSqlConnection con, BXSqlTransaction tran)
		{
			if (id <= 0)
				return;

			BXFilter filter = new BXFilter(
				new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, id)
			);

			BXRatingVotingCollection items = BXRatingVoting.GetList(
				filter, null,
				new BXSelect(
					BXSelectFieldPreparationMode.Normal,
					Fields.Id,
					Fields.BoundEntityTypeId,
					Fields.BoundEntityId,
					Fields.CustomPropertyEntityId
				),
				new BXQueryParams(
					new BXPagingOptions(0, 1)
				)
			);

			if (items.Count > 0)
			{
				items[0].Synchronize(con, tran);
			}
		}
		#endregion // #region public void Synchronize(BXSqlConnection con, BXSqlTransaction tran)


		#region public static BXRatingVoting CreateIfNeed(BXRatedItem ratedItem)
		/// <summary>
		/// Order matters: Synchronize uses index 0 for the double total value and index 1 for the
		/// int vote count.
		/// </summary>
		private static readonly CustomFieldInfo[] customFieldInfos = new CustomFieldInfo[]{
			new CustomFieldInfo(
				TotalValueCustomFieldName, "Nordenex.System.Double", "Rating.Property.VotingTotalValue"
			),
			new CustomFieldInfo(
				TotalVotesCustomFieldName, "Nordenex.System.Int", "Rating.Property.VotingTotalVotes"
			)
		};
		/// <summary>
		/// A static lock object, so creation is serialized across all threads of this application,
		/// not per rated item.
		/// </summary>
		private static object @creationLock = new Object();
		/// <summary>
		/// Double-checked creation. An item with TypeName "Blog" and Identity "15" gives the key
		/// "BX_RATING_VOTING_ITEM_Blog_15", checked first without the lock and then again under it.
		/// </summary>
		public static BXRatingVoting CreateIfNeed(BXRatedItem ratedItem)
		{
			if (ratedItem == null)
				throw new ArgumentNullException("ratedItem");

			string cachedItemKey = "BX_RATING_VOTING_ITEM_" + ratedItem.TypeName + "_" + ratedItem.Identity;

			BXRatingVoting result = BXCacheManager.MemoryCache.Application.Get(cachedItemKey) as BXRatingVoting;
			if (result != null)
				return result;

			lock (@creationLock)
			{
				#region Check - Is Already Exists?

				// Checked again under the lock because another thread may have created and cached
				// the voting while this one waited.
				result = BXCacheManager.MemoryCache.Application.Get(cachedItemKey) as BXRatingVoting;
				if (result != null)
					return result;

				// Looks up an existing row by type name and identity, taking only the first match.
				BXRatingVotingCollection votings = GetList(
					new BXFilter(
						new BXFilterItem(BXRatingVoting.Fields.BoundEntityTypeId, BXSqlFilterOperators.Equal, ratedItem.TypeName),
						new BXFilterItem(BXRatingVoting.Fields.BoundEntityId, BXSqlFilterOperators.Equal, ratedItem.Identity)
					),
					null,
					null,
					new BXQueryParams(
						new BXPagingOptions(0, 1)
					)
				);

				if (votings.Count > 0)
				{
					result = votings[0];

					// The entry has no absolute or sliding expiry; it leaves the cache only
					// through the tag "ratingVoting:<Id>".
					BXCacheManager.MemoryCache.Application.Insert(
						cachedItemKey,
						result,
						new BXTagCachingDependency(new string[] { "ratingVoting:" + result.Id }),
						System.Web.Caching.Cache.NoAbsoluteExpiration,
						System.Web.Caching.Cache.NoSlidingExpiration
					);
					return result;
				}

				#endregion // #region Check - Is Already Exists?


				#region New RatingVoting

				// The RatedItem getter creates the backing item and Assign copies ratedItem into
				// it, so VerifyEntry has the values to write into the columns.
				result = new BXRatingVoting();
				result.RatedItem.Assign(ratedItem);

				// for instance, need to create new RatingVoting
				BXCommand cmd = new BXCommand("Nordenex.CommunicationUtility.OnCreateRatingVoting");
				cmd.Parameters.Add("RatedItem", ratedItem);
				cmd.Send();

				BXRatingVotingBindingInfo bindingInfo = null;

				// Takes the first Ok result whose key matches case-insensitively and whose value
				// is a BXRatingVotingBindingInfo. A matching key with another type leaves
				// bindingInfo null and the loop goes on.
				foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
				{
					if (
						String.Equals(item.Key, "RatingVotingBindingInfo", StringComparison.OrdinalIgnoreCase)
						&& item.Value.CommandResult == BXCommandResultType.Ok
					)
					{
						if ((bindingInfo = item.Value.Result as BXRatingVotingBindingInfo) != null)
						{
							break;
						}
					}
				}

				// RatingVotingBindingInfo ?
				if (bindingInfo != null)
				{
					List<BXRatingVotingBindingInfo> bindingInfoList = new List<BXRatingVotingBindingInfo>();

					// build path from root to current item
					for (BXRatingVotingBindingInfo item = bindingInfo; item != null; item = item.Parent)
					{
						bindingInfoList.Insert(0, item);
					}

					BXRatingVotingBoundUnit parent = null;

					// Goes from the root down so each newly created unit can take its parent's Id.
					// Existing units are reused without changing their ParentId, and the walk
					// stops at the first entry without a RatedItem.
					for (int i = 0; i < bindingInfoList.Count; ++i)
					{
						BXRatingVotingBindingInfo item = bindingInfoList[i];

						if (item.RatedItem == null)
							break;

						BXRatingVotingBoundUnit existsBoundUnit = BXRatingVotingBoundUnit.GetByRatedItem(item.RatedItem);
						if (existsBoundUnit == null)
						{
							existsBoundUnit = new BXRatingVotingBoundUnit(item.RatedItem.TypeName, item.RatedItem.Identity);
							if (parent != null)
							{
								existsBoundUnit.ParentId = parent.Id;
							}
							existsBoundUnit.Create();
						}

						parent = existsBoundUnit;
					}
				}


				#region Group Total Info

				BXRatingVotingGroupTotalInfo groupTotalInfo = null;

				// Selected the same way as the binding info, by case-insensitive key and type.
				foreach (KeyValuePair<string, BXCommandResult> item in cmd.CommandResultDictionary)
				{
					if (
						String.Equals(item.Key, "RatingVotingGroupTotalInfo", StringComparison.OrdinalIgnoreCase)
						&& item.Value.CommandResult == BXCommandResultType.Ok
					)
					{
						if ((groupTotalInfo = item.Value.Result as BXRatingVotingGroupTotalInfo) != null)
						{
							break;
						}
					}
				}

				// Created only when it reports itself valid and not yet stored.
				if (groupTotalInfo != null && groupTotalInfo.IsValid && !groupTotalInfo.Exists)
				{
					groupTotalInfo.Create();
				}

				#endregion // #region Group Total Info


				// The voting row is saved only after the bound units and group totals, and is then
				// cached under the same key and tag as a found row.
				result.Create();

				BXCacheManager.MemoryCache.Application.Insert(
					cachedItemKey,
					result,
					new BXTagCachingDependency(new string[] { "ratingVoting:" + result.Id }),
					System.Web.Caching.Cache.NoAbsoluteExpiration,
					System.Web.Caching.Cache.NoSlidingExpiration
				);

				#endregion // #region New RatingVoting
			}

			return result;
		}
		#endregion // #region public static BXRatingVoting CreateIfNeed(BXRatedItem ratedItem)


		#region Properties
		public override string ModuleId
		{
			get { return BXCommunicationUtilityModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "RatingVoting"; }
		}


		/// <summary>
		/// Runs only if the ratedItem backing field was set, either assigned or built by the
		/// getter. An empty CustomPropertyEntityId falls back to TypeName, so TypeName "Forum.Post"
		/// with "" stores "Forum.Post".
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			if (this.ratedItem != null)
			{
				this.SetValue("BoundEntityTypeHash", this.ratedItem.GetTypeNameHashCode());
				this.SetValue("BoundEntityHash", this.ratedItem.GetRatedItemHashCode());
				this.SetValue("BoundEntityTypeId", this.ratedItem.TypeName);
				this.SetValue("BoundEntityId", this.ratedItem.Identity);

				string customPropertyEntityId;
				if (String.IsNullOrEmpty(this.ratedItem.CustomPropertyEntityId))
					customPropertyEntityId = this.ratedItem.TypeName;
				else
					customPropertyEntityId = this.ratedItem.CustomPropertyEntityId;

				this.SetValue("CustomPropertyEntityId", customPropertyEntityId);
			}

			return base.VerifyEntry();
		}


		public override void Delete(BXSqlConnection con, BXSqlTransaction tran)
		{
			// Deletes the votes of this voting first, in the same transaction, and then the voting
			// row itself.
			BXRatingVote.Delete(this.Id, con, tran);

			base.Delete(con, tran);
		}
		#endregion // #region Properties


		/// <summary>
		/// It is responsible for preparing a scope in according with rating voting
		/// </summary>
		/// <param name="scope">scope</param>
		/// <param name="filter">filter</param>
		protected override void PrepareForTagCaching(BXTagCachingScope scope, BXFilter filter)
		{
			BXTagCachingHelper.PrepareForTagCaching(scope, filter);
		}


		public override void PrepareForTagCaching(BXTagCachingScope scope)
		{
			// A null scope is ignored; otherwise the read-operation tags for this instance are
			// added.
			if (scope == null)
				return;

			scope.AddTags(BXTagCachingHelper.CreateTagsForOperation(BXEntity.BaseOperation.Read, this));
		}


		protected override IEnumerable<string> CreateTagsForOperation(BXEntity.BaseOperation operation)
		{
			return BXTagCachingHelper.CreateTagsForOperation(operation, this);
		}


		/// <summary>
		/// Builds a tag tied to the BXRatingVoting type rather than to one instance.
		/// </summary>
		public static string CreateSpecialTag(BXCacheSpecialTagType tagType)
		{
			return BXTagCachingHelper.CreateSpecialTag(tagType, typeof(BXRatingVoting));
		}


		#region Scheme
		/// <summary>
		/// Column sizes bound the stored values: type id up to 256 characters, entity id and custom
		/// property entity id up to 64.
		/// </summary>
		public class Scheme
			: BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_RatingVoting", "RVG");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("BoundEntityTypeHash", new BXTableField("BoundEntityTypeHash", SqlDbType.Int, false, 0));
				AddField("BoundEntityHash", new BXTableField("BoundEntityHash", SqlDbType.Int, false, 0));
				AddField("BoundEntityTypeId", new BXTableField("BoundEntityTypeId", SqlDbType.NVarChar, 256, false, String.Empty));
				AddField("BoundEntityId", new BXTableField("BoundEntityId", SqlDbType.NVarChar, 64, false, String.Empty));
				AddField("CustomPropertyEntityId", new BXTableField("CustomPropertyEntityId", SqlDbType.NVarChar, 64, false, String.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));

				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastCalculatedUtc", new BXTableField("LastCalculatedUtc", SqlDbType.DateTime, false));
				// Float(53) is double precision, which matches the GetDouble read in Synchronize.
				AddField("TotalValue", new BXTableField("TotalValue", SqlDbType.Float, 53, false, 0.0));
				AddField("TotalVotes", new BXTableField("TotalVotes", SqlDbType.Int, false, 0));
				AddField("TotalPositiveVotes", new BXTableField("TotalPositiveVotes", SqlDbType.Int, false, 0));
				AddField("TotalNegativeVotes", new BXTableField("TotalNegativeVotes", SqlDbType.Int, false, 0));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase BoundEntityTypeHash { get { return GetField("BoundEntityTypeHash"); } }
			public BXSchemeFieldBase BoundEntityHash { get { return GetField("BoundEntityHash"); } }
			public BXSchemeFieldBase BoundEntityTypeId { get { return GetField("BoundEntityTypeId"); } }
			public BXSchemeFieldBase BoundEntityId { get { return GetField("BoundEntityId"); } }
			public BXSchemeFieldBase CustomPropertyEntityId { get { return GetField("CustomPropertyEntityId"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }

			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastCalculatedUtc { get { return GetField("LastCalculatedUtc"); } }
			public BXSchemeFieldBase TotalValue { get { return GetField("TotalValue"); } }
			public BXSchemeFieldBase TotalVotes { get { return GetField("TotalVotes"); } }
			public BXSchemeFieldBase TotalPositiveVotes { get { return GetField("TotalPositiveVotes"); } }
			public BXSchemeFieldBase TotalNegativeVotes { get { return GetField("TotalNegativeVotes"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}
		#endregion // #region Scheme


		#region public int Id { get; set; }
		public int Id
		{
			get { return this.GetValueOrDefault<int>("Id", 0); }
			// Non-positive values are stored as 0, so setting -5 gives 0.
			set { this.SetValue("Id", value > 0 ? value : 0); }
		}
		#endregion // #region public int Id { get; set; }


		#region public bool Active { get; set; }
		public bool Active
		{
			// Returns true when no value is loaded, the same as the column default.
			get { return this.GetValueOrDefault<bool>("Active", true); }
			set { this.SetValue("Active", value); }
		}
		#endregion // #region public bool Active { get; set; }


		#region public DateTime CreatedUtc { get; protected set; }
		public DateTime CreatedUtc
		{
			// The stored value is read back with Kind set to Utc.
			get { return this.GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			protected set { this.SetValue("CreatedUtc", value); }
		}
		#endregion // #region public DateTime CreatedUtc { get; protected set; }


		#region public DateTime LastCalculatedUtc { get; protected set; }
		public DateTime LastCalculatedUtc
		{
			get { return this.GetDateTime("LastCalculatedUtc", DateTimeKind.Utc); }
			protected set { this.SetValue("LastCalculatedUtc", value); }
		}
		#endregion // #region public DateTime LastCalculatedUtc { get; protected set; }


		#region public double TotalValue { get; protected set; }
		public double TotalValue
		{
			// The setter is protected; in this class the totals change only through Synchronize
			// and the values copied in by Calculate.
			get { return this.GetValueOrDefault<double>("TotalValue", 0.0); }
			protected set { this.SetValue("TotalValue", value); }
		}
		#endregion // #region public double TotalValue { get; protected set; }


		#region public int TotalVotes { get; protected set; }
		public int TotalVotes
		{
			get { return this.GetValueOrDefault<int>("TotalVotes", 0); }
			protected set { this.SetValue("TotalVotes", value); }
		}
		#endregion // #region public int TotalVotes { get; protected set; }


		#region public int TotalPositiveVotes { get; protected set; }
		public int TotalPositiveVotes
		{
			get { return this.GetValueOrDefault<int>("TotalPositiveVotes", 0); }
			protected set { this.SetValue("TotalPositiveVotes", value); }
		}
		#endregion // #region public int TotalPositiveVotes { get; protected set; }


		#region public int TotalNegativeVotes { get; protected set; }
		public int TotalNegativeVotes
		{
			get { return this.GetValueOrDefault<int>("TotalNegativeVotes", 0); }
			protected set { this.SetValue("TotalNegativeVotes", value); }
		}
		#endregion // #region public int TotalNegativeVotes { get; protected set; }


		#region public string XmlId { get; set; }
		public string XmlId
		{
			// Returns an empty string when unset, although the column allows null.
			get { return this.GetValueOrDefault<string>("XmlId", String.Empty); }
			set { this.SetValue("XmlId", value); }
		}
		#endregion // #region public string XmlId { get; set; }


		/// <summary>
		/// Gets rating (value is equal to the <see cref="TotalValue"/>).
		/// </summary>
		public double GetValue()
		{
			return this.TotalValue;
		}

		/// <summary>
		/// Calculates total voices
		/// </summary>
		/// <param name="force">Is recalculation is forced</param>
		public void Calculate(bool force)
		{
			// New, unsaved votings and non-forced calls return at once. A forced call synchronizes
			// a separately loaded instance with no connection or transaction, then rereads the row
			// and copies its values into this object.
			if (this.IsNew)
				return;

			if (!force)
				return;

			BXRatingVoting.Synchronize(this.Id, null, null);

			// for update state
			BXRatingVoting relItem = BXRatingVoting.GetById(this.Id);
			if (relItem != null)
				this.TrySetValues(relItem, null);
		}


		#region RatedItem
		/// <summary>
		/// Cached once built, so later changes to the bound-entity column values do not rebuild it.
		/// </summary>
		private BXRatedItem ratedItem;
		/// <summary>
		/// Gets a rated item.
		/// </summary>
		public BXRatedItem RatedItem
		{
			get
			{
				return this.ratedItem ?? (
					this.ratedItem = new BXRatedItem(
						(string)this.GetValue("BoundEntityTypeId"),
						(string)this.GetValue("BoundEntityId"),
						(string)this.GetValue("CustomPropertyEntityId")
					)
				);
			}
		}
		#endregion // #region RatedItem
	}
	#endregion // #region public class BXRatingVoting


	#region public class BXRatingVotingCollection
	public class BXRatingVotingCollection
		: BXEntityCollection<BXRatingVoting, BXRatingVotingCollection, BXRatingVoting.Scheme>
	{
		public BXRatingVotingCollection()
		{
		}
	}
	#endregion // #region public class BXRatingVotingCollection


	partial class BXRatingVoting
	{
		#region internal class CustomFieldInfo
		/// <summary>
		/// Describes one custom field by name, type name and localized label, and finds or creates
		/// that field on a given custom entity.
		/// </summary>
		internal class CustomFieldInfo
		{
			private string correctedName;
			private BXCustomType customType;

			private BXParamsBag<string> loc = new BXParamsBag<string>();

			public CustomFieldInfo(string name, string customTypeName, string phraseId)
			{
				if (String.IsNullOrEmpty(name))
					throw new ArgumentException("Is not defined!", "name");

				if (String.IsNullOrEmpty(customTypeName))
					throw new ArgumentException("Is not defined!", "customTypeName");

				this.name = name;
				this.customTypeName = customTypeName;

				// Stores one label for each locale, using an empty string when the message is
				// missing.
				foreach (string siteID in BXLoc.Locales)
				{
					loc[siteID] = BXLoc.GetModuleMessage(siteID, BXCommunicationUtilityModuleConfiguration.Id, phraseId) ?? "";
				}
			}


			private string name = String.Empty;
			public string Name
			{
				get { return this.name; }
			}


			private string customTypeName = String.Empty;
			public string CustomTypeName
			{
				get { return this.customTypeName; }
			}


			public string GetCorrectedName()
			{
				// The result is computed once and reused on every later call.
				return this.correctedName ?? (
					this.correctedName = BXCustomField.CorrectName(this.name)
				);
			}


			#region CustomType
			public BXCustomType CustomType
			{
				// Only a non-null lookup is cached, so a missing type is looked up again on each
				// access.
				get { return this.customType ?? (this.customType = BXCustomTypeManager.GetCustomType(this.customTypeName)); }
			}

			private void EnsureCustomType()
			{
				if (this.CustomType == null)
					throw new InvalidOperationException(String.Format("Could not find custom type: '{0}'", this.customTypeName));
			}
			#endregion // #region CustomType


			public BXParamsBag<string> EditFormLabel
			{
				get { return this.loc; }
			}

			// CRUD
			#region Find
			public BXCustomField Find(string entityId)
			{
				if (String.IsNullOrEmpty(entityId))
					throw new ArgumentException("Is not defined", "entityId");

				BXCustomFieldCollection fields = BXCustomEntityManager.GetFields(entityId);

				// Matches by corrected name, comparing ordinally. A field with the right name but
				// another custom type throws, so values are never written into a field of a
				// different type.
				int indexOf = fields.FindIndex(delegate(BXCustomField obj) { return String.Equals(obj.CorrectedName, this.GetCorrectedName(), StringComparison.Ordinal); });
				BXCustomField result = null;

				if (indexOf >= 0)
				{
					result = fields[indexOf];

					this.EnsureCustomType();
					if (!String.Equals(result.CustomTypeId, this.CustomType.TypeName, StringComparison.Ordinal))
						throw new InvalidOperationException(String.Format("Field must belong to the '{0}'.", this.CustomType.TypeName));
				}

				return result;
			}
			#endregion // #region Find

			#region Create
			/// <summary>
			/// Creates the field under its corrected name and type, with one localization per
			/// stored locale label, inside the given connection and transaction.
			/// </summary>
			public BXCustomField Create(string entityId, BXSqlConnection con, BXSqlTransaction tran)
			{
				if (String.IsNullOrEmpty(entityId))
					throw new ArgumentException("Is not defined", "entityId");

				this.EnsureCustomType();

				BXCustomField field = new BXCustomField(entityId, this.GetCorrectedName(), this.CustomType.TypeName);

				#region Lang
				BXCustomFieldLocalizationCollection locCollection = field.Localization;

				foreach (KeyValuePair<string, string> item in this.EditFormLabel)
				{
					BXCustomFieldLocalization loc = new BXCustomFieldLocalization();
					loc.EditFormLabel = item.Value;

					locCollection[item.Key] = loc;
				}
				#endregion // #region Lang

				field.Create(con, tran);

				return field;
			}
			#endregion // #region Create
			#region CreateProperty
			public BXCustomProperty CreateProperty(string entityId, object val, BXSqlConnection con, BXSqlTransaction tran)
			{
				if (String.IsNullOrEmpty(entityId))
					throw new ArgumentException("Is not defined", "entityId");

				this.EnsureCustomType();

				// Find first, then Create only when no field with that corrected name exists.
				BXCustomField field = this.Find(entityId) ?? this.Create(entityId, con, tran);


				BXCustomProperty customProperty = new BXCustomProperty(
					this.GetCorrectedName(),
					field.Id,
					this.CustomType.DbType,
					false,
					val
				);

				return customProperty;
			}
			#endregion // #region CreateProperty
		}
		#endregion // #region internal class CustomFieldInfo
	}


	partial class BXRatingVoting
	{
		#region Operations
		public static class Operations
		{
			public const string RatingVotingAdminManagement = "RatingVotingAdminManagement";

			/// <summary>
			/// Returns a new array each time, holding the single operation name.
			/// </summary>
			public static string[] GetNames()
			{
				return new string[] { RatingVotingAdminManagement };
			}
		}
		#endregion // #region Operations
	}
}
