/*
 * Sends an XML string by HTTP POST to a configured gateway and wraps the text reply, or any
 * failure, in a VxmlReader. Execute installs a process-wide default proxy once and resolves the
 * gateway and its path. It then calls ExecuteBody, which builds the request (TLS 1.2, timeout,
 * keep-alive, optional client certificate), writes the body and returns the live response. Execute
 * reads that response to the end and disposes it. Every exception is caught and turned into a
 * VxmlReader built from a result code and message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Security.Cryptography.X509Certificates;

namespace melnoLia.Client.Internal
{
  internal class Client
  {
    /// <summary>
    /// Static, so only the first call in the process that finds a proxy host and port configured
    /// sets WebRequest.DefaultWebProxy; later calls leave it as is even if the settings change.
    /// FileTransfer keeps its own flag of the same name.
    /// </summary>
    private static bool setProxy = false;

    internal static VxmlReader Execute(string xml, string gateway,
                                      bool clientAuthentication,
                                      string certificatePath, string certificateFile, string certificatePassword, Guid certificateID,
                                      ResultExceptionAction resultExceptionAction, bool keepAlive)
    {
      string stringResult = "";
      try
      {

        if (!setProxy && !string.IsNullOrEmpty(CurrentSettings.ProxyHost) && !string.IsNullOrEmpty(CurrentSettings.ProxyPort))
        {
          // For example, host h and port 8080 give "h:8080"; the true argument makes the proxy
          // bypass local addresses.
          string proxy = CurrentSettings.ProxyHost + ":" + CurrentSettings.ProxyPort;
          // Create a new web proxy
          WebProxy webproxy = new WebProxy(proxy, true);
          webproxy.Credentials = CredentialCache.DefaultCredentials;
          WebRequest.DefaultWebProxy = webproxy;
          setProxy = true;
        }

        // The resolved gateway name is used for the path lookup and is what ExecuteBody receives.
        gateway = CurrentSettings.getGateway(gateway);
        string path = CurrentSettings.getGatewayPath(gateway);

        using (HttpWebResponse response = ExecuteBody(xml, gateway, clientAuthentication, certificatePath, certificateFile, certificatePassword, certificateID, path, "text/xml; charset=utf-8", keepAlive))
        using (Stream responseStream = response.GetResponseStream())
        {
          StreamReader sr = new StreamReader(responseStream);

          //Response from URL in text format
          stringResult = sr.ReadToEnd();
        }
      }
      catch (WebException e)
      {
        // Only a timeout gets its own result code; every other branch below reports GeneralError.
        if (e.Status == WebExceptionStatus.Timeout)
          return new VxmlReader(ResultCodeConstants.TimeoutWaitingForResponse, "Timeout waiting for response. Try again", resultExceptionAction);
        else if (e.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
          // If either proxy credential is missing, the user is told to add them; if both are set,
          // the proxy has rejected them.
          if (string.IsNullOrEmpty(CurrentSettings.ProxyUserName) || string.IsNullOrEmpty(CurrentSettings.ProxyPassword))
            return new VxmlReader(ResultCodeConstants.GeneralError, "Proxy is password protected. Update the melnoLia client configuration file and specify //DEFAULTS/PROXY_USERNAME and //DEFAULTS/PROXY_PASSWORD", resultExceptionAction);

          return new VxmlReader(ResultCodeConstants.GeneralError, "Incorrect Proxy username / password. Update the melnoLia client configuration file and specify //DEFAULTS/PROXY_USERNAME and //DEFAULTS/PROXY_PASSWORD", resultExceptionAction);
        }
        else if (e.Status == WebExceptionStatus.TrustFailure)
          return new VxmlReader(ResultCodeConstants.GeneralError, e.Message, resultExceptionAction, e);
        else
        {
          // With no inner exception, any error response body is written to the debug log line by
          // line before reporting the WebException message; otherwise the inner exception's
          // message is used.
          if (e.InnerException == null)
          {
            if (e.Response != null)
            {
              using (StreamReader sr = new StreamReader(e.Response.GetResponseStream()))
              {
                while (sr.Peek() >= 0)
                {
                  Logging.DebugWriteLine(sr.ReadLine());
                }
              }
            }
            return new VxmlReader(ResultCodeConstants.GeneralError, e.Message, resultExceptionAction);
          }
          else
            return new VxmlReader(ResultCodeConstants.GeneralError, e.InnerException.Message, resultExceptionAction);
        }
      }
      catch (Exception e)
      {
        // Unlike the trust-failure branch, the original exception is not passed on here.
        return new VxmlReader(ResultCodeConstants.GeneralError, e.Message, resultExceptionAction);
      }
      // Reached only after a successful response; the full text is handed to VxmlReader for
      // parsing.
      return new VxmlReader(stringResult, resultExceptionAction);
    }


    internal static HttpWebResponse ExecuteBody(string xml, string gateway,
                                      bool clientAuthentication,
                                      string certificatePath, string certificateFile, string certificatePassword, Guid certificateID,
                                      string path, string contentType, bool keepAlive)
    {

      // Checks that the gateway exists before its request URI is built.
      CurrentSettings.checkExistanceGateway(gateway);
      string fullPath = CurrentSettings.RequestURI(gateway, path);

      // This sets the protocol for the whole process, so every later request in it is limited to
      // TLS 1.2.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(fullPath);
      request.Credentials = CredentialCache.DefaultCredentials;

      // Check if Proxy has credentials
      string proxyUser = CurrentSettings.ProxyUserName;
      string proxyPassword = CurrentSettings.ProxyPassword;
      // Proxy credentials are applied only when both user name and password are set, and they go
      // on the shared default proxy.
      if (!string.IsNullOrEmpty(proxyUser) && !string.IsNullOrEmpty(proxyPassword))
      {
        NetworkCredential pCreds = new NetworkCredential(proxyUser, proxyPassword);

        CredentialCache pCache = new CredentialCache();
        pCache.Add(new Uri(fullPath), "Basic", pCreds);
        WebRequest.DefaultWebProxy.Credentials = pCreds;
      }
      // This uses CurrentSettings.Timeout, not the FileTransferTimeout used for uploads and
      // downloads.
      request.Timeout = CurrentSettings.Timeout;
      request.KeepAlive = keepAlive;
      request.Method = "POST";
      request.ContentType = contentType;

      // If client auth is required it will Create and assign a new client cert
      if (clientAuthentication)
        request.ClientCertificates.Add(
               CertificateHelper.GetCertificate(gateway, certificatePath, certificateFile, certificatePassword,
                                                              certificateID)
                                                            );

      // Make sure no data is sent in the header by specifying the content length
      request.ContentLength = Encoding.UTF8.GetByteCount(xml);

      // Send xml to melnoLia stream
      using (StreamWriter sw = new StreamWriter(request.GetRequestStream()))
      {
        // A StreamWriter over a stream defaults to UTF-8 without a byte-order mark, so the bytes
        // written match the ContentLength counted above; for example, "é" counts as 2 bytes and
        // writes as 2.
        sw.Write(xml);
      }

      // Get response for standard request
      // The caller owns the response and must dispose it, as Execute does with using.
      return (HttpWebResponse)request.GetResponse();
    }


  }
}
