/*
 * Static entry point for shopping carts: it resolves which cart belongs to a visitor, adds and
 * counts items, updates quantities in bulk, and asks pluggable resolvers to turn stored cart items
 * into product data. Resolvers are collected once, lazily, by sending a command and keeping the
 * answers in a static dictionary keyed by resolver Id; methods that read them call FillResolvers
 * first. Cart lookup goes through GetUserCart, which may merge an anonymous cart into a logged-in
 * user's cart, so the cart guid a caller holds can change; AddToCart and the quantity methods hand
 * back the guid to use next.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using Nordenex.DataLayer;
using Nordenex.Modules;

namespace Nordenex.Sale.SaleCart
{
	public static class BXSaleCartItemManager
	{
		private static object lockObject = new object();

		/// <summary>
		/// Stays null until the first successful FillResolvers; once set it is only read.
		/// </summary>
		private static Dictionary<string, IBXSaleCartItemResolver> resolvers;

		#region Configuration

		/// <summary>
		/// Double-checked locking: the dictionary is built fully in a local and assigned last, so
		/// other threads never see a half-filled one. Results that failed or are not resolvers are
		/// skipped; a duplicate Id throws and leaves resolvers null, so the next call tries again.
		/// </summary>
		private static void FillResolvers()
		{
			if (resolvers != null)
				return;

			lock (lockObject)
			{
				if (resolvers != null)
					return;

				Dictionary<string, IBXSaleCartItemResolver> newResolvers = new Dictionary<string, IBXSaleCartItemResolver>();

				BXCommand cmd = new BXCommand("Nordenex.Modules.Sale.SaleCart.ProvideResolvers");
				cmd.Send();

				foreach (var res in cmd.CommandResultDictionary)
				{
					if (res.Value.CommandResult == BXCommandResultType.Success)
					{
						IBXSaleCartItemResolver resolver = res.Value.Result as IBXSaleCartItemResolver;
						if (resolver != null)
						{
							if (newResolvers.ContainsKey(resolver.Id))
								throw new ArgumentException("Duplicate sale cart resolver identifier!");

							newResolvers.Add(resolver.Id, resolver);
						}
					}
				}

				resolvers = newResolvers;
			}
		}

		#endregion

		#region Balance management

		public static bool UpdateBalance(BXSaleBalanceInfo[] products, string resolverId, BXSqlTransactionHelper helper, List<string> errors)
		{
			if (resolvers == null)
				FillResolvers();

			IBXSaleCartItemResolver resolver;
			// An unknown resolver Id returns false without touching the balances.
			if (resolvers.TryGetValue(resolverId, out resolver))
				return resolver.UpdateBalance(products, helper, errors);

			return false;
		}

		#endregion

		#region Items' getting

		public static IList<BXSaleCartProduct> GetByCart(BXSaleCart cart, List<string> properties, int userId)
		{
			return GetByCart(cart, properties, userId, BXSite.Current.Id);
		}

		public static IList<BXSaleCartProduct> GetByCart(BXSaleCart cart, List<string> properties, int userId, string siteId)
		{
			if (resolvers == null)
				FillResolvers();

			// Fetches the cart's items on the given site, ordered by item Id so their order is
			// stable for the alignment below.
			BXSaleCartItemCollection cartItems = BXSaleCartItem.GetList(
				new BXFilter(
					new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id),
					new BXFilterItem(BXSaleCartItem.Fields.SiteId, BXSqlFilterOperators.Equal, siteId)
				),
				new BXOrderBy(new BXOrderByPair(BXSaleCartItem.Fields.Id))
			);

			//need this check to avoid unnecessary resolver call
			if (cartItems.Count == 0)
				return new List<BXSaleCartProduct>();

			IBXSaleCartItemResolver resolver;
			if (resolvers.TryGetValue(cart.ResolverId, out resolver))
			{
				IList<BXSaleCartProduct> products = resolver.GetListByCartItems(cartItems, properties, userId);
				// When the resolver returns one product per item, its list is returned as is.
				if (products.Count == cartItems.Count)
					return products;

				//go over products and inject empty products for skipped ones
				//product identifiers should match
				List<BXSaleCartProduct> resultProducts = new List<BXSaleCartProduct>();
				int skipCount = 0;

				//code is an obligatory property, so "ElementId == 0" should be safe to use
				bool byIdOnly = cartItems[0].ElementId != 0;

				// Walks items and products in step, assuming the products come in item order: for
				// items with elements 5, 7 and 9 and products for 5 and 9, the result is product
				// 5, an empty placeholder with HasProductInfo false, then product 9.
				for (int i = 0; i < cartItems.Count; i++)
				{
					if (skipCount < products.Count && ((byIdOnly && cartItems[i].ElementId == products[skipCount].ElementId) || (!byIdOnly && cartItems[i].ElementCode == products[skipCount].ElementCode)))
					{
						resultProducts.Add(products[skipCount]);
						skipCount++;
					}
					else
						resultProducts.Add(new BXSaleCartProduct { HasProductInfo = false });
				}
				return resultProducts;
			}

			// A cart whose resolver Id is not registered yields an empty list.
			return new List<BXSaleCartProduct>();
		}

		public static IList<BXSaleCartProduct> GetByCartGuid(string cartGuid, List<string> properties, int userId)
		{
			if (resolvers == null)
				FillResolvers();

			// An empty guid or an unknown cart gives an empty list; otherwise the current site is
			// used.
			if (string.IsNullOrEmpty(cartGuid))
				return new List<BXSaleCartProduct> { };

			BXSaleCart cart = BXSaleCart.GetByGuid(cartGuid);
			if (cart == null)
				return new List<BXSaleCartProduct> { };

			return GetByCart(cart, properties, userId);
		}

		#endregion items getting

		#region Product modification

		/// <summary>
		/// Each public add method only fixes three flags for AddToCart: lookup by Id or by code,
		/// put aside, and notify when in stock; at most one of the last two is set.
		/// </summary>
		public static string PutAsideByElementId(int userId, string cartGuid, int elementId, string resolverId, int quantity, string detailUrl)
		{
			return AddToCart(userId, cartGuid, elementId, null, resolverId, quantity, detailUrl, true, true, false);
		}

		public static string NotifyWhenInStockByElementId(int userId, string cartGuid, int elementId, string resolverId, int quantity, string detailUrl)
		{
			return AddToCart(userId, cartGuid, elementId, null, resolverId, quantity, detailUrl, true, false, true);
		}

		public static string PutAsideByCode(int userId, string cartGuid, string elementCode, string resolverId, int quantity, string detailUrl)
		{
			return AddToCart(userId, cartGuid, 0, elementCode, resolverId, quantity, detailUrl, false, true, false);
		}

		public static string NotifyWhenInStockByCode(int userId, string cartGuid, string elementCode, string resolverId, int quantity, string detailUrl)
		{
			return AddToCart(userId, cartGuid, 0, elementCode, resolverId, quantity, detailUrl, false, false, true);
		}

		public static string AddToCartByElementId(int userId, string cartGuid, int elementId, string resolverId, int quantity, string detailUrl)
		{
			return AddToCart(userId, cartGuid, elementId, null, resolverId, quantity, detailUrl, true, false, false);
		}

		public static string AddToCartByCode(int userId, string cartGuid, string elementCode, string resolverId, int quantity, string detailUrl)
		{
			return AddToCart(userId, cartGuid, 0, elementCode, resolverId, quantity, detailUrl, false, false, false);
		}

		/// <summary>
		/// Reuses the cart from GetUserCart or creates one with a new guid and the given resolver
		/// and user. If the cart already holds the element on the current site, the quantity is
		/// added to that item, so 2 plus 3 gives 5; otherwise a new item is made. Returns the cart
		/// guid the caller should use next time.
		/// </summary>
		private static string AddToCart(int userId, string cartGuid, int elementId, string elementCode, string resolverId, int quantity, string detailUrl, bool getById, bool isPutAside, bool notify)
		{
			// Rejects a call with neither key, a non-positive Id in Id mode, or an empty code in
			// code mode.
			if (elementCode == null && elementId == 0)
				throw new ArgumentException("elementId or element code must be supplied");

			if (elementId <= 0 && getById)
				throw new ArgumentException("elementId must be positive integer");

			if (!getById && string.IsNullOrEmpty(elementCode))
				throw new ArgumentException("element code must not be null or empty string");

			BXSaleCart cart = GetUserCart(cartGuid, userId);
			BXSaleCartItem item = null;
			if (cart != null)
			{
				BXFilter cartFilter = new BXFilter();
				cartFilter.Add(new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id));
				if (getById)
					cartFilter.Add(new BXFilterItem(BXSaleCartItem.Fields.ElementId, BXSqlFilterOperators.Equal, elementId));
				else
					cartFilter.Add(new BXFilterItem(BXSaleCartItem.Fields.ElementCode, BXSqlFilterOperators.Equal, elementCode));
				cartFilter.Add(new BXFilterItem(BXSaleCartItem.Fields.SiteId, BXSqlFilterOperators.Equal, BXSite.Current.Id));

				BXSaleCartItemCollection items = BXSaleCartItem.GetList(cartFilter, null);
				if (items.Count > 0)
				{
					item = items[0];
					item.Quantity += quantity;
				}
			}

			if (cart == null)
			{
				cart = new BXSaleCart();
				// The resolver Id is stored only when the cart is created; an existing cart keeps
				// its own.
				cart.ResolverId = resolverId;
				cart.UserId = userId;
				cart.UniqueId = Guid.NewGuid().ToString();
				cart.Save();
			}

			if (item == null)
			{
				item = new BXSaleCartItem();
				item.CartId = cart.Id;

				if (elementId > 0)
					item.ElementId = elementId;
				else
					item.ElementCode = elementCode;

				item.Quantity = quantity;
				item.DetailUrl = detailUrl;
				item.SiteId = BXSite.Current.Id;
			}

			// Both flags are overwritten on every call, so adding an existing put-aside item as an
			// ordinary one clears its put-aside mark.
			item.IsPutAside = isPutAside;
			item.NotifyWhenInStock = notify;

			item.Save();
			return cart.UniqueId;
		}

		#endregion

		#region Quantity management

		/// <summary>
		/// Counts the cart's item rows on the given site, not the sum of their quantities; no guid
		/// or no cart gives 0.
		/// </summary>
		public static int GetQuantity(string cartGuid, int userId, string siteId)
		{
			if (string.IsNullOrEmpty(cartGuid))
				return 0;

			BXSaleCart cart = GetUserCart(cartGuid, userId);
			if (cart == null)
				return 0;

			BXFilter filter = new BXFilter(
				new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id),
				new BXFilterItem(BXSaleCartItem.Fields.SiteId, BXSqlFilterOperators.Equal, siteId));
			return BXSaleCartItem.Count(filter);
		}

		/// <summary>
		/// Returns the stored quantity of the first item matching the element Id or code, and 0
		/// when none matches. newCartGuid reports the cart actually used, which may differ from
		/// cartGuid after a merge, and is empty when there is no cart.
		/// </summary>
		private static int GetQuantity(string cartGuid, int elementId, string elementCode, int userId, bool getById, string siteId, out string newCartGuid)
		{
			BXSaleCart cart = GetUserCart(cartGuid, userId, siteId);
			newCartGuid = cart == null ? string.Empty : cart.UniqueId;
			if (cart == null)
				return 0;

			BXSaleCartItemCollection cartItems = null;
			if (getById)
				cartItems = BXSaleCartItem.GetList(new BXFilter(
					new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id),
					new BXFilterItem(BXSaleCartItem.Fields.SiteId, BXSqlFilterOperators.Equal, siteId),
					new BXFilterItem(BXSaleCartItem.Fields.ElementId, BXSqlFilterOperators.Equal, elementId)), null);
			else
				cartItems = BXSaleCartItem.GetList(new BXFilter(
					new BXFilterItem(BXSaleCartItem.Fields.CartId, BXSqlFilterOperators.Equal, cart.Id),
					new BXFilterItem(BXSaleCartItem.Fields.SiteId, BXSqlFilterOperators.Equal, siteId),
					new BXFilterItem(BXSaleCartItem.Fields.ElementCode, BXSqlFilterOperators.Equal, elementCode)), null);

			if (cartItems.Count == 0)
				return 0;

			return cartItems[0].Quantity;
		}

		public static int GetQuantityInCartByElementId(string cartGuid, int elementId, int userId, string siteId, out string newCartGuid)
		{
			return GetQuantity(cartGuid, elementId, null, userId, true, siteId, out newCartGuid);
		}

		public static int GetQuantityInCartByCode(string cartGuid, string elementCode, int userId, string siteId, out string newCartGuid)
		{
			return GetQuantity(cartGuid, 0, elementCode, userId, false, siteId, out newCartGuid);
		}

		public static void UpdateQuantityInCart(int cartId, IDictionary<int, int> itemIdsWithQuantity, int userId)
		{
			// Null or empty input returns before any XML or database work.
			if (itemIdsWithQuantity == null || itemIdsWithQuantity.Count == 0)
				return;

			// Builds an items element holding one item element per dictionary entry, each with id
			// and q children, so item 12 with quantity 3 becomes one item with id 12 and q 3; this
			// fragment becomes the @itemData parameter.
			StringBuilder xmlSb = new StringBuilder();

			using (StringWriter sw = new StringWriter(xmlSb))
			{
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.CloseOutput = false;
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				settings.OmitXmlDeclaration = true;
				settings.Indent = false;

				using (XmlWriter xmlWriter = XmlWriter.Create(sw, settings))
				{
					xmlWriter.WriteStartElement("items");

					foreach (KeyValuePair<int, int> pair in itemIdsWithQuantity)
					{
						xmlWriter.WriteStartElement("item");

						xmlWriter.WriteElementString("id", pair.Key.ToString());
						xmlWriter.WriteElementString("q", pair.Value.ToString());

						xmlWriter.WriteEndElement();
					}

					xmlWriter.WriteEndElement();
				}
			}

			// Runs SaleCartUpdateQuantity with the cart, the XML and the user; the using blocks
			// dispose the command and the connection.
			using (BXSqlConnection conn = new BXSqlConnection())
			{
				conn.Open();

				using (BXSqlCommand cmd = conn.CreateCommand())
				{
					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "SaleCartUpdateQuantity";

					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@cartId", SqlDbType.Char, cartId));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@itemData", SqlDbType.Xml, xmlSb.ToString()));
					cmd.Parameters.Add(BXDatabaseHelper.CreateInputParam("@userId", SqlDbType.Int, userId));

					cmd.ExecuteNonQuery();
				}
			}
		}

		#endregion

		#region Product properties

		public static List<BXSaleCartPropertyInfo> GetAvailableProductProperties()
		{
			if (resolvers == null)
				FillResolvers();

			List<BXSaleCartPropertyInfo> properties = new List<BXSaleCartPropertyInfo>();
			// Properties from all resolvers are concatenated without removing duplicates.
			foreach (IBXSaleCartItemResolver r in resolvers.Values)
				properties.AddRange(r.GetAvailableProductProperties());

			return properties;
		}

		#endregion

		public static BXSaleCartProduct GetProduct(BXSaleCartItem item, string resolverId, List<string> productProperties, int userId)
		{
            if (resolvers == null)
                FillResolvers();

		    // The item is reloaded by Id so the resolver sees stored data rather than the passed
		    // instance; a deleted item gives null, as does an unknown resolver Id.
		    BXSaleCartItem updatedItem = BXSaleCartItem.GetById(item.Id);
		    if (updatedItem == null)
		        return null;
		    BXCouponToCart.GetList(
		        new BXFilter(new BXFilterItem(BXCouponToCart.Fields.CartId, BXSqlFilterOperators.Equal,
		                                      item.CartId),
		                     new BXFilterItem(BXCouponToCart.Fields.Active, BXSqlFilterOperators.Equal, true)), null);

		    IBXSaleCartItemResolver resolver;
			if (resolvers.TryGetValue(resolverId, out resolver))
                return resolver.GetByCartItem(updatedItem, productProperties, userId);

			return null;
		}
		/// <summary>
		/// Loads the item by Id and delegates to the overload above; a missing item gives null.
		/// </summary>
		public static BXSaleCartProduct GetProduct(int saleCartItemId, string resolverId, List<string> productProperties, int userId)
		{
			BXSaleCartItem item = BXSaleCartItem.GetById(saleCartItemId);
			if (item == null)
				return null;

			return GetProduct(item, resolverId, productProperties, userId);
		}

		#region Utility methods

		private static BXSaleCart GetUserCart(string cartGuid, int userId)
		{
			return GetUserCart(cartGuid, userId, BXSite.Current.Id);
		}

		/// <summary>
		/// Looks up a cart by guid and the user's profile cart. A logged-in user whose guid cart
		/// exists and is not already the profile cart gets the result of BXSaleCart.Merge, or null
		/// if Merge returns no positive Id. Otherwise, an anonymous caller (userId 0) holding the
		/// guid of a cart owned by a user gets null, and every other caller gets the profile cart,
		/// falling back to the guid cart.
		/// </summary>
		private static BXSaleCart GetUserCart(string cartGuid, int userId, string siteId)
		{
			BXSaleCart userCart = null;
			BXSaleCart cookieCart = null;
			BXSaleCart profileCart = null;

			if (!string.IsNullOrEmpty(cartGuid))
				cookieCart = BXSaleCart.GetByGuid(cartGuid);

			if (userId > 0)
				profileCart = BXSaleCart.GetByUserId(userId);

			if (cookieCart != null)
				if (profileCart == null || profileCart.UniqueId != cookieCart.UniqueId)
					if (userId > 0)
					{
						int cookieCartId = BXSaleCart.Merge(cookieCart.Id, profileCart == null ? -1 : profileCart.Id, userId);
						if (cookieCartId > 0)
							userCart = BXSaleCart.GetById(cookieCartId);
						return userCart;
					}

			if (cookieCart != null && cookieCart.UserId > 0 && userId == 0)
				userCart = null;
			else
				userCart = profileCart ?? cookieCart;

			return userCart;
		}

		#endregion
	}
}
