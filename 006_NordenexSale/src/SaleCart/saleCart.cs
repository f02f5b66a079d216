/*
 * Defines the cart entity stored in b_SaleCart and the coupon-to-cart link rows stored in
 * b_SaleDiscountCouponInCart. Each has a nested Scheme whose static constructor registers table
 * columns and joins. Instance properties read and write the entity's value dictionary by field
 * name, and the coupon list and the user are loaded lazily through the link and join fields
 * declared in the schemes. Static helpers find carts by unique id or by user, and remove items and
 * merge carts through stored procedures. They also rebuild a user's cart from a past order by
 * passing each ordered product to the cart item manager.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;

using Nordenex;
using Nordenex.Sale;
using Nordenex.Security;
using Nordenex.DataLayer;
using Nordenex.Catalog;
using Nordenex.Services;
using Nordenex.Currency;
using System.Web.SessionState;

namespace Nordenex.Sale.SaleCart
{
	/// <summary>
	/// Represents a cart.
	/// </summary>
	public class BXSaleCart: BXEntity<BXSaleCart, BXSaleCartCollection, BXSaleCart.Scheme>
	{
		/// <summary>
		/// Ключ для хранения идентификатора корзины во внешнем хранилище.
		/// </summary>
		public static readonly String ExternalStorageUIDKey = "NORDENEX_SALE_CART_UID";

		/// <summary>
		/// Ключ для хранения идентификатора корзины в базе данных во внешнем хранилище.
		/// </summary>
		public static readonly String ExternalStorageIDKey = "NORDENEX_SALE_CART_ID";

		/// <summary>
		/// Identifier.
		/// </summary>
		public int Id
		{
			get { return this.GetValue<int>("Id"); }
			set { this.SetValue("Id", value); }
		}

		/// <summary>
		/// Cart resolver identifier.
		/// </summary>
		public string ResolverId
		{
			get { return this.GetValue<string>("ResolverId"); }
			set { this.SetValue("ResolverId", value); }
		}

		/// <summary>
		/// Cart unique identifier.
		/// </summary>
		public string UniqueId
		{
			get { return this.GetValue<string>("UniqueId"); }
			set { this.SetValue("UniqueId", value); }
		}

		/// <summary>
		/// User identifier.
		/// </summary>
		public int UserId
		{
			get { return this.GetValue<int>("UserId"); }
			set
			{
				// Drops any cached User entity so that the next read of User joins on the new
				// UserId and does not return the previous user.
				this.values.Remove("User");
				this.SetValue("UserId", value);
			}
		}

		/// <summary>
		/// Coupons.
		/// </summary>
		public BXCouponToCartCollection Coupons
		{
			get
			{
				const string key = "Coupons";
				object value;
				BXCouponToCartCollection coupons = null;

				// A collection cached under this key is reused, but a cached null counts as absent
				// and is loaded again on the next read.
				if (this.values.TryGetValue(key, out value))
					coupons = (BXCouponToCartCollection)value;

				if (coupons != null)
					return coupons;

				// When the coupons came in through a join with the cart, the adapter builds them
				// from that joined data; otherwise GetLinkedValue loads them through the Coupons
				// link field.
				IBXJoinedEntityAdapter adapter = Fields.CreateJoinStateAdapter("Coupons");
				adapter.Parent = this;
				if (adapter.Execute())
				{
					coupons = new BXCouponToCartCollection();
					coupons.AddRange(adapter.GetResult<BXCouponToCart>());
				}
				else
					coupons = this.GetLinkedValue<BXCouponToCartCollection>(key);

				// The result is cached under the same key, so later reads skip both the adapter
				// and the linked load.
				this.values[key] = coupons;
				return coupons;
			}
		}

		/// <summary>
		/// User.
		/// </summary>
		public BXUser User
		{
			// Loads the user lazily through the User join on UserId; the UserId setter clears this
			// cached value.
			get { return this.GetJoinedEntity<BXUser, BXUserCollection, BXUser.Scheme>("User", "User", "UserId"); }
		}


		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return BXSaleModuleConfiguration.SaleCartId; }
		}

		protected override string CustomFieldsKey
		{
			get { return BXSaleModuleConfiguration.SaleCartId; }
		}

		protected override string GetCustomFieldsKeyInternal(string id)
		{
			return BXSaleModuleConfiguration.SaleCartId;
		}

		/// <summary>
		/// Retrieves cart by cart global unique identifier.
		/// </summary>
		/// <param name="cartGuid">
		/// Cart global unique identifier. Must be not empty.
		/// </param>
		/// <returns>
		/// Cart or null.
		/// </returns>
		public static BXSaleCart GetByGuid(string cartGuid)
		{
			// Returns the first cart whose UniqueId equals the given string, or null when no cart
			// matches.
			BXSaleCartCollection coll = GetList(
				new BXFilter(
					new BXFilterItem(Fields.UniqueId, BXSqlFilterOperators.Equal, cartGuid)
				)
			);
			if (coll.Count > 0)
				return coll[0];
			else
				return null;
		}

		/// <summary>
		/// Retrieves cart by user identifier.
		/// </summary>
		/// <param name="userId">
		/// User identifier.
		/// </param>
		/// <returns>
		/// Cart or null.
		/// </returns>
		public static BXSaleCart GetByUserId(int userId)
		{
			// Does the same lookup as GetByGuid but on UserId, and only the first matching cart is
			// returned.
			BXSaleCartCollection coll = GetList(
				new BXFilter(
					new BXFilterItem(Fields.UserId, BXSqlFilterOperators.Equal, userId)
				)
			);

			return coll.Count > 0 ? coll[0] : null;
		}

		/// <summary>
		/// Удаляет товары корзины.
		/// </summary>
		/// <param name="cartId">Код корзины</param>
		/// <param name="itemIds">Коллекция идентификаторов товаров, которые следует удалить</param>
		public static void RemoveItems(int cartId, List<int> itemIds)
		{
			// Passes a null transaction to the three-argument overload.
			RemoveItems(cartId, itemIds, null);
		}

		/// <summary>
		/// Удаляет товары корзины.
		/// </summary>
		/// <param name="cartId">Код корзины</param>
		/// <param name="itemIds">Коллекция идентификаторов товаров, которые следует удалить</param>
		/// <param name="tran">Транзакция SQL</param>
		public static void RemoveItems(int cartId, List<int> itemIds, BXSqlTransaction tran)
		{
			using (BXSqlCommand com = new BXSqlCommand().InTransaction(tran))
			{
				com.CommandType = CommandType.StoredProcedure;
				com.CommandText = "SaleCart_RemoveItems";
				com.AddParameter("@cartId", SqlDbType.Int, cartId);
				// The ids are sent as one comma-separated string, so a list holding 3, 7 and 12
				// becomes "3,7,12".
				com.AddParameter("@ids", SqlDbType.VarChar, string.Join(",", itemIds.ConvertAll<string>(delegate(int x) { return x.ToString(); }).ToArray()));
				com.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Помещает заказ в корзину.
		/// </summary>
		/// <param name="orderId">
		/// Код заказа.
		/// </param>
		public static void PutOrderIntoCart(int orderId)
		{
			// Returns without doing anything when the order does not exist or has no products, so
			// no cart is created for such an order.
			BXSaleOrder order = BXSaleOrder.GetById(orderId);
			if (order == null)
			{
				return;
			}

			BXSaleProductCollection products = BXSaleProduct.GetList(
				new BXFilter(
					new BXFilterItem(BXSaleProduct.Fields.OrderId, BXSqlFilterOperators.Equal, orderId)
				)
			);
			if (products.Count == 0)
			{
				return;
			}

			// Reuses the order owner's existing cart. Otherwise it creates one whose resolver
			// comes from the first product and whose UniqueId is a new GUID, and saves it before
			// any items are added under that UniqueId.
			BXSaleCart cart = GetByUserId(order.UserId);
			if (cart == null)
			{
				cart = new BXSaleCart();
				cart.UserId = order.UserId;
				cart.ResolverId = products[0].CartResolverId;
				// Guid.ToString() gives the 36-character hyphenated form, which fits the
				// 38-character UniqueId column.
				cart.UniqueId = System.Guid.NewGuid().ToString();
				cart.Save();
			}

			foreach (BXSaleProduct product in products)
			{
				// A positive CartElementId takes precedence over the code, and a product with
				// neither is skipped. Every product is added with the cart's ResolverId rather
				// than its own CartResolverId.
				if (product.CartElementId > 0)
				{
					BXSaleCartItemManager.AddToCartByElementId(order.UserId, cart.UniqueId, product.CartElementId, cart.ResolverId, product.Quantity, product.DetailUrl);
				}
				else if (!string.IsNullOrEmpty(product.CartElementCode))
				{
					BXSaleCartItemManager.AddToCartByCode(order.UserId, cart.UniqueId, product.CartElementCode, cart.ResolverId, product.Quantity, product.DetailUrl);
				}
			}
		}

		/// <summary>
		/// Runs the SaleCart_Merge stored procedure on a connection of its own and returns the
		/// scalar it yields, cast to int. The cast throws if the procedure returns no row or a
		/// value that is not an int.
		/// </summary>
		public static int Merge(int sourceCartId, int destCartId, int userId)
		{
			int affectedRows;
			using (BXSqlConnection conn = new BXSqlConnection())
			{
				conn.Open();

				using (BXSqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "SaleCart_Merge";
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@sourceCartId", SqlDbType.Int, sourceCartId));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@destCartId", SqlDbType.Int, destCartId));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@userId", SqlDbType.Int, userId));
					affectedRows = (int)cmd.ExecuteScalar();
				}
			}

			return affectedRows;
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Maps the entity to table b_SaleCart under the alias SaleCart. The field names
				// given to AddField are the keys used by GetValue and SetValue above.
				SetTable("b_SaleCart", "SaleCart");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("UserId", new BXTableField("UserId", SqlDbType.Int, true, 0));
				AddField("ResolverId", new BXTableField("ResolverId", SqlDbType.NVarChar, 50, false));
				AddField("UniqueId", new BXTableField("UniqueId", SqlDbType.Char, 38, false));
				// User joins the UserId column to the user table's ID under alias U, and Coupons
				// links the coupon rows whose CartId matches this cart's ID.
				AddField("User", new BXSchemeField("User", typeof(BXUser), new BXSchemeFieldBase.BXAssignField(SelectField("UserId"), "ID", "U")));
				AddField("Coupons", new BXLinkedField<BXCouponToCart, BXCouponToCartCollection, BXCouponToCart.Scheme>("Coupons", BXCouponToCart.Fields.CartId, "ID", new BXSchemeFieldBase.BXAssignField(SelectField("CartId"), "CartId", "CC")));
			}

			public BXSchemeFieldBase Id { get { return this.GetField("Id"); } }
			public BXSchemeFieldBase UserId { get { return this.GetField("UserId"); } }
			public BXSchemeFieldBase ResolverId { get { return this.GetField("ResolverId"); } }
			public BXSchemeFieldBase UniqueId { get { return this.GetField("UniqueId"); } }
			/// <summary>
			/// Returns null when the UserId field is not registered; otherwise it returns the
			/// scheme of the joined User field.
			/// </summary>
			public BXUser.Scheme User { get { return UserId == null ? null : (BXUser.Scheme)((BXSchemeField)this.GetField("User")).Scheme; } }
		}
	}

	/// <summary>
	/// Represents cart collection.
	/// </summary>
	public class BXSaleCartCollection: BXEntityCollection<BXSaleCart, BXSaleCartCollection, BXSaleCart.Scheme>
	{
	}

	/// <summary>
	/// Represents one coupon applied to a cart, stored as a row of b_SaleDiscountCouponInCart and
	/// tied to its cart by CartId; it has no Id property of its own.
	/// </summary>
	public class BXCouponToCart : BXLinkedEntity<BXCouponToCart, BXCouponToCartCollection, BXCouponToCart.Scheme>
	{
		public BXCouponToCart()
		{
		}

		/// <summary>
		/// Sets only the cart and the coupon text, so CouponId, DiscountId and Active stay unset
		/// until they are assigned.
		/// </summary>
		public BXCouponToCart(int cartId, string couponString)
		{
			this.CartId = cartId;
			this.CouponString = couponString;
		}

		public int CartId
		{
			get { return this.GetValue<int>("CartId"); }
			set { this.SetValue("CartId", value); }
		}

		public int CouponId
		{
			get { return this.GetValue<int>("CouponId"); }
			set { this.SetValue("CouponId", value); }
		}

		public int DiscountId
		{
			get { return this.GetValue<int>("DiscountId"); }
			set { this.SetValue("DiscountId", value); }
		}

		public string CouponString
		{
			get { return this.GetValue<string>("CouponString"); }
			set { this.SetValue("CouponString", value); }
		}

		public bool Active
		{
			get { return this.GetValue<bool>("Active"); }
			set { this.SetValue("Active", value); }
		}

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BXCouponToCart"; }
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SaleDiscountCouponInCart", "CouponInCart");

				AddField("CartId", new BXTableField("CartId", SqlDbType.Int, false));
				AddField("CouponId", new BXTableField("CouponId", SqlDbType.Int, false));
				AddField("DiscountId", new BXTableField("DiscountId", SqlDbType.Int, false));
				AddField("CouponString", new BXTableField("CouponString", SqlDbType.NVarChar, 50, false));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false));
				// Cart joins CartId back to the cart table's ID under the alias CouponInCart_Cart.
				AddField("Cart", new BXSchemeField("Cart", typeof(BXSaleCart), new BXSchemeFieldBase.BXAssignField(SelectField("CartId"), "ID", "CouponInCart_Cart", true)));
			}

			public BXSchemeFieldBase CouponString { get { return this.GetField("CouponString"); } }
			public BXSchemeFieldBase CouponId { get { return this.GetField("CouponId"); } }
			public BXSchemeFieldBase DiscountId { get { return this.GetField("DiscountId"); } }
			public BXSchemeFieldBase CartId { get { return this.GetField("CartId"); } }
			public BXSchemeFieldBase Active { get { return this.GetField("Active"); } }
			public BXSaleCart.Scheme Cart { get { return (BXSaleCart.Scheme)((BXSchemeField)this.GetField("Cart")).Scheme; } }
		}

	}

	public class BXCouponToCartCollection : BXEntityCollection<BXCouponToCart, BXCouponToCartCollection, BXCouponToCart.Scheme>
	{
	}
}
