using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

using Nordenex;
using Nordenex.DataLayer;
using Nordenex.Services;

namespace Nordenex.Sale
{
	/// <summary>
	/// Order status from the table b_SaleOrderStatus; its names and descriptions per language are
	/// kept as XML in one column.
	/// </summary>
	public class BXSaleOrderStatus : BXEntity<BXSaleOrderStatus, BXSaleOrderStatusCollection, BXSaleOrderStatus.Scheme>
	{
		#region Constructors
		public BXSaleOrderStatus() : base() { }
		#endregion

		public override string ModuleId
		{
			get { return BXSaleModuleConfiguration.ConstantId; }
		}

		public override string EntityId
		{
			get { return BXSaleModuleConfiguration.SaleOrderStatusId; }
		}

		#region Properties
		/// <summary>
		/// External code; the initial status carries the code "Accepted".
		/// </summary>
		public string XmlId
		{
			get { return GetValue<string>("XmlId"); }
			set { SetValue("XmlId", value); }
		}

		/// <summary>
		/// An order in a final status is closed: the import no longer changes its items.
		/// </summary>
		public bool IsFinal
		{
			get { return GetValueOrDefault<bool>("IsFinal", false); }
			set { SetValue("IsFinal", value); }
		}

		private Dictionary<string, BXSaleOrderStatusLocalizationInfo> localizationInfo;
		/// <summary>
		/// Name and description per language id. Read once from the stored XML; VerifyEntry writes
		/// it back.
		/// </summary>
		public Dictionary<string, BXSaleOrderStatusLocalizationInfo> LocalizationInfo
		{
			get
			{
				if (this.localizationInfo != null)
					return this.localizationInfo;

				this.localizationInfo = new Dictionary<string, BXSaleOrderStatusLocalizationInfo>(StringComparer.OrdinalIgnoreCase);
				string xml = GetValueOrDefault<string>("LocalizationXml", string.Empty);
				if (string.IsNullOrEmpty(xml))
					return this.localizationInfo;

				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				settings.IgnoreWhitespace = true;
				settings.IgnoreComments = true;
				using (StringReader sr = new StringReader(xml))
				using (XmlReader reader = XmlReader.Create(sr, settings))
				{
					while (reader.Read())
					{
						if (reader.NodeType != XmlNodeType.Element || reader.Name != "loc")
							continue;
						string lang = reader.GetAttribute("lang");
						if (string.IsNullOrEmpty(lang))
							continue;
						this.localizationInfo[lang] = new BXSaleOrderStatusLocalizationInfo(reader.GetAttribute("name"), reader.GetAttribute("description"));
					}
				}
				return this.localizationInfo;
			}
		}

		/// <summary>
		/// Name in the current language; an empty string when the status has none.
		/// </summary>
		public string LocalizedName
		{
			get
			{
				BXSaleOrderStatusLocalizationInfo info;
				return LocalizationInfo.TryGetValue(BXLoc.CurrentLocale, out info) ? info.Name : string.Empty;
			}
		}
		#endregion

		protected override BXModifyStatus VerifyEntry()
		{
			if (this.localizationInfo != null)
			{
				StringBuilder sb = new StringBuilder();
				XmlWriterSettings settings = new XmlWriterSettings();
				settings.ConformanceLevel = ConformanceLevel.Fragment;
				settings.OmitXmlDeclaration = true;
				using (StringWriter sw = new StringWriter(sb))
				using (XmlWriter writer = XmlWriter.Create(sw, settings))
				{
					foreach (KeyValuePair<string, BXSaleOrderStatusLocalizationInfo> pair in this.localizationInfo)
					{
						writer.WriteStartElement("loc");
						writer.WriteAttributeString("lang", pair.Key);
						writer.WriteAttributeString("name", pair.Value.Name);
						writer.WriteAttributeString("description", pair.Value.Description);
						writer.WriteEndElement();
					}
				}
				SetValue("LocalizationXml", sb.ToString());
			}
			return base.VerifyEntry();
		}

		#region Scheme
		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_SaleOrderStatus", "SaleOrderStatus");

				AddField("Id", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.NVarChar, 256, true));
				AddField("IsFinal", new BXTableField("IsFinal", SqlDbType.Bit, false, false));
				AddField("LocalizationXml", new BXTableField("LocalizationXml", SqlDbType.Xml, true));
			}

			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
			public BXSchemeFieldBase IsFinal { get { return GetField("IsFinal"); } }
		}
		#endregion
	}
}
