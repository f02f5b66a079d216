/*
 * Holds a name and value pair as an expandable property object; the two-argument constructor sets
 * both through the properties.
 */
using System;
using System.ComponentModel;

namespace Nordenex.UI
{
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class BXWebEditorTemplate
	{
		private string _name;
		[DefaultValue(null)]
		[NotifyParentProperty(true)]
		public string Value
		{
			get
			{
				return this._value;
			}
			set
			{
				this._value = value;
			}
		}

		string _value;
		[DefaultValue(null)]
		[NotifyParentProperty(true)]
		public string Name
		{
			get
			{
				return this._name;
			}
			set
			{
				this._name = value;
			}
		}

		public BXWebEditorTemplate() { }

		public BXWebEditorTemplate(String n, String v)
		{
			this.Name = n;
			this.Value = v;
		}
	}
}
