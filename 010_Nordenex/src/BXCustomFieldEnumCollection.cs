/*
 * Entity collection typed for BXCustomFieldEnum and its scheme, adding no members.
 */
namespace Nordenex
{
    public sealed class BXCustomFieldEnumCollection : Nordenex.DataLayer.BXEntityCollection<BXCustomFieldEnum,
        BXCustomFieldEnumCollection, BXCustomFieldEnum.Scheme>
    {


    }
}
