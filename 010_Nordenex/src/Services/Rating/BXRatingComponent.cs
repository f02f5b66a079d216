using System;
using Nordenex.Services.Text;
using Nordenex.DataLayer;
using System.Xml.Serialization;
using Nordenex.Services.Xml;
using System.Diagnostics.Contracts;

namespace Nordenex.Services.Rating
{
	/// <summary>
	/// Defines component
	/// </summary>
	/// <remarks>
	/// All members should be idempotent, which means that 
	/// an invocation of each member is equal to an invocation of the same member multiple times.
	/// </remarks>
	public abstract class BXRatingComponent
	{
		private string name = string.Empty;
		/// <summary>
		/// Initializes new instance
		/// </summary>
		/// <param name="name">unique name of the component</param>
		public BXRatingComponent(string name)
		{
			// Both null and empty names are rejected, because the name identifies the component.
			if(string.IsNullOrEmpty(name))
				throw new ArgumentException("Is not defiend.", "name");

			this.name = name;
		}
		

		/// <summary>
		/// Returns date when last value was calculated
		/// </summary>
		public abstract DateTime LastCalculatedUtc { get; }

		/// <summary>
		/// Returns asumed interval to next calculation (to refresh)
		/// </summary>
		public abstract int RefreshInterval { get; protected set; }

		/// <summary>
		/// Tryies to put scope to calculate this component
		/// </summary>
		/// <returns><b>true</b> if was possible to put; <b>false</b> if another scope already calculates this component</returns>
		public abstract bool TryPutUnderCalculation();

		/// <summary>
		/// Indicates whether component was calulcated
		/// </summary>
		public abstract bool IsCalculated { get; }

		/// <summary>
		/// Calculates component
		/// </summary>
		/// <param name="force"><code>true</code> if forcing is required.</param>
		/// <remarks>
		/// By default implementation will test calculation progress flag.
		/// </remarks>
		public abstract void Calculate(bool force);

		/// <summary>
		/// Rated item used in calculation
		/// </summary>
		BXRatedItem ratedItem;
		/// <summary>
		/// Rated item used in calculation
		/// </summary>
		public BXRatedItem RatedItem
		{
			// The getter never returns null. After a null is assigned, the next read creates a
			// fresh item without calling HandleRatedItemChange.
			get { return this.ratedItem ?? (this.ratedItem = new BXRatedItem()); }
			set
			{
				// The field is assigned before the handler runs, so an override sees the new item
				// through RatedItem.
				this.ratedItem = value;
				this.HandleRatedItemChange();
			}
		}
		/// <summary>
		/// Handles rated itm change
		/// </summary>
		protected virtual void HandleRatedItemChange() { }

		/// <summary>
		/// Unique name
		/// </summary>
		public virtual string Name
		{
			get { return this.name; }
		}

		/// <summary>
		/// Setups provided configuration
		/// </summary>
		/// <param name="config">configuration</param>
		public abstract void SetConfig(BXRatingComponentConfig config);

		/// <summary>
		/// Returns configuration of a component
		/// </summary>
		/// <returns>configuration</returns>
		public abstract BXRatingComponentConfig GetConfig();

		double value;
        /// <summary>
        /// Sets the calculated value
        /// </summary>
        /// <param name="value">value</param>
		protected virtual void SetValue(double value)
		{
			// The value is stored without validation. Overrides that check or transform it should
			// still call the base so GetValue stays consistent.
			this.value = value;
		}

		/// <summary>
		/// Returns the calculated value.
		/// </summary>
		/// <returns></returns>
		public virtual double GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// Returns dependencies
		/// </summary>
		/// <returns>items</returns>
		public abstract BXRatingComponentDependency[] GetDependencies();

		/// <summary>
		/// Returns <code>true</code> if setup is supported
		/// </summary>
		public abstract bool IsDependencySetupSupported { get; }

		/// <summary>
		/// Applies dependencies
		/// </summary>
		/// <param name="items">items</param>
		public abstract void SetDependencies(BXRatingComponentDependency[] items);

		/// <summary>
		/// Returns true
		/// </summary>
		public virtual bool NeedToPersistState
		{
			// By default every component's state is persisted. Overrides return false for values
			// that can be recomputed.
			get { return true; }
		}

	}

	/// <summary>
	/// Defines a generic base class of a rating component
	/// </summary>
	/// <typeparam name="ConfigType"></typeparam>
	public abstract class BXRatingComponent<ConfigType> : BXRatingComponent
		where ConfigType : BXRatingComponentConfig, new()
	{
		/// <summary>
		/// Initializes new instance
		/// </summary>
		/// <param name="name">unique name of the component</param>
		public BXRatingComponent(string name) : base(name) { }

		/// <summary>
		/// Configuration
		/// </summary>
		protected ConfigType config = default(ConfigType);

		/// <summary>
		/// Returns component configuration. Never null.
		/// </summary>
		public ConfigType Config
		{
			get
			{
				// The config is created once and then reused. An existing instance is never
				// recreated, even after SetConfig.
				if (this.config != null)
					return this.config;

				// The config is created first so that InitializeConfig can work on this.config.
				// Reversing the order would initialize a null field.
				this.config = this.CreateConfig();
				this.InitializeConfig();

				return this.config;
			}
		}

		/// <summary>
		/// Returns configuration of a component
		/// </summary>
		/// <returns>configuration</returns>
		public override BXRatingComponentConfig GetConfig()
		{
			return this.Config;
		}

		/// <summary>
		/// Setups provided configuration
		/// </summary>
		/// <param name="config">configuration</param>
		public override void SetConfig(BXRatingComponentConfig config)
		{
			// Going through Config guarantees that a created and initialized instance exists
			// before values are copied into it.
			ConfigType myConfig = this.Config;
			// Assign copies into the existing object instead of replacing the reference, so
			// holders of the earlier Config see the new values.
			myConfig.Assign(config);
			// The change handler runs only after the copy, so it observes the complete new
			// configuration.
			this.HandleConfigChange();
		}

		/// <summary>
		/// Factory of ConfigType object.
		/// </summary>
		/// <returns></returns>
		protected virtual ConfigType CreateConfig()
		{
			// Overrides may return a preconfigured subtype. The result must not be null, because
			// Config relies on it.
			return new ConfigType();
		}

		/// <summary>
		/// Initializes newly created config.
		/// </summary>
		protected virtual void InitializeConfig() { }

		/// <summary>
		/// Handles config set
		/// </summary>
		protected virtual void HandleConfigChange() { }

	}

}
