/*
 * Binds a rated item, given as a type name and an identity string, to a row of
 * b_RatingVotingBoundUnit, optionally under a parent unit. The item is held in the private
 * ratedItem field and is copied into the BoundEntityTypeId and BoundEntityId fields only in
 * VerifyEntry. Because of that, changes made through RatedItem reach storage when the entity is
 * saved. GetByRatedItem checks an item and fetches at most one matching unit. The nested Scheme
 * declares the columns and the self-join to the parent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Web;
using System.Web.UI;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Rating;

namespace Nordenex.CommunicationUtility.Rating
{
	internal class BXRatingVotingBoundUnit : BXEntity<BXRatingVotingBoundUnit, BXRatingVotingBoundUnitCollection, BXRatingVotingBoundUnit.Scheme> // Fields, properties, ctor
	{
		/// <summary>
		/// Created lazily by RatedItem from the stored fields. While it is null, VerifyEntry leaves
		/// those fields as they are.
		/// </summary>
		private BXRatedItem ratedItem;
		#region Module
public override string ModuleId
{
	get { return BXCommunicationUtilityModuleConfiguration.Id; }
}
		#endregion

		#region EntityId
		public override string EntityId
		{
			get { return "RatingVotingBoundUnit"; }
		}
		#endregion
		/// <summary>
		/// The copy runs before base.VerifyEntry, so the base checks see the item's current type
		/// name and identity rather than the loaded ones.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			if (this.ratedItem != null)
			{
				this.SetValue("BoundEntityTypeId", this.ratedItem.TypeName);
				this.SetValue("BoundEntityId", this.ratedItem.Identity);
			}
			return base.VerifyEntry();
		}
		#region [Property Accessors] Id
		public int Id
		{
			get { return GetValueOrDefault<int>("Id", 0); }
			set { this.SetValue("Id", value > 0 ? value : 0); }
		}

		#endregion
		#region [Property Accessors] ParentId
		public int ParentId
		{
			get { return GetValueOrDefault<int>("ParentId", 0); }
			// Values of zero or below are stored as 0. Unlike the id setters in BXRatingVote,
			// there is no equality check, so every assignment removes the cached "Parent" entry.
			set { this.SetValue("ParentId", value > 0 ? value : 0); this.values.Remove("Parent"); }
		}

		#endregion
		#region [Entity Reference Accessors] Parent
		public BXRatingVotingBoundUnit Parent
		{
			// Self-join: ParentId points to the ID of another unit, under alias P in Scheme.
			get { return GetJoinedEntity<BXRatingVotingBoundUnit, BXRatingVotingBoundUnitCollection, BXRatingVotingBoundUnit.Scheme>("Parent", "Parent", "ParentId"); }
		}
		#endregion

		#region BoundEntityTypeId and BoundEntityId
		public BXRatedItem RatedItem
		{
			get
			{
				// Built once from the stored strings and then reused. The (string) casts throw
				// InvalidCastException if a stored value is not a string. Later SetValue calls on
				// these fields do not refresh the cached item.
				return this.ratedItem ?? (this.ratedItem = new BXRatedItem((string)this.GetValue("BoundEntityTypeId"), (string)this.GetValue("BoundEntityId")));
			}
		}
		#endregion

		#region XmlId
		public string XmlId
		{
			get { return this.GetValueOrDefault("XmlId", string.Empty); }
			set { this.SetValue("XmlId", value); }
		}	
		#endregion

		public BXRatingVotingBoundUnit()
		{
		}
		/// <summary>
		/// Reading RatedItem first creates the item from the current field values, then its type
		/// name and identity are overwritten. They reach BoundEntityTypeId and BoundEntityId only
		/// when VerifyEntry runs.
		/// </summary>
		public BXRatingVotingBoundUnit(string boundEntityTypeId, string boundEntityId)
		{
			this.RatedItem.TypeName = boundEntityTypeId;
			this.RatedItem.Identity = boundEntityId;
		}
		public BXRatingVotingBoundUnit(string boundEntityTypeId, string boundEntityId, int parentId)
		{
			this.RatedItem.TypeName = boundEntityTypeId;
			this.RatedItem.Identity = boundEntityId;
			// ParentId goes through its setter, so a parentId of zero or below is stored as 0.
			this.ParentId = parentId;
		}

		/// <summary>
		/// Throws for a null item, or for an empty TypeName or Identity, before any query runs.
		/// </summary>
		public static BXRatingVotingBoundUnit GetByRatedItem(BXRatedItem ratedItem)
		{
			if(ratedItem == null)
				throw new ArgumentNullException("ratedItem");
			if (string.IsNullOrEmpty(ratedItem.TypeName))
				throw new ArgumentException("The 'TypeName' property is not specified.", "ratedItem");
			if (string.IsNullOrEmpty(ratedItem.Identity))
				throw new ArgumentException("The 'Identity' property is not specified.", "ratedItem");
			// Filters on equality of both bound fields with paging options 0 and 1. Only the first
			// row is returned, and null when nothing matches.
			BXRatingVotingBoundUnitCollection list = GetList(new BXFilter(new BXFilterItem(Fields.BoundEntityTypeId, BXSqlFilterOperators.Equal, ratedItem.TypeName),
				new BXFilterItem(Fields.BoundEntityId, BXSqlFilterOperators.Equal, ratedItem.Identity)),  null, null, new BXQueryParams(new BXPagingOptions(0, 1)));
			return list.Count > 0 ? list[0] : null;
		}

		#region [Scheme] Definition of scheme
		public class Scheme : BXScheme<BXRatingVotingBoundUnit.Scheme>
		{
			/// <summary>
			/// Registers the table b_RatingVotingBoundUnit with alias RVBU and the Id property as
			/// the ID column. BoundEntityTypeId is declared as NVarChar 256 and BoundEntityId as
			/// NVarChar 64, so identities are limited to that column size.
			/// </summary>
			static Scheme()
			{
				// Table name and alias
				SetTable("b_RatingVotingBoundUnit", "RVBU");

				// Fields
				// Id
				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));

				// ParentId
				AddField("ParentId", new BXTableField("ParentId", SqlDbType.Int, false, 0));

				// BoundEntityTypeId
				AddField("BoundEntityTypeId", new BXTableField("BoundEntityTypeId", SqlDbType.NVarChar, 256, false, String.Empty));

				// BoundEntityId
				AddField("BoundEntityId", new BXTableField("BoundEntityId", SqlDbType.NVarChar, 64, false, String.Empty));

				// XmlId
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));

				// Entity References
				// Parent
				AddField("Parent", new BXSchemeField("Parent", typeof(BXRatingVotingBoundUnit), new BXSchemeFieldBase.BXAssignField(SelectField("ParentId"), "ID", "P", false)));
			}

			#region [Schema Accessors] Id
			public BXSchemeFieldBase Id
			{
				get { return this.GetField("Id"); }
			}
			#endregion
			#region [Schema Accessors] ParentId
			public BXSchemeFieldBase ParentId
			{
				get { return this.GetField("ParentId"); }
			}
			#endregion
			#region [Schema Reference Accessors] Parent
			/// <summary>
			/// Returns the parent's scheme, which is the same scheme type, through the "Parent"
			/// field, so that queries can reach the parent unit's columns.
			/// </summary>
			public BXRatingVotingBoundUnit.Scheme Parent
			{
				get { return (BXRatingVotingBoundUnit.Scheme)((BXSchemeField)this.GetField("Parent")).Scheme; }
			}
			#endregion

			#region [Schema Accessors] BoundEntityTypeId
			public BXSchemeFieldBase BoundEntityTypeId
			{
				get { return this.GetField("BoundEntityTypeId"); }
			}
			#endregion
			#region [Schema Accessors] BoundEntityId
			public BXSchemeFieldBase BoundEntityId
			{
				get { return this.GetField("BoundEntityId"); }
			}
			#endregion
			#region [Schema Accessors] XmlId
			public BXSchemeFieldBase XmlId
			{
				get { return this.GetField("XmlId"); }
			}
			#endregion
		}
		#endregion
	}
}
