/*
 * Holds the Sale module's fixed identifiers: its id, event names, an options key, entity ids and
 * mail event type names, along with the module path and the localized name and description. The
 * initial order status id is the one value read from the database: it is looked up by status code
 * in b_SaleOrderStatus and cached in a static field. The name and description are fetched from the
 * module's messages on each read.
 */
using System.Collections.Generic;
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Configuration;

namespace Nordenex.Sale
{
	/// <summary>
	/// Represents the configuration for the <b>Sale</b> module.
	/// </summary>
	public static class BXSaleModuleConfiguration
	{
		#region $ Constants/Fields $ //

		/// <summary>
		/// Compile-time copy of the module id, returned by the ModuleId overrides of the entities
		/// in this module; the readonly Id field below is initialized from it.
		/// </summary>
		internal const string ConstantId = "sale";

		/// <summary>
		/// The unique identifier for the <b>Sale</b> module.
		/// </summary>
		public static readonly string Id = BXSaleModuleConfiguration.ConstantId;

		internal const string ProvideResolversEventName = "Nordenex.Modules.Sale.SaleCart.ProvideResolvers";
		internal const string BuildAdminMenuEventName = "Nordenex.Modules.BXAdminMenuManager.OnBuildAdminMenu";
		internal const string GlobalOptionsEditEventName = "Nordenex.Main.OnGlobalOptionsEdit";
		internal const string OptionsSubscribeEventName = "Nordenex.Main.OnGlobalOptionsSubscribe";
		internal const string EndStatusIdsOptionsKey = "FinishedStatusIds";

		internal const string CAcceptedStatusCode = "Accepted";

		public static readonly string InitialOrderStatusCode = CAcceptedStatusCode;

		/// <summary>
		/// Cache for InitialOrderStatusId; zero stands for not yet found.
		/// </summary>
		private static int beginningOrderStatusId;

		public static int InitialOrderStatusId
		{
			get
			{
				// A nonzero cached id skips the database; zero sends every call to the query.
				if (beginningOrderStatusId != 0x0)
					return beginningOrderStatusId;

				using (var connection = new BXSqlConnection())
					using (var command = connection.CreateCommand())
					{
						command.CommandType = CommandType.Text;
						command.CommandText = "SELECT TOP 1 ID FROM b_SaleOrderStatus WHERE XmlId=@XmlId";
						command.AddParameter("XmlId", SqlDbType.NVarChar, InitialOrderStatusCode);

						using (var reader = command.ExecuteReader())
						{
							// The first row returns at once and stores its ID in the cache.
							while (reader.Read())
							{
								return beginningOrderStatusId = reader.GetInt32(0);
							}
						}
					}

				// Reached only when no status row has the Accepted code; returns 0 without
				// caching, so the next read queries again.
				return beginningOrderStatusId;
			}
		}

		/// <summary>
		/// Entity id strings for the module's entities.
		/// </summary>
		public static readonly string SaleCartItemId = "SaleCartItem";
		public static readonly string SaleCartId = "SaleCart";
		public static readonly string SaleProductId = "SaleProduct";
		public static readonly string SaleDiscountId = "SaleDiscount";
		public static readonly string SaleDiscountCouponId = "SaleDiscountCoupon";
		public static readonly string SaleDiscount2SiteId = "SaleDiscount2Site";

		public static readonly string SaleOrderStatusId = "SaleOrderStatus";

		/// <summary>
		/// Gets the module's physical path.
		/// </summary>
		public static readonly string Path = BXConfigurationUtility.GetModulePath(Id);

		internal const string RegisterMailEventTypesEventName = "Nordenex.Modules.BXSystemEvents.RegisterMailEventTypes";

		/// <summary>
		/// Read through the module's message lookup on every access, not cached.
		/// </summary>
		public static string Name
		{
			get { return BXSaleModule.GetMessage("Module.Name"); }
		}

		public static string Description
		{
			get { return BXSaleModule.GetMessage("Module.Description"); }
		}

		#endregion

		/// <summary>
		/// Builds a new array on each call, so callers may change it without affecting later calls.
		/// </summary>
		public static string[] GetEventTypes()
		{
			return new string[] { "SaleAutoRegisterMessage", "SaleNewOrderMessage" };
		}
	}
}
