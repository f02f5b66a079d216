/*
 * Converts payment settings to and from the JSON object shape used by JavaScriptSerializer.
 * Serialize nests the parameter bag under a "params" key, and Deserialize builds a new settings
 * object from that key. Only parameters travel through this converter; a bound order is not
 * carried across.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Collections;
using System.Web.Script.Serialization;
using Nordenex.Services;
using System.Xml.Serialization;
using Nordenex.Services.Js;



namespace Nordenex.Sale
{
    public class BXSalePaymentControllerSettingsJsonConv : JavaScriptConverter
    {
        #region Properties
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new Type[] { typeof(BXSalePaymentControllerSettings) };
            }
        }
        #endregion


        #region Methods
        public override IDictionary<string, object> Serialize(
            object obj, JavaScriptSerializer serializer)
        {
            BXSalePaymentControllerSettings paymentSettings = obj as BXSalePaymentControllerSettings;

            // Anything that is not payment settings serializes as an empty object rather than
            // failing.
            if (paymentSettings == null)
                return new Dictionary<string, object>();

            var jsonValue = new Dictionary<string, object>();
            var dictionary = new Dictionary<string, object>();

            foreach (KeyValuePair<string, string> pair in paymentSettings.Params)
                dictionary.Add(pair.Key, pair.Value);

            jsonValue.Add("params", dictionary);

            return jsonValue;
        }

        public override object Deserialize(
            IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // Returns null for any target type other than payment settings.
            if (type != typeof(BXSalePaymentControllerSettings))
                return null;

            BXSalePaymentControllerSettings paymentSettings = new BXSalePaymentControllerSettings();

            object paramsValue;

            // A missing "params" key gives settings with no parameters. Each value becomes text
            // through ToString, so a JSON number 5 comes back as the string "5".
            if (dictionary.TryGetValue("params", out paramsValue))
            {
                IDictionary<string, object> jsonDictionary = (IDictionary<string, object>)paramsValue;

                foreach (KeyValuePair<string, object> pair in jsonDictionary)
                    paymentSettings.Params.Add(pair.Key, pair.Value.ToString());
            }

            return paymentSettings;
        }
        #endregion
    }
}
