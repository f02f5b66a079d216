/*
 * Holds optional dialog size and resize options, where null means "not set", and can copy, format
 * and merge them. Assign and the copy constructor copy all five nullable fields. ToString joins
 * the set values in a fixed order through ParameterToString. Merge returns a new copy overlaid
 * with width, height and resize values taken from a profile value.
 */
using System;
using System.Text;
using System.Web.Script;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.Web.Util;
using System.Web.UI.HtmlControls;
using Nordenex.Configuration;

namespace Nordenex.UI
{
    public class BXDialogSettings
    {
        /// <summary>
        /// Produces name:value pairs such as "width:400".
        /// </summary>
        private static readonly string _parameterFormat = "{0}:{1}";

        /// <summary>
        /// Null means unset; unset values are left out of ToString.
        /// </summary>
        int?    _minWidth       = null
            ,   _minHeight      = null
            ,   _width          = null
            ,   _height         = null
        ;
        bool?   _resizeable     = null;

        public BXDialogSettings()
        {
        }

        public BXDialogSettings(BXDialogSettings source)
            :
                this()
        {
            Assign(source);
        }

        /// <summary>
        /// Sets all five options, leaving none of them null.
        /// </summary>
        public BXDialogSettings(
                int minWidth
            ,   int minHeight
            ,   int width
            ,   int height
            ,   bool resizeable
        )
            :
                this()
        {
            _minWidth   = minWidth;
            _minHeight  = minHeight;
            _width      = width;
            _height     = height;
            _resizeable = resizeable;
        }

        public int? MinWidth
        {
            get { return _minWidth; }
            set { _minWidth = value; }
        }

        public int? MinHeight
        {
            get { return _minHeight; }
            set { _minHeight = value; }
        }

        public int? Width
        {
            get { return _width; }
            set { _width = value; }
        }

        public int? Height
        {
            get { return _height; }
            set { _height = value; }
        }

        public bool? Resizeable
        {
            get { return _resizeable; }
            set { _resizeable = value; }
        }

        /// <summary>
        /// A null source is ignored and current values are kept. Otherwise every field is
        /// overwritten, including with nulls from the source.
        /// </summary>
        public void Assign(BXDialogSettings source)
        {
            if (source == null)
            {
                return;
            }
            _minWidth = source._minWidth;
            _minHeight = source._minHeight;
            _width = source._width;
            _height = source._height;
            _resizeable = source._resizeable;
        }

        /// <summary>
        /// Fixed order is MinWidth, MinHeight, Height, Width, Resizeable. Example: MinWidth=200,
        /// Width=400, Resizeable=true and the rest null gives "min_width:200, width:400,
        /// resize:True".
        /// </summary>
        public override string ToString()
        {
          StringBuilder sb = new StringBuilder();
          ParameterToSringBuilder(BXDialogSettingsParameter.MinWidth, sb);
          ParameterToSringBuilder(BXDialogSettingsParameter.MinHeight, sb);
          ParameterToSringBuilder(BXDialogSettingsParameter.Height, sb);
          ParameterToSringBuilder(BXDialogSettingsParameter.Width, sb);
          ParameterToSringBuilder(BXDialogSettingsParameter.Resizeable, sb);
          return sb.ToString();
        }

        /// <summary>
        /// Skips unset parameters and adds a ", " separator only between entries, so there is no
        /// leading or trailing comma.
        /// </summary>
        private void ParameterToSringBuilder(BXDialogSettingsParameter parameter, StringBuilder sb)
        {
            if (sb == null)
            {
                throw new ArgumentNullException("sb");
            }
            string str = ParameterToString(parameter);
            if (String.IsNullOrEmpty(str))
            {
                return;
            }
            if (sb.Length > 0)
            {
                sb.Append(", ");
            }
            sb.Append(str);
        }

        public string ParameterToString(BXDialogSettingsParameter parameter)
        {
            switch (parameter)
            {
                case BXDialogSettingsParameter.MinWidth:
                {
                    return _minWidth != null ? String.Format(_parameterFormat, "min_width", _minWidth.Value.ToString()) : String.Empty;
                }
                case BXDialogSettingsParameter.MinHeight:
                {
                    return _minHeight != null ? String.Format(_parameterFormat, "min_height", _minHeight.Value.ToString()) : String.Empty;
                }
                case BXDialogSettingsParameter.Width:
                {
                    return _width != null ? String.Format(_parameterFormat, "width", _width.Value.ToString()) : String.Empty;
                }
                case BXDialogSettingsParameter.Height:
                {
                    return _height != null ? String.Format(_parameterFormat, "height", _height.Value.ToString()) : String.Empty;
                }
                case BXDialogSettingsParameter.Resizeable:
                {
                    // Boolean.ToString yields "True" or "False" with a capital letter.
                    return _resizeable != null ? String.Format(_parameterFormat, "resize", _resizeable.Value.ToString()) : String.Empty;
                }
                default:
                {
                    // Enum values outside the five handled cases, such as a cast integer, throw
                    // NotSupportedException.
                    throw new NotSupportedException(
                        String.Format(
                            "'{0}' is not supported in this context!"
                        ,   Enum.GetName(typeof(BXDialogSettingsParameter), parameter)
                        )
                    );
                }
            }
        }

        /// <summary>
        /// Returns a new object and leaves this one unchanged. Only width, height and resize are
        /// read from options; the minimum sizes always come from this instance.
        /// </summary>
        public BXDialogSettings Merge(BXProfileValue options)
        {
            BXDialogSettings ret = new BXDialogSettings(this);
            if (options != null)
            {
                // One try block covers all three conversions, so a failure stops the rest. For
                // example, width "500" and height "abc" give Width=500, while Height and
                // Resizeable keep their copied values even if a "resize" key is present.
                try
                {
                    if (options.ContainsKey("width"))
                    {
                        ret.Width = Convert.ToInt32(options["width"]);
                    }
                    if (options.ContainsKey("height"))
                    {
                        ret.Height = Convert.ToInt32(options["height"]);
                    }
                    if (options.ContainsKey("resize"))
                    {
                        ret.Resizeable = Convert.ToBoolean(options["resize"]);
                    }
                }
                catch (FormatException)
                {
                    // not supported
                }
                catch (OverflowException)
                {
                    // not supported
                }
            }
            return ret;
        }
    }
}
