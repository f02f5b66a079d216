// Stand-in for the EMS delivery calculator (not the real service): answers on 127.0.0.1 the one call
// that BXEmsDeliveryService (006_NordenexSale) sends to the ServiceUrl of its settings, in the JSON
// form that BXEmsRestResponse reads, pricing it by the tariff table below.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace EmsCalculatorStandIn
{
	/// <summary>
	/// GET &lt;ServiceUrl&gt;?method=ems.calculate&amp;from=&lt;city&gt;&amp;to=&lt;city or country code&gt;&amp;weight=&lt;kg, one
	/// decimal&gt;&amp;type=att|doc answers {"rsp":{"stat":"ok","price":"…","term":{"min":…,"max":…}}}, or
	/// {"rsp":{"stat":"fail","err":{"code":…,"msg":…}}}. A domestic request names both cities (the
	/// service sends the ids of its city list, which comes from EMS itself at a fixed address and
	/// is not served here); an international one names the country by its two-letter code.
	/// </summary>
	public sealed class EmsCalculator : StandIns.HttpStandIn
	{
		/// <summary>A zone's tariff: the price of the first 0.5 kg (goods, documents), each further 0.5 kg, the term in days.</summary>
		private sealed class Zone
		{
			public readonly decimal Goods, Documents, PerHalfKg;
			public readonly int MinDays, MaxDays;

			public Zone(decimal goods, decimal documents, decimal perHalfKg, int minDays, int maxDays)
			{
				Goods = goods;
				Documents = documents;
				PerHalfKg = perHalfKg;
				MinDays = minDays;
				MaxDays = maxDays;
			}
		}

		private const decimal MaxWeight = 31.5m;
		private static readonly Zone SameCity = new Zone(350m, 350m, 30m, 1, 2);
		private static readonly Zone Domestic = new Zone(550m, 550m, 55m, 2, 6);
		private static readonly Zone Neighbours = new Zone(1100m, 900m, 120m, 4, 8);
		private static readonly Zone Europe = new Zone(1450m, 1150m, 160m, 5, 9);
		private static readonly Zone World = new Zone(1900m, 1500m, 230m, 6, 14);
		private static readonly Dictionary<string, Zone> countries = new Dictionary<string, Zone>(StringComparer.OrdinalIgnoreCase)
		{
			{ "AM", Neighbours }, { "AZ", Neighbours }, { "BY", Neighbours }, { "GE", Neighbours }, { "KG", Neighbours },
			{ "KZ", Neighbours }, { "MD", Neighbours }, { "TJ", Neighbours }, { "UA", Neighbours }, { "UZ", Neighbours },
			{ "AT", Europe }, { "BE", Europe }, { "CZ", Europe }, { "DE", Europe }, { "DK", Europe }, { "EE", Europe },
			{ "ES", Europe }, { "FI", Europe }, { "FR", Europe }, { "GB", Europe }, { "IT", Europe }, { "LT", Europe },
			{ "LV", Europe }, { "NL", Europe }, { "NO", Europe }, { "PL", Europe }, { "SE", Europe }
		};

		/// <param name="port">0 takes a free port.</param>
		public EmsCalculator(int port)
			: base(port)
		{
		}

		/// <summary>What the EMS settings' ServiceUrl is set to.</summary>
		public string Url
		{
			get { return Root + "/api/rest/"; }
		}

		protected override string Prefix
		{
			get { return Url; }
		}

		protected override void Answer(HttpListenerContext context)
		{
			object reply = context.Request.HttpMethod == "GET" ? Answer(context.Request.QueryString) : Fail("method", "Only GET is served");
			byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "rsp", reply } }));
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
		}

		private static object Answer(NameValueCollection query)
		{
			if (query["method"] != "ems.calculate")
				return Fail("ems.method.unknown", "Unknown method: " + query["method"]);

			decimal weight;
			if (!decimal.TryParse(query["weight"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out weight) || weight <= 0)
				return Fail("ems.weight.invalid", "The weight is missing or not a number of kilograms");
			if (weight > MaxWeight)
				return Fail("ems.weight.more-max", "The weight is over " + MaxWeight.ToString(CultureInfo.InvariantCulture) + " kg");

			string from = query["from"], to = query["to"];
			Zone zone;
			if (string.IsNullOrEmpty(to))
				return Fail("ems.to.empty", "No destination");
			if (!string.IsNullOrEmpty(from))
				zone = string.Equals(from, to, StringComparison.OrdinalIgnoreCase) ? SameCity : Domestic;
			else if (to.Length == 2 && char.IsLetter(to[0]) && char.IsLetter(to[1]))
				zone = countries.TryGetValue(to, out zone) ? zone : World;
			else
				return Fail("ems.to.unknown", "A domestic request names both cities; an international one the country code");

			decimal first = query["type"] == "doc" ? zone.Documents : zone.Goods;
			// The first 0.5 kg is in the zone's base price; each further 0.5 kg begun costs PerHalfKg.
			decimal extraHalves = Math.Ceiling((weight - 0.5m) / 0.5m);
			decimal price = first + (extraHalves > 0 ? extraHalves : 0) * zone.PerHalfKg;
			return new Dictionary<string, object>
			{
				{ "stat", "ok" },
				{ "price", price.ToString("0.00", CultureInfo.InvariantCulture) },
				{ "term", new Dictionary<string, object> { { "min", zone.MinDays }, { "max", zone.MaxDays } } }
			};
		}

		private static object Fail(string code, string message)
		{
			return new Dictionary<string, object>
			{
				{ "stat", "fail" },
				{ "err", new Dictionary<string, object> { { "code", code }, { "msg", message } } }
			};
		}
	}
}
