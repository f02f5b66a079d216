using System;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex
{
	/// <summary>
	/// A domain name on which a site answers; rows are stored in b_SiteDomain.
	/// </summary>
	public class BXSiteDomain : BXEntity<BXSiteDomain, BXSiteDomainCollection, BXSiteDomain.Scheme>
	{
		public override string ModuleId { get { return "main"; } }
		public override string EntityId { get { return "SiteDomain"; } }

		public string SiteId
		{
			get { return GetValue<string>("SiteId"); }
			set { SetValue("SiteId", value); }
		}

		public string Domain
		{
			get { return GetValue<string>("Domain"); }
			set { SetValue("Domain", value); }
		}

		#region Constructors

		public BXSiteDomain()
		{
		}

		#endregion

		/// <summary>
		/// Site resolving reads the domains from the cached site list, so every change drops it.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			BXSite.ClearCache();
		}

		protected override void UpdateAfterSuccess()
		{
			BXSite.ClearCache();
		}

		protected override void DeleteAfterSuccess()
		{
			BXSite.ClearCache();
		}

		protected override string CustomFieldsKey { get { return null; } }

		#region Scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SiteDomain", "sd");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				AddField("Domain", new BXTableField("Domain", SqlDbType.NVarChar, 255, false));
			}
		}

		#endregion
	}
}
