/*
 * Editor for the configuration of BXRatingPromoCondition: it resolves the condition's type info
 * and its config lazily, and gives the client-side script and files that build the editor in the
 * browser.
 */
using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	public class BXRatingPromoConditionConfigEditor : BXPromoConditionConfigEditor
	{
		#region private fields
		private BXNestedTypeInfo info;
		private BXRatingPromoConditionConfig config;
		#endregion

		#region public properties
		/// <summary>
		/// Looked up once per editor instance by the condition's full type name and then reused.
		/// </summary>
		public override BXNestedTypeInfo Info
		{
			get
			{
				if( info == null )
					info = BXPromoManager.GetConditionInfo( typeof( BXRatingPromoCondition ).FullName );
				return info;
			}
		}

		public override BXNestedTypeConfig Config
		{
			get
			{
				// A get never returns null: if no config is held, a new default one is created and
				// kept.
				if( config == null )
					config = new BXRatingPromoConditionConfig();

				return config;
			}
			set
			{
				// A value of any other type is stored as null, so the next get returns a fresh
				// default config.
				config = value as BXRatingPromoConditionConfig;
			}
		}

		public override string GetClientSideConstructionScript()
		{
			// The construct function ignores editor and container and builds the client editor
			// from config alone.
			return "{ construct:function(config,editor,container){return Nordenex.RatingPromoConditionConfigEditor.create(config);}}";
		}

		public override string[] GetClientSideFilePaths()
		{
			return new string[]
			{	"~/nordenex/js/Main/BXRatingPromoConditionConfigEditor.js.aspx",
				"~/nordenex/js/Main/BXRatingPromoConditionConfigEditor.js"
			};
		}

		#endregion
	}
}
