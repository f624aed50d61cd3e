namespace melnoLia.Client
{
    /// <summary>
    /// Which replies are raised as a ResultException: only general errors (code 255), or every
    /// reply whose code is not 0.
    /// </summary>
    public enum ResultExceptionAction
    {
        ResultExceptionOnGeneralError,
        ResultExceptionOnUnsuccessful
    }
}
