/*
 * Converts BXBlogPostingActivityConfig to and from the dictionaries that JavaScriptSerializer
 * works with, using the keys todayPostCoef, weekPostCoef and monthPostCoef.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

using Nordenex.Services;
using Nordenex.Services.Js;

namespace Nordenex.Blog.Rating
{
	public class BXBlogPostingActivityConfigJsonConv : JavaScriptConverter
	{
		#region Methods
		#region JavaScriptConverter Members
		public override IEnumerable<Type> SupportedTypes
		{
			get
			{
				return new Type[] { typeof(BXBlogPostingActivityConfig) };
			}
		}

		public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
		{
			BXBlogPostingActivityConfig config = obj as BXBlogPostingActivityConfig;
			// Any other object serializes to an empty dictionary instead of throwing.
			if (config == null)
				return new Dictionary<string, object>();

			return new Dictionary<string, object>()
			{
				{"todayPostCoef", config.TodayPostCoef},
				{"weekPostCoef", config.WeekPostCoef},
				{"monthPostCoef", config.MonthPostCoef},
			};
		}

		public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
		{
			// Only the exact type is handled; subclasses and other types return null.
			if (type != typeof(BXBlogPostingActivityConfig))
				return null;

			BXBlogPostingActivityConfig tempConfig = new BXBlogPostingActivityConfig();
			object tempVal = null;
			if ((dictionary.TryGetValue("todayPostCoef", out tempVal)))
				tempConfig.TodayPostCoef = Convert.ToDouble(tempVal);
			if ((dictionary.TryGetValue("weekPostCoef", out tempVal)))
				tempConfig.WeekPostCoef = Convert.ToDouble(tempVal);
			if ((dictionary.TryGetValue("monthPostCoef", out tempVal)))
				tempConfig.MonthPostCoef = Convert.ToDouble(tempVal);
			return tempConfig;
		}
		#endregion
		#endregion
	}
}
