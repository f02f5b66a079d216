using System;
using System.Web;

namespace Nordenex.Activation
{
  /// <summary>
  /// The trial steps, taken while the loaded license is a trial (LicenseData.bb). The trial itself
  /// is kept by the core, so the core sets these hooks at its start.
  /// </summary>
  public static class LicenseActions
  {
    public delegate bool LeftHandler(out int left);

    /// <summary>
    /// Throws once the trial has ended.
    /// </summary>
    public static Action TrialCheck;

    /// <summary>
    /// Returns false once the trial has ended.
    /// </summary>
    public static Func<bool> TrialActive;

    /// <summary>
    /// Starts the trial at install.
    /// </summary>
    public static Action TrialInstall;

    /// <summary>
    /// The trial's work on each request.
    /// </summary>
    public static Action<HttpRequest, HttpResponse> TrialRequest;

    /// <summary>
    /// Gives the trial days left.
    /// </summary>
    public static LeftHandler TrialLeft;

    internal static void af()
    {
      TrialCheck.Invoke();
    }

    internal static bool cx()
    {
      return TrialActive.Invoke();
    }

    internal static void ae()
    {
      TrialInstall.Invoke();
    }

    internal static void ae(HttpRequest request, HttpResponse response)
    {
      TrialRequest.Invoke(request, response);
    }

    internal static bool ae(out int left)
    {
      return TrialLeft.Invoke(out left);
    }
  }
}
