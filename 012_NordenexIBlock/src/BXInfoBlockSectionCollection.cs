/*
 * Declares two section collections: BXIBlockSectionCollection is the data-layer entity collection
 * of BXIBlockSection, and BXInfoBlockSectionCollectionOld is a plain List of BXInfoBlockSectionOld
 * items.
 */
using System;
using System.Collections.Generic;

namespace Nordenex.IBlock
{
	public class BXIBlockSectionCollection : Nordenex.DataLayer.BXEntityCollection<BXIBlockSection, BXIBlockSectionCollection, BXIBlockSection.Scheme>
	{
        public BXIBlockSectionCollection()
			: base()
		{
		}		
	}
	
	[Obsolete("use BXIBlockSection instead")]
    public class BXInfoBlockSectionCollectionOld : List<BXInfoBlockSectionOld>
	{
		public BXInfoBlockSectionCollectionOld()
			: base()
		{
		}
	}
}
