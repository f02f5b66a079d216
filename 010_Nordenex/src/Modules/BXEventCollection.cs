using System;
using System.Collections.Generic;

namespace Nordenex.Modules
{
	/// <summary>
	/// List of the handlers found for one event, in the order of the listener cache.
	/// </summary>
	public class BXEventCollection : List<BXEvent>
	{
	}
}
