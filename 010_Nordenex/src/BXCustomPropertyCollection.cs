/*
 * Holds the custom property values of one entity object, keyed by property name. The (entityId,
 * objectId) constructor caches that entity's field definitions by name, and Load and
 * CreateProperty depend on that cache. Load turns each reader column whose name matches a cached
 * field into a property. Each property takes its database type and file flag from the field's
 * custom type.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Nordenex;
using Nordenex.DataTypes;
using Nordenex.Services;

namespace Nordenex
{
	public class BXCustomPropertyCollection : BXParamsBag<BXCustomProperty>
	{
		public BXCustomPropertyCollection() { }
		public BXCustomPropertyCollection(string entityId, int objectId) : this()
		{
			this.entityId = entityId;
			this.objectId = objectId;

			fields = new BXParamsBag<BXCustomField>();
			foreach (BXCustomField item in BXCustomEntityManager.GetFields(entityId))
			{
				fields.Add(item.Name, item);
			}
		}

		public BXCustomProperty this[string propertyName]
		{
			get
			{
				if (ContainsKey(propertyName))
					return base[propertyName];
				return null;
			}
			set
			{
				if (ContainsKey(propertyName))
					base[propertyName] = value;
				else
					Add(propertyName, value);
			}
		}

		public T Get<T>(string propertyName)
		{
			if (ContainsKey(propertyName))
				return (T)((object)this[propertyName].Value);
			return default(T);
		}

		/// <summary>
		/// A missing name and a value that cannot be cast to T both give defaultValue. The
		/// one-argument overload returns default(T) only for a missing name and lets a failed cast
		/// throw.
		/// </summary>
		public T Get<T>(string propertyName, T defaultValue)
		{
			if (ContainsKey(propertyName))
			{
				try
				{
					return (T)((object)this[propertyName].Value);
				}
				catch { }
			}
			return defaultValue;
		}

		/// <summary>
		/// Columns without a matching field are ignored, and a column whose property creation
		/// throws is skipped. The result counts every property in the collection, including ones
		/// set before this call.
		/// </summary>
		internal bool Load(IDataReader reader)
		{
			if (reader == null) { return false; }
			for (int i = 0; i < reader.FieldCount; i++)
			{
				string fieldName = reader.GetName(i);
				BXCustomField field;
				if (fields.TryGetValue(fieldName, out field))
				{
					try
					{
						this[fieldName] = CreateProperty(fieldName, reader.GetValue(i), field.Multiple);
					}
					catch { }
				}
			}
			return this.Count > 0;
		}

		private BXCustomProperty CreateProperty(string fieldName, object value, bool isMultiple)
		{
			SqlDbType dbType = SqlDbType.NVarChar;
			bool isFile = false;
			BXCustomType type = BXCustomTypeManager.GetCustomType(fields[fieldName].CustomTypeId);
			if (type != null)
			{
				dbType = type.DbType;
				isFile = type.IsFile;
			}

			BXCustomProperty prop;
			// Multiple-valued fields hold a serialized string, so null or DBNull is deserialized
			// from an empty string. Single values only have DBNull turned into null.
			if (isMultiple)
			{
				string serializedValue = String.Empty;
				if (value != null && !Convert.IsDBNull(value))
					serializedValue = value.ToString();
				prop = new BXCustomProperty(fieldName, fields[fieldName].Id, dbType, true, BXSerializer.Deserialize(serializedValue), isFile);
			}
			else
			{
				value = Convert.IsDBNull(value) ? null : value;
				prop = new BXCustomProperty(fieldName, fields[fieldName].Id, dbType, false, value, isFile);
			}
			if (prop != null && fields.ContainsKey(prop.Name))
			{
				prop.UserLikeName = fields[prop.Name].EditFormLabel;
			}

			return prop;
		}

		private string entityId;
		private int objectId;
		private BXParamsBag<BXCustomField> fields;
	}
}
