using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Nordenex.Forum.Rating
{
    /// <summary>
    /// JSON form of the activity weights, with keys matching the XML attribute names.
    /// </summary>
    public class BXForumActivityConfigJsonConv : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new Type[] { typeof(BXForumActivityConfig) }; }
        }

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            BXForumActivityConfig value = obj as BXForumActivityConfig;

            // Any other object gives an empty dictionary rather than an error.
            if (value == null)
                return new Dictionary<string, object>();

            return new Dictionary<string, object> {
                { "todayTopicCoef", value.TodayTopicCoef },
                { "weekTopicCoef", value.WeekTopicCoef },
                { "monthTopicCoef", value.MonthTopicCoef },
                { "todayPostCoef", value.TodayPostCoef },
                { "weekPostCoef", value.WeekPostCoef },
                { "monthPostCoef", value.MonthPostCoef },
            };
        }

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            // Only the exact type is handled; a subclass request returns null.
            if (type != typeof(BXForumActivityConfig))
                return null;

            BXForumActivityConfig result = new BXForumActivityConfig();
            object obj;

            if (dictionary.TryGetValue("todayTopicCoef", out obj))
                result.TodayTopicCoef = Convert.ToDouble(obj);

            if (dictionary.TryGetValue("weekTopicCoef", out obj))
                result.WeekTopicCoef = Convert.ToDouble(obj);

            if (dictionary.TryGetValue("monthTopicCoef", out obj))
                result.MonthTopicCoef = Convert.ToDouble(obj);


            if (dictionary.TryGetValue("todayPostCoef", out obj))
                result.TodayPostCoef = Convert.ToDouble(obj);

            if (dictionary.TryGetValue("weekPostCoef", out obj))
                result.WeekPostCoef = Convert.ToDouble(obj);

            if (dictionary.TryGetValue("monthPostCoef", out obj))
                result.MonthPostCoef = Convert.ToDouble(obj);

            return result;
        }
    }
}
