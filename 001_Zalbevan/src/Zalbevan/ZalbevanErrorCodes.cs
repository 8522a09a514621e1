namespace Zalbevan
{
    /// <summary>
    /// Result and error codes. Success is 0, and NoError is the same value: callers test "!= 0",
    /// and compare ExecuteCloudOperation's Success against NoError.
    /// </summary>
    public enum ZalbevanErrorCodes
    {
        Success = 0,
        NoError = Success,
        Generic = 1,
        Unknown = 2,
        UnknownError = 3,
        UnknownErrorCode = 4,
        MissingArgument = 5,
        NoContent = 6,
        WebException = 7,
        EmailNotAvaialble = 8,
        CustomError = 9,
        TwoFactorCode = 10,
        NoAccessToCloudProfile = 11,
    }
}
