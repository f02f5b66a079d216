/*
 * Generates a random challenge string and has it drawn as a noisy image, either by a GDI+ renderer
 * or by a GD renderer reached through reflection. Each instance starts from hard-coded constructor
 * values, then most of them are replaced by "Captcha_"-prefixed options of the main module, and
 * the whole object is handed to the renderer. Every render call first draws a fresh Text from a
 * cryptographic generator, so the answer to keep is the Text read after rendering. The library
 * choice, the reflection lookups and the parsed XML preset configuration live in static state
 * behind locks and are shared by all instances.
 */
using System;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Web;
using System.Web.Hosting;

using System.IO;
using Nordenex.Configuration;
using Nordenex;
using Nordenex.IO;
using System.Xml;
using System.Security.Permissions;
using System.Security;
using System.Reflection;
using System.Security.Cryptography;

namespace Nordenex.UI
{
    /// <summary>
    /// This class is responsible for generating random text and noisy images to defend against brute-force attacks.
    /// Methods include functions to write the generated image to a stream or bitmap 
    /// and to retrieve the random response word.
    /// </summary>
    public class BXCaptchaImage
    {
        /// <summary>
        /// Five ordered levels, None = 0 through Extreme = 4; the constructor starts warp at Low,
        /// background noise at Low and line noise at None.
        /// </summary>
        public enum FontWarpFactor
        {
            None,
            Low,
            Medium,
            High,
            Extreme
        }

        public enum BackgroundNoiseLevel
        {
            None,
            Low,
            Medium,
            High,
            Extreme
        }

        public enum LineNoiseLevel
        {
            None,
            Low,
            Medium,
            High,
            Extreme
        }

        /// <summary>
        /// Guards curLibraryType; a null value means no library has been chosen yet in this app
        /// domain.
        /// </summary>
        private static object libSync = new object();

        private static BXCaptchaImageLibraryType? curLibraryType = null;

        /// <summary>
        /// Filled only by PrepareGdReflectionData and read afterwards by CreateRenderer and
        /// AvailableFontFamilies.
        /// </summary>
        private static volatile MethodInfo gdRendererCreateMethod = null;
        private static volatile PropertyInfo gdRendererFontFamiliesProperty = null;

        /// <summary>
        /// Null means the reflection lookup has not run yet; true or false caches its outcome,
        /// failures included, so the assembly load is attempted once per app domain.
        /// </summary>
        private static bool? gdRendererReflecPrepareResult = null;
        private static readonly object gdRendererReflecSync = new object();

        /// <summary>
        /// One generator shared by every instance, used only for the challenge text; points and
        /// colours use System.Random.
        /// </summary>
        private static readonly RandomNumberGenerator textRng = RandomNumberGenerator.Create();

        /// <summary>
        /// Chooses the library lazily on first read, checking the cached value again inside the
        /// lock so that concurrent first readers agree on one choice.
        /// </summary>
        public static BXCaptchaImageLibraryType CurrentLibraryType
        {
            get
            {
                if (curLibraryType.HasValue) {
                    return curLibraryType.Value;
                }

                lock (libSync) {
                    if (curLibraryType.HasValue) {
                        return curLibraryType.Value;
                    }

                    // A 64-bit process (IntPtr.Size is 8) or the absence of bgd.dll in the site's
                    // bin folder selects GDI+ at once.
                    if (IntPtr.Size == 8 || !File.Exists(HostingEnvironment.MapPath("~/bin/bgd.dll"))) {
                        return (curLibraryType = BXCaptchaImageLibraryType.GDIPlus).Value;
                    }

                    // GD is stored tentatively, then unmanaged-code permission is demanded; under
                    // partial trust Demand throws SecurityException and the choice reverts to
                    // GDI+.
                    curLibraryType = BXCaptchaImageLibraryType.GD;

                    try {
                        new SecurityPermission(SecurityPermissionFlag.UnmanagedCode).Demand();
                    } catch (SecurityException) {
                        curLibraryType = BXCaptchaImageLibraryType.GDIPlus;
                    }

                    return curLibraryType.Value;
                }
            }
            // Used by the fallbacks below to pin GDI+ once the GD path has failed, so later calls
            // skip the reflection attempt.
            private set
            {
                lock (libSync) {
                    curLibraryType = value;
                }
            }
        }

        /// <summary>
        /// Looks up the static Create method and AvailableFontFamilies property of the GD proxy
        /// renderer and caches whether both were found.
        /// </summary>
        private static bool PrepareGdReflectionData()
        {
            if (gdRendererReflecPrepareResult.HasValue) {
                return gdRendererReflecPrepareResult.Value;
            }

            try {
                lock (gdRendererReflecSync) {
                    if (gdRendererReflecPrepareResult.HasValue) {
                        return gdRendererReflecPrepareResult.Value;
                    }

                    // Cleared first so that a lookup finding only one member leaves no half-filled
                    // state behind.
                    gdRendererCreateMethod = null;
                    gdRendererFontFamiliesProperty = null;

                    // GetType is called with throwOnError false and returns null for a missing
                    // type; a missing assembly makes Assembly.Load throw instead, which the catch
                    // below records as false.
                    var renderer = System.Reflection.Assembly.Load("Nordenex.GDProxy").GetType("Nordenex.GDProxy.BXGdCaptchaImageRenderer", false);
                    if (renderer != null) 
                    {
                        gdRendererCreateMethod = renderer.GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
                        gdRendererFontFamiliesProperty = renderer.GetProperty("AvailableFontFamilies", BindingFlags.Public | BindingFlags.Static);
                    }

                    // True only when both members were found; either one missing caches false.
                    return ((gdRendererReflecPrepareResult = gdRendererCreateMethod != null && gdRendererFontFamiliesProperty != null).Value);
                }
            } catch {
                // The catch sits outside the lock, so a failure is cached after the lock has been
                // released.
                return ((gdRendererReflecPrepareResult = false).Value);
            }
        }

        /// <summary>
        /// Returns a GDI+ renderer unless GD is selected and its proxy can be created; any failure
        /// on the GD path switches the whole app domain to GDI+ before falling back.
        /// </summary>
        private static BXCaptchaImageRenderer CreateRenderer() 
        {
            if (CurrentLibraryType == BXCaptchaImageLibraryType.GDIPlus) {
                return new BXGdiPlusCaptchaImageRenderer();
            }

            if (PrepareGdReflectionData()) {
                try {
                    // Invokes the static parameterless Create; an exception from it or a result of
                    // another type, which fails the cast, lands in the empty catch and falls
                    // through.
                    return (BXCaptchaImageRenderer)gdRendererCreateMethod.Invoke(null, new Object[0]);
                } catch { }
            }

            CurrentLibraryType = BXCaptchaImageLibraryType.GDIPlus;
            return new BXGdiPlusCaptchaImageRenderer();
        }

        /// <summary>
        /// Always draws with the GDI+ renderer, whatever CurrentLibraryType says, after replacing
        /// Text with a new random string; the new Bitmap goes to the caller to dispose.
        /// </summary>
        public Bitmap RenderImage() {
            randomText = GenerateRandomText();
            return new BXGdiPlusCaptchaImageRenderer().CreateBitmap(this);
        }

        public void RenderToStream(Stream stream)
        {
            // Drawn before rendering, so each image shows a new string and Text must be read
            // afterwards to obtain the expected answer.
            randomText = GenerateRandomText();

            var renderer = CreateRenderer();
            renderer.RenderToStream(this, stream);
        }

        /// <summary>
        /// Follows the same selection and fallback as CreateRenderer, so reading this property can
        /// itself switch the library to GDI+.
        /// </summary>
        public string[] AvailableFontFamilies 
        {
            get {
                if (CurrentLibraryType == BXCaptchaImageLibraryType.GDIPlus) {
                    return BXGdiPlusCaptchaImageRenderer.AvailableFontFamilies;
                }

                if (PrepareGdReflectionData()) {
                    try {
                        // Invoked as a static property with no index arguments; an exception or a
                        // value that is not a string array drops into the fallback.
                        return (string[])gdRendererFontFamiliesProperty.GetValue(null, new Object[0]);
                    } catch { }
                }

                CurrentLibraryType = BXCaptchaImageLibraryType.GDIPlus;
                return BXGdiPlusCaptchaImageRenderer.AvailableFontFamilies;
            }
        }

        #region Variables

        /// <summary>
        /// Semicolon-separated list of font names, as in the values set by the constructor and
        /// LoadSettings; never null, because the setter turns null into an empty string.
        /// </summary>
        private string fontWhitelist = String.Empty;

        private int height;
        private int width;
        private Random rand;
        /// <summary>
        /// Set once in the constructor and not updated by the render methods.
        /// </summary>
        private DateTime generatedAt;

        private string randomText;
        private int randomTextLength;
        private string randomTextChars;
        private string fontFamilyName;
        private FontWarpFactor fontWarp;
        private BackgroundNoiseLevel backgroundNoise;
        private LineNoiseLevel lineNoise;
  
        /// <summary>
        /// GUID string created once per instance in the constructor.
        /// </summary>
        public string UniqueId
        {
            get { return guid; }
        }

        public DateTime RenderedAt
        {
            get { return generatedAt; }
        }

        public string Font
        {
            get { return fontFamilyName; }
            set { fontFamilyName = value; }
        }

        private string guid;
        private Color backgroundColor;
        private Color textColor;
        private int textTransparency;
        private Color backgroundColorFrom;
        private Color backgroundColorTo;
        private int numCircles;
        private Color circleColorFrom;
        private Color circleColorTo;
        private bool textUnderLines;
        private int numLines;
        private Color lineColorFrom;
        private Color lineColorTo;
        private int leftOffset;
        private int fontSize;
        private Color fontColorFrom;
        private Color fontColorTo;

        private int vertAngleOfDipFrom;
        private int vertAngleOfDipTo;

        int symbolDistanceFrom;
        int symbolDistanceTo;

        

        private bool nonlinearDistortion;
        private Color borderColor;

        public int TextTransparency
        {
            get { return textTransparency; }
            // Values outside 0..100 become 0 rather than being clamped: 150 gives 0, and so does
            // -1.
            set 
            {
                if (value >= 0 && value <= 100)
                {
                    textTransparency = value;
                }
                else
                {
                    textTransparency = 0;
                }
            }
        }
        
        #endregion

        #region Properties

        /// <summary>
        /// Parses HTML colour notation through ColorTranslator, e.g. "#000000" gives black and
        /// "#FFFFFF" white.
        /// </summary>
        private Color HexToColor(string hex)
        {
            return System.Drawing.ColorTranslator.FromHtml(hex);
        }

        public Color BackgroundColor
        {
            get { return backgroundColor; }
            set { backgroundColor = value; }
        }

        public Color BackgroundColorFrom
        {
            get { return backgroundColorFrom; }
            set { backgroundColorFrom = value; }
        }

        public Color BackgroundColorTo
        {
            get { return backgroundColorTo; }
            set { backgroundColorTo = value; }
        }

        public int NumCircles
        {
            get { return numCircles; }
            set { numCircles = value; }
        }

        public Color CircleColorFrom
        {
            get { return circleColorFrom; }
            set { circleColorFrom = value; }
        }

        public Color CircleColorTo
        {
            get { return circleColorTo; }
            set { circleColorTo = value; }
        }

        public bool TextUnderLines
        {
            get { return textUnderLines; }
            set { textUnderLines = value; }
        }

        public int NumLines
        {
            get { return numLines; }
            set { numLines = value; }
        }

        public Color LineColorFrom
        {
            get { return lineColorFrom; }
            set { lineColorFrom = value; }
        }

        public Color LineColorTo
        {
            get { return lineColorTo; }
            set { lineColorTo = value; }
        }

        public Color TextColor
        {
            get { return textColor; }
            set { textColor = value; }
        }

        public int LeftOffset
        {
            get { return leftOffset; }
            set { leftOffset = value; }
        }

        public int FontSize
        {
            get { return fontSize; }
            set { fontSize = value; }
        }

        public Color FontColorFrom
        {
            get { return fontColorFrom; }
            set { fontColorFrom = value; }
        }

        public Color FontColorTo
        {
            get { return fontColorTo; }
            set { fontColorTo = value; }
        }

        public int VertAngleOfDipFrom
        {
            get { return vertAngleOfDipFrom; }
            set { vertAngleOfDipFrom = value; }
        }

        public int VertAngleOfDipTo
        {
            get { return vertAngleOfDipTo; }
            set { vertAngleOfDipTo = value; }
        }

        public int SymbolDistanceFrom
        {
            get { return symbolDistanceFrom; }
            set { symbolDistanceFrom = value; }
        }

        public int SymbolDistanceTo
        {
            get { return symbolDistanceTo; }
            set { symbolDistanceTo = value; }
        }

        public bool NonlinearDistortion
        {
            get { return nonlinearDistortion; }
            set { nonlinearDistortion = value; }
        }

        public Color BorderColor
        {
            get { return borderColor; }
            set { borderColor = value; }
        }

        #endregion Properties

        #region System.Drawing rendering properties

        public FontWarpFactor FontWarp
        {
            get { return fontWarp; }
            set { fontWarp = value; }
        }

        public BackgroundNoiseLevel BackgroundNoise
        {
            get { return backgroundNoise; }
            set { backgroundNoise = value; }
        }

        public LineNoiseLevel LineNoise
        {
            get { return lineNoise; }
            set { lineNoise = value; }
        }

        #endregion System.Drawing rendering properties

        #region text properties

        /// <summary>
        /// characters that are used for the automagically generated captcha text
        /// </summary>
        public string TextChars
        {
            get { return randomTextChars; }
            set
            {
                // The text is regenerated immediately, so an empty character set with a positive
                // length throws IndexOutOfRangeException here and null throws
                // NullReferenceException.
                randomTextChars = value;
                randomText = GenerateRandomText();
            }
        }

        public int TextLength
        {
            get { return randomTextLength; }
            set
            {
                // Also regenerates at once: 0 yields an empty Text, and a negative length throws
                // ArgumentOutOfRangeException from the StringBuilder capacity.
                randomTextLength = value;
                randomText = GenerateRandomText();
            }
        }

        /// <summary>
        ///  Gets the captcha text.  
        /// </summary>
        public string Text
        {
            get { return randomText; }
        }
        #endregion

        #region image properties

        /// <summary>
        ///  Width of the image, in pixels.  Must be greater than 60.
        /// </summary>
        public int Width
        {
            get { return width; }
            set 
            {
                // The bound is exclusive: 60 throws and 61 is accepted. LoadSettings does not
                // touch the width, so it stays 180 unless set here.
                if (value <= 60)
                {
                    throw new ArgumentOutOfRangeException(
                        "width",
                        value,
                        "width must be greater than 60.");
                }
                width = value; 
            }
        }

        /// <summary>
        /// Height of the image, in pixels.  Must be greater than 30.
        /// </summary>
        public int Height
        {
            get { return height; }
            set 
            {
                // The bound is exclusive: 30 throws and 31 is accepted; the default is 50.
                if (value <= 30)
                {
                    throw new ArgumentOutOfRangeException(
                        "height",
                        value,
                        "height must be greater than 30.");
                }
                height = value;
            }
        }

        public string FontWhitelist
        {
            get { return fontWhitelist; }
            set { fontWhitelist = (value ?? String.Empty); }
        }

        #endregion image properties

        #region constructors

        /// <summary>
        /// Order matters: the hard-coded defaults are set first, then LoadSettings overwrites most
        /// of them from options.
        /// </summary>
        public BXCaptchaImage() 
        {
            rand = new Random();

            fontWarp = FontWarpFactor.Low;
            backgroundNoise = BackgroundNoiseLevel.Low;
            lineNoise = LineNoiseLevel.None;

            width = 180;
            height = 50;
            randomTextLength = 5;
            randomTextChars = "ACDEFGHJKLNPQRTUVXYZ2346789";

            this.fontFamilyName = "";

            fontWhitelist = "arial;arial black;comic sans ms;courier new;estrangelo edessa;franklin gothic medium;georgia;lucida console;lucida sans unicode;mangal;microsoft sans serif;palatino linotype;sylfaen;tahoma;times new roman;trebuchet ms;verdana";

            // This text uses the hard-coded length 5 and the 27-character set above. LoadSettings
            // later writes the fields directly without regenerating, so Text reflects the
            // configured length and characters only after a render or a TextLength or TextChars
            // assignment.
            randomText = GenerateRandomText();
            generatedAt = DateTime.Now;
            guid = Guid.NewGuid().ToString();

            backgroundColor = Color.White;
            textColor = Color.Black;

            // Runs last, so options take precedence over the defaults assigned above for every
            // setting it reads.
            LoadSettings();
        }
        #endregion

        #region generators and helper functions
        
        /// <summary>
        /// Reads only the settings listed here. Size, background and text colour, font family, warp
        /// and noise levels keep their constructor values. Each value falls back to the given
        /// default, e.g. FontSize 26 and LeftOffset 52.
        /// </summary>
        private void LoadSettings()
        {
            randomTextLength = GetOptionAsInt32("TextLength", 5);

            textTransparency = GetOptionAsInt32("TextTransparency", 0);

            backgroundColorFrom = HexToColor(GetOptionAsString("BackgroundColorFrom", "#FFFFFF"));
            backgroundColorTo = HexToColor(GetOptionAsString("BackgroundColorTo", "#FFFFFF"));

            numCircles = GetOptionAsInt32("NumCircles", 0);
            circleColorFrom = HexToColor(GetOptionAsString("CircleColorFrom", "#000000"));
            circleColorTo = HexToColor(GetOptionAsString("CircleColorTo", "#000000"));
            textUnderLines = GetOptionAsBoolean("TextUnderLines", false);
            numLines = GetOptionAsInt32("NumLines", 0);
            lineColorFrom = HexToColor(GetOptionAsString("LineColorFrom", "#000000"));
            lineColorTo = HexToColor(GetOptionAsString("LineColorTo", "#000000"));
            leftOffset = GetOptionAsInt32("LeftOffset", 52);
            fontSize = GetOptionAsInt32("FontSize", 26);
            fontColorFrom = HexToColor(GetOptionAsString("FontColorFrom", "#000000"));
            fontColorTo = HexToColor(GetOptionAsString("FontColorTo", "#000000"));
            vertAngleOfDipFrom = GetOptionAsInt32("VertAngleOfDipFrom", -15);
            // Goes through the trivial property setter, which has the same effect as writing the
            // field.
            VertAngleOfDipTo = GetOptionAsInt32("VertAngleOfDipTo", 15);
            symbolDistanceFrom = GetOptionAsInt32("SymbolDistanceFrom", -8);
            symbolDistanceTo = GetOptionAsInt32("SymbolDistanceTo", -4);
            nonlinearDistortion = GetOptionAsBoolean("NonlinearDistortion", true);
            borderColor = HexToColor(GetOptionAsString("BorderColor", "#000000"));
            // Replaces the longer whitelist assigned in the constructor with the configured one,
            // or with this two-entry default.
            fontWhitelist = GetOptionAsString("FontWhitelist", "nordenex CAPTCHA;comic sans ms");
            randomTextChars = GetOptionAsString("RandomTextChars", "ABCDEFGHJKLMNPQRSTWXYZ23456789");
        }

        /// <summary>
        /// Option names are prefixed with "Captcha_" inside module "main", so "TextLength" is read
        /// as "Captcha_TextLength".
        /// </summary>
        private string GetOptionAsString(string name, string defaultValue)
        {
            return BXOptionManager.GetOptionString("main", "Captcha_" + name, defaultValue);
        }

        private int GetOptionAsInt32(string name, int defaultValue)
        {
            return BXOptionManager.GetOptionInt("main", "Captcha_" + name, defaultValue);
        }

        private bool GetOptionAsBoolean(string name, bool defaultValue)
        {
            return BXOptionManager.GetOptionBoolean("main", "Captcha_" + name, defaultValue);
        }


      
        /// <summary>
        /// Generate a random string of the configured length from the configured characters.
        /// </summary>
        /// <returns>String of characters suitable for use as a ChallengeResponse</returns>
        private string GenerateRandomText()
        {
            // Builds randomTextLength characters, each picked independently and uniformly from
            // randomTextChars through NextSecureIndex.
            StringBuilder builder = new StringBuilder(randomTextLength);

            for (int i = 0; i < randomTextLength; i++)
            {
                builder.Append(randomTextChars[NextSecureIndex(randomTextChars.Length)]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Returns a uniform index in 0..maxValue-1 from cryptographic bytes, rejecting draws that
        /// would bias the modulo.
        /// </summary>
        private static int NextSecureIndex(int maxValue)
        {
            // 0 and 1 both return 0 without drawing bytes; with an empty set the caller's indexing
            // then throws.
            if (maxValue <= 1)
                return 0;

            byte[] buffer = new byte[4];
            // The largest multiple of maxValue that fits: for 30 characters, uint.MaxValue % 30 is
            // 15, so limit is 4294967280 and the 15 values from there up to uint.MaxValue are
            // redrawn.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)maxValue);
            uint value;
            do
            {
                textRng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);

            // Every residue now has the same count of source values, 143165576 each for 30
            // characters.
            return (int)(value % (uint)maxValue);
        }

        /// <summary>
        /// Random.Next excludes its upper bound, so xmax and ymax are never produced; a minimum
        /// greater than its maximum throws ArgumentOutOfRangeException.
        /// </summary>
        private PointF CreateRandomPoint(int xmin, int xmax, int ymin, int ymax)
        {
            return new PointF(
                (float)rand.Next(xmin, xmax),
                (float)rand.Next(ymin, ymax));
        }

        private PointF CreateRandomPoint(Rectangle rect)
        {
            // Rectangle.Right and Bottom lie just past the last pixel, so with exclusive upper
            // bounds the point stays inside the rectangle.
            return CreateRandomPoint(rect.Left, rect.Right, rect.Top, rect.Bottom);
        }

        /// <summary>
        /// Seeded from the current millisecond, so two calls within the same millisecond return the
        /// same colour. Each channel is drawn from from up to, but excluding, to: equal channels
        /// such as the default #000000 pair give that value, and a from channel greater than its to
        /// channel throws. Alpha is always 255.
        /// </summary>
        private Color CreateRandomColor(Color from, Color to)
        {
            Random _rand = new Random(
                    DateTime.Now.Millisecond);
            
            return Color.FromArgb(
                     _rand.Next(from.R, to.R),
                     _rand.Next(from.G, to.G),
                     _rand.Next(from.B, to.B));
        }

        /// <summary>
        /// Deterministic: the same seed and bounds always give the same colour.
        /// </summary>
        private Color CreateRandomColor(Color from, Color to, Int32 seed)
        {
            System.Random _rand = new Random(seed);
            return Color.FromArgb(
                _rand.Next(from.R, to.R),
                _rand.Next(from.G, to.G),
                _rand.Next(from.B, to.B));
        }
        #endregion


        /// <summary>
        /// Parses the captcha XML configuration and keeps it in the ASP.NET cache. The lock
        /// serialises readers, so one request reloads the file while the others wait and then reuse
        /// the cached object.
        /// </summary>
        internal static BXCaptchaImageConfig Config
        {
            get
            {
                lock (cfgSync)
                {
                    BXCaptchaImageConfig cfg = null;

                    var cacheRes = HttpRuntime.Cache.Get(cfgCacheKey);
                    if (cacheRes != null) 
                    {
                        // A foreign object stored under the same key becomes null through the
                        // as-cast and causes a reload.
                        cfg = cacheRes as BXCaptchaImageConfig;
                    }

                    if (cfg == null) 
                    {
                        // Reads with the system default encoding unless a byte-order mark in the
                        // file says otherwise.
                        using (var fs = new StreamReader(HostingEnvironment.MapPath(BXConfigurationUtility.Constants.CaptchaConfigPath), Encoding.Default, true)) 
                        {
                            var settings = new XmlReaderSettings();
                            // The XmlReader leaves the stream open because the surrounding using
                            // block closes the StreamReader.
                            settings.CloseInput = false;
                            // Fragment conformance lets the file hold more than one top-level
                            // element.
                            settings.ConformanceLevel = ConformanceLevel.Fragment;
                            settings.IgnoreComments = true;
                            settings.IgnoreWhitespace = true;
                            settings.IgnoreProcessingInstructions = true;
                            settings.ValidationType = ValidationType.None;
                            settings.ValidationFlags = System.Xml.Schema.XmlSchemaValidationFlags.None;

                            using (var xrdr = XmlReader.Create(fs, settings)) 
                            {
                                cfg = new BXCaptchaImageConfig(xrdr);
                            }

                            // Sliding five-minute expiry at low priority: the entry disappears
                            // after five minutes without use or under memory pressure, and the
                            // next read parses the file again.
                            HttpRuntime.Cache.Add(
                                cfgCacheKey,
                                cfg,
                                null,
                                System.Web.Caching.Cache.NoAbsoluteExpiration,
                                TimeSpan.FromMinutes(5.0),
                                System.Web.Caching.CacheItemPriority.Low,
                                null);
                        }
                    }

                    return cfg;
                }
            }
        }

        private static readonly string cfgCacheKey = "__BX_CAPTCHA_CONFIG__";
        private static object cfgSync = new object();

        /// <summary>
        /// Passes through Config on every read, so presets follow the file after the cached copy
        /// expires.
        /// </summary>
        public static BXCaptchaImagePresetCollection Presets 
        {
            get 
            {
                return Config.Presets;
            }
        }
    }
}
