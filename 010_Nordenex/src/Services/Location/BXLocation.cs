/*
 * Maps a location record onto the b_Location table through the data layer's entity base. A
 * location holds a country code, region, native name, postal code, two UTC timestamps and an
 * XmlId. Each property reads and writes a named value whose key matches a field registered in the
 * nested Scheme's static constructor, so a key renamed on one side only no longer links to its
 * column. VerifyEntry stamps the timestamps before the base check runs. Region is loaded as a
 * joined entity through the scheme's Region field, which joins on RegionId.
 */
#region Using directives

using System;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Main;

#endregion

namespace Nordenex.Services.Location
{
	public class BXLocation : BXEntity<BXLocation, BXLocationCollection, BXLocation.Scheme>
	{
		#region BXEntity overrides

		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "Location"; }
		}

		protected override string CustomFieldsKey
		{
			get {
				return EntityId;
			}
		}

		/// <summary>
		/// The id argument is ignored, so every location resolves to the same custom-fields key,
		/// "Location", as CustomFieldsKey does.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return EntityId;
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// LastUpdatedUtc is refreshed on every verify, and CreatedUtc copies it only for a new
			// entry, so a freshly created location has equal created and updated times.
			LastUpdatedUtc = DateTime.UtcNow;
			if (IsNew)
				CreatedUtc = LastUpdatedUtc;

			return base.VerifyEntry();
		}

		#endregion

		/// <summary>
		/// Идентификатор местоположения в БД
		/// </summary>
		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			set { SetValue("Id", value); }
		}

		/// <summary>
		/// ISO код страны
		/// </summary>
		public string CountryCode
		{
			get { return GetValueOrDefault<string>("CountryCode", String.Empty); }
			// A null assignment is stored as an empty string, which matches the column's
			// empty-string default.
			set { SetValue("CountryCode", value ?? String.Empty); }
		}

		/// <summary>
		/// Возвращает страну, соответствующую ISO коду <see cref="CountryCode"/>
		/// </summary>
		/// <returns>Страна, с ISO кодом <see cref="CountryCode"/></returns>
		public BXCountry GetCountry()
		{
			return BXCountry.GetByCode(CountryCode);
		}

		/// <summary>
		/// Идентификатор региона, к которому принадлежит это местоположение
		/// </summary>
		public int RegionId
		{
			get { return GetValueOrDefault<int>("RegionId", 0); }
			set { SetValue("RegionId", value); }
		}

		/// <summary>
		/// Регион, к которому принадлежит это местоположение
		/// </summary>
		public BXRegion Region
		{
			// Uses the "Region" scheme field declared in the static constructor, which joins
			// RegionId to the region's ID.
			get { return GetJoinedEntity<BXRegion, BXRegionCollection, BXRegion.Scheme>("Region", "Region", "RegionId"); }
		}

		/// <summary>
		/// Название на родном языке (напр. "Москва")
		/// </summary>
		public string NativeName
		{
			get { return GetValueOrDefault<string>("NativeName", String.Empty); }
			set { SetValue("NativeName", value ?? String.Empty); }
		}

		/// <summary>
		/// Почтовый код
		/// </summary>
		public string PostalCode
		{
			get { return GetValueOrDefault<string>("PostalCode", String.Empty); }
			set { SetValue("PostalCode", value ?? String.Empty); }
		}

		/// <summary>
		/// Дата создания
		/// </summary>
		public DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			// The setter is private, so in this class only VerifyEntry writes the creation time.
			private set { SetValue("CreatedUtc", value); }
		}

		/// <summary>
		/// Дата изменения
		/// </summary>
		public DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { SetValue("LastUpdatedUtc", value); }
		}

		public string XmlId
		{
			get
			{
				// The stored value is passed through TextEncoder on every read, while the setter
				// stores what it is given unchanged.
				return TextEncoder.Encode(GetValue<string>("XmlId"));
			}
			set
			{
				SetValue("XmlId", value);
			}
		}

		#region Nested types

		/// <summary>
		/// Represents entity schema
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Every field added below belongs to this table, and queries use the alias "Lct"
				// for it.
				SetTable("b_Location", "Lct");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				// The country code is a fixed two-character column, matching the two-letter ISO
				// code the property describes.
				AddField("CountryCode", new BXTableField("CountryCode", SqlDbType.Char, 2, false, String.Empty));
				AddField("RegionId", new BXTableField("RegionId", SqlDbType.Int, false, 0));
				// SQL Server pads an nchar(9) value with spaces, so a shorter postal code is held
				// at nine characters in the database.
				AddField("PostalCode", new BXTableField("PostalCode", SqlDbType.NChar, 9, false, String.Empty));
				AddField("NativeName", new BXTableField("NativeName", SqlDbType.NVarChar, 512, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

				// Region is a scheme field rather than a table column: it joins RegionId to the ID
				// column of BXRegion under the alias "LR".
				AddField("Region", new BXSchemeField("Region", typeof(BXRegion), new BXSchemeFieldBase.BXAssignField(SelectField("RegionId"), "ID", "LR", false)));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase CountryCode { get { return GetField("CountryCode"); } }
			public BXSchemeFieldBase RegionId { get { return GetField("RegionId"); } }
			/// <summary>
			/// Returns the region's own scheme, so queries can reach fields of the joined region
			/// through this location's scheme.
			/// </summary>
			public BXRegion.Scheme Region { get { return (BXRegion.Scheme)((BXSchemeField)GetField("Region")).Scheme; } }
			public BXSchemeFieldBase PostalCode { get { return GetField("PostalCode"); } }
			public BXSchemeFieldBase NativeName { get { return GetField("NativeName"); } }
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}
		#endregion
	}
}
