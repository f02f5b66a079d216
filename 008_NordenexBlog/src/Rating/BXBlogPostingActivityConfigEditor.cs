/*
 * Supplies the rating settings editor for the blog posting activity component. Its info is looked
 * up once by the component's full type name, and its config is created on demand. The client side
 * is built from two script files and a construction snippet that passes only the config on, not
 * the container.
 */
namespace Nordenex.Blog.Rating
{
	using Nordenex;
	using Nordenex.Services.Rating;

	public class BXBlogPostingActivityConfigEditor : BXRatingComponentConfigEditor
	{
		private BXRatingComponentInfo info;
		private BXBlogPostingActivityConfig config;

		public override BXRatingComponentInfo Info
		{
			get
			{
				if (this.info == null)
				{
					this.info = BXRatingManager.GetRatingComponentInfo(typeof(BXBlogPostingActivityComponent).FullName);
				}

				return this.info;
			}
		}

		public override BXRatingComponentConfig Config
		{
			get
			{
				if (this.config == null)
				{
					this.config = new BXBlogPostingActivityConfig();
				}

				return this.config;
			}
			set
			{
				// A config of any other type stores null here, so the next get returns a new
				// default config.
				this.config = value as BXBlogPostingActivityConfig;
			}
		}

		public override string GetClientSideConstructionScript()
		{
			return
                "{'construct':function(config,container){" +
                    "return Nordenex.BlogPostingActivityConfigEditor.create(config);}}";
		}

		public override string[] GetClientSideFilePaths()
		{
			return new string[] {
				"~/nordenex/js/Blog/RatingCompConfigEditorsMsg.js.aspx",
				"~/nordenex/js/Blog/RatingCompConfigEditors.js" };
		}
	}
}
