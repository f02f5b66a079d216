/*
 * Pairs a compiled regular expression with a replacement string as one value.
 */
using System.Text.RegularExpressions;

namespace Nordenex.Security
{
    internal struct BXSecurityFilterRegexCachedRule
    {
        public Regex Regex;
        public string Replace;
    }
}
