using System.Diagnostics;

namespace melnoLia.Client.Internal
{
  internal class Logging
  {
    private Logging()
    {
    }

    /// <summary>
    /// Writes one debug line; the text is used as a format only when arguments are given, so a
    /// line read from a reply may hold braces.
    /// </summary>
    internal static void DebugWriteLine(string format, params object[] args)
    {
      Debug.WriteLine(args.Length == 0 ? format : string.Format(format, args));
    }

    internal static void LogAndThrow(string message)
    {
      DebugWriteLine(message);
      throw new ResultException(message);
    }
  }
}
