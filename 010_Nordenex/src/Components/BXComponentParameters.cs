using System;
using System.Collections.Generic;

using Nordenex.DataTypes;

namespace Nordenex.Components
{
	/// <summary>
	/// Represents parameters bag of the component
	/// </summary>
	public class BXComponentParameters : BXParamsBag<string>, System.Collections.Generic.IDictionary<string, string>
	{
		/// <summary>
		/// Handlers invoked when parameter value of the component is changed.
		/// </summary>
		private EventHandler<BXComponentParameterChangedEventArgs> _parameterChanged;
		private readonly object _parameterChangedEventLock = new object();

		/// <summary>
		/// Raises the <see cref="E:BXComponentParameter.ParameterChanged"/> event.
		/// </summary>
		/// <param name="e">The <see cref="T:Nordenex.Components.BXComponentParameterChangedEventArgs"/> instance containing the event data.</param>
		private void OnParameterChanged(BXComponentParameterChangedEventArgs e)
		{
			// Copying the field to a local first means a handler removed on another thread between
			// the null check and the call cannot cause a null invocation.
			EventHandler<BXComponentParameterChangedEventArgs> handler = _parameterChanged;
			if (handler != null) handler(this, e);
		}

		/// <summary>
		/// Notifies the parameter changed.
		/// </summary>
		/// <param name="key">The key.</param>
		private void NotifyParameterChanged(string key)
		{
			OnParameterChanged(new BXComponentParameterChangedEventArgs(key));
		}

		/// <summary>
		/// Gets the list string value of the specified parameter.
		/// The value is converted to list if it is CSV string.
		/// </summary>
		/// <param name="parameterName">The parameter name.</param>
		/// <returns></returns>
		public List<string> GetListString(string parameterName)
		{
			// Without a default, a missing, empty or unparseable value gives an empty list, never
			// null.
			return GetListString(parameterName, null) ?? new List<string>();
		}

		/// <summary>
		/// Gets the list string value of the specified parameter.
		/// The value is converted to list if it is CSV string.
		/// </summary>
		/// <param name="parameterName">The parameter name.</param>
		/// <param name="defaultValue">Returned if error occured during conversion.</param>
		/// <returns></returns>
		public List<string> GetListString(string parameterName, List<string> defaultValue)
		{
			// Any conversion failure is swallowed and turned into the default value.
			try
			{
				var val = Get(parameterName, string.Empty);
				// An empty value counts as absent, so the caller's default is returned rather than
				// an empty list.
				if(string.IsNullOrEmpty(val))
					return defaultValue;
				return Services.Text.BXStringUtility.CsvToList(val);
			}
			catch
			{ }
			return defaultValue;
		}
		/// <summary>
		/// Gets the list integer value of the specified parameter.
		/// The value is converted to list if it is CSV string.
		/// </summary>
		/// <param name="parameterName">The parameter name.</param>
		/// <returns></returns>
		public List<int> GetListInt(string parameterName)
		{
			return GetListInt(parameterName, null) ?? new List<int>();
		}
		/// <summary>
		/// Gets the list integer value of the specified parameter.
		/// The value is converted to list if it is CSV string.
		/// </summary>
		/// <param name="parameterName">The parameter name.</param>
		/// <param name="defaultValue">Returned if error occured during conversion.</param>
		/// <returns></returns>
		public List<int> GetListInt(string parameterName, List<int> defaultValue)
		{
			// Passing null as the default lets a missing or failed value be told apart from an
			// empty list.
			var strList = GetListString(parameterName, null);
			if (strList == null)
				return defaultValue;
			var list = new List<int>();
			for(int i=0;i<strList.Count;i++)
			{
				int val;
				// Entries that are not integers are dropped silently, so "1,x,3" yields [1, 3] and
				// "x" yields an empty list, not the default.
				if (Int32.TryParse(strList[i], out val))
					list.Add(val);
			}
			return list;
		}

		/// <summary>
		/// Gets the list value of the specified parameter.
		/// The value is converted to list if it is CSV string.
		/// </summary>
		/// <param name="parameterName">The specified parameter name</param>
		[System.Obsolete("use GetListString method instead")]
		public List<object> GetList(string parameterName)
		{
			return GetList(parameterName, null) ?? new List<object>();
		}

		/// <summary>
		/// Gets the list value of the specified parameter.
		/// The value is converted to list if it is CSV string.
		/// </summary>
		/// <param name="parameterName">The parameter name.</param>
		/// <param name="defaultValue">Returned if error occured during conversion.</param>
		[System.Obsolete("use GetListString method instead")]
		public List<object> GetList(string parameterName, List<object> defaultValue)
		{
			var strList = GetListString(parameterName, null);
			if (strList == null)
				return defaultValue;
			// Only the string entries are copied into an object list, so the result matches
			// GetListString element for element.
			var list = new List<object>(strList.Count);
			for (int i = 0; i < strList.Count; i++)
				list.Insert(i, strList[i]);
			return list;
		}

		/// <summary>
		/// Gets the value of the specified parameter casting it to the specified <typeparamref name="TEnum"/>.
		/// </summary>
		/// <typeparam name="TEnum"></typeparam>
		/// <param name="parameterName">Name of the parameter.</param>
		/// <param name="defaultValue">The default value.</param>
		public TEnum GetEnum<TEnum>(string parameterName, TEnum defaultValue)
		{
			try
			{
				var v = GetString(parameterName);
				if (string.IsNullOrEmpty(v))
					return defaultValue;
				// Matching ignores case, and any value that does not parse falls back to the
				// default.
				return (TEnum)Enum.Parse(typeof(TEnum), v, true);
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Gets the value of the specified parameter casting it to the specified <typeparamref name="TEnum"/>.
		/// </summary>
		/// <typeparam name="TEnum"></typeparam>
		/// <param name="parameterName">Name of the parameter.</param>
		public TEnum GetEnum<TEnum>(string parameterName)
		{
			// For an enum this default is the member with value zero, or just zero if no member
			// has that value.
			return GetEnum(parameterName, default(TEnum));
		}

		/// <summary>
		/// Raised when parameter value of the component is changed.
		/// </summary>
		internal event EventHandler<BXComponentParameterChangedEventArgs> ParameterChanged
		{
			add
			{
				// Subscribing and unsubscribing are done under a private lock so that two threads
				// changing handlers at once do not lose an update.
				lock (_parameterChangedEventLock)
				{
					_parameterChanged += value;
				}
			}
			remove
			{
				lock (_parameterChangedEventLock)
				{
					_parameterChanged -= value;
				}
			}
		}

		/// <summary>
		/// Gets the value of the parameter with the specified key.
		/// </summary>
		public new string this[string key]
		{
			get
			{
				return base[key];
			}
			set
			{
				// Assigning the value a key already holds raises no event; only a new key or a
				// different value notifies subscribers.
				if (ContainsKey(key) && String.Equals(base[key], value))
					return;

				base[key] = value;
				NotifyParameterChanged(key);
			}
		}
		
		void System.Collections.Generic.IDictionary<string, string>.Add(string key, string value)
		{
			this.Add(key, value);
		}
	}
}
