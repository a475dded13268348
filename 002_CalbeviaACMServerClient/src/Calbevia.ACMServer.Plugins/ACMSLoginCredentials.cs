using System.Linq;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Specifies that an element requires a login mechanism based on information from the access control system.
    /// </summary>
    [DataContract]
    public class ACMSLoginCredentials
    {
        /// <summary>
        /// Creates an instance of a login credential object.
        /// </summary>
        /// <param name="username">Username for the login.</param>
        /// <param name="password">Password for the login.</param>
        public ACMSLoginCredentials(string username, string password)
        {
            // Both values are stored as given; null or empty is not rejected.
            Username = username;
            Password = password;
        }

        /// <summary>
        /// The username for the login.
        /// </summary>
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// The password or key for the login.
        /// </summary>
        [DataMember]
        public string Password { get; set; }
    }
}
