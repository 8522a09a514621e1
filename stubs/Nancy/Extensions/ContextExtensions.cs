// Stands in for Nancy (not served as a package): the exception a request ended with.
namespace Nancy.Extensions
{
    using System;

    public static class ContextExtensions
    {
        /// <summary>
        /// The exception stored under the context's "ERROR_EXCEPTION" item (by an error pipeline, or by the
        /// host when the error pipeline did not), or null.
        /// </summary>
        public static Exception GetException(this NancyContext context)
        {
            return context.Items.TryGetValue(NancyContext.ErrorExceptionKey, out var exception) ? exception as Exception : null;
        }
    }
}
