/*
 * Declares two collection types for information blocks: BXIBlockCollection, an entity collection
 * over BXIBlock and its Scheme, and an obsolete plain list of BXInfoBlockOld.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

using Nordenex.Services;
using Nordenex.DataLayer;
using Nordenex.Services.Text;
using Nordenex.UI;
using System.Data.Common;
#endregion

namespace Nordenex.IBlock
{
	public class BXIBlockCollection : BXEntityCollection<BXIBlock, BXIBlockCollection, BXIBlock.Scheme>
	{
	}

	[Obsolete("use BXIBlock entity")]
	public class BXInfoBlockCollectionOld : List<BXInfoBlockOld>
	{
	}
}
