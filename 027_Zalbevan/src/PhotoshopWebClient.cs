/*
 * A WebClient that gives each request a 5000 ms timeout and keeps the latest request in Request.
 */
using System;
using System.Net;

namespace Zalbevan
{
    public class PhotoshopWebClient : WebClient
    {
        public WebRequest Request { get; set; }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            Request = base.GetWebRequest(uri);
            Request.Timeout = 5000;

            return Request;
        }
    }
}
