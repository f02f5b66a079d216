/*
 * Records a first-run timestamp and turns it into a trial state that gates web requests. InitHash
 * writes the current local time twice, once to a file and once to the main "hadmin_password"
 * option, each encrypted with TripleDES under its own key and IV and then Base64-encoded. GetHash
 * decrypts both copies and returns the file's time only when their calendar dates agree; on any
 * other outcome it returns DateTime.MinValue. CheckHash turns that time into Ok, Warning or Error.
 * CurrentState caches the result, and Check, Check2, SetResponseFilter and CalcLeft read it or the
 * same stored date.
 */
using System;
using System.Text;
using Nordenex.IO;
using System.IO;
using System.Web;
using System.Security.Cryptography;
using System.Globalization;
using Nordenex.Configuration;


namespace Nordenex.Services
{
    internal class TrialKey
    {
        internal static byte[] encryptedKey = new byte[32];
    }

    internal class TrialKeyDecrypter
    {
        /// <summary>
        /// Builds a new provider on every call. The ASCII strings give a 24-byte key and an 8-byte
        /// IV, the sizes TripleDES accepts, so changing their length breaks every call. The default
        /// CBC mode and PKCS7 padding apply.
        /// </summary>
        internal static object GC()
        {
            TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
            Byte[] key = Encoding.ASCII.GetBytes("KEY-PLACEHOLDER-24-BYTES");
            provider.Key = key;
            byte[] iv = Encoding.ASCII.GetBytes("IV-PLACE");
            provider.IV = iv;
            return provider;
        }
        /// <summary>
        /// Decrypts data produced by enc with the same key and IV. Input that is not whole padded
        /// blocks throws a CryptographicException.
        /// </summary>
        internal static byte[] dec(byte[] data)
        {
            return ((TripleDESCryptoServiceProvider)GC()).CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        }
        internal static byte[] enc(byte[] data)
        {
            return ((TripleDESCryptoServiceProvider)GC()).CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        }
    }


    internal class TrialKey2
    {
        internal static byte[] encryptedKey = new byte[32];
    }

    internal class TrialKeyDecrypter2
    {
        /// <summary>
        /// Same construction as TrialKeyDecrypter.GC but with a different key and IV. Data
        /// encrypted for the file copy therefore cannot be decrypted as the option copy, or the
        /// reverse.
        /// </summary>
        internal static object GC()
        {
            TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
            Byte[] key = Encoding.ASCII.GetBytes("KEY2-PLACEHOLDER-24BYTES");
            provider.Key = key;
            byte[] iv = Encoding.ASCII.GetBytes("IV2-PLCE");
            provider.IV = iv;
            return provider;
        }
        internal static byte[] dec(byte[] data)
        {
            return ((TripleDESCryptoServiceProvider)GC()).CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        }
        internal static byte[] enc(byte[] data)
        {
            return ((TripleDESCryptoServiceProvider)GC()).CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        }
    }

    public static class BXHashAdminManager
    {
        internal static State? currentState;

        /// <summary>
        /// Encrypts the date text for the file copy with the first key pair and Base64-encodes it,
        /// so it can be stored as ASCII text.
        /// </summary>
        private static string PrepareFileDate(string hashDate)
        {
            var bytes = Encoding.ASCII.GetBytes(hashDate);
            var enc = TrialKeyDecrypter.enc(bytes);
            return Convert.ToBase64String(enc);
            
        }

        /// <summary>
        /// Encrypts the date text for the option copy with the second key pair, the counterpart of
        /// PrepareFileDate.
        /// </summary>
        private static string PrepareDBDate(string hashDate)
        {
            var bytes = Encoding.ASCII.GetBytes(hashDate);
            var enc = TrialKeyDecrypter2.enc(bytes);
            return Convert.ToBase64String(enc);
        }

        /// <summary>
        /// Reverses PrepareFileDate. Bad Base64 or bad cipher data throws, and GetHash turns that
        /// into MinValue.
        /// </summary>
        private static string UnPrepareFileDate(string hashDate)
        {
            var bytes = Convert.FromBase64String(hashDate);
            var dec = TrialKeyDecrypter.dec(bytes);
            return Encoding.ASCII.GetString(dec);
        }

        private static string UnPrepareDBDate(string hashDate)
        {
            var bytes = Convert.FromBase64String(hashDate);
            var dec = TrialKeyDecrypter2.dec(bytes);
            return Encoding.ASCII.GetString(dec);
        }

        /// <summary>
        /// Инициализирует файл, содержащий хеш.
        /// </summary>
        public static void InitHash(string path)
        {
            try
            {
                // A null or empty argument falls back to the default file under the application
                // root.
                if (String.IsNullOrEmpty(path))
                    path = BXPath.ToPhysicalPath(@"~/nordenex/modules/main/systemuser.dat");

                DateTime cur = DateTime.Now;
                // The invariant culture's format info gives the general pattern, month/day/year
                // plus time to the second. GetHash parses with the same provider, so the text
                // round-trips.
                string str = cur.ToString(CultureInfo.InvariantCulture.DateTimeFormat);
                // Writes only when both the file is absent and the option is empty. An existing
                // record is never overwritten, so calling InitHash again does not restart the
                // trial.
                if (!File.Exists(path) && string.IsNullOrEmpty(BXOptionManager.GetOption<string>("main", "hadmin_password", string.Empty)))
                {
                    // The directory is cut at the last separator, so path must contain one.
                    // ToPhysicalPath output does.
                    string directoryName = path.Substring(0, path.LastIndexOf(BXPath.DirectorySeparatorChar));
                    Directory.CreateDirectory(directoryName);
                    // The file and the option get the same date string, which is what lets GetHash
                    // match their dates.
                    File.WriteAllText(path, PrepareFileDate(str), Encoding.ASCII);
                    BXOptionManager.SetOption<string>("main", "hadmin_password", PrepareDBDate(str));
                }
            }
            catch (Exception ex)
            {
                // Logs as critical under the installer source, then rethrows with the original
                // stack trace.
                BXLogService.LogAll(ex, 0U, BXLogMessageType.Critical, "Installer");
                throw;
            }
        }


        internal static DateTime GetHash()
        {
            try
            {
                string filePath = BXPath.ToPhysicalPath(@"nordenex\modules\main\systemuser.dat");
                if (!File.Exists(filePath))
                    return DateTime.MinValue;
                string dataStr = File.ReadAllText(filePath, Encoding.ASCII);
                dataStr = UnPrepareFileDate(dataStr);
                DateTime actual = DateTime.Parse(dataStr, CultureInfo.InvariantCulture.DateTimeFormat);

                dataStr = BXOptionManager.GetOption<string>("main", "hadmin_password", string.Empty);
                dataStr = UnPrepareDBDate(dataStr);
                DateTime first = DateTime.Parse(dataStr, CultureInfo.InvariantCulture.DateTimeFormat);

                // Only the calendar days are compared. Deleting or changing either copy so that
                // the days differ yields MinValue.
                if (!actual.Date.Equals(first.Date))
                    return DateTime.MinValue;

                return actual;
            }
            catch
            {
                // Any failure, such as bad Base64, padding errors or an unparsable date, becomes
                // MinValue rather than an exception.
                return DateTime.MinValue;
            }

        }

        internal enum State
        {
            Ok = 0,
            Warning = 1,
            Error = 2
        }

        /// <summary>
        /// Example with a start time 40 days ago: now is not earlier, start+30 is past, start+45 is
        /// not, so the result is Warning. MinValue plus 45 days lies far in the past, so a missing
        /// or mismatched record gives Error. A clock set before the stored time also gives Error.
        /// </summary>
        internal static State CheckHash()
        {
            DateTime trialDate = BXHashAdminManager.GetHash();
            DateTime now = DateTime.Now;
            if (now < trialDate)
                return State.Error;
            trialDate = trialDate.AddDays(30.0);
            if (now <= trialDate)
                return State.Ok;
            trialDate = trialDate.AddDays(15.0);
            if (now <= trialDate)
                return State.Warning;
            return State.Error;
        }

        internal static void Check()
        {
            // Nothing is blocked unless the cached state is Error.
            if (BXHashAdminManager.CurrentState != State.Error)
                return;

            // An empty request path cannot match any allowed entry below, so it is rejected at
            // once.
            if (string.IsNullOrEmpty(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath))
                throw new Nordenex.Activation.TrialException("Trial period has expired!");

            // After expiry only these remain reachable: .axd handlers, theme files, main scripts,
            // .js files under controls/Main, the captcha image, and the admin settings, login,
            // password-recovery and update pages. Every other path throws TrialException.
            if (!HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.EndsWith(".axd", StringComparison.InvariantCultureIgnoreCase) &&
                !HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.StartsWith(@"~/nordenex/themes/", StringComparison.InvariantCultureIgnoreCase) &&
                !HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.StartsWith(@"~/nordenex/js/Main/", StringComparison.InvariantCultureIgnoreCase) &&
                !(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.StartsWith(@"~/nordenex/controls/Main/", StringComparison.InvariantCultureIgnoreCase) && HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.EndsWith(".js", StringComparison.InvariantCultureIgnoreCase)) &&
                !HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.EndsWith(@"CaptchaImage.aspx", StringComparison.InvariantCultureIgnoreCase) &&

                !string.Equals(@"~/nordenex/admin/Settings.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(@"~/nordenex/admin/Login.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(@"~/nordenex/admin/PasswordRecovery.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(@"~/nordenex/admin/PasswordRecoveryAlt.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(@"~/nordenex/admin/PasswordRecoveryAlt1.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&

                !string.Equals(@"~/nordenex/admin/UpdateSystem.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(@"~/nordenex/admin/UpdateSystemSettings.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(@"~/nordenex/admin/UpdateSystemUpdateFramework.aspx", HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath, StringComparison.InvariantCultureIgnoreCase))
                throw new Nordenex.Activation.TrialException("Trial period has expired!");
        }

        /// <summary>
        /// Gives the same test as Check as a bool, without touching the request: true unless the
        /// state is Error.
        /// </summary>
        internal static bool Check2()
        {
            if(CurrentState != State.Error)
                return true;

            return false;
        }

        internal static void SetResponseFilter(HttpResponse response)
        {
            // Admin .aspx pages are returned from early and keep their filter unchanged.
            if (
                !string.IsNullOrEmpty(HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath)
                && HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.StartsWith("~/nordenex/admin/", StringComparison.InvariantCultureIgnoreCase)
                && HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.EndsWith(".aspx", StringComparison.InvariantCultureIgnoreCase)
                )
                return;

            // The type check keeps the filter from being wrapped twice when this runs more than
            // once on one response. .axd requests are left unwrapped.
            if ((response.Filter.GetType() != typeof(BXResponseFilter)) && !HttpContext.Current.Request.CurrentExecutionFilePath.EndsWith(".axd", StringComparison.InvariantCultureIgnoreCase))
                response.Filter = new BXResponseFilter(response.Filter);
        }

        /// <summary>
        /// Counts days left against the 30-day limit only, not the 15-day warning period. Example:
        /// a start 10.5 days ago gives 19.5 days, which Math.Round's to-even rule makes 20. Past
        /// the limit, or with a missing record, left is -1. The return value is always true.
        /// </summary>
        internal static bool CalcLeft(out int left)
        {
            DateTime trialEnd = BXHashAdminManager.GetHash().AddDays(30.0);
            DateTime now = DateTime.Now;
            if (now > trialEnd)
                left = -1;
            else
                left = (int)Math.Round((trialEnd - now).TotalDays);
            return true;
        }

        internal static State CurrentState
        {
            get
            {
                // Computed on first read and then held in the static field. Later reads do not
                // recheck the date until code in the assembly sets currentState back to null.
                if (currentState == null)
                    currentState = CheckHash();
                return currentState.Value;
            }
        }
    }
}
