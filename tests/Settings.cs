using System;
using System.IO;
using System.Xml;
using Xunit;

// Every test reads the one settings file in the client home, and some change it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace melnoLia.Client.Tests
{
  /// <summary>
  /// Changes the client's settings file, melnoLia.xml in the client home, for one test, and puts
  /// the file back as it was when disposed.
  /// </summary>
  internal class Settings : IDisposable
  {
    private readonly string file = Path.Combine(new Enterprise().getClientHome(), "melnoLia.xml");
    private readonly string original;

    internal Settings(string xpath, string value)
    {
      original = File.ReadAllText(file);
      Set(xpath, value);
    }

    internal Settings Set(string xpath, string value)
    {
      XmlDocument settings = new XmlDocument();
      settings.Load(file);
      settings.SelectSingleNode(xpath).InnerText = value;
      settings.Save(file);
      return this;
    }

    public void Dispose()
    {
      File.WriteAllText(file, original);
    }
  }
}
