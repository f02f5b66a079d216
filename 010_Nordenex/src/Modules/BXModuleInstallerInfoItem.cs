/*
 * An immutable pair of an installer info item type and a description. The constructor sets both
 * once and the getters return them as given, including null.
 */
using System;

namespace Nordenex.Modules
{
    public class BXModuleInstallerInfoItem
    {
        private BXModuleInstallerInfoItemType _type;
        private String _description;

        public BXModuleInstallerInfoItem(BXModuleInstallerInfoItemType type, String description)
        {
            _type = type;
            _description = description;
        }

        public BXModuleInstallerInfoItemType Type
        {
            get
            {
                return _type;
            }
        }
        public String Description
        {
            get
            {
                return _description;
            }
        }
    }
}
