/*
 * A mutable holder for one attribute exchange entry: an identifying URI, an alias, a count, a
 * value array and a required flag. Each has a plain get/set property with no validation, and Count
 * is never checked against the length of Values.
 */
using System;
using System.Web;

namespace Nordenex.OpenId.PlugIns.Extensions
{
    class AttributeExchangeItem
    {
        private Uri _IdUri;
        private String _Alias;
        private Int32 _Count;
        private String[] _Values;
        private Boolean _Required;

        public Uri IdUri { get { return _IdUri; } set { _IdUri = value; } }
        public String Alias { get { return _Alias; } set { _Alias = value; } }
        public Int32 Count { get { return _Count; } set { _Count = value; } }
        public String[] Values { get { return _Values; } set { _Values = value; } }
        public Boolean Required { get { return _Required; } set { _Required = value; } }
    }
}
