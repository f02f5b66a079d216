// Stand-in for the Russian Post delivery calculator (not the real service): answers on 127.0.0.1 the
// call that BXRussianPostDeliveryService (006_NordenexSale) sends to the ServiceUrl of its settings,
// with the HTML page whose TarifValue span it reads, pricing it by the tariff table below.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;

namespace RussianPostCalculatorStandIn
{
	/// <summary>
	/// GET &lt;ServiceUrl&gt;?countryCode=643&amp;postOfficeId=&lt;destination postal code&gt;&amp;viewPost=&lt;posting&gt;
	/// &amp;typePost=&lt;delivery&gt;&amp;weight=&lt;grams&gt;&amp;value1=&lt;declared value&gt; answers a page holding
	/// &lt;span id="TarifValue"&gt;price&lt;/span&gt;; a request it can't price gets a page with the reason
	/// and no such span.
	/// </summary>
	public sealed class RussianPostCalculator : StandIns.HttpStandIn
	{
		/// <summary>A posting type: its price before weight, its weight limit, whether the declared value is insured.</summary>
		private sealed class Posting
		{
			public readonly decimal Base;
			public readonly int MaxGrams;
			public readonly bool Insured;

			public Posting(decimal basePrice, int maxGrams, bool insured)
			{
				Base = basePrice;
				MaxGrams = maxGrams;
				Insured = insured;
			}
		}

		private static readonly Dictionary<string, Posting> postings = new Dictionary<string, Posting>
		{
			{ "23", new Posting(60m, 2000, false) },	// registered small packet
			{ "26", new Posting(80m, 2000, true) },		// insured small packet
			{ "36", new Posting(150m, 20000, true) },	// insured parcel
			{ "52", new Posting(110m, 2500, false) },	// first-class registered small packet
			{ "53", new Posting(130m, 2500, true) }		// first-class insured small packet
		};
		/// <summary>Weight part multiplier of the delivery types: surface, air, combined, express.</summary>
		private static readonly Dictionary<string, decimal> deliveries = new Dictionary<string, decimal>
		{
			{ "1", 1m }, { "2", 1.5m }, { "3", 1.25m }, { "4", 1.3m }
		};
		/// <summary>Price of each 500 g begun, by the zone of the postal code's first two digits.</summary>
		private static readonly decimal[] perHalfKg = { 25m, 35m, 50m, 70m, 95m };
		/// <summary>Declared value fee, in percent.</summary>
		private const decimal InsuranceRate = 4m;

		/// <param name="port">0 takes a free port.</param>
		public RussianPostCalculator(int port)
			: base(port)
		{
		}

		/// <summary>What the Russian Post settings' ServiceUrl is set to.</summary>
		public string Url
		{
			get { return Root + "/autotarif/Autotarif.aspx"; }
		}

		protected override string Prefix
		{
			get { return Root + "/autotarif/"; }
		}

		protected override void Answer(HttpListenerContext context)
		{
			string text;
			decimal price = 0;
			string error = context.Request.HttpMethod == "GET" ? Price(context.Request.QueryString, out price) : "Only GET is served";
			if (error == null)
				text = "<span id=\"TarifValue\">" + price.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',') + "</span>";
			else
				text = "<span id=\"ErrorText\">" + HttpUtility.HtmlEncode(error) + "</span>";
			byte[] body = Encoding.UTF8.GetBytes("<html><body>" + text + "</body></html>");
			context.Response.ContentType = "text/html; charset=utf-8";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
		}

		/// <summary>The price of the request, or the reason it has none.</summary>
		private static string Price(NameValueCollection query, out decimal price)
		{
			price = 0;
			if (query["countryCode"] != "643")
				return "Only postings within Russia (country 643) are priced";

			string index = query["postOfficeId"] ?? string.Empty;
			int zone = Zone(index);
			if (zone < 0)
				return "Unknown postal code: " + index;

			Posting posting;
			if (!postings.TryGetValue(query["viewPost"] ?? string.Empty, out posting))
				return "Unknown posting type: " + query["viewPost"];
			decimal delivery;
			if (!deliveries.TryGetValue(query["typePost"] ?? string.Empty, out delivery))
				return "Unknown delivery type: " + query["typePost"];

			int grams;
			if (!int.TryParse(query["weight"], NumberStyles.None, CultureInfo.InvariantCulture, out grams) || grams <= 0)
				return "The weight is missing or not a number of grams";
			if (grams > posting.MaxGrams)
				return "The weight is over the posting's limit of " + posting.MaxGrams.ToString(CultureInfo.InvariantCulture) + " g";

			decimal value = 0;
			if (posting.Insured && !decimal.TryParse(query["value1"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
				return "The declared value is not a number";

			// Each 500 g begun costs the zone's rate, times the delivery type's multiplier.
			decimal halves = Math.Ceiling(grams / 500m);
			price = posting.Base + halves * perHalfKg[zone] * delivery + value * InsuranceRate / 100;
			price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
			return null;
		}

		/// <summary>The zone of a six-digit postal code by its first two digits, -1 for a code that is no Russian one.</summary>
		private static int Zone(string index)
		{
			if (index.Length != 6)
				return -1;
			foreach (char c in index)
				if (c < '0' || c > '9')
					return -1;
			int region = (index[0] - '0') * 10 + (index[1] - '0');
			if (region >= 10 && region < 30)
				return 0;	// centre and north-west
			if (region >= 30 && region < 50)
				return 1;	// south and Volga
			if (region >= 60 && region < 65)
				return 2;	// Urals and western Siberia
			if (region >= 65 && region < 68)
				return 3;	// eastern Siberia
			if (region >= 68 && region < 70)
				return 4;	// Far East
			return -1;
		}
	}
}
