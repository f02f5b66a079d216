using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Nordenex.DataTypes
{
	/// <summary>
	/// Bag of named values of any type (posted values, action parameters); names are compared
	/// as the other parameter bags compare them.
	/// </summary>
	[Serializable]
	public class BXCommonBag : BXParamsBag<object>
	{
		public BXCommonBag()
		{
		}

		public BXCommonBag(IDictionary<string, object> source)
			: base(source)
		{
		}

		protected BXCommonBag(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
