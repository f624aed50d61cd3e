using System;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using melnoLia.Client.Internal;

namespace melnoLia.Client
{
  /// <summary>
  /// Exchanges batch files with a gateway: Upload and Download each resolve the gateway, send
  /// FileName, any tags set with setTag, Command, Version, ProductVersion and CertificateID as
  /// query parameters, and keep the parsed reply so ResultStatus, ResultCode and the other result
  /// members can read it afterwards.
  /// </summary>
  public class FileTransfer
  {
    /// <summary>
    /// Shared by every instance: once a proxy has been installed as WebRequest.DefaultWebProxy,
    /// later clients skip the proxy step, so configuration changes made after the first transfer
    /// are not applied.
    /// </summary>
    private static bool setProxy = false;

    private Guid certificateID;
    private string certificatePath;
    private string certificateFile;
    private string certificatePassword;

    private string command;
    private string gateway;
    private VxmlReader vxmlReader;
    /// <summary>
    /// Only affects replies built from errors caught here; a reply parsed from a successful upload
    /// always uses ResultExceptionOnUnsuccessful instead.
    /// </summary>
    private ResultExceptionAction resultExceptionAction = ResultExceptionAction.ResultExceptionOnGeneralError;
    private bool keepAlive = true;

    private ListDictionary additionalTags;



    public FileTransfer()
    {
    }

    public FileTransfer(string gateway, string certificateID, ResultExceptionAction resultExceptionAction)
    {
      this.Gateway = gateway;
      this.CertificateID = certificateID;
      this.ResultExceptionAction = resultExceptionAction;
    }

    public FileTransfer(ResultExceptionAction resultExceptionAction)
    {
      this.ResultExceptionAction = resultExceptionAction;
    }

    public FileTransfer(string gateway, string certificateID)
    {
      this.Gateway = gateway;
      this.CertificateID = certificateID;
    }

    public string getClientHome()
    {
      return VersionHelper.APPDIR;
    }

    /// <summary>
    /// Sets how results that are not successful are raised as exceptions
    /// <seealso cref="ResultExceptionAction" />
    /// </summary>
    public ResultExceptionAction ResultExceptionAction
    {
      set
      {
        resultExceptionAction = value;
      }
    }


    public string Gateway
    {
      set
      {
        gateway = value;
      }
      get {
        return CurrentSettings.getGateway(gateway); 
      }
    }

    public string CertificateID
    {
      set
      {
        // A null or empty value leaves the previous ID in place rather than clearing it, so
        // NewWebClient falls back to the gateway default only while no ID has ever been set.
        if (string.IsNullOrEmpty(value))
          return;

        certificateID = GuidUtils.Guid(value, "CertificateID");
      }
    }

    public string Command
    {
      set { command = value; }
    }

    public void setTag(string tagName, string tagValue)
    {
      if (additionalTags == null)
        additionalTags = new ListDictionary();
      additionalTags[tagName] = tagValue;
    }

    #region Uploaders

    /// <summary>
    /// Uploads a file to melnoLia and returns the result
    /// </summary>
    /// <param name="pathFileName">Name of the file to upload</param>
    public ResultStatus Upload(string pathFileName)
    {
      try
      {
        // Storing the resolved name lets NewWebClient and UploadZipped read the field directly;
        // the Gateway getter would resolve it again on every read.
        gateway = CurrentSettings.getGateway(gateway);
        CurrentSettings.checkExistanceGateway(gateway);
        vxmlReader = PrivateUpload(pathFileName);
        return vxmlReader.ResultStatus;
      }
      finally
      {
        // Tags apply to one call only; they are cleared even when the upload throws, so setTag
        // must be called again before every transfer.
        additionalTags = null;
      }
    }

    /// <summary>
    /// Private version of Upload(pathFileName) that:
    /// - Zips file if not a zip file already,
    /// - Uploads,
    /// - Returns any exceptions
    /// </summary>
    /// <param name="pathFileName">Name of the file to upload</param>
    private VxmlReader PrivateUpload(string pathFileName)
    {
      try
      {
        // Zip the file before uploading it
        bool deleteAfterUpload = false;
        string zippedFile;
        // A ".zip" extension is trusted as is, compared without regard to case; any other file is
        // zipped next to itself, for example "batch.csv" becomes "batch.zip", overwriting nothing
        // because ZipArchiveMode.Create fails if that file already exists.
        if (Path.GetExtension(pathFileName).ToLower() != ".zip")
        {
          zippedFile = Path.ChangeExtension(pathFileName, ".zip");
          ZipSingleFile(pathFileName, zippedFile);
          deleteAfterUpload = true;
        }
        else
          zippedFile = pathFileName;

        return UploadZipped(zippedFile, deleteAfterUpload);
      }
      catch (ResultException e)
      {
        // Errors are turned into a reply rather than thrown here; the VxmlReader receives
        // resultExceptionAction and decides whether the caller sees an exception.
        return new VxmlReader(e.Source, e.Code, e.Description, resultExceptionAction, e);
      }
      catch (Exception e)
      {
        return new VxmlReader(ResultCodeConstants.GeneralError, e.Message, resultExceptionAction, e);
      }
    }

    /// <summary>
    /// Unzips a zip file containing a single file and saves it to the destination Path
    /// </summary>
    /// <param name="zippedFile">The zip file to unzip</param>
    /// <param name="destinationPathFile">The file path where the content will be saved to</param>
    internal static void UnZipSingleFile(string zippedFile, string destinationPathFile)
    {
      using (ZipArchive archive = ZipFile.OpenRead(zippedFile))
      {
        // Only one entry is allowed so the output has a single, known name; an archive with no
        // entries writes nothing and raises no error.
        if (archive.Entries.Count > 1)
          throw new Exception("Downloaded zip file has more than one file");

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
          string destinationPath = Path.GetDirectoryName(destinationPathFile);
          if (!string.IsNullOrEmpty(destinationPath))
            Directory.CreateDirectory(destinationPath);
          // ExtractToFile without the overwrite flag throws if the destination exists, which is
          // why PrivateDownload deletes it first.
          entry.ExtractToFile(destinationPathFile);
        }
      }
    }

    /// <summary>
    /// Zips a single file
    /// </summary>
    /// <param name="fileToZip">The path of the original file</param>
    /// <param name="zipFileToCreate">The full filename of the zip file to create</param>
    internal static void ZipSingleFile(string fileToZip, string zipFileToCreate)
    {
      if (String.IsNullOrEmpty(fileToZip))
        throw new FileNotFoundException("No file specified");

      if (!File.Exists(fileToZip))
        throw new FileNotFoundException("The specified file (" + fileToZip + ") could not be found.");

      using (ZipArchive archive = ZipFile.Open(zipFileToCreate, ZipArchiveMode.Create))
      {
        // The entry keeps only the file name, without any directory, so unzipping does not
        // recreate the sender's folders.
        archive.CreateEntryFromFile(fileToZip, Path.GetFileName(fileToZip), CompressionLevel.Optimal);
      }
    }


    /// <summary>
    /// Creates new web client
    /// </summary>
    private WebClientEnhanced NewWebClient()
    {
      // If certificateID hasn't been set, get the gateway default certificateID from xml
      if (certificateID == Guid.Empty)
        certificateID = CurrentSettings.getGatewayDefaultCertificateID(Gateway);

      // Determine whether this instance is configured for client authentication
      bool clientAuthentication =
        CurrentSettings.getClientAuthentication(gateway).ToLower().Equals("yes");

      // If client authentication is set to Yes, then the Certificate must exist:
      if (clientAuthentication)
      {
        // Only existence is checked here; GetCertificate throws its own ResultException when the
        // certificate is missing, so this message shows only when a null comes back.
        if (!CertificateHelper.DoesClientCertificateExist(
                gateway,
                certificatePath, certificateFile, certificatePassword, certificateID))
          throw new ResultException("Invalid Certificate: " + certificateID);
      }

      // Setup Proxy
      if (!setProxy && !string.IsNullOrEmpty(CurrentSettings.ProxyHost) && !string.IsNullOrEmpty(CurrentSettings.ProxyPort))
      {
        // Example: host "proxy.local" and port "8080" give "proxy.local:8080"; WebProxy then
        // treats this as an address with bypass on local addresses enabled.
        string proxy = CurrentSettings.ProxyHost + ":" + CurrentSettings.ProxyPort;

        // Create a new web proxy
        WebProxy webproxy = new WebProxy(proxy, true);
        webproxy.Credentials = CredentialCache.DefaultCredentials;
        // Sets the process-wide default proxy, which every WebRequest in the process uses,
        // including the one made by Client.
        WebRequest.DefaultWebProxy = webproxy;
        setProxy = true;
      }

      // Create the web client
      WebClientEnhanced webClient = new WebClientEnhanced();
      webClient.Timeout = CurrentSettings.FileTransferTimeout;
      webClient.KeepAlive = keepAlive;
      webClient.Gateway = gateway;
      webClient.ClientAuthentication = clientAuthentication;
      webClient.CertificatePath = certificatePath;
      webClient.CertificateFile = certificateFile;
      webClient.CertificatePassword = certificatePassword;
      webClient.CertificateID = certificateID;

      return webClient;
    }

    /// <summary>
    /// Uploads the file to melnoLia and returns result
    /// </summary>
    /// <param name="pathFileName">Name of the file to upload</param>
    /// <param name="deleteAfterUpload">Deletes file after upload</param>
    private VxmlReader UploadZipped(string pathFileName, bool deleteAfterUpload)
    {
      try
      {
        // Create a new webClient
        string uploadPath = CurrentSettings.getGatewayUploadPath(gateway);
        WebClientEnhanced webClient = NewWebClient();

        // Put together POST data
        NameValueCollection postData = new NameValueCollection();
        // AddParameter drops empty names and values, so an empty command or an empty certificate
        // text is not sent at all.
        AddParameter(ref postData, "FileName", Path.GetFileName(pathFileName));

        // Run through additional tags
        if (additionalTags != null)
        {
          foreach (DictionaryEntry tag in additionalTags)
            AddParameter(ref postData, (string)tag.Key, (string)tag.Value);
        }

        // These are added after the custom tags, and Set replaces values, so a tag with one of
        // these names is overwritten by the standard value.
        AddParameter(ref postData, "Command", command);
        AddParameter(ref postData, "Version", CurrentSettings.Version);
        AddParameter(ref postData, "ProductVersion", "melnoLiaClient.NET v4.0.2");
        AddParameter(ref postData, "CertificateID", GuidUtils.Text(certificateID));

        // Parameters travel in the URL query string; the POST body carries only the multipart
        // file.
        webClient.QueryString = postData;

        string fullPath = CurrentSettings.RequestURI(gateway, uploadPath);
        Logging.DebugWriteLine("Upload {0} to {1}", pathFileName, fullPath);

        // Upload file and save response
        // Response contains vXml with success and error code and description tags
        byte[] bytResult = webClient.UploadFile(fullPath, "POST", pathFileName);
        string stringResult = Encoding.UTF8.GetString(bytResult);

        // A successful HTTP reply is still parsed for the result codes it contains; unsuccessful
        // codes there are raised as exceptions regardless of the configured action.
        return new VxmlReader(stringResult, ResultExceptionAction.ResultExceptionOnUnsuccessful);
      }
      catch (WebException e)
      {
        if (e.Status == WebExceptionStatus.Timeout)
          throw new ResultException(ResultCodeConstants.TimeoutWaitingForResponse, "Timeout waiting for response. Try again", e);
        else if (e.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
          if (string.IsNullOrEmpty(CurrentSettings.ProxyUserName) || string.IsNullOrEmpty(CurrentSettings.ProxyPassword))
            throw new ResultException(ResultCodeConstants.GeneralError, "Proxy is password protected. Update the melnoLia client configuration file and specify //DEFAULTS/PROXY_USERNAME and //DEFAULTS/PROXY_PASSWORD");

          throw new ResultException(ResultCodeConstants.GeneralError, "Incorrect Proxy username / password. Update the melnoLia client configuration file and specify //DEFAULTS/PROXY_USERNAME and //DEFAULTS/PROXY_PASSWORD");
        }
        else
        {
          if (e.InnerException == null)
          {
            if (e.Response != null)
            {
              // The error body is only logged, to help diagnose the failure; the caller receives
              // just the WebException message.
              using (StreamReader sr = new StreamReader(e.Response.GetResponseStream()))
              {
                while (sr.Peek() >= 0)
                {
                  Logging.DebugWriteLine(sr.ReadLine());
                }
              }
            }
            throw new ResultException(ResultCodeConstants.GeneralError, e.Message);
          }
          else
            throw new ResultException(ResultCodeConstants.GeneralError, e.InnerException.Message);
        }
      }
      finally
      {
        // Only the temporary zip made by PrivateUpload is deleted, success or failure; a zip
        // passed in by the caller is left alone.
        if (deleteAfterUpload)
          File.Delete(pathFileName);
      }
    }

    #endregion

    #region Downloaders


    /// <summary>
    /// Downloads the current returned file from melnoLia and saves it to the specified name
    /// </summary>
    /// <param name="pathFileName">Name of the file to save downloaded data to</param>
    public ResultStatus Download(string pathFileName)
    {
      try
      {
        gateway = CurrentSettings.getGateway(gateway);
        CurrentSettings.checkExistanceGateway(gateway);
        vxmlReader = PrivateDownload(pathFileName);
        return vxmlReader.ResultStatus;
      }
      finally
      {
        additionalTags = null;
      }
    }

    /// <summary>
    /// Passing by ref is not needed to add entries; the collection is changed in place. Values
    /// named "Password" are masked in the debug log only; they are still sent.
    /// </summary>
    private void AddParameter(ref NameValueCollection parameters, string tagName, string tagValue)
    {
      if (string.IsNullOrEmpty(tagName) || string.IsNullOrEmpty(tagValue))
        return;

      parameters.Set(tagName, tagValue);
      if (tagName == "Password")
        Logging.DebugWriteLine("{0} = {1}", tagName, "******");
      else
        Logging.DebugWriteLine("{0} = {1}", tagName, tagValue);
    }

    /// <summary>
    /// Private version of Download(pathFileName) that:
    /// - Downloads the file and unzips it, or keeps it zipped when a zip file name is given,
    /// - Returns any exceptions
    /// </summary>
    /// <param name="pathFileName">File path to where the downloaded file should save to</param>
    private VxmlReader PrivateDownload(string pathFileName)
    {
      string internalResult = "";
      string tempFileName = null;
      try
      {
        // Checked before any request is made, so an empty name never reaches the server.
        if (string.IsNullOrEmpty(pathFileName))
          throw new ApplicationException("pathFileName cannot be empty");

        string downloadPath = CurrentSettings.getGatewayDownloadPath(gateway);
        WebClientEnhanced webClient = NewWebClient();


        NameValueCollection postData = new NameValueCollection();
        AddParameter(ref postData, "FileName", Path.GetFileName(pathFileName));

        // Run through additional tags
        if (additionalTags != null)
        {
          foreach (DictionaryEntry tag in additionalTags)
            AddParameter(ref postData, (string)tag.Key, (string)tag.Value);
        }

        AddParameter(ref postData, "Command", command);
        AddParameter(ref postData, "Version", CurrentSettings.Version);
        AddParameter(ref postData, "ProductVersion", "melnoLiaClient.NET v4.0.2");
        AddParameter(ref postData, "CertificateID", GuidUtils.Text(certificateID));

        webClient.QueryString = postData;


        // Get response from URL
        tempFileName = Path.GetTempFileName();

        string fullPath = CurrentSettings.RequestURI(gateway, downloadPath);
        Logging.DebugWriteLine("Download from {0} to {1}", fullPath, tempFileName);

        webClient.DownloadFile(fullPath, tempFileName);

        // Determine if we've got an error
        bool containsError = false;
        string input = "";

        StreamReader sr = null;
        try
        {
          // The gateway signals errors by sending a V_XML document instead of a zip: only the
          // first line is inspected, and reading continues to the end only when that line starts
          // with "<V_XML>".
          sr = new StreamReader(File.OpenRead(tempFileName), Encoding.UTF8);

          // Returns xml stream if error
          sr.BaseStream.Seek(0, SeekOrigin.Begin);
          while (sr.Peek() > -1)
          {
            input += sr.ReadLine();
            if (!containsError)
            {
              if (input.StartsWith("<V_XML>"))
                containsError = true;
              else
                break;
            }
          }
        }
        catch (Exception)
        {
        }
        finally
        {
          if (sr != null)
            sr.Close();

          // An error reply is not kept as a file; its text becomes the result that is parsed
          // below.
          if (containsError)
            File.Delete(tempFileName);
        }

        if (containsError)
          internalResult = input;
        else
        {
          // Removed first because both ExtractToFile and File.Move fail when the target exists;
          // File.Delete does not fail when the file is absent.
          File.Delete(pathFileName);

          // The extension of the requested name chooses the format: "out.zip" keeps the archive,
          // "out.csv" receives the single unzipped file.
          bool zipped = Path.GetExtension(pathFileName).ToLower() == ".zip";
          if (!zipped)
          {
            // Unzip the downloaded file and save it to specified path filename
            Logging.DebugWriteLine("Unzipping {0} to {1}", tempFileName, pathFileName);
            UnZipSingleFile(tempFileName, pathFileName);
            File.Delete(tempFileName);
          }
          else
          {
            // Just move the file (keeping zip intact) to the specified path filename
            Logging.DebugWriteLine("Moving {0} to {1}", tempFileName, pathFileName);
            File.Move(tempFileName, pathFileName);
          }
        }
      }
      catch (WebException e)
      {
        if (e.Status == WebExceptionStatus.Timeout)
          return new VxmlReader(ResultCodeConstants.TimeoutWaitingForResponse, "Timeout waiting for response. Try again", resultExceptionAction, e);
        else if (e.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
          if (string.IsNullOrEmpty(CurrentSettings.ProxyUserName) || string.IsNullOrEmpty(CurrentSettings.ProxyPassword))
            return new VxmlReader(ResultCodeConstants.GeneralError, "Proxy is password protected. Update the melnoLia client configuration file and specify //DEFAULTS/PROXY_USERNAME and //DEFAULTS/PROXY_PASSWORD", resultExceptionAction);

          return new VxmlReader(ResultCodeConstants.GeneralError, "Incorrect Proxy username / password. Update the melnoLia client configuration file and specify //DEFAULTS/PROXY_USERNAME and //DEFAULTS/PROXY_PASSWORD", resultExceptionAction);
        }
        else
        {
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
      catch (ResultException e)
      {
        return new VxmlReader(e.Source, e.Code, e.Description, resultExceptionAction, e);
      }
      catch (Exception e)
      {
        return new VxmlReader(ResultCodeConstants.GeneralError, e.Message, resultExceptionAction, e);
      }
      finally
      {
        // Left behind only when the download or the unzipping failed; File.Delete ignores a file
        // that is gone.
        if (tempFileName != null)
          File.Delete(tempFileName);
      }

      // Reached on success and on a V_XML error; an empty result string means the file was saved.
      return new VxmlReader(internalResult, resultExceptionAction);
    }

    #endregion

    public ResultStatus ResultStatus
    {
      get
      {
        return vxmlReader.ResultStatus;
      }
    }

    public int ResultCode
    {
      get
      {
        return vxmlReader.ResultCode;
      }
    }

    public string ResultSource
    {
      get
      {
        return vxmlReader.ResultSource;
      }
    }

    public string ResultDescription
    {
      get
      {
        return vxmlReader.ResultDescription;
      }
    }

    public string getAttribute(string attributeName)
    {
      return vxmlReader.GetAttribute(attributeName);
    }

    public bool KeepAlive
    {
      get { return keepAlive; }
      set { keepAlive = value; }
    }

    public string CertificatePath
    {
      get
      {
        return certificatePath;
      }
      set
      {
        certificatePath = value;
      }
    }
    public string CertificateFile
    {
      get
      {
        return certificateFile;
      }
      set
      {
        certificateFile = value;
      }
    }

    public string CertificatePassword
    {
      get
      {
        return certificatePassword;
      }
      set
      {
        certificatePassword = value;
      }
    }



  }
}
