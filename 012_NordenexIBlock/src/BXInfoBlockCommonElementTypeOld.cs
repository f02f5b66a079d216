using System;
namespace Nordenex.IBlock
{
	/// <summary>
	/// Доступные типы параметров, по которым можно выделить группу элементов.
	/// </summary>
	[Obsolete("use BXIBlockCommonCollection instead")]
	public enum BXInfoBlockCommonElementTypeOld
	{
		/// <summary>
		/// Раздел инфоблока.
		/// </summary>
		Section =0,
		/// <summary>
		/// Элемент инфоблока.
		/// </summary>
		Element = 1,
	}
}
