/*
 * Builds a dictionary of strings from an order, its user and their custom properties, following a
 * set of named field mappings. Fixed order and user fields are served by static lists of
 * lambda-backed mappers. Custom user fields and customer-type order fields get mappers built on
 * demand. Map picks the mapper for each entry by its mapping type. Custom and order-property
 * mappers share GetStringValue, which formats dates and enumeration items. All formatting reads
 * culture and format strings from the mapping context.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Nordenex.Security;
using Nordenex.DataTypes;
using Nordenex.Services.Text;

namespace Nordenex.Sale
{
	#region Абстрактный класс маппера

    public static class BXSaleOrderMappingManager
    {
        #region Private fields

        /// <summary>
        /// The collection initializer calls MapperCollection.Add(string, Func), so each entry
        /// becomes a Mapper titled from "OrderFieldMapping". Numbers use the context culture;
        /// Created uses DateTimeFormat, while CreatedDate uses DateFormat.
        /// </summary>
        private static MapperCollection orderMappings = new MapperCollection("OrderFieldMapping")
        {
            { "Id", x => x.Order.Id.ToString(x.CultureInfo) },
            { "Created", x => x.Order.Created.ToString(x.DateTimeFormat, x.CultureInfo) },
            { "CreatedDate", x => x.Order.Created.ToString(x.DateFormat, x.CultureInfo) },
            { "Sum", x => x.Order.Sum.ToString(x.CultureInfo) },
            { "Currency", x => x.Order.Currency.Iso4217AlphaCode },
            { "Site", x => x.Order.SiteId },
            { "DeliveryCost", x => x.Order.DeliveryCost.ToString(x.CultureInfo) },
            { "DeliveryVariant", x => x.Order.DeliveryVariant },
            { "PaymentSystemId", x => x.Order.PaymentSystemId.ToString(x.CultureInfo) },
        };
        /// <summary>
        /// Name fields are passed through the user's TextEncoder.Decode. Email and Site are
        /// returned as stored, and Gender uses the enum's plain ToString with no culture.
        /// </summary>
        private static MapperCollection userMappings = new MapperCollection("UserFieldMapping")
        {
            { "Id", x => x.User.UserId.ToString(x.CultureInfo) },
            { "UserName", x => x.User.TextEncoder.Decode(x.User.UserName) },
            { "FirstName", x => x.User.TextEncoder.Decode(x.User.FirstName) },
            { "SecondName", x => x.User.TextEncoder.Decode(x.User.SecondName) },
            { "LastName", x => x.User.TextEncoder.Decode(x.User.LastName) },
            { "DisplayName", x => x.User.TextEncoder.Decode(x.User.DisplayName) },
            { "Birthday", x => x.User.BirthdayDate.ToString(x.DateFormat, x.CultureInfo) },
            { "Email", x => x.User.Email},
            { "Site", x => x.User.SiteId},
            { "Gender", x => x.User.Gender.ToString()}
        };

        #endregion

        #region Properties

        public static ReadOnlyCollection<BXSaleOrderMapper> OrderFieldMappers
        {
            // AsReadOnly wraps the shared static list, so callers can read the mappers but cannot
            // add or remove them.
            get { return orderMappings.AsReadOnly(); }
        }
        public static ReadOnlyCollection<BXSaleOrderMapper> UserFieldMappers
        {
            get { return userMappings.AsReadOnly(); }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Rebuilt on every call from the user custom field definitions; each CustomMapper is keyed
        /// by the field name.
        /// </summary>
        public static List<BXSaleOrderMapper> GetUserPropertiesMappers()
        {
            return BXCustomField.GetEntityFields(BXUser.GetCustomFieldsKey()).ConvertAll(x => new CustomMapper(x) as BXSaleOrderMapper);
        }
        /// <summary>
        /// The field set depends on the customer type, so the same code can give different mappers
        /// for different customerTypeId values.
        /// </summary>
        public static List<BXSaleOrderMapper> GetOrderPropertiesMappers(int customerTypeId)
        {
            return BXSaleOrderField.GetCustomerFields(customerTypeId).ConvertAll(x => new PropertyMapper(x) as BXSaleOrderMapper);
        }
        /// <summary>
        /// Each entry's key is the target key, and Value.Value holds either a literal or a lookup
        /// key, depending on Type. Matches overwrite existing target entries. An unresolved lookup
        /// writes nothing, so any earlier value under that key stays. Field definitions are fetched
        /// once, before the loop.
        /// </summary>
        public static void Map(IDictionary<string, BXSaleOrderFieldMapping> mappings, BXSaleOrderMappingContext context, IDictionary<string, string> target)
        {
            var userFields = BXCustomField.GetEntityFields(BXUser.GetCustomFieldsKey());
            var orderFields = BXSaleOrderField.GetCustomerFields(context.Order.CustomerTypeId);
            foreach(var mapping in mappings)
            {
                if (mapping.Value.Type == BXSaleOrderFieldMappingType.DirectValue)
                {
                    target[mapping.Key] = mapping.Value.Value;
                    continue;
                }
                BXSaleOrderMapper mapper = null;
                switch (mapping.Value.Type)
                {
                    case BXSaleOrderFieldMappingType.UserField:
                        // String == is an ordinal, case-sensitive compare, so "sum" will not match
                        // "Sum"; Find returns null when nothing matches.
                        mapper = userMappings.Find(x => x.Key == mapping.Value.Value);
                        break;
                    case BXSaleOrderFieldMappingType.OrderField:
                        mapper = orderMappings.Find(x => x.Key == mapping.Value.Value);
                        break;
                    case BXSaleOrderFieldMappingType.UserProperty:
                        BXCustomField userField;
                        if (userFields.TryGetValue(mapping.Value.Value, out userField))
                            mapper = new CustomMapper(userField);
                        break;
                    case BXSaleOrderFieldMappingType.OrderProperty:
                        // A null result from the indexer leaves mapper unset, so the entry is
                        // skipped.
                        var orderField = orderFields[mapping.Value.Value];
                        if (orderField != null)
                            mapper = new PropertyMapper(orderField);
                        break;
                }
                if (mapper != null)
                    target[mapping.Key] = mapper.Map(context);
            }

        }

        #endregion

        /// <summary>
        /// Only two custom types get special handling; every other value goes through
        /// Convert.ToString with the context culture. For a date field, the showTime setting
        /// chooses the format: with default formats, "g" gives a date and time, and "d" gives a
        /// short date.
        /// </summary>
        private static string GetStringValue(object value, BXCustomField field, BXSaleOrderMappingContext context)
        {
            switch(field.CustomTypeId)
            {
                case "Nordenex.System.DateTime":
                    if (value is DateTime)
                    {
                        DateTime dateValue = (DateTime)value;
                        var format = (field.Settings.GetBool("showTime") ? context.DateTimeFormat : context.DateFormat);
                        return dateValue.ToString(format, context.CultureInfo);
                    }
                    break;
                case "Nordenex.System.Enumeration":
                    // An int is treated as an enumeration item Id and replaced by that item's
                    // Value. If the value is not an int, or no item matches, the code falls
                    // through to the numeric string.
                    if(value is int)
                    {
                        var enumItem = BXCustomFieldEnum.GetList(field.Id, field.FieldType, BXTextEncoder.EmptyTextEncoder).Find(x => x.Id == (int)value);
                        if (enumItem != null)
                            return enumItem.Value;
                    }
                    break;
            }
            return Convert.ToString(value, context.CultureInfo);
        }
        #region Corrective Classes

        /// <summary>
        /// Holds the localization file name, so the two-argument Add overload can build titled
        /// Mapper instances in collection initializers.
        /// </summary>
        private class MapperCollection : List<BXSaleOrderMapper>
        {
            private string locFile;
            public MapperCollection(string locFile)
            {
                this.locFile = locFile;
            }
            public void Add(string key, Func<BXSaleOrderMappingContext, string> mapper)
            {
                Add(new Mapper(key, mapper, locFile));
            }
        }
        private class Mapper : BXSaleOrderMapper
        {
            private string key;
            private string locFile;
            private Func<BXSaleOrderMappingContext, string> mapper;

            internal Mapper(string key, Func<BXSaleOrderMappingContext, string> mapper, string locFile)
            {
                this.key = key;
                this.mapper = mapper;
                this.locFile = locFile;
            }
            public override string Key { get { return key; } }

            /// <summary>
            /// The title is looked up on every access as "Field." plus the key, for example
            /// "Field.Sum" in OrderFieldMapping.
            /// </summary>
            public override string Title { get { return BXSaleModule.GetMessage(locFile, "Field." + key); } }

            public override string Map(BXSaleOrderMappingContext context)
            {
                return mapper(context);
            }
        }

		private class CustomMapper : BXSaleOrderMapper
		{
			BXCustomField field;
			public CustomMapper(BXCustomField field)
			{
				this.field = field;
			}
			public override string Key
			{
				get { return this.field.Name; }
			}

			public override string Title
			{
				get { return this.field.EditFormLabel; }
			}

			/// <summary>
			/// Returns "" when there are no user properties or the field is absent. For a
			/// multi-valued property, only the first non-null value is formatted; if all values are
			/// null, the result is "".
			/// </summary>
			public override string Map(BXSaleOrderMappingContext context)
			{
				BXCustomProperty property;
				if (context.UserProperties == null || !context.UserProperties.TryGetValue(field.Name, out property))
					return "";
				foreach(var value in property.Values)
				{
					if (value == null)
						continue;
					return BXSaleOrderMappingManager.GetStringValue(value, field, context);
				}
				return "";
			}
		}
		private class PropertyMapper : BXSaleOrderMapper
		{
			BXSaleOrderField field;
			public PropertyMapper(BXSaleOrderField field)
			{
				this.field = field;
			}
			public override string Key
			{
				get { return this.field.Code; }
			}

			public override string Title
			{
				get { return this.field.Name; }
			}

			public override string Map(BXSaleOrderMappingContext context)
			{
				
				BXCustomProperty property;
				if (context.OrderProperties == null || !context.OrderProperties.TryGetValue(field.Code, out property))
					return "";
				foreach (var value in property.Values)
				{
					if (value == null)
						continue;
					// The adapter lets order fields share the same date and enumeration formatting
					// used for user custom fields.
					return BXSaleOrderMappingManager.GetStringValue(value, field.GetCustomFieldAdapter(), context);
				}
				return "";
			}
		}
        #endregion
    }

	public abstract class BXSaleOrderMapper
	{
		/// <summary>
		/// The internal constructor stops code outside this assembly from deriving new mapper
		/// kinds.
		/// </summary>
		internal BXSaleOrderMapper()
		{
		}
		public abstract string Key { get; }
		public abstract string Title { get; }
		public abstract string Map(BXSaleOrderMappingContext context);
	}

	public class BXSaleOrderMappingContext
	{
		public BXSaleOrder Order { get; set; }
		public BXUser User { get; set; }
		public BXCustomPropertyCollection UserProperties { get; set; }
		public BXCustomPropertyCollection OrderProperties { get; set; }
		private System.Globalization.CultureInfo cultureInfo;
		public System.Globalization.CultureInfo CultureInfo
		{
			// A null culture falls back to CurrentCulture at read time, so a context with no
			// culture set follows the current thread's culture.
			get { return cultureInfo ?? System.Globalization.CultureInfo.CurrentCulture; }
			set { cultureInfo = value; }
		}
		private string dateFormat;
		public string DateFormat
		{
			// "d", "t" and "g" are the standard .NET short date, short time and general short
			// date-time patterns.
			get { return dateFormat ?? "d"; } set { dateFormat = value; }
		}
		private string timeFormat;
		public string TimeFormat
		{
			get { return timeFormat ?? "t"; }
			set { timeFormat = value; }
		}
		private string dateTimeFormat;
		public string DateTimeFormat
		{
			get { return dateTimeFormat ?? "g"; }
			set { dateTimeFormat = value; }
		}
	}
	#endregion
}
