/*
 * Declares a filter signature that takes a key and a value and returns a bool plus an output
 * string.
 */
namespace Nordenex.Security
{
    internal delegate bool BXSecurityStringFilter(string key, string value, out string result);
}
