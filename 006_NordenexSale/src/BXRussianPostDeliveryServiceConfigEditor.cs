/*
 * Supplies a delivery-service settings editor for one concrete config type. It holds a
 * BXRussianPostDeliveryServiceConfig, exposes it through the base Config property, and tells the
 * client which scripts to load and how to build the browser-side editor from them.
 */
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Web.Script.Serialization;
using Nordenex.DataTypes;
using Nordenex.Services.Js;
using WebControl = System.Web.UI.WebControls.WebControl;
using Compilation = System.Web.Compilation.BuildManager;
using HiddenInputField = System.Web.UI.WebControls.HiddenField;


namespace Nordenex.Sale
{
	public class BXRussianPostDeliveryServiceConfigEditor : BXSaleDeliveryServiceConfigEditor
	{
		#region Constructors

		public BXRussianPostDeliveryServiceConfigEditor()
		{
		}

		public BXRussianPostDeliveryServiceConfigEditor(BXRussianPostDeliveryServiceConfig config)
		{
			this.config = config;
		}

		#endregion


		#region Fields

		private BXRussianPostDeliveryServiceConfig config;

		#endregion


		#region Properties

		/// <summary>
		/// The setter accepts only this editor's config type: any other BXSaleDeliveryServiceConfig
		/// fails the cast with InvalidCastException, while null clears the field.
		/// </summary>
		public override BXSaleDeliveryServiceConfig Config
		{
			get
			{
				return this.config;
			}
			set
			{
				if (this.config == value)
					return;

				if (value == null)
				{
					this.config = null;
					return;
				}

				this.config = (BXRussianPostDeliveryServiceConfig)value;
			}
		}

		#endregion


		#region Methods

		public override string GetClientSideConstructionScript()
		{
			// The returned JavaScript object literal ignores its container argument and hands only
			// the config to the client-side create call.
			return "{ construct: function(config, container) { " +
				"return Nordenex.RussianPostDeliveryServiceConfigEditor.create(config); } }";
		}

		public override string[] GetClientSideFilePaths()
		{
			return new string[] 
			{ 
				"~/nordenex/js/Sale/BXRussianPostDeliveryServiceConfigEditorMsg.js.aspx",
				"~/nordenex/js/Sale/BXRussianPostDeliveryServiceConfigEditor.js"
			};
		}

		#endregion
	}
}
