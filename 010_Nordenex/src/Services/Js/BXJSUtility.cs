/*
 * Turns .NET values into JavaScript source text. BuildJSON renders a dictionary as an object
 * literal and BuildJSArray renders a sequence as an array literal; each dispatches on value type
 * and calls the other for nested dictionaries and sequences. Keys, strings and client IDs pass
 * through Encode, which backslash-escapes quotes, backslashes and line breaks and writes angle
 * brackets as hex escapes. The output uses single quotes and may contain document.getElementById
 * calls, so it is a script literal rather than strict JSON.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Text;
using System.Web.UI;
using System.Web;

namespace Nordenex.Services.Js
{
    /// <summary>
    /// Represents helper object which allows to prepare data to use in javascript code.
    /// </summary>
    public static class BXJSUtility
    {
        /// <summary>
        /// Converts dictionary to the json string.
        /// </summary>
        /// <param name="source">Dictionary from which builds json string.</param>
        /// <returns>Built JSON string</returns>
        public static string BuildJSON(IDictionary source)
        {
            // A null dictionary gives an empty object literal.
            if (source == null) return "{}";

            List<string> pairs = new List<string>();

            #region Collect pair items

            IDictionaryEnumerator e = source.GetEnumerator();
            while (e.MoveNext())
            {
                // Keys are always quoted, whatever their type; for example, key 5 becomes '5'.
                string key = "'" + Encode(e.Key.ToString()) + "'";
                string value;
                if (e.Value == null)
                    value = "null";
                else if (e.Value is Int32)
                {
                    value = e.Value.ToString();
                }
                else if (e.Value is Boolean)
                {
                    value = (Boolean)e.Value ? "true" : "false";
                }
                else if (e.Value is String)
                {
                    value = "'" + Encode((String)e.Value) + "'";
                }
                else if (e.Value is IDictionary)
                {
                    value = BuildJSON((IDictionary)e.Value);
                }
                else if (e.Value is Enum)
                {
                    // Enums must have int as their underlying type for this unboxing cast, and are
                    // written as numbers; for example, a member equal to 2 becomes 2.
                    value = ((int)e.Value).ToString();
                }
                else if (e.Value is Control)
                {
                    // A control becomes a lookup expression that the browser evaluates, built from
                    // its ClientID.
                    value = String.Format("document.getElementById('{0}')", Encode(((Control)e.Value).ClientID));
                }
                else if (e.Value is IEnumerable)
                {
                    value = BuildJSArray((IEnumerable)e.Value);
                }
                else
                {
                    // Any other value, such as a long or a DateTime, is written as its quoted
                    // ToString text.
                    value = "'" + Encode(e.Value.ToString()) + "'";
                }
                pairs.Add(key + ":" + value);
            }

            #endregion

            // Pairs have no space around the colon and are joined with ", "; for example, {a: 1,
            // b: "x"} becomes {'a':1, 'b':'x'}.
            return "{" + String.Join(", ", pairs.ToArray()) + "}";
        }

        /// <summary>
        /// Builds javascript array based on the specified source.
        /// </summary>
        /// <param name="source">Source for build array.</param>
        /// <returns>JS array string.</returns>
        public static string BuildJSArray(IEnumerable source)
        {
            if (source == null) return "[]";

            #region Collect string items

            List<string> items = new List<string>();

            // Applies the same type order as BuildJSON to each item, so strings and dictionaries
            // are matched before the general IEnumerable branch.
            foreach (object item in source)
            {
                if (item == null)
                    items.Add("null");
                else if (item is Int32)
                {
                    items.Add(item.ToString());
                }
                else if (item is Boolean)
                {
                    items.Add((Boolean)item ? "true" : "false");
                }
                else if (item is String)
                {
                    items.Add("'" + Encode((String)item) + "'");
                }
                else if (item is IDictionary)
                {
                    items.Add(BuildJSON((IDictionary)item));
                }
                else if (item is Enum)
                {
                    items.Add(((int)item).ToString());
                }
                else if (item is Control)
                {
                    items.Add(String.Format("document.getElementById('{0}')", Encode(((Control)item).ClientID)));
                }
                else if (item is IEnumerable)
                {
                    items.Add(BuildJSArray((IEnumerable)item));
                }
                else
                {
                    items.Add("'" + Encode(item.ToString()) + "'");
                }
            }

            #endregion

            // For example, "a", null and true give ['a', null, true].
            return "[" + String.Join(", ", items.ToArray()) + "]";
        }
        
        /// <summary>
        /// Escapes unsafe characters in javascript string.
        /// </summary>
        public static String Encode(string str)
        {
            // Null stays null rather than becoming an empty string.
            if (str == null) return null;

            String unsafe_full = "\t\n\r\"'\\<>\u2028\u2029";

            int start = 0;
            StringBuilder buff = new StringBuilder();

            // Scans once, copying the plain run since the last special character before each
            // escape; for example, it's <b> becomes it\'s \x3Cb\x3E.
            for (int i = 0; i < str.Length; i++)
            {
                if (unsafe_full.IndexOf(str[i]) != -1)
                {
                    String escaped;
                    switch (str[i])
                    {
                        case '<':
                            escaped = @"\x3C"; //change it to \x3C to make safe for HTML
                            break;
                        case '>':
                            escaped = @"\x3E";
                            break;
                        case '\t':
                            escaped = @"\t";
                            break;
                        case '\n':
                            escaped = @"\n";
                            break;
                        case '\r':
                            escaped = @"\r";
                            break;
                        // Line and paragraph separators are escaped because a JavaScript string
                        // literal cannot hold them raw.
                        case '\u2028':
                            escaped = @"\u2028";
                            break;
                        case '\u2029':
                            escaped = @"\u2029";
                            break;
                        // The remaining cases, double quote, single quote and backslash, get a
                        // backslash prefix.
                        default:
                            escaped = @"\" + str[i];
                            break;
                    }

                    buff.Append(str.Substring(start, i - start));
                    buff.Append(escaped);

                    start = i + 1;
                }
            }

            // Appends the tail after the last escaped character, or the whole string when nothing
            // was escaped.
            buff.Append(str.Substring(start));

            return buff.ToString();
        }

        /// <summary>
        /// Preferable for emails.
        /// </summary>
        public static String JSHEncode(String str) { return Encode(HttpUtility.HtmlEncode(str)); }

        /// <summary>
        /// Ensure string is stopped with a semicolumn
        /// </summary>
        public static String EnsureEndWithSemiColon(String value)
        {
            // Null and empty strings come back unchanged. For example, "f()" becomes "f();",
            // "f();" is kept as is, and "f(); " with a trailing space gets another semicolon.
            if (value != null)
            {
                int length = value.Length;
                if (length > 0 && value[length - 1] != ';')
                    value += ';';
            }
            return value;
        }

        /// <summary>
        /// Part of js script wchich checks if variable defined.
        /// </summary>
        public static string ValidateVarScript(string var)
        {
            // The variable text is inserted as given, and the fragment ends in return false, so it
            // only fits inside a function body.
            return " if (typeof(" + var + ") == 'undefined') return false;";
        }
    }

   
}
