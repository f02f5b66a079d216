/*
 * Holds one payment system's settings for a customer type in b_SalePaymentSystemConfig. The
 * controller's settings are kept as XML in one column. ControllerSettings builds the settings
 * object on first use from the controller registered for ControllerTypeId and fills it from that
 * XML. VerifyEntry serializes the object back before the base check runs. Changing PaymentSystemId
 * or ControllerTypeId drops the state that was derived from the old value.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

using Nordenex.DataLayer;

namespace Nordenex.Sale
{
	/// <summary>
	/// Settings of one payment system for one customer type: its name, the payment controller
	/// that serves it and that controller's settings, stored as XML.
	/// </summary>
	public class BXSalePaymentSystemConfig : BXEntity<BXSalePaymentSystemConfig, BXSalePaymentSystemConfigCollection, BXSalePaymentSystemConfig.Scheme>
	{
		#region Constructors
		public BXSalePaymentSystemConfig() : base() { }
		#endregion

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.ConstantId; }
		}

		public override string EntityId
		{
			get { return "SalePaymentSystemConfig"; }
		}

		#region Properties
		public int PaymentSystemId
		{
			get { return GetValueOrDefault<int>("PaymentSystemId", 0); }
			set
			{
				SetValue("PaymentSystemId", value);
				// Removes the value kept under "PaymentSystem", the name the PaymentSystem getter
				// passes to GetJoinedEntity, so a payment system joined for the old id is not
				// returned.
				values.Remove("PaymentSystem");
			}
		}

		public string Name
		{
			// Returns the stored text encoded by TextEncoder, while the setter stores the value as
			// given.
			get { return TextEncoder.Encode(GetValueOrDefault<string>("Name", string.Empty)); }
			set { SetValue("Name", value); }
		}

		public BXSalePaymentSystem PaymentSystem
		{
			get { return GetJoinedEntity<BXSalePaymentSystem, BXSalePaymentSystemCollection, BXSalePaymentSystem.Scheme>("PaymentSystem", "PaymentSystem", "PaymentSystemId"); }
		}

		/// <summary>
		/// Type id of the payment controller, see <see cref="BXSalePaymentControllerInfo.ControllerTypeId"/>.
		/// </summary>
		public string ControllerTypeId
		{
			get { return GetValueOrDefault<string>("ControllerTypeId", string.Empty); }
			set
			{
				SetValue("ControllerTypeId", value);
				// The next ControllerSettings read then creates settings from the new controller
				// type; the stored XML stays as it is until VerifyEntry rewrites it.
				this.controllerSettings = null;
			}
		}

		/// <summary>
		/// The registered controller of <see cref="ControllerTypeId"/>; null when none is registered.
		/// </summary>
		public BXSalePaymentControllerInfo ControllerInfo
		{
			get { return BXSalePaymentManager.GetControllerInfo(ControllerTypeId); }
		}

		private BXSalePaymentControllerSettings controllerSettings;
		/// <summary>
		/// Created by the controller and read from the stored XML on first access; VerifyEntry
		/// writes it back.
		/// </summary>
		public BXSalePaymentControllerSettings ControllerSettings
		{
			get
			{
				if (this.controllerSettings != null)
					return this.controllerSettings;

				BXSalePaymentControllerInfo info = ControllerInfo;
				// With no controller registered for the type id, a plain
				// BXSalePaymentControllerSettings is used instead.
				this.controllerSettings = info != null ? info.CreateControllerSettings() : new BXSalePaymentControllerSettings();

				string xml = GetValueOrDefault<string>("ControllerSettingsXml", string.Empty);
				// An empty or missing column leaves the new object's defaults in place.
				if (!string.IsNullOrEmpty(xml))
				{
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.ConformanceLevel = ConformanceLevel.Fragment;
					using (StringReader sr = new StringReader(xml))
					using (XmlReader reader = XmlReader.Create(sr, settings))
					{
						// Positions the reader on the first content node so that ReadXml starts at
						// the settings element.
						reader.MoveToContent();
						this.controllerSettings.ReadXml(reader);
					}
				}
				return this.controllerSettings;
			}
		}
		#endregion

		/// <summary>
		/// Removes the configs of the payment system inside the caller's transaction.
		/// </summary>
		public static void DeleteByPaymentSystemId(int paymentSystemId, BXSqlConnection con, BXSqlTransaction tran)
		{
			// Deletes every config of the payment system, whatever its customer type, on the
			// caller's connection.
			Delete(new BXFilter(new BXFilterItem(Fields.PaymentSystemId, BXSqlFilterOperators.Equal, paymentSystemId)), con, tran);
		}

		protected override BXModifyStatus VerifyEntry()
		{
			// Settings that were never loaded are not rewritten, so the stored XML is kept
			// unchanged.
			if (this.controllerSettings != null)
			{
				StringBuilder sb = new StringBuilder();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				settings.OmitXmlDeclaration = true;
				using (StringWriter sw = new StringWriter(sb))
				using (XmlWriter writer = XmlWriter.Create(sw, settings))
					this.controllerSettings.WriteXml(writer);
				// This runs after the writer has been disposed, which flushes its buffered output
				// into the builder; reading sb earlier could give incomplete XML.
				SetValue("ControllerSettingsXml", sb.ToString());
			}
			return base.VerifyEntry();
		}

		#region Scheme
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SalePaymentSystemConfig", "SalePaySysCfg");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("PaymentSystemId", new BXTableField("PaymentSystemId", SqlDbType.Int, false));
				AddField("CustomerTypeId", new BXTableField("CustomerTypeId", SqlDbType.Int, false));
				// Name and ControllerTypeId are non-null with an empty-string default, which
				// matches their getters; only the settings XML may be null.
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 1024, false, string.Empty));
				AddField("ControllerTypeId", new BXTableField("ControllerTypeId", SqlDbType.VarChar, 256, false, string.Empty));
				AddField("ControllerSettingsXml", new BXTableField("ControllerSettingsXml", SqlDbType.Xml, true));

				// Join behind PaymentSystem: PaymentSystemId is matched against the payment
				// system's ID column under the alias PS.
				AddField("PaymentSystem", new BXSchemeField("PaymentSystem", typeof(BXSalePaymentSystem), new BXSchemeFieldBase.BXAssignField(SelectField("PaymentSystemId"), "ID", "PS", false)));
			}

			public BXSchemeFieldBase Id { get { return GetField("Id"); } }
			public BXSchemeFieldBase PaymentSystemId { get { return GetField("PaymentSystemId"); } }
			public BXSchemeFieldBase CustomerTypeId { get { return GetField("CustomerTypeId"); } }
			public BXSalePaymentSystem.Scheme PaymentSystem { get { return (BXSalePaymentSystem.Scheme)((BXSchemeField)GetField("PaymentSystem")).Scheme; } }
		}
		#endregion
	}
}
