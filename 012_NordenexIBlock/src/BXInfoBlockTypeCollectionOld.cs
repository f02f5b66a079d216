using System;
using System.Collections.Generic;

namespace Nordenex.IBlock
{
	/// <summary>
	/// Коллекция типов инфоблоков
	/// </summary>
	[Obsolete("use BXIBlockTypeCollection instead")]
	public class BXInfoBlockTypeCollectionOld : List<BXInfoBlockTypeOld>
	{
	}
}
