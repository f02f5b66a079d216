/*
 * Wraps an entity's custom-property collection so callers can read and write custom field values
 * by name. Reads look the name up in the collection taken from the owner at construction. They
 * return the property's value list when it is multiple, otherwise its single value. The typed
 * getters convert that single value and fall back to the caller's default on a missing entry, a
 * null value or a failed conversion. Writing to a missing name first builds a property from the
 * owner's matching custom field definition and adds it to the same collection, so later reads find
 * it. Enumeration yields values, not names.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ServiceModel.Web;
using System.CodeDom;

namespace Nordenex
{
	public class BXCustomPropertyValueModificator : IEnumerable<Object>
	{
		#region Implementation

		/// <summary>
		/// Collection read from the owner once in the constructor; every lookup, the enumerator and
		/// every property added by Set or TrySet use this instance.
		/// </summary>
		private BXCustomPropertyCollection values;
		private DataLayer.BXEntity owner;

		/// <summary>
		/// Fails fast when the owner has no custom-value collection, so no other member needs to
		/// check for null values.
		/// </summary>
		public BXCustomPropertyValueModificator(DataLayer.BXEntity owner)
		{
			if ( owner == null )
				throw new ArgumentNullException("owner");

			this.owner = owner;
			this.values = owner.CustomValues;

			if ( values == null )
				throw new InvalidOperationException(String.Format("Could not find CustomValues in entity '{0}'!", this.owner.GetType().FullName));
		}

		public DataLayer.BXEntity Owner
		{
			get { return this.owner; }
		}

		/// <summary>
		/// Reading a missing name gives null rather than throwing; writing goes through Set, so an
		/// unknown name throws InvalidOperationException.
		/// </summary>
		public object this[string name]
		{
			get { return this.Get(name, null); }
			set { this.Set(name, value); }
		}

		/// <summary>
		/// Builds a new, unattached property from the owner's custom field definitions. Returns
		/// null when the entity has no fields or none matches, and throws on an empty name.
		/// </summary>
		private BXCustomProperty CreateCustomProperty(String name)
		{
			if ( String.IsNullOrEmpty(name) )
				throw new ArgumentException("Is not defined!", "name");

			BXCustomFieldCollection fields = owner.CustomFields;
			int fieldsCount = (fields != null) ? fields.Count : 0;

			if ( fieldsCount == 0 )
				return null;
			
			BXCustomField fieldToCreateProperty = null;
			
			for ( int i = 0; i < fieldsCount; i++ )
			{
				BXCustomField field = fields[i];

				// Field names match case-insensitively and the first match wins, so "title" finds
				// a field named "Title".
				if ( String.Equals(name, field.Name, StringComparison.InvariantCultureIgnoreCase) )
				{
					fieldToCreateProperty = field;
					break;
				}
			}

			if ( fieldToCreateProperty == null )
				return null;

			// When the field's custom type is not found, the property falls back to NVarChar
			// storage and is treated as not holding a file.
			BXCustomType fieldCustomType = BXCustomTypeManager.GetCustomType(fieldToCreateProperty.CustomTypeId);

			return new BXCustomProperty(
				fieldToCreateProperty.Name,
				fieldToCreateProperty.Id,
				(fieldCustomType != null) ? fieldCustomType.DbType : System.Data.SqlDbType.NVarChar,
				fieldToCreateProperty.Multiple,
				null,
				(fieldCustomType != null) ? fieldCustomType.IsFile : false
				);
		}

		/// <summary>
		/// Linear scan in collection order that returns the first property whose field XmlId
		/// matches exactly by ordinal, so case counts. Properties without a field are skipped, and
		/// an empty id returns null without scanning.
		/// </summary>
		public BXCustomProperty GetPropertyByFieldXmlId(String xmlId)
		{
			if ( String.IsNullOrEmpty(xmlId) )
				return null;

			foreach ( KeyValuePair<String, BXCustomProperty> pair in this.values )
			{
				if ( (pair.Value.Field != null) && String.Equals(pair.Value.Field.XmlId, xmlId, StringComparison.Ordinal) )
					return pair.Value;
			}
			
			return null;
		}

		/// <summary>
		/// A multiple property returns its Values collection, a single one its Value. A missing
		/// name, an empty name or a null entry returns defaultValue.
		/// </summary>
		public object Get(string name, object defaultValue)
		{
			BXCustomProperty customProperty;

			if ( !String.IsNullOrEmpty(name) && this.values.TryGetValue(name, out customProperty) && (customProperty != null) )
			{
				if ( customProperty.IsMultiple )
					return customProperty.Values;
				else
					return customProperty.Value;
			}

			return defaultValue;
		}

		public object Get(string name)
		{
			return Get(name, null);
		}

		public bool TryGet(string name, out object value)
		{
			BXCustomProperty customProperty;

			if ( !String.IsNullOrEmpty(name) && this.values.TryGetValue(name, out customProperty) && (customProperty != null) )
			{
				value = (customProperty.IsMultiple) ? customProperty.Values : customProperty.Value;
				return true;
			}

			value = null;
			return false;
		}

		/// <summary>
		/// The result only reports that the key exists. A stored null entry gives true with a null
		/// property, unlike TryGet, which returns false in that case.
		/// </summary>
		public bool TryGetCustomProperty(string name, out BXCustomProperty property)
		{
			property = null;
			return (
				!String.IsNullOrEmpty(name) &&
				this.values.TryGetValue(name, out property)
				);
		}

		/// <summary>
		/// Returns a snapshot array, so properties added later through Set are not reflected in it.
		/// </summary>
		public BXCustomProperty[] GetCustomProperties()
		{
			if ( this.values.Count == 0 )
				return new BXCustomProperty[0];

			List<BXCustomProperty> properties = new List<BXCustomProperty>();
			
			foreach ( KeyValuePair<String, BXCustomProperty> pair in this.values )
				properties.Add(pair.Value);

			return properties.ToArray();
		}

		public bool Contains(string name)
		{
			return !String.IsNullOrEmpty(name) && this.values.ContainsKey(name);
		}

		public string GetDisplayName(string name)
		{
			if ( String.IsNullOrEmpty(name) )
				return string.Empty;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return string.Empty;

			return property.UserLikeName;
		}

		/// <summary>
		/// Uses Convert.ToBoolean on the single Value. "True" and "false" parse in any case, but
		/// "1" throws FormatException inside Convert, so the default is returned. For a multiple
		/// property only Value is considered.
		/// </summary>
		public bool GetBoolean(string name, bool defaultValue)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			object value = property.Value;

			if ( value == null )
				return defaultValue;

			try
			{
				return Convert.ToBoolean(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Conversion follows Convert.ToInt32: "42" gives 42 and 3.5 rounds to even, giving 4.
		/// "abc" or an out-of-range value such as 3000000000L throws and yields defaultValue. The
		/// Int64, Double, Decimal and DateTime getters below follow the same pattern.
		/// </summary>
		public int GetInt32(string name, int defaultValue)
		{
            if (String.IsNullOrEmpty(name))
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			object value = property.Value;

			if ( value == null )
				return defaultValue;

			try
			{
				return Convert.ToInt32(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public Int64 GetInt64(string name, Int64 defaultValue)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			object value = property.Value;

			if ( value == null )
				return defaultValue;

			try
			{
				return Convert.ToInt64(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public double GetDouble(string name, double defaultValue)
		{
			if ( String.IsNullOrEmpty(name))
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			object value = property.Value;

			if ( value == null )
				return defaultValue;

			try
			{
				return Convert.ToDouble(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public decimal GetDecimal(string name, decimal defaultValue)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			object value = property.Value;

			if ( value == null )
				return defaultValue;

			try
			{
				return Convert.ToDecimal(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Formatting, including how a multiple property joins its values with separator and when
		/// defaultValue is used, is left to the property's own ToString.
		/// </summary>
		public string GetString(string name, string defaultValue, string separator)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			return property.ToString(defaultValue, separator);
		}

		public DateTime GetDateTime(string name, DateTime defaultValue)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			object value = property.Value;

			if ( value == null )
				return defaultValue;

			try
			{
				return Convert.ToDateTime(value);
			}
			catch
			{
				return defaultValue;
			}
		}

		public string GetHtml(string name, string defaultHtml, string separatorHtml)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultHtml;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultHtml;

			return property.ToHtml(defaultHtml, separatorHtml);
		}

		public string GetHtml(string name, string defaultHtml)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultHtml;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultHtml;

			return property.ToHtml(defaultHtml, ", ");
		}

		/// <summary>
		/// Generic getter. When T is string, it formats the whole property, so multiple values are
		/// joined with ", ". Other types use only the single Value.
		/// </summary>
		public T Get<T>(string name, T defaultValue)
		{
			if ( String.IsNullOrEmpty(name) )
				return defaultValue;

			BXCustomProperty property;

			if ( !this.values.TryGetValue(name, out property) || (property == null) )
				return defaultValue;

			Type type = typeof(T);

			// A null default for string becomes an empty string before it is passed on. The
			// property's ToString therefore never receives null from this path.
			if ( type == typeof(String) )
			{
				object defVal = defaultValue;
				return (T)(object)property.ToString(((defVal != null) ? defVal.ToString() : string.Empty), ", ");
			}
			
			object value = property.Value;

			if ( value == null )
				return defaultValue;
			
			// A value that already has type T is returned as is, with no Convert round trip.
			if ( value is T )
				return (T)value;

			// Boolean, Int32, Int64 and Double get dedicated Convert calls. Every other T goes
			// through Convert.ChangeType, and any exception from either route returns
			// defaultValue.
			try
			{
				if ( type == typeof(Boolean) )
					return (T)(object)Convert.ToBoolean(value);
				else if ( type == typeof(int) )
					return (T)(object)Convert.ToInt32(value);
				else if ( type == typeof(Int64) )
					return (T)(object)Convert.ToInt64(value);
				else if ( type == typeof(double) )
					return (T)(object)Convert.ToDouble(value);
				else
					return (T)(Convert.ChangeType(value, type));
			}
			catch
			{
				return defaultValue;
			}
		}

		public string GetHtml(string name)
		{
			return GetHtml(name, string.Empty, ", ");
		}

		public string GetString(string name)
		{
			return GetString(name, "", ", ");
		}

		public bool GetBoolean(string name)
		{
			return GetBoolean(name, false);
		}

		public int GetInt32(string name)
		{
			return GetInt32(name, 0);
		}

		public long GetInt64(string name)
		{
			return GetInt64(name, 0L);
		}

		public double GetDouble(string name)
		{
			return GetDouble(name, 0.0);
		}

		public decimal GetDecimal(string name)
		{
			return GetDecimal(name, decimal.Zero);
		}

		/// <summary>
		/// Updates an existing property. A missing one is created from the field definitions, and
		/// the call throws InvalidOperationException when no field matches. An empty name reaches
		/// CreateCustomProperty and throws ArgumentException.
		/// </summary>
		public void Set(string name, object val)
		{
			BXCustomProperty property;

			if ( String.IsNullOrEmpty(name) || !this.values.TryGetValue(name, out property) || (property == null) )
			{
				// Create custom value in outer cycle!
				property = CreateCustomProperty(name);

				if ( property == null )
					throw new InvalidOperationException(String.Format("Could not create custom property '{0}' for entity '{1}'!", name, this.owner.GetType().FullName));
				
				// The new entry is keyed by the field's own spelling of the name, not by the name
				// passed in.
				this.values.Add(property.Name, property);
			}

			property.SetValue(val);
		}

		/// <summary>
		/// Same as Set, but an unmatched field returns false instead of throwing. An empty name
		/// still throws ArgumentException from CreateCustomProperty.
		/// </summary>
		public bool TrySet(string name, object val)
		{
			BXCustomProperty property;

			if ( String.IsNullOrEmpty(name) || !this.values.TryGetValue(name, out property) || (property == null) )
			{
				// Create custom value in outer cycle!
				property = CreateCustomProperty(name);
				
				if ( property == null )
					return false;

				this.values.Add(property.Name, property);
			}

			property.SetValue(val);
			return true;
		}

		#endregion

		#region IEnumerable<Object> Members

		/// <summary>
		/// Each call gets a fresh enumerator over the live values collection.
		/// </summary>
		public IEnumerator<object> GetEnumerator()
		{
			return new Enumerator(this);
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#region Enumerator

		/// <summary>
		/// Adapts the collection's key/value enumerator so that it yields property values. Move,
		/// reset and dispose pass straight through to the underlying enumerator.
		/// </summary>
		private sealed class Enumerator : IEnumerator<object>
		{
			#region Implementation

			private IEnumerator<KeyValuePair<string, BXCustomProperty>> sourcePropertiesEnum;
			private BXCustomProperty currentProperty;

			public Enumerator(BXCustomPropertyValueModificator source)
			{
				if ( source == null )
					throw new ArgumentNullException("source");
				if ( source.values == null )
					throw new ArgumentException("Custom properties collection is not found in source modificator.", "source");

				this.sourcePropertiesEnum = source.values.GetEnumerator();
			}

			#endregion
			
			#region IEnumerator<object> Members

			public object Current
			{
				get
				{
					// Reads the current pair each time Current is called. A null stored property
					// yields null; otherwise the result is the Values list or the single Value,
					// the same choice Get makes.
					if ( (this.currentProperty = this.sourcePropertiesEnum.Current.Value) == null )
						return null;

					return (this.currentProperty.IsMultiple) ? this.currentProperty.Values : this.currentProperty.Value;
				}
			}

			#endregion
			#region Implementation of IEnumerator

			public bool MoveNext()
			{
				return this.sourcePropertiesEnum.MoveNext();
			}

			public void Reset()
			{
				this.sourcePropertiesEnum.Reset();
			}

			#endregion

			#region Implementation of IDisposable

			public void Dispose()
			{
				this.sourcePropertiesEnum.Dispose();
			}

			#endregion
		}

		#endregion

		#endregion
	}
}
