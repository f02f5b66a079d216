using System;
using System.Data;

using Nordenex;
using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	/// <summary>
	/// Order field (order property) of one customer type, from the table b_SaleOrderField. Its
	/// values are kept per order by <see cref="BXSaleOrderValueManager"/> under the field code.
	/// </summary>
	public class BXSaleOrderField : BXEntity<BXSaleOrderField, BXSaleOrderFieldCollection, BXSaleOrderField.Scheme>
	{
		#region Constructors
		public BXSaleOrderField() : base() { }
		#endregion

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.ConstantId; }
		}

		public override string EntityId
		{
			get { return "SaleOrderField"; }
		}

		#region Properties
		public int Id
		{
			get { return GetValue<int>("Id"); }
		}

		public string Code
		{
			get { return GetValue<string>("Code"); }
			set { SetValue("Code", value); }
		}

		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}

		/// <summary>
		/// Identifier of the custom type that edits and stores the field's values.
		/// </summary>
		public string CustomTypeId
		{
			get { return GetValue<string>("CustomTypeId"); }
			set { SetValue("CustomTypeId", value); }
		}

		public BXCustomType CustomType
		{
			get { return BXCustomTypeManager.GetCustomType(CustomTypeId); }
		}

		public bool Multiple
		{
			get { return GetValue<bool>("Multiple"); }
			set { SetValue("Multiple", value); }
		}
		#endregion

		/// <summary>
		/// Fields of the customer type in sort order.
		/// </summary>
		public static BXSaleOrderFieldCollection GetCustomerFields(int customerTypeId)
		{
			return GetList(
				new BXFilter(new BXFilterItem(Fields.CustomerTypeId, BXSqlFilterOperators.Equal, customerTypeId)),
				new BXOrderBy(new BXOrderByPair(Fields.Sort, BXOrderByDirection.Asc)));
		}

		/// <summary>
		/// The field as a custom field (named by its code), so the custom type's formatting applies
		/// to its values.
		/// </summary>
		public BXCustomField GetCustomFieldAdapter()
		{
			BXCustomField field = new BXCustomField(EntityId, Code, CustomTypeId);
			field.SetValue("Id", Id);
			field.Multiple = Multiple;
			field.SetValue("Settings", GetValue<string>("Settings"));
			return field;
		}

		#region Scheme
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SaleOrderField", "SaleOrderField");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("CustomerTypeId", new BXTableField("CustomerTypeId", SqlDbType.Int, false));
				AddField("Code", new BXTableField("Code", SqlDbType.VarChar, 50, false));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 256, false));
				AddField("CustomTypeId", new BXTableField("CustomTypeId", SqlDbType.VarChar, 256, false));
				AddField("Multiple", new BXTableField("Multiple", SqlDbType.Bit, false, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 100));
				AddField("Settings", new BXTableField("Settings", SqlDbType.NVarChar, true));
			}

			public BXSchemeFieldBase CustomerTypeId { get { return GetField("CustomerTypeId"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
		}
		#endregion
	}
}
