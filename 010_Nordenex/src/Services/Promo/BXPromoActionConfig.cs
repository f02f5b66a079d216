using Nordenex.Modules;
using Nordenex.Services.TypeInfo;

namespace Nordenex.Services.Promo
{
	/// <summary>
	/// Base class for all promo action configs.
	/// </summary>
	public abstract class BXPromoActionConfig : BXNestedTypeConfig
	{
		/// <summary>
		/// Initializes a new instance of BXPromoActionConfig.
		/// </summary>
		protected BXPromoActionConfig() {}

		/// <summary>
		/// Gets or sets policy of the promo action.
		/// </summary>
		public abstract BXPromoActionPolicy Policy
		{
			// Implementations decide how promotion and demotion flags combine; the enum is used as
			// flags.
			get;
			set;
		}
	}
}
