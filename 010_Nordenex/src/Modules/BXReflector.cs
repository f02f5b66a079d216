using System;
using System.Collections.Generic;
using System.Reflection;
using Nordenex.Services;
using Nordenex.Modules;
using Nordenex.Components;
using Nordenex.DataLayer;

namespace Nordenex.Modules
{
	public static class BXReflector
	{
		public static object CreateObject(string typeName)
		{
			// An empty cache key makes the type name the key.
			return BXReflector.CreateObject(typeName, "", true);
		}

		public static object CreateObject(string typeName, string cacheKey, bool useCache)
		{
			//check if we should use the cacheKey
			if (String.IsNullOrEmpty(cacheKey))
			{
				cacheKey = typeName;
			}

			Type cachedType = null;
			if (useCache)
			{
				try
				{
					// A cache read error, or an entry that is not a Type, is treated as a cache
					// miss.
					cachedType = BXDataCache.GetCache(cacheKey) as Type;
				}
				catch
				{
					cachedType = null;
				}
			}

			//it wasn't in the cache
			if (cachedType == null)
			{
				try
				{
					// The lookup ignores case. When no type is found, FindType returns null, and
					// Activator.CreateInstance then throws ArgumentNullException.
					cachedType = BXReflector.FindType(typeName, true);

					if (useCache)
						BXDataCache.SetCache(cacheKey, cachedType);
				}
				catch
				{
					throw;
				}
			}

			return CreateObject(cachedType);
		}

		public static object CreateObject(Type typeName)
		{
			return Activator.CreateInstance(typeName);
		}

		/// <summary>
		/// Finds a class by its short name, not its namespace-qualified name, in the named assembly
		/// first and then in all loaded ones, and creates it with its default constructor. Returns
		/// null when no match is found.
		/// </summary>
		public static object CreateObject(string typeName, string assemblyName, Type assignableTo)
		{
			object comp = null;

			//null check
			if (String.IsNullOrEmpty(typeName))
			{
				throw new ArgumentNullException("typeName");
			}

			//first look in the local assembly
			if (!String.IsNullOrEmpty(assemblyName))
			{
				// assemblyName must equal the assembly's full display name exactly.
				Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (Assembly a in allAssemblies)
				{
					if (a.FullName == assemblyName)
					{
						Type[] allTypes = null;
						try
						{
							allTypes = a.GetTypes();
						}
						catch (ReflectionTypeLoadException fex)
						{
							// When some types fail to load, the ones that loaded are still
							// searched; the failed ones show as null entries.
							allTypes = fex.Types;
						}

						if (allTypes == null)
						{
							break;
						}

						foreach (Type t in allTypes)
						{
							if (t != null && t.IsClass)
							{
								//skip conditions

								//fail to assignable?
								if (assignableTo != null && !assignableTo.IsAssignableFrom(t))
								{
									continue;
								}

								if (t.Name == typeName)
								{
									try
									{
										// The false argument lets only public default constructors
										// be used. The first matching name ends the search in that
										// assembly, even if creating the object fails.
										comp = Activator.CreateInstance(t, false);
									}
									catch (MethodAccessException)
									{
										//just keep going in the loop
									}
									//it was found, so there is no need to loop any more
									break;
								}
							}
						}
						//it was found, so there is no need to loop any more
						if (comp != null)
						{
							break;
						}
						//for the code analyzer
						break;
					}
				}
			}


			//if it wasn't found in the local assembly, look in the  rest
			if (comp == null)
			{
				Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (Assembly a in allAssemblies)
				{
					Type[] allTypes = null;
					try
					{
						allTypes = a.GetTypes();
					}
					catch (ReflectionTypeLoadException fex)
					{
						allTypes = fex.Types;
					}

					//null check
					if (allTypes == null)
						continue;

					foreach (Type t in allTypes)
					{
						if (t != null && t.IsClass)
						{
							//skip conditions

							//fail to assignable?
							if (assignableTo != null && !assignableTo.IsAssignableFrom(t))
							{
								continue;
							}

							if (t.Name == typeName)
							{
								try
								{
									comp = Activator.CreateInstance(t, false);
								}
								catch (MethodAccessException)
								{
									//just keep going in the loop
								}
								//it was found, so there is no need to loop any more
								break;
							}
						}
					}
					//it was found, so there is no need to loop any more
					if (comp != null)
					{
						break;
					}
				}
			}

			return comp;
		}

		/// <summary>
		/// Same search as the untyped overload, but only types assignable to T are considered and
		/// the result is cast to T; returns default(T) when nothing is found.
		/// </summary>
		public static T CreateObject<T>(string typeName, string assemblyName)
		{
			T comp = default(T);
			Type assignableTo = typeof(T);

			//null check
			if (String.IsNullOrEmpty(typeName))
			{
				throw new ArgumentNullException("typeName");
			}

			//first look in the local assembly
			if (!String.IsNullOrEmpty(assemblyName))
			{
				Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (Assembly a in allAssemblies)
				{
					if (a.FullName == assemblyName)
					{
						Type[] allTypes = null;
						try
						{
							allTypes = a.GetTypes();
						}
						catch (ReflectionTypeLoadException fex)
						{
							allTypes = fex.Types;
						}

						if (allTypes == null)
						{
							break;
						}

						foreach (Type t in allTypes)
						{
							if (t != null && t.IsClass)
							{
								//skip conditions

								//fail to assignable?
								if (!assignableTo.IsAssignableFrom(t))
								{
									continue;
								}

								if (t.Name == typeName)
								{
									try
									{
											comp = (T)Activator.CreateInstance(t, false);
									}
									catch (MethodAccessException)
									{
										//just keep going in the loop
									}
									//it was found, so there is no need to loop any more
									break;
								}
							}
						}
						//it was found, so there is no need to loop any more
						if (comp != null)
						{
							break;
						}
						//for the code analyzer
						break;
					}
				}
			}


			//if it wasn't found in the local assembly, look in the  rest
			if (comp == null)
			{
				Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach (Assembly a in allAssemblies)
				{
					Type[] allTypes = null;
					try
					{
						allTypes = a.GetTypes();
					}
					catch (ReflectionTypeLoadException fex)
					{
						allTypes = fex.Types;
					}

					//null check
					if (allTypes == null)
						continue;

					foreach (Type t in allTypes)
					{
						if (t != null && t.IsClass)
						{
							//skip conditions

							//fail to assignable?
							if (!assignableTo.IsAssignableFrom(t))
							{
								continue;
							}

							if (t.Name == typeName)
							{
								try
								{
										comp = (T)Activator.CreateInstance(t, false);
								}
								catch (MethodAccessException)
								{
									//just keep going in the loop
								}
								//it was found, so there is no need to loop any more
								break;
							}
						}
					}
					//it was found, so there is no need to loop any more
					if (comp != null)
					{
						break;
					}
				}
			}

			return comp;
		}

		/// <summary>
		/// Gets a <see cref="System.Type"/> object specifying a requested type defined in the current application domain.
		/// </summary>
		/// <param name="typeName">The name of the type to search for.</param>
		/// <param name="ignoreCase">True for case-insensitive search, false for case-sensitive search.</param>
		/// <returns>The requested type, or a null reference if no match could be found.</returns>
		/// <exception cref="System.ArgumentNullException"><c>typeName</c> parameter is a null reference or an empty string.</exception>
		public static Type FindType(string typeName, bool ignoreCase)
		{
			Type foundType = null;

			//null check
			if (String.IsNullOrEmpty(typeName))
			{
				throw new ArgumentNullException("typeName");
			}

			//try all loaded assemblies
			Assembly[] allAssemblies = System.AppDomain.CurrentDomain.GetAssemblies();

			// Searches the most recently loaded assemblies first; when several define the same
			// name, the last loaded one wins.
			for (int i = allAssemblies.Length - 1; i >= 0; i--)
			{
				//get type
				foundType = allAssemblies[i].GetType(typeName, false, ignoreCase);
				//check if it was loaded
				if (foundType != null)
				{
					return foundType;
				}
			}
			//it was not found
			return null;
		}

		public static List<Type> FindChildTypes(Type parentType)
		{
			return FindChildTypes(parentType, false);
		}

		/// <summary>
		/// IsSubclassOf skips the parent itself and, for an interface, finds nothing; nonGacOnly
		/// skips assemblies loaded from the global assembly cache.
		/// </summary>
		public static List<Type> FindChildTypes(Type parentType, bool nonGacOnly)
		{
			List<Type> found = new List<Type>();

			Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly a in allAssemblies)
			{
				if (nonGacOnly && a.GlobalAssemblyCache)
					continue;

				Type[] allTypes = null;

				try
				{
					allTypes = a.GetTypes();
				}
				catch (ReflectionTypeLoadException fex)
				{
					allTypes = fex.Types;
				}

				if (allTypes != null)
				{
					foreach (Type t in allTypes)
					{
						if (t != null && t.IsSubclassOf(parentType))
						{
							found.Add(t);
						}
					}
				}
			}
			return found;
		}

	}
}
