/*
 * Decides whether the application's licensed modules may be used, keeping the loaded license data
 * and the computed violation list in static fields that every caller shares until Refresh clears
 * them. The static constructor builds a sorted, case-insensitive table of licensed module names.
 * CheckViolations, HasUnlicensedModule and IsViolating look names up in that table and in the
 * license's own module list, and they always exempt the table's first entry. The message builders
 * and the web-request helpers read the same cached data. ReceiveNewLicense hands new license bytes
 * to LicenseService and then always calls Refresh, so the next read reloads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Nordenex.Activation
{
  public class LicenseManager
  {
    /// <summary>
    /// Lic and hiLic share this cache and differ only in the flag they pass to LicenseService.ab,
    /// so whichever runs first while it is null decides how the cached data was loaded, until
    /// Refresh.
    /// </summary>
    private static LicenseData cachedLicense;
    /// <summary>
    /// Filled lazily by BigMessage and SmallMessage: null means not yet computed, an empty array
    /// means no violations.
    /// </summary>
    private static string[] violations;
    private static readonly string[] licensedModules;

    static LicenseManager()
    {
      string[] modules = new string[11];
      modules[0] = StringTable.bu(-1310143381);
      modules[1] = StringTable.bu(-1310146510);
      modules[2] = StringTable.bu(-1310146553);
      modules[3] = StringTable.bu(-1310146540);
      modules[4] = StringTable.bu(-1310146458);
      modules[5] = StringTable.bu(-1310146443);
      modules[6] = StringTable.bu(-1310146488);
      modules[7] = StringTable.bu(-1310146468);
      modules[8] = StringTable.bu(-1310146393);
      modules[9] = StringTable.bu(-1310146378);
      modules[10] = StringTable.bu(-1310146428);
      licensedModules = modules;
      // Every lookup uses Array.BinarySearch with this same comparer, which requires the array
      // sorted that way; unsorted, a present name could be reported missing.
      Array.Sort<string>(licensedModules, StringComparer.OrdinalIgnoreCase);
    }

    private static LicenseData Lic()
    {
      if (cachedLicense == null)
      {
        cachedLicense = LicenseService.ab(LicenseDelegates.al.Invoke(), false);
      }

      return cachedLicense;
    }

    private static LicenseData hiLic()
    {
      if (cachedLicense == null)
      {
        cachedLicense = LicenseService.ab(LicenseDelegates.al.Invoke(), true);
      }

      return cachedLicense;
    }

    /// <summary>
    /// Clears both caches so the next license read reloads and violations are recomputed.
    /// </summary>
    public static void Refresh()
    {
      cachedLicense = null;
      violations = null;
    }

    public static string[] CheckViolations(IEnumerable<string> available)
    {
      List<string> list = new List<string>();
      LicenseData licenseData = hiLic();
      // A name is reported in lowercase only if it is in licensedModules, is not the exempt entry,
      // and either no license loaded, bd is false, or the license's bc list lacks it. For example,
      // listed "Reports" absent from bc yields "reports".
      foreach (string text in available)
      {
        if (!String.Equals(text, StringTable.bu(-1310143381), StringComparison.OrdinalIgnoreCase) &&
            Array.BinarySearch(licensedModules, text, StringComparer.OrdinalIgnoreCase) >= 0)
        {
          // The binary search on bc presumes that array is sorted under the same case-insensitive
          // comparer.
          if (licenseData == null || !licenseData.bd ||
              Array.BinarySearch(licenseData.bc, text, StringComparer.OrdinalIgnoreCase) < 0)
          {
            list.Add(text.ToLowerInvariant());
          }
        }
      }

      return list.ToArray();
    }

    internal static bool HasUnlicensedModule(LicenseData licenseData)
    {
      // Unlike CheckViolations, this ignores bd and reads licenseData.bc directly, so callers must
      // pass non-null data; it stops at the first unlicensed name.
      using (IEnumerator<string> enumerator = LicenseDelegates.an.Invoke().GetEnumerator())
      {
        while (enumerator.MoveNext())
        {
          string text = enumerator.Current;
          if (!String.Equals(text, StringTable.bu(-1310143381), StringComparison.OrdinalIgnoreCase) &&
              Array.BinarySearch(licensedModules, text, StringComparer.OrdinalIgnoreCase) >= 0 &&
              Array.BinarySearch(licenseData.bc, text, StringComparer.OrdinalIgnoreCase) < 0)
          {
            return true;
          }
        }
      }

      return false;
    }

    /// <param name="module">the module ID</param>
    public static bool IsViolating(string module)
    {
      if (module == null)
      {
        throw new ArgumentNullException(StringTable.bu(-1310146417));
      }

      if (String.Equals(module, StringTable.bu(-1310143381), StringComparison.OrdinalIgnoreCase))
      {
        return false;
      }

      // Order matters: the exempt module passes even with no license, any other module fails when
      // no license loads, and only with a license do unlisted modules pass.
      LicenseData licenseData = hiLic();
      if (licenseData == null)
      {
        return true;
      }

      if (Array.BinarySearch(licensedModules, module, StringComparer.OrdinalIgnoreCase) < 0)
      {
        return false;
      }

      return !licenseData.bd ||
             Array.BinarySearch(licenseData.bc, module, StringComparer.OrdinalIgnoreCase) < 0;
    }

    public static void Check1()
    {
      LicenseData licenseData = hiLic();
      // A true result from be() is treated the same as having no license data.
      if (licenseData == null || licenseData.be())
      {
        LicenseService.ab();
        return;
      }

      if (licenseData.bb)
      {
        LicenseActions.af();
      }
    }

    /// <summary>
    /// Returns false without usable license data, true when bb is false, and otherwise
    /// LicenseActions.cx decides.
    /// </summary>
    public static bool Check2()
    {
      LicenseData licenseData = hiLic();
      if (licenseData == null || licenseData.be())
      {
        return false;
      }

      if (!licenseData.bb)
      {
        return true;
      }

      return LicenseActions.cx();
    }

    public static void Install()
    {
      // Uses Lic without a null check, so reading bb throws NullReferenceException if no license
      // data loads.
      LicenseData licenseData = Lic();
      if (!licenseData.bb)
      {
        return;
      }

      LicenseActions.ae();
    }

    public static bool IsValid
    {
      get { return hiLic() != null && hiLic().bd; }
    }

    public static void ReceiveNewLicense(byte[] data)
    {
      // A true result from the first check ends early without calling cu; any exception is
      // swallowed, and the finally block refreshes the caches on every path.
      try
      {
        if (LicenseService.ab(data))
        {
          return;
        }

        if (!LicenseService.ab(data, LicenseDelegates.al.Invoke()))
        {
          return;
        }

        LicenseService.cu(data);
      }
      catch
      {
      }
      finally
      {
        Refresh();
      }
    }

    public static void ActivateRequest(HttpRequest request, HttpResponse response)
    {
      LicenseData licenseData = hiLic();
      if (licenseData == null)
      {
        LicenseService.ab();
        return;
      }

      if (licenseData.bb)
      {
        LicenseActions.af();
        LicenseActions.ae(request, response);
      }
    }

    public static bool VerifyError(Exception ex, HttpContext context)
    {
      // With a license present, bb false and be() false, errors are left alone; otherwise both
      // exception types are cleared and redirected identically, the target chosen by ao.
      if (hiLic() != null && !hiLic().bb && !hiLic().be())
      {
        return false;
      }

      if (ex is InvalidLicenseException)
      {
        context.Server.ClearError();
        if (!LicenseDelegates.ao.Invoke())
        {
          context.Response.Redirect(StringTable.bu(-1310146404));
        }
        else
        {
          context.Response.Redirect(StringTable.bu(-1310146308));
        }

        return true;
      }

      if (ex is TrialException)
      {
        context.Server.ClearError();
        if (!LicenseDelegates.ao.Invoke())
        {
          context.Response.Redirect(StringTable.bu(-1310146404));
        }
        else
        {
          context.Response.Redirect(StringTable.bu(-1310146308));
        }

        return true;
      }

      return false;
    }

    public static bool Reminder(out int left)
    {
      LicenseData licenseData = hiLic();
      if (licenseData != null && licenseData.bb)
      {
        return LicenseActions.ae(out left);
      }

      // A false return carries -1 as a marker rather than a count.
      left = -1;
      return false;
    }

    public static string BigMessage()
    {
      if (!IsValid)
      {
        // The looked-up text is a format string whose {0} receives the attribute-encoded absolute
        // path.
        return string.Format(LicenseDelegates.am.Invoke(StringTable.bu(-1310143381), StringTable.bu(-1310146341)),
          HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(StringTable.bu(-1310146308))));
      }

      if (violations == null)
      {
        violations = CheckViolations(LicenseDelegates.an.Invoke());
      }

      if (violations.Length > 0)
      {
        // Placeholder {0} gets the HTML-encoded joined module names and {1} the encoded absolute
        // link.
        return string.Format(LicenseDelegates.am.Invoke(StringTable.bu(-1310143381), StringTable.bu(-1310145788)),
          HttpUtility.HtmlEncode(String.Join(StringTable.bu(-1310145691), violations)),
          HttpUtility.HtmlAttributeEncode(VirtualPathUtility.ToAbsolute(StringTable.bu(-1310145682))));
      }

      return null;
    }

    public static string SmallMessage()
    {
      if (!IsValid)
      {
        // The same short text serves both an invalid license and found violations; null means
        // nothing to show.
        return LicenseDelegates.am.Invoke(StringTable.bu(-1310143381), StringTable.bu(-1310145720));
      }

      if (violations == null)
      {
        violations = CheckViolations(LicenseDelegates.an.Invoke());
      }

      if (violations.Length > 0)
      {
        return LicenseDelegates.am.Invoke(StringTable.bu(-1310143381), StringTable.bu(-1310145720));
      }

      return null;
    }
  }
}
