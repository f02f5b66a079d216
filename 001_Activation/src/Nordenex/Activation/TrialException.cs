using System;

namespace Nordenex.Activation
{
  /// <summary>
  /// Thrown once the trial has ended; LicenseManager.VerifyError redirects on it.
  /// </summary>
  public class TrialException : Exception
  {
    public TrialException(string message)
      : base(message)
    {
    }
  }
}
