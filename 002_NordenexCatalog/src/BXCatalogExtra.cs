using System;
using System.Data;

namespace Nordenex.Catalog
{
	/// <summary>
	/// Represents entry in "b_CatalogExtra" database table.
	/// </summary>
	public class BXCatalogExtra : DataLayer.BXEntity<BXCatalogExtra, BXCatalogExtraCollection, BXCatalogExtra.Scheme>
	{
		#region Primary properties

		/// <summary>
		/// Gets or sets entry ID.
		/// </summary>
		public int Id
		{
			get { return GetValueOrDefault("Id", 0); }
			set { this.SetValue("Id", value); }
		}

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		public string Name
		{
			get { return GetValueOrDefault("Name", String.Empty); }
			// A null name is stored as an empty string, matching the non-nullable column that
			// defaults to empty.
			set { this.SetValue("Name", value ?? String.Empty); }
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		public decimal Value
		{
			get { return GetValueOrDefault("Value", 0.0M); }
			set { this.SetValue("Value", value); }
		}

		/// <summary>
		/// Gets the date and time when entry was created, in UTC.
		/// </summary>
		public DateTime CreatedUtc
		{
			// The stored value is read back with its kind set to UTC, since the column keeps no
			// kind of its own.
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			private set { this.SetValue("CreatedUtc", value); }
		}

		/// <summary>
		/// Gets the date and time when entry was last updated, in UTC.
		/// </summary>
		public DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { this.SetValue("LastUpdatedUtc", value); }
		}

		/// <summary>
		/// Gets or sets the external identifier.
		/// </summary>
		public string XmlId
		{
			// The getter returns the encoded form, so reading and writing back the same value may
			// not round-trip.
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { this.SetValue("XmlId", value); }
		}
		#endregion

		#region Overrides

		/// <summary>
		/// Gets the module identifier to which the entery belongs.
		/// </summary>
		public override string ModuleId
		{
			get { return BXCatalogModuleConfiguration.Id; }
		}

		/// <summary>
		/// Gets the entery identifier.
		/// </summary>
		public override string EntityId
		{
			get { return "CatalogExtra"; }
		}

		/// <summary>
		/// Every entry shares one custom fields key, so custom fields are defined per entity type
		/// rather than per entry.
		/// </summary>
		protected override string CustomFieldsKey
		{
			get { return "CatalogExtra"; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return "CatalogExtra";
		}
		#endregion

		#region Overrides

		/// <summary>
		/// Verifies entry before saving.
		/// </summary>
		protected override DataLayer.BXModifyStatus VerifyEntry()
		{
			// Both timestamps are stamped here just before saving, so callers cannot set them; a
			// new entry gets equal creation and update times.
			LastUpdatedUtc = DateTime.UtcNow;

			if (IsNew)
				CreatedUtc = LastUpdatedUtc;

			return base.VerifyEntry();
		}
		#endregion

		#region Scheme

		/// <summary>
		/// Describes the columns of "b_CatalogExtra" database table.
		/// </summary>
		public class Scheme : DataLayer.BXScheme<Scheme>
		{
			/// <summary>
			/// Field names used in the property accessors must match the keys registered here
			/// exactly.
			/// </summary>
			static Scheme()
			{
				SetTable("b_CatalogExtra", "Extra");
				// The Id column is an integer with no length and is not nullable; the flags after
				// it mark it as the key.
				AddField("Id", new DataLayer.BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new DataLayer.BXTableField("Name", SqlDbType.NVarChar, 256, false, (object)String.Empty));
				AddField("Value", new DataLayer.BXTableField("Value", SqlDbType.Decimal, false, (object)0.0M));
				AddField("CreatedUtc", new DataLayer.BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new DataLayer.BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				// XmlId is the only nullable column.
				AddField("XmlId", new DataLayer.BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}

			public DataLayer.BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}

			public DataLayer.BXSchemeFieldBase Name
			{
				get { return GetField("Name"); }
			}

			public DataLayer.BXSchemeFieldBase Value
			{
				get { return GetField("Value"); }
			}

			public DataLayer.BXSchemeFieldBase CreatedUtc
			{
				get { return GetField("CreatedUtc"); }
			}

			public DataLayer.BXSchemeFieldBase LastUpdatedUtc
			{
				get { return GetField("LastUpdatedUtc"); }
			}

			public DataLayer.BXSchemeFieldBase XmlId
			{
				get { return GetField("XmlId"); }
			}
		}
		#endregion
	}
}
