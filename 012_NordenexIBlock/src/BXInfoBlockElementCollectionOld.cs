using System;
using System.Collections.Generic;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Коллекция элементов инфоблока
	/// </summary>
	[Obsolete("use BXIBlockElement entity")]
	public class BXInfoBlockElementCollectionOld : List<BXInfoBlockElementOld>
	{


	}
}
