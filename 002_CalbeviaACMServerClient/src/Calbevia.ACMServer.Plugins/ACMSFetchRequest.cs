using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Specifies a request of a configuration, containing a credential for the ACMS in order to be identified.
    /// </summary>
    [DataContract]
    public class ACMSFetchRequest
    {
        /// <summary>
        /// Creates an instance of a fetch request.
        /// </summary>
        /// <param name="username">The username for the ACMS account.</param>
        /// <param name="password">The password for the ACMS account.</param>
        /// <param name="requestStart">The time of the request being sent.</param>
        public ACMSFetchRequest(string username, string password, DateTime requestStart)
        {
            // Username and password are wrapped into one ACMSLoginCredentials object and carried
            // as Credentials.
            Credentials = new ACMSLoginCredentials(username, password);
            RequestStart = requestStart;
        }

        /// <summary>
        /// The credentials used for the request.
        /// </summary>
        [DataMember]
        public ACMSLoginCredentials Credentials { get; set; }

        /// <summary>
        /// The time the request was sent, as supplied by the caller. No clock is read in this
        /// class.
        /// </summary>
        [DataMember]
        public DateTime RequestStart { get; set; }
    }
}
