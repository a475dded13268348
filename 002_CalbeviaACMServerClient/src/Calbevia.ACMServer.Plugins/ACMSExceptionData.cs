using System;
using System.Runtime.Serialization;
using Calbevia.ACMServer.Client;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The error body that an ACM Server answers a failed call with.
    /// </summary>
    [DataContract]
    public class ACMSExceptionData
    {
        public ACMSExceptionData()
        {
        }

        public ACMSExceptionData(Exception exception)
        {
            // exception must not be null. GetType().Name gives the runtime type's short name
            // without a namespace, e.g. TimeoutException.
            ExceptionType = exception.GetType().Name;
            Message = exception.Message;
        }

        [DataMember]
        public string ExceptionType { get; set; }

        [DataMember]
        public string Message { get; set; }

        /// <summary>
        /// The exception that a client throws for this error of a call of the given method.
        /// </summary>
        public ACMServerClientException ToException(string methodName)
        {
            // With methodName "Get" the message reads "Get: TimeoutException: late". A null or
            // empty methodName drops the prefix.
            string where = string.IsNullOrEmpty(methodName) ? string.Empty : methodName + ": ";
            return new ACMServerSideException(this, $"{where}{ExceptionType}: {Message}");
        }
    }

    /// <summary>
    /// A system connected to, or disconnected from, its access control server.
    /// </summary>
    public class ACMSSystemConnectionStateChangedEventArgs : EventArgs
    {
        public ACMSSystemConnectionStateChangedEventArgs(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; }
    }
}
