/*
 * Maps the enum-value entity to the b_Custom_Field_Enum table under alias cfe. The constructor
 * registers each column under a key, and each typed property fetches the registered field back by
 * that same key.
 */
using Nordenex.DataLayer;

namespace Nordenex
{
	partial class BXCustomFieldEnum
	{
		public class Scheme : BXScheme<Scheme>
		{
			#region properties

			public BXSchemeFieldBase Id
			{
				get { return GetField("Id"); }
			}

			public BXSchemeFieldBase FieldType
			{
				get { return GetField("FieldType"); }
			}

			public BXSchemeFieldBase FieldId
			{
				get { return GetField("FieldId"); }
			}

			public BXSchemeFieldBase Value
			{
				get { return GetField("Value"); }
			}

			public BXSchemeFieldBase Default
			{
				get { return GetField("Default"); }
			}

			public BXSchemeFieldBase Sort
			{
				get { return GetField("Sort"); }
			}

			public BXSchemeFieldBase XmlId
			{
				get { return GetField("XmlId"); }
			}

			#endregion

			/// <summary>
			/// The keys given to AddField must match the strings the properties pass to GetField,
			/// because the entity's GetValue/SetValue calls use the same keys.
			/// </summary>
			public Scheme()
			{
				SetTable("b_Custom_Field_Enum", "cfe");

				AddField("Id", new BXTableField("ID", System.Data.SqlDbType.Int, 0, false, true, true));
				AddField("FieldId", new BXTableField("FieldID", System.Data.SqlDbType.Int, false));
				AddField("FieldType", new BXTableField("FieldType", System.Data.SqlDbType.VarChar, 32, false, ""));
				AddField("Value", new BXTableField("Value", System.Data.SqlDbType.NVarChar, 255, false));
				// The column name is bracketed because DEFAULT is a reserved word in T-SQL.
				AddField("Default", new BXTableField("[Default]", System.Data.SqlDbType.Bit, false, false));
				AddField("Sort", new BXTableField("Sort", System.Data.SqlDbType.Int, false, 500));
				AddField("XmlId", new BXTableField("XmlID", System.Data.SqlDbType.NVarChar, 255, true));
			}
		}
	}
}
