using Nordenex.DataLayer;
using System.Data;
namespace Nordenex.Currency
{
	public partial class  BXExchangeRate
	{
		/// <summary>
		/// Схема данной сущности.
		/// </summary>
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Table b_CurrencyExchRate with alias CurExRate; the fields below map entity names
				// to its columns.
				SetTable("b_CurrencyExchRate", "CurExRate");

				// The Id column ID is the key; the entity sets it only from the database.
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("CurrencyId", new BXTableField("CurrencyId", SqlDbType.Int, false, 0));
				AddField("Value", new BXTableField("Value", SqlDbType.Decimal, false, 0.0m));
				AddField("Issued", new BXTableField("Issued", SqlDbType.DateTime, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				// XmlId is the only nullable column, up to 256 characters; Issued and both UTC
				// stamps are required.
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

                // Joined field Currency: the value of CurrencyId is matched against the ID column
                // of the currency table under alias RC; GetJoinedEntity reads this field when
                // Currency is first accessed.
                BXSchemeField curf = new BXSchemeField("Currency", typeof(BXCurrency), new BXSchemeField.BXAssignField(SelectField("CurrencyId"),
                    "ID", "RC", false));
                AddField("Currency", curf);
			}

			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.Id"/>
			/// </summary>
			public BXSchemeFieldBase Id { get { return this.GetField("Id"); } }
			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.CurrencyId"/>
			/// </summary>
			public BXSchemeFieldBase CurrencyId { get { return this.GetField("CurrencyId"); } }
            /// <summary>
            /// Схема поля <see cref="BXExchangeRate.Currency"/>
            /// </summary>
            public BXCurrency.Scheme Currency { get { return (BXCurrency.Scheme)((BXSchemeField)this.GetField("Currency")).Scheme; } }
			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.Value"/>
			/// </summary>
			public BXSchemeFieldBase Value { get { return this.GetField("Value"); } }
			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.Issued"/>
			/// </summary>
			public BXSchemeFieldBase Issued { get { return this.GetField("Issued"); } }
			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.CreatedUtc"/>
			/// </summary>
			public BXSchemeFieldBase CreatedUtc { get { return this.GetField("CreatedUtc"); } }
			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.LastUpdatedUtc"/>
			/// </summary>
			public BXSchemeFieldBase LastUpdatedUtc { get { return this.GetField("LastUpdatedUtc"); } }
			/// <summary>
			/// Схема поля <see cref="BXExchangeRate.XmlId"/>
			/// </summary>
			public BXSchemeFieldBase XmlId { get { return this.GetField("XmlId"); } }
		}
	}
}
