using System;
using System.Collections.ObjectModel;

namespace Nordenex.Modules
{
    /// <summary>
    /// The log of one installer run: items in the order they were added, from Start to End.
    /// </summary>
    public class BXModuleInstallerInfo : Collection<BXModuleInstallerInfoItem>
    {
        public void AddStart(String description)
        {
            Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Start, description));
        }

        public void AddInfo(String description)
        {
            Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Info, description));
        }

        public void AddEnd(String description)
        {
            Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.End, description));
        }

        /// <summary>
        /// A failure is logged with the exception's message.
        /// </summary>
        public void AddFailure(Exception exception)
        {
            Add(new BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType.Failure, exception != null ? exception.Message : null));
        }
    }
}
