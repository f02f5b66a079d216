using Nordenex.IBlock;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Коллекция элемнтов инфоблока
	/// </summary>
	public class BXIBlockElementCollection : BXEntityCollection<BXIBlockElement, BXIBlockElementCollection, BXIBlockElement.Scheme>
	{
	}
}
