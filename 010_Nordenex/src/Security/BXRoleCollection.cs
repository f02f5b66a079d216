using System;
using System.Collections.Generic;

namespace Nordenex.Security
{
	public class BXRoleCollection : List<BXRole>
	{
		/// <summary>
		/// Returns RoleName values in list order; null names stay null.
		/// </summary>
		public string[] ToStringArray()
		{
			List<string> res = new List<string>();
			foreach (BXRole el in this)
			{
				res.Add(el.RoleName);
			}
			return res.ToArray();
		}

		/// <summary>
		/// Returns RoleId values in list order.
		/// </summary>
		public int[] ToIntArray()
		{
			return ConvertAll<int>(delegate(BXRole el) { return el.RoleId; }).ToArray();
		}
	}
}
