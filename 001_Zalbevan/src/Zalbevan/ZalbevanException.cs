namespace Zalbevan
{
    using System;

    /// <summary>
    /// An error with a ZalbevanErrorCodes code, kept as its number.
    /// </summary>
    public class ZalbevanException : Exception
    {
        public Int32 ErrorCode { get; }

        public ZalbevanException(String message, ZalbevanErrorCodes errorCode = ZalbevanErrorCodes.UnknownError)
            : base(message)
        {
            this.ErrorCode = (Int32)errorCode;
        }
    }
}
