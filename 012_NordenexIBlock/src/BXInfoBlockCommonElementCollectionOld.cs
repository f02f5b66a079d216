using System;
using System.Collections.Generic;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Смешанный список раздела: подразделы, за ними элементы.
	/// </summary>
	[Obsolete("use BXIBlockCommonCollection instead")]
	public class BXInfoBlockCommonElementCollectionOld : List<BXInfoBlockCommonElementOld>
	{
	}
}
