using System;
using System.Data;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services.Location;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Security;
using Nordenex.Components;


namespace Nordenex.Services.Location
{
	partial class BXLocationGroup
	{
		#region Sheme
		/// <summary>
		/// This class represents a entity scheme.
		/// </summary>
		public partial class Scheme : BXScheme<Scheme> // customization is allowed
		{
			/// <summary>
			/// Scheme class constructor.
			/// </summary>
			static Scheme() // customization is allowed
			{
				// Each AddField key must match the property names used by the entity and by
				// GetField below. The "Id" key maps to the "ID" column.
				SetTable("b_LocationGroup", "LctGp");
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				// The length 512 agrees with the Name max-length remark, and 256 agrees with the
				// XmlId remark.
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 512, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastUpdatedUtc", new BXTableField("LastUpdatedUtc", SqlDbType.DateTime, false));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}

			/// <summary>
			/// A field that is primary key.
			/// </summary>
			public BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}

			/// <summary>
			/// Group name.
			/// </summary>
			public BXSchemeFieldBase Name
			{
				get { return GetField("Name"); }
			}

			public BXSchemeFieldBase CreatedUtc
			{
				get { return GetField("CreatedUtc"); }
			}

			public BXSchemeFieldBase LastUpdatedUtc
			{
				get { return GetField("LastUpdatedUtc"); }
			}

			public BXSchemeFieldBase XmlId
			{
				get { return GetField("XmlId"); }
			}
		}
		#endregion
	}
}
