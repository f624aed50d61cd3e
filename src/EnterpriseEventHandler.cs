using melnoLia.Client.Internal;

namespace melnoLia.Client
{
    /// <summary>
    /// Raised by Enterprise.fetch() once the result of a request has been read.
    /// </summary>
    public delegate void EnterpriseEventHandler(Enterprise sender);

    /// <summary>
    /// The signature of VxmlWriter.Execute, so that Enterprise.executeAsync can run it with
    /// BeginInvoke and collect it with EndInvoke.
    /// </summary>
    internal delegate VxmlReader AsyncExecuteDelegate(string gateway, ResultExceptionAction resultExceptionAction, bool keepAlive);
}
