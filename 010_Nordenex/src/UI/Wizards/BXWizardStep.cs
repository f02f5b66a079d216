/*
 * Base class for one wizard step: the wizard context is bound once through Init, OnWizardInit is
 * an empty hook, and OnWizardAction returns null unless a subclass handles the action.
 */
using Nordenex.DataTypes;

namespace Nordenex.UI.Wizards
{
    public class BXWizardStep
    {
        private BXWizardContext context;

        /// <summary>
        /// Throws on a null context or on a second call, so a step stays tied to its first context.
        /// </summary>
        public virtual void Init(BXWizardContext context)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException("context");
            }

            if (this.context != null)
            {
                throw new System.InvalidOperationException("Context is already initialized");
            }

            this.context = context;
        }

        public BXWizardContext WizardContext
        {
            get
            {
                return context;
            }
        }

        public virtual void OnWizardInit()
        {
        }

        public virtual BXWizardResult OnWizardAction(string action, BXCommonBag parameters)
        {
            return null;
        }
    }
}
