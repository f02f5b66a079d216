/*
 * Calculates EMS postage for a sale delivery request by calling a REST endpoint and turns the
 * reply into at most one priced delivery variant. ProcessRequest checks the site config and
 * source. For domestic delivery it resolves both cities to location GUIDs through TryGetCityGuid,
 * which uses the city list cached by TryGetCities. It then builds the ems.calculate query and adds
 * a variant whose id encodes zone, cargo type and term. TryGetVariantDescription parses such an id
 * back into a title, so BuildVariantId and that parser must agree on the format. One shared
 * instance comes from Instance, and location lists are shared across requests through the
 * application memory cache.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Caching;
using System.Web.Script.Serialization;
using Nordenex.Currency;
using Nordenex.Sale.Delivery.EMS;
using Nordenex.Modules;
using Nordenex.Services;
using Nordenex.Sale.Service;

namespace Nordenex.Sale
{
    [BXMessageReceiver]
    public class BXEmsDeliveryService : IBXSaleDeliveryService
    {
        /// <summary>
        /// Returned by Name and used as the key when looking up this service's config for a site.
        /// </summary>
        internal const string ServiceName = "Nordenex.EmsRussia";
        /// <summary>
        /// First segment of every variant id built here; TryGetVariantDescription rejects ids that
        /// do not start with it followed by a colon.
        /// </summary>
        internal const string VariantIdPrefix = "bxemsrus";
        /// <summary>
        /// Used for calculation when the config's ServiceUrl is empty, and always used for
        /// downloading the city and country lists.
        /// </summary>
        private const string defaultServiceUrl = "http://emspost.ru/api/rest/";
        /// <summary>
        /// Lock object for creating the singleton in Instance.
        /// </summary>
        private static readonly Object gate = new object();
        /// <summary>
        /// Removes one leading abbreviation from the listed set when it is followed by whitespace
        /// or a dot, ignoring case, so "г. Тверь" and "Тверь" both reduce to "Тверь" before the
        /// city lookup.
        /// </summary>
        private static Regex nativeNamePrexixRx = new Regex(@"^\s*(г|гор|п|пос|с|д|дер)(\s+|(\s*\.\s*))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Application cache key for the downloaded city list; citySync makes concurrent cache
        /// misses download it only once.
        /// </summary>
        private static readonly string cityCacheKey = "_BX_SALE_DELIVERY_EMS_CITIES_";
        private static readonly object citySync = new object();
        /// <summary>
        /// Application cache key and lock for the country list, used the same way as the city pair.
        /// </summary>
        private static readonly string countryCacheKey = "_BX_SALE_DELIVERY_EMS_COUNTRIES_";
        private static readonly object countrySync = new object();

        /// <summary>
        /// Created lazily by Instance and then reused for every request.
        /// </summary>
        private static BXEmsDeliveryService instance = null;

        /// <summary>
        /// Экземпляр сервиса.
        /// </summary>
        /// <value>
        /// Экземпляр сервиса.
        /// </value>
        public static BXEmsDeliveryService Instance
        {
            get
            {
                // Double-checked lock: the outer test avoids locking once the instance exists, and
                // the inner test stops two threads that both saw null from creating two instances.
                if (instance == null)
                {
                    lock (gate)
                    {
                        if (instance == null)
                        {
                            instance = new BXEmsDeliveryService();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to get an instance.
        /// </summary>
        private BXEmsDeliveryService()
        { }

        /// <summary>
        /// Отображаемое название сервиса.
        /// </summary>
        /// <returns>
        /// Отображаемое название сервиса.
        /// </returns>
        public static String GetDisplayName()
        {
            return BXSaleModule.GetMessage("ServiceName.EmsRussia", false);
        }
        /// <summary>
        /// Html-описание сервиса.
        /// </summary>
        /// <returns>
        /// Html-описание сервиса.
        /// </returns>
        public static String GetDescriptionHtml()
        {
            return BXSaleModule.GetMessage("ServiceDescription.EmsRussia", false);
        }

        /// <summary>
        /// Joins prefix, zone, cargo code and the optional term with colons. For example, a local
        /// commodity with term 2..4 gives "bxemsrus:loc:att:2-4", and a null term drops the last
        /// segment. Any cargo type other than PrintOrManuscript is coded "att".
        /// </summary>
        private String BuildVariantId(BXSaleDeliveryCargoType cargoType, Boolean isLocal, BXEmsRestResponseTerm term)
        {
            String cType = cargoType == BXSaleDeliveryCargoType.PrintOrManuscript ? "doc" : "att";
            String zone = isLocal ? "loc" : "int";
            if (term == null)
                return VariantIdPrefix + ":" + zone + ":" + cType;
            return VariantIdPrefix + ":" + zone + ":" + cType + ":" + term.Min + "-" + term.Max;
        }
        /// <summary>
        /// Fills the title template with the config's Name, or the display name when cfg is null,
        /// followed by the posting name and the term text.
        /// </summary>
        private String BuildVariantTitle(BXSaleDeliveryCargoType cargoType, Boolean isLocal, BXEmsRestResponseTerm term, BXEmsDeliveryServiceConfig cfg)
        {
            return String.Format(BXSaleModule.GetMessage("EmsRussia.VariantTitleTemplate", false), cfg != null ? cfg.Name : GetDisplayName(), GetPostingName(cargoType), GetTermString(term));
        }
        
        /// <summary>
        /// Any cargo type other than the two handled here, including Unknown, gets the "unknown
        /// posting" message.
        /// </summary>
        private static String GetPostingName(BXSaleDeliveryCargoType cargoType)
        {
            if (cargoType == BXSaleDeliveryCargoType.PrintOrManuscript)
                return BXSaleModule.GetMessage("EmsRussia.Posting.Doc", false);
            if (cargoType == BXSaleDeliveryCargoType.Commodity)
                return BXSaleModule.GetMessage("EmsRussia.Posting.Att", false);
            return BXSaleModule.GetMessage("EmsRussia.Posting.Unknown", false);
        }
        /// <summary>
        /// A null term prints "-". Min 3 and Max 3 uses the short template with "3", while 2..4
        /// passes both "2" and "4" to the range template.
        /// </summary>
        private static String GetTermString(BXEmsRestResponseTerm term)
        {
            if (term == null)
                return "-";
            if (term.Min == term.Max)
                return String.Format(BXSaleModule.GetMessage("EmsRussia.ShortTermTemplate", false), term.Max.ToString());
            return String.Format(BXSaleModule.GetMessage("EmsRussia.TermTemplate", false), term.Min.ToString(), term.Max.ToString());
        }
        
        /// <summary>
        /// Returns None with an empty guid when the name is empty, reduces to nothing after the
        /// prefix is stripped, or matches no city. It returns an error only when the city list
        /// could not be loaded. Callers must therefore treat an empty guid as an unknown city.
        /// </summary>
        private BXSaleDeliveryResponseError TryGetCityGuid(String nativeName, out String guid)
        {
            guid = String.Empty;
            if (String.IsNullOrEmpty(nativeName))
                return BXSaleDeliveryResponseError.None;
            nativeName = nativeNamePrexixRx.Replace(nativeName.Trim(), String.Empty);
            if (String.IsNullOrEmpty(nativeName))
                return BXSaleDeliveryResponseError.None;
            BXEmsLocation[] cities;
            BXSaleDeliveryResponseError error = TryGetCities(out cities);
            if (error != BXSaleDeliveryResponseError.None)
                return error;
            if (cities.Length <= 0)
                return BXSaleDeliveryResponseError.None;
            // Matching is an exact, case-insensitive comparison on the whole name, and the first
            // matching city wins.
            Int32 index = Array.FindIndex(cities, delegate(BXEmsLocation x) { return String.Equals(x.Name, nativeName, StringComparison.OrdinalIgnoreCase); });
            guid = index < 0 ? String.Empty : cities[index].Guid;
            return BXSaleDeliveryResponseError.None;
        }

        /// <summary>
        /// Рссчитать возможные тарифы и условия доставки для данных настроек.
        /// </summary>
        /// <param name="context">
        /// Настройки.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// <para>Не найдена конфигурация сервиса доставки.</para>
        /// </exception>
        public void ProcessRequest(BXSaleDeliveryContext context)
        {
            // The errors collected below are OR-ed into response.Error as flags. Any flag set
            // before the remote call makes the method return without a variant.
            if (!IsEnabled(context))
            {
                context.Response.Error = BXSaleDeliveryResponseError.NotEnabled;
                return;
            }
            if (!IsAvailable(context))
            {
                context.Response.Error = BXSaleDeliveryResponseError.NotAvailable;
                return;
            }

            BXSaleDeliveryRequest request = context.Request;
            BXSaleDeliveryResponse response = context.Response;

            // The 'as' cast yields null both when no config exists and when the stored config is
            // not an EMS config; either case throws.
            BXEmsDeliveryServiceConfig cfg = BXSaleDeliveryManager.GetServiceConfig(this.Name, context.SiteId) as BXEmsDeliveryServiceConfig;

            if (cfg == null)
                throw new InvalidOperationException(String.Format("Could not find delivery service config '{0}'", Name));
            if (!cfg.Active)
                response.Error |= BXSaleDeliveryResponseError.NotEnabled;
            if (response.Error != BXSaleDeliveryResponseError.None)
                response.Error = BXSaleDeliveryResponseError.None;

            // An empty source country sets both EmptySource and SourceNotSupported, because empty
            // is also unequal to "RU".
            if (String.IsNullOrEmpty(request.Source.CountryCode))
                response.Error |= BXSaleDeliveryResponseError.EmptySource;
            if (!String.Equals(request.Source.CountryCode, "RU", StringComparison.Ordinal))
                response.Error |= BXSaleDeliveryResponseError.SourceNotSupported;

            BXSaleDeliveryCargoType cargoType = request.CargoType;
            // Falls back from the request's cargo type to the config's, then to Commodity, so
            // cargoType is never Unknown below.
            if (cargoType == BXSaleDeliveryCargoType.Unknown)
                cargoType = cfg.CargoType != BXSaleDeliveryCargoType.Unknown ? cfg.CargoType : BXSaleDeliveryCargoType.Commodity;

            String serviceUrl = String.IsNullOrEmpty(cfg.ServiceUrl) ? BXEmsDeliveryService.defaultServiceUrl : cfg.ServiceUrl;
            // An empty query-string collection whose ToString produces a URL-encoded
            // "key=value&..." string for the arguments added below.
            NameValueCollection serviceArgs = HttpUtility.ParseQueryString(String.Empty);
            serviceArgs["method"] = "ems.calculate";

            // A destination in "RU" is priced city to city by GUID. Any other destination is
            // priced by its country code and requires international postage to be enabled.
            Boolean isLocalDelivery = String.Equals(request.Destination.CountryCode, "RU", StringComparison.Ordinal);
            if (isLocalDelivery)
            {
                String sourceGuid = String.Empty, destinationGuid = String.Empty;
                if (String.IsNullOrEmpty(request.Source.NativeName))
                    response.Error |= BXSaleDeliveryResponseError.EmptySource;
                else
                {
                    // A lookup error such as NotAvailable is passed through as is. A successful
                    // lookup with no match becomes InvalidSource.
                    BXSaleDeliveryResponseError error = TryGetCityGuid(request.Source.NativeName, out sourceGuid);
                    if (error != BXSaleDeliveryResponseError.None)
                        response.Error |= error;
                    else if (String.IsNullOrEmpty(sourceGuid))
                        response.Error |= BXSaleDeliveryResponseError.InvalidSource;
                }

                if (String.IsNullOrEmpty(request.Destination.NativeName))
                    response.Error |= BXSaleDeliveryResponseError.EmptyDestination;
                else
                {
                    BXSaleDeliveryResponseError error = TryGetCityGuid(request.Destination.NativeName, out destinationGuid);
                    if (error != BXSaleDeliveryResponseError.None)
                        response.Error |= error;
                    else if (String.IsNullOrEmpty(destinationGuid))
                        response.Error |= BXSaleDeliveryResponseError.InvalidDestination;
                }

                // Source-country, empty-name and unknown-city errors are all checked here, so the
                // request is never sent with a missing GUID.
                if (response.Error != BXSaleDeliveryResponseError.None)
                    return;

                serviceArgs["from"] = sourceGuid;
                serviceArgs["to"] = destinationGuid;
            }
            else
            {
                // Disabled international postage takes precedence: EmptyDestination is only
                // checked when it is enabled.
                if (!cfg.EnableInternationalPostage)
                    response.Error |= BXSaleDeliveryResponseError.DestinationNotSupported;
                else if (String.IsNullOrEmpty(request.Destination.NativeName))
                    response.Error |= BXSaleDeliveryResponseError.EmptyDestination;

                if (response.Error != BXSaleDeliveryResponseError.None)
                    return;

                serviceArgs["to"] = request.Destination.CountryCode;
            }

            // Weights under 100 g are raised to 100 g and sent in kilograms with one decimal. 50 g
            // becomes "0.1", and 1234 g becomes 1.234, formatted as "1.2".
            Int32 weightInGrams = request.WeightInGrams > 100 ? request.WeightInGrams : 100;
            serviceArgs["weight"] = ((Decimal)weightInGrams / 1000).ToString("F1", CultureInfo.InvariantCulture.NumberFormat);

            serviceArgs["type"] = cargoType == BXSaleDeliveryCargoType.PrintOrManuscript ? "doc" : "att";
            // The query is appended with "?", so a configured ServiceUrl must not already contain
            // a query string.
            serviceUrl = serviceUrl + "?" + serviceArgs.ToString();

            String resultContent;
            // One blocking GET with a 15000 timeout argument; the response body arrives decoded as
            // UTF-8 in resultContent.
            HttpStatusCode status = BXWebRequestHelper.ProcessRequest(BXWebRequestHelper.CreateRequest(serviceUrl, "GET", 15000), "UTF-8", out resultContent);
            if (status == HttpStatusCode.OK)
            {
                if (String.IsNullOrEmpty(resultContent))
                {
                    response.Error |= BXSaleDeliveryResponseError.EmptyResponse;
                    return;
                }
                JavaScriptSerializer ser = new JavaScriptSerializer();
                ser.RegisterConverters(BXEmsRestResponse.CreateJavaScriptConverters());
                BXEmsRestResponse rr = ser.Deserialize<BXEmsRestResponse>(resultContent);
                Decimal price;
                BXEmsRestResponseTerm term;
                // A variant is added only when the reply parsed, its status is not Fail and it
                // contains a price. Otherwise the method returns with no variant and no added
                // error flag.
                if (rr != null && rr.Status != BXEmsRestResponseStatus.Fail && rr.Items.TryGetValue("price", out price))
                {                    
                    // Insurance applies only to domestic delivery and is a percentage of the order
                    // cost. A rate of 2 on a cost of 5000 adds 100 to the price.
                    if (isLocalDelivery && cfg.InsuranceRate > 0 && request.Cost > 0)
                        price += cfg.InsuranceRate * request.Cost / 100;
                    // A missing term leaves term null, giving an id without a term segment and "-"
                    // in the title.
                    rr.Items.TryGetValue("term", out term);
                    response.AddVariant(new BXSaleDeliveryVariant(BuildVariantId(cargoType, isLocalDelivery, term), BuildVariantTitle(cargoType, isLocalDelivery, term, cfg), String.Empty, BXCurrency.Rub, price));
                }
                return;
            }
            // A timeout is reported as NotAvailable. Any other non-OK status returns with no
            // variant and no error flag.
            if (status == HttpStatusCode.RequestTimeout)
            {
                response.Error |= BXSaleDeliveryResponseError.NotAvailable;
                return;
            }
        }
        /// <summary>
        /// Получить признак 'Включен'
        /// </summary>
        /// <remarks>
        /// Выполняет проверку признака 'Включен', а также наличие конфигурации для данных настроек.
        /// </remarks>
        /// <param name="context">
        /// Данные доставки.
        /// </param>
        /// <returns>
        /// </returns>
        public Boolean IsEnabled(BXSaleDeliveryContext context)
        {
            // Requires a config for this site that is marked Active; ProcessRequest calls this
            // first.
            BXSaleDeliveryServiceConfig cfg = BXSaleDeliveryManager.GetServiceConfig(this.Name, context.SiteId);
            return cfg != null && cfg.Active;
        }
        /// <summary>
        /// Получить признак 'Доступен'.
        /// </summary>
        /// <remarks>
        /// Возвращает <see langword="true"/>, если для данных настроек модуль может выполнять расчет стоимости доставки.
        /// </remarks>
        /// <param name="context">
        /// Данные доставки.
        /// </param>
        /// <returns>
        /// </returns>
        public Boolean IsAvailable(BXSaleDeliveryContext context)
        {
            // Unconditionally true, so ProcessRequest never reports NotAvailable from this check.
            return true;
        }
        /// <summary>
        /// Получить описание варианта доставки по данному идентификатору варианта.
        /// </summary>
        /// <param name="variantId">
        /// Идентификатор варианта доставки.
        /// </param>
        /// <param name="descr">
        /// Описание варианта доставки.
        /// </param>
        /// <returns>
        /// <see langword="true"/> если данного идентификатора достаточно для доставки, иначе <see langword="false"/>.
        /// </returns>
        public Boolean TryGetVariantDescription(String variantId, out String descr)
        {
            // With a null config, the title uses the service display name instead of a configured
            // name.
            return TryGetVariantDescription(variantId, out descr, null);
        }
        /// <summary>
        /// Получить описание варианта доставки по данному идентификатору варианта и конфигурации.
        /// </summary>
        /// <param name="variantId">
        /// Идентификатор варианта доставки.
        /// </param>
        /// <param name="descr">
        /// Описание варианта доставки.
        /// </param>
        /// <param name="cfg">
        /// Конфигурация модуля или <see langword="null"/>, если конфигурация не определена.
        /// </param>
        /// <returns>
        /// <see langword="true"/> если данного идентификатора достаточно для доставки, иначе <see langword="false"/>.
        /// </returns>
        public Boolean TryGetVariantDescription(String variantId, out String descr, BXEmsDeliveryServiceConfig cfg)
        {
            // variantId must not be null, because StartsWith is called on it directly.
            String prefix = VariantIdPrefix + ":";
            if (!variantId.StartsWith(prefix, StringComparison.Ordinal))
            {
                descr = String.Empty;
                return false;
            }
            variantId = variantId.Substring(prefix.Length);

            Boolean isLocal = true;
            BXSaleDeliveryCargoType cargoType = BXSaleDeliveryCargoType.Unknown;
            BXEmsRestResponseTerm term = null;
            if (!String.IsNullOrEmpty(variantId))
            {
                String[] parts = variantId.Split(new Char[] { ':' });
                // Only "int" (any case) marks international delivery. Any other zone text, and an
                // id holding nothing after the prefix, counts as local.
                isLocal = !String.Equals(parts[0], "int", StringComparison.OrdinalIgnoreCase);
                if (parts.Length > 1)
                    cargoType = String.Equals(parts[1], "att", StringComparison.OrdinalIgnoreCase) ? BXSaleDeliveryCargoType.Commodity : BXSaleDeliveryCargoType.PrintOrManuscript;
                if (parts.Length > 2)
                {
                    String[] termParts = parts[2].Split(new Char[]{'-'});
                    Int32 min, max;
                    // The term is kept only when it is exactly two integers joined by '-'. "2-4"
                    // gives term 2..4, while "2" or "a-b" leaves it null.
                    if (termParts.Length == 2 && Int32.TryParse(termParts[0], out min) && Int32.TryParse(termParts[1], out max))
                        term = new BXEmsRestResponseTerm(min, max);
                }
            }
            // Every id with the right prefix yields true, even when its later segments could not
            // be parsed.
            descr = BuildVariantTitle(cargoType, isLocal, term, cfg);
            return true;
        }
        
        /// <summary>
        /// Название сервиса доставки.
        /// </summary>
        /// <value>
        /// Название сервиса доставки.
        /// </value>
        public String Name
        {
            get
            {
                return ServiceName;
            }
        }
        /// <summary>
        /// Отображаемое название сервиса.
        /// </summary>
        /// <value>
        /// Отображаемое название сервиса.
        /// </value>
        public String DisplayName
        {
            get
            {
                return GetDisplayName();
            }
        }
        /// <summary>
        /// Описание сервиса.
        /// </summary>
        /// <value>
        /// Описание сервиса.
        /// </value>
        public String DescriptionHtml
        {
            get
            {
                return GetDescriptionHtml();
            }
        }
        /// <summary>
        /// Создать настройки по умолчанию.
        /// </summary>
        /// <returns>
        /// Настройки по умолчанию.
        /// </returns>
        public BXSaleDeliveryServiceConfig CreateConfig()
        {
            // Returns a new EMS config with its default values for the delivery manager to store.
            return new BXEmsDeliveryServiceConfig();
        }
        /// <summary>
        /// Создать информацию о модуле.
        /// </summary>
        /// <param name="context">
        /// Текущий контекст обработки данных доставки.
        /// </param>
        public BXSaleDeliveryServiceInfo CreateInfo(BXSaleDeliveryContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");
            return new BXSaleDeliveryServiceInfo(this, context);
        }

        /// <summary>
        /// Обработчик события 'Nordenex.Sale.OnBuildPersistentDeliveryServices'.
        /// </summary>
        /// <param name="command">
        /// Команда.
        /// </param>
        [BXEventListener("Nordenex.Sale.OnBuildPersistentDeliveryServices")]
        public static void OnBuildPersistentDeliveryServices(BXCommand command)
        {
            // Publishes the shared Instance under this type's full name with the Clone result
            // type, so it is included among the persistent delivery services.
            command.AddCommandResult(typeof(BXEmsDeliveryService).FullName, new BXCommandResult(BXCommandResultType.Clone, Instance));
        }

        private static BXSaleDeliveryResponseError TryGetCities(out BXEmsLocation[] locations)
        {
            // Unlocked cache read first; on a miss the cache is checked again inside citySync so
            // only one thread downloads the list.
            locations = BXCacheManager.MemoryCache.Application.Get(cityCacheKey) as BXEmsLocation[];
            if (locations != null)
                return BXSaleDeliveryResponseError.None;
            lock (BXEmsDeliveryService.citySync)
            {
                locations = BXCacheManager.MemoryCache.Application.Get(BXEmsDeliveryService.cityCacheKey) as BXEmsLocation[];
                if (locations != null)
                    return BXSaleDeliveryResponseError.None;
                try
                {
                    String data;
                    // Always queries the default endpoint, not the configured ServiceUrl, with a
                    // 15000 timeout argument.
                    HttpStatusCode status = BXWebRequestHelper.ProcessRequest(BXWebRequestHelper.CreateRequest(BXEmsDeliveryService.defaultServiceUrl + "?method=ems.get.locations&type=cities&plain=true", "GET", 15000), "UTF-8", out data);
                    if (status == HttpStatusCode.OK)
                    {
                        if (!String.IsNullOrEmpty(data))
                        {
                            JavaScriptSerializer ser = new JavaScriptSerializer();
                            ser.RegisterConverters(BXEmsRestResponse.CreateJavaScriptConverters());
                            BXEmsRestResponse rr = ser.Deserialize<BXEmsRestResponse>(data);
                            if (rr != null && rr.Status != BXEmsRestResponseStatus.Fail)
                                rr.Items.TryGetValue("locations", out locations);
                        }
                        // Any OK reply, even an empty or failed one, is cached as an empty array
                        // for 4 hours. Until that entry expires, every city lookup finds no match.
                        if (locations == null)
                            locations = new BXEmsLocation[0];
                        // Absolute 4-hour expiry with no sliding window, at below-normal priority,
                        // so memory pressure can evict it earlier.
                        BXCacheManager.MemoryCache.Application.Insert(BXEmsDeliveryService.cityCacheKey, locations, null, DateTime.Now.AddHours(4), Cache.NoSlidingExpiration, CacheItemPriority.BelowNormal, null);
                        return BXSaleDeliveryResponseError.None;
                    }
                    // Non-OK replies are not cached, so the next call tries again. A timeout maps
                    // to NotAvailable and any other status to General.
                    locations = new BXEmsLocation[0];
                    if (status == HttpStatusCode.RequestTimeout)
                        return BXSaleDeliveryResponseError.NotAvailable;
                    return BXSaleDeliveryResponseError.General;
                }
                catch
                {
                }
                // Exceptions from the request or parsing are swallowed and reported as General,
                // with an empty array.
                locations = new BXEmsLocation[0];
                return BXSaleDeliveryResponseError.General;
            }
        }
        /// <summary>
        /// Same cache-then-lock pattern as TryGetCities, but it returns the array directly and has
        /// no error code; an empty array stands for both "none" and "failed".
        /// </summary>
        private static BXEmsLocation[] GetCountries()
        {
            BXEmsLocation[] countries = BXCacheManager.MemoryCache.Application.Get(BXEmsDeliveryService.countryCacheKey) as BXEmsLocation[];
            if (countries != null)
                return countries;
            lock (BXEmsDeliveryService.countrySync)
            {
                if ((countries = BXCacheManager.MemoryCache.Application.Get(BXEmsDeliveryService.countryCacheKey) as BXEmsLocation[]) != null)
                    return countries;
                try
                {
                    String data;
                    // Uses a shorter 5000 timeout argument than the city download.
                    HttpStatusCode status = BXWebRequestHelper.ProcessRequest(BXWebRequestHelper.CreateRequest(BXEmsDeliveryService.defaultServiceUrl + "?method=ems.get.locations&type=countries&plain=true", "GET", 5000), "UTF-8", out data);
                    if (status == HttpStatusCode.OK && !String.IsNullOrEmpty(data))
                    {
                        JavaScriptSerializer ser = new JavaScriptSerializer();
                        ser.RegisterConverters(BXEmsRestResponse.CreateJavaScriptConverters());
                        BXEmsRestResponse rr = ser.Deserialize<BXEmsRestResponse>(data);
                        if (rr != null && rr.Status != BXEmsRestResponseStatus.Fail)
                            rr.Items.TryGetValue("locations", out countries);
                    }
                    // Like the city list, an OK but unusable reply is cached as an empty array for
                    // 4 hours.
                    if (countries == null)
                        countries = new BXEmsLocation[0];
                    BXCacheManager.MemoryCache.Application.Insert(BXEmsDeliveryService.countryCacheKey, countries, null, DateTime.Now.AddHours(4), Cache.NoSlidingExpiration, CacheItemPriority.BelowNormal, null);
                    return countries;
                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch
                {
                    BXCacheManager.MemoryCache.Application.Insert(BXEmsDeliveryService.countryCacheKey, new Object(), null, DateTime.Now.AddMinutes(30), Cache.NoSlidingExpiration, CacheItemPriority.BelowNormal, null);
                }
                // Reached after any exception, returning an empty list that is not cached.
                return new BXEmsLocation[0];
            }
        }
    }
}
