/*
 * Links one catalog price type to one role in b_CatalogPriceType2Role, keeping the role id, a copy
 * of its name and a ViewOnly flag on the row. The price type itself is joined through PriceTypeId
 * and cached until that id changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex.Catalog
{
	public class BXCatalogPriceType2Role : BXLinkedEntity<
		BXCatalogPriceType2Role, BXCatalogPriceType2RoleCollection, BXCatalogPriceType2Role.Scheme>
	{
		public override string ModuleId
		{
			get { return BXCatalogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "CatalogPriceType2Role"; }
		}

		public BXCatalogPriceType2Role() { }

		/// <summary>
		/// Assigns all four values through their setters, so PriceTypeId goes through the change
		/// check below.
		/// </summary>
		public BXCatalogPriceType2Role(int priceTypeId, int roleId, string roleName, bool viewOnly)
		{
			this.PriceTypeId = priceTypeId;
			this.RoleId = roleId;
			this.RoleName = roleName;
			this.ViewOnly = viewOnly;
		}

		public int PriceTypeId
		{
			get { return GetValueOrDefault<int>("PriceTypeId", 0); }
			set
			{
				// Only a different id is stored and drops the cached PriceType; assigning the same
				// id keeps the already joined entity.
				if (PriceTypeId != value)
				{
					this.SetValue("PriceTypeId", value);
					this.values.Remove("PriceType");
				}
			}
		}

		public BXCatalogPriceType PriceType
		{
			get
			{
				return GetJoinedEntity<BXCatalogPriceType, BXCatalogPriceTypeCollection, BXCatalogPriceType.Scheme>
					("PriceType", "PriceType", "PriceTypeId");
			}
		}

		public int RoleId
		{
			get { return GetValueOrDefault<int>("RoleId", 0); }
			set { this.SetValue("RoleId", value); }
		}

		public string RoleName
		{
			// An absent name reads as an empty string, matching the column default.
			get { return GetValueOrDefault<string>("RoleName", String.Empty); }
			set { this.SetValue("RoleName", value); }
		}

		public bool ViewOnly
		{
			// An absent value reads as true, matching the column default of 1.
			get { return GetValueOrDefault<bool>("ViewOnly", true); }
			set { this.SetValue("ViewOnly", value); }
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Table b_CatalogPriceType2Role, aliased PriceType2Role; the price type join uses
				// alias T2R_T.
				SetTable("b_CatalogPriceType2Role", "PriceType2Role");

				AddField("PriceTypeId", new BXTableField("PriceTypeId", SqlDbType.Int, false, 0));
				AddField("RoleId", new BXTableField("RoleId", SqlDbType.Int, false, 0));
				AddField("RoleName", new BXTableField("RoleName", SqlDbType.NVarChar, 128, false, string.Empty));
				AddField("ViewOnly", new BXTableField("ViewOnly", SqlDbType.Bit, false, 1));

				AddField("PriceType", new BXSchemeField("PriceType", typeof(BXCatalogPriceType),
					new BXSchemeFieldBase.BXAssignField(SelectField("PriceTypeId"), "ID", "T2R_T", false)));
			}

			public BXSchemeFieldBase PriceTypeId
			{
				get { return GetField("PriceTypeId"); }
			}

			public BXCatalogPriceType.Scheme PriceType
			{
				get { return (BXCatalogPriceType.Scheme)((BXSchemeField)GetField("PriceType")).Scheme; }
			}

			public BXSchemeFieldBase ViewOnly
			{
				get { return GetField("ViewOnly"); }
			}

			public BXSchemeFieldBase RoleId
			{
				get { return GetField("RoleId"); }
			}

			public BXSchemeFieldBase RoleName
			{
				get { return GetField("RoleName"); }
			}
		}
	}
}
