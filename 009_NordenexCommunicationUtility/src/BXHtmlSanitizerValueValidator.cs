using System;
using System.Collections.Generic;
using System.Web.UI.WebControls;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Globalization;

namespace Nordenex.CommunicationUtility
{
    /// <summary>
    /// Provides validation of the HTML attribute values.
    /// </summary>
    public abstract class BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public abstract bool Validate(ref string value, out string error);
    }

    /// <summary>
    /// Always throws validation success. Same as null validator.
    /// </summary>
    public sealed class BXHtmlSanitizerTextValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Always throws validation success. Same as null validator.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">Always null.</param>
        /// <returns>Always true.</returns>
        public override bool Validate(ref string value, out string error)
        {
            // The value is left untouched.
            error = null;
            return true;
        }

        /// <summary>
        /// A Default instance of the BXHtmlSanitizerTextValidator.
        /// </summary>
        public static readonly BXHtmlSanitizerTextValidator Default = new BXHtmlSanitizerTextValidator();
    }

    /// <summary>
    /// Validates integer values.
    /// </summary>
    public sealed class BXHtmlSanitizerIntValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// A null bound means that side is unlimited. Both bounds are inclusive.
        /// </summary>
        private int? min;
        private int? max;

        /// <summary>
        /// Initialize new instance of <see cref="BXHtmlSanitizerIntValidator"/>
        /// </summary>
        public BXHtmlSanitizerIntValidator() { }
        /// <summary>
        /// Initialize new instance of a BXHtmlSanitizerIntValidator
        /// </summary>
        /// <param name="minValue">Specifies the min allowed value of the attribute.</param>
        /// <param name="maxValue">Specifies the max allowed value of the attribute.</param>
        public BXHtmlSanitizerIntValidator(int? minValue, int? maxValue) { min = minValue; max = maxValue; }

        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            int val;
            // Rejects null, empty, non-numeric and out-of-Int32-range text. Surrounding whitespace
            // and a leading sign are accepted.
            if (!int.TryParse(value, out val))
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "IntegerExpected");
                return false;
            }

            if (min != null && val < min)
            {
                error = string.Format(BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "ValueShouldNotBeLessThan"), min.Value);
                return false;
            }
            if (max != null && val > max)
            {
                error = string.Format(BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "ValueShouldNotBeGreaterThan"), max.Value);
                return false;
            }

            // Writes back the canonical form. For example, " +007 " becomes "7".
            value = val.ToString();
            error = null;
            return true;
        }

        /// <summary>
        /// A default instance of the <see cref="BXHtmlSanitizerIntValidator"/>
        /// </summary>
        public static readonly BXHtmlSanitizerIntValidator Default = new BXHtmlSanitizerIntValidator();
    }

    /// <summary>
    /// Validates that the value is valid unit with pixel or percent suffixes (size).
    /// </summary>
    public sealed class BXHtmlSanitizerUnitValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            Unit unit;
            // Unit.Parse throws on malformed text. Mapping the exception to Unit.Empty lets the
            // single check below reject both a failure and an empty result.
            try { unit = Unit.Parse(value, CultureInfo.InvariantCulture); }
            catch { unit = Unit.Empty; }

            if (unit.IsEmpty)
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "IncorrectSize");
                return false;
            }

            // Normalized to invariant text. For example, "10" becomes "10px" and "50%" stays
            // "50%".
            value = unit.ToString(CultureInfo.InvariantCulture);
            error = null;
            return true;
        }

        /// <summary>
        /// A default instance of the <see cref="BXHtmlSanitizerUnitValidator"/>
        /// </summary>
        public static readonly BXHtmlSanitizerUnitValidator Default = new BXHtmlSanitizerUnitValidator();
    }

    /// <summary>
    /// Validates that the value is valid color.
    /// </summary>
    public sealed class BXHtmlSanitizerColorValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            Color color = Color.Empty;
            // ColorTranslator.FromHtml throws on unrecognized input. The exception is swallowed so
            // that the second attempt still runs.
            try { color = ColorTranslator.FromHtml(value); }
            catch { }
            //try add '#' symbol before color (to correct validate css values like 'fffccc' or 'AaAaAa')
            if (color.IsEmpty)
            {
                try { color = ColorTranslator.FromHtml("#" + value); }
                catch { }
            }

            if (color.IsEmpty)
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "IncorrectColor");
                return false;
            }

            // Writes back a canonical form. A known color comes out as its name, and "fffccc"
            // becomes "#FFFCCC".
            value = ColorTranslator.ToHtml(color);
            error = null;
            return true;
        }

        /// <summary>
        /// A default instance of the <see cref="BXHtmlSanitizerColorValidator"/>
        /// </summary>
        public static readonly BXHtmlSanitizerColorValidator Default = new BXHtmlSanitizerColorValidator();
    }

    /// <summary>
    /// Validates that the value is valid URL (for usage in anchors and frames).
    /// </summary>
    public sealed class BXHtmlSanitizerLinkValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            // The check matches anywhere in the value, ignores case and allows whitespace before
            // the colon. It runs before the fragment shortcut, so a '#' value cannot bypass it.
            if (Regex.IsMatch(value, "(javascript|vbscript)\\s*:", RegexOptions.IgnoreCase))
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "JavascriptInUrl");
                return false;
            }

            // Fragment links are returned unchanged and skip the first-symbol check and the scheme
            // prefixing.
            if (value.StartsWith("#") && Regex.IsMatch(value, "#[a-z0-9_\\-]+", RegexOptions.IgnoreCase))
            {
                error = null;
                return true;
            }

            // The first character must be a letter, a digit or '/'.
            if (!Regex.IsMatch(value, "^[a-z0-9\\/]", RegexOptions.IgnoreCase))
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "UrlFirstSymbolAlphanumeric");
                return false;
            }

            if (!Regex.IsMatch(value, "^(http|https|ftp):\\/\\/", RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(value, "^\\/"))
            {
                value = "http://" + value;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// A default instance of the <see cref="BXHtmlSanitizerLinkValidator"/>
        /// </summary>
        public static readonly BXHtmlSanitizerLinkValidator Default = new BXHtmlSanitizerLinkValidator();
    }

    /// <summary>
    /// Validates that the value is valid URL for images (for usage in IMG tags).
    /// </summary>
    public sealed class BXHtmlSanitizerImageValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            // Unlike the link validator, there is no first-symbol check here. Anything without a
            // script scheme is accepted.
            if (Regex.IsMatch(value, @"javascript\s*:", RegexOptions.IgnoreCase) ||
                Regex.IsMatch(value, @"vbscript\s*:", RegexOptions.IgnoreCase))
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "JavascriptInImg");
                return false;
            }

            if (!Regex.IsMatch(value, @"^(http|https|ftp)\:\/\/", RegexOptions.IgnoreCase) &&
                !Regex.IsMatch(value, @"^\/"))
            {
                value = "http://" + value;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// A default instance of the <see cref="BXHtmlSanitizerImageValidator"/>
        /// </summary>
        public static readonly BXHtmlSanitizerImageValidator Default = new BXHtmlSanitizerImageValidator();
    }

    /// <summary>
    /// Validates that the value is equal to one of the specified values.
    /// </summary>
    public sealed class BXHtmlSanitizerListValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// Comparison uses Array.IndexOf and is exact and case-sensitive. An empty list rejects
        /// every value.
        /// </summary>
        private string[] values;

        /// <summary>
        /// Initialize new instance of <see cref="BXHtmlSanitizerListValidator"/>
        /// </summary>
        /// <param name="values">List of the allowed values.</param>
        public BXHtmlSanitizerListValidator(params string[] values)
        {
            if (values == null)
                throw new ArgumentNullException("values");

            this.values = values;
        }

        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            int i;
            if ((i = Array.IndexOf(values, value)) == -1)
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "InvalidValue");
                return false;
            }

            value = values[i];
            error = null;
            return true;
        }
    }

    /// <summary>
    /// Validates a CSS style.
    /// </summary>
    public sealed class BXHtmlSanitizerStyleValidator : BXHtmlSanitizerValueValidator
    {
        /// <summary>
        /// The filter holds the allowed rules, and the sanitizer rewrites the style through it.
        /// </summary>
        private BXFilteredCssRulesCollection filter;
        private BXCssRulesSanitizer sanitizer;

        /// <summary>
        /// Initialize new instance of <see cref="BXHtmlSanitizerStyleValidator"/>
        /// </summary>
        /// <param name="allowedRules">Specify a list of allowed CSS rules for filtering.</param>
        public BXHtmlSanitizerStyleValidator(IEnumerable<string> allowedRules)
        {
            sanitizer = new BXCssRulesSanitizer();
            filter = new BXFilteredCssRulesCollection(allowedRules);
        }

        /// <summary>
        /// Adds the CSS rule value to the default filters.
        /// </summary>
        /// <param name="rule">Rule name to add.</param>
        public void Add(string rule, BXCssTermsFilter filter)
        {
            // Extends the filter shared by every later Validate call on this instance.
            this.filter.Add(rule, filter);
        }

        /// <summary>
        /// Determines whether the specified value of the specified HTML attribute is valid.
        /// </summary>
        /// <param name="value">Attribute value to validate.</param>
        /// <param name="error">When validation failed, contains readable error message.</param>
        /// <returns><b>true</b> if the value is valid, otherwise <b>false</b> if the value is invalid.</returns>
        public override bool Validate(ref string value, out string error)
        {
            string filtered = sanitizer.Process(value, filter);

            // Fails when nothing survives filtering or only whitespace is left. Otherwise the
            // filtered text replaces the input.
            if (Nordenex.Services.Text.BXStringUtility.IsNullOrTrimEmpty(filtered))
            {
                error = BXCommunicationUtilityModule.GetMessage("HtmlSanitizer", "StyleIsEmpty");
                return false;
            }
            value = filtered;
            error = null;
            return true;
        }
    }
}
