using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains summarised information about a <see cref="ACMSCredentialHolder"/> when performing the search operation.
    /// </summary>
    [DataContract]
    public sealed class ACMSCredentialHolderSearchResult
    {
        /// <summary>
        /// Constructs a new instance of the <see cref="ACMSCredentialHolderSearchResult"/>.
        /// </summary>
        public ACMSCredentialHolderSearchResult()
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="ACMSCredentialHolderSearchResult"/>.
        /// </summary>
        /// <param name="id">The credential holder id, unique for each credential holder.</param>
        /// <param name="name">The name of the credential holder that is presented in the user interface.</param>
        /// <param name="pictureid">The key of the picture of the credential holder.</param>
        /// <param name="credentialHolderRoles">The roles of the credential holder.</param>
        public ACMSCredentialHolderSearchResult(string id, string name, string pictureid, IEnumerable<string> credentialHolderRoles)
        {
            Id = id;
            Name = name;
            // The pictureid argument becomes PictureKey. The same key addresses both the big and
            // the small picture of the holder.
            PictureKey = pictureid;
            // The roles sequence is stored by reference, so later changes to a backing list show
            // through. It may also be null, since nothing checks it.
            CredentialHolderRoles = credentialHolderRoles;
        }

        /// <summary>
        /// Roles held by the credential holder. This is serialized like the other members, so a
        /// null sequence stays null on the receiving side.
        /// </summary>
        [DataMember]
        public IEnumerable<string> CredentialHolderRoles
        {
            get;
            set;
        }

        /// <summary>
        /// The id of the credential holder, unique within the system.
        /// </summary>
        [DataMember]
        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the cardholder.
        /// </summary>
        [DataMember]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Picture key for the credential holder. Both big and small version will be refered by this key.
        /// </summary>
        [DataMember]
        public string PictureKey
        {
            get;
            set;
        }
    }
}
