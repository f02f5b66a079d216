/*
 * Links the forum activity rating component to its browser-side configuration editor. It supplies
 * the component info, holds the configuration object, and names the script files and the
 * JavaScript constructor the client uses. Both Info and Config are created on first access.
 */
using Nordenex.Services.Rating;
using Nordenex.Security;

namespace Nordenex.Forum.Rating
{
	[BXBoundRatingComponentClass(typeof(BXForumActivityComponent))]
	public class BXForumActivityConfigEditor : BXRatingComponentConfigEditor
	{
		BXRatingComponentInfo info;
		BXForumActivityConfig config;

		public override BXRatingComponentInfo Info
		{
			get { return info ?? (info = BXRatingManager.GetRatingComponentInfo(typeof(BXForumActivityComponent).FullName)); }
		}

		public override BXRatingComponentConfig Config
		{
			get { return config ?? (config = new BXForumActivityConfig()); }
			// A value of any other config type is stored as null, so the next read produces a
			// fresh default config.
			set { config = value as BXForumActivityConfig; }
		}

		public override string GetClientSideConstructionScript()
		{
			return "{ construct: function(config, container) { return Nordenex.ForumActivityConfigEditor.create(config); } }";
		}

		public override string[] GetClientSideFilePaths()
		{
			return new string[] {
				"~/nordenex/js/Forum/RatingCompConfigEditorsMsg.js.aspx",
				"~/nordenex/js/Forum/RatingCompConfigEditors.js",
			};
		}
	}
}
