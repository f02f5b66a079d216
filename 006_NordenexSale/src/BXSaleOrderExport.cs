/*
 * Exports the orders that match a filter as one XML document with Russian element names. WriteCml
 * fetches the orders in ascending id order and builds one invariant-based culture for all numbers,
 * dates and times. It then writes a root element whose attributes declare those formats, and
 * passes each order to one reused OrderWriter. Init loads the order's user, its custom properties
 * and a customer-type mapping that fills a key/value "agent" bag. Write then emits the document,
 * the buyer, its goods and its property values from that bag and the order. Only the writer's
 * current element is opened and closed here, so the caller owns the document start and the
 * flushing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using Nordenex.DataLayer;
using Nordenex.DataTypes;
using System.Security.Cryptography;
using Nordenex.Security;

namespace Nordenex.Sale
{
    public static class BXSaleOrderExport
    {
        /// <summary>
        /// Writes the root element and one document element per matching order into the writer,
        /// which the caller owns. An empty currency symbol makes each order fall back to its own
        /// ISO 4217 alphabetic code.
        /// </summary>
        public static void WriteCml(XmlWriter xml, BXFilter filter, string currencySymbol)
        {
            // Ordering by ascending id gives a stable document order. The extra fields ask for the
            // user, site, payment system, status and currency with each order, which OrderWriter
            // then reads.
            var orders = BXSaleOrder.GetList(
                filter,
                new BXOrderBy(new BXOrderByPair(BXSaleOrder.Fields.Id, BXOrderByDirection.Asc)),
                new BXSelectAdd(
                    BXSaleOrder.Fields.User,
                    BXSaleOrder.Fields.Site,
                    BXSaleOrder.Fields.PaymentSystem,
                    BXSaleOrder.Fields.Status,
                    BXSaleOrder.Fields.Currency
                )
            );

            // Combined, these give "yyyy-MM-ddTHH:mm:ss". A 'T' has no meaning in a custom format
            // string, so it is copied literally, and ':' resolves to the time separator set to ":"
            // below.
            var dateFormat = "yyyy-MM-dd";
            var timeFormat = "HH:mm:ss";
            var dateTimeFormat = dateFormat + "T" + timeFormat;
            var now = DateTime.Now;

            // The invariant culture is read-only, so a clone is needed before its formats can be
            // changed. Every amount, quantity and date in the export goes through this instance.
            var cultureInfo = (CultureInfo)CultureInfo.InvariantCulture.Clone();

            // An empty symbol, no group separator and two decimals make "C" render 1234.5m as
            // "1234.50". The same settings make "F" render the integer 1 as "1.00".
            cultureInfo.NumberFormat.CurrencyDecimalDigits = 2;
            cultureInfo.NumberFormat.CurrencyDecimalSeparator = ".";
            cultureInfo.NumberFormat.CurrencyGroupSeparator = "";
            cultureInfo.NumberFormat.CurrencySymbol = "";
            cultureInfo.NumberFormat.NumberDecimalDigits = 2;
            cultureInfo.NumberFormat.NumberDecimalSeparator = ".";
            cultureInfo.NumberFormat.NumberGroupSeparator = "";

            cultureInfo.DateTimeFormat.ShortDatePattern = dateFormat;
            cultureInfo.DateTimeFormat.ShortTimePattern = timeFormat;
            cultureInfo.DateTimeFormat.LongDatePattern = dateFormat;
            cultureInfo.DateTimeFormat.ShortTimePattern = timeFormat;
            cultureInfo.DateTimeFormat.FullDateTimePattern = dateTimeFormat;
            cultureInfo.DateTimeFormat.DateSeparator = ".";
            cultureInfo.DateTimeFormat.TimeSeparator = ":";

            // One context object is shared by every order. Init overwrites its per-order members
            // each time, while these format members stay fixed.
            var mappingContext = new BXSaleOrderMappingContext
            {
                CultureInfo = cultureInfo,
                DateFormat = dateFormat,
                TimeFormat = timeFormat,
                DateTimeFormat = dateTimeFormat
            };

            xml.WriteStartElement("КоммерческаяИнформация");

            xml.WriteAttributeString("ВерсияСхемы", "2.05");
            // The generation timestamp uses local time in the same combined format as the
            // per-order dates.
            xml.WriteAttributeString("ДатаФормирования", now.ToString(dateTimeFormat, mappingContext.CultureInfo));

            // These attributes state the date, time, amount and quantity formats that the culture
            // above produces, so a reader can parse the values. They must be kept in step with any
            // change to that culture.
            xml.WriteAttributeString("ФорматДаты", "ДФ=yyyy-MM-dd; ДЛФ=DT");
            xml.WriteAttributeString("ФорматВремени", "ДФ=ЧЧ:мм:сс; ДЛФ=T");
            xml.WriteAttributeString("РазделительДатаВремя", "T");

            xml.WriteAttributeString("ФорматСуммы", "ЧЦ=18; ЧДЦ=2; ЧРД=.");
            xml.WriteAttributeString("ФорматКоличества", "ЧЦ=18; ЧДЦ=2; ЧРД=.");

            // A single writer is reused for all orders. Init must run before each Write because
            // Write reads only the state that Init set.
            var orderWriter = new OrderWriter();

            foreach (var order in orders)
            {
                orderWriter.Init(xml, order, mappingContext, currencySymbol);
                orderWriter.Write();
            }

            xml.WriteEndElement();
        }

        /// <summary>
        /// Holds the per-order state for one export and writes a document element from it. Init and
        /// Write must be called in that order for every order.
        /// </summary>
        class OrderWriter : IDisposable
        {
            private XmlWriter xml;

            private BXSaleOrder order;
            private BXSaleExportMapping mapping;
            /// <summary>
            /// Key/value bag that the customer-type mapping fills in Init. Every buyer, address,
            /// contact and bank value comes from here.
            /// </summary>
            private BXParamsBag<string> agent;
            private BXSaleOrderMappingContext context;
            private string currencySymbol;

            /// <summary>
            /// Created only the first time a representative needs an id, then reused for later
            /// orders.
            /// </summary>
            private MD5 md5;

            public void Init(XmlWriter xml, BXSaleOrder order, BXSaleOrderMappingContext context, string currencySymbol)
            {
                this.xml = xml;
                this.order = order;
                this.context = context;
                // An empty or null symbol falls back to the order's currency code. An order
                // without a currency would fail here.
                this.currencySymbol = String.IsNullOrEmpty(currencySymbol) ? order.Currency.Iso4217AlphaCode : currencySymbol;

                var user = order.User;

                // The context members are overwritten for each order, so the mapping below sees
                // only the current order's user and property values.
                context.Order = order;
                context.User = user;
                // Without a user there are no user custom fields, so the mapping gets null for
                // them.
                context.UserProperties = user == null ? null : BXCustomEntityManager.GetProperties(BXUser.GetCustomFieldsKey(), user.UserId);
                context.OrderProperties = BXSaleOrderValueManager.GetValues(order.Id, BXSaleOrderField.GetCustomerFields(order.CustomerTypeId), null);

                // A fresh bag for each order stops values from the previous order leaking into
                // this one.
                agent = new BXParamsBag<string>();
                mapping = BXSaleExportMapping.GetById(order.CustomerTypeId);

                // With no mapping for the customer type the bag stays empty. Agent then writes
                // empty elements, IfAgent writes nothing, and Write takes the natural-person
                // branch.
                if (mapping != null)
                    BXSaleOrderMappingManager.Map(mapping.Mapping, context, agent);
            }

            /// <summary>
            /// Emits the document in a fixed element order: header values, buyer, time, comment,
            /// goods, then property values. Each using block closes its element on leaving, so the
            /// nesting follows the code blocks.
            /// </summary>
            public void Write()
            {
                using (Tag("Документ"))
                {
                    // Both the document id and its number are the order id, written without
                    // culture formatting.
                    Simple("Ид", order.Id.ToString(CultureInfo.InvariantCulture));
                    Simple("Номер", order.Id.ToString(CultureInfo.InvariantCulture));
                    Simple("Дата", order.Created.ToString(context.DateFormat, context.CultureInfo));
                    Simple("ХозОперация", "Заказ товара");
                    Simple("Роль", "Продавец");
                    Simple("Валюта", currencySymbol);
                    Simple("Курс", "1");
                    // The order total is formatted through the "C" settings, for example 99.9m
                    // becomes "99.90".
                    Simple("Сумма", order.Sum.ToString("C", context.CultureInfo));

                    using (Tag("Контрагенты"))
                    {
                        using (Tag("Контрагент"))
                        {
                            xml.WriteStartElement("Ид");
                            // For an order without a user the buyer id is "0". Otherwise it is the
                            // user id followed by "#", the decoded user name, "#" and the decoded
                            // last, first and middle names separated by spaces.
                            xml.WriteString(order.User == null ? "0" : order.UserId.ToString(CultureInfo.InvariantCulture));
                            if (order.User != null)
                            {
                                xml.WriteString("#");
                                xml.WriteString(order.User.TextEncoder.Decode(order.User.UserName));
                                xml.WriteString("#");
                                xml.WriteString(order.User.TextEncoder.Decode(order.User.LastName));
                                xml.WriteString(" ");
                                xml.WriteString(order.User.TextEncoder.Decode(order.User.FirstName));
                                xml.WriteString(" ");
                                xml.WriteString(order.User.TextEncoder.Decode(order.User.SecondName));
                            }
                            xml.WriteEndElement();

                            // Always written, and empty when the mapping supplied no name.
                            Agent("Наименование", "AGENT_NAME");

                            // A missing mapping counts as a natural person, so only a mapping
                            // whose export type is not Physical produces the legal-person block.
                            if (mapping == null || mapping.ExportType == BXSaleExportMappingExportType.Physical)
                                WriteNaturalPerson();
                            else
                                WriteLegalPerson();

                            // The address block appears only when the full address exists under
                            // the "F_" prefix. WriteAddress then reads the other "F_" keys.
                            if (!String.IsNullOrEmpty(agent.Get("F_ADDRESS_FULL")))
                            {
                                xml.WriteStartElement("Адрес");

                                WriteAddress("F_");

                                xml.WriteEndElement();
                            }

                            var phone = agent.Get("PHONE");
                            var email = agent.Get("EMAIL");

                            // The contacts element is written only when at least one of phone or
                            // email is present, and each present one gets its own contact entry.
                            if (!String.IsNullOrEmpty(phone) || !String.IsNullOrEmpty(email))
                            {
                                using (Tag("Контакты"))
                                {
                                    if (!String.IsNullOrEmpty(phone))
                                    {
                                        using (Tag("Контакт"))
                                        {
                                            Simple("Тип", "ТелефонРабочий");
                                            Simple("Значение", phone);
                                        }
                                    }

                                    if (!String.IsNullOrEmpty(email))
                                    {
                                        using (Tag("Контакт"))
                                        {
                                            Simple("Тип", "Почта");
                                            Simple("Значение", email);
                                        }
                                    }
                                }
                            }

                            var representative = agent.Get("CONTACT_PERSON");

                            // The stacked usings open three nested elements and close them in
                            // reverse order after the block.
                            if (!String.IsNullOrEmpty(representative))
                                using (Tag("Представители"))
                                using (Tag("Представитель"))
                                using (Tag("Контрагент"))
                                {
                                    Simple("Отношение", "Контактное лицо");
                                    // The representative's id is derived from the name, so the
                                    // same name gives the same 32-character lowercase hex id in
                                    // every order.
                                    Simple("Ид", Md5(representative));
                                    Simple("Наименование", representative);
                                }
                            Simple("Роль", "Покупатель");
                        }
                    }
                    // The time of day is written separately from the date above, using the
                    // "HH:mm:ss" format.
                    Simple("Время", order.Created.ToString(context.TimeFormat, context.CultureInfo));
                    Simple("Комментарий", order.EmployeeComments);

                    var sum = 0.0M;

                    using (Tag("Товары"))
                    {
                        // Delivery is exported as an extra service line ahead of the real
                        // products, but only when it costs more than zero.
                        if (order.DeliveryCost > 0)
                            using (Tag("Товар"))
                            {
                                WriteDeliveryProduct();
                            }

                        // Loads only this order's lines, ordered by descending product id, so the
                        // newest line comes first.
                        foreach (var product in BXSaleProduct.GetList(new BXFilter(new BXFilterItem(BXSaleProduct.Fields.Order.Id, BXSqlFilterOperators.Equal, order.Id)), new BXOrderBy(new BXOrderByPair(BXSaleProduct.Fields.Id, BXOrderByDirection.Desc))))
                        {
                            using (Tag("Товар"))
                            {
                                // WriteProduct writes the line and returns its total cost.
                                sum += WriteProduct(product);
                            }
                        }
                    }

                    using (Tag("ЗначенияРеквизитов"))
                    {
                        // Each optional date is checked on its UTC value, where MinValue means not
                        // set, but is written from the local-time property.
                        if (order.PaidDateUtc != DateTime.MinValue)
                            PropertyValue("Дата оплаты", order.PaidDate.ToString(context.DateTimeFormat, context.CultureInfo));

                        if (!String.IsNullOrEmpty(order.PaymentDocument))
                            PropertyValue("Номер платежного документа", order.PaymentDocument);

                        if (order.PaymentSystem != null)
                            PropertyValue("Метод оплаты", order.PaymentSystem.Name);
                        
                        if (order.AllowShippingDateUtc != DateTime.MinValue)
                            PropertyValue("Дата разрешения доставки", order.AllowShippingDate.ToString(context.DateTimeFormat, context.CultureInfo));
                        
                        if (!String.IsNullOrEmpty(order.DeliveryVariant))
                        {
                            string desc;

                            // When no description is found, the raw variant value is exported
                            // instead.
                            if (!BXSaleDeliveryManager.TryGetVariantDescription(order.DeliveryVariant, out desc))
                                desc = order.DeliveryVariant;
                            
                            PropertyValue("Способ доставки", desc);
                        }

                        // Flags are written as the literal strings "true" and "false", not through
                        // the culture.
                        PropertyValue("Заказ оплачен", order.Paid ? "true" : "false");
                        PropertyValue("Доставка разрешена", order.AllowShipping ? "true" : "false");
                        PropertyValue("Отменен", order.Cancelled ? "true" : "false");

                        var status = order.Status;
                        
                        PropertyValue("Финальный статус", status != null && status.IsFinal ? "true" : "false");
                        // A status is written as "[XmlId] name", and an order with no status gets
                        // an empty value.
                        PropertyValue("Статус заказа", status == null ? "" : String.Format("[{0}] {1}", status.XmlId, status.LocalizedName));

                        // The cancellation date and the reason are written only together, and a
                        // missing reason gives an empty value.
                        if (order.CancelledDateUtc != DateTime.MinValue)
                        {
                            PropertyValue("Дата отмены заказа", order.CancelledDate.ToString(context.DateTimeFormat, context.CultureInfo));
                            PropertyValue("Причина отмены", order.ReasonCancelled.HasValue ? BXSaleOrderCancelReasonLocalization.GetLocalizedName(order.ReasonCancelled.Value) : "");
                        }
                        if (order.StatusSetDateUtc != DateTime.MinValue)
                            PropertyValue("Дата изменения статуса", order.StatusSetDate.ToString(context.DateTimeFormat, context.CultureInfo));

                        var site = order.Site;
                        // A site is written as "[Id] name", and a missing site gives an empty
                        // value.
                        PropertyValue("Сайт", site == null ? "" : String.Format("[{0}] {1}", site.Id, site.Name));
                    }
                }
            }

            /// <summary>
            /// Writes delivery as one piece of a service with a fixed id and name. Its unit price
            /// and sum both equal the delivery cost, and the quantity is "1.00".
            /// </summary>
            private void WriteDeliveryProduct()
            {
                Simple("Ид", "ORDER_DELIVERY");
                Simple("Наименование", "Доставка заказа");

                // Fixed base-unit element with a code, a full name and an international
                // abbreviation as attributes and a short name as text. WriteProduct writes the
                // same one.
                xml.WriteStartElement("БазоваяЕдиница");
                xml.WriteAttributeString("Код", "796");
                xml.WriteAttributeString("НаименованиеПолное", "Штука");
                xml.WriteAttributeString("МеждународноеСокращение", "PCE");
                xml.WriteString("шт");
                xml.WriteEndElement();

                Simple("ЦенаЗаЕдиницу", order.DeliveryCost.ToString("C", context.CultureInfo));
                Simple("Количество", 1.ToString("F", context.CultureInfo));
                Simple("Сумма", order.DeliveryCost.ToString("C", context.CultureInfo));

                using (Tag("ЗначенияРеквизитов"))
                {
                    PropertyValue("ВидНоменклатуры", "Услуга");
                    PropertyValue("ТипНоменклатуры", "Услуга");
                }
            }

            /// <summary>
            /// Writes one goods line and returns GetTotalCost for it, the same value exported as
            /// the line's sum.
            /// </summary>
            private decimal WriteProduct(BXSaleProduct product)
            {
                Simple("Ид", product.CartElementCode);
                Simple("ИдКаталога", product.CartCatalogCode);
                Simple("Наименование", product.Name);

                xml.WriteStartElement("БазоваяЕдиница");
                xml.WriteAttributeString("Код", "796");
                xml.WriteAttributeString("НаименованиеПолное", "Штука");
                xml.WriteAttributeString("МеждународноеСокращение", "PCE");
                xml.WriteString("шт");
                xml.WriteEndElement();

                // The tax-rate block is written only for a positive VAT rate. The rate goes
                // through "C", so 18 becomes "18.00".
                if (product.VatRate > 0)
                    using (Tag("СтавкиНалогов"))
                    using (Tag("СтавкаНалога"))
                    {
                        Simple("Наименование", "НДС");
                        Simple("Ставка", product.VatRate.ToString("C", context.CultureInfo));
                    }

                // A positive discount is written with the flag that it is already included in the
                // sum.
                if (product.DiscountValue > 0)
                    using (Tag("Скидки"))
                    using (Tag("Скидка"))
                    {
                        Simple("Наименование", "Скидка на товар");
                        Simple("Ставка", product.DiscountValue.ToString("C", context.CultureInfo));
                        Simple("УчтеноВСумме", "true");
                    }

                Simple("ЦенаЗаЕдиницу", product.Price.ToString("C", context.CultureInfo));
                // The quantity uses "F" with two decimals, so 3 becomes "3.00".
                Simple("Количество", product.Quantity.ToString("F", context.CultureInfo));
                Simple("Сумма", product.GetTotalCost().ToString("C", context.CultureInfo));

                using (Tag("ЗначенияРеквизитов"))
                {
                    PropertyValue("ВидНоменклатуры", "Товар");
                    PropertyValue("ТипНоменклатуры", "Товар");
                }

                if (product.VatRate > 0)
                    using (Tag("Налоги"))
                    using (Tag("Налог"))
                    {
                        Simple("Наименование", "НДС");
                        Simple("УчтеноВСумме", product.VatIncluded ? "true" : "false");
                        // The tax amount is the quantity times GetVatSum. A quantity of 2 with a
                        // VAT sum of 3.05 gives "6.10".
                        Simple("Сумма", (product.Quantity * product.GetVatSum()).ToString("C", context.CultureInfo));
                    }

                return product.GetTotalCost();
            }

            /// <summary>
            /// Writes the legal-person buyer data, in this order: official name, legal address from
            /// unprefixed keys, registry codes, then the bank account.
            /// </summary>
            private void WriteLegalPerson()
            {
                Agent("ОфициальноеНаименование", "FULL_NAME");

                xml.WriteStartElement("ЮридическийАдрес");
                WriteAddress(null);
                xml.WriteEndElement();

                // Maps agent keys to element names. Each code is written only when the bag has a
                // non-empty value for it.
                var agentKeys = new Dictionary<string, string> {
                    { "INN", "ИНН" },
                    { "KPP", "КПП" },
                    { "EGRPO", "ЕГРПО" },
                    { "OKVED", "ОКВЭД" },
                    { "OKDP", "ОКДП" },
                    { "OKOPF", "ОКОПФ" },
                    { "OKFC", "ОКФС" },
                    { "OKPO", "ОКПО" }
                };

                foreach (var pair in agentKeys)
                    IfAgent(pair.Value, pair.Key);

                var accountNumber = agent.GetString("ACCOUNT_NUMBER");

                // The bank block is written only when an account number exists. Its name, address
                // and BIK come from keys with the "B_" prefix.
                if (!String.IsNullOrEmpty(accountNumber))
                    using (Tag("РасчетныеСчета"))
                    using (Tag("РасчетныйСчет"))
                    {
                        Simple("НомерСчета", accountNumber);
                        using (Tag("Банк"))
                        {
                            Agent("Наименование", "B_NAME");
                            xml.WriteStartElement("Адрес");
                            WriteAddress("B_");
                            xml.WriteEndElement();
                            IfAgent("БИК", "B_BIK");
                        }
                    }
            }
            /// <summary>
            /// Writes the natural-person buyer data, in this order: full name, the name parts and
            /// ids present in the bag, then the registration address from unprefixed keys.
            /// </summary>
            private void WriteNaturalPerson()
            {
                Agent("ПолноеНаименование", "FULL_NAME");

                var agentKeys = new Dictionary<string, string> {
                    { "SURNAME", "Фамилия" },
                    { "NAME", "Имя" },
                    { "SECOND_NAME", "Отчество" },
                    { "BIRTHDAY", "ДатаРождения" },
                    { "MALE", "Пол" },
                    { "INN", "ИНН" },
                    { "KPP", "КПП" }
                };

                foreach (var pair in agentKeys)
                    IfAgent(pair.Value, pair.Key);

                xml.WriteStartElement("АдресРегистрации");
                WriteAddress(null);
                xml.WriteEndElement();
            }
            /// <summary>
            /// Writes an address from agent keys that start with the given prefix. A null prefix
            /// concatenates as empty, so null reads "CITY" and "F_" reads "F_CITY".
            /// </summary>
            private void WriteAddress(string prefix)
            {
                // The text form of the address is always written, even when empty. Each field
                // below appears only when its value is non-empty.
                Agent("Представление", prefix + "ADDRESS_FULL");

                var addressKeys = new Dictionary<string, string> {
                    { "INDEX", "Почтовый индекс" },
                    { "COUNTRY", "Страна" },
                    { "REGION", "Регион" },
                    { "STATE", "Район" },
                    { "TOWN", "Населенный пункт" },
                    { "CITY", "Город" },
                    { "STREET", "Улица" },
                    { "HOUSE", "Дом" },
                    { "BUILDING", "Корпус" },
                    { "FLAT", "Квартира" }
                };
                
                foreach (var pair in addressKeys)
                {
                    var key = prefix + pair.Key;
                    var val = agent.GetString(key);

                    if (!String.IsNullOrEmpty(val))
                    {
                        xml.WriteStartElement("АдресноеПоле");
                        Simple("Тип", pair.Value);
                        Simple("Значение", val);
                        xml.WriteEndElement();
                    }
                }
            }

            /// <summary>
            /// Returns the MD5 of the input, encoded with code page 1251, as lowercase hex with two
            /// characters per byte.
            /// </summary>
            private string Md5(string input)
            {
                if (md5 == null)
                    md5 = MD5.Create();

                var hash = md5.ComputeHash(Encoding.GetEncoding(1251).GetBytes(input));
                var str = new StringBuilder(hash.Length * 2);

                for (var i = 0; i < hash.Length; i++)
                    str.Append(hash[i].ToString("x2"));

                var result = str.ToString();
                str.Length = 0;

                return result;
            }

            /// <summary>
            /// Writes one name/value property entry, and a null value gives an empty value element.
            /// </summary>
            private void PropertyValue(string name, string value)
            {
                xml.WriteStartElement("ЗначениеРеквизита");
                xml.WriteStartElement("Наименование");
                xml.WriteString(name);
                xml.WriteEndElement();
                xml.WriteStartElement("Значение");
                xml.WriteString(value ?? "");
                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            /// <summary>
            /// Writes an element with text content. A null value still produces the element, with
            /// empty content.
            /// </summary>
            private void Simple(string tag, string value)
            {
                xml.WriteStartElement(tag);
                xml.WriteString(value ?? "");
                xml.WriteEndElement();
            }

            /// <summary>
            /// Always writes the element, filled from the agent bag.
            /// </summary>
            private void Agent(string tag, string agentKey)
            {
                Simple(tag, agent.Get(agentKey));
            }

            /// <summary>
            /// Writes the element only when the agent bag has a non-empty value for the key.
            /// </summary>
            private void IfAgent(string tag, string agentKey)
            {
                var val = agent.Get(agentKey);

                if (!String.IsNullOrEmpty(val))
                {
                    xml.WriteStartElement(tag);
                    xml.WriteString(val);
                    xml.WriteEndElement();
                }
            }

            /// <summary>
            /// Opens the element at once. Disposing the result, normally through using, closes it.
            /// </summary>
            private IDisposable Tag(string tag)
            {
                return new TagController(xml, tag);
            }

            /// <summary>
            /// Opens its element when it is constructed and closes it on Dispose. This only nests
            /// correctly when these objects are disposed in reverse order of creation, as nested
            /// using blocks do.
            /// </summary>
            class TagController : IDisposable
            {
                private XmlWriter xml;

                public TagController(XmlWriter xml, string tag)
                {
                    this.xml = xml;

                    xml.WriteStartElement(tag);
                }

                public void Dispose()
                {
                    xml.WriteEndElement();
                    xml = null;
                }
            }

            /// <summary>
            /// Releases the hash object, if one was created.
            /// </summary>
            public void Dispose()
            {
                if (md5 != null)
                    md5.Clear();
            }
        }
    }
}
