namespace melnoLia.Client.Internal
{
  /// <summary>
  /// Asks a gateway for a new Track2 session key and its MAC, under the gateway's default
  /// certificate and keep-alive setting.
  /// </summary>
  internal class VxmlTrack2SessionKeyWriter
  {
    private string mode;

    internal void GetTrack2SessionKey(string mode)
    {
      this.mode = VxmlWriter.getMode(mode);
    }

    internal VxmlReader Execute(string gateway, ResultExceptionAction resultExceptionAction)
    {
      gateway = CurrentSettings.getGateway(gateway);
      bool clientAuthentication = CurrentSettings.getClientAuthentication(gateway).ToLower().Equals("yes");
      using (VxmlWriter writer = new VxmlWriter(clientAuthentication, null, null, null, CurrentSettings.getGatewayDefaultCertificateID(gateway)))
      {
        writer.Prepare("System", "Track2SessionKey", System.Guid.Empty, mode);
        return writer.Execute(gateway, resultExceptionAction, CurrentSettings.getGatewayKeepAlive(gateway));
      }
    }
  }
}
