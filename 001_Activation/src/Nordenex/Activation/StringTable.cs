using System;
using System.Globalization;

namespace Nordenex.Activation
{
  /// <summary>
  /// The strings this part hides from a reader, each named by a number. They are not decoded here:
  /// the number itself stands for its string, so callers see the key and never the hidden text.
  /// </summary>
  internal static class StringTable
  {
    public static string bu(int id)
    {
      return id.ToString(CultureInfo.InvariantCulture);
    }
  }
}
