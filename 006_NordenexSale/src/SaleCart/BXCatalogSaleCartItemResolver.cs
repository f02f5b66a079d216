/*
 * Resolves sale cart items to catalog products. It loads catalog items by the cart's element ids,
 * then builds one product per cart item with stock flags, VAT, weight, image, the user's current
 * selling price, a matching discount and the requested display properties. Both GetByCartItem and
 * the list overloads pass each loaded item to CreateProduct, which reads catalog, VAT, weight,
 * section and image data from the parent product when the item points to one. Stock balance
 * updates are handed straight to the catalog.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Web;
using Nordenex.Catalog;
using Nordenex.DataLayer;
using Nordenex.IBlock;
using Nordenex.Security;
using Nordenex.Services.Text;
using Nordenex.UI;
using Nordenex.Currency;

namespace Nordenex.Sale.SaleCart
{
	#region Class

	/// <summary>
	/// Элемент корзины расположенный на сайте.
	/// </summary>
	public class BXCatalogSaleCartItemResolver : IBXSaleCartItemResolver
	{
		/// <summary>
		/// Идентификатор резолвера
		/// </summary>
		public static readonly string ResolverId = "BXCatalogSaleCartItemResolver";
		private const string ResolverConstId = "BXCatalogSaleCartItemResolver";
		#region Static Members

		/// <summary>
		/// Element field names that the IBlockElement branch in CreateProduct accepts;
		/// GetAvailableProductProperties also offers each of them as a property.
		/// </summary>
		private static readonly string[] AvailableIBlockElementProps = new string[0];

		#endregion

		#region IBXSaleCartItemResolver Members

		/// <summary>
		/// Идентификатор резолвера
		/// </summary>
		public string Id
		{
			get { return ResolverId; }
		}

		/// <summary>
		/// Получает информацию о продукте, заполняя сведения о продукте в текущем заказе.
		/// </summary>
		/// <param name="item">Элемент корзины.</param>
		/// <param name="properties">Запрашиваемые корзине свойства продукта.</param>
		///<param name="userId">User Id (0 - Anonymous).</param>
		/// <returns>Описание продукта.</returns>
		public BXSaleCartProduct GetByCartItem(BXSaleCartItem item, List<string> properties, int userId)
		{
			// Looks up the single catalog item whose Id equals the cart item's ElementId.
			BXFilter filter = new BXFilter(
				new BXFilterItem(BXCatalogItem.Fields.Id, BXSqlFilterOperators.Equal, item.ElementId
					)
				);

			BXCatalogItemCollection products = BXCatalogItem.GetList(filter, null, new BXSelectAdd(BXCatalogItem.Fields.VATRate, BXCatalogItem.Fields.Product));
			// With no matching catalog item the caller gets null rather than a placeholder
			// product.
			if (products.Count == 0)
			{
				return null;
			}

			// The user's role ids feed the discount search in CreateProduct.
			BXRoleCollection userRoles = BXRoleManager.GetAllRolesForUser(userId);

			return CreateProduct(products[0], item, properties, userId, userRoles.ConvertAll<int>(x=>x.RoleId));
		}

		private BXSaleCartProduct CreateProduct(BXCatalogItem item, BXSaleCartItem cartItem, List<string> properties, int userId, IEnumerable<int> userRoles)
		{
			// Both arguments are dereferenced right away, so null is rejected before any product
			// is built.
			if (item == null || cartItem == null)
			{
				throw new ArgumentNullException("catalog or cart item can not be null when creating product.");
			}

			//Берем или каталог из многопродуктового предложения или каталог продукта или каталог предложения или продукта
			BXCatalogItem catalogChild = item.ProductId > 0 && item.Product != null ? item.Product : item;

			BXSaleCartProduct result = new BXSaleCartProduct();

			// Without a loaded element there is no name or code to show, so the result is returned
			// with HasProductInfo false and nothing else filled.
			if (item.IBlockElement == null)
			{
				result.HasProductInfo = false;
				return result;
			}
			result.DetailUrl = cartItem.DetailUrl;

			result.ElementId = item.Id;
			// Uses the element's XmlId when it is set, otherwise the element id as text; for
			// example, element 42 with an empty XmlId gives "42".
			result.ElementCode = !string.IsNullOrEmpty(item.IBlockElement.XmlId) ? item.IBlockElement.XmlId : item.IBlockElementId.ToString();
			result.HasProductInfo = true;
			
			// Buying beyond stock is allowed exactly when the catalog does not check stock
			// availability.
			result.CanBuyMoreThenExists = !catalogChild.Catalog.CheckStockAvailability;
			
			result.IsPutAside = cartItem.IsPutAside;
			result.Name = item.IBlockElement.Name;
			result.NotifyWhenInStock = cartItem.NotifyWhenInStock;
			result.QuantityInStock = item.Quantity;
			// A missing VAT rate is treated as 0.
			result.VatRate = (catalogChild.VATRate != null ? catalogChild.VATRate.Value : 0);
			result.Weight = catalogChild.Weight;

			result.CatalogId = item.CatalogId;
			result.CartItemId = cartItem.Id;
			result.QuantityInCart = cartItem.Quantity;

			foreach (BXIBlockElement.BXInfoBlockElementSection section in catalogChild.IBlockElement.Sections)
			{
				result.SectionIds.Add(section.SectionId);
			}

			result.ImageUrl = (catalogChild.IBlockElement.PreviewImage != null ? catalogChild.IBlockElement.PreviewImage.FilePath : "");

			result.Image = catalogChild.IBlockElement.PreviewImage;
			result.HasBXFileImage = (catalogChild.IBlockElement.PreviewImage != null);

			// Prices the item for the cart quantity in the national currency, with selling prices
			// only.
			BXCatalogClientPriceSet priceSet = new BXCatalogClientPriceSet(item.Id, cartItem.Quantity, userId, BXCurrency.NationalCurrencyId, true, null, BXCatalogClientPriceSetMode.SellingOnly);

			BXCatalogClientPrice price = priceSet.GetCurrentSellingPrice();
			if (price != null)
			{
				result.Price = price.SellingPrice;
				result.PriceCurrency = price.Currency;
				result.VatIncluded = price.IsVATIncluded;
				result.VatValue = price.VAT;
			}
			else
			{
				// Without a selling price the product is marked as lacking info and returned
				// early, so no discount or properties are filled.
				result.HasProductInfo = false;
				return result;
			}

			BXIBlockSectionCollection sections = item.IBlockElement.GetSections();
			List<int> sectionIds = sections != null
				? sections.ConvertAll<int>(x => x.Id)
				: new List<int>();

			// The discount search needs the total cost, which GetTotalCostNationalCurrency
			// computes from the price set just above, so pricing must come before this call.
			BXCatalogDiscountFindResult discountResources = BXCatalogDiscountManager.FindSuitableDiscount(
				new BXCatalogFindDiscountInfo(
					userId,
					userRoles,
					item,
					price.PriceTypeId,
					result.GetTotalCostNationalCurrency(),
					result.QuantityInCart,
					sectionIds,
					BXSite.Current.Id,
					BXCurrency.NationalCurrencyId
					)
				);

			if (discountResources != null && discountResources.Discount != null)
			{
				result.DiscountName = discountResources.Discount.Name;
				result.DiscountValueNationalCurrency = discountResources.Value;
			}

			string strField = string.Empty;
			object value = null;
			// Uses the item's own element, falling back to the parent product's element.
			BXIBlockElement elem = item.IBlockElement ?? catalogChild.IBlockElement;

			foreach (string p in properties)
			{
				int index = p.IndexOf("_");
				// Drops everything up to the first underscore; for example, "X_COLOR" gives
				// "COLOR", while "ItemPrice" has no underscore and stays whole.
				string propName = index >= 0 ? p.Substring(index + 1) : p;
				//бинго, проверяем перечисление {0}_IBlockElement${1} - где сущность код каталога
				BXSaleCartProductProperty elProp = new BXSaleCartProductProperty();
				elProp.Name = p;
				if (propName.IndexOf("IBlockElement") >= 0)
				{
					propName = propName.Replace("IBlockElement", "");
					// Only names listed in AvailableIBlockElementProps go further; any other name
					// skips the property entirely.
					if (!AvailableIBlockElementProps.Contains(propName))
						continue;

					BXSchemeFieldBase simpeProp = BXIBlockElement.Fields.GetFieldByName(propName);
					if (simpeProp != null)
					{
						switch (propName)
						{
							case "PreviewImage":
								strField = catalogChild.IBlockElement.PreviewImage != null ? catalogChild.IBlockElement.PreviewImage.FilePath : string.Empty;
								value = catalogChild.IBlockElement.PreviewImage;
								break;
							case "PreviewText":
							case "PreviewTextType":
							case "DetailText":
							case "DetailTextType":
								break;
							default:
								continue;
						}
						elProp.Title = BXSaleModule.GetMessage(string.Format("SaleCart.{0}.Title", propName));
						elProp.DisplayHtml = strField;
						elProp.Value = value;
					}
				}
				else if (item.IBlockElement != null || catalogChild.IBlockElement != null)
				{
					if (string.Equals(propName, "ItemName", StringComparison.OrdinalIgnoreCase))
					{
						// The name is decoded through the element's text encoder, then
						// HTML-encoded for the link text and attribute-encoded for the title and
						// href.
						elProp.Value = elem.TextEncoder.Decode(elem.Name);
						elProp.DisplayHtml = string.Format(
							"<a title=\"{0}\" href=\"{1}\">{2}</a>",
							HttpUtility.HtmlAttributeEncode((string)elProp.Value),
							HttpUtility.HtmlAttributeEncode(result.DetailUrl),
							HttpUtility.HtmlEncode((string)elProp.Value)
						);
					}
					else if (string.Equals(propName, "ItemPrice", StringComparison.OrdinalIgnoreCase))
					{
						if (price != null)
						{
							elProp.Value = price.SellingPrice;
							elProp.DisplayHtml = HttpUtility.HtmlEncode(price.SellingPriceAsString);
						}
					}
					else if (string.Equals(propName, "ItemQuantity", StringComparison.OrdinalIgnoreCase))
					{
						elProp.Value = result.QuantityInCart;
						elProp.DisplayHtml = result.QuantityInCart.ToString();
					}
					else if (string.Equals(propName, "ItemWeight", StringComparison.OrdinalIgnoreCase))
					{
						elProp.Value = result.Weight;
						// Weight is shown with two decimals inside a localized template.
						elProp.DisplayHtml = HttpUtility.HtmlEncode(string.Format(BXSaleModule.GetMessage("CartItemResolver.WeightInGramTemplate", false), result.Weight.ToString("0.00")));
					}
					else
					{
						BXCustomProperty customProp = null;
						if (item.IBlockElement != null)
						{
							// Custom properties are searched on the item's own element first and
							// on the parent product's element second.
							item.IBlockElement.CustomPublicValues.TryGetCustomProperty(propName, out customProp);
						}
						if (customProp == null && catalogChild.IBlockElement != null)
						{
							catalogChild.IBlockElement.CustomPublicValues.TryGetCustomProperty(propName, out customProp);
						}
						if (customProp != null)
						{
							elProp.DisplayHtml = customProp.ToHtml();
							elProp.Value = customProp.Value;
						}
						else
						{
							// An unknown property is still added, with empty HTML and a null
							// value.
							elProp.DisplayHtml = string.Empty;
							elProp.Value = null;
						}
					}
				}
				// Keyed by the full requested name p, not the stripped propName.
				result.Properties.Add(elProp.Name, elProp);
			}
			return result;
		}

		/// <summary>
		/// Получает список продуктов в соответствии со списком элементов корзины.
		/// </summary>
		/// <param name="cartItems">Список элементов корзины.</param>
		/// <param name="properties">Свойства продуктов.</param>
		/// <param name="userId">Идентификатор пользователя.</param>
		/// <returns>Список продуктов.</returns>
		public IList<BXSaleCartProduct> GetListByCartItems(List<BXSaleCartItem> cartItems, List<string> properties, int userId)
		{
			// Users with an id above zero get their roles looked up; any other id gets a fixed
			// one-element role list.
			List<int> userRoles = userId > 0 ? BXRoleManager.GetAllRolesForUser(userId).ConvertAll<int>(x => x.RoleId) : new List<int> { 2 };

			return GetListByCartItems(cartItems, properties, userId, userRoles);
		}

		/// <summary>
		/// Получает список продуктов в соответствии со списком элементов корзины и ролями пользователя.
		/// </summary>
		/// <param name="cartItems">Список элементов корзины.</param>
		/// <param name="properties">Свойства продуктов.</param>
		///<param name="userId">Идентификатор пользователя.</param>
		///<param name="userRoles">Роли пользователя.</param>
		/// <returns>Список продуктов.</returns>
		public IList<BXSaleCartProduct> GetListByCartItems(List<BXSaleCartItem> cartItems, List<string> properties, int userId, IEnumerable<int> userRoles)
		{
			// One query fetches catalog items for all cart items at once with an In filter.
			BXFilter filter = new BXFilter(
				new BXFilterItem(BXCatalogItem.Fields.Id, BXSqlFilterOperators.In, cartItems.ConvertAll<int>(x => x.ElementId)
					)
				);

			BXOrderBy orderBy = new BXOrderBy(
				new BXOrderByPair(BXCatalogItem.Fields.Id, BXOrderByDirection.Asc)
				);

			// The extra selected fields load the element, its custom fields and sections, the
			// catalog, the VAT rate and the parent product with its catalog, all of which
			// CreateProduct reads.
			BXCatalogItemCollection products = BXCatalogItem.GetList(
				filter 
				, orderBy 
				, new BXSelectAdd(
					BXCatalogItem.Fields.IBlockElement
					, BXCatalogItem.Fields.IBlockElement.CustomFields.DefaultFields
					, BXCatalogItem.Fields.IBlockElement.Sections
					, BXCatalogItem.Fields.Catalog
					, BXCatalogItem.Fields.VATRate
					, BXCatalogItem.Fields.Product
					, BXCatalogItem.Fields.Product.Catalog
					)
				, null, BXTextEncoder.EmptyTextEncoder
				);

			List<BXSaleCartProduct> result = new List<BXSaleCartProduct>();

			foreach (BXSaleCartItem item in cartItems)
			{
				// Results follow the order of cartItems, not the query's Id order; several cart
				// items with the same ElementId each get their own product.
				BXCatalogItem catalog = products.Find(x => x.Id == item.ElementId);

				if (catalog != null && catalog.Catalog != null && catalog.IBlockElement != null)
				{
					result.Add(
						CreateProduct(catalog, item, properties, userId, userRoles)
						);
				}
				else
				{
					// Placeholder for a cart item whose catalog item, catalog or element is
					// missing, so the result list keeps one entry per cart item.
					BXSaleCartProduct product = new BXSaleCartProduct();
					product.HasProductInfo = false;
					product.CartItemId = item.Id;
					product.PriceCurrency = BXCurrency.NationalCurrency;
					result.Add(product);
				}
			}
			return result;
		}

		/// <summary>
		/// Получает статичный список дополнительных свойств продуктов, которые резолвер может отдать.
		/// Пример строки: [XmlId] PrODuct XmlId
		/// </summary>
		/// <returns>Список описаний свойств.</returns>
		public IList<BXSaleCartPropertyInfo> GetAvailableProductProperties()
		{
			// All catalogs are read, with their info blocks loaded for naming.
			BXCatalogCollection catalogs = BXCatalog.GetList(
				null
				, null
				, new BXSelectAdd(BXCatalog.Fields.IBlock)
				);

			List<BXSaleCartPropertyInfo> result = new List<BXSaleCartPropertyInfo>();

			foreach (BXCatalog catalog in catalogs)
			{
				if (catalog.IBlock != null)
				{
					BXCustomFieldCollection customIBlockFields = BXIBlock.GetCustomFields(catalog.IBlockId);
					foreach (BXCustomField field in customIBlockFields)
					{
						result.Add(
							new BXSaleCartPropertyInfo(Id, catalog.IBlock.EntityId + "_" + field.CorrectedName, field.EditFormLabel,
								string.Format("{0} ([{1}] {2})", field.EditFormLabel, catalog.IBlock.Id.ToString(), catalog.IBlock.Name)
								)
							);
					}
				}
			}

			foreach (string p in AvailableIBlockElementProps)
			{
				result.Add(
							new BXSaleCartPropertyInfo(Id, p, p, p)
							);
			}

			return result;
		}
		#endregion

		public bool UpdateBalance(BXSaleBalanceInfo[] products, BXSqlTransactionHelper helper, List<string> errors)
		{
			// Balance changes go through BXCatalog.UpdateBalance inside the caller's transaction,
			// and errors are collected in the given list.
			return BXCatalog.UpdateBalance(products, helper, errors);
		}

		/// <summary>
		/// Выполняет указанную операцию.
		/// </summary>
		/// <param name="request">Параметры запроса.</param>
		/// <returns>Ответ.</returns>
		public BXSaleCartResolverResponse ExecuteAdditionalOperation(BXSaleCartResolverRequest request)
		{
			BXCatalogSaleCartResolverResponse catalogResponse = new BXCatalogSaleCartResolverResponse(); 
			BXCatalogSaleCartResolverRequest catalogRequest = request as BXCatalogSaleCartResolverRequest;

			// Requests that are not catalog requests get the empty catalog response back.
			if (catalogRequest == null)
				return catalogResponse;

			switch (catalogRequest.OperationName.ToLower())
			{
				case "getavailableproducts":
					break;
			}
			return catalogResponse;
		}
	}
	#endregion



}
