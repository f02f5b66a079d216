/*
 * Converts BXBloggingActivityConfig to and from JavaScriptSerializer dictionaries under six keys,
 * three post weights and three comment weights, named like the XML attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.Blog.Rating
{
	public class BXBloggingActivityConfigJsonConv : JavaScriptConverter
	{
		#region Methods
		#region JavaScriptConverter Members
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[] { typeof(BXBloggingActivityConfig) };
			}
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXBloggingActivityConfig config = obj as BXBloggingActivityConfig;
			// A null or wrongly typed object yields an empty dictionary rather than an exception.
			if (config == null)
				return new Dictionary<string, object>();

			return new Dictionary<string, object>()
			{
				{"todayPostCoef", config.TodayPostCoef},
				{"weekPostCoef", config.WeekPostCoef},
				{"monthPostCoef", config.MonthPostCoef},
				{"todayCommentCoef", config.TodayCommentCoef},
				{"weekCommentCoef", config.WeekCommentCoef},
				{"monthCommentCoef", config.MonthCommentCoef},
			};
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Only the exact BXBloggingActivityConfig type is handled; other types, subclasses
			// included, get null.
			if (type != typeof(BXBloggingActivityConfig))
				return null;

			BXBloggingActivityConfig tempConfig = new BXBloggingActivityConfig();
			object tempVal = null;
			// Each key is optional, and absent keys keep the new config's defaults; e.g. a
			// dictionary with only weekCommentCoef 1 gives 20, 10, 5, 0.4, 1 and 0.1.
			if ((dictionary.TryGetValue("todayPostCoef", out tempVal)))
				tempConfig.TodayPostCoef = Convert.ToDouble(tempVal);
			if ((dictionary.TryGetValue("weekPostCoef", out tempVal)))
				tempConfig.WeekPostCoef = Convert.ToDouble(tempVal);
			if ((dictionary.TryGetValue("monthPostCoef", out tempVal)))
				tempConfig.MonthPostCoef = Convert.ToDouble(tempVal);

			if ((dictionary.TryGetValue("todayCommentCoef", out tempVal)))
				tempConfig.TodayCommentCoef = Convert.ToDouble(tempVal);
			if ((dictionary.TryGetValue("weekCommentCoef", out tempVal)))
				tempConfig.WeekCommentCoef = Convert.ToDouble(tempVal);
			if ((dictionary.TryGetValue("monthCommentCoef", out tempVal)))
				tempConfig.MonthCommentCoef = Convert.ToDouble(tempVal);
			return tempConfig;
		}
		#endregion
		#endregion
	}
}
