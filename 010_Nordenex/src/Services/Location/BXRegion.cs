namespace Nordenex.Services.Location
{
	#region using

	using System;
	using System.Data;

	using Nordenex.DataLayer;
	using Nordenex.Configuration;
	using Nordenex.Services;
	#endregion

	/// <summary>
	/// Класс описывает строку таблицы b_Region
	/// Для манипуляции данными используйте следующие методы:
	///		Fetch	- загрузить строку с указанным Id из базы данных в объект
	///		Store	- сохранить значения полей объекта в строку с указанным Id в базе данных
	///		Add		- добавить значения полей объекта как новую строку в базу данных. После вызова этого
	///					метода свойство Id будет содержать идентификатор новой строки
	///		Delete	- удалить из базы данных строку с указанным Id
	/// </summary>
	public class BXRegion : BXEntity<BXRegion, BXRegionCollection, BXRegion.Scheme>
	{
		#region class Scheme

		/// <summary>
		/// Static constructor registers table b_Region with alias Rgn and the column mapping once
		/// per type; property names below must match these field keys.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_Region", "Rgn");
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				// Country code is a fixed two-character column.
				AddField("CountryCode", new BXTableField("CountryCode", SqlDbType.Char, 2, false, ""));
				AddField("NativeName", new BXTableField("NativeName", SqlDbType.NVarChar, 512, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase CountryCode { get { return GetField("CountryCode"); } }
			public BXSchemeFieldBase NativeName { get { return GetField("NativeName"); } }
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastUpdatedUtc { get { return GetField("LastUpdatedUtc"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}
		#endregion

		#region overrides

		public override string ModuleId { get { return "Main"; } }
		public override string EntityId { get { return "Region"; } }
		protected override string CustomFieldsKey { get { return "Region"; } }

		/// <summary>
		/// Every region shares one custom-fields key regardless of id.
		/// </summary>
		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return CustomFieldsKey;
		}

		/// <summary>
		/// Шаблонный метод перед обновлением. Переопределить для реализации своей проверки и изменения полей перед обновлением базы
		/// </summary>
		/// <returns>Возвращает код состояния обновления записи.</returns>
		protected override BXModifyStatus VerifyEntry()
		{
			// Runs before every save: LastUpdatedUtc is refreshed each time, and CreatedUtc is set
			// only for new rows, both from the same instant so they are equal on insert.
			LastUpdatedUtc = DateTime.UtcNow;
			if (IsNew)
				CreatedUtc = LastUpdatedUtc;

			// Base checks still run after timestamps are set.
			return base.VerifyEntry();
		}
		#endregion

		#region properties

		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			set { SetValue("Id", value); }
		}
		public string CountryCode
		{
			get { return GetValueOrDefault<string>("CountryCode", string.Empty); }
			// Null is stored as an empty string so the non-null column is never given null.
			set { SetValue("CountryCode", value ?? string.Empty); }
		}
		public BXCountry GetCountry()
		{
			// Looks up the country by the stored two-letter code.
			return BXCountry.GetByCode(CountryCode);
		}

		public string NativeName
		{
			get { return GetValueOrDefault<string>("NativeName", string.Empty); }
			set { SetValue("NativeName", value ?? string.Empty); }
		}

		public System.DateTime CreatedUtc
		{
			get { return GetDateTime("CreatedUtc", DateTimeKind.Utc); }
			// Setter is private; only VerifyEntry assigns the timestamps.
			private set { SetValue("CreatedUtc", value); }
		}

		public System.DateTime LastUpdatedUtc
		{
			get { return GetDateTime("LastUpdatedUtc", DateTimeKind.Utc); }
			private set { SetValue("LastUpdatedUtc", value); }
		}
		public string XmlId
		{
			// The getter returns the value passed through TextEncoder.Encode, not the raw stored
			// text.
			get { return TextEncoder.Encode(this.GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		#endregion
	}
	public class BXRegionCollection : BXEntityCollection<BXRegion, BXRegionCollection, BXRegion.Scheme>
	{
	}
}
