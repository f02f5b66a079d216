/*
 * Converts forum activity configs to and from the dictionaries used by the JavaScript serializer.
 * Each coefficient gets one entry, under a key that matches its XML attribute name.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Forum.Rating
{
    public class BXForumActivityConfigJsonConv : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new Type[] { typeof(BXForumActivityConfig) }; }
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            // Any other object, including null, serializes to an empty dictionary instead of
            // throwing.
            BXForumActivityConfig config = obj as BXForumActivityConfig;

            if (config == null)
                return new Dictionary<string, object>();

            return new Dictionary<string, object> {
                { "todayTopicCoef", config.TodayTopicCoef },
                { "weekTopicCoef", config.WeekTopicCoef },
                { "monthTopicCoef", config.MonthTopicCoef },
                { "todayPostCoef", config.TodayPostCoef },
                { "weekPostCoef", config.WeekPostCoef },
                { "monthPostCoef", config.MonthPostCoef },
            };
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // Only the exact config type is handled; a subclass or any other type yields null.
            if (type != typeof(BXForumActivityConfig))
                return null;

            // Starting from a new instance means keys left out of the dictionary keep the built-in
            // defaults, for example 20 for todayTopicCoef.
            BXForumActivityConfig result = new BXForumActivityConfig();
            object value;

            if (dictionary.TryGetValue("todayTopicCoef", out value))
                result.TodayTopicCoef = Convert.ToDouble(value);

            if (dictionary.TryGetValue("weekTopicCoef", out value))
                result.WeekTopicCoef = Convert.ToDouble(value);

            if (dictionary.TryGetValue("monthTopicCoef", out value))
                result.MonthTopicCoef = Convert.ToDouble(value);


            if (dictionary.TryGetValue("todayPostCoef", out value))
                result.TodayPostCoef = Convert.ToDouble(value);

            if (dictionary.TryGetValue("weekPostCoef", out value))
                result.WeekPostCoef = Convert.ToDouble(value);

            if (dictionary.TryGetValue("monthPostCoef", out value))
                result.MonthPostCoef = Convert.ToDouble(value);

            return result;
        }
    }
}
