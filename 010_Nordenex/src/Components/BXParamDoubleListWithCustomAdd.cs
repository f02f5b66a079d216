/*
 * Describes a parameter of the DoubleList type that also carries settings for adding custom
 * values: a prefix, a prompt, a default value, a text format, an add-button title and a duplicates
 * flag. The constructors form a chain. Each longer one calls the next shorter one and then sets
 * only its own extra properties. Any setting a caller does not pass stays null, or false for
 * AllowDuplicates.
 */
using System;
using System.Web.UI;
using Nordenex.UI;
using Nordenex.Components.Editor;

namespace Nordenex.Components
{
	public class BXParamDoubleListWithCustomAdd : BXParam
	{
		private string customValuePrefix;
		private string prompt;
		private string defaultCustomValue;
		private string customValueTextFormat;
		private string addButtonTitle;

		public string CustomValuePrefix
		{
			get
			{
				return customValuePrefix;
			}
			set
			{
				customValuePrefix = value;
			}
		}
		public string Prompt
		{
			get
			{
				return prompt;
			}
			set
			{
				prompt = value;
			}
		}

		public string DefaultCustomValue
		{
			get
			{
				return defaultCustomValue;
			}
			set
			{
				defaultCustomValue = value;
			}
		}

		public string CustomValueTextFormat
		{
			get
			{
				return customValueTextFormat;
			}
			set
			{
				customValueTextFormat = value;
			}
		}

		public string AddButtonTitle
		{
			get { return addButtonTitle; }
			set { addButtonTitle = value; }
		}
		
		/// <summary>
		/// Stays false unless the nine-argument constructor sets it.
		/// </summary>
		public Boolean AllowDuplicates { get; set; }

		/// <summary>
		/// Every constructor ends up here. It fixes the type as BXParamType.DoubleList and passes
		/// null as the base constructor's last argument, so the custom-add settings are left to the
		/// longer overloads.
		/// </summary>
		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category)
			: base(title, BXParamType.DoubleList, value, category, null) { }

		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category,
		                                      string customValuePrefix, string prompt,
		                                      string defaultCustomValue)
			: this(title, value, category)
		{
			CustomValuePrefix = customValuePrefix;
			Prompt = prompt;
			DefaultCustomValue = defaultCustomValue;
		}

		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category,
						  string customValuePrefix, string prompt,
						  string defaultCustomValue, string customValueTextFormat, string addButtonTitle)
			: this(title, value, category, customValuePrefix, prompt, defaultCustomValue)
		{
			CustomValueTextFormat = customValueTextFormat;
			AddButtonTitle = addButtonTitle;
		}
		
		/// <summary>
		/// Runs the whole chain first, so all five string settings are assigned before
		/// AllowDuplicates.
		/// </summary>
		public BXParamDoubleListWithCustomAdd(string title, string value, BXCategory category,
						  string customValuePrefix, string prompt,
						  string defaultCustomValue, string customValueTextFormat, string addButtonTitle, Boolean allowDuplicates)
			: this(title, value, category, customValuePrefix, prompt, defaultCustomValue, customValueTextFormat, addButtonTitle)
		{
			AllowDuplicates = allowDuplicates;
		}
	}
}
