/*
 * Maps a catalog price type row, along with its Currency, Extra and role links, to an entity that
 * can be loaded, saved and deleted. On save, VerifyEntry stamps the UTC times and writes any
 * loaded or assigned localizations back as an XML fragment. After a create or update, Synchronize
 * runs a stored procedure and clears the cached base price type; the per-item and all-items caches
 * are cleared after create, update and delete. Static lookups (BasePriceType, GetAll, GetById,
 * GetByXmlId) read from an application memory cache and query the list only on a miss. Role links
 * split into view-only and assigned sets, which decide whether a user may view or buy at this
 * price.
 */
namespace Nordenex.Catalog
{
	using Nordenex;
	using Nordenex.DataLayer;
	using Nordenex.Services.Text;
	using Nordenex.Services;
	using Nordenex.Security;
	using Nordenex.Services.Js;
	using Nordenex.UI;
	using Nordenex.Diagnostics;
	using Nordenex.IO;
	using Nordenex.Currency;
	using System;
	using System.Data;
	using System.Collections;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;
	using System.Threading;
	using System.Runtime.InteropServices;
	using System.Xml;
	
	public  class BXCatalogPriceType : BXEntity<BXCatalogPriceType, BXCatalogPriceTypeCollection, BXCatalogPriceType.Scheme>
	{
		/// <summary>
		/// Scheme of table
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{

			#region Ctor
			/// <summary>
			/// Registers the table and every field once per type. Currency and Extra are joined
			/// from CurrencyId and ExtraId onto the target's ID under aliases TC and TE. Roles is a
			/// linked collection inner-joined on PriceTypeId under alias TR.
			/// </summary>
			static Scheme()
			{
				SetTable("b_CatalogPriceType", "PriceType");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Code", new BXTableField("Code", SqlDbType.NVarChar, 100, false, string.Empty));
				AddField("CurrencyId", new BXTableField("CurrencyId", SqlDbType.Int, false, 0));
				AddField("ExtraId", new BXTableField("ExtraId", SqlDbType.Int, false, 0));
				// The schema default of 2 matches the fallback used by the RoundDecimalPlaces
				// property getter.
				AddField("RoundDecimalPlaces", new BXTableField("RoundDecimalPlaces", SqlDbType.Int, false, 2));
				AddField("IsBase", new BXTableField("IsBase", SqlDbType.Bit, false, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 0));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				// The only nullable field besides XmlId; it holds the localization fragment that
				// LocalizationInfos parses and VerifyEntry rebuilds.
				AddField("LocalizationXml", new BXTableField("LocalizationXml", SqlDbType.Xml, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
				AddField("Currency", new BXSchemeField("Currency", typeof(Nordenex.Currency.BXCurrency), new BXSchemeFieldBase.BXAssignField(SelectField("CurrencyId"), "ID", "TC", false)));
				AddField("Extra", new BXSchemeField("Extra", typeof(Nordenex.Catalog.BXCatalogExtra), new BXSchemeFieldBase.BXAssignField(SelectField("ExtraId"), "ID", "TE", false)));
				AddField("Roles", new BXLinkedField<Nordenex.Catalog.BXCatalogPriceType2Role, Nordenex.Catalog.BXCatalogPriceType2RoleCollection, Nordenex.Catalog.BXCatalogPriceType2Role.Scheme>(
					"Roles", 
					BXCatalogPriceType2Role.Fields.PriceTypeId, 
					"ID", 
					new BXSchemeFieldBase.BXAssignField(SelectField("Id"), "PriceTypeId", "TR", false, BXSchemeJoinType.Inner)));
			}
			#endregion

			#region Public fields
			/// <summary>
			/// Property Id
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("Id"); } }

			/// <summary>
			/// Property Code
			/// </summary>
			public BXSchemeFieldBase Code { get { return GetField("Code"); } }

			/// <summary>
			/// Property CurrencyId
			/// </summary>
			public BXSchemeFieldBase CurrencyId { get { return GetField("CurrencyId"); } }

			/// <summary>
			/// Property Currency
			/// </summary>
			public Nordenex.Currency.BXCurrency.Scheme Currency { get { return (Nordenex.Currency.BXCurrency.Scheme)((BXSchemeField)GetField("Currency")).Scheme; } }

			/// <summary>
			/// Property ExtraId
			/// </summary>
			public BXSchemeFieldBase ExtraId { get { return GetField("ExtraId"); } }

			/// <summary>
			/// Property Extra
			/// </summary>
			public Nordenex.Catalog.BXCatalogExtra.Scheme Extra { get { return (Nordenex.Catalog.BXCatalogExtra.Scheme)((BXSchemeField)GetField("Extra")).Scheme; } }

			/// <summary>
			/// Property RoundDecimalPlaces
			/// </summary>
			public BXSchemeFieldBase RoundDecimalPlaces { get { return GetField("RoundDecimalPlaces"); } }

			/// <summary>
			/// Property IsBase
			/// </summary>
			public BXSchemeFieldBase IsBase { get { return GetField("IsBase"); } }

			/// <summary>
			/// Property Sort
			/// </summary>
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }

			/// <summary>
			/// Property CreatedUtc
			/// </summary>
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }

			/// <summary>
			/// Property LastUpdatedUtc
			/// </summary>
			public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }

			/// <summary>
			/// Property LocalizationInfos
			/// </summary>
			public BXSchemeFieldBase LocalizationInfos { get { return GetField("LocalizationXml"); } }

			/// <summary>
			/// Property XmlId
			/// </summary>
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }

			/// <summary>
			/// Property Roles
			/// </summary>
			public Nordenex.Catalog.BXCatalogPriceType2Role.Scheme Roles { get { return (Nordenex.Catalog.BXCatalogPriceType2Role.Scheme)((BXLinkedField)GetField("Roles")).Scheme; } }
			#endregion
		}

		#region Custom fields



		/// <summary>
		/// ModuleId, EntityId and the custom-field key all resolve to fixed values, so every price
		/// type shares one custom-field set.
		/// </summary>
		public override string ModuleId
		{
			get
			{
				return BXCatalogModuleConfiguration.Id;
			}
		}

		public override string EntityId
		{
			get
			{
				return "CatalogPriceType";
			}
		}

		protected override string CustomFieldsKey
		{
			get
			{
				return "CatalogPriceType";
			}
		}

		/// <summary>
		/// The id argument is ignored; every price type returns the same key.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "CatalogPriceType";
		}

		/// <summary>
		/// Runs before the base check on every save. LastUpdatedUtc is taken once, and a new entity
		/// copies it, so CreatedUtc and LastUpdatedUtc start out equal.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			this.LastUpdatedUtc = System.DateTime.UtcNow;
			if(this.IsNew)
			{
				this.CreatedUtc = this.LastUpdatedUtc;
			}

			// A null localizations array means the XML was neither read through LocalizationInfos
			// nor assigned, so the stored LocalizationXml is kept unchanged. Once the getter has
			// run, the array is non-null and the fragment is rewritten from it.
			if(this.localizations != null)
			{
				// An empty array stores an empty string rather than null, which the getter reads
				// back as no localizations.
				if(this.localizations.Length == 0)
				{
					this.SetValue("LocalizationXml", string.Empty);
				}
				else
				{
					StringBuilder sb = new StringBuilder();
					using(StringWriter tw = new StringWriter(sb))
					{
						XmlWriterSettings settings = new XmlWriterSettings(); 
						settings.CloseOutput = false;
						// Fragment conformance with no declaration lets each localization write a
						// sibling top-level element; the reader in LocalizationInfos uses the same
						// conformance level.
						settings.ConformanceLevel = ConformanceLevel.Fragment;
						settings.OmitXmlDeclaration = true;
						settings.Indent = false;
						using(XmlWriter xmlWriter = XmlWriter.Create(tw, settings))
						{
							foreach(BXCatalogPriceTypeLocalizationInfo li  in this.localizations)
							{
								li .WriteXml(xmlWriter);
							}
						}
					}
					this.SetValue("LocalizationXml", sb.ToString());
				}
			}

			return base.VerifyEntry();
		}

		#endregion

		#region Base price type
		/// <summary>
		/// The lock object, flag and value together form a lazily filled, process-wide cache of the
		/// base price type. Both the flag and the value are volatile, so the unlocked fast path
		/// sees a fully stored result.
		/// </summary>
		private static readonly object basePriceTypeSync = new object();
		private static volatile bool basePriceTypeIsLoaded = false;
		private static volatile BXCatalogPriceType basePriceType = null;
		public static BXCatalogPriceType BasePriceType
		{
			get
			{
				// Fast path without locking; the lock is taken only when the flag is false, and
				// the flag is checked again inside it.
				if(basePriceTypeIsLoaded)
				{
					return basePriceType;
				}

				lock(basePriceTypeSync)
				{
					if(basePriceTypeIsLoaded)
					{
						return basePriceType;
					}
					// The flag is set only after the result is stored, so if GetList throws, the
					// next read runs the query again.
					BXCatalogPriceTypeCollection items = BXCatalogPriceType.GetList(
						new BXFilter(new BXFilterItem(Fields.IsBase, BXSqlFilterOperators.Equal, true)),
						null,
						null,
						new BXQueryParams(new BXPagingOptions(0, 1)),
						BXTextEncoder.EmptyTextEncoder);

					// When no row has IsBase set, null is cached with the flag set, so later reads
					// return null without querying until ResetBasePriceType runs.
					basePriceType = (items.Count > 0 ? items[0] : null);
					basePriceTypeIsLoaded = true;
					return basePriceType;
				}
			}
		}

		/// <summary>
		/// Clears the flag under the same lock the getter uses, so the next BasePriceType read
		/// queries again.
		/// </summary>
		private static void ResetBasePriceType()
		{
			lock(basePriceTypeSync)
			{
				basePriceTypeIsLoaded = false;
				basePriceType = null;
			}
		}

		/// <summary>
		/// Runs the stored procedure with the given price type id, then drops the cached base price
		/// type. The procedure may change which row is the base, so the cache is cleared after it
		/// rather than before.
		/// </summary>
		internal static void Synchronize(int basePriceTypeId)
		{
			using(BXSqlCommand cmd = new BXSqlCommand("Catalog_SynchronizePriceType", System.Data.CommandType.StoredProcedure))
			{
				cmd.AddParameter("@BasePriceTypeId", System.Data.SqlDbType.Int, basePriceTypeId);
				cmd.ExecuteNonQuery();
			}
			BXCatalogPriceType.ResetBasePriceType();
		}


		/// <summary>
		/// Create and update follow the same order: the stored procedure, then this entity's Id and
		/// XmlId cache entries, then the all-items cache.
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			BXCatalogPriceType.Synchronize(this.Id);
			BXCatalogPriceType.RemoveCachedItem(this);
			BXCatalogPriceType.RemoveCachedItems();
		}

		protected override void CreateAfterSuccess()
		{
			BXCatalogPriceType.Synchronize(this.Id);
			BXCatalogPriceType.RemoveCachedItem(this);
			BXCatalogPriceType.RemoveCachedItems();
		}

		public override void Delete(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// BasePriceType may come from the static cache, so this check compares against the
			// base as last loaded. Deleting the base throws before any database work is done.
			if(BasePriceType != null && BasePriceType.Id == this.Id)
			{
				throw new InvalidOperationException(BXCatalogModule.GetMessageRaw("Error.CantDeleteBasePriceType"));
			}

			// The cache entries are removed only after base.Delete returns; if it throws, they
			// stay in place.
			base.Delete(conn, trans);
			BXCatalogPriceType.RemoveCachedItem(this);
			BXCatalogPriceType.RemoveCachedItems();
		}

		#endregion

		#region Public property



		public int Id
		{
			get
			{
				return this.GetValueOrDefault<int>("Id", 0);
			}
			set
			{
				this.SetValue("Id", value);
			}
		}
		public string Code
		{
			get
			{
				return this.GetValueOrDefault<string>("Code", string.Empty);
			}
			set
			{
				this.SetValue("Code", value ?? string.Empty);
			}
		}
		public int CurrencyId
		{
			get
			{
				return this.GetValueOrDefault<int>("CurrencyId", 0);
			}
			set
			{
				// Removing the joined Currency value keeps an entity loaded for the old id from
				// being paired with the new CurrencyId.
				this.SetValue("CurrencyId", value);
				this.values.Remove("Currency");
			}
		}
		public Nordenex.Currency.BXCurrency Currency
		{
			get
			{
				return this.GetJoinedEntity<Nordenex.Currency.BXCurrency, Nordenex.Currency.BXCurrencyCollection, Nordenex.Currency.BXCurrency.Scheme>("Currency", "Currency", "CurrencyId");
			}
		}
		public int ExtraId
		{
			get
			{
				return this.GetValueOrDefault<int>("ExtraId", 0);
			}
			set
			{
				// Same reasoning as CurrencyId: any joined Extra held for the old id is dropped.
				this.SetValue("ExtraId", value);
				this.values.Remove("Extra");
			}
		}
		public Nordenex.Catalog.BXCatalogExtra Extra
		{
			get
			{
				return this.GetJoinedEntity<Nordenex.Catalog.BXCatalogExtra, Nordenex.Catalog.BXCatalogExtraCollection, Nordenex.Catalog.BXCatalogExtra.Scheme>("Extra", "Extra", "ExtraId");
			}
		}
		public int RoundDecimalPlaces
		{
			get
			{
				return this.GetValueOrDefault<int>("RoundDecimalPlaces", 2);
			}
			set
			{
				this.SetValue("RoundDecimalPlaces", value);
			}
		}
		public bool IsBase
		{
			get
			{
				return this.GetValueOrDefault<bool>("IsBase", false);
			}
			set
			{
				this.SetValue("IsBase", value);
			}
		}
		public int Sort
		{
			get
			{
				return this.GetValueOrDefault<int>("Sort", 0);
			}
			set
			{
				this.SetValue("Sort", value);
			}
		}
		public System.DateTime CreatedUtc
		{
			get
			{
				return this.GetDateTime("CreatedUtc", DateTimeKind.Utc);
			}
			// Private setters: only VerifyEntry assigns the timestamps.
			private set
			{
				this.SetValue("CreatedUtc", value);
			}
		}
		public System.DateTime LastUpdatedUtc
		{
			get
			{
				return this.GetDateTime("LastUpdatedUtc", DateTimeKind.Utc);
			}
			private set
			{
				this.SetValue("LastUpdatedUtc", value);
			}
		}
		public string XmlId
		{
			get
			{
				// Unlike the other properties, XmlId is passed through the entity's TextEncoder on
				// read, so the getter may not return the raw stored text.
				return this.TextEncoder.Encode(this.GetValue<string>("XmlId"));
			}
			set
			{
				this.SetValue("XmlId", value);
			}
		}

		#endregion

		#region Localization
		/// <summary>
		/// Null until LocalizationInfos is read or assigned. After that it holds the working copy
		/// that VerifyEntry serializes on save.
		/// </summary>
		private BXCatalogPriceTypeLocalizationInfo[] localizations = null;
		public BXCatalogPriceTypeLocalizationInfo[] LocalizationInfos
		{
			get
			{
				if(localizations != null)
				{
					return localizations;
				}

				string localizationXml = this.GetValueOrDefault<string>("LocalizationXml", string.Empty);
				if(string.IsNullOrEmpty(localizationXml))
				{
					// A missing or empty fragment caches an empty array, which VerifyEntry later
					// saves back as an empty string.
					return localizations = new BXCatalogPriceTypeLocalizationInfo[0];
				}

				List<BXCatalogPriceTypeLocalizationInfo> infos = new List<BXCatalogPriceTypeLocalizationInfo>();
				using(StringReader sr = new StringReader
				(localizationXml))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					settings.IgnoreWhitespace = true;
					settings.IgnoreComments = true;
					settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
					settings.CloseInput = false;
					using(XmlReader xmlReader = XmlReader.Create(sr, settings))
					{
						while(xmlReader.Read())
						{
							// An info is built at each position Read reaches. Empty results are
							// skipped, and a locale already collected is overwritten in place. For
							// example, entries for "en" then "EN" leave one item at the first
							// entry's position, holding the second entry's data.
							BXCatalogPriceTypeLocalizationInfo liAdded = new BXCatalogPriceTypeLocalizationInfo(xmlReader);
							if(!liAdded.IsEmpty())
							{
								int idx = -1;
								for(int i = 0; i < infos.Count; i++)
								{
									if(string.Equals(infos[i].LocaleName, liAdded.LocaleName, StringComparison.OrdinalIgnoreCase))
									{
										idx = i;
										break;
									}
								}
								if(idx >= 0)
								{
									infos[idx] = liAdded;
								}
								else
								{
									infos.Add(liAdded);
								}
							}
						}
					}
				}
				return localizations = infos.ToArray();
			}
			set
			{
				// Null is stored as an empty array. LocalizationXml is blanked here and rebuilt
				// from this array in VerifyEntry at the next save.
				this.localizations = value ?? new BXCatalogPriceTypeLocalizationInfo[0];
				this.SetValue("LocalizationXml", string.Empty);
			}
		}

		public BXCatalogPriceTypeLocalizationInfo GetCurrentLocalizationInfo()
		{
			return this.GetLocalizationInfo(null);
		}
		/// <summary>
		/// A null or empty locale falls back to the current thread culture's two-letter code, for
		/// example "de" for de-DE. Matching is case-insensitive, and the first match wins; null
		/// means no entry for that locale.
		/// </summary>
		public BXCatalogPriceTypeLocalizationInfo GetLocalizationInfo(string localeName)
		{
			if(string.IsNullOrEmpty(localeName))
			{
				localeName = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
			}
			for(int i = 0; i < this.LocalizationInfos.Length; i++)
			{
				if(string.Equals(this.LocalizationInfos[i].LocaleName, localeName, StringComparison.OrdinalIgnoreCase))
				{
					return this.LocalizationInfos[i];
				}
			}

			return null;
		}
		public string GetLocalizedName()
		{
			return this.GetLocalizedName(null);
		}
		/// <summary>
		/// Falls back to Code when no localization exists for the locale, so the result is never
		/// null unless the matched info's Name is.
		/// </summary>
		public string GetLocalizedName(string localeName)
		{
			BXCatalogPriceTypeLocalizationInfo li = this.GetLocalizationInfo(localeName);
			if(li == null)
			{
				return this.Code;
			}
			return li.Name;
		}

		#endregion

		#region User Groups
		public BXCatalogPriceType2RoleCollection RoleLinks
		{
			get
			{
				return this.GetJoinedEntityCollection<BXCatalogPriceType2Role, BXCatalogPriceType2RoleCollection, BXCatalogPriceType2Role.Scheme>("Roles", "Roles");
			}
		}

		/// <summary>
		/// Collects role names from links whose ViewOnly flag equals the argument. true gives the
		/// view-only set and false gives the assigned set; duplicates are kept.
		/// </summary>
		internal string[] GetRoleNames(bool viewOnly)
		{
			List<string> roleNames = new List<string>();
			for(int i = 0; i < this.RoleLinks.Count; i++)
			{
				if(this.RoleLinks[i].ViewOnly == viewOnly)
				{
					roleNames.Add(this.RoleLinks[i].RoleName);
				}
			}
			return roleNames.ToArray();
		}

		public string[] GetAllowedToViewRoleNames()
		{
			return this.GetRoleNames(true);
		}
		public string[] GetAssignedToRoleNames()
		{
			return this.GetRoleNames(false);
		}
		/// <summary>
		/// Replaces only the links of the given kind and keeps the other kind. Example: links [V1,
		/// A1, V2] with viewOnly true become [A1] plus the new view-only links. The index advances
		/// only when nothing was removed, so no element is skipped.
		/// </summary>
		internal void SetRoles(BXRole[] roleAry, bool viewOnly)
		{
			if(roleAry == null) { throw new ArgumentNullException("roleAry"); }
			BXCatalogPriceType2RoleCollection links = this.RoleLinks;
			// When no collection was joined, a new one is stored under Roles so later reads of
			// RoleLinks see it.
			if(links == null)
			{
				links = new BXCatalogPriceType2RoleCollection();
				this.values["Roles"] = links;
			}
			else
			{
				for(int i = 0; i < links.Count; )
				{
					if(links[i].ViewOnly == viewOnly)
					{
						links.RemoveAt(i);
					}
					else
					{
						i++;
					}
				}
			}
			// New links take the current Id, which is 0 for an entity that has not been saved yet.
			int priceTypeId = this.Id;
			for(int i = 0; i < roleAry.Length; i++)
			{
				links.Add(new BXCatalogPriceType2Role(priceTypeId, roleAry[i].RoleId, roleAry[i].RoleName, viewOnly));
			}
			// Marks the entity dirty so the next save persists the link changes, even if no column
			// value changed.
			base.IsDirty = true;
		}
		public void SetAllowedToViewRoles(BXRole[] roleAry)
		{
			this.SetRoles(roleAry, true);
		}
		public void SetAssignedToRoles(BXRole[] roleAry)
		{
			this.SetRoles(roleAry, false);
		}

		/// <summary>
		/// Viewing is allowed through either the view-only or the assigned roles; buying requires
		/// an assigned role.
		/// </summary>
		public bool IsUserAuthorizedToView(IEnumerable<BXRole> userRoles)
		{
			return this.IsUserAuthorized(userRoles, this.GetAllowedToViewRoleNames()) || this.IsUserAuthorized(userRoles, this.GetAssignedToRoleNames());
		}
		public bool IsUserAuthorizedToBuy(IEnumerable<BXRole> userRoles)
		{
			return this.IsUserAuthorized(userRoles, this.GetAssignedToRoleNames());
		}
		/// <summary>
		/// An empty role list denies everyone, guests included. Names are compared
		/// case-insensitively by upper-casing both sides with the invariant culture. If no user
		/// role matches, or userRoles is null, access still passes when the list contains GUEST in
		/// any casing.
		/// </summary>
		private bool IsUserAuthorized(IEnumerable<BXRole> userRoles, string[] roleNames)
		{
			if(roleNames == null || roleNames.Length == 0)
			{
				return false;
			}

			if(userRoles != null)
			{
				foreach(string roleName in roleNames)
				{
					string upperRoleName = roleName.ToUpperInvariant();
					foreach(BXRole role in userRoles)
					{
						if(string.Equals(role.RoleName.ToUpperInvariant(), upperRoleName, StringComparison.Ordinal))
						{
							return true;
						}
					}
				}
			}
			return Array.FindIndex<string>(roleNames, delegate(string name) { return string.Equals("GUEST", name.ToUpperInvariant(), StringComparison.Ordinal); } ) >= 0;
		}

		public bool IsUserAuthorizedToView(BXUser user)
		{
			return this.IsUserAuthorized(user, this.GetAllowedToViewRoleNames()) || this.IsUserAuthorized(user, this.GetAssignedToRoleNames());
		}
		public bool IsUserAuthorizedToBuy(BXUser user)
		{
			return this.IsUserAuthorized(user, this.GetAssignedToRoleNames());
		}
		/// <summary>
		/// Same rules as the role-collection overload, but membership is checked with
		/// user.IsInRole. A null user gets only the GUEST check.
		/// </summary>
		private bool IsUserAuthorized(BXUser user, string[] roleNames)
		{
			if(roleNames == null || roleNames.Length == 0)
			{
				return false;
			}

			if(user == null || !user.IsInRole(roleNames))
			{
				return Array.FindIndex<string>(roleNames, delegate(string name) { return string.Equals("GUEST", name.ToUpperInvariant(), StringComparison.Ordinal); } ) >= 0;
			}
			return true;
		}

		#endregion
		#region Caching
		private static readonly string itemCacheKey = "_BX_CATALOG_PRICE_TYPE_ITEM_";
		/// <summary>
		/// Id 7 gives "_BX_CATALOG_PRICE_TYPE_ITEM_7_". The XmlId overload inserts "XML_", so "abc"
		/// gives "_BX_CATALOG_PRICE_TYPE_ITEM_XML_abc_" and the two key forms stay apart.
		/// </summary>
		private static string GetItemCacheKey(int id)
		{
			return itemCacheKey + id.ToString() + "_";
		}
		private static string GetItemCacheKey(string xmlId)
		{
			return itemCacheKey + "XML_" + xmlId + "_";
		}


		private static readonly string allCacheKey = "_BX_CATALOG_PRICE_TYPE_ALL_";
		private static object allSync = new object();

		/// <summary>
		/// Double-checked read of the full list. A fresh query is cached for 5 minutes with
		/// absolute expiration and low priority, and another array copy is returned to the caller.
		/// </summary>
		public static BXCatalogPriceType[] GetAll()
		{
			object cached = BXCacheManager.MemoryCache.Application.Get(allCacheKey);
			if(cached != null)
			{
				return cached as BXCatalogPriceType[];
			}
			lock(allSync)
			{
				cached = BXCacheManager.MemoryCache.Application.Get(allCacheKey);
				if(cached != null)
				{
					return cached as BXCatalogPriceType[];
				}
				BXCatalogPriceTypeCollection items = BXCatalogPriceType.GetList(null, null);
				BXCacheManager.MemoryCache.Application.Insert(allCacheKey, items.ToArray(), null, DateTime.Now.AddMinutes(5), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
				return items.ToArray();
			}
		}

		private static void RemoveCachedItems()
		{
			lock(allSync)
			{
				BXCacheManager.MemoryCache.Application.Remove(allCacheKey);
			}
		}

		private static object itemSync = new object();

		/// <summary>
		/// Ids of zero or less return null without a query. A miss is cached as a plain object, so
		/// the "as" cast yields null and repeated misses skip the database until the 5-minute entry
		/// expires.
		/// </summary>
		public static BXCatalogPriceType GetById(int id)
		{
			if(id <= 0) { return null; }
			lock(itemSync)
			{
				string cacheKey = BXCatalogPriceType.GetItemCacheKey(id);
				object cached = BXCacheManager.MemoryCache.Application.Get(cacheKey);
				if(cached != null)
				{
					return cached as BXCatalogPriceType;
				}
				BXCatalogPriceTypeCollection items = BXCatalogPriceType.GetList(new BXFilter(new BXFilterItem(BXCatalogPriceType.Fields.Id, BXSqlFilterOperators.Equal, id)), null, null, new BXQueryParams(BXPagingOptions.Top(1)));
				cached = ((items.Count > 0) ? items[0] : new object());
				BXCacheManager.MemoryCache.Application.Insert(cacheKey, cached, null, DateTime.Now.AddMinutes(5), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
				return cached as BXCatalogPriceType;
			}
		}

		/// <summary>
		/// Removes both the Id key and the XmlId key of the entity. The XmlId key is built from the
		/// property getter's value.
		/// </summary>
		private static void RemoveCachedItem(BXCatalogPriceType entity)
		{
			if(entity == null) { return; }
			lock(itemSync)
			{
				BXCacheManager.MemoryCache.Application.Remove(BXCatalogPriceType.GetItemCacheKey(entity.Id));
				BXCacheManager.MemoryCache.Application.Remove(BXCatalogPriceType.GetItemCacheKey(entity.XmlId));
			}
		}

		/// <summary>
		/// A null or empty xmlId throws instead of returning null. Hits and misses are cached like
		/// in GetById, but with a 60-second sliding expiration, so an entry read often stays
		/// cached.
		/// </summary>
		public static BXCatalogPriceType GetByXmlId(string xmlId)
		{
			if(string.IsNullOrEmpty(xmlId))
			{
				throw new ArgumentException("xmlId");
			}
			lock(itemSync)
			{
				string cacheKey = BXCatalogPriceType.GetItemCacheKey(xmlId);
				object cached = BXCacheManager.MemoryCache.Application.Get(cacheKey);
				if(cached != null)
				{
					return cached as BXCatalogPriceType;
				}

				BXCatalogPriceTypeCollection items = BXCatalogPriceType.GetList(
					new BXFilter(new BXFilterItem(BXCatalogPriceType.Fields.XmlId, BXSqlFilterOperators.Equal, xmlId)), 
					null, null, new BXQueryParams(BXPagingOptions.Top(1)));
				cached = ((items.Count > 0) ? items[0] : new object());
				BXCacheManager.MemoryCache.Application.Insert(cacheKey, cached, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromSeconds(60), System.Web.Caching.CacheItemPriority.Low, null);
				return cached as BXCatalogPriceType;
			}
		}
		#endregion
	}
}
