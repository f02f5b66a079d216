/*
 * Keeps the BXParamsBag name available in the Common namespace as a deprecated, hidden subclass
 * that adds nothing to the DataTypes version.
 */
using System;

using Nordenex.Services;

namespace Nordenex.Common
{
    using System.ComponentModel;

    using Nordenex.DataTypes;

    [Obsolete("Use class Nordenex.DataTypes.BXParamsBag<T>")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class BXParamsBag<T> : DataTypes.BXParamsBag<T>
    {
        #region Constructors

        public BXParamsBag()
        {
        }
        #endregion Constructors
    }
}
