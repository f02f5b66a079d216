/*
 * Describes how one order field is filled: a mapping type plus a text value. Both are stored in a
 * params bag and rebuilt from it, with the type as an integer under "type" and the text under
 * "value".
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.Sale
{
	public class BXSaleOrderFieldMapping
	{
		#region Fields

		private string value = "";

		#endregion


		#region Methods

		internal BXParamsBag<object> ToParamsBag()
		{
			return new BXParamsBag<object>
			{
				{ "type", (int)this.Type },
				{ "value", this.Value },
			};
		}

		internal static BXSaleOrderFieldMapping FromParamsBag(BXParamsBag<object> bag)
		{
			return new BXSaleOrderFieldMapping
			{
				Type    = (BXSaleOrderFieldMappingType)bag.GetInt("type"),
				Value   = bag.GetString("value"),
			};
		}

		#endregion


		#region Properties

		public BXSaleOrderFieldMappingType Type { get; set; }

		public string Value
		{
			get { return this.value; }
			// Value is never null: assigning null stores an empty string, so a null read back by
			// FromParamsBag also becomes empty.
			set { this.value = value ?? ""; }
		}

		#endregion
	}
}
