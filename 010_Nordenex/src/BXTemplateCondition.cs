/*
 * Maps rows of the b_Template_Condition table to objects whose properties read and write named
 * field values through the base entity's GetValue and SetValue. The nested Scheme registers every
 * column once in its static constructor, plus a calculated ConditionPresense field whose only
 * supplied behaviour is an ORDER BY expression. After a row is created, updated or deleted, the
 * matching hook drops one application cache entry so that a list cached before the change is not
 * served again.
 */
using System.Data;
using Nordenex.DataLayer;
using Nordenex.Services;
using Nordenex.Services.Text;

namespace Nordenex
{
	public class BXTemplateCondition : BXEntity<BXTemplateCondition, BXTemplateConditionCollection, BXTemplateCondition.Scheme>
	{
		public override string ModuleId
		{
			get
			{
				return "main";
			}
		}

		public override string EntityId
		{
			get
			{
				return "TemplateCondition";
			}
		}

		#region Fields
		/// <summary>
		/// Gets / sets value of field ID
		/// </summary>
		public int Id
		{
			get { return this.GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}

		/// <summary>
		/// Gets / sets value of field SiteId
		/// </summary>
		public string SiteId
		{
			// The string getters return the stored value passed through TextEncoder.Encode, while
			// the setters store the value as given, so a read after a write returns the encoded
			// form; the same holds for Condition and Template.
			get { return TextEncoder.Encode(this.GetValue<string>("SiteId")); }
			set { SetValue("SiteId", value); }
		}

		/// <summary>
		/// Gets / sets value of field Condition
		/// </summary>
		public string Condition
		{
			get { return TextEncoder.Encode(this.GetValue<string>("Condition")); }
			set { SetValue("Condition", value); }
		}

		/// <summary>
		/// Gets / sets value of field ConditionType
		/// </summary>
		public int ConditionType
		{
			get { return this.GetValue<int>("ConditionType"); }
			set { SetValue("ConditionType", value); }
		}

		/// <summary>
		/// Gets / sets value of field Sort
		/// </summary>
		public int Sort
		{
			get { return this.GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}

		/// <summary>
		/// Gets / sets value of field Template
		/// </summary>
		public string Template
		{
			get { return TextEncoder.Encode(this.GetValue<string>("Template")); }
			set { SetValue("Template", value); }
		}
		#endregion

		public BXTemplateCondition()
			: base()
		{
		}

		public BXTemplateCondition(IBXTextEncoder textEncoder)
			: base (textEncoder)
		{
		}

		/// <summary>
		/// Passes null as the text encoder, so the six-argument overload does all of the work.
		/// </summary>
		public BXTemplateCondition(string siteId, string condition, int conditionType, int sort, string template)
			: this(siteId, condition, conditionType, sort, template, null)
		{
		}

		/// <summary>
		/// The encoder goes to the base constructor before the property setters run, so the setters
		/// already see it.
		/// </summary>
		public BXTemplateCondition(string siteId, string condition, int conditionType, int sort, string template, IBXTextEncoder textEncoder)
			: base(textEncoder)
		{
			this.SiteId = siteId;
			this.Condition = condition;
			this.ConditionType = conditionType;
			this.Sort = sort;
			this.Template = template;
		}

		protected override void CreateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			// Removes the application memory-cache entry under this key after an insert; the
			// update and delete hooks below remove the same key, so every change to a row clears
			// it.
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		protected override void UpdateAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXCacheManager.MemoryCache.Application.Remove("BXSite.GetTemplate.Templates");
		}

		protected override string CustomFieldsKey
		{
			get
			{
				return null;
			}
		}

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// The second argument is the table alias used in generated SQL.
				SetTable("b_Template_Condition", "tc");
				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("SiteId", new BXTableField("SiteId", SqlDbType.VarChar, 50, false));
				// The column name is bracket-quoted in SQL, while the field stays registered under
				// the plain key "Condition" that the property and the scheme accessor use.
				AddField("Condition", new BXTableField("[Condition]", SqlDbType.NVarChar, 255, false));
				AddField("ConditionType", new BXTableField("ConditionType", SqlDbType.Int, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 50));
				AddField("Template", new BXTableField("Template", SqlDbType.NVarChar, 255, false));
				AddField("ConditionPresense", new BXCalculatedField<Scheme>(
					"ConditionPresense",
					null,
					null,
					new BXCalculatedFieldOrderBy<Scheme>(
						(BXCalculatedField<Scheme> field, BXOrderByDirection direction) =>
						{
							BXCalculatedFieldOrderByResult result = new BXCalculatedFieldOrderByResult();
							// Builds a sort key from the length of the Condition column. For
							// example, an empty condition gives CASE LEN('') WHEN 0 THEN 1 → 1 and
							// "x" gives 0, so ascending order puts rows with a condition before
							// rows without one, and Desc reverses that by appending " DESC".
							result.OrderString = "CASE LEN(" + field.Scheme.Condition.QueryName + ") WHEN 0 THEN 1 ELSE 0 END" + (direction == BXOrderByDirection.Desc ? " DESC" : null);
							return result;
						}
					),
					null
				));
			}

			/// <summary>
			/// Each accessor fetches its field by the same key string passed to AddField above, so
			/// a renamed key must change in both places.
			/// </summary>
			public BXSchemeFieldBase ID
			{
				get { return GetField("ID"); }
			}

			public BXSchemeFieldBase SiteId
			{
				get { return GetField("SiteId"); }
			}

			public BXSchemeFieldBase Condition
			{
				get { return GetField("Condition"); }
			}

			public BXSchemeFieldBase ConditionType
			{
				get { return GetField("ConditionType"); }
			}

			public BXSchemeFieldBase Sort
			{
				get { return GetField("Sort"); }
			}

			public BXSchemeFieldBase Template
			{
				get { return GetField("Template"); }
			}

			public BXSchemeFieldBase ConditionPresense
			{
				get { return GetField("ConditionPresense"); }
			}

			public Scheme()
			{
			}
		}
	}
}
