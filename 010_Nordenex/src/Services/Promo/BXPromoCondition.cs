using System;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Represents an abstract condition.
	/// </summary>
	public abstract class BXPromoCondition
	{
		/// <summary>
		/// Name of the condition.
		/// </summary>
		protected string name = string.Empty;

		/// <summary>
		/// Never null; the protected setter maps null to empty.
		/// </summary>
		private string summary = string.Empty;

		/// <summary>
		/// Initializes a new instance of the BXPromoCondition structure using a default constructor.
		/// </summary>
		protected BXPromoCondition() {}

		/// <summary>
		/// Gets the name of the condition.
		/// </summary>
		public virtual string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value ?? string.Empty;
			}
		}

		/// <summary>
		/// Returns the configuration of the current condition.
		/// </summary>
		/// <returns>The configuration of the current condition.</returns>
		public abstract BXPromoConditionConfig GetConfig();

		/// <summary>
		/// Updates the state of the condition according to the specified configuration.
		/// </summary>
		/// <param name="config">The configuration, the instance state should be updated according to. Cannot be null reference.</param>
		public abstract void SetConfig(BXPromoConditionConfig config);

		/// <summary>
		/// Indicates, whether current promo conditione equals to the specified condition.
		/// </summary>
		/// <param name="item">The condition to compare with the current instance. Can be a null reference.</param>
		/// <returns>true if both instances equal each other; otherwise, false.</returns>
		public virtual bool Equals(BXPromoCondition item)
		{
			// Conditions of different runtime types never compare equal, even if their configs do.
			if (item == null || item.GetType() != this.GetType())
				return false;

			BXPromoConditionConfig thisConf = this.GetConfig();
			BXPromoConditionConfig itemConf = item.GetConfig();

			// Equality is defined by configuration: both configs null counts as equal, only one
			// null as unequal.
			if (thisConf != null && itemConf != null)
				return thisConf.Equals(itemConf);
			if (thisConf == null && itemConf == null)
				return true;
			return false;
		}

		/// <summary>
		/// Evaluates the condition.
		/// </summary>
		/// <param name="context">The context object of the evaluation. Cannot be a null reference.</param>
		/// <returns>true if the condition is true; otherwise, false.</returns>
		public abstract bool Evalute(BXPromoConditionContext context);

		/// <summary>
		/// Gets or sets an text representation of the condition.
		/// </summary>
		public string Summary
		{
			get
			{
				return summary;
			}
			protected set
			{
				summary = value ?? string.Empty;
			}
		}
	}
}
