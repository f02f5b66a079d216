using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Коллекция типов инфоблоков
	/// </summary>
	public class BXIBlockTypeCollection : BXEntityCollection<BXIBlockType, BXIBlockTypeCollection, BXIBlockType.Scheme>
	{
	}
}
