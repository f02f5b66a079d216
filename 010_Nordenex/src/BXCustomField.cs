using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

using Nordenex.DataLayer;
using Nordenex.DataTypes;
using Nordenex.Services;

namespace Nordenex
{
	/// <summary>
	/// Definition of a custom field of an entity: its name, custom type, labels and settings.
	/// Creating, changing or deleting a field reshapes the entity's value tables through
	/// <see cref="BXCustomEntityManager"/>.
	/// </summary>
	public class BXCustomField : BXEntity<BXCustomField, BXCustomFieldCollection, BXCustomField.Scheme>
	{
		#region metadata

		public override string ModuleId
		{
			get { return "Main"; }
		}

		public override string EntityId
		{
			get { return "CustomField"; }
		}

		#endregion

		#region fields

		public int Id
		{
			get { return GetValue<int>("Id"); }
		}

		public string OwnerEntityId
		{
			get { return GetValue<string>("OwnerEntityId"); }
			set { SetValue("OwnerEntityId", value); }
		}

		public string Name
		{
			get { return GetValue<string>("Name"); }
			set { SetValue("Name", CorrectName(value)); }
		}

		/// <summary>
		/// The name as it is used for the value column, see <see cref="CorrectName"/>.
		/// </summary>
		public string CorrectedName
		{
			get { return CorrectName(Name); }
		}

		public string CustomTypeId
		{
			get { return GetValue<string>("CustomTypeId"); }
			set { SetValue("CustomTypeId", value); }
		}

		/// <summary>
		/// Enum values of custom fields are stored with an empty field type.
		/// </summary>
		public string FieldType
		{
			get { return string.Empty; }
		}

		public string XmlId
		{
			get { return GetValue<string>("XmlId"); }
			set { SetValue("XmlId", value); }
		}

		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		public bool Multiple
		{
			get { return GetValue<bool>("Multiple"); }
			set { SetValue("Multiple", value); }
		}

		public bool Mandatory
		{
			get { return GetValue<bool>("Mandatory"); }
			set { SetValue("Mandatory", value); }
		}

		public BXCustomFieldFilterVisibility ShowInFilter
		{
			get { return (BXCustomFieldFilterVisibility)GetValue<int>("ShowInFilter"); }
			set { SetValue("ShowInFilter", (int)value); }
		}

		public bool EditInList
		{
			get { return GetValue<bool>("EditInList"); }
			set { SetValue("EditInList", value); }
		}

		public bool IsSearchable
		{
			get { return GetValue<bool>("IsSearchable"); }
			set { SetValue("IsSearchable", value); }
		}

		private BXParamsBag<object> settings;

		/// <summary>
		/// Settings of the field's custom type, kept serialized in one column.
		/// </summary>
		public BXParamsBag<object> Settings
		{
			get
			{
				if (settings == null)
				{
					string stored = GetValue<string>("Settings");
					settings = String.IsNullOrEmpty(stored) ? new BXParamsBag<object>() : BXParamsBag<object>.FromString(stored);
				}
				return settings;
			}
		}

		/// <summary>
		/// Sets the value a new property of this field gets.
		/// </summary>
		public void SetDefaultValue(object value)
		{
			Settings["DefaultValue"] = value;
		}

		private BXCustomFieldLocalizationCollection localization;

		/// <summary>
		/// Labels of the field, one entry per language, kept serialized in one column.
		/// </summary>
		public BXCustomFieldLocalizationCollection Localization
		{
			get
			{
				if (localization == null)
				{
					string stored = GetValue<string>("Localization");
					localization = (String.IsNullOrEmpty(stored) ? null : BXSerializer.Deserialize(stored) as BXCustomFieldLocalizationCollection)
						?? new BXCustomFieldLocalizationCollection();
				}
				return localization;
			}
		}

		private BXCustomFieldLocalization CurrentLocalization
		{
			get { return Localization[BXLoc.CurrentLocale]; }
		}

		/// <summary>
		/// Label in the current language; the field name when there is none.
		/// </summary>
		public string EditFormLabel
		{
			get
			{
				BXCustomFieldLocalization loc = CurrentLocalization;
				return loc != null && !String.IsNullOrEmpty(loc.EditFormLabel) ? loc.EditFormLabel : Name;
			}
		}

		public string ListColumnLabel
		{
			get
			{
				BXCustomFieldLocalization loc = CurrentLocalization;
				return loc != null && !String.IsNullOrEmpty(loc.ListColumnLabel) ? loc.ListColumnLabel : Name;
			}
		}

		#endregion

		#region constructors

		public BXCustomField() { }

		public BXCustomField(string ownerEntityId, string name, string customTypeId)
		{
			OwnerEntityId = ownerEntityId;
			Name = name;
			CustomTypeId = customTypeId;
		}

		#endregion

		#region routines

		/// <summary>
		/// Upper-cases the name and turns every character other than A-Z, digits and underscore
		/// into an underscore, for example "price-1" gives "PRICE_1".
		/// </summary>
		public static string CorrectName(string name)
		{
			if (String.IsNullOrEmpty(name))
				return string.Empty;

			StringBuilder sb = new StringBuilder(name.ToUpperInvariant());
			for (int i = 0; i < sb.Length; i++)
			{
				char c = sb[i];
				if (!((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_'))
					sb[i] = '_';
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns the fields of the entity, see <see cref="BXCustomEntityManager.GetFields(string)"/>.
		/// </summary>
		public static BXCustomFieldCollection GetEntityFields(string entityId)
		{
			return BXCustomEntityManager.GetFields(entityId);
		}

		#endregion

		#region custom logic implementation

		/// <summary>
		/// Settings and labels are written back before each save, as they are edited as objects.
		/// </summary>
		private void StoreSerializedValues()
		{
			if (settings != null)
				SetValue("Settings", settings.ToString());
			if (localization != null)
				SetValue("Localization", BXSerializer.Serialize(localization));
		}

		public override void Create(BXSqlConnection conn, BXSqlTransaction trans)
		{
			StoreSerializedValues();
			base.Create(conn, trans);
		}

		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			StoreSerializedValues();
			base.Update(conn, trans);
		}

		/// <summary>
		/// A new field gets its value column.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			BXCustomEntityManager.AddField(this);
		}

		protected override void UpdateAfterSuccess()
		{
			BXCustomEntityManager.UpdateField(this);
		}

		/// <summary>
		/// A deleted field loses its value column.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			BXCustomEntityManager.RemoveField(this);
		}

		#endregion

		public class Scheme : BXScheme<Scheme>
		{
			#region properties

			public BXSchemeFieldBase OwnerEntityId { get { return GetField("OwnerEntityId"); } }

			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }

			public BXSchemeFieldBase Localization { get { return GetField("Localization"); } }

			#endregion

			public Scheme()
			{
				SetTable("b_Custom_Field", "cf");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("OwnerEntityId", new BXTableField("OwnerEntityID", SqlDbType.VarChar, 255, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("CustomTypeId", new BXTableField("CustomTypeID", SqlDbType.VarChar, 255, false));
				AddField("XmlId", new BXTableField("XmlID", SqlDbType.NVarChar, 255, true));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 500));
				AddField("Multiple", new BXTableField("Multiple", SqlDbType.Bit, false, false));
				AddField("Mandatory", new BXTableField("Mandatory", SqlDbType.Bit, false, false));
				AddField("ShowInFilter", new BXTableField("ShowInFilter", SqlDbType.Int, false, 0));
				AddField("EditInList", new BXTableField("EditInList", SqlDbType.Bit, false, false));
				AddField("IsSearchable", new BXTableField("IsSearchable", SqlDbType.Bit, false, false));
				AddField("Settings", new BXTableField("Settings", SqlDbType.NVarChar, 0, true));
				AddField("Localization", new BXTableField("Localization", SqlDbType.NVarChar, 0, true));
			}
		}
	}
}
