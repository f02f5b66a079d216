/*
 * Persists a promo rule in b_PromoRule and couples it to a condition and an action, each named by
 * a full type name and configured by an XML column. Both objects are built lazily through
 * BXPromoManager on first read and cached until their type name or config is set again. The
 * create, delete and update hooks compare the active flag, bound entity type, condition and action
 * with the stored row and start a BXPromoSynchronizer job that applies the rule or creates,
 * deletes or invalidates vettings. Static helpers call stored procedures that pick rules to apply
 * and take, check or release a per-rule lock keyed by a UTC stamp.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using NordenexXmlReader = System.Xml.XmlReader;
using NordenexXmlReaderSettings = System.Xml.XmlReaderSettings;
using NordenexXmlConformanceLevel = System.Xml.ConformanceLevel;
using System.Xml.Schema;
using Nordenex.DataLayer;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Represents business logic for PromoRule entity.
	/// </summary>
	public class BXPromoRule
		: BXEntity<BXPromoRule, BXPromoRuleCollection, BXPromoRule.Scheme>
	{

		#region Class Scheme

		/// <summary>
		/// The static constructor registers each property key with its b_PromoRule column once,
		/// before any accessor runs; the accessors return fields by key, as Update's filter and
		/// select use them.
		/// </summary>
		public class Scheme : BXScheme <Scheme>
		{
			static Scheme()
			{
				SetTable("b_PromoRule", "R");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 256, false, string.Empty));
				AddField("Active", new BXTableField("Active", SqlDbType.Bit, false, true));
				AddField("BoundEntityTypeId", new BXTableField("BoundEntityTypeId", SqlDbType.NVarChar, 256, false, string.Empty));

				AddField("ConditionTypeFullName", new BXTableField("ConditionTypeFullName", SqlDbType.NVarChar, 1024, false, string.Empty));
				// The key ConditionConfigXml maps to the column ConditionXml; every lookup in this
				// class uses the key.
				AddField("ConditionConfigXml", new BXTableField("ConditionXml", SqlDbType.Xml, false, string.Empty));

				AddField("ActionTypeFullName", new BXTableField("ActionTypeFullName", SqlDbType.NVarChar, 1024, false, string.Empty));
				// Likewise the key ActionConfingXml maps to the column ActionXml, and lookups here
				// use the key.
				AddField("ActionConfingXml", new BXTableField("ActionXml", SqlDbType.Xml, false, string.Empty));

				AddField("CreatedUtc", new BXTableField("CreatedUtc", SqlDbType.DateTime, false));
				AddField("LastModifiedUtc", new BXTableField("LastModifiedUtc", SqlDbType.DateTime, false));
				AddField("LastAppliedUtc", new BXTableField("LastAppliedUtc", SqlDbType.DateTime, true));

				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 256, true));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Active { get { return GetField("Active"); } }
			public BXSchemeFieldBase ConditionTypeFullName { get { return GetField("ConditionTypeFullName"); } }
			/// <summary>
			/// Named ConditionConfig, but returns the field registered under the key
			/// ConditionConfigXml.
			/// </summary>
			public BXSchemeFieldBase ConditionConfig { get { return GetField("ConditionConfigXml"); } }
			public BXSchemeFieldBase ActionTypeFullName { get { return GetField("ActionTypeFullName"); } }
			public BXSchemeFieldBase ActionConfing { get { return GetField("ActionConfingXml"); } }
			public BXSchemeFieldBase BoundEntityTypeId { get { return GetField("BoundEntityTypeId"); } }
			public BXSchemeFieldBase CreatedUtc { get { return GetField("CreatedUtc"); } }
			public BXSchemeFieldBase LastModifiedUtc { get { return GetField("LastModifiedUtc"); } }
			public BXSchemeFieldBase LastAppliedUtc { get { return GetField("LastAppliedUtc"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}

		#endregion

		#region BXModule Members

		/// <summary>
		/// Gets the module identifier.
		/// </summary>
		public override string ModuleId { get { return "Main"; } }

		/// <summary>
		/// Gets the entity identifier.
		/// </summary>
		public override string EntityId { get { return "PromoRule"; } }

		#endregion

		/// <summary>
		/// Snapshot of the stored row that Update loads and UpdateAfterSuccess compares against;
		/// null means no synchronizer job follows the update.
		/// </summary>
		private BXPromoRule previousEntity = null;

		#region Members

		/// <summary>
		/// Non-positive assignments are stored as 0, so setting -5 reads back 0.
		/// </summary>
		public int Id
		{
			get { return GetValueOrDefault("Id", 0); }
			set { SetValue("Id", (value > 0) ? value : 0); }
		}

		#endregion

		#region Properties

		/// <summary>
		/// Reads true when no value is set, so a new rule counts as active.
		/// </summary>
		public bool Active
		{
			get { return this.GetValueOrDefault("Active", true); }
			set { this.SetValue("Active", value); }
		}

		/// <summary>
		/// Stored upper-cased with the invariant culture, so "catalog" becomes "CATALOG"; null or
		/// empty is stored as empty.
		/// </summary>
		public string BoundEntityTypeId
		{
			get { return this.GetValueOrDefault("BoundEntityTypeId", string.Empty); }
			set { this.SetValue("BoundEntityTypeId", (!string.IsNullOrEmpty(value)) ? value.ToUpperInvariant() : string.Empty); }
		}

		/// <summary>
		/// The getter passes the stored name through TextEncoder.Encode; the setter stores the
		/// value as given.
		/// </summary>
		public string Name
		{
			get { return TextEncoder.Encode(this.GetValueOrDefault("Name", string.Empty)); }
			set { this.SetValue("Name", value); }
		}

		public DateTime CreatedUtc
		{
			get { return this.GetValue<DateTime>("CreatedUtc"); }
			private set { this.SetValue("CreatedUtc", value); }
		}

		/// <summary>
		/// Set by the constructor and refreshed by VerifyEntry whenever an existing rule is saved.
		/// </summary>
		public DateTime LastModifiedUtc
		{
			get { return this.GetValue<DateTime>("LastModifiedUtc"); }
			private set { this.SetValue("LastModifiedUtc", value); }
		}

		/// <summary>
		/// No setter; null when the row holds no value.
		/// </summary>
		public DateTime? LastAppliedUtc { get { return GetValueOrDefault<DateTime?>("LastAppliedUtc", null); } }

		public string XmlId
		{
			get { return GetValueOrDefault<string>("XmlId", string.Empty); }
			set { SetValue("XmlId", value); }
		}

		#endregion

		/// <summary>
		/// Stamps creation and modification with the same UTC instant.
		/// </summary>
		public BXPromoRule()
			: base()
		{
			CreatedUtc = LastModifiedUtc = DateTime.UtcNow;
		}

		#region Condition

		/// <summary>
		/// Lazy-load state: once the flag is set, condition reflects the stored type and XML, even
		/// if it is null.
		/// </summary>
		private bool isConditionLoaded = false;
		private BXPromoCondition condition = null;

		public string ConditionTypeFullName { get { return GetValueOrDefault<string>("ConditionTypeFullName", string.Empty); } }
		/// <summary>
		/// Clears the loaded flag and drops the stored config XML, so the next Condition read
		/// builds a config-less condition of the new type. Null or empty throws ArgumentException.
		/// </summary>
		public void SetConditionTypeFullName(string typeName)
		{
			if (string.IsNullOrEmpty(typeName))
				throw new ArgumentException("Is not defined", "typeName");

			this.isConditionLoaded = false;
			this.SetValue("ConditionTypeFullName", typeName);
			this.Values.Remove("ConditionConfigXml");
		}

		/// <summary>
		/// The flag is set before any work, so later reads return the cached result. No type name,
		/// or a type BXPromoManager cannot build, leaves condition null; stored XML whose first
		/// node is an element is read into a fresh config for that type and attached.
		/// </summary>
		private void LoadCondition()
		{
			if (this.isConditionLoaded)
				return;

			this.isConditionLoaded = true;
			this.condition = null;

			string typeFullName = this.GetValueOrDefault<string>("ConditionTypeFullName", string.Empty);
			if (string.IsNullOrEmpty(typeFullName))
				return;

			this.condition = BXPromoManager.CreateCondition(typeFullName, this.Id);
			if (this.condition == null)
				return;

			string fileSettingsXml = this.GetValueOrDefault<string>("ConditionConfigXml", string.Empty);
			if (!string.IsNullOrEmpty(fileSettingsXml))
			{
				using (var sr = new StringReader(fileSettingsXml))
				{
					NordenexXmlReaderSettings settings;
					settings = new NordenexXmlReaderSettings();
					// The XML reader leaves the StringReader open; the outer using disposes it.
					settings.CloseInput = false;
					// Fragment conformance accepts XML with no declaration or with several
					// top-level nodes.
					settings.ConformanceLevel = NordenexXmlConformanceLevel.Fragment;
					settings.IgnoreComments = true;
					settings.IgnoreWhitespace = true;
					settings.ValidationType = System.Xml.ValidationType.None;
					settings.ValidationFlags = XmlSchemaValidationFlags.None;
					using (NordenexXmlReader reader = System.Xml.XmlReader.Create(sr, settings))
					{
						// Only the first node counts; with comments and whitespace skipped it must
						// be an element, otherwise the condition keeps no config.
						if (reader.Read())
						{
							if (reader.NodeType == System.Xml.XmlNodeType.Element)
							{
								var config = BXPromoManager.CreateConfigByConditionTypeName(typeFullName);
								if (config == null)
									throw new InvalidOperationException(String.Format("Could not create configuration for condition type '{0}'.", typeFullName));

								config.ReadFromXml(reader, new Services.Xml.BXXmlExternalizationContext());
								this.condition.SetConfig(config);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each read calls LoadCondition, which returns at once after the first load.
		/// </summary>
		public BXPromoCondition Condition { get { this.LoadCondition(); return this.condition; } }

		public BXPromoConditionConfig GetConditionConfig()
		{
			if (this.Condition == null)
				return null;

			return this.Condition.GetConfig();
		}

		/// <summary>
		/// Builds the condition from the config's own type, attaches the config and marks it loaded
		/// so LoadCondition won't replace it, then stores the type name and the config as XML. A
		/// null config, a null Type or a type BXPromoManager cannot build throws before the stored
		/// values are touched.
		/// </summary>
		public void SetConditionConfig(BXPromoConditionConfig config)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			if (config.Type == null)
				throw new ArgumentException("Could not find condition type in config");

			this.condition = BXPromoManager.CreateCondition(config.Type.FullName, this.Id);
			if (this.condition == null)
				throw new ArgumentException(string.Format("Could not create condition '{0}'", config.Type.FullName));

			this.condition.SetConfig(config);
			this.isConditionLoaded = true;

			this.SetValue("ConditionTypeFullName", config.Type.FullName, true);
			this.SetXmlValue("ConditionConfigXml", config, true);
		}

		#endregion

		#region Action

		/// <summary>
		/// Lazy-load state for the action, kept the same way as the condition's.
		/// </summary>
		private bool isActionLoaded = false;
		private BXPromoAction action = null;

		/// <summary>
		/// Same steps as LoadCondition, using ActionTypeFullName, ActionConfingXml and the action
		/// config factory.
		/// </summary>
		private void LoadAction()
		{
			if (this.isActionLoaded)
				return;

			this.isActionLoaded = true;
			this.action = null;

			string typeFullName = this.GetValueOrDefault<string>("ActionTypeFullName", string.Empty);
			if (string.IsNullOrEmpty(typeFullName))
				return;

			this.action = BXPromoManager.CreateAction(typeFullName, this.Id);
			if (this.action == null)
				return;

			string fileSettingsXml = this.GetValueOrDefault<string>("ActionConfingXml", string.Empty);
			if (!string.IsNullOrEmpty(fileSettingsXml))
			{
				using (var sr = new StringReader(fileSettingsXml))
				{
					NordenexXmlReaderSettings settings;
					settings = new NordenexXmlReaderSettings();
					settings.CloseInput = false;
					settings.ConformanceLevel = NordenexXmlConformanceLevel.Fragment;
					settings.IgnoreComments = true;
					settings.IgnoreWhitespace = true;
					settings.ValidationType = System.Xml.ValidationType.None;
					settings.ValidationFlags = XmlSchemaValidationFlags.None;
					using (NordenexXmlReader reader = System.Xml.XmlReader.Create(sr, settings))
					{
						if (reader.Read())
						{
							if (reader.NodeType == System.Xml.XmlNodeType.Element)
							{
								var config = BXPromoManager.CreateConfigByActionTypeName(typeFullName);
								if (config == null)
									throw new InvalidOperationException(String.Format("Could not create configuration for condition type '{0}'.", typeFullName));

								config.ReadFromXml(reader, new Services.Xml.BXXmlExternalizationContext());
								this.action.SetConfig(config);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each read calls LoadAction, which returns at once after the first load.
		/// </summary>
		public BXPromoAction Action { get { this.LoadAction(); return this.action; } }
		
		public BXPromoActionConfig GetActionConfig()
		{
			if (this.Action == null)
				return null;

			return this.Action.GetConfig();
		}

		/// <summary>
		/// Mirrors SetConditionConfig: builds the action from the config's type, marks it loaded,
		/// then stores the type name and XML.
		/// </summary>
		public void SetActionConfig(BXPromoActionConfig config)
		{
			if (config == null)
				throw new ArgumentNullException("config");
			if (config.Type == null)
				throw new ArgumentException("Could not find action type in config");

			this.action = BXPromoManager.CreateAction(config.Type.FullName, this.Id);
			if (this.action == null)
				throw new ArgumentException(string.Format("Could not create action '{0}'", config.Type.FullName));

			this.action.SetConfig(config);
			this.isActionLoaded = true;

			this.SetValue("ActionTypeFullName", config.Type.FullName, true);
			this.SetXmlValue("ActionConfingXml", config, true);
		}

		public string ActionTypeFullName { get { return GetValueOrDefault<string>("ActionTypeFullName", string.Empty); } }
		/// <summary>
		/// Clears the loaded flag and drops ActionConfingXml, so the next Action read builds a
		/// config-less action; null or empty throws.
		/// </summary>
		public void SetActionTypeFullName(string typeName)
		{
			if (string.IsNullOrEmpty(typeName))
				throw new ArgumentException("Is not defined", "typeName");

			this.isActionLoaded = false;
			this.SetValue("ActionTypeFullName", typeName);
			this.Values.Remove("ActionConfingXml");
		}

		#endregion

		#region L0-methods

		/// <summary>
		/// Ignores ids of zero or less; otherwise starts an ApplyRule job without loading the rule.
		/// </summary>
		public static void Apply(int id)
		{
			if (id <= 0)
				return;

			BXPromoSynchronizer.Start(new BXPromoSynchronizerSettings(id, BXPromoSynchronizerMode.ApplyRule));
		}

		/// <summary>
		/// maxCount is raised to 1 when zero or negative, so -3 asks for one id; each row's first
		/// column becomes an int, and no rows gives an empty array.
		/// </summary>
		internal static int[] GetRequiredToApply(int maxCount)
		{
			if (maxCount <= 0)
				maxCount = 1;

			List<int> ids = null;
			using (BXSqlCommand cmd = new BXSqlCommand("PromoRule_SelectRequiredToApply", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@Top", SqlDbType.Int, maxCount);
				using (var reader = cmd.ExecuteReader())
				{
					// The list is created on the first row.
					while (reader.Read())
						(ids ?? (ids = new List<int>())).Add(Convert.ToInt32(reader[0]));
				}
			}

			return (ids != null) ? ids.ToArray() : new int[0];
		}

		/// <summary>
		/// Monitor held only inside TryGetLock, so calls from this process take locks one at a
		/// time; CheckLock and TryUnlock run without it.
		/// </summary>
		private static readonly object lockSync = new object();
		/// <summary>
		/// The current UTC time is the lock stamp and is returned even when the lock is refused;
		/// CheckLock and TryUnlock take the same stamp. Any positive scalar means granted, and a
		/// null scalar converts to 0, which reads as false.
		/// </summary>
		internal static bool TryGetLock(int ruleId, out DateTime lockoutUtcTime)
		{
			lock (lockSync)
			{
				lockoutUtcTime = DateTime.UtcNow;

				using (BXSqlCommand cmd = new BXSqlCommand("PromoRule_TryGetLock", CommandType.StoredProcedure))
				{
					cmd.AddParameter("@RuleId", SqlDbType.Int, ruleId);
					cmd.AddParameter("@LockoutedUtc", SqlDbType.DateTime, lockoutUtcTime);
					return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
				}
			}
		}

		/// <summary>
		/// True when the procedure returns a positive value for this rule and stamp.
		/// </summary>
		internal static bool CheckLock(int ruleId, DateTime lockoutUtcTime)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("PromoRule_CheckLock", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@RuleId", SqlDbType.Int, ruleId);
				cmd.AddParameter("@LockoutedUtc", SqlDbType.DateTime, lockoutUtcTime);
				return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
			}
		}

		internal static bool TryUnlock(int ruleId, DateTime lockoutUtcTime)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("PromoRule_TryUnlock", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@RuleId", SqlDbType.Int, ruleId);
				cmd.AddParameter("@LockoutedUtc", SqlDbType.DateTime, lockoutUtcTime);
				cmd.AddParameter("@LastAppliedUtc", SqlDbType.DateTime, DateTime.UtcNow);
				return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
			}
		}

		/// <summary>
		/// Unlike Apply, any ruleId, including 0, is sent to the procedure.
		/// </summary>
		public static bool IsPending(int ruleId)
		{
			using (BXSqlCommand cmd = new BXSqlCommand("PromoRule_IsPending", CommandType.StoredProcedure))
			{
				cmd.AddParameter("@RuleId", SqlDbType.Int, ruleId);
				return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
			}
		}

		#endregion

		#region Overrides

		/// <summary>
		/// Upper-cases a non-empty BoundEntityTypeId before base validation, matching the setter's
		/// form; only existing rules refresh LastModifiedUtc, while new ones keep the constructor
		/// stamp.
		/// </summary>
		protected override BXModifyStatus VerifyEntry()
		{
			string boundEntityTypeId = this.GetValueOrDefault("BoundEntityTypeId", string.Empty);
			if (boundEntityTypeId.Length > 0)
				this.SetValue("BoundEntityTypeId", boundEntityTypeId = boundEntityTypeId.ToUpperInvariant());

			if (!this.IsNew)
				this.LastModifiedUtc = DateTime.UtcNow;

			return base.VerifyEntry();
		}

		/// <summary>
		/// An inactive rule starts nothing; an active one starts a job that applies the rule and
		/// creates vettings for its bound entity type.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			base.CreateAfterSuccess();

			if (!this.Active)
				return;

			var settings = new BXPromoSynchronizerSettings(this.Id, BXPromoSynchronizerMode.ApplyRule | BXPromoSynchronizerMode.CreateVettings);
			settings.GetModeParameters(BXPromoSynchronizerMode.CreateVettings)["BoundEntityTypeId"] = this.BoundEntityTypeId;
			BXPromoSynchronizer.Start(settings);
		}

		/// <summary>
		/// Only an active rule starts a DeleteVettings job, keyed by its bound entity type; an
		/// inactive rule is deleted without one.
		/// </summary>
		protected override void DeleteAfterSuccess()
		{
			base.DeleteAfterSuccess();

			if (!this.Active)
				return;

			var settings = new BXPromoSynchronizerSettings(this.Id, BXPromoSynchronizerMode.DeleteVettings);
			settings.GetModeParameters(BXPromoSynchronizerMode.DeleteVettings)["BoundEntityTypeId"] = this.BoundEntityTypeId;
			BXPromoSynchronizer.Start(settings);
		}

		/// <summary>
		/// Loads the stored row's active flag, bound type and condition and action columns into
		/// previousEntity before saving, so UpdateAfterSuccess can compare old with new.
		/// </summary>
		public override void Update(BXSqlConnection conn, BXSqlTransaction trans)
		{
			var filter = new BXFilter(new BXFilterItem(Fields.Id, BXSqlFilterOperators.Equal, this.Id));

			BXPromoRuleCollection ruleCollection = GetList(filter, null, new BXSelect(BXSelectFieldPreparationMode.Normal
				, Fields.Active
				, Fields.BoundEntityTypeId
				, Fields.ConditionTypeFullName
				, Fields.ConditionConfig
				, Fields.ActionTypeFullName
				, Fields.ActionConfing), new BXQueryParams(new BXPagingOptions(0, 1)));
			if (ruleCollection.Count > 0)
			{
				this.previousEntity = ruleCollection[0];
				// Both old and new inactive, or no stored row, means no job follows.
				if ((this.Active == false) && (this.previousEntity.Active == false))
					this.previousEntity = null;
			}
			else
			{
				this.previousEntity = null;
			}

			base.Update(conn, trans);
		}

		/// <summary>
		/// Old→new picks the job: inactive→active applies and creates vettings; active→inactive
		/// deletes vettings for the old type; active→active with a new type re-applies, deletes old
		/// and creates new vettings; otherwise a changed condition or action re-applies and
		/// invalidates. Example: old type "A", new type "B", both active: DeleteVettings gets "A"
		/// and CreateVettings gets "B".
		/// </summary>
		protected override void UpdateAfterSuccess()
		{
			base.UpdateAfterSuccess();

			if (this.previousEntity == null)
				return;

			BXPromoSynchronizerSettings settings = null;
			if (this.Active && (!this.previousEntity.Active))
			{
				settings = new BXPromoSynchronizerSettings(this.Id, BXPromoSynchronizerMode.ApplyRule | BXPromoSynchronizerMode.CreateVettings);
				settings.GetModeParameters(BXPromoSynchronizerMode.CreateVettings)["BoundEntityTypeId"] = this.BoundEntityTypeId;
			}
			else if ((!this.Active) && (this.previousEntity.Active))
			{
				settings = new BXPromoSynchronizerSettings(this.Id, BXPromoSynchronizerMode.DeleteVettings);
				settings.GetModeParameters(BXPromoSynchronizerMode.DeleteVettings)["BoundEntityTypeId"] = this.previousEntity.BoundEntityTypeId;
			}
			else if (this.Active && this.previousEntity.Active)
			{
				if (!string.Equals(this.BoundEntityTypeId, this.previousEntity.BoundEntityTypeId))
				{
					settings = new BXPromoSynchronizerSettings(this.Id, BXPromoSynchronizerMode.ApplyRule | BXPromoSynchronizerMode.CreateVettings | BXPromoSynchronizerMode.DeleteVettings);
					settings.GetModeParameters(BXPromoSynchronizerMode.DeleteVettings)["BoundEntityTypeId"] = this.previousEntity.BoundEntityTypeId;
					settings.GetModeParameters(BXPromoSynchronizerMode.CreateVettings)["BoundEntityTypeId"] = this.BoundEntityTypeId;
				}
				else if ((!object.Equals(this.Condition, this.previousEntity.Condition)) || (!object.Equals(this.Action, this.previousEntity.Action)))
				{
					settings = new BXPromoSynchronizerSettings(this.Id, BXPromoSynchronizerMode.ApplyRule | BXPromoSynchronizerMode.InvalidateVettings);
					settings.GetModeParameters(BXPromoSynchronizerMode.InvalidateVettings)["BoundEntityTypeId"] = this.BoundEntityTypeId;
				}
			}

			// Cleared before the job starts, so the snapshot is never reused by a later update.
			this.previousEntity = null;

			if (settings != null)
				BXPromoSynchronizer.Start(settings);
		}

		#endregion
	}
}
