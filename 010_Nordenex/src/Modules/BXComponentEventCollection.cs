using System;
using System.Collections.Generic;

namespace Nordenex.Modules
{
	/// <summary>
	/// List of component events, one per message.
	/// </summary>
	public class BXComponentEventCollection : List<BXComponentEvent>
	{
		public BXComponentEventCollection()
		{
		}

		public BXComponentEventCollection(IEnumerable<BXComponentEvent> collection)
			: base(collection)
		{
		}
	}
}
