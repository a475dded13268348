using System;
using Calbevia.ACMServer.Plugins;

namespace Calbevia.ACMServer.Client
{
    /// <summary>
    /// The base of what ACMServerClient throws.
    /// </summary>
    public class ACMServerClientException : Exception
    {
        /// <summary>
        /// innerException defaults to null for errors that have no underlying exception.
        /// </summary>
        public ACMServerClientException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// An answer of the ACM Server could not be read.
    /// </summary>
    public class ACMServerSerializationException : ACMServerClientException
    {
        public ACMServerSerializationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The ACM Server could not be reached.
    /// </summary>
    public class ACMServerUnreachableException : ACMServerClientException
    {
        public ACMServerUnreachableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Something that nobody expected went wrong while talking to the ACM Server.
    /// </summary>
    public class ACMServerUnexpectedException : ACMServerClientException
    {
        public ACMServerUnexpectedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The ACM Server answered a call with an error.
    /// </summary>
    public class ACMServerSideException : ACMServerClientException
    {
        /// <summary>
        /// There is no inner exception here, because the error came back as an answer. Only the
        /// server's data and the message describe it.
        /// </summary>
        public ACMServerSideException(ACMSExceptionData data, string message)
            : base(message)
        {
            // This Data hides Exception.Data. Code that holds this object as Exception or
            // ACMServerClientException reads the base dictionary instead of this value.
            Data = data;
        }

        /// <summary>
        /// The error that the server answered with.
        /// </summary>
        public new ACMSExceptionData Data { get; }
    }

    /// <summary>
    /// The ACM Server did not give an authentication token for the client's credentials.
    /// </summary>
    public class ACMServerUnauthorizedException : ACMServerClientException
    {
        public ACMServerUnauthorizedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
