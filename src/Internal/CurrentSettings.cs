using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace melnoLia.Client.Internal
{
  /// <summary>
  /// Reads the client's settings file, melnoLia.xml in the client home. The file is read on every
  /// call, so a change to it applies to the next request. DEFAULTS holds the process-wide values,
  /// and each GATEWAY element under GATEWAYS, found by its Name attribute, holds one gateway's.
  /// </summary>
  internal class CurrentSettings
  {
    /// <summary>
    /// Track2 session keys already obtained, by gateway and mode, for the life of the process.
    /// </summary>
    private static Dictionary<string, string> track2SessionKeys = new Dictionary<string, string>();

    private CurrentSettings()
    {
    }

    private static XmlDocument Load()
    {
      XmlDocument settings = new XmlDocument();
      settings.Load(Path.Combine(VersionHelper.APPDIR, "melnoLia.xml"));
      return settings;
    }

    /// <summary>
    /// The text of //DEFAULTS/name, or "" when it is absent.
    /// </summary>
    private static string Default(string name)
    {
      XmlNode node = Load().SelectSingleNode("//DEFAULTS/" + name);
      return node == null ? "" : node.InnerText.Trim();
    }

    private static XmlNode GatewayNode(string gateway)
    {
      foreach (XmlNode node in Load().SelectNodes("//GATEWAYS/GATEWAY"))
        if (node.Attributes["Name"] != null && node.Attributes["Name"].Value == gateway)
          return node;
      return null;
    }

    /// <summary>
    /// The text of a gateway's setting, or "" when the gateway or the setting is absent; an empty
    /// gateway name reads the default gateway.
    /// </summary>
    private static string GatewaySetting(string gateway, string name)
    {
      XmlNode node = GatewayNode(getGateway(gateway));
      if (node != null)
        node = node.SelectSingleNode(name);
      return node == null ? "" : node.InnerText.Trim();
    }

    internal static string getGateway(string gateway)
    {
      return string.IsNullOrEmpty(gateway) ? Default("GATEWAY") : gateway;
    }

    internal static void checkExistanceGateway(string gateway)
    {
      if (GatewayNode(getGateway(gateway)) == null)
        throw new ResultException("Gateway [" + gateway + "] is not configured in the melnoLia client configuration file (//GATEWAYS/GATEWAY)");
    }

    internal static string getGatewayPath(string gateway)
    {
      return GatewaySetting(gateway, "Path");
    }

    internal static string getGatewayUploadPath(string gateway)
    {
      return GatewaySetting(gateway, "UploadPath");
    }

    internal static string getGatewayDownloadPath(string gateway)
    {
      return GatewaySetting(gateway, "DownloadPath");
    }

    /// <summary>
    /// The gateway's address joined with the path by a single slash.
    /// </summary>
    internal static string RequestURI(string gateway, string path)
    {
      return GatewaySetting(gateway, "Address").TrimEnd('/') + "/" + path.TrimStart('/');
    }

    internal static string getClientAuthentication(string gateway)
    {
      return GatewaySetting(gateway, "ClientAuthentication");
    }

    internal static bool getGatewayKeepAlive(string gateway)
    {
      return GatewaySetting(gateway, "KeepAlive").ToLower().Equals("yes");
    }

    internal static Guid getGatewayDefaultCertificateID(string gateway)
    {
      string text = GatewaySetting(gateway, "DefaultCertificateID");
      return text == "" ? Guid.Empty : GuidUtils.Guid(text, "DefaultCertificateID");
    }

    internal static string getCertificateSource(string gateway)
    {
      return GatewaySetting(gateway, "CertificateSource");
    }

    internal static string getCertificatePath(string gateway)
    {
      return GatewaySetting(gateway, "CertificatePath");
    }

    internal static string getCertificateFile(string gateway)
    {
      return GatewaySetting(gateway, "CertificateFile");
    }

    internal static string getCertificatePassword(string gateway)
    {
      return GatewaySetting(gateway, "CertificatePassword");
    }

    internal static string ProxyHost
    {
      get { return Default("PROXY_HOST"); }
    }

    internal static string ProxyPort
    {
      get { return Default("PROXY_PORT"); }
    }

    internal static string ProxyUserName
    {
      get { return Default("PROXY_USERNAME"); }
    }

    internal static string ProxyPassword
    {
      get { return Default("PROXY_PASSWORD"); }
    }

    /// <summary>
    /// Milliseconds to wait for the reply to a request.
    /// </summary>
    internal static int Timeout
    {
      get { return int.Parse(Default("TIMEOUT")); }
    }

    /// <summary>
    /// Milliseconds to wait for an upload or a download.
    /// </summary>
    internal static int FileTransferTimeout
    {
      get { return int.Parse(Default("FILE_TRANSFER_TIMEOUT")); }
    }

    /// <summary>
    /// The V_XML version sent with every request.
    /// </summary>
    internal static string Version
    {
      get { return Default("VERSION"); }
    }

    /// <summary>
    /// True when the configured V_XML version is 2 or a 2.x.
    /// </summary>
    internal static bool VXml2
    {
      get { return Version.StartsWith("2"); }
    }

    internal static bool AllowSetXml
    {
      get { return Default("ALLOW_SET_XML").ToLower().Equals("yes"); }
    }

    internal static string getTrack2SessionKey(string gateway, string mode)
    {
      string result;
      lock (track2SessionKeys)
        track2SessionKeys.TryGetValue(gateway + "/" + mode, out result);
      return result;
    }

    internal static void setTrack2SessionKey(string gateway, string mode, string value)
    {
      lock (track2SessionKeys)
        track2SessionKeys[gateway + "/" + mode] = value;
    }
  }
}
