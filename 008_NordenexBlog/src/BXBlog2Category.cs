/*
 * Maps rows of the b_BlogInCategory table, each linking one blog id to one category id, to entity
 * objects and to a collection of them. Each property reads and writes its value through the base
 * GetValue/SetValue by a string key, and those keys must match the field names registered in the
 * static constructor of the nested Scheme. Scheme also declares a Category field that joins
 * CategoryId to BXBlogCategory's ID, so queries can reach category columns through this link.
 */
using System.Data;
using Nordenex;
using Nordenex.Blog;
using Nordenex.DataLayer;
using Nordenex.Security;
using Nordenex.Services.Text;

namespace Nordenex.Blog
{
	/// <summary>
	/// Represents a Blog2Category.
	/// </summary>
	/// <seealso cref="BXBlog2CategoryCollection"/>
	public class BXBlog2Category : BXLinkedEntity<BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme>
	{
		#region Constructors

		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		public BXBlog2Category()
		{
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		public BXBlog2Category(int categoryId)
		{
			// Only CategoryId is assigned here, so BlogId keeps whatever value the base entity
			// returns for a field that was never set.
			this.CategoryId = categoryId;
		}


		/// <summary>
		/// Конструктор.
		/// </summary>
		public BXBlog2Category(int blogId, int categoryId)
		{
			this.BlogId = blogId;
			this.CategoryId = categoryId;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets BlogId.
		/// </summary>
		public int BlogId
		{
			get { return base.GetValue<int>("BlogId"); }
			// The setter is protected, so outside code can set the blog only through the
			// two-argument constructor, while CategoryId stays publicly settable.
			protected set { base.SetValue("BlogId", value); }
		}

		/// <summary>
		/// Gets CategoryId.
		/// </summary>
		public int CategoryId
		{
			get { return base.GetValue<int>("CategoryId"); }
			// The key "CategoryId" must match the name passed to AddField in Scheme, or the value
			// is stored under a field the table mapping does not know.
			set { base.SetValue("CategoryId", value); }
		}

		#endregion

		#region Basic implementation

		public override string ModuleId
		{
			get { return BXBlogModuleConfiguration.Id; }
		}

		public override string EntityId
		{
			get { return "BXBlog2Category"; }
		}

		#endregion

		#region Scheme

		public class Scheme : BXScheme<Scheme>
		{
			static Scheme()
			{
				SetTable("b_BlogInCategory", "BlogInCategory");

				AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, false));

				AddField("CategoryId", new BXTableField("CategoryId", SqlDbType.Int, false));

				// The join name "BlogInCategory_Category" links this row's CategoryId to the ID
				// field of BXBlogCategory.
				AddField(
					"Category",
					new BXSchemeField(
						"Category",
						typeof (BXBlogCategory),
						new BXSchemeFieldBase.BXAssignField(SelectField("CategoryId"), "ID", "BlogInCategory_Category", true)
						)
					);
			}

			public BXSchemeFieldBase CategoryId
			{
				get { return GetField("CategoryId"); }
			}

			public BXSchemeFieldBase BlogId
			{
				get { return GetField("BlogId"); }
			}

			public BXBlogCategory.Scheme Category
			{
				// The cast holds because the static constructor registers "Category" as a
				// BXSchemeField whose type is BXBlogCategory.
				get { return (BXBlogCategory.Scheme) ((BXSchemeField) GetField("Category")).Scheme; }
			}
		}

		#endregion
	}

	/// <summary>
	/// Represents a Blog2Category list.
	/// </summary>
	/// <seealso cref="BXBlog2Category"/>
	public class BXBlog2CategoryCollection : BXEntityCollection<BXBlog2Category, BXBlog2CategoryCollection, BXBlog2Category.Scheme>
	{
		#region Constructors

		/// <summary>
		/// Конструктор по умолчанию.
		/// </summary>
		public BXBlog2CategoryCollection()
		{
		}

		#endregion
	}
}
