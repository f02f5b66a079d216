/*
 * Rating config editor for the blogging activity component. It looks up the component info by type
 * name and creates a default config, each only on first access. It also supplies the client script
 * and files that build the editor in the browser.
 */
using Nordenex.Services.Rating;

namespace Nordenex.Blog.Rating
{
	public class BXBloggingActivityConfigEditor : BXRatingComponentConfigEditor
	{
		private BXRatingComponentInfo info;		
		public override BXRatingComponentInfo Info
		{
			get
			{
				return info ?? (info = BXRatingManager.GetRatingComponentInfo(typeof(BXBloggingActivityComponent).FullName));
			}
		}

		private BXBloggingActivityConfig config;		
		public override BXRatingComponentConfig Config
		{
			get
			{
				return config ?? (config = new BXBloggingActivityConfig());
			}
			set
			{
				// A config of any other type is stored as null, so the next get returns a fresh
				// default.
				config = value as BXBloggingActivityConfig;
			}
		}

		public override string GetClientSideConstructionScript()
		{
			return "{'construct':function(config,container){return Nordenex.BloggingActivityConfigEditor.create(config);}}";
		}

		public override string[] GetClientSideFilePaths()
		{			
			return new string[] {
					"~/nordenex/js/Blog/RatingCompConfigEditorsMsg.js.aspx",
					"~/nordenex/js/Blog/RatingCompConfigEditors.js"
					};
		}
	}
}
