using System;

namespace Nordenex.Activation
{
  /// <summary>
  /// A license as LicenseService reads it.
  /// </summary>
  internal class LicenseData
  {
    /// <summary>
    /// The license is a trial, so the trial steps of LicenseActions apply.
    /// </summary>
    internal bool bb;

    /// <summary>
    /// The licensed module IDs, sorted with StringComparer.OrdinalIgnoreCase for BinarySearch.
    /// </summary>
    internal string[] bc;

    /// <summary>
    /// The license passed its checks.
    /// </summary>
    internal bool bd;

    /// <summary>
    /// The moment the license ends.
    /// </summary>
    internal DateTime expires;

    /// <summary>
    /// True once the license has ended.
    /// </summary>
    internal bool be()
    {
      return DateTime.Now > expires;
    }
  }
}
