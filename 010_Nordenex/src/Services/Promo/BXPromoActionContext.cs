/*
 * Extends the promo context with a vetting result and takes the context's item from it; a null
 * vetting passes a null item, which the base Item setter rejects with ArgumentNullException.
 */
namespace Nordenex.Services.Promo
{
    public class BXPromoActionContext : BXPromoContext
    {
        #region .Contructors

        public BXPromoActionContext(BXPromoRule rule, BXPromoVetting vetting)
            : base(rule, vetting != null ? vetting.Item : null)
        {
            this.vetting = vetting;
        }

        #endregion

        #region .Properties

        private BXPromoVetting vetting;
        public BXPromoVetting Vetting
        {
            get { return this.vetting; }
            set { this.vetting = value; }
        }

        #endregion
    }
}
