/*
 * Stores a user's saved order-form values as a data-layer entity in table b_SaleUserValues, tied
 * to a user and a customer type and given a name. The form values live in a single XML column.
 * SetValues writes them as <values><v id="code">text</v>...</values>, and GetValues reads them
 * back against the same order field collection, converting each value through
 * BXSaleOrderValueManager. The user and the customer type are joined entities loaded through the
 * scheme's join fields. VerifyEntry fills in the XML and the update time before base validation
 * runs.
 */
using System;
using System.Xml;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.IO;
using System.Security;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.DataTypes;

namespace Nordenex.Sale
{
	public class BXSaleUserProfile : BXEntity<BXSaleUserProfile, BXSaleUserProfileCollection, BXSaleUserProfile.Scheme>
	{
		#region Constructor
		public BXSaleUserProfile() : base() { }
		public BXSaleUserProfile(IBXTextEncoder textEncoder) : base(textEncoder) { }
		#endregion

		public override string ModuleId { get { return "sale"; } }
		public override string EntityId { get { return "SaleUserValues"; } }

		#region Fields

		#region Id
		public int Id { get { return this.GetValue<int>(Scheme.Fields.Id.Name); } }
		#endregion

		#region UserId
		public int UserId
		{
			get { return this.GetValue<int>(Scheme.Fields.UserId.Name); }
			set
			{
				// Removing the cached joined user makes the User property load the user that
				// matches the new id.
				this.SetValue(Scheme.Fields.UserId.Name, value);
				this.values.Remove("User");
			}
		}
		#endregion

		#region CustomerTypeId
		public int CustomerTypeId
		{
			get { return this.GetValue<int>(Scheme.Fields.CustomerTypeId.Name); }
			set
			{
				this.SetValue(Scheme.Fields.CustomerTypeId.Name, value);
				// The cached joined customer type is removed in the same way, under the join
				// field's name.
				this.values.Remove(Scheme.Fields.CustomerType.Name);
			}
		}
		#endregion

		#region Name
		public string Name
		{
			// The stored name is returned through the text encoder, while the setter stores its
			// value unencoded.
			get { return this.TextEncoder.Encode(this.GetValue<string>(Scheme.Fields.NameField.Name)); }
			set { this.SetValue(Scheme.Fields.NameField.Name, value); }
		}
		#endregion

		#endregion

		#region Joined
		#region BXUser User
		public BXUser User { get { return this.GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>(Scheme.Fields.User.Name, Scheme.Fields.User.Name, Scheme.Fields.UserId.Name); } }
		#endregion

		#region BXSaleCustomerType CustomerType
		public BXSaleCustomerType CustomerType { get { return this.GetJoinedEntity<BXSaleCustomerType, BXSaleCustomerTypeCollection, BXSaleCustomerType.Scheme>(Scheme.Fields.CustomerType.Name, Scheme.Fields.CustomerType.Name, Scheme.Fields.CustomerTypeId.Name); } }
		#endregion
		#endregion

		#region LastUpdatedUtc
		public DateTime LastUpdatedUtc { get { return this.GetDateTime(Scheme.Fields.LastUpdatedUtc.Name, DateTimeKind.Utc); } private set { this.SetValue(Scheme.Fields.LastUpdatedUtc.Name, value); } }
		/// <summary>
		/// The value is stored in UTC; this property converts it to local time on read and back to
		/// UTC on write.
		/// </summary>
		public DateTime LastUpdated { get { return this.GetDateTime(Scheme.Fields.LastUpdatedUtc.Name, DateTimeKind.Utc).ToLocalTime(); } set { this.SetValue(Scheme.Fields.LastUpdatedUtc.Name, value.ToUniversalTime()); } }

		#endregion

		#region public void SetValues(BXSaleOrderFieldCollection fields, BXCustomPropertyCollection values)
		/// <summary>
		/// A field is written only if both collections hold it with at least one non-null value,
		/// and each value gets its own v element. For example, code CITY with values A and B gives
		/// &lt;v id="CITY"&gt;A&lt;/v&gt;&lt;v id="CITY"&gt;B&lt;/v&gt;. With null inputs the
		/// column becomes the empty &lt;values&gt;&lt;/values&gt;.
		/// </summary>
		public void SetValues(BXSaleOrderFieldCollection fields, BXCustomPropertyCollection values)
		{
			StringBuilder b = new StringBuilder();

			b.Append("<values>");
			if (fields != null && values != null)
			{
				BXCustomProperty property;
				foreach (BXSaleOrderField field in fields)
				{
					if (values.TryGetValue(field.Code, out property)
						&& property != null && property.Values != null && property.Values.Count > 0)
					{
						foreach (object val in property.Values)
						{
							if (val == null)
								continue;
							b.Append("<v id=\"");
							b.Append(field.Code);
							b.Append("\">");
							// Escape turns characters such as < and & into entities, so the value
							// text cannot change the XML structure.
							b.Append(SecurityElement.Escape(BXSaleOrderValueManager.ConvertToString(val)));
							b.Append("</v>");
						}
					}
				}
			}
			b.Append("</values>");
			this.SetValue(Scheme.Fields.Values.Name, b.ToString());
			b.Length = 0;
		}
		#endregion

		#region public BXCustomPropertyCollection GetValues(BXSaleOrderFieldCollection fields)
		/// <summary>
		/// Returns an empty collection when fields is null or the column holds no text.
		/// </summary>
		public BXCustomPropertyCollection GetValues(BXSaleOrderFieldCollection fields)
		{
			BXCustomPropertyCollection values = new BXCustomPropertyCollection();
			if (fields == null)
				return values;

			string xmlStr = this.GetValue<string>("Values");
			if (string.IsNullOrEmpty(xmlStr))
				return values;
			
			using (StringReader stream = new StringReader(xmlStr))
			using (XmlReader reader = XmlReader.Create(stream))
			{
				while (reader.NodeType != XmlNodeType.Element && reader.Read());

				// After the skip loop the reader is on the root element, and a self-closing root
				// holds no values.
				if (reader.NodeType == XmlNodeType.Element && reader.IsEmptyElement)
					return values;

				string id, value;
				BXSaleOrderField field;
				BXCustomProperty property;
				// Every non-empty element after the root is read as a value: its id attribute
				// names the field, and the reader steps onto the text before reading it.
				// Self-closing elements are skipped.
				while (reader.Read())
				{
					if (reader.NodeType == XmlNodeType.Element && !reader.IsEmptyElement)
					{
						id = reader.GetAttribute("id");
						reader.Read();
						value = reader.ReadContentAsString();

						// Ids that are not in the given fields are ignored.
						field = fields[id];
						if (field != null)
						{
							if (!values.TryGetValue(id, out property))
							{
								// The first value for an id creates the property with that field's
								// id, database type and multiplicity.
								values[id] = property = new BXCustomProperty(id, field.Id, field.CustomType.DbType, field.Multiple, null);
							}
							else if (!property.IsMultiple)
							{
								// For a single-valued field only the first stored value is kept,
								// and later duplicates are skipped.
								continue;
							}

							// The text is converted back using the property's database type, which
							// reverses the ConvertToString call in SetValues.
							property.Values.Add(BXSaleOrderValueManager.ConvertFromString(property.DbType, value));
						}
					}
				}
			}

			return values;
		}
		#endregion

		/// <summary>
		/// A new entry with no Values set gets the empty XML root, and any entry with no update
		/// time gets the current UTC time; both happen before the base checks run.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			// Values
			if (this.IsNew && !this.values.ContainsKey(Scheme.Fields.Values.Name))
				this.SetValue(Scheme.Fields.Values.Name, "<values></values>");

			// LastUpdatedUtc
			if (!this.values.ContainsKey(Scheme.Fields.LastUpdatedUtc.Name))
				this.LastUpdatedUtc = DateTime.UtcNow;

			return base.VerifyEntry();
		}

		#region Scheme class
		public class Scheme : BXScheme<Scheme>
		{
			#region Scheme()
			static Scheme()
			{
				// Maps the entity to table b_SaleUserValues and registers each column and join
				// under the names defined in Fields.
				SetTable("b_SaleUserValues", "SaleUserValues");

				AddField(Fields.Id.Name, new BXTableField(Fields.Id.Name, SqlDbType.Int, 0, false, true, true));

				AddField(Fields.UserId.Name, new BXTableField(Fields.UserId.Name, SqlDbType.Int, 0, false));
				AddField(Fields.CustomerTypeId.Name, new BXTableField(Fields.CustomerTypeId.Name, SqlDbType.Int, 0, false));

				AddField(Fields.NameField.Name, new BXTableField(Fields.NameField.Name, SqlDbType.NVarChar, 255, false));

				AddField(Fields.Values.Name, new BXTableField(Fields.Values.Name, SqlDbType.Xml, 0, false));

				// The default value generator also supplies the current UTC time for the update
				// column.
				AddField(Fields.LastUpdatedUtc.Name, new BXTableField(Fields.LastUpdatedUtc.Name, SqlDbType.DateTime, false, new BXTableFieldDefaultValueGenerator(delegate(BXTableField x) { return DateTime.UtcNow; })));

				// User
				AddField(
					Fields.User.Name,
					new BXSchemeField(
						Fields.User.Name, typeof(BXUser),
						new BXSchemeField.BXAssignField(SelectField(Fields.UserId.Name), "ID", "U", false)
					));
				// The customer type join matches CustomerTypeId against the type's Id field under
				// alias CT, just as the user join above matches UserId against the user's ID
				// column under alias U.
				AddField(
					Fields.CustomerType.Name,
					new BXSchemeField(
						Fields.CustomerType.Name, typeof(BXSaleCustomerType),
						new BXSchemeField.BXAssignField(SelectField(Fields.CustomerTypeId.Name), BXSaleCustomerType.Fields.Id.Name, "CT", false)
					));
			}
			#endregion

			#region Id
			public BXSchemeFieldBase Id { get { return this.GetField(Fields.Id.Name); } }
			#endregion

			#region User
			public BXUser.Scheme User { get { return (BXUser.Scheme)((Nordenex.DataLayer.BXSchemeField)this.GetField(Scheme.Fields.User.Name)).Scheme; } }
			#endregion

			#region CustomerType
			public BXSaleCustomerType.Scheme CustomerType { get { return (BXSaleCustomerType.Scheme)((Nordenex.DataLayer.BXSchemeField)this.GetField(Scheme.Fields.CustomerType.Name)).Scheme; } }
			#endregion

			#region Name
			public BXSchemeFieldBase Name { get { return this.GetField(Fields.NameField.Name); } }
			#endregion

			#region LastUpdatedUtc
			/// <summary> LastUpdated </summary>
			public BXSchemeFieldBase LastUpdatedUtc { get { return this.GetField(Fields.LastUpdatedUtc.Name); } }
			#endregion

			#region Scheme.Fields
			/// <summary>
			/// Each nested class holds only a Name constant. The name column's class is called
			/// NameField because C# forbids a member with the same name as its enclosing type, so a
			/// class named Name could not hold a Name constant.
			/// </summary>
			public new class Fields
			{
				public Fields(){}

				/// <summary> Id </summary>
				public class Id { public const string Name = "Id"; }

				/// <summary> UserId </summary>
				public class UserId { public const string Name = "UserId"; }

				/// <summary> CustomerTypeId </summary>
				public class CustomerTypeId { public const string Name = "CustomerTypeId"; }

				/// <summary> Name </summary>
				public class NameField { public const string Name = "Name"; }

				/// <summary> Values </summary>
				public class Values { public const string Name = "Values"; }


				/// <summary> User (join) </summary>
				public class User { public const string Name = "User"; }

				/// <summary> Person Type (join) </summary>
				public class CustomerType { public const string Name = "CustomerType"; }


				/// <summary> LastUpdatedUtc </summary>
				public class LastUpdatedUtc { public const string Name = "LastUpdatedUtc"; }
			}
			#endregion
		}
		#endregion
	}
}
