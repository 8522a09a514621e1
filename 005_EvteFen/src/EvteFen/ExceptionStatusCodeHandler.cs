/*
 * Turns 500 responses caused by an exception into a JSON body holding the exception's message,
 * keeping the 500 status.
 */
using System;
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Extensions;
using Nancy.Responses;

namespace EvteFen
{
    public class ExceptionStatusCodeHandler : IStatusCodeHandler
    {
        public Boolean HandlesStatusCode(HttpStatusCode statusCode, NancyContext context) => statusCode == HttpStatusCode.InternalServerError &&
                                                                                             context.GetException() != null;

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            // Nancy calls Handle only after HandlesStatusCode returned true, so the exception is
            // known to be non-null here.
            var response = new JsonResponse(context.GetException().Message, new DefaultJsonSerializer());

            context.Response = response;
            response.StatusCode = HttpStatusCode.InternalServerError;
        }
    }
}
