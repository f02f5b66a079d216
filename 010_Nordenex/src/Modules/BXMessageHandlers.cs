/*
 * Attributes that tie a receiver class or method to an event string and supply the object that
 * should receive it. The base attribute builds a new instance of the given type. The module
 * variant ignores the type and fetches a named module from the module factory instead. The third
 * attribute only marks a class as a message receiver.
 */
#region Using Directives

using System;

#endregion

namespace Nordenex.Modules
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
	public class BXEventListenerAttribute : Attribute
	{
		private string _event;

		public BXEventListenerAttribute(string events)
		{
			_event = events;
		}

		public string Event
		{
			get { return _event; }
			set { _event = value; }
		}

		/// <summary>
		/// Needs a public parameterless constructor on t, because non-public constructors are not
		/// searched; an instance that does not implement IBXMessageReceiver gives null.
		/// </summary>
		public virtual IBXMessageReceiver GetListenerInstance(Type t)
		{
			object instance = Activator.CreateInstance(t, false);
			if (instance == null || !(instance is IBXMessageReceiver))
				return null;
			return (IBXMessageReceiver)instance;
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class BXModuleAsEventListenerAttribute : BXEventListenerAttribute
	{
		private string _module;

		public string ModuleName
		{
			get { return _module; }
			set { _module = value; }
		}

		public BXModuleAsEventListenerAttribute(string events, string module) : base(events)
		{
			ModuleName = module;
		}

		/// <summary>
		/// Ignores t and returns the module registered under ModuleName; any exception from the
		/// factory becomes null.
		/// </summary>
		public override IBXMessageReceiver GetListenerInstance(Type t)
		{
			try
			{
				return BXModuleFactory.GetFactory().GetModule(ModuleName);
			}
			catch
			{
				return null;
			}
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class BXMessageReceiverAttribute : Attribute
	{
		public BXMessageReceiverAttribute()
		{
		}
	}
}
