using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace melnoLia.Client.Internal
{
  public class CertificateHelper
  {
    private CertificateHelper()
    {
    }

    private static bool IsCurrent(X509Certificate2 cert)
    {
      if (cert.NotBefore <= DateTime.Now && DateTime.Now <= cert.NotAfter)
        return true;
      else
        return false;
    }

    private static string getSubjectCN(X509Certificate2 cert)
    {
      return getTag(cert.Subject, "CN");
    }

    private static string getIssuerCN(X509Certificate2 cert)
    {
      return getTag(cert.Issuer, "CN");
    }

    /// <summary>
    /// Splits on commas and equal signs, so a value that itself contains a comma or an equal sign
    /// is not found; values are returned untrimmed, and "" when the tag is absent.
    /// </summary>
    private static string getTag(string certificateData, string tag)
    {
      string[] astringTags = certificateData.Split(',');
      foreach (string stringTag in astringTags)
      {
        string[] keyValue = stringTag.Split('=');
        if (keyValue.Length != 2)
          continue;

        if (keyValue[0].Trim() == tag)
          return keyValue[1];
      }

      return "";
    }



    /// <summary>
    /// Opens the client certificate matching the specified Guid
    /// </summary>
    /// <param name="certificateID">The Guid of the Client Certificate</param>
    public static X509Certificate2 LoadClientCertFromFile(string certificatePath, string certificateFile, string certificatePassword, Guid certificateID)
    {
      bool clientCertValid = false;
      string subjectCN = GuidUtils.Text(certificateID);
      X509Certificate2 certClient = null;

      // 1. Find ClientCert within the certificate file
      X509Certificate2Collection certCollection = new X509Certificate2Collection();
      // Read private key and certificate from file
      certCollection.Import(Path.Combine(certificatePath, certificateFile), certificatePassword, X509KeyStorageFlags.MachineKeySet);

      X509Certificate2Enumerator enumerator = certCollection.GetEnumerator();
      while (enumerator.MoveNext())
      {
        X509Certificate2 clientCertTemp = enumerator.Current;
        // The subject CN must equal the certificate ID text exactly; when several match, the last
        // one in the file wins.
        if (getSubjectCN(clientCertTemp) == subjectCN)
        {
          certClient = clientCertTemp;
          clientCertValid = true;
        }
      }

      // 2. Ensure we found a client cert
      if (certClient == null)
      {
        throw new ResultException("No available issued client certificate corresponding to the Certificate ID: " + subjectCN
        + "\r\nCorrect the CertificateID");
      }
      // Set together with certClient, so this check never fails once the null check above has
      // passed.
      if (!clientCertValid)
      {
        throw new ResultException("Client Certificate is not valid, Certificate ID: " + subjectCN + "\r\n");
      }

      return certClient;
    }

    /// <summary>
    /// Opens the client certificate matching the specified Guid
    /// </summary>
    /// <param name="certificateID">The Guid of the Client Certificate</param>
    public static X509Certificate2 LoadClientCertFromCertStore(Guid certificateID)
    {
      // Converting a Guid never yields an empty string, so this check never throws; Guid.Empty
      // still reaches the search.
      if (String.IsNullOrEmpty(Convert.ToString(certificateID)))
        throw new ResultException("ClientCertificate must correspond to a non empty CertificateID");

      bool clientCertValid = false;
      string subjectCN = GuidUtils.Text(certificateID);
      X509Certificate2 certClient = null;

      // 1. Find ClientCert within our cert store
      X509Store certStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
      certStore.Open(OpenFlags.ReadOnly);

      X509Certificate2Collection certCollection = certStore.Certificates.Find(X509FindType.FindBySubjectName, subjectCN, false);
      // Falls back to the ID in upper case within braces, and the CN comparison below accepts
      // either form.
      if (certCollection.Count == 0) // CertID might be registered as upper case GUID
        certCollection = certStore.Certificates.Find(X509FindType.FindBySubjectName, "{" + subjectCN.ToUpper() + "}", false);

      try
      {
        X509Certificate2Enumerator enumerator = certCollection.GetEnumerator();
        while (enumerator.MoveNext())
        {
          X509Certificate2 clientCertTemp = enumerator.Current;
          string certCN = getSubjectCN(clientCertTemp);
          // The last current certificate wins; an expired one is kept only while none is current.
          if ((certCN == subjectCN || certCN == "{" + subjectCN.ToUpper() + "}") && (IsCurrent(clientCertTemp) || !clientCertValid))
          {
            certClient = clientCertTemp;
            clientCertValid = IsCurrent(clientCertTemp);
          }
        }
      }
      finally
      {
        // The store is closed even if enumeration throws; the certificates already found remain
        // usable.
        certStore.Close();
      }

      // 2. Ensure we found a client cert
      if (certClient == null)
      {
        throw new ResultException("No available issued client certificate corresponding to the Certificate ID: " + subjectCN
        + "\r\nCorrect the CertificateID");
      }
      if (!clientCertValid)
      {
        throw new ResultException("Client Certificate is not valid, Certificate ID: " + subjectCN + "\r\n");
      }

      return certClient;
    }

    public static X509Certificate2 GetCertificate(string gateway, string certificatePath, string certificateFile, string certificatePassword, Guid certificateID)
    {
      // Get the certificate source from the <CertificateSource> tag
      string certificateSource = CurrentSettings.getCertificateSource(gateway);

      //If did not find CertificateSource with key - tag <CertificateSource> in melnoLia.xml - certificatestore is used by default
      if (string.IsNullOrEmpty(certificateSource))
        certificateSource = "certificatestore";

      if (certificateSource.ToLower().Equals("certificatestore"))
      {
        return CertificateHelper.LoadClientCertFromCertStore(certificateID);
      }
      else
      {
        // Each value passed in takes precedence; the gateway setting is used only when it is
        // empty, and the first missing value stops with its own message.
        if (string.IsNullOrEmpty(certificatePath))
          certificatePath = CurrentSettings.getCertificatePath(gateway);

        if (string.IsNullOrEmpty(certificatePath))
          throw new ResultException("Certificate path not set");

        if (string.IsNullOrEmpty(certificateFile))
          certificateFile = CurrentSettings.getCertificateFile(gateway);

        if (string.IsNullOrEmpty(certificateFile))
          throw new ResultException("Certificate file not set");

        if (string.IsNullOrEmpty(certificatePassword))
          certificatePassword = CurrentSettings.getCertificatePassword(gateway);

        if (string.IsNullOrEmpty(certificatePassword))
          throw new ResultException("Certificate password not set");

        if (GuidUtils.IsEmpty(certificateID))
          certificateID = CurrentSettings.getGatewayDefaultCertificateID(gateway);

        if (GuidUtils.IsEmpty(certificateID))
          throw new ResultException("Certificate Id not set");

        return CertificateHelper.LoadClientCertFromFile(certificatePath, certificateFile, certificatePassword, certificateID);
      }
    }

    /// <summary>
    /// GetCertificate either returns a certificate or throws, so this method in effect never
    /// returns false.
    /// </summary>
    internal static bool DoesClientCertificateExist(string gateway, string certificatePath, string certificateFile, string certificatePassword, Guid certificateID)
    {
      return CertificateHelper.GetCertificate(gateway, certificatePath, certificateFile, certificatePassword, certificateID) != null;
    }


  }
}
