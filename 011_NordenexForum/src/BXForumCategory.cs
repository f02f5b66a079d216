/*
 * Maps one forum category row to an entity whose ID, Name, Sort and XmlId values are read and
 * written through GetValue/SetValue under the scheme's field keys. The nested Scheme registers the
 * table, its alias and its columns once, in its static constructor. Name and XmlId pass through
 * the text encoder when read but are stored as given when set. When a category is deleted, its
 * forums are kept and detached from it instead of being removed.
 */
using System.Data;

using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services;
using Nordenex.Services.Text;
using Nordenex.Services.Rating;

namespace Nordenex.Forum
{
	public class BXForumCategory : BXEntity<BXForumCategory, BXForumCategoryCollection, BXForumCategory.Scheme>
	{
		#region Constructors

		public BXForumCategory()
		{
		}

		public BXForumCategory(string categoryName)
		{
			Name = categoryName;
		}

		public BXForumCategory(string categoryName, BXTextEncoder textEncoder)
			: base(textEncoder)
		{
			Name = categoryName;
		}

		#endregion

		#region Module info

		public override string ModuleId
		{
			get { return BXForumModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "ForumCategory"; }
		}

		#endregion

		#region Properties

		public int Id
		{
			get { return GetValue<int>("ID"); }
			set { SetValue("ID", value); }
		}
		public string Name
		{
			// Reads return TextEncoder output, while writes store the raw string, so the stored
			// value and the value read back can differ.
			get { return TextEncoder.Encode(GetValue<string>("Name")); }
			set { SetValue("Name", value); }
		}
		public int Sort
		{
			get { return GetValue<int>("Sort"); }
			set { SetValue("Sort", value); }
		}
		public string XmlId
		{
			get { return TextEncoder.Encode(GetValue<string>("XmlId")); }
			set { SetValue("XmlId", value); }
		}

		#endregion

		#region Functions

		/// <summary>
		/// Runs as part of deleting the category. Each forum whose CategoryId matches this Id is
		/// set to CategoryId 0 and updated one at a time, so the forums survive the deletion.
		/// </summary>
		protected override void DeleteAdditionalEntities(BXSqlConnection conn, BXSqlTransaction trans)
		{
			BXForumCollection forums = BXForum.GetList(new BXFilter(new BXFilterItem(BXForum.Fields.CategoryId, BXSqlFilterOperators.Equal, Id)), null);
			foreach (BXForum forum in forums)
			{
				forum.CategoryId = 0;
				forum.Update();
			}
		}

		#endregion

		#region Scheme

		public new class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				// Registers the table name together with the alias "FC" used for this entity in
				// queries.
				SetTable("b_ForumCategory", "FC");

				AddField("ID", new BXTableField("ID", SqlDbType.Int, 0, false, true, true));
				AddField("Name", new BXTableField("Name", SqlDbType.NVarChar, 255, false));
				AddField("Sort", new BXTableField("Sort", SqlDbType.Int, false, 10));
				AddField("XmlId", new BXTableField("XmlId", SqlDbType.VarChar, 255, true));
			}

			/// <summary>
			/// Typed field handles that callers use to build filters and sort orders against this
			/// scheme.
			/// </summary>
			public BXSchemeFieldBase Id { get { return GetField("ID"); } }
			public BXSchemeFieldBase Name { get { return GetField("Name"); } }
			public BXSchemeFieldBase Sort { get { return GetField("Sort"); } }
			public BXSchemeFieldBase XmlId { get { return GetField("XmlId"); } }
		}

		#endregion
	}

	public class BXForumCategoryCollection : BXEntityCollection<BXForumCategory, BXForumCategoryCollection, BXForumCategory.Scheme>
	{
	}
}
