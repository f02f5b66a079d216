using System;
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// The check of one bound item (for example a user) against one promo rule. Result keeps the
	/// last value of the rule's condition; IsUpToDate and IsActionTaken are cleared when the data
	/// or the rule change, and set again when the vetting is processed.
	/// </summary>
	public class BXPromoVetting
		: BXEntity<BXPromoVetting, BXPromoVettingCollection, BXPromoVetting.Scheme>
	{

		#region Class Scheme

		public class Scheme : BXScheme <Scheme>
		{
			static Scheme()
			{
				SetTable("b_PromoVetting", "V");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("RuleId", new BXTableField("RuleId", SqlDbType.Int, false));
				AddField("BoundEntityTypeId", new BXTableField("BoundEntityTypeId", SqlDbType.NVarChar, 256, false, string.Empty));
				AddField("BoundEntityId", new BXTableField("BoundEntityId", SqlDbType.NVarChar, 64, false, string.Empty));
				AddField("Result", new BXTableField("Result", SqlDbType.Bit, false, false));
				AddField("IsUpToDate", new BXTableField("IsUpToDate", SqlDbType.Bit, false, false));
				AddField("IsActionTaken", new BXTableField("IsActionTaken", SqlDbType.Bit, false, false));
				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastModifiedUtc", new BXTableField("LastModifiedUtc", SqlDbType.DateTime, false));
				AddField("LastProcessedUtc", new BXTableField("LastProcessedUtc", SqlDbType.DateTime, true));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase RuleId { get { return GetField("RuleId"); } }
			public BXSchemeFieldBase IsUpToDate { get { return GetField("IsUpToDate"); } }
			public BXSchemeFieldBase IsActionTaken { get { return GetField("IsActionTaken"); } }
		}

		#endregion

		#region BXModule Members

		public override string ModuleId { get { return "Main"; } }

		public override string EntityId { get { return "PromoVetting"; } }

		#endregion

		#region Properties

		public int Id
		{
			get { return GetValueOrDefault("Id", 0); }
			set { SetValue("Id", (value > 0) ? value : 0); }
		}

		public string BoundEntityTypeId
		{
			get { return this.GetValueOrDefault("BoundEntityTypeId", string.Empty); }
			set { this.SetValue("BoundEntityTypeId", (!string.IsNullOrEmpty(value)) ? value.ToUpperInvariant() : string.Empty); }
		}

		public string BoundEntityId
		{
			get { return this.GetValueOrDefault("BoundEntityId", string.Empty); }
			set { this.SetValue("BoundEntityId", value ?? string.Empty); }
		}

		/// <summary>
		/// The bound item the rule is checked on.
		/// </summary>
		public BXPromoItem Item
		{
			get { return new BXPromoItem(this.BoundEntityTypeId, this.BoundEntityId); }
		}

		/// <summary>
		/// The value of the rule's condition for the item at the last processing.
		/// </summary>
		public bool Result
		{
			get { return this.GetValueOrDefault("Result", false); }
			set { this.SetValue("Result", value); }
		}

		public bool IsUpToDate
		{
			get { return this.GetValueOrDefault("IsUpToDate", false); }
			set { this.SetValue("IsUpToDate", value); }
		}

		public bool IsActionTaken
		{
			get { return this.GetValueOrDefault("IsActionTaken", false); }
			set { this.SetValue("IsActionTaken", value); }
		}

		public DateTime CreatedUtc
		{
			get { return this.GetValue<DateTime>("CreatedUtc"); }
			private set { this.SetValue("CreatedUtc", value); }
		}

		public DateTime LastModifiedUtc
		{
			get { return this.GetValue<DateTime>("LastModifiedUtc"); }
			private set { this.SetValue("LastModifiedUtc", value); }
		}

		#endregion

		public BXPromoVetting()
			: base()
		{
			CreatedUtc = LastModifiedUtc = DateTime.UtcNow;
		}

		#region Methods

		/// <summary>
		/// Evaluates the rule's condition for the item into Result and executes the rule's action
		/// with this vetting. Nothing is saved; MarkAsProcessed stores the outcome.
		/// </summary>
		public void Process(BXPromoRule rule)
		{
			if (rule == null)
				throw new ArgumentNullException("rule");

			BXPromoCondition condition = rule.Condition;
			if (condition == null)
				throw new InvalidOperationException("Could not find condition in promo rule.");
			BXPromoAction action = rule.Action;
			if (action == null)
				throw new InvalidOperationException("Could not find action in promo rule.");

			this.Result = condition.Evalute(new BXPromoConditionContext(rule, this.Item));
			action.Execute(new BXPromoActionContext(rule, this));
		}

		/// <summary>
		/// Stores Result and marks the vetting as up to date with its action taken, unless the
		/// stored row was modified after lastModifiedUtc.
		/// </summary>
		/// <returns>false when the row was modified meanwhile (or no longer exists); otherwise, true.</returns>
		public bool MarkAsProcessed(BXSqlConnection connection, BXSqlTransaction transaction, DateTime lastModifiedUtc)
		{
			using (BXSqlCommand cmd = new BXSqlCommand(
				"UPDATE b_PromoVetting SET Result = @Result, IsUpToDate = 1, IsActionTaken = 1, LastProcessedUtc = @UtcNow WHERE ID = @Id AND LastModifiedUtc <= @LastModifiedUtc",
				connection, transaction))
			{
				cmd.AddParameter("@Result", SqlDbType.Bit, this.Result);
				cmd.AddParameter("@UtcNow", SqlDbType.DateTime, DateTime.UtcNow);
				cmd.AddParameter("@Id", SqlDbType.Int, this.Id);
				cmd.AddParameter("@LastModifiedUtc", SqlDbType.DateTime, lastModifiedUtc);
				if (cmd.ExecuteNonQuery() <= 0)
					return false;
			}

			this.IsUpToDate = true;
			this.IsActionTaken = true;
			return true;
		}

		#endregion
	}
}
