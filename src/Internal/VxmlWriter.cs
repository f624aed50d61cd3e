/*
 * Holds one request as an XmlDocument while it is built, then passes its text to Client.Execute
 * together with the certificate settings stored by the constructor. Prepare must run first: it
 * creates the document and the command element and sets current, which the other builders write at
 * and which is null until then. OpenElement moves current down into a new child and CloseElement
 * moves it back to the parent, so each open needs its close before Execute. Calling Prepare again
 * replaces the whole request.
 */
using System;
using System.Xml;

namespace melnoLia.Client.Internal
{
  /// <summary>
  /// Builds one V_XML request: the V_XML root carries the Version and CertificateID, and one
  /// command element, named after its category, carries Command, ApplicationID, Mode and a new
  /// RequestID; tags, attributes and nested elements are added at the element now open.
  /// </summary>
  internal class VxmlWriter : IDisposable
  {
    private bool clientAuthentication;
    private string certificatePath;
    private string certificateFile;
    private string certificatePassword;
    private Guid certificateID;

    private XmlDocument request;
    private XmlElement current;

    internal VxmlWriter(bool clientAuthentication, string certificatePath, string certificateFile, string certificatePassword, Guid certificateID)
    {
      this.clientAuthentication = clientAuthentication;
      this.certificatePath = certificatePath;
      this.certificateFile = certificateFile;
      this.certificatePassword = certificatePassword;
      this.certificateID = certificateID;
    }

    /// <summary>
    /// Only "Test" and "Live" are modes, with exact case.
    /// </summary>
    internal static string getMode(string mode)
    {
      if (mode != "Test" && mode != "Live")
        throw new ResultException("Invalid mode [" + mode + "]. Mode can only be 'Test' or 'Live'");
      return mode;
    }

    internal void Prepare(string category, string command, Guid applicationID, string mode)
    {
      request = new XmlDocument();
      XmlElement root = request.CreateElement("V_XML");
      root.SetAttribute("Version", CurrentSettings.Version);
      root.SetAttribute("CertificateID", GuidUtils.Text(certificateID));
      request.AppendChild(root);

      current = request.CreateElement(category);
      current.SetAttribute("Command", command);
      current.SetAttribute("ApplicationID", GuidUtils.Text(applicationID));
      current.SetAttribute("Mode", mode);
      // Each Prepare draws a new RequestID in the D form of 36 characters, so each prepared
      // request carries its own.
      current.SetAttribute("RequestID", GuidUtils.Text(Guid.NewGuid()));
      root.AppendChild(current);
    }

    internal void SetAttribute(string attributeName, string attributeValue)
    {
      current.SetAttribute(attributeName, attributeValue);
    }

    internal void SetTag(string tagName, string tagValue)
    {
      // Each call appends another child, so setting the same tag twice gives two elements;
      // InnerText stores the value as escaped XML text.
      current.AppendChild(request.CreateElement(tagName)).InnerText = tagValue;
    }

    internal void OpenElement(string elementName)
    {
      current = (XmlElement)current.AppendChild(request.CreateElement(elementName));
    }

    internal void SetValue(string val)
    {
      // The text is appended, so several calls at one element join their values in order.
      current.AppendChild(request.CreateTextNode(val));
    }

    internal void CloseElement()
    {
      // Close only elements opened by OpenElement: above the command element the parent is the
      // V_XML root, and above that the document, which is not an XmlElement.
      current = (XmlElement)current.ParentNode;
    }

    internal string getLoggableRequest()
    {
      return request == null ? "" : request.OuterXml;
    }

    internal VxmlReader Execute(string gateway, ResultExceptionAction resultExceptionAction, bool keepAlive)
    {
      return Client.Execute(getLoggableRequest(), gateway, clientAuthentication,
                            certificatePath, certificateFile, certificatePassword, certificateID,
                            resultExceptionAction, keepAlive);
    }

    public void Dispose()
    {
      request = null;
      current = null;
    }
  }
}
