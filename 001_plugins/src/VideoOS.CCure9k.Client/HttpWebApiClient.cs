using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace VideoOS.CCure9k.Client
{
    internal class HttpWebApiClient : HttpClient
    {
        public HttpWebApiClient(Uri baseUri, string sessionID = null)
        {
            BaseAddress = baseUri;
            // Clearing first means application/json is the only Accept value every request
            // carries.
            DefaultRequestHeaders.Accept.Clear();
            DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Without a session ID, requests go out with no session-id header.
            if (!string.IsNullOrEmpty(sessionID))
            {
                DefaultRequestHeaders.Add("session-id", sessionID);
            }
            Timeout = TimeSpan.FromMinutes(10); //this client will be mainly for Connect (which can be slow), so we need a long timeout (10 minutes)
        }
    }
}
