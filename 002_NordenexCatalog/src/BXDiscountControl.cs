/*
 * Plain holders for discount condition settings. A control carries an ID, type and string value
 * plus named values; a condition variant lists its controls. Both collections are created empty on
 * first read.
 */
using System.Collections.Generic;

namespace Nordenex.Catalog
{
	public class BXDiscountControl
	{
		private Dictionary<string, string> values;

		public string Id { get; set; }
		public string TypeId { get; set; }
		public string StringValue { get; set; }
		public Dictionary<string, string> Values { 
			get 
			{ 
				// Created on first access, so reading never returns null, even after the setter
				// stored null.
				return this.values ?? (this.values = new Dictionary<string,string>()); 
			} 
			set
			{ 
				this.values = value; 
			} 
		}
	}

	public class BXDicountConditionVariant
	{
		private List<BXDiscountControl> control;

		public string Name { get; set; }
		public bool IsGroup { get; set; }
		public string TypeId { get; set; }
		public string DefaultSelectLabel { get; set; }
		public string ShowInTypes { get; set; }
		public List<BXDiscountControl> Control
		{
			get
			{
				// Same lazy creation as BXDiscountControl.Values.
				return this.control ?? (this.control = new List<BXDiscountControl>());
			}
			set
			{
				this.control = value;
			}
		}
	}
}
