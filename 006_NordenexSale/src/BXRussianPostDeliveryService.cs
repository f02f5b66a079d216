/*
 * Offers shipping-cost variants for domestic postal delivery. A singleton, handed out through an
 * event listener, answers delivery requests. For each chosen pair of posting type and delivery
 * type it queries a remote tariff calculator over HTTP, scrapes the price out of the returned HTML
 * and adds a variant to the response. ProcessRequest checks the per-site config through IsEnabled
 * and IsAvailable; DoProcessRequest then checks countries and postal code, raises the weight to
 * the minimum and picks which combinations to try. Variant IDs have the form
 * prefix$posting$delivery: BuildVariantId builds them and TryGetVariantDescription parses them
 * back, mapping short codes to the numeric codes the calculator expects.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using System.Security.Principal;
using System.Net.Security;
using System.Globalization;
using System.Collections.Specialized;

using Nordenex.Currency;
using Nordenex.Modules;

namespace Nordenex.Sale
{
    /// <date>2013-04-10</date>
    [BXMessageReceiver]
    public class BXRussianPostDeliveryService : IBXSaleDeliveryService
    {
        #region Constants
        /// <summary>
        /// Минимальный вес отправления (в граммах), заказываемый на почте РФ
        /// </summary>
        public static int MinimalWeightInGrams { get { return 100; } }
        #endregion Constants


        #region Static members

        /// <summary>
        /// Возвращает имя службы доставки, под которым она зарегистрирована в реестре служб
        /// </summary>
        public static string GetName()
        {
            // This is the registry key; IsEnabled and DoProcessRequest use it, through the Name
            // property, to look up the per-site config.
            return "Nordenex.RussianPost";
        }

        /// <summary>
        /// Возвращает видимое имя службь доставки
        /// </summary>
        public static string GetDisplayName()
        {
            return BXSaleModule.GetMessage("ServiceName.RussianPost", false);
        }

        /// <summary>
        /// Возвращает описание службы доставки, которое будет отображаться администратору в настройках службы
        /// </summary>
        public static string GetDescriptionHtml()
        {
            return BXSaleModule.GetMessage("ServiceDescription.RussianPost", false);
        }

        /// <summary>
        /// Возвращает префикс ID варианта доставки, посредством которого служба принимает вызов
        /// </summary>
        public static string GetVariantIdPrefix()
        {
            // Both BuildVariantId and TryGetVariantDescription put this value plus '$' at the
            // front of variant IDs, so the two must stay in step.
            return "BXRUSPOST";
        }


        /// <summary>
        /// Получить вхождение службы доставки
        /// </summary>
        public static BXRussianPostDeliveryService Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The inner check, under
                // the lock, keeps two threads that both saw null from creating two instances.
                if (instance == null)
                {
                    lock (syncRoot)
                        if (instance == null)
                            instance = new BXRussianPostDeliveryService();
                }

                return instance;
            }
        }

        /// <summary>
        /// Volatile, so a thread that reads it outside the lock sees the instance once it has been
        /// published.
        /// </summary>
        private static volatile BXRussianPostDeliveryService instance = null;
        private static readonly object syncRoot = new object();
        #endregion Static members


        #region Constructors
        /// <summary>
        /// Private, so Instance is the only way to obtain the service.
        /// </summary>
        private BXRussianPostDeliveryService()
        {
        }
        #endregion Constructors


        #region Events listeners
        /// <summary>
        /// Событие вызывается для получения от модулей всех встроенных служб доставок
        /// </summary>
        /// <param name="command">Формируемый запрос служб доставки</param>
        [BXEventListener("Nordenex.Sale.OnBuildPersistentDeliveryServices")]
        public static void OnBuildPersistentDeliveryServices(BXCommand command)
        {
            // Adds the shared singleton under the type's full name; a null command is ignored.
            if (command != null)
                command.AddCommandResult(typeof(BXRussianPostDeliveryService).FullName, new BXCommandResult(BXCommandResultType.Object, BXRussianPostDeliveryService.Instance));
        }
        #endregion Events listeners


        #region Service functional methods

        /// <summary>
        /// Возвращает признак, зарегистрирована ли данная служба доставки (включена или выключена)
        /// </summary>
        /// <param name="context">Контекст, в котором выполняется проверка</param>
        public bool IsEnabled(BXSaleDeliveryContext context)
        {
            // The service counts as enabled only when a config of this exact type exists for the
            // site and is active. A missing config, or one of another type, counts as disabled.
            BXRussianPostDeliveryServiceConfig cfg = BXSaleDeliveryManager.GetServiceConfig(this.Name, context.SiteId) as BXRussianPostDeliveryServiceConfig;
            return cfg != null && cfg.Active;
        }

        /// <summary>
        /// Активна ли служба
        /// </summary>
        public bool IsAvailable(BXSaleDeliveryContext context)
        {
            // Adds no condition of its own, so in ProcessRequest only IsEnabled can stop the
            // request.
            return true;
        }

        /// <summary>Получить описание варианта доставки для для данной службы.</summary>
        /// <param name="variantId">ID варианта доставки, должен начинаться с префикса, возвращаемого для данной службы GetVariantIdPrefix() и :</param>
        /// <param name="descr">Выходной параметр для получения описания варианта доставки</param>
        /// <returns>true - такой вариант есть, false - нет</returns>
        /// <date>2012-04-12</date>
        public bool TryGetVariantDescription(string variantId, out string descr)
        {
            // With a null config, the title uses the display name instead of a configured name.
            return this.TryGetVariantDescription(variantId, out descr, null);
        }

        /// <summary>Дополнительный метод для выполнения предварительных расчетов - внутренний</summary>
        /// <date>2012-04-12</date>
        public bool TryGetVariantDescription(string variantId, out string descr, BXRussianPostDeliveryServiceConfig cfg)
        {
            string prefix = GetVariantIdPrefix() + "$";
            if (!variantId.StartsWith(prefix, StringComparison.Ordinal))
            {
                descr = string.Empty;
                return false;
            }

            // For 'BXRUSPOST$RSP1$A', codes is 'RSP1$A'. It splits into 'RSP1' and 'A', which give
            // posting type 52 and delivery type 2.
            string codes = variantId.Substring(prefix.Length);
            string postingType = string.Empty;
            string deliveryType = string.Empty;
            // An ID that is only the prefix, or that has unknown codes, still returns true. Its
            // type strings stay empty, and the title shows the not-available message for that
            // part.
            if (!string.IsNullOrEmpty(codes))
            {
                string[] codeParts = codes.Split(new string[] { "$" }, StringSplitOptions.None);
                if (codeParts.Length > 0)
                {
                    // Upper-casing makes the match case-insensitive, so 'rsp' is read as 'RSP'.
                    string postingCode = codeParts[0].ToUpperInvariant();
                    if (string.Equals(postingCode, "RSP", StringComparison.Ordinal))
                    {
                        postingType = "23";
                    }
                    else if (string.Equals(postingCode, "ISP", StringComparison.Ordinal))
                    {
                        postingType = "26";
                    }
                    else if (string.Equals(postingCode, "IP", StringComparison.Ordinal))
                    {
                        postingType = "36";
                    }
                    else if (string.Equals(postingCode, "RSP1", StringComparison.Ordinal))
                    {
                        postingType = "52";
                    }
                    else if (string.Equals(postingCode, "ISP1", StringComparison.Ordinal))
                    {
                        postingType = "53";
                    }
                }

                if (codeParts.Length > 1)
                {
                    // A second segment, if present, selects the delivery type; any further
                    // segments are ignored.
                    string deliveryCode = codeParts[1].ToUpperInvariant();
                    if (string.Equals(deliveryCode, "S", StringComparison.Ordinal))
                        deliveryType = "1";
                    else if (string.Equals(deliveryCode, "A", StringComparison.Ordinal))
                        deliveryType = "2";
                    else if (string.Equals(deliveryCode, "C", StringComparison.Ordinal))
                        deliveryType = "3";
                    else if (string.Equals(deliveryCode, "S", StringComparison.Ordinal))
                        deliveryType = "4";
                }
            }

            // Returns true for every ID that passes the prefix check. descr receives the title,
            // not the first-class text that BuildVariantDescription gives.
            descr = this.BuildVariantTitle(postingType, deliveryType, cfg);
            return true;
        }

        private string BuildVariantTitle(string postingType, string deliveryType, BXRussianPostDeliveryServiceConfig cfg)
        {
            // The template takes {0} the service name (the configured name when cfg is given,
            // otherwise the display name), {1} the posting name and {2} the delivery name.
            return string.Format(BXSaleModule.GetMessage("RussianPost.VariantTitleTemplate", false),
                cfg != null ? cfg.Name : GetDisplayName(),
                this.GetPostingName(postingType), this.GetDeliveryName(deliveryType));
        }

        private string BuildVariantDescription(string postingType, string deliveryType)
        {
            // Only the first-class posting types 52 and 53 get a description; every other type
            // gets an empty string.
            if (!string.Equals(postingType, "52", StringComparison.Ordinal) && !string.Equals(postingType, "53", StringComparison.Ordinal))
                return string.Empty;

            string descr = BXSaleModule.GetMessage("RussianPost.FirstClassPostingDescription", false);
            return descr;
        }

        /// <summary>
        /// Turns numeric codes back into short codes; for example, posting '52' with delivery '2'
        /// gives 'BXRUSPOST$RSP1$A'. Unlike the parser, it throws NotSupportedException for a
        /// posting or delivery code it does not know, and TryCreateVariant does not catch that.
        /// </summary>
        private string BuildVariantId(string postingType, string deliveryType)
        {
            string postingTypeStr = string.Empty;
            if (string.Equals(postingType, "23", StringComparison.Ordinal))
            {
                postingTypeStr = "RSP";
            }
            else if (string.Equals(postingType, "26", StringComparison.Ordinal))
            {
                postingTypeStr = "ISP";
            }
            else if (string.Equals(postingType, "36", StringComparison.Ordinal))
            {
                postingTypeStr = "IP";
            }
            else if (string.Equals(postingType, "52", StringComparison.Ordinal))
            {
                postingTypeStr = "RSP1";
            }
            else if (string.Equals(postingType, "53", StringComparison.Ordinal))
            {
                postingTypeStr = "ISP1";
            }

            if (postingTypeStr.Length == 0)
                throw new NotSupportedException(string.Format("Posting type '{0}' is not supported in current context", postingType));

            string deliveryTypeStr = string.Empty;
            if (string.Equals(deliveryType, "1", StringComparison.Ordinal))
            {
                deliveryTypeStr = "S";
            }
            else if (string.Equals(deliveryType, "2", StringComparison.Ordinal))
            {
                deliveryTypeStr = "A";
            }
            else if (string.Equals(deliveryType, "3", StringComparison.Ordinal))
            {
                deliveryTypeStr = "C";
            }
            else if (string.Equals(deliveryType, "4", StringComparison.Ordinal))
            {
                deliveryTypeStr = "S";
            }

            if (deliveryTypeStr.Length == 0)
                throw new NotSupportedException(string.Format("Delivery type '{0}' is not supported in current context", deliveryType));

            string id = GetVariantIdPrefix() + "$" + postingTypeStr + "$" + deliveryTypeStr;
            return id;
        }

        /// <summary>
        /// An empty or unknown code falls through to the generic not-available message, so a title
        /// can always be built.
        /// </summary>
        private string GetPostingName(string postingType)
        {
            if (string.Equals(postingType, "23", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Posting.RegSmallParcel", false);

            if (string.Equals(postingType, "26", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Posting.InsuredSmallParcel", false);

            if (string.Equals(postingType, "36", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Posting.InsuredParcel", false);

            if (string.Equals(postingType, "52", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Posting.RegSmallParcel1", false);

            if (string.Equals(postingType, "53", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Posting.InsuredSmallParcel1", false);

            return BXSaleModule.GetMessage("DescriptionNotAvailable");
        }

        /// <summary>
        /// Works like GetPostingName: an unknown delivery code falls through to the generic
        /// message.
        /// </summary>
        private string GetDeliveryName(string deliveryType)
        {
            if (string.Equals(deliveryType, "1", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Delivery.Surface", false);

            if (string.Equals(deliveryType, "2", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Delivery.Air", false);

            if (string.Equals(deliveryType, "3", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Delivery.Combined", false);

            if (string.Equals(deliveryType, "4", StringComparison.Ordinal))
                return BXSaleModule.GetMessage("RussianPost.Delivery.Fast", false);

            return BXSaleModule.GetMessage("DescriptionNotAvailable");
        }

        /// <summary>
        /// Сформировать варианты доставки
        /// </summary>
        public void ProcessRequest(BXSaleDeliveryContext context)
        {
            // Both checks run before any web request; availability is asked only when the service
            // is enabled.
            if (!this.IsEnabled(context))
            {
                context.Response.Error = BXSaleDeliveryResponseError.NotEnabled;
                return;
            }

            if (!this.IsAvailable(context))
            {
                context.Response.Error = BXSaleDeliveryResponseError.NotAvailable;
                return;
            }

            this.DoProcessRequest(context);
        }

        /// <summary>
        /// Сформировать варианты доставки или вернуть ошибки
        /// </summary>
        /// <param name="context">Контекст, содержащий запрос с входными данными и ответ, который установить</param>
        protected virtual void DoProcessRequest(BXSaleDeliveryContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            BXSaleDeliveryRequest request = context.Request;
            BXSaleDeliveryResponse response = context.Response;

            // Unlike in IsEnabled, a missing config is an error here, because pricing needs the
            // config's URL, posting type, delivery types and markup.
            BXRussianPostDeliveryServiceConfig cfg = BXSaleDeliveryManager.GetServiceConfig(this.Name, context.SiteId) as BXRussianPostDeliveryServiceConfig;
            if (cfg == null)
            {
                throw new InvalidOperationException(string.Format("Could not find delivery service config '{0}'", this.Name));
            }

            if (!cfg.Active)
            {
                response.Error |= BXSaleDeliveryResponseError.NotEnabled;
            }

            // Resets the error flags, so the checks below start from None. Those checks combine
            // with |=, and any one of them stops the request.
            if (response.Error != BXSaleDeliveryResponseError.None)
                response.Error = BXSaleDeliveryResponseError.None;


            // Source and destination must both have country code 'RU', compared ordinally and so
            // case-sensitively. The destination postal code is later sent as the office ID.
            if (!string.Equals(request.Source.CountryCode, "RU", StringComparison.Ordinal))
            {
                response.Error |= BXSaleDeliveryResponseError.InvalidSource;
            }

            if (!string.Equals(request.Destination.CountryCode, "RU", StringComparison.Ordinal))
            {
                response.Error |= BXSaleDeliveryResponseError.InvalidDestination;
            }

            if (string.IsNullOrEmpty(request.Destination.PostalCode))
            {
                response.Error |= BXSaleDeliveryResponseError.EmptyDestinationPostalCode;
            }


            // All failed checks are collected before returning, so the caller sees every reason at
            // once. Past this point the weight is raised to at least MinimalWeightInGrams, so a 40
            // g order is priced as 100 g.
            if (response.Error != BXSaleDeliveryResponseError.None)
                return;

            // Определение веса
            int weigth = (request.WeightInGrams >= BXRussianPostDeliveryService.MinimalWeightInGrams ? request.WeightInGrams : BXRussianPostDeliveryService.MinimalWeightInGrams);

            // URL, по которому до сих пор был официальный сервис русской почты
            string url = cfg.ServiceUrl;

            // Почтовое отправление: 
            // ... 0 - все
            // ... 3 - 23 - POSTING_TYPE_RRP - Заказное Мелкий пакет
            // ... 1 - 26 - POSTING_TYPE_INSRRP - С объявленной ценностью Мелкий пакет
            // ... 5 - 36 - POSTING_TYPE_INSCP - Ценное письмо
            // ... 13 - 52 - POSTING_TYPE_RRP_1CLASS - Заказное Мелкий пакет 1-го класса
            // ... 14 - 53 - POSTING_TYPE_INSRRP_1CLASS - С объявленной ценностью Мелкий пакет 1-го класса
            string postingType = cfg.PostingType;
            // An empty configured posting type is treated as '0', which tries every posting type
            // that applies.
            if (string.IsNullOrEmpty(postingType))
                postingType = "0";

            // Тип: 
            // ... 1 - Обычное
            // ... 2 - Авиа
            // ... 3 - Прямое
            // ... 4 - Экспресс
            string[] deliveryTypes = cfg.DeliveryTypes;
            // With no configured delivery types, only '1' is used. The list is read only when a
            // single posting type other than first class is configured.
            if (deliveryTypes.Length == 0)
                deliveryTypes = new string[]{ "1" };

            // Допустимая наценка
            decimal extra = cfg.Extra;

            // Mode '0' tries a fixed set of combinations, and each one costs a web request; a
            // combination that fails just adds no variant.
            if (string.Equals(postingType, "0", StringComparison.Ordinal))      // Все варианты
            {
                // Тип печатное или рукописное
                bool isPrintOrManuscript = request.CargoType == BXSaleDeliveryCargoType.PrintOrManuscript && !(weigth > 2000);

                // Printed matter up to 2000 g, after the weight has been raised, gets small
                // packets 23 and 26 with delivery '1' and first-class 52 and 53 with delivery '4'.
                // IgnoreRestrictions adds these whatever the cargo type or weight.
                if (isPrintOrManuscript || context.IgnoreRestrictions)
                {
                    // 23 - РПО - RSP - (1)Регистрируемое с РПО,(4)Экспресс
                    this.TryCreateVariant(url, request.Destination.PostalCode, "23", "1", weigth, request.Cost, extra, request, response, cfg);

                    // 26 - РПО Ц - ISP - (1)С объявленной цен. с РПО,(4)Экспресс
                    this.TryCreateVariant(url, request.Destination.PostalCode, "26", "1", weigth, request.Cost, extra, request, response, cfg);

                    // Первого класса
                    // 52 - RSP1 - РПО 1-го класса
                    this.TryCreateVariant(url, request.Destination.PostalCode, "52", "4", weigth, request.Cost, extra, request, response, cfg);
                    // 53 - ISP1 - РПО Ц 1-го класса
                    this.TryCreateVariant(url, request.Destination.PostalCode, "53", "4", weigth, request.Cost, extra, request, response, cfg);
                }

                // Other cargo, or printed matter over 2000 g (say 2500 g), gets only type 36. With
                // IgnoreRestrictions both branches run, so all five are tried.
                if (!isPrintOrManuscript || context.IgnoreRestrictions)
                {
                    // 36 - IP - с объявлен. ценностью,(1)Обычное
                    this.TryCreateVariant(url, request.Destination.PostalCode, "36", "1", weigth, request.Cost, extra, request, response, cfg);
                }
            }
            else
            {
                // 1-го класса
                if (string.Equals(postingType, "52", StringComparison.Ordinal) || string.Equals(postingType, "53", StringComparison.Ordinal))
                {
                    // First-class types are always priced with delivery type '4'; the configured
                    // delivery types are not used.
                    this.TryCreateVariant(url, request.Destination.PostalCode, postingType, "4", weigth, request.Cost, extra, request, response, cfg);
                }
                else
                {
                    // Sends one request, and adds at most one variant, per configured delivery
                    // type.
                    foreach (string deliveryType in deliveryTypes)
                        this.TryCreateVariant(url, request.Destination.PostalCode, postingType, deliveryType, weigth, request.Cost, extra, request, response, cfg);
                }
            }
        }

        /// <summary>
        /// Prices one combination: builds the query, fetches the page, scrapes the tariff, applies
        /// the markup and adds a variant. Returns false, leaving the response unchanged, when the
        /// fetch or the parse fails.
        /// </summary>
        private bool TryCreateVariant(string url, string destPostCode, string postingType, string deliveryType, int weight, decimal val, decimal extra, BXSaleDeliveryRequest request, BXSaleDeliveryResponse response, BXRussianPostDeliveryServiceConfig cfg)
        {
            // An empty configured URL falls back to the built-in calculator address.
            if (string.IsNullOrEmpty(url))
                url = "http://www.russianpost.ru/autotarif/Autotarif.aspx";

            // The collection from ParseQueryString(string.Empty) URL-encodes values in ToString,
            // so the postal code and other values are escaped in the final URL.
            NameValueCollection query = HttpUtility.ParseQueryString(string.Empty);
            query["countryCode"] = "643";
            query["postOfficeId"] = destPostCode;
            query["viewPost"] = postingType;
            query["typePost"] = deliveryType;
            // The minimum is applied again here, so a smaller weight passed by any caller is never
            // sent.
            query["weight"] = (weight > MinimalWeightInGrams ? weight : MinimalWeightInGrams).ToString();
            // The declared value is rounded to a whole number with invariant formatting; for
            // example, 1234.56 becomes '1235'.
            query["value1"] = val.ToString("F0", CultureInfo.InvariantCulture.NumberFormat);

            System.Net.HttpStatusCode statusCode;
            string html;
            this.MakeWebRequest(url + "?" + query.ToString(), out statusCode, out html);
            // Any status other than OK skips the variant, including the substitute codes
            // MakeWebRequest sets when an exception occurs.
            if (statusCode != HttpStatusCode.OK)
                return false;

            decimal cost;
            if (!this.TryGetCost(html, out cost))
                return false;

            // Falls back to the national currency when the request has none; currency can still be
            // null after this.
            BXCurrency currency = (request.Currency ?? BXCurrency.NationalCurrency);

            if (extra != 0)
            {
                // extra is a percentage of the ConvertMoney result, or of cost when currency is
                // null. For example, with that amount at 300 and extra at 10, 30 is added to cost.
                cost += extra * (currency != null ? currency.ConvertMoney(cost, currency.Id) : cost) / 100;
            }

            // The calculator's tariff is in rubles.
            response.AddVariant(new BXSaleDeliveryVariant(this.BuildVariantId(postingType, deliveryType), this.BuildVariantTitle(postingType, deliveryType, cfg), this.BuildVariantDescription(postingType, deliveryType), BXCurrency.Rub, cost));
            return true;
        }

        /// <summary>Выполнить GET-запрос по адресу и получить код ответа и его содержимое</summary>
        /// <date>2012-04-12</date>
        private void MakeWebRequest(string url, out HttpStatusCode statusCode, out string html)
        {
            // An empty URL is reported as OK with an empty body, which TryGetCost then rejects.
            html = string.Empty;
            if (string.IsNullOrEmpty(url))
            {
                statusCode = HttpStatusCode.OK;
                return;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            // The timeout is 5 seconds; when it expires, GetResponse throws a WebException, caught
            // below.
            request.Timeout = 5000;
            request.AuthenticationLevel = AuthenticationLevel.None;
            request.ImpersonationLevel = TokenImpersonationLevel.None;

            try
            {
                string contentType = string.Empty;
                // GetResponse also throws WebException for non-success HTTP statuses, so those end
                // up reported as RequestTimeout.
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                statusCode = response.StatusCode;
                contentType = response.ContentType;
                string responseCharset = this.GetHttpHeaderParameter(contentType, "charset");
                Stream data = null;
                try
                {
                    data = response.GetResponseStream();
                    // Decodes using the response's CharacterSet, or windows-1251 when that is
                    // empty or unknown.
                    using (StreamReader sr = new StreamReader(data, this.GetEncoding(response.CharacterSet)))
                    {
                        html = sr.ReadToEnd();
                    }
                }
                finally
                {
                    // Closes the stream and the response even when reading fails; the exception
                    // still reaches the catches below, which overwrite statusCode.
                    if (data != null)
                        data.Close();
                    response.Close();
                }
            }
            catch (WebException)
            {
                // Any WebException maps to RequestTimeout, and any other exception from getting or
                // reading the response maps to InternalServerError.
                statusCode = HttpStatusCode.RequestTimeout;
            }
            catch (Exception)
            {
                statusCode = HttpStatusCode.InternalServerError;
            }
        }

        /// <summary>
        /// Получить стоимость доставки из HTML, возвращаемого сервером русской почты
        /// </summary>
        /// <date>2012-04-12</date>
        private bool TryGetCost(string html, out decimal cost)
        {
            int num = 0;
            // Only the first span with id TarifValue is read; without one, or with an empty html,
            // cost is 0 and the result is false.
            if (string.IsNullOrEmpty(html) || ((num = html.IndexOf(@"<span id=""TarifValue"">")) < 0))
            {
                cost = 0;
                return false;
            }
            // 22 is the length of that opening tag, so num now points at the first character of
            // the span's content.
            num += 22;

            StringBuilder value = new StringBuilder();
            // Reads up to the next '<'. Digits are kept and every other character becomes '.', so
            // '345,50' gives '345.50'. Content with more than one non-digit yields several dots
            // and fails to parse.
            for (; num < html.Length; ++num)
            {
                char ch = html[num];
                if (ch == '<')
                    break;

                if (char.IsDigit(ch) )
                    value.Append(ch);
                else
                    value.Append('.');
            }

            // NumberStyles.Number with the invariant culture accepts a single '.' as the decimal
            // point. On failure, TryParse leaves cost at 0.
            if (!decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture.NumberFormat, out cost))
                return false;

            return true;
        }

        /// <summary>
        /// Encoding.GetEncoding throws for an unknown name; the empty catch swallows that, so
        /// windows-1251 is used instead.
        /// </summary>
        private Encoding GetEncoding(string name)
        {
            if (!string.IsNullOrEmpty(name))
            {
                try
                {
                    return Encoding.GetEncoding(name);
                }
                catch
                {
                }
            }
            return Encoding.GetEncoding("WINDOWS-1251");
        }

        /// <summary>Получить значение парамра HTTP заголовка с именем paramName</summary>
        /// <date>2012-04-12</date>
        private string GetHttpHeaderParameter(string headerText, string paramName)
        {
            // Finds the first case-sensitive occurrence of paramName, then expects optional
            // whitespace and '='. It gathers non-whitespace characters until ';' or the end, so
            // 'text/html; charset = utf-8' gives 'utf-8'. Returns empty when the name is missing,
            // is not followed by '=', or has no value.
            if (string.IsNullOrEmpty(headerText) || string.IsNullOrEmpty(paramName))
                return string.Empty;

            // Find
            int i = headerText.IndexOf(paramName);
            if (i < 0)
                return string.Empty;

            StringBuilder parameterValue = null;

            // After that
            int start = -1;
            int end = -1;
            int length = -1;
            for (int j = (i + paramName.Length), count = headerText.Length; j < count; ++j)
            {
                char ch = headerText[j];

                // Check following '=' sign
                if (start < 0)
                {
                    if (char.IsWhiteSpace(ch))
                        continue;

                    // Any character other than '=' after the name ends the scan with an empty
                    // result.
                    if (ch == '=')
                        start = j;
                    else
                        break;

                    continue;
                }

                // Skip whitespace inside value
                if (char.IsWhiteSpace(ch))
                    continue;

                // Terminating separator
                if (ch == ';')
                {
                    length = j;

                    // if value is still empty
                    if (end < 0)
                        end = j;

                    break;
                }

                end = j;
                if (parameterValue == null)
                    parameterValue = new StringBuilder();
                parameterValue.Append(ch);
            }

            // parameterValue stays null when nothing was collected, as with 'charset=;'.
            if (parameterValue == null)
                return string.Empty;

            return parameterValue.ToString();
        }
        #endregion Service functional methods


        #region IBXSaleDeliveryService specific

        /// <summary>
        /// ID службы доставки, под которым будет зарегистрирована на этапе инициализации и для другого обращения к службе
        /// </summary>
        public string Name
        {
            get
            {
                return GetName();
            }
        }

        /// <summary>
        /// Видимое имя службы доставки
        /// </summary>
        public string DisplayName
        {
            get
            {
                return GetDisplayName();
            }
        }

        /// <summary>
        /// Описание службы доставки, которое будет отображаться администратору в настройках службы
        /// </summary>
        public string DescriptionHtml
        {
            get
            {
                return GetDescriptionHtml();
            }
        }

        /// <summary>
        /// Создать (сконструировать) экземпляр конфигурации для данной службы доставки
        /// </summary>
        public BXSaleDeliveryServiceConfig CreateConfig()
        {
            // Each call returns a new config of the type that IsEnabled and DoProcessRequest look
            // for.
            return new BXRussianPostDeliveryServiceConfig();
        }

        /// <summary>
        /// Создать информацию для отображения пользователю
        /// </summary>
        public BXSaleDeliveryServiceInfo CreateInfo(BXSaleDeliveryContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            return new BXSaleDeliveryServiceInfo(this, context);
        }
        #endregion IBXSaleDeliveryService
    }
}
