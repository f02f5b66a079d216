/*
 * Base for promo actions, which run against a context and expose their settings as a config
 * object. Two actions are equal when they have the same runtime type and their configs are either
 * equal or both null.
 */
using System;

using Nordenex;
using Nordenex.Security;
using Nordenex.Services;

namespace Nordenex.Services.Promo
{
	public abstract class BXPromoAction
	{
		public abstract BXPromoActionConfig GetConfig();
		public abstract void SetConfig(BXPromoActionConfig config);
		public abstract void Execute(BXPromoActionContext context);

		public virtual bool Equals(BXPromoAction item)
		{
			if (null == item || item.GetType() != this.GetType())
				return false;

			var config1 = this.GetConfig();
			var config2 = item.GetConfig();
			if (null != config1 && null != config2)
				return config1.Equals(config2);

			return (null == config1 && null == config2);
		}
	}
}
