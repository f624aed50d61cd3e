using System;
using System.Net;

namespace melnoLia.Client.Internal
{
  /// <summary>
  /// A WebClient whose requests use the given timeout and keep-alive and, with client
  /// authentication on, carry the client certificate.
  /// </summary>
  internal class WebClientEnhanced : WebClient
  {
    internal int Timeout { get; set; }
    internal bool KeepAlive { get; set; }
    internal string Gateway { get; set; }
    internal bool ClientAuthentication { get; set; }
    internal string CertificatePath { get; set; }
    internal string CertificateFile { get; set; }
    internal string CertificatePassword { get; set; }
    internal Guid CertificateID { get; set; }

    protected override WebRequest GetWebRequest(Uri address)
    {
      HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
      request.Timeout = Timeout;
      request.KeepAlive = KeepAlive;
      if (ClientAuthentication)
        request.ClientCertificates.Add(
          CertificateHelper.GetCertificate(Gateway, CertificatePath, CertificateFile, CertificatePassword, CertificateID));
      return request;
    }
  }
}
