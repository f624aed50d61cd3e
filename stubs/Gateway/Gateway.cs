// Stand-in for the payment gateway, which can't be had here: a plain HTTP server on loopback that
// answers each V_XML request from what it was sent. It is no payment processor: it checks card
// numbers with the Luhn rule only, and keeps what it has answered, and the files uploaded to it,
// in memory while it runs. A file is downloaded by its name with any extension: an upload of
// batch.zip is downloaded as batch.csv or batch.zip.
//
//   mono Gateway.exe [prefix]     (prefix defaults to http://127.0.0.1:47631/, the address in
//                                  the client's melnoLia.xml)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace melnoLia.Gateway
{
  public class Gateway : IDisposable
  {
    private static readonly string[] Commands = {
      "Transaction/Authorisation", "Transaction/AuthorisationReversal", "Transaction/Debit",
      "Transaction/Credit", "Transaction/EnquiryPAN", "Enquiry/PAN", "System/Ping", "System/Track2SessionKey" };

    private readonly HttpListener listener = new HttpListener();
    /// <summary>The result given to each command and merchant reference: code, then description.</summary>
    private readonly Dictionary<string, string[]> answered = new Dictionary<string, string[]>();
    /// <summary>The zip files uploaded, by their name without extension.</summary>
    private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    private readonly byte[] macKey = new byte[32];

    public static void Main(string[] args)
    {
      string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:47631/";
      new Gateway(prefix);
      Console.WriteLine("Gateway stand-in listening on " + prefix + " (Ctrl+C stops it)");
      Thread.Sleep(Timeout.Infinite);
    }

    public Gateway(string prefix)
    {
      new RNGCryptoServiceProvider().GetBytes(macKey);
      listener.Prefixes.Add(prefix);
      listener.Start();
      new Thread(Listen) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
      listener.Close();
    }

    private void Listen()
    {
      try
      {
        while (true)
        {
          HttpListenerContext context = listener.GetContext();
          ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
        }
      }
      catch (Exception)
      {
        // The listener was closed.
      }
    }

    /// <summary>
    /// The upload and download paths exchange files; any other path takes a V_XML request.
    /// </summary>
    private void Answer(HttpListenerContext context)
    {
      HttpListenerRequest request = context.Request;
      string name = Path.GetFileNameWithoutExtension(request.QueryString["FileName"] ?? "");
      byte[] reply;
      using (MemoryStream body = new MemoryStream())
      {
        request.InputStream.CopyTo(body);
        // One request at a time, so what is kept stays whole.
        lock (files)
        {
          if (request.Url.AbsolutePath.EndsWith("/upload"))
            reply = Encoding.UTF8.GetBytes(Upload(request, name, body.ToArray()));
          else if (request.Url.AbsolutePath.EndsWith("/download"))
            reply = files.ContainsKey(name) ? files[name] : Encoding.UTF8.GetBytes(FileReply(request, "100", "Requested file is not available for download"));
          else
            reply = Encoding.UTF8.GetBytes(Vxml(Encoding.UTF8.GetString(body.ToArray())));
        }
      }
      context.Response.OutputStream.Write(reply, 0, reply.Length);
      context.Response.Close();
    }

    /// <summary>
    /// Keeps the one file of a multipart/form-data body: what lies between the end of its part's
    /// headers and the closing boundary.
    /// </summary>
    private string Upload(HttpListenerRequest request, string name, byte[] body)
    {
      if (files.ContainsKey(name))
        return FileReply(request, "101", "File has already been uploaded");
      Encoding bytes = Encoding.GetEncoding(28591);
      string text = bytes.GetString(body);
      string boundary = "\r\n--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9);
      int start = text.IndexOf("\r\n\r\n") + 4;
      files[name] = bytes.GetBytes(text.Substring(start, text.LastIndexOf(boundary) - start));
      return FileReply(request, "0", "Successful");
    }

    private static string FileReply(HttpListenerRequest request, string code, string description)
    {
      XmlDocument reply = new XmlDocument();
      XmlElement command = reply.CreateElement("FileTransfer");
      command.SetAttribute("Command", request.QueryString["Command"] ?? "");
      command.SetAttribute("FileName", request.QueryString["FileName"] ?? "");
      return Reply(reply, command, code, description, false);
    }

    /// <summary>
    /// The reply holds the request's command element with its attributes, the MerchantReference
    /// tag when the request carried one, and the Result.
    /// </summary>
    private string Vxml(string text)
    {
      XmlDocument reply = new XmlDocument();
      XmlElement command = reply.CreateElement("Request");
      string code = "255", description;
      bool previous = false;
      try
      {
        XmlDocument request = new XmlDocument();
        request.LoadXml(text);
        XmlElement sent = (XmlElement)request.DocumentElement.SelectSingleNode("*");
        command = (XmlElement)reply.ImportNode(sent, false);
        string name = sent.Name + "/" + sent.GetAttribute("Command");
        string merchantReference = sent.GetAttribute("MerchantReference");
        if (sent["MerchantReference"] != null)
        {
          command.AppendChild(reply.ImportNode(sent["MerchantReference"], true));
          merchantReference = sent["MerchantReference"].InnerText;
        }
        string key = name + "/" + merchantReference;

        if (merchantReference != "" && answered.ContainsKey(key))
        {
          code = answered[key][0];
          description = answered[key][1];
          previous = true;
        }
        else
        {
          description = Result(name, sent, command, ref code);
          if (merchantReference != "")
            answered[key] = new string[] { code, description };
        }
      }
      catch (Exception e)
      {
        description = "Invalid request: " + e.Message;
      }

      return Reply(reply, command, code, description, previous);
    }

    private static string Reply(XmlDocument reply, XmlElement command, string code, string description, bool previous)
    {
      reply.AppendChild(reply.CreateElement("V_XML")).AppendChild(command);
      XmlElement result = (XmlElement)command.AppendChild(reply.CreateElement("Result"));
      result.SetAttribute("Code", code);
      result.SetAttribute("Source", "Gateway");
      result.SetAttribute("Description", description);
      result.SetAttribute("Previous", previous ? "true" : "false");
      return reply.OuterXml;
    }

    private string Result(string name, XmlElement sent, XmlElement command, ref string code)
    {
      if (Array.IndexOf(Commands, name) < 0)
        return "Unknown command [" + name + "]";
      foreach (XmlNode cardNumber in sent.SelectNodes(".//CardNumber"))
      {
        if (!Luhn(cardNumber.InnerText.Trim()))
        {
          code = "14";
          return "Invalid card number";
        }
      }
      if (name == "System/Track2SessionKey")
      {
        byte[] sessionKey = new byte[16];
        new RNGCryptoServiceProvider().GetBytes(sessionKey);
        byte[] mac = new HMACSHA256(macKey).ComputeHash(sessionKey);
        command.AppendChild(command.OwnerDocument.CreateElement("Track2SessionKey")).InnerText = Hex(sessionKey, 16);
        command.AppendChild(command.OwnerDocument.CreateElement("MACTrack2SessionKey")).InnerText = Hex(mac, 8);
      }
      code = "0";
      return "Successful";
    }

    private static bool Luhn(string number)
    {
      int sum = 0;
      for (int i = 0; i < number.Length; i++)
      {
        char c = number[number.Length - 1 - i];
        if (c < '0' || c > '9')
          return false;
        int digit = (c - '0') * (i % 2 == 1 ? 2 : 1);
        sum += digit > 9 ? digit - 9 : digit;
      }
      return number.Length > 0 && sum % 10 == 0;
    }

    private static string Hex(byte[] bytes, int count)
    {
      return BitConverter.ToString(bytes, 0, count).Replace("-", "");
    }
  }
}
