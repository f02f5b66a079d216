/*
 * Maps one row of the b_Language table onto an entity whose typed properties read and write named
 * values through the BXEntity base. The Id and Name getters pass stored strings through
 * TextEncoder, while every setter stores the raw value. Saving a language whose Default flag is
 * set runs two UPDATEs inside the save transaction, so this row ends up as the only one with
 * Default = 1. Successful create, update and delete each call BXLoc.RefreshLoc. GetCultureInfo
 * turns Culture into a cached CultureInfo and falls back to en-US.
 */
using System;
using System.Globalization;
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex
{
	public class BXLanguage : BXEntity<BXLanguage, BXLanguageCollection, BXLanguage.Scheme>
	{
		public override string ModuleId { get { return "main"; } }
		public override string EntityId { get { return "Language"; } }

		public string Id
		{
			// The value read back passes through TextEncoder, while the setter stores what it is
			// given, so a read after a set can differ from the assigned string.
			get { return TextEncoder.Encode(GetValue<string>("ID")); }
			set { this.SetValue("ID", value); }
		}
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { this.SetValue("Sort", value); }
		}
		public bool Default
		{
			get { return GetValue<bool>("Default"); }
			set { this.SetValue("Default", value); }
		}
		public bool Active
		{
			get { return GetValue<bool>("Active"); }
			set { this.SetValue("Active", value); }
		}
		public string Name
		{
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { this.SetValue("Name", value); }
		}
		public string Culture
		{
			get { return GetValue<string>("Culture"); }
			set { this.SetValue("Culture", value); }
		}

		/// <summary>
		/// Holds the last CultureInfo built by GetCultureInfo and is reused while its Name still
		/// matches Culture.
		/// </summary>
		private CultureInfo cultureInfo = null;
		public CultureInfo GetCultureInfo()
		{
			string currentCulture = this.Culture;
			// Names are compared ignoring case, so "de-de" reuses a cached "de-DE". If Culture is
			// null or names an unknown culture, the fallback en-US never matches Culture, so the
			// object is rebuilt on every call.
			if (cultureInfo == null || !String.Equals(cultureInfo.Name, currentCulture, StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					// A null Culture becomes en-US here. An unknown name throws ArgumentException,
					// and the catch below handles it.
					cultureInfo = new CultureInfo(currentCulture ?? "en-US");
				}
				catch (ArgumentException)
				{
					cultureInfo = new CultureInfo("en-US");
				}
			}
			return cultureInfo;
		}

		#region Constructors

		public BXLanguage()
			: base()
		{
		}
		/// <summary>
		/// Each constructor assigns through the property setters, so every value lands in the
		/// base's named value store exactly as a later assignment would.
		/// </summary>
		public BXLanguage(string languageId)
			: this()
		{
			this.Id = languageId;
		}
		public BXLanguage(string languageId, int sort, bool defaultLanguage, bool active, string name, string culture)
			: this()
		{
			this.Id = languageId;
			this.Sort = sort;
			this.Default = defaultLanguage;
			this.Active = active;
			this.Name = name;
			this.Culture = culture;
		}
		/// <summary>
		/// These overloads hand the given encoder to the base, and the base is what the Id and Name
		/// getters encode with.
		/// </summary>
		public BXLanguage(IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
		}
		public BXLanguage(string languageId, IBXTextEncoder textEncoder)
			: this(textEncoder)
		{
			this.Id = languageId;
		}
		public BXLanguage(string languageId, int sort, bool defaultLanguage, bool active, string name, string culture, IBXTextEncoder textEncoder)
			: this(textEncoder)
		{
			this.Id = languageId;
			this.Sort = sort;
			this.Default = defaultLanguage;
			this.Active = active;
			this.Name = name;
			this.Culture = culture;
		}

		/// <summary>
		/// Runs within the insert transaction. It first clears Default on every other row, then
		/// sets it on this row, so at most one default remains. When Default is false, no row is
		/// touched.
		/// </summary>
		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (Default)
			{
				BXSqlCommand commandUpdDef = conn.CreateCommand();
				commandUpdDef.Transaction = trans;
				commandUpdDef.CommandText = "UPDATE b_Language SET [Default] = 0 WHERE ID <> @ID";
				commandUpdDef.AddParameter("@ID", SqlDbType.VarChar, Id);
				commandUpdDef.ExecuteNonQuery();

				BXSqlCommand commandSetDef = conn.CreateCommand();
				commandSetDef.Transaction = trans;
				commandSetDef.CommandText = "UPDATE b_Language SET [Default] = 1 WHERE ID = @ID";
				commandSetDef.AddParameter("@ID", SqlDbType.VarChar, Id);
				commandSetDef.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Runs only after a successful create.
		/// </summary>
		protected override void CreateAfterSuccess()
		{
			BXLoc.RefreshLoc();
		}

		/// <summary>
		/// Same two-step default switch as on create, applied within the update transaction.
		/// </summary>
		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			if (Default)
			{
				BXSqlCommand commandUpdDef = conn.CreateCommand();
				commandUpdDef.Transaction = trans;
				commandUpdDef.CommandText = "UPDATE b_Language SET [Default] = 0 WHERE ID <> @ID";
				commandUpdDef.AddParameter("@ID", SqlDbType.VarChar, Id);
				commandUpdDef.ExecuteNonQuery();

				BXSqlCommand commandSetDef = conn.CreateCommand();
				commandSetDef.Transaction = trans;
				commandSetDef.CommandText = "UPDATE b_Language SET [Default] = 1 WHERE ID = @ID";
				commandSetDef.AddParameter("@ID", SqlDbType.VarChar, Id);
				commandSetDef.ExecuteNonQuery();
			}
		}
		protected override void UpdateAfterSuccess()
		{
			BXLoc.RefreshLoc();
		}

		protected override void DeleteAfterSuccess()
		{
			BXLoc.RefreshLoc();
		}

		protected override string CustomFieldsKey { get { return null; } }
		#endregion

		#region Scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Binds the entity to table b_Language with alias lng.
				SetTable("b_Language", "lng");

				// ID is a fixed-length Char(2) column.
				AddField("ID",      new BXTableField("ID", SqlDbType.Char, 2, false, true, false));
				AddField("Sort",    new BXTableField("Sort", SqlDbType.Int, false));
				// The column name is bracketed because DEFAULT is a reserved word in SQL Server.
				AddField("Default", new BXTableField("[Default]", SqlDbType.Bit, false));
				AddField("Active",  new BXTableField("Active", SqlDbType.Bit, false));
				AddField("Name",    new BXTableField("Name", SqlDbType.NVarChar, 50, false));
				AddField("Culture", new BXTableField("Culture", SqlDbType.VarChar, 50, false));
			}

			/// <summary>
			/// These accessors expose the registered fields by the same keys used in AddField.
			/// </summary>
			public BXSchemeFieldBase ID			{ get { return GetField("ID"); } }
			public BXSchemeFieldBase Sort		{ get { return GetField("Sort"); } }
			public BXSchemeFieldBase Default	{ get { return GetField("Default"); } }
			public BXSchemeFieldBase Active		{ get { return GetField("Active"); } }
			public BXSchemeFieldBase Name		{ get { return GetField("Name"); } }
			public BXSchemeFieldBase Culture	{ get { return GetField("Culture"); } }
		}
		#endregion
	}
}
