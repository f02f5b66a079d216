namespace Nordenex.Services.Promo
{
	using System;

	using Nordenex.Main;
	using Nordenex.Modules;
	using Nordenex.Security;
	using Nordenex.Services;

	/// <summary>
	/// Represents the promo condition and action factory.
	/// </summary>
	[BXMessageReceiver]
	public class BXPromoFactory : IBXPromoFactory
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="BXPromoFactory"/> class.
		/// </summary>
		private BXPromoFactory() { }

		/// <summary>
		/// Gets singleton instance.
		/// </summary>
		public static BXPromoFactory Instance
		{
			// Double-checked locking: the unlocked read is the fast path once the instance exists,
			// and the second check inside the lock stops two threads that both saw null from each
			// creating an instance.
			get
			{
				if (instance != null)
				{
					return instance;
				}
				lock (syncRoot)
				{
					if (instance == null)
					{
						instance = new BXPromoFactory();
					}
				}
				return instance;
			}
		}

		/// <summary>
		/// Volatile so a thread taking the unlocked fast path never sees a reference to a partially
		/// constructed instance.
		/// </summary>
		private volatile static BXPromoFactory instance = null;
		private static readonly object syncRoot = new object();

		/// <summary>
		/// Handles Nordenex.Main.OnBuildPromoFactories event.
		/// </summary>
		/// <param name="command">Command instance.</param>
		[BXEventListener("Nordenex.Main.OnBuildPromoFactories")]
		public static void GetRatingComponentFactories(BXCommand command)
		{
			// A null command is ignored rather than thrown on, so the event listener never fails
			// the event broadcast.
			if (command != null)
			{
				// The factory is registered under its own full type name, so the command result
				// holds one entry per factory type.
				command.AddCommandResult(typeof(BXPromoFactory).FullName, new BXCommandResult(BXCommandResultType.Ok, BXPromoFactory.Instance));
			}
		}

		/// <summary>
		/// Creates condition of a given type.
		/// </summary>
		/// <param name="typeName">Condition type name.</param>
		/// <param name="ruleId">Code of a promo rule.</param>
		/// <returns>Created condition; null if factory cannot create condition of the given type.</returns>
		public BXPromoCondition CreateCondition(string typeName, int ruleId)
		{
			// Type names match case-insensitively; any name other than the rating condition's full
			// name yields null so another factory can handle it. The rule id is not used.
			if (string.Equals(typeName, typeof(BXRatingPromoCondition).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXRatingPromoCondition();
			}
			return null;
		}

		/// <summary>
		/// Creates action of a given type.
		/// </summary>
		/// <param name="typeName">Action type name.</param>
		/// <param name="ruleId">Code of a promo rule.</param>
		/// <returns>Created action; null if factory cannot create action of the given type.</returns>
		public BXPromoAction CreateAction(string typeName, int ruleId)
		{
			// Only the role action is known here; every other name, including null, yields null.
			if (string.Equals(typeName, typeof(BXRolePromoAction).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXRolePromoAction();
			}
			return null;
		}

		/// <summary>
		/// Creates instance of a condition's config class by a condition type name.
		/// </summary>
		/// <param name="typeName">The condition type name.</param>
		/// <returns>The config instance.</returns>
		public BXPromoConditionConfig CreateConfigByConditionTypeName(string typeName)
		{
			// Must accept the same type names as CreateCondition so each creatable condition has a
			// matching config.
			if (string.Equals(typeName, typeof(BXRatingPromoCondition).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXRatingPromoConditionConfig();
			}
			return null;
		}
		/// <summary>
		/// Creates instance of an action's config class by a action type name.
		/// </summary>
		/// <param name="typeName">The action type name.</param>
		/// <returns>The config instance.</returns>
		public BXPromoActionConfig CreateConfigByActionTypeName(string typeName)
		{
			if (string.Equals(typeName, typeof(BXRolePromoAction).FullName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXRolePromoActionConfig();
			}
			return null;
		}

		/// <summary>
		/// Gets information about given condition type.
		/// </summary>
		/// <param name="typeName">Condition type name.</param>
		/// <returns>Info about given condition type.</returns>
		public BXNestedTypeInfo GetConditionInfo(string typeName)
		{
			// "_DEFAULT" is matched case-sensitively and stands for the single condition type this
			// factory offers; the real type name is matched case-insensitively.
			if (string.Equals(typeName, "_DEFAULT", StringComparison.Ordinal)
				|| string.Equals(typeName, typeof(BXRatingPromoCondition).FullName, StringComparison.OrdinalIgnoreCase))
			{
				// The condition has no related types, so null is passed and becomes an empty
				// array; sort is 1.
				return new BXNestedTypeInfo(new BXTypeInfo(typeof(BXRatingPromoCondition).FullName, BXMain.GetModuleMessage("RatingPromoCondidion.TypeDescription", false))
					, null
					, BXMain.GetModuleMessage("RatingPromoCondidion.DescriptionHtml", false)
					, 1);
			}
			return null;
		}

		/// <summary>
		/// Gets information about all condition types supported by the factory.
		/// </summary>
		/// <returns>Information about all condition types.</returns>
		public BXNestedTypeInfo[] GetConditionInfos()
		{
			// Always a one-element array, because this factory supports exactly one condition
			// type.
			return new[] { this.GetConditionInfo("_DEFAULT") };
		}

		/// <summary>
		/// Gets information about given action type.
		/// </summary>
		/// <param name="typeName">Action type name.</param>
		/// <returns>Info about given action type.</returns>
		public BXNestedTypeInfo GetActionInfo(string typeName)
		{
			if (string.Equals(typeName, "_DEFAULT", StringComparison.Ordinal)
				|| string.Equals(typeName, typeof(BXRolePromoAction).FullName, StringComparison.OrdinalIgnoreCase))
			{
				// The action declares the user type as related, since granting a role acts on a
				// user.
				return new BXNestedTypeInfo(new BXTypeInfo(typeof(BXRolePromoAction).FullName, BXMain.GetModuleMessage("RolePromoAction.TypeDescription", false))
					, new[] { BXUser.GetTypeInfo() } 
					, BXMain.GetModuleMessage("RolePromoAction.DescriptionHtml", false)
					, 1);
			}
			return null;
		}

		/// <summary>
		/// Gets information about all action types supported by the factory.
		/// </summary>
		/// <returns>Information about all action types.</returns>
		public BXNestedTypeInfo[] GetActionInfos()
		{
			// Always a one-element array holding the single role action.
			return new[] { this.GetActionInfo("_DEFAULT") };
		}

		/// <summary>
		/// Creates config editors for the conditions.
		/// </summary>
		/// <returns>Created config editors.</returns>
		public BXPromoConditionConfigEditor[] CreateConditionConfigEditors()
		{
			return new[] { this.CreateConditionConfigEditor("_DEFAULT") };
		}

		/// <summary>
		/// Creates config editors for the conditions.
		/// </summary>
		/// <param name="typeName">Code of condition type.</param>
		/// <returns>Created config editor.</returns>
		public BXPromoConditionConfigEditor CreateConditionConfigEditor(string typeName)
		{
			// Accepts the same names as GetConditionInfo, so the "_DEFAULT" editor and the named
			// editor are the same kind.
			if (string.Equals(typeName, "_DEFAULT", StringComparison.Ordinal) || string.Equals(typeof(BXRatingPromoCondition).FullName, typeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXRatingPromoConditionConfigEditor();
			}
			return null;
		}

		/// <summary>
		/// Creates config editors for the actions.
		/// </summary>
		/// <returns>Created config editors.</returns>
		public BXPromoActionConfigEditor[] CreateActionConfigEditors()
		{
			return new[] { this.CreateActionConfigEditor("_DEFAULT") };
		}

		/// <summary>
		/// Creates config editor for the action.
		/// </summary>
		/// <param name="typeName">Code of the action type.</param>
		/// <returns>Created config editor.</returns>
		public BXPromoActionConfigEditor CreateActionConfigEditor(string typeName)
		{
			// Accepts "_DEFAULT" or the role action's full name, as GetActionInfo does.
			if (string.Equals(typeName, "_DEFAULT", StringComparison.Ordinal) || string.Equals(typeof(BXRolePromoAction).FullName, typeName, StringComparison.OrdinalIgnoreCase))
			{
				return new BXRolePromoActionConfigEditor();
			}
			return null;
		}

		/// <summary>
		/// Creates vetting synchronizer for a given entity type.
		/// </summary>
		/// <param name="boundEntityTypeId">Entity type to be bound.</param>
		/// <returns>Created synchronizer.</returns>
		public BXPromoVettingSynchronizer CreateVettingSynchronizer(string boundEntityTypeId)
		{
			// Null or empty entity type ids yield no synchronizer instead of throwing on
			// ToUpperInvariant.
			if (String.IsNullOrEmpty(boundEntityTypeId))
			{
				return null;
			}
			// Upper-casing with the invariant culture makes the match case-insensitive, so "user"
			// and "User" both select the user synchronizer.
			if (String.Equals(boundEntityTypeId.ToUpperInvariant(), "USER", StringComparison.Ordinal))
			{
				return new BXUserPromoVettingSynchronizer();
			}
			return null;
		}
	}
}
