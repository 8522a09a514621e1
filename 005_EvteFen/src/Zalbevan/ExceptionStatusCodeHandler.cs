/*
 * Runs for server errors where Nancy recorded an exception; the HandlesStatusCode check comes
 * first, so Handle can read the exception without a null check.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.Responses;
using System;

namespace Zalbevan
{
    //
    // Catches module exceptions and reports them as JSON responses
    //
    public class ExceptionStatusCodeHandler : IStatusCodeHandler
    {
        public Boolean HandlesStatusCode(HttpStatusCode statusCode, NancyContext context) => ((HttpStatusCode.InternalServerError == statusCode) && (context.GetException() != null));

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            // Only the message string is serialized, so the body is a bare JSON string and no
            // stack trace is sent.
            context.Response = new JsonResponse(context.GetException().Message, new DefaultJsonSerializer()) {
                StatusCode = HttpStatusCode.InternalServerError
            };
        }
    }
}
