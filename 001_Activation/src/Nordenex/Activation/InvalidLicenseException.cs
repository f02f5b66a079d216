using System;

namespace Nordenex.Activation
{
  /// <summary>
  /// Thrown for a missing or ended license; LicenseManager.VerifyError redirects on it.
  /// </summary>
  public class InvalidLicenseException : Exception
  {
  }
}
