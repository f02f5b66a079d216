using System;
using System.Collections.Generic;

using Nordenex.Modules;

namespace Nordenex
{
	/// <summary>
	/// Finds the custom types: every non-abstract BXCustomType class loaded in the application
	/// is created once and kept under its TypeName.
	/// </summary>
	public static class BXCustomTypeManager
	{
		private static BXCustomTypeDictionary customTypes;
		private static object lockObject = new object();

		private static BXCustomTypeDictionary CustomTypes
		{
			get
			{
				if (customTypes != null)
					return customTypes;

				lock (lockObject)
				{
					if (customTypes != null)
						return customTypes;

					BXCustomTypeDictionary types = new BXCustomTypeDictionary();
					foreach (Type type in BXReflector.FindChildTypes(typeof(BXCustomType)))
					{
						if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
							continue;
						BXCustomType customType = (BXCustomType)Activator.CreateInstance(type);
						types[customType.TypeName] = customType;
					}
					// Assigned only when complete, so other threads never see a partial dictionary.
					return customTypes = types;
				}
			}
		}

		/// <summary>
		/// Returns the custom type with the given id, or null when no such type is loaded.
		/// </summary>
		public static BXCustomType GetCustomType(string typeId)
		{
			if (String.IsNullOrEmpty(typeId))
				return null;

			BXCustomType type;
			return CustomTypes.TryGetValue(typeId, out type) ? type : null;
		}
	}
}
