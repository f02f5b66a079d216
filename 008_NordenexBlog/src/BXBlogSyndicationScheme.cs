/*
 * Maps the syndication entity to table b_BlogSyndication under alias BlogSyn. It registers one
 * column per stored property, plus a Blog field joined from BlogId to the blog's ID. The static
 * constructor does these registrations once. The accessors below then hand out the registered
 * fields by name for filters and joins.
 */
using System.Data;
using Nordenex.DataLayer;

namespace Nordenex.Blog
{
	public partial class BXBlogSyndication
	{
        /// <summary>
        /// Scheme class for the <see cref="BXBlogSyndication"/>.
        /// </summary>
		public class Scheme: BXScheme<Scheme>
		{
			#region Fields

	        static Scheme()
	        {
	            SetTable("b_BlogSyndication", "BlogSyn");

	            // BlogId is an int column with its flags given by position. It is the value Find
	            // filters on and the source of the Blog join.
	            AddField("BlogId", new BXTableField("BlogId", SqlDbType.Int, 0, false, true, false));
                AddField("Enabled", new BXTableField("Enabled", SqlDbType.Bit, false));
                // FeedUrl is stored in a variable-length column of up to 2083 characters, so longer
                // addresses do not fit.
                AddField("FeedUrl", new BXTableField("FeedUrl", SqlDbType.NVarChar, 2083, false));
                AddField("Updateable", new BXTableField("Updateable", SqlDbType.Bit, false, true));
                AddField("RedirectToComments", new BXTableField("RedirectToComments", SqlDbType.Bit, false, true));
	            
                // Blog is not a column. It links this row's BlogId to the blog scheme's ID under
                // alias SB, which lets the entity read the joined blog.
                AddField("Blog", new BXSchemeField("Blog", typeof(BXBlog),
                    new BXSchemeFieldBase.BXAssignField(SelectField("BlogId"), "ID", "SB", false)));
	         }

	        internal BXSchemeFieldBase BlogId
	        {
	            get { return this.GetField("BlogId"); }
	        }

	        public BXBlog.Scheme Blog
	        {
	            get
	            {
	                // The cast depends on Blog having been registered in the static constructor as
	                // a BXSchemeField over BXBlog.
	                return (BXBlog.Scheme)((BXSchemeField)GetField("Blog")).Scheme;
	            }
	        }

	        public BXSchemeFieldBase Enabled
	        {
	            get { return this.GetField("Enabled"); }
	        }

	        public BXSchemeFieldBase Updateable
	        {
	            get { return this.GetField("Updateable"); }
	        }

	        public BXSchemeFieldBase RedirectToComments
	        {
	            get { return this.GetField("RedirectToComments"); }
	        }

	        public BXSchemeFieldBase FeedUrl
	        {
	            get { return this.GetField("FeedUrl"); }
	        }

		    #endregion
		}
	}
}
