/*
 * Eagerly converts each element of a sequence with a caller-supplied delegate into an array, which
 * an implicit conversion then returns as the same stored TargetType[] every time.
 */
#region using

using Nordenex.UI;
using System;
using System.Collections.Generic;
using System.Web.UI;
using Nordenex.Services;

#endregion
namespace Nordenex.DataTypes
{
	public class BXToArray<SourceType, TargetType>
	{
		public delegate TargetType Converter(SourceType s);

		private TargetType[] data;

		public BXToArray(IEnumerable<SourceType> s, Converter c)
		{
			List<TargetType> temp = new List<TargetType>();

			foreach (SourceType t in s)
			{
				temp.Add(c(t));
			}

			data = temp.ToArray();
		}

		public static implicit operator TargetType[] (BXToArray<SourceType, TargetType> t)
		{
			return t.data;
		}
	}
}
