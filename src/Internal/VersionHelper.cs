using System;
using System.IO;

namespace melnoLia.Client.Internal
{
  internal class VersionHelper
  {
    private VersionHelper()
    {
    }

    /// <summary>
    /// The client home: the folder that holds this assembly and the client's settings file. The
    /// code base is used rather than the location, so a shadow-copied assembly still finds it.
    /// </summary>
    internal static string APPDIR
    {
      get
      {
        return Path.GetDirectoryName(new Uri(typeof(VersionHelper).Assembly.CodeBase).LocalPath);
      }
    }
  }
}
