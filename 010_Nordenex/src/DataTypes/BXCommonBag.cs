using System;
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

		protected BXCommonBag(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
