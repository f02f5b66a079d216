/*
 * Converts the Russian Post delivery config to and from the dictionaries that JavaScriptSerializer
 * works with. Serialize sends the three stored settings plus two fixed option tables. Each table
 * entry has a numeric value and a localized title from BXSaleModule messages, so the client can
 * render the choices. Deserialize reads only the three settings back into a new config instance;
 * the config's own Deserialize then copies that instance into itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Sale
{
    public class BXRussianPostDeliveryServiceConfigJsonConv : JavaScriptConverter
    {
        #region ConstantvalueRateJsons
        /// <summary>
        /// Builds a new dictionary on every call, keyed by a client-side name, so titles follow the
        /// current messages. The values go out as ints, while the config keeps its posting type as
        /// a string.
        /// </summary>
        private Dictionary<string, object> GetPostingTypes()
        //Варианты Почтовых отправлений
        {
            Dictionary<string, object> postingTypes = new Dictionary<string, object>();

            Dictionary<string, object> auto = new Dictionary<string, object>();
            auto.Add("value", 0);
            auto.Add("title", BXSaleModule.GetMessage("RussianPost.Posting.Auto"));
            postingTypes.Add("auto", auto);

            Dictionary<string, object> smallOrd = new Dictionary<string, object> ();
            smallOrd.Add("value", 23);
            smallOrd.Add("title", BXSaleModule.GetMessage("RussianPost.Posting.RegSmallParcel"));
            postingTypes.Add("smallOrd", smallOrd);

            Dictionary<string, object> smallOrd1 = new Dictionary<string, object> ();
            smallOrd1.Add("value", 52);
            smallOrd1.Add("title", BXSaleModule.GetMessage("RussianPost.Posting.RegSmallParcel1"));
            postingTypes.Add("smallOrd1",smallOrd1);

            Dictionary<string,object> small = new Dictionary<string,object>();
            small.Add("value",26);
            small.Add("title",BXSaleModule.GetMessage("RussianPost.Posting.InsuredSmallParcel"));
            postingTypes.Add("small", small);


            Dictionary<string,object> small1= new Dictionary<string,object>();
            small1.Add("value",53);
            small1.Add("title",BXSaleModule.GetMessage("RussianPost.Posting.InsuredSmallParcel1"));
            postingTypes.Add("small1", small1);
            
            Dictionary<string,object> big = new Dictionary<string,object>();
            big.Add("value",36);
            big.Add("title",BXSaleModule.GetMessage("RussianPost.Posting.InsuredParcel"));
            postingTypes.Add("big", big);
            return postingTypes; 
                    
        }

        /// <summary>
        /// Same shape as the posting types: values 1, 2 and 3 sit under the keys surface, air and
        /// combi.
        /// </summary>
        private Dictionary<string, object> GetDeliveryTypes()
        //виды доставки 
        {
            Dictionary<string, object> deliveryType = new Dictionary<string, object>();

            Dictionary<string, object> surface = new Dictionary<string, object>();
            surface.Add("value", 1);
            surface.Add("title", BXSaleModule.GetMessage("RussianPost.Delivery.Surface"));
            deliveryType.Add("surface", surface);

            Dictionary<string, object> air = new Dictionary<string, object>();
            air.Add("value", 2);
            air.Add("title", BXSaleModule.GetMessage("RussianPost.Delivery.Air"));
            deliveryType.Add("air", air);

            Dictionary<string, object> combi = new Dictionary<string, object>();
            combi.Add("value", 3);
            combi.Add("title", BXSaleModule.GetMessage("RussianPost.Delivery.Combined"));
            deliveryType.Add("combi", combi);

            return deliveryType;
        }

        #endregion

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            BXRussianPostDeliveryServiceConfig deliveryService = obj as BXRussianPostDeliveryServiceConfig;

            // Anything that is not this config type or a subclass of it, null included, serializes
            // to null.
            if (deliveryService == null)
                return (null);

            // DeliveryTypes goes out as a string array. JavaScriptSerializer brings it back as a
            // list, which Deserialize turns back into strings.
            return new Dictionary<string, object>()
            {
                { "serviceUrl", deliveryService.ServiceUrl },
                { "postingType", deliveryService.PostingType },
                { "deliveryTypes", deliveryService.DeliveryTypes },

                { "postingTypeOptions", GetPostingTypes() },
                { "deliveryTypeOptions", GetDeliveryTypes() }
            };
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // Only an exact type match is accepted; a subclass type gets null, and the caller's
            // Assign then throws.
            if (!Object.ReferenceEquals(type, typeof(BXRussianPostDeliveryServiceConfig)))
                return (null);

            // Keys absent from the dictionary keep a new config's defaults: an empty URL, and "0"
            // and {"1"} once the properties are read.
            BXRussianPostDeliveryServiceConfig tmpConfig = new BXRussianPostDeliveryServiceConfig();
            object tmpValue;
            string tmpStr = string.Empty;

            // A missing key, a value that is not a string and an empty string all leave the URL
            // empty.
            if (dictionary.TryGetValue("serviceUrl", out tmpValue))
                if (!string.IsNullOrEmpty(tmpStr = tmpValue as string))
                {
                    tmpConfig.ServiceUrl = tmpStr;
                }

             // The value must arrive as a string; a number yields null through the as cast, so the
             // posting type stays at its "0" default.
             if (dictionary.TryGetValue("postingType", out tmpValue))
                if (!string.IsNullOrEmpty(tmpStr = tmpValue as string))
                {
                    tmpConfig.PostingType = tmpStr;
                }   

             if (dictionary.TryGetValue("deliveryTypes", out tmpValue))
                {
                    // The value is cast to ArrayList, the type JavaScriptSerializer gives JSON
                    // arrays, and each element is converted with ToString. Example: [1, "3"]
                    // becomes {"1","3"}.
                    ArrayList tmpList = (ArrayList)tmpValue;
                    tmpConfig.DeliveryTypes = new String[tmpList.Count];
                    for (int i = 0; i < tmpList.Count; ++i)
                    {
                        // The getter returns the array just assigned, so each element lands in the
                        // config's own field.
                        tmpConfig.DeliveryTypes[i] = (tmpList[i]).ToString();
                    }

                }  

             return tmpConfig;
        }

        public override IEnumerable<Type> SupportedTypes
        {
            // Lists only the exact config type, matching the check in Deserialize.
            get { return new Type[] { typeof(BXRussianPostDeliveryServiceConfig) }; }
        }
    }
}
