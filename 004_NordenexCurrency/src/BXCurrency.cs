using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Currency
{
	/// <summary>
	/// Представляет валюту. Курсы валюты к основной хранятся в <see cref="BXExchangeRate"/>.
	/// </summary>
	public class BXCurrency : BXEntity<BXCurrency, BXCurrencyCollection, BXCurrency.Scheme>
	{
		/// <summary>
		/// Идентификаторы разрешений модуля валют.
		/// </summary>
		public static class Operations
		{
			/// <summary>Управление валютами.</summary>
			public static readonly string AdminManagement = "CurrencyAdminManagement";

			/// <summary>
			/// Возвращает идентификаторы разрешений модуля.
			/// </summary>
			public static string[] GetNames()
			{
				return new string[] { AdminManagement };
			}
		}

		/// <summary>
		/// Схема данной сущности.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Table b_Currency with alias Cur; the exchange rates refer to its ID column.
				SetTable("b_Currency", "Cur");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Iso4217AlphaCode", new BXTableField("Iso4217AlphaCode", SqlDbType.VarChar, 3, false, string.Empty));
				AddField("IsNational", new BXTableField("IsNational", SqlDbType.Bit, false, false));
				AddField("LocalizationXml", new BXTableField("LocalizationXml", SqlDbType.Xml, true));
			}

			/// <summary>
			/// Схема поля <see cref="BXCurrency.Id"/>
			/// </summary>
			public BXSchemeFieldBase Id { get { return this.GetField("Id"); } }
			/// <summary>
			/// Схема поля <see cref="BXCurrency.Iso4217AlphaCode"/>
			/// </summary>
			public BXSchemeFieldBase Iso4217AlphaCode { get { return this.GetField("Iso4217AlphaCode"); } }
			/// <summary>
			/// Схема поля <see cref="BXCurrency.IsNational"/>
			/// </summary>
			public BXSchemeFieldBase IsNational { get { return this.GetField("IsNational"); } }
		}

		#region Properties

		/// <summary>
		/// Получает идентификтор записи в таблице.
		/// </summary>
		public int Id
		{
			get { return this.GetValueOrDefault<int>("Id", 0); }
			set { this.SetValue("Id", value); }
		}

		/// <summary>
		/// Получает или задает буквенный код валюты по ISO 4217, например RUB.
		/// </summary>
		public string Iso4217AlphaCode
		{
			get { return this.GetValueOrDefault<string>("Iso4217AlphaCode", string.Empty); }
			set { this.SetValue("Iso4217AlphaCode", value ?? string.Empty); }
		}

		/// <summary>
		/// Получает или задает признак основной (национальной) валюты сайта; курсы остальных валют задаются к ней.
		/// </summary>
		public bool IsNational
		{
			get { return this.GetValueOrDefault<bool>("IsNational", false); }
			set { this.SetValue("IsNational", value); }
		}

		#endregion

		#region Localization

		private BXCurrencyLocalizationInfo[] localizations = null;

		/// <summary>
		/// Получает или задает данные о валюте в локализациях сайта.
		/// </summary>
		public BXCurrencyLocalizationInfo[] LocalizationInfos
		{
			get
			{
				// Parsed once from the stored XML and kept on the instance; the setter replaces
				// the array and VerifyEntry writes it back as XML.
				if (localizations != null)
					return localizations;

				string s = this.GetValueOrDefault<string>("LocalizationXml", string.Empty);
				if (string.IsNullOrEmpty(s))
					return localizations = new BXCurrencyLocalizationInfo[0];

				List<BXCurrencyLocalizationInfo> lst = new List<BXCurrencyLocalizationInfo>();
				using (StringReader sr = new StringReader(s))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					settings.IgnoreWhitespace = true;
					settings.IgnoreComments = true;
					settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;
					settings.CloseInput = false;
					using (XmlReader xmlReader = XmlReader.Create(sr, settings))
					{
						while (xmlReader.Read())
						{
							BXCurrencyLocalizationInfo liAdded = new BXCurrencyLocalizationInfo(xmlReader);
							if (liAdded.IsEmpty())
								continue;

							// A later entry for the same locale replaces an earlier one.
							int idx = lst.FindIndex(delegate(BXCurrencyLocalizationInfo li) { return string.Equals(li.LocaleName, liAdded.LocaleName, StringComparison.OrdinalIgnoreCase); });
							if (idx >= 0)
								lst[idx] = liAdded;
							else
								lst.Add(liAdded);
						}
					}
				}
				return localizations = lst.ToArray();
			}
			set
			{
				this.localizations = value ?? new BXCurrencyLocalizationInfo[0];
				this.SetValue("LocalizationXml", string.Empty);
			}
		}

		/// <summary>
		/// Returns the localization of the current site locale, or null when the currency has none.
		/// </summary>
		private BXCurrencyLocalizationInfo GetCurrentLocalizationInfo()
		{
			string localeName = BXLoc.CurrentLocale;
			foreach (BXCurrencyLocalizationInfo li in this.LocalizationInfos)
				if (string.Equals(li.LocaleName, localeName, StringComparison.OrdinalIgnoreCase))
					return li;
			return null;
		}

		/// <summary>
		/// Возвращает знак валюты в текущей локализации; если он не задан, возвращается код валюты по ISO 4217.
		/// </summary>
		public string GetSymbol()
		{
			BXCurrencyLocalizationInfo li = GetCurrentLocalizationInfo();
			return li != null && li.Symbol.Length > 0 ? li.Symbol : this.Iso4217AlphaCode;
		}

		/// <summary>
		/// Возвращает денежную сумму в этой валюте в виде строки по формату текущей локализации.
		/// </summary>
		/// <remarks>
		/// The localization format is a numeric format string in which the sign ¤ stands for the
		/// currency symbol, e.g. "#,##0.00 ¤" gives "1,234.50 руб."; without a format the
		/// culture's currency format is used with this currency's symbol.
		/// </remarks>
		public string MoneyToString(decimal value)
		{
			NumberFormatInfo nfi = (NumberFormatInfo)BXLoc.CurrentCulture.NumberFormat.Clone();
			nfi.CurrencySymbol = GetSymbol();

			BXCurrencyLocalizationInfo li = GetCurrentLocalizationInfo();
			if (li == null || li.Format.Length == 0)
				return value.ToString("C", nfi);

			return value.ToString(li.Format.Replace("¤", "'" + nfi.CurrencySymbol + "'"), nfi);
		}

		#endregion

		#region Conversion

		/// <summary>
		/// Переводит сумму из этой валюты в валюту destinationCurrencyId (0 - основная валюта сайта).
		/// </summary>
		public decimal ConvertMoney(decimal value, int destinationCurrencyId)
		{
			return ConvertMoney(value, this.Id, destinationCurrencyId);
		}

		/// <summary>
		/// Переводит сумму из валюты source в валюту destination по текущим курсам.
		/// </summary>
		public static decimal ConvertMoney(decimal value, BXCurrency source, BXCurrency destination)
		{
			return ConvertMoney(value, source.Id, destination.Id);
		}

		/// <summary>
		/// Переводит сумму из валюты sourceCurrencyId в валюту destinationCurrencyId по текущим курсам (0 - основная валюта сайта).
		/// </summary>
		public static decimal ConvertMoney(decimal value, int sourceCurrencyId, int destinationCurrencyId)
		{
			// The cross rate is the price of one unit of the source currency in the destination
			// currency, e.g. 10 at source rate 75.5 and destination rate 90.6 gives about 8.33.
			return value * BXExchangeRate.GetCrossRate(sourceCurrencyId, destinationCurrencyId);
		}

		#endregion

		#region Entity

		/// <summary>
		/// Writes the localizations back into LocalizationXml when they were read or set.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			if (this.localizations != null)
			{
				if (this.localizations.Length == 0)
					this.SetValue("LocalizationXml", string.Empty);
				else
				{
					StringBuilder sb = new StringBuilder();
					using (StringWriter tw = new StringWriter(sb))
					{
						XmlWriterSettings settings = new XmlWriterSettings();
						settings.CloseOutput = false;
						settings.ConformanceLevel = ConformanceLevel.Fragment;
						settings.OmitXmlDeclaration = true;
						settings.Indent = false;
						using (XmlWriter xmlWriter = XmlWriter.Create(tw, settings))
						{
							foreach (BXCurrencyLocalizationInfo li in this.localizations)
								li.WriteXml(xmlWriter);
						}
					}
					this.SetValue("LocalizationXml", sb.ToString());
				}
			}
			return base.VerifyEntry();
		}

		/// <summary>
		/// Перекрытый метод. Удаляет курсы валюты в той же транзакции, что и саму валюту.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXExchangeRate.Delete(this.Id, conn, trans);
		}

		protected override void CreateAfterSuccess()
		{
			ResetCache(this);
		}

		protected override void UpdateAfterSuccess()
		{
			ResetCache(this);
		}

		protected override void DeleteAfterSuccess()
		{
			ResetCache(this);
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXCurrencyModuleConfiguration.CurrencyEntityId;
		}

		/// <summary>
		/// Возвращает ключ, по которому хранятся пользовательские свойства сущности в модуле custom fields.
		/// </summary>
		protected override string CustomFieldsKey
		{
			get { return BXCurrencyModuleConfiguration.CurrencyEntityId; }
		}

		/// <summary>
		/// Возвращает идентификатор модуля, к которому относится данная сущность.
		/// </summary>
		public override string ModuleId
		{
			get { return BXCurrencyModuleConfiguration.Id; }
		}

		/// <summary>
		/// Возвращает код сущности.
		/// </summary>
		public override string EntityId
		{
			get { return BXCurrencyModuleConfiguration.CurrencyEntityId; }
		}

		#endregion

		#region Static

		private static readonly object nationalSync = new object();
		private static bool nationalIsLoaded = false;
		private static volatile BXCurrency national = null;

		/// <summary>
		/// Получает основную (национальную) валюту сайта или null, если она не задана.
		/// </summary>
		public static BXCurrency NationalCurrency
		{
			get
			{
				if (nationalIsLoaded)
					return national;

				lock (nationalSync)
				{
					if (nationalIsLoaded)
						return national;

					BXCurrencyCollection items = GetList(
						new BXFilter(new BXFilterItem(Fields.IsNational, BXSqlFilterOperators.Equal, true)),
						null,
						null,
						new BXQueryParams(new BXPagingOptions(0, 1)));
					national = items.Count > 0 ? items[0] : null;
					nationalIsLoaded = true;
					return national;
				}
			}
		}

		/// <summary>
		/// Получает идентификатор основной валюты сайта или 0, если она не задана.
		/// </summary>
		public static int NationalCurrencyId
		{
			get
			{
				BXCurrency nc = NationalCurrency;
				return nc != null ? nc.Id : 0;
			}
		}

		/// <summary>
		/// Получает российский рубль (RUB) или null, если такой валюты нет.
		/// </summary>
		public static BXCurrency Rub
		{
			get { return GetByAlphaCode("RUB"); }
		}

		private static readonly object itemSync = new object();
		private static readonly string itemCacheKey = "_BX_CURRENCY_ITEM_";

		private static string GetItemCacheKey(int id)
		{
			// The trailing underscore keeps id 1 from being a prefix of id 12.
			return itemCacheKey + id.ToString() + "_";
		}

		/// <summary>
		/// Возвращает валюту по идентификатору или null, если её нет.
		/// </summary>
		public static BXCurrency GetById(int id)
		{
			if (id <= 0)
				return null;

			lock (itemSync)
			{
				string cacheKey = GetItemCacheKey(id);
				BXCurrency item = BXCacheManager.MemoryCache.Application.Get(cacheKey) as BXCurrency;
				if (item != null)
					return item;

				BXCurrencyCollection lst = GetList(
					new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, id)),
					null,
					null,
					new BXQueryParams(new BXPagingOptions(0, 1)));
				if (lst.Count == 0)
					return null;

				BXCacheManager.MemoryCache.Application.Insert(cacheKey, lst[0], null, DateTime.Now.AddMinutes(5), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.Low, null);
				return lst[0];
			}
		}

		/// <summary>
		/// Возвращает валюту по буквенному коду ISO 4217 или null, если её нет.
		/// </summary>
		public static BXCurrency GetByAlphaCode(string alphaCode)
		{
			BXCurrencyCollection lst = GetList(
				new BXFilter(new BXFilterItem(Fields.Iso4217AlphaCode, BXSqlFilterOperators.Equal, alphaCode)),
				null,
				null,
				new BXQueryParams(new BXPagingOptions(0, 1)));
			return lst.Count > 0 ? lst[0] : null;
		}

		/// <summary>
		/// Forgets the cached national currency and the cached entry of the changed currency.
		/// </summary>
		private static void ResetCache(BXCurrency entity)
		{
			lock (nationalSync)
			{
				nationalIsLoaded = false;
				national = null;
			}
			lock (itemSync)
			{
				BXCacheManager.MemoryCache.Application.Remove(GetItemCacheKey(entity.Id));
			}
		}

		#endregion
	}
}
