/*
 * Exception that keeps the failed HTTP response, so a catch block can still read its status and
 * content.
 */
using System;
using System.Net.Http;

namespace VideoOS.CCure9k.Client.Exceptions
{
    /// <summary>
    /// Exception carrying the failed HTTP response
    /// </summary>
    public class HttpResponseException : ApplicationException
    {
        public HttpResponseMessage HttpResponseMessage { get; private set; }

        public HttpResponseException(HttpResponseMessage responseMessage, string message) : base(message)
        {
            HttpResponseMessage = responseMessage;
        }

        /// <summary>
        /// Reads StatusCode and ReasonPhrase while building the message, so a null responseMessage
        /// throws before the base constructor runs.
        /// </summary>
        public HttpResponseException(HttpResponseMessage responseMessage)
            : this(responseMessage, $"HTTP Response. Status: {responseMessage.StatusCode}, Reason: {responseMessage.ReasonPhrase}")
        {
        }
    }
}
