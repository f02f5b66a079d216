using System;
using Nordenex.DataLayer;

namespace Nordenex.Currency
{
	/// <summary>
	/// Коллекция объетов для работы с записями курсамм валют в таблице CurrencyExchRate.
    /// Каждая запись представляется объетом типая <see cref="BXExchangeRate"/>.
	/// </summary>
	[Serializable]
	public class BXExchangeRateCollection : BXEntityCollection<BXExchangeRate, BXExchangeRateCollection, BXExchangeRate.Scheme>
	{
	}
}
