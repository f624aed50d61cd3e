/*
 * An exception that carries a numeric result code, a description and a source. Callers such as
 * FileTransfer catch it and turn its fields into a VxmlReader. Constructors without a code use
 * GeneralError, and constructors without a source use "melnoLia.Client". Constructors that take a
 * code prefix the base message with the code in brackets. Serialization stores Code and
 * Description only, so a deserialized instance has previous set to false.
 */
using System;
using System.Runtime.Serialization;

namespace melnoLia.Client
{
  [Serializable()]
  public sealed class ResultException : ApplicationException
  {
    private int code;
    private string description;

    public int Code
    {
      get
      {
        return code;
      }
    }

    [Obsolete("Use Code instead of Number")]
    public string Number
    {
      get
      {
        // Codes of zero or less, or above GeneralError, return a text message instead of a hex
        // number.
        if (code <= 0 || code > ResultCodeConstants.GeneralError)
          return "Invalid Exception Result Code:" + code;
        else if (code == ResultCodeConstants.GeneralError)
          return "0x80046000";
        else
        {
          // The code is padded to two hex digits. For example, 10 formats as " a", the space
          // becomes 0, and the result is "0x8004900a"; 26 gives "0x8004901a".
          return string.Format("0x800490{0,2:x}", code).Replace(" ", "0");
        }
      }
    }

    public string Description
    {
      get
      {
        return description;
      }
    }

    public bool Previous
    {
      get
      {
        return previous;
      }
    }

    private bool previous = false;

    public ResultException()
      : base("An melnoLia Client exception occured")
    {
      description = "An melnoLia Client exception occured";
      code = ResultCodeConstants.GeneralError;
      this.Source = "melnoLia.Client";
    }

    public ResultException(string description)
      : base(description)
    {
      this.description = description;
      code = ResultCodeConstants.GeneralError;
      this.Source = "melnoLia.Client";
    }

    internal ResultException(string source, string description, Exception innerException)
      : base(description, innerException)
    {
      this.description = description;
      code = ResultCodeConstants.GeneralError;
      this.Source = source;
    }

    internal ResultException(string source, string description, Exception innerException, bool previous)
      : base(description, innerException)
    {
      this.description = description;
      code = ResultCodeConstants.GeneralError;
      this.Source = source;
      this.previous = previous;
    }

    /// <summary>
    /// The base Message becomes, for example, "[5] x" for code 5 and description "x", while
    /// Description keeps only "x".
    /// </summary>
    internal ResultException(int code, string description, Exception innerException)
      : base("[" + code.ToString() + "] " + description, innerException)
    {
      this.description = description;
      this.code = code;
      this.Source = "melnoLia.Client";
    }

    internal ResultException(int code, string description)
      : base("[" + code.ToString() + "] " + description)
    {
      this.description = description;
      this.code = code;
      this.Source = "melnoLia.Client";
    }

    internal ResultException(int code, string source, string description, Exception innerException)
      : base("[" + code.ToString() + "] " + description, innerException)
    {
      this.description = description;
      this.code = code;
      this.Source = source;
    }

    internal ResultException(int code, string source, string description, Exception innerException, bool previous)
      : base("[" + code.ToString() + "] " + description, innerException)
    {
      this.description = description;
      this.code = code;
      this.Source = source;
      this.previous = previous;
    }


    internal ResultException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
      // Reads the two values that GetObjectData writes under the same names.
      code = (int)info.GetValue("Code", typeof(int));
      description = (string)info.GetValue("Description", typeof(string));
    }

    [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("Code", Code);
      info.AddValue("Description", description);
      base.GetObjectData(info, context);
    }
  }
}
