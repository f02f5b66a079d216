using System;
using System.Collections.Generic;

namespace Nordenex.DataLayer
{
	/// <summary>
	/// Коллекция условий фильтра
	/// </summary>
	[Serializable]
	public class BXFilterCollection : List<IBXFilterItem>
	{
		public BXFilterCollection()
		{
		}
	}
}
