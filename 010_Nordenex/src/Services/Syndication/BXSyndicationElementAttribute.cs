/*
 * Represents one XML attribute of a syndication element: a universal name, an optional prefix and
 * a string value. XmlName and IsNamespace are computed on first read and cached. The setters for
 * the universal name and the prefix clear those caches so the next read recomputes them. The typed
 * getters return the caller's default when the value is empty or fails to convert.
 */
using System;

namespace Nordenex.Services.Syndication
{
	public class BXSyndicationElementAttribute : IBXSyndicationElementAttribute
	{
		BXXmlUniversalName	_universalName = null;
		String				_name = null;
		String				_prefix = String.Empty;
		String				_value = String.Empty;
		bool?				_isNamespace = null;

		public BXSyndicationElementAttribute() { }

		public BXSyndicationElementAttribute(BXXmlUniversalName univarsalName, String value)
		{
			this._universalName = univarsalName;
			this._value = value;
		}

		public BXSyndicationElementAttribute(BXXmlUniversalName univarsalName, String prefix, String value)
		{
			this._universalName = univarsalName;
			this._prefix = prefix;
			this._value = value;
		}

		public BXXmlUniversalName XmlUniversalName
		{
			get
			{
				return this._universalName;
			}
			set
			{
				this._universalName = value;
				if (this._isNamespace.HasValue)
					this._isNamespace = null;
				if (this._name != null)
					this._name = null;
			}
		}

		public String XmlName
		{
			get
			{
				// Joins the prefix and the local name, so prefix "dc" and local name "creator"
				// give "dc:creator". With no prefix the result is the local name alone, and with
				// no universal name it is an empty string.
				return this._name ?? ((this._name = this._universalName != null ? (!String.IsNullOrEmpty(this._prefix) ? this._prefix + ":" + this._universalName.XmlLocalName : this._universalName.XmlLocalName) : String.Empty));
			}
		}

		public String Prefix
		{
			get
			{
				return this._prefix;
			}
			set
			{
				this._prefix = value ?? String.Empty;
				if (this._name != null)
					this._name = null;
			}
		}

		public String Value
		{
			get
			{
				return this._value;
			}
			set
			{
				this._value = value ?? String.Empty;
			}
		}

		public int GetValueAsInt32(int defaultValue)
		{
			if (String.IsNullOrEmpty(this._value))
				return defaultValue;
			try
			{
				// Any conversion failure, such as "abc" or a number outside the Int32 range, falls
				// through to the default.
				return Convert.ToInt32(this._value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public bool GetValueAsBool(bool defaultValue)
		{
			if (String.IsNullOrEmpty(this._value))
				return defaultValue;
			try
			{
				return Convert.ToBoolean(this._value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public DateTime? GetValueAsDateTime(BXSyndicationDateTimeFormat format, DateTime? defaultValue)
		{
			if (String.IsNullOrEmpty(this._value))
				return defaultValue;
			return BXSyndicationXmlHelpler.ConvertToDateTime(this._value, format, defaultValue);
		}


		public bool IsNamespace
		{
			get
			{
				// True only when the attribute's namespace is the reserved xmlns namespace, which
				// marks the attribute as a namespace declaration.
				return this._isNamespace ?? (this._isNamespace = (this._universalName != null ? String.Equals(this._universalName.XmlNameSpace, "http://www.w3.org/2000/xmlns/", StringComparison.Ordinal) : false)).Value;
			}
		}
	}
}
