using System;
using System.Xml;

namespace melnoLia.Client.Internal
{
  /// <summary>
  /// One reply: a V_XML root holding the command element, whose Result child carries the Code,
  /// Source, Description and Previous of the result. A reply made by the client itself carries a
  /// code, a description and a source only. The constructors raise a ResultException when the
  /// action says so: code 255 always, any other code but 0 under ResultExceptionOnUnsuccessful.
  /// </summary>
  internal class VxmlReader
  {
    private int resultCode;
    private string resultSource = "melnoLia.Client";
    private string resultDescription = "";
    private bool resultPrevious;
    private string xml = "";
    private XmlElement command;

    /// <summary>
    /// An empty text is a success with no reply, as when a downloaded file has been saved.
    /// </summary>
    internal VxmlReader(string xml, ResultExceptionAction resultExceptionAction)
    {
      Exception innerException = null;
      this.xml = xml;
      if (xml != string.Empty)
      {
        try
        {
          XmlDocument reply = new XmlDocument();
          reply.LoadXml(xml);
          command = (XmlElement)reply.DocumentElement.SelectSingleNode("*");
          XmlElement result = command["Result"];
          resultCode = int.Parse(result.GetAttribute("Code"));
          resultSource = result.GetAttribute("Source");
          resultDescription = result.GetAttribute("Description");
          resultPrevious = result.GetAttribute("Previous").ToLower() == "true";
        }
        catch (Exception e)
        {
          command = null;
          resultCode = ResultCodeConstants.GeneralError;
          resultSource = "melnoLia.Client";
          resultDescription = "Invalid reply from the gateway: " + e.Message;
          innerException = e;
        }
      }
      Raise(resultExceptionAction, innerException);
    }

    internal VxmlReader(int code, string description, ResultExceptionAction resultExceptionAction)
      : this("melnoLia.Client", code, description, resultExceptionAction, null)
    {
    }

    internal VxmlReader(int code, string description, ResultExceptionAction resultExceptionAction, Exception innerException)
      : this("melnoLia.Client", code, description, resultExceptionAction, innerException)
    {
    }

    internal VxmlReader(string source, int code, string description, ResultExceptionAction resultExceptionAction, Exception innerException)
    {
      resultSource = source;
      resultCode = code;
      resultDescription = description;
      Raise(resultExceptionAction, innerException);
    }

    private void Raise(ResultExceptionAction resultExceptionAction, Exception innerException)
    {
      if (resultCode == ResultCodeConstants.GeneralError
          || (resultExceptionAction == ResultExceptionAction.ResultExceptionOnUnsuccessful && resultCode != ResultCodeConstants.Successful))
        throw new ResultException(resultCode, resultSource, resultDescription, innerException, resultPrevious);
    }

    internal ResultStatus ResultStatus
    {
      get
      {
        if (resultCode == ResultCodeConstants.Successful)
          return ResultStatus.Successful;
        if (resultCode == ResultCodeConstants.GeneralError)
          return ResultStatus.GeneralError;
        return ResultStatus.Unsuccessful;
      }
    }

    internal int ResultCode
    {
      get { return resultCode; }
    }

    internal string ResultSource
    {
      get { return resultSource; }
    }

    internal string ResultDescription
    {
      get { return resultDescription; }
    }

    internal bool ResultPrevious
    {
      get { return resultPrevious; }
    }

    /// <summary>
    /// The text of a child tag of the command element, or "" when there is none.
    /// </summary>
    internal string GetTag(string tagName)
    {
      XmlElement tag = command == null ? null : command[tagName];
      return tag == null ? "" : tag.InnerText;
    }

    /// <summary>
    /// An attribute of the command element, or "" when there is none.
    /// </summary>
    internal string GetAttribute(string attributeName)
    {
      return command == null ? "" : command.GetAttribute(attributeName);
    }

    internal string GetXml()
    {
      return xml;
    }
  }
}
