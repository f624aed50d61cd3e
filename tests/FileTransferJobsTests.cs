/*
 * Runs FileTransfer and Enterprise against the gateway of the shared GatewayFixture, each test
 * working on a two-line CSV file written into its own temporary folder. Uploads are checked for
 * leaving no archive behind, for a repeat being refused and for a local file that does not exist.
 * Downloads are checked for unpacking or keeping the archive according to the target's extension.
 * Client authentication is then switched on through Settings, first with a certificate file and
 * then with certificates added to the machine store.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace melnoLia.Client.Tests
{
  /// <summary>
  /// FileTransfer's uploads and downloads, and client-certificate authentication, against the
  /// gateway stand-in.
  /// </summary>
  public class FileTransferJobsTests : IClassFixture<GatewayFixture>, IDisposable
  {
    /// <summary>
    /// xUnit builds a new instance for each test while the fixture is shared by the whole class, so
    /// each test gets its own folder and a batch name no other upload has used, and the repeat
    /// check only fires within one test.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly string name = "batch-" + Guid.NewGuid().ToString("N");

    public FileTransferJobsTests()
    {
      // Downloads go into "in" so they never overwrite the source they are compared with.
      Directory.CreateDirectory(Path.Combine(folder, "in"));
      File.WriteAllText(Path.Combine(folder, name + ".csv"), "Order-1,12.50\r\nOrder-2,7.00\r\n");
    }

    public void Dispose()
    {
      Directory.Delete(folder, true);
    }

    [Fact]
    public void UploadZipsAndSendsAFileOnce()
    {
      FileTransfer transfer = new FileTransfer();
      transfer.Command = "Batch";
      transfer.setTag("Reference", "R1");
      Assert.Equal(ResultStatus.Successful, transfer.Upload(Path.Combine(folder, name + ".csv")));
      Assert.Equal("Batch", transfer.getAttribute("Command"));
      // A successful upload leaves no .zip beside the source file.
      Assert.False(File.Exists(Path.Combine(folder, name + ".zip")));

      // Sending the same file again is refused through the status and ResultCode, not by an
      // exception.
      Assert.Equal(ResultStatus.Unsuccessful, transfer.Upload(Path.Combine(folder, name + ".csv")));
      Assert.Equal(ResultCodeConstants.FileHasAlreadyBeenUploaded, transfer.ResultCode);

      // A source file that does not exist raises a ResultException with GeneralError instead of
      // returning Unsuccessful.
      Assert.Equal(ResultCodeConstants.GeneralError,
        Assert.Throws<ResultException>(() => transfer.Upload(Path.Combine(folder, "missing.csv"))).Code);
    }

    [Fact]
    public void DownloadUnzipsOrKeepsTheArchive()
    {
      FileTransfer transfer = new FileTransfer();
      transfer.Upload(Path.Combine(folder, name + ".csv"));

      Assert.Equal(ResultStatus.Successful, transfer.Download(Path.Combine(folder, "in", name + ".csv")));
      Assert.Equal(File.ReadAllText(Path.Combine(folder, name + ".csv")), File.ReadAllText(Path.Combine(folder, "in", name + ".csv")));
      Assert.Equal(ResultStatus.Successful, transfer.Download(Path.Combine(folder, "in", name + ".zip")));
      // Asking for a .zip target keeps the archive as received, which starts with the ZIP
      // signature "PK".
      Assert.Equal("PK", File.ReadAllText(Path.Combine(folder, "in", name + ".zip")).Substring(0, 2));

      // A name never uploaded gives Unsuccessful with RequestedFileNotAvailableForDownload and
      // creates no file.
      Assert.Equal(ResultStatus.Unsuccessful, transfer.Download(Path.Combine(folder, "in", "never.csv")));
      Assert.Equal(ResultCodeConstants.RequestedFileNotAvailableForDownload, transfer.ResultCode);
      Assert.False(File.Exists(Path.Combine(folder, "in", "never.csv")));
    }

    [Fact]
    public void ClientCertificateIsTakenFromTheFileOrTheStore()
    {
      // Every chained Set changes the same settings file, and disposing writes back the text read
      // before the first change, so all of them are undone.
      using (new Settings("//GATEWAY[@Name='Local']/ClientAuthentication", "yes")
        .Set("//GATEWAY[@Name='Local']/CertificatePath", Path.Combine(new Enterprise().getClientHome(), "data"))
        .Set("//GATEWAY[@Name='Local']/CertificateFile", "client.pfx")
        .Set("//GATEWAY[@Name='Local']/CertificatePassword", "melnoLia-test"))
      {
        Enterprise enterprise = new Enterprise();
        enterprise.ping("0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c", "Test");
        Assert.Equal(ResultStatus.Successful, enterprise.execute());
        Assert.Equal(ResultStatus.Successful, new FileTransfer().Upload(Path.Combine(folder, name + ".csv")));

        string otherID = "0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c";
        // No client certificate is issued for this ID, so execute throws with the ID in its
        // message, and a FileTransfer given the same ID fails the same way.
        enterprise = new Enterprise("Local", otherID);
        enterprise.ping(otherID, "Test");
        Assert.Contains("No available issued client certificate corresponding to the Certificate ID: " + otherID,
          Assert.Throws<ResultException>(() => enterprise.execute()).Message);
        Assert.Contains("No available issued client certificate",
          Assert.Throws<ResultException>(() => new FileTransfer("Local", otherID).Upload(Path.Combine(folder, name + ".csv"))).Message);
      }

      // The machine store: an expired certificate is refused, and one registered under the ID in
      // upper case within braces is found.
      X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
      // The finally block removes both certificates even when an assertion fails, so the machine
      // store is left as it was.
      store.Open(OpenFlags.ReadWrite);
      X509Certificate2 expired = new X509Certificate2(Path.Combine(new Enterprise().getClientHome(), "data", "expired.cer"));
      X509Certificate2 braced = new X509Certificate2(Path.Combine(new Enterprise().getClientHome(), "data", "braced.cer"));
      store.Add(expired);
      store.Add(braced);
      try
      {
        using (new Settings("//GATEWAY[@Name='Local']/ClientAuthentication", "yes")
          .Set("//GATEWAY[@Name='Local']/CertificateSource", "certificatestore"))
        {
          // The second constructor argument is the certificate ID looked up in the store when
          // execute runs.
          Enterprise enterprise = new Enterprise("Local", "3e9d1c74-5a2b-4f80-b6e1-7c0a9d2f4e35");
          enterprise.ping("0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c", "Test");
          Assert.Contains("Client Certificate is not valid", Assert.Throws<ResultException>(() => enterprise.execute()).Message);

          enterprise = new Enterprise("Local", "8a4f2c61-d03b-4e97-a5c8-1b6e2d7f9034");
          enterprise.ping("0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c", "Test");
          Assert.Equal(ResultStatus.Successful, enterprise.execute());
        }
      }
      finally
      {
        store.Remove(expired);
        store.Remove(braced);
        store.Close();
      }
    }
  }
}
