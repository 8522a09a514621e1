/*
 * Built the same way as the other internal exception: the message and inner-exception constructors
 * pass straight to Exception, and the protected SerializationInfo constructor lets serialization
 * rebuild it.
 */
using System;
using System.Runtime.Serialization;

namespace Zalbevan.SeldeMex.Exceptions
{
    [Serializable]
    internal class ZalbevanUserProfileNotFounException : Exception
    {
        public ZalbevanUserProfileNotFounException(string message) : base(message)
        {
        }

        public ZalbevanUserProfileNotFounException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ZalbevanUserProfileNotFounException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
