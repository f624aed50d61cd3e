namespace melnoLia.Client
{
    /// <summary>
    /// The status of a reply, derived from its code: 0 is Successful, 255 is GeneralError and any
    /// other code is Unsuccessful.
    /// </summary>
    public enum ResultStatus
    {
        Successful,
        Unsuccessful,
        GeneralError
    }
}
