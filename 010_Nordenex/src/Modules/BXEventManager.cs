/*
 * Holds the process-wide listener list. It is built lazily from every loaded assembly outside the
 * GAC that belongs to an installed module, plus entries that assemblyless modules supply
 * themselves. For each type, class-level listener attributes give receiver instances, and public
 * static methods on receiver-marked classes are wrapped as receivers. Adds, builds and lookups
 * share one lock, so FindEventHandlers never scans while AddEventListener is appending and
 * re-sorting. ResetEventHandlers drops the list, and the next lookup rebuilds it.
 */
using System;
using System.Reflection;
using System.Web;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Nordenex;


namespace Nordenex.Modules
{
	/// <summary>
	/// Process-wide registry of event listeners, built from installed module assemblies (again
	/// after the installed list is re-read).
	/// </summary>
	public static class BXEventManager
	{
		static object _syncLock = new object();

		static BXEventListenerCache _cache;


		/// <summary>
		/// Reads _cache directly and does not call LoadEventHandlers first.
		/// </summary>
		internal static ReadOnlyCollection<BXEventListenerCacheEntry> Listeners
		{
			get { return _cache.AsReadOnly(); }
		}

		/// <summary>
		/// Rejects an empty template or a null listener by returning false. Otherwise it appends
		/// and re-sorts under the lock, because lookups stop at the first longer key and rely on
		/// the list staying ordered.
		/// </summary>
		public static bool AddEventListener(string eventTemplate, IBXMessageReceiver listener)
		{
			if (string.IsNullOrEmpty(eventTemplate))
				return false;
			if (listener == null)
				return false;
			lock(_syncLock)
			{
				_cache.Add(new BXEventListenerCacheEntry(eventTemplate, listener));
				_cache.Sort();
			}

			return true;
		}

		/// <summary>
		/// Same as the public overload, but stores the note on the entry.
		/// </summary>
		internal static bool AddEventListener(string eventTemplate, IBXMessageReceiver listener, string note)
		{
			if (string.IsNullOrEmpty(eventTemplate))
				return false;
			if (listener == null)
				return false;
			lock(_syncLock)
			{
				_cache.Add(new BXEventListenerCacheEntry(eventTemplate, listener, note));
				_cache.Sort();
			}

			return true;
		}

		/// <summary>
		/// Uses double-checked locking. The list is built in the local c and published only after
		/// it is filled and sorted, so a caller that skips the lock never sees a partial list.
		/// </summary>
		public static BXEventListenerCache LoadEventHandlers()
		{
			if (_cache == null)
			{
				lock (_syncLock)
				{
					if (_cache == null)
					{
						BXEventListenerCache c = new BXEventListenerCache();

						Collection<BXModule> modules = BXModuleManager.InstalledModules;
						Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

						foreach (Assembly a
							in assemblies)
						{
							// Assemblies in the GAC are never scanned for listeners.
							if (!a.GlobalAssemblyCache)
							{
								if (ValidateModule(modules, a))
								{
									Type[] types;
									try
									{
										types = a.GetTypes();
									}
									catch (ReflectionTypeLoadException ex)
									{
										// When some types fail to load, the types that did load
										// are still scanned, and null slots in ex.Types are
										// skipped below.
										types = ex.Types;
									}

									if (types != null)
									{
										foreach (Type t
											in types)
										{
											if (t != null)
											{
												CheckEventListener(t, c);
												CheckMessageReceiver(t, c);
											}
										}//enum
									}
								}
							}
						}

						foreach (BXModule m
							in modules)
						{
							BXAssemblylessModule xm = m as BXAssemblylessModule;
							if (xm != null)
							{
								xm.SupplyEventsCache(c);
							}
						}

						// A single sort after collection establishes the length-then-text order
						// that the lookups need.
						c.Sort();

						_cache = c;					
					}
				}
			}

			return _cache;
		}

		/// <summary>
		/// Drops the listeners; the next lookup gathers them from the modules installed then.
		/// </summary>
		internal static void ResetEventHandlers()
		{
			_cache = null;
		}

		/// <summary>
		/// Only applies to classes that carry BXMessageReceiverAttribute directly, since inherited
		/// attributes are not checked. Each public static method declared on the class that has
		/// listener attributes gets one shared receiver. It gets one entry per attribute, noted as
		/// "TypeName.MethodName".
		/// </summary>
		private static void CheckMessageReceiver(Type t, BXEventListenerCache cache)
		{
			object[] atts = t.GetCustomAttributes(typeof(BXMessageReceiverAttribute), false);
			if (atts != null && atts.Length > 0)
			{
				foreach (MethodInfo m
					in t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
				{
					if (m.IsStatic)
					{
						object[] atts2 = m.GetCustomAttributes(typeof(BXEventListenerAttribute), false);
						if ((atts2 != null) && (atts2.Length > 0))
						{
							IBXMessageReceiver r = new StaticMethodReceiver(m);
							foreach (BXEventListenerAttribute att
								in atts2)
							{
								cache.Add(new BXEventListenerCacheEntry(att.Event, r, t.Name + "." + m.Name));
							}
						}
					}
				}//enum
			}
		}

		/// <summary>
		/// Unlike the check for message receivers, this one includes inherited attributes. When an
		/// attribute's GetListenerInstance returns null, no entry is added for it.
		/// </summary>
		private static void CheckEventListener(Type t, BXEventListenerCache cache)
		{
			object[] atts = t.GetCustomAttributes(typeof(BXEventListenerAttribute), true);
			if (atts != null)
			{
				foreach (object att
					in atts)
				{
					BXEventListenerAttribute att2 = att as BXEventListenerAttribute;
					if (att2 != null)
					{
						IBXMessageReceiver inst = att2.GetListenerInstance(t);
						if (inst != null)
						{
							cache.Add(new BXEventListenerCacheEntry(att2.Event, inst));
						}
					}
				}//enum
			}
		}


		/// <summary>
		/// Finds the first factory-known module type that lives in assembly a. The assembly is
		/// valid only if some installed module has exactly that runtime type. For example, if the
		/// assembly defines module type X and no installed module is an X, it is rejected. An
		/// assembly with no module types at all counts as valid.
		/// </summary>
		private static bool ValidateModule(Collection<BXModule> modules, Assembly a)
		{
			bool isValid = true;

			foreach (Type t
				in BXModuleFactory.GetFactory().AppDomainModules)
			{
				if (object.ReferenceEquals(a, t.Assembly))
				{
					bool found = false;
					foreach (BXModule m
						in modules)
					{
						if (object.ReferenceEquals(m.GetType(), t))
						{
							found = true;
							break;
						}
					}

					if (found)
						break;
					else
					{
						isValid = false;
						break;
					}
				}
			}//enum
			return isValid;
		}

		/// <summary>
		/// Returns null only when the loaded list is null, and otherwise returns a possibly empty
		/// collection.
		/// </summary>
		public static BXEventCollection FindEventHandlers(string inEvent)
		{
			BXEventListenerCache cache = LoadEventHandlers();
			if (cache != null)
				lock (_syncLock)
					return cache.FindEventHandlers(inEvent);

			return null;
		}

		public static BXEventCollection FindEventHandlers(string inEvent, string[] filter)
		{
			BXEventListenerCache cache = LoadEventHandlers();
			if (cache != null)
				lock (_syncLock)
					return cache.FindEventHandlers(inEvent, filter);

			return null;
		}

		/// <summary>
		/// Binds the static method to a BXMessageReceiver delegate once. CreateDelegate throws if
		/// the method's signature does not fit that delegate.
		/// </summary>
		internal class StaticMethodReceiver : IBXMessageReceiver
		{
			BXMessageReceiver receiver;

			public StaticMethodReceiver(MethodInfo m)
			{
				this.receiver = (BXMessageReceiver) Delegate.CreateDelegate(typeof(BXMessageReceiver), m);
			}

			#region IBXMessageReceiver Members
			void IBXMessageReceiver.ReceiveMessage(BXCommand command)
			{
				this.receiver(command);
			}
			#endregion
		}
	}
}
