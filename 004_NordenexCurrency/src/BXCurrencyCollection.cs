namespace Nordenex.Currency
{
    /// <summary>
    /// Коллекция объектов класса BXCurrency
    /// </summary>
    public class BXCurrencyCollection : Nordenex.DataLayer.BXEntityCollection<BXCurrency, BXCurrencyCollection, BXCurrency.Scheme>
    {
    }
}
