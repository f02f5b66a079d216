/*
 * A promo action that adds a user to a configured role or removes them from it, depending on a
 * vetting result. Its configuration is a BXRolePromoActionConfig created on first access.
 * SetConfig copies another config into that object through Assign rather than replacing it.
 * Execute validates the context step by step, then checks the result, the policy flags and current
 * membership before calling BXRoleManager and logging the change.
 */
using System;
using Nordenex.Main;
using Nordenex.Services;
using Nordenex.Security;

namespace Nordenex.Services.Promo
{
    public class BXRolePromoAction : BXPromoAction
    {
        /// <summary>
        /// Запрашивает конфигурацию этого <see cref="BXPromoAction"/>.
        /// </summary>
        /// <returns>
        /// BXPromoActionConfig, служащая конфигурацией для заданного экземпляра BXPromoAction
        /// </returns>
        public override BXPromoActionConfig GetConfig()
        {
            return this.Config;
        }

        private BXRolePromoActionConfig config;
        public BXRolePromoActionConfig Config
        {
            get { return config ?? (config = new BXRolePromoActionConfig()); }
        }

        /// <summary>
        /// Устанавливает конфигурацию для этого <see cref="BXPromoAction"/>.
        /// </summary>
        /// <param name="config">
        /// BXPromoActionConfig для использования в качестве конфигурации для этого BXPromoAction
        /// </param>
        public override void SetConfig(BXPromoActionConfig config)
        {
            // Goes through Config so that the lazily created object exists before Assign copies
            // the given settings into it.
            this.Config.Assign(config);
        }

        /// <summary>
        /// Выполняет действие, связанное с данным <see cref="BXPromoAction"/>, на основе данных, указанных в 
        /// данном <see cref="BXPromoActionContext"/>.
        /// </summary>
        /// <param name="context">
        /// <see cref="BXPromoActionContext"/>, задающий контекст выполнения данного <see cref="BXPromoAction"/>.
        /// </param>
        public override void Execute(BXPromoActionContext context)
        {
            // Each missing piece raises its own exception, and nothing changes until all checks
            // pass: the rule, its condition, a USER entity type, an integer item id, an existing
            // user, a vetting and a non-empty role name.
            if (context == null) throw new ArgumentNullException("context");

            BXPromoRule rule = context.Rule;
            if (rule == null) throw new ArgumentException("Could not find promo rule.", "context");

            BXPromoCondition condition = rule.Condition;
            if (condition == null) throw new InvalidOperationException("Could not find condition in promo rule.");

            // The ordinal comparison is case-sensitive, so a type of "user" is rejected.
            if (!String.Equals(rule.BoundEntityTypeId, "USER", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    String.Format("Entity type '{0}' is not supported in current context.", rule.BoundEntityTypeId));
            }

            int targetUserId;
            if (!context.TryGetItemIdentityAsInt32(out targetUserId))
            {
                throw new InvalidOperationException("Could not find user Id in promoting context.");
            }

            BXUserInfo targetUser = new BXUserInfo(targetUserId);

            if (!targetUser.Exists)
            {
                throw new InvalidOperationException(String.Format("Could not find user (ID = '{0}').", targetUserId));
            }

            BXPromoVetting vetting = context.Vetting;

            if (vetting == null)
            {
                throw new InvalidOperationException("Could not find vetting in promoting context.");
            }

            if (String.IsNullOrEmpty(this.Config.RoleName))
            {
                throw new InvalidOperationException("RoleName is not defined");
            }

            // Promotion needs a passing vetting, the Promotion flag in the policy and a user not
            // yet in the role. Demotion needs a failing vetting, the Demotion flag and current
            // membership. Because membership is part of the check, running again with the same
            // result changes nothing. A policy without the matching flag leaves the user alone.
            if (vetting.Result &&
                (this.Config.Policy & BXPromoActionPolicy.Promotion) == BXPromoActionPolicy.Promotion &&
                !targetUser.BelongsToRole(this.Config.RoleName))
            {
                BXRoleManager.AddUserToRole(targetUser.Name, targetUser.ProviderName, this.Config.RoleName);
                // The message content is formatted with the vetting id, user name, role name and
                // condition summary, in that order, as placeholders 0 to 3.
                BXLogService.LogAll(new BXLogMessage(BXMain.GetModuleMessage("RolePromoAction.AddUserToRole"),
                    String.Format(BXMain.GetModuleMessage("RolePromoAction.AddUserToRole.Content"),
                    vetting.Id, targetUser.Name, this.Config.RoleName,
                    condition.Summary),
                    BXLogMessageType.Info,
                    "RolePromoAction"));
            }
            else if (!vetting.Result &&
                (this.Config.Policy & BXPromoActionPolicy.Demotion) == BXPromoActionPolicy.Demotion &&
                targetUser.BelongsToRole(this.Config.RoleName))
            {
                BXRoleManager.RemoveUserFromRole(targetUser.Name, targetUser.ProviderName, this.Config.RoleName);
                BXLogService.LogAll(new BXLogMessage(BXMain.GetModuleMessage("RolePromoAction.RemoveUserFromRole.Title"),
                    String.Format(BXMain.GetModuleMessage("RolePromoAction.RemoveUserFromRole.Content"),
                    vetting.Id, targetUser.Name, this.Config.RoleName,
                    condition.Summary),
                    BXLogMessageType.Info,
                    "RolePromoAction"));
            }
        }
    }
}
