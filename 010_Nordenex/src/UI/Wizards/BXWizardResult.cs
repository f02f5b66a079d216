/*
 * Abstract base for wizard results that holds a result type, set once at construction and then
 * only readable.
 */
using System;

namespace Nordenex.UI.Wizards
{
    #region BXWizardResult
    public abstract class BXWizardResult
    {
        #region member data
        private BXWizardResultType type;
        #endregion

        #region Public Property
        public BXWizardResultType Type
        {
            get { return type; }
        }
        #endregion

        public BXWizardResult()
        {
            this.type = BXWizardResultType.Unknown;
        }
        /// <summary>
        /// Being internal, only code in this assembly can choose the type; derived classes
        /// elsewhere get Unknown.
        /// </summary>
        internal BXWizardResult(BXWizardResultType type)
        {
            this.type = type;
        }
    }
    #endregion
}
