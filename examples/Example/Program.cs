/*
 * Sends a ping and then a debit to the default gateway configured in melnoLia.xml, printing each
 * result code and description. It then writes a one-line CSV batch under the temp folder, uploads
 * it, and downloads it by the same file name into a received subfolder. Optional arguments replace
 * the merchant reference and the card number.
 */
using System;
using System.IO;
using melnoLia.Client;

namespace Example
{
    /// <summary>
    /// A ping, then a debit, sent to the default gateway of melnoLia.xml; then a small batch file
    /// uploaded and downloaded again.
    /// </summary>
    public class Program
    {
        private const string ApplicationID = "0b5a7c2e-1f3d-4e6a-8b9c-0d1e2f3a4b5c";

        public static void Main(string[] args)
        {
            Enterprise enterprise = new Enterprise();
            enterprise.ping(ApplicationID, "Test");
            enterprise.execute();
            Console.WriteLine("Ping: {0} {1}", enterprise.ResultCode, enterprise.ResultDescription);

            enterprise.reset();
            // The default reference uses DateTime.Now.Ticks, so each run sends a new one;
            // Gateway.Vxml answers a repeated command and reference with its stored result.
            enterprise.debit(ApplicationID, "Test", args.Length > 0 ? args[0] : "Order-" + DateTime.Now.Ticks);
            enterprise.setTag("Amount", "12.50");
            enterprise.setTag("CardNumber", args.Length > 1 ? args[1] : "4111111111111111");
            enterprise.setTag("CardExpiryDate", "1230");
            enterprise.execute();
            Console.WriteLine("Debit: {0} {1} RequestID {2}", enterprise.ResultCode, enterprise.ResultDescription, enterprise.getTag("RequestID"));

            string folder = Path.Combine(Path.GetTempPath(), "melnoLia-example");
            string batch = Path.Combine(folder, "batch-" + DateTime.Now.Ticks + ".csv");
            // Creating the received subfolder also creates its parent, so both the batch write and
            // the later download have a folder.
            Directory.CreateDirectory(Path.Combine(folder, "received"));
            File.WriteAllText(batch, "Order-1,12.50\n");
            FileTransfer transfer = new FileTransfer();
            transfer.Upload(batch);
            Console.WriteLine("Upload {0}: {1} {2}", Path.GetFileName(batch), transfer.ResultCode, transfer.ResultDescription);
            string received = Path.Combine(folder, "received", Path.GetFileName(batch));
            transfer.Download(received);
            Console.WriteLine("Download: {0}, {1}", transfer.ResultCode, File.Exists(received) ? File.ReadAllText(received).Trim() : "no file");
        }
    }
}
