using System;
using System.Collections.Generic;
using System.Globalization;
using EmsCalculatorStandIn;
using Nordenex.Currency;
using Nordenex.Sale;
using RussianPostCalculatorStandIn;
using Xunit;

namespace Nordenex.Tests
{
	/// <summary>
	/// The EMS and Russian Post delivery services, asked for an order's delivery variants as the shop
	/// asks any delivery service (IBXSaleDeliveryService.ProcessRequest with the order's weight, value
	/// and addresses), in a site on the SQL Server stand-in whose saved service settings point their
	/// ServiceUrl at the calculators' stand-ins (stubs/EmsCalculator, stubs/RussianPostCalculator).
	/// </summary>
	public class DeliveryCalculatorTests : IClassFixture<DeliveryCalculatorTests.Shop>
	{
		/// <summary>
		/// Both calculators, and a site as main's installer leaves it (InstalledSite) with currency's and
		/// sale's tables: the sale module registered as installed is what makes its listeners register
		/// its delivery services.
		/// </summary>
		public sealed class Shop : IDisposable
		{
			public readonly EmsCalculator Ems = new EmsCalculator(0);
			public readonly RussianPostCalculator RussianPost = new RussianPostCalculator(0);
			public readonly DatabaseSite Site;

			public Shop()
			{
				Ems.Start();
				RussianPost.Start();
				Site = new InstalledSite(typeof(Nordenex.Currency.BXCurrencyModule), typeof(BXSaleModule));
			}

			public void Dispose()
			{
				Site.Dispose();
				Ems.Dispose();
				RussianPost.Dispose();
			}
		}

		private readonly Shop shop;

		public DeliveryCalculatorTests(Shop shop)
		{
			this.shop = shop;
		}

		[Fact]
		public void EmsPricesAParcelAbroad()
		{
			// Saved for every site, read back for the shop's site.
			Assert.Equal(shop.Ems.Url, shop.Site.Host.Run(DeliveryJobs.ConfigureEms, shop.Ems.Url));

			// Germany is in the stand-in's Europe zone: 1450 for the first 0.5 kg, 160 for each 0.5 kg more.
			Assert.Equal("bxemsrus:int:att:5-9 1610 RUB", Assert.Single(shop.Site.Host.Run(DeliveryJobs.Ems, 800)));
			// Over EMS's 31.5 kg the calculator answers "fail": no variant, and no error either.
			Assert.Empty(shop.Site.Host.Run(DeliveryJobs.Ems, 40000));
		}

		[Fact]
		public void RussianPostPricesEachDeliveryType()
		{
			Assert.Equal(shop.RussianPost.Url, shop.Site.Host.Run(DeliveryJobs.ConfigureRussianPost, shop.RussianPost.Url));

			// An insured small packet to Novosibirsk (zone 50 a 500 g, air 1.5 times that), base 80, 4% of the value 1000.
			Assert.Equal(new[] { "BXRUSPOST$ISP$S 220 RUB", "BXRUSPOST$ISP$A 270 RUB" }, shop.Site.Host.Run(DeliveryJobs.RussianPost, 800));
			// Over the small packet's 2 kg the page holds no tariff: no variant, and no error either.
			Assert.Empty(shop.Site.Host.Run(DeliveryJobs.RussianPost, 2500));
		}
	}

	/// <summary>The jobs, run in the site's application domain.</summary>
	public static class DeliveryJobs
	{
		private const string SiteId = "s1";

		/// <summary>The settings as the admin's delivery page saves them, for every site.</summary>
		public static string ConfigureEms(string serviceUrl)
		{
			BXEmsDeliveryServiceConfig config = (BXEmsDeliveryServiceConfig)BXSaleDeliveryManager.CreateServiceConfig(BXEmsDeliveryService.Instance.Name);
			config.Active = true;
			config.ServiceUrl = serviceUrl;
			config.EnableInternationalPostage = true;
			config.Save();
			return ((BXEmsDeliveryServiceConfig)BXSaleDeliveryManager.GetServiceConfig(BXEmsDeliveryService.Instance.Name, SiteId)).ServiceUrl;
		}

		public static string ConfigureRussianPost(string serviceUrl)
		{
			BXRussianPostDeliveryServiceConfig config = (BXRussianPostDeliveryServiceConfig)BXSaleDeliveryManager.CreateServiceConfig(BXRussianPostDeliveryService.GetName());
			config.Active = true;
			config.ServiceUrl = serviceUrl;
			config.PostingType = "26";
			config.DeliveryTypes = new[] { "1", "2" };
			config.Save();
			return ((BXRussianPostDeliveryServiceConfig)BXSaleDeliveryManager.GetServiceConfig(BXRussianPostDeliveryService.GetName(), SiteId)).ServiceUrl;
		}

		/// <summary>Goods from Moscow to Berlin.</summary>
		public static string[] Ems(int grams)
		{
			BXSaleDeliveryContext context = Order(grams);
			context.Request.Destination.CountryCode = "DE";
			context.Request.Destination.NativeName = "Berlin";
			return Variants(BXEmsDeliveryService.Instance, context);
		}

		/// <summary>To a Novosibirsk postal code.</summary>
		public static string[] RussianPost(int grams)
		{
			BXSaleDeliveryContext context = Order(grams);
			context.Request.Destination.CountryCode = "RU";
			context.Request.Destination.PostalCode = "630099";
			return Variants(BXRussianPostDeliveryService.Instance, context);
		}

		private static BXSaleDeliveryContext Order(int grams)
		{
			BXSaleDeliveryContext context = new BXSaleDeliveryContext { SiteId = SiteId };
			context.Request.Source.CountryCode = "RU";
			context.Request.Source.NativeName = "Москва";
			context.Request.CargoType = BXSaleDeliveryCargoType.Commodity;
			context.Request.WeightInGrams = grams;
			context.Request.Cost = 1000m;
			// Asked in US dollars; the calculators answer in rubles.
			foreach (string code in new[] { "RUB", "USD" })
				if (BXCurrency.GetByAlphaCode(code) == null)
					new BXCurrency { Iso4217AlphaCode = code }.Save();
			context.Request.Currency = BXCurrency.GetByAlphaCode("USD");
			return context;
		}

		/// <summary>Each variant as "id cost currency", or the response's error.</summary>
		private static string[] Variants(IBXSaleDeliveryService service, BXSaleDeliveryContext context)
		{
			service.ProcessRequest(context);
			if (context.Response.Error != BXSaleDeliveryResponseError.None)
				return new[] { context.Response.Error.ToString() };
			List<string> variants = new List<string>();
			foreach (BXSaleDeliveryVariant variant in context.Response.Variants)
				variants.Add(variant.Id + " " + variant.Cost.ToString("0.##", CultureInfo.InvariantCulture) + " " + variant.Currency.Iso4217AlphaCode);
			return variants.ToArray();
		}
	}
}
