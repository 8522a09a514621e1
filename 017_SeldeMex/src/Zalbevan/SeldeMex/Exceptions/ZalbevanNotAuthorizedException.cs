/*
 * Internal exception type with no members of its own, so callers can catch it apart from other
 * exceptions; each constructor forwards to Exception, and the protected one serves runtime
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace Zalbevan.SeldeMex.Exceptions
{
    [Serializable]
    internal class ZalbevanNotAuthorizedException : Exception
    {
        public ZalbevanNotAuthorizedException(string message) : base(message)
        {
        }

        public ZalbevanNotAuthorizedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ZalbevanNotAuthorizedException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
        {
        }
    }
}
