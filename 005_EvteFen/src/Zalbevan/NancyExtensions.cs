namespace Zalbevan
{
    using System;
    using Nancy;

    public static class NancyExtensions
    {
        /// <summary>
        /// True when the request asks for details: "?details" alone, or "?details=" anything but "false" or "0".
        /// </summary>
        public static Boolean IncludeDetails(this NancyModule module)
        {
            String details = module.Request.Query.details?.Value as String;
            return details != null && !details.EqualsNoCase("false") && details != "0";
        }
    }
}
