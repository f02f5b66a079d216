/*
 * Provides configuration editors for promo actions. The abstract base supplies the JSON converters
 * for type info and editor data, and the role editor adds its type info, configuration object and
 * client-side scripts. Info and Config are created lazily on first read; Info comes from
 * BXPromoManager, looked up by BXRolePromoAction's full type name.
 */
using System.Web.Script.Serialization;

using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	public abstract class BXPromoActionConfigEditor : BXNestedTypeConfigEditor
	{
		protected override JavaScriptConverter CreateInfoJsonConverter()
		{
			return new BXPromoActionTypeInfoJsonConv();
		}

		protected override JavaScriptConverter CreateJsonConverter()
		{
			return new BXPromoActionEditorJsonConv();
		}
	}


	public class BXRolePromoActionConfigEditor : BXPromoActionConfigEditor
	{
		#region private fields
		private BXNestedTypeInfo info;
		private BXRolePromoActionConfig config;
		#endregion
		
		#region public properties
		public override BXNestedTypeInfo Info
		{
			get 
			{ 
				if( info == null )
					info = BXPromoManager.GetActionInfo( typeof( BXRolePromoAction ).FullName );
				return info; 
			}
		}

		public override BXNestedTypeConfig Config
		{
			get 
			{
				if( config == null )
					config = new BXRolePromoActionConfig();
				
				return config; 
			}
			set 
			{ 
				// Assigning a config of another type leaves the field null, so the next read
				// returns a new empty BXRolePromoActionConfig.
				config = value as BXRolePromoActionConfig;
			}
		}

		public override string GetClientSideConstructionScript()
		{
			// The script builds the client editor from the config alone; the editor and container
			// arguments are not used.
			return "{ construct:function(config,editor,container){return Nordenex.RolePromoActionConfigEditor.create(config);}}";
		}

		public override string[] GetClientSideFilePaths()
		{
			// Returns both the .js.aspx and the .js file.
			return new string[]
			{	"~/nordenex/js/Main/BXRolePromoActionConfigEditor.js.aspx",
				"~/nordenex/js/Main/BXRolePromoActionConfigEditor.js"
			};
		}

		#endregion
	}
}
