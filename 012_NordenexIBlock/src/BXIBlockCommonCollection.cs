using System.Collections.Generic;
using Nordenex.DataLayer;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Смешанный список раздела: подразделы (BXIBlockSection), за ними элементы (BXIBlockElement).
	/// </summary>
	public class BXIBlockCommonCollection : List<BXEntity>
	{
	}
}
