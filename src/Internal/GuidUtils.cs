using System;

namespace melnoLia.Client.Internal
{
  internal class GuidUtils
  {
    private GuidUtils()
    {
    }

    internal static Guid Guid(string value, string name)
    {
      return Guid(value, name, false);
    }

    /// <summary>
    /// Parses a GUID in any of its text forms; bad text, and the empty GUID when refuseEmpty is
    /// set, raise a ResultException naming the value.
    /// </summary>
    internal static Guid Guid(string value, string name, bool refuseEmpty)
    {
      System.Guid result;
      if (!System.Guid.TryParse(value, out result) || (refuseEmpty && IsEmpty(result)))
        throw new ResultException("Invalid " + name + " [" + value + "]");
      return result;
    }

    internal static string Text(Guid value)
    {
      return value.ToString("D");
    }

    internal static bool IsEmpty(Guid value)
    {
      return value == System.Guid.Empty;
    }
  }
}
