/*
 * Data contract for a credential holder search, carrying the search text and a result limit as
 * serialized members.
 */
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins {

    [DataContract]
    public class ACMSSearchCredentialHoldersFilter {
        [DataMember]
        public string SearchString {
            get; set;
        }

        [DataMember]
        public int SearchLimit {
            get; set;
        }
    }
}
