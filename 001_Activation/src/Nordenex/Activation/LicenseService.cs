using System;

namespace Nordenex.Activation
{
  /// <summary>
  /// Reads, checks and takes in license data. The license format is hidden and this build holds no
  /// reader for it, so no data ever reads as a license: the site always runs as one without a
  /// license, and the checks stay in force.
  /// </summary>
  internal static class LicenseService
  {
    /// <summary>
    /// Reads the license from data. Returns null when there is none or it cannot be read, which
    /// here is always.
    /// </summary>
    public static LicenseData ab(byte[] data, bool flag)
    {
      return null;
    }

    /// <summary>
    /// The step for a missing or ended license: it throws, and LicenseManager.VerifyError turns the
    /// exception into a redirect.
    /// </summary>
    public static void ab()
    {
      throw new InvalidLicenseException();
    }

    /// <summary>
    /// True when the received data holds nothing to take in.
    /// </summary>
    public static bool ab(byte[] data)
    {
      return data == null || data.Length == 0;
    }

    /// <summary>
    /// True when the received data may replace the current license: it must read as a license.
    /// </summary>
    public static bool ab(byte[] data, byte[] current)
    {
      return ab(data, false) != null;
    }

    /// <summary>
    /// Stores received license data. Never reached, since ab(data, current) lets no data through;
    /// this build stores none.
    /// </summary>
    public static void cu(byte[] data)
    {
      throw new NotSupportedException();
    }
  }
}
