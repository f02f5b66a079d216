using System;
using System.Collections.Generic;
using Nordenex.DataTypes;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Describes one run of the promo synchronizer. Start writes it into the scheduler agent
	/// parameters: the mode, a positive RuleId and Interval, and the parameters of each mode
	/// under the key "Mode$Name" (for example "CreateVettings$BoundEntityTypeId").
	/// </summary>
	public class BXPromoSynchronizerSettings
	{
		#region Constructors

		public BXPromoSynchronizerSettings(BXPromoSynchronizerMode mode)
		{
			this.mode = mode;
		}

		public BXPromoSynchronizerSettings(int ruleId, BXPromoSynchronizerMode mode)
		{
			this.ruleId = ruleId;
			this.mode = mode;
		}

		#endregion

		#region Properties.Public

		private string name = String.Empty;

		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		/// <summary>
		/// The name is built from the numeric mode value, and from the rule id when it is positive.
		/// Mode 6 with id 12 gives "PromoSync{Mode:6,Id:12}". Start uses this name to find an
		/// existing agent, so equal settings reuse one agent.
		/// </summary>
		public string GetDefaultName()
		{
			if (ruleId <= 0)
				return "PromoSync{Mode:" + this.mode.ToString("D") + "}";
			return "PromoSync{Mode:" + this.mode.ToString("D") + ",Id:" + this.ruleId.ToString() + "}";
		}

		private int ruleId = 0;

		private BXPromoSynchronizerMode mode;

		/// <summary>
		/// The period is in seconds. Zero or a negative value makes Start fall back to a 5 second
		/// period.
		/// </summary>
		private int interval = 0;

		public int Interval
		{
			get { return this.interval; }
			set { this.interval = value; }
		}

		private Dictionary<BXPromoSynchronizerMode, Dictionary<string, object>> modeParameters = null;

		/// <summary>
		/// Returns the parameters of one mode, created on first read.
		/// </summary>
		public IDictionary<string, object> GetModeParameters(BXPromoSynchronizerMode mode)
		{
			if (this.modeParameters == null)
				this.modeParameters = new Dictionary<BXPromoSynchronizerMode, Dictionary<string, object>>();
			Dictionary<string, object> result;
			if (!this.modeParameters.TryGetValue(mode, out result))
				this.modeParameters.Add(mode, result = new Dictionary<string, object>());
			return result;
		}

		#endregion

		#region Methods.Public

		/// <summary>
		/// Writes the settings into the agent parameters, replacing the values of the same keys.
		/// </summary>
		public void ToParamsBag(BXParamsBag<object> bag)
		{
			if (bag == null)
				throw new ArgumentNullException("bag");
			bag["Mode"] = this.mode.ToString("F");
			if (0 < this.ruleId)
				bag["RuleId"] = this.ruleId;
			if (0 < this.interval)
				bag["Interval"] = this.interval;
			if (this.modeParameters == null)
				return;
			foreach (KeyValuePair<BXPromoSynchronizerMode, Dictionary<string, object>> m in this.modeParameters)
				foreach (KeyValuePair<string, object> p in m.Value)
					bag[m.Key.ToString("F") + "$" + p.Key] = p.Value;
		}

		#endregion
	}
}
