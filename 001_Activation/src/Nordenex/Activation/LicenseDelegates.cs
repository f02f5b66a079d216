using System;
using System.Collections.Generic;

namespace Nordenex.Activation
{
  /// <summary>
  /// The hooks through which the core hands this part what it needs. The core sets them at its
  /// start, before LicenseManager is used.
  /// </summary>
  public static class LicenseDelegates
  {
    /// <summary>
    /// Returns the license data the site holds, or null when it holds none.
    /// </summary>
    public static Func<byte[]> al;

    /// <summary>
    /// Returns the localized message of a module (first argument) by its name (second argument).
    /// </summary>
    public static Func<string, string, string> am;

    /// <summary>
    /// Returns the IDs of the installed modules.
    /// </summary>
    public static Func<IEnumerable<string>> an;

    /// <summary>
    /// The flag that picks which of its two pages LicenseManager.VerifyError redirects to.
    /// </summary>
    public static Func<bool> ao;
  }
}
