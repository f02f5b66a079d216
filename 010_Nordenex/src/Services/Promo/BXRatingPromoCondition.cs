/*
 * Decides whether a promo rule's rating condition holds for an item. After validating the context,
 * it loads the item's rating total for the configured rating and passes when the current value
 * reaches the threshold. The config is created on first access and later filled in place by
 * SetConfig, so RatingId and Threshold should be set before Evalute runs. Each successful
 * evaluation also records a summary text of the threshold and the current value.
 */
namespace Nordenex.Services.Promo
{
    using System;
    using Nordenex.Main;
    using Nordenex.Services.Rating;
    using Nordenex.UI;

    /// <summary>
    /// Класс описывает условие применения на основе рейтинга.
    /// </summary>
    public class BXRatingPromoCondition : BXPromoCondition
    {
        private BXRatingPromoConditionConfig config;

        /// <summary>
        /// Возвращает конфигурацию условия.
        /// </summary>
        public BXRatingPromoConditionConfig Config
        {
            get
            {
                // Creates the config on first access; SetConfig copies values into this same
                // instance instead of replacing it.
                return config ?? (config = new BXRatingPromoConditionConfig());
            }
        }

        /// <summary>
        /// Возвращает конфигурацию условия.
        /// </summary>
        public override BXPromoConditionConfig GetConfig()
        {
            return Config;
        }

        /// <summary>
        /// Устанавливает конфигурацию условий.
        /// </summary>
        /// <param name="config">Конфигурация условия.</param>
        public override void SetConfig(BXPromoConditionConfig config)
        {
            Config.Assign(config);
        }

        /// <summary>
        /// Проверяет выполнение условия использования правил.
        /// </summary>
        /// <param name="context">Контекст использования.</param>
        /// <returns><b>true</b> - условие соблюдено, <b>false</b> - условие не соблюдено.</returns>
        public override bool Evalute(BXPromoConditionContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            BXPromoRule promoRule = context.Rule;
            if (promoRule == null)
                throw new ArgumentException("Promo rule is not defined.", "context");
            BXPromoItem promoItem = context.Item;
            if (promoItem == null)
                throw new ArgumentException("Promo item is not defined.", "context");
            if (string.IsNullOrEmpty(promoItem.Identity))
                throw new ArgumentException("Item identity is not defined", "context");
            if (string.IsNullOrEmpty(promoItem.TypeName))
                throw new ArgumentException("Item type name is not defined", "context");

            // The rule's bound entity type must equal the item's type name exactly, with
            // case-sensitive ordinal comparison.
            if (!string.Equals(promoRule.BoundEntityTypeId, promoItem.TypeName, StringComparison.Ordinal))
                throw new InvalidOperationException(string.Format(
                    "Entity type '{0}' is not supported in current context.", promoItem.TypeName));

            // A zero or negative RatingId counts as unset and throws.
            if (Config.RatingId <= 0)
                throw new InvalidOperationException("RatingId is not defined");

            BXRatingTotalInfo info = new BXRatingTotalInfo(new BXRatedItem(promoItem.TypeName, promoItem.Identity),
                Config.RatingId);

            // A missing rating total throws instead of making the condition false.
            if (!info.Exists)
            {
                throw new InvalidOperationException(string.Format(
                    "Could not find rating total info. RatingId: '{0}'; TypeName: '{1}'; Identity:'{2}'.",
                    Config.RatingId.ToString(), promoItem.TypeName, promoItem.Identity));
            }

            // Summary is updated only when evaluation gets this far, and both numbers are
            // formatted with two decimals.
            this.Summary = string.Format(
                BXMain.GetModuleMessage("RatingPromoConditionSummary", false),
                Config.Threshold.ToString("F2"),
                info.CurrentValue.ToString("F2")
                );

            // The comparison is inclusive: with a threshold of 4.50, a current value of 4.50
            // passes and 4.49 fails.
            return Config.Threshold <= info.CurrentValue;
        }
    }
}
