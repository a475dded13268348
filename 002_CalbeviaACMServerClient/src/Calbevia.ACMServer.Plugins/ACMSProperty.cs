/*
 * A serializable key/value pair whose equality ignores letter case in both key and value. Equals
 * and GetHashCode follow the same case-insensitive rule, so equal properties hash alike.
 */
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins {


    [DataContract]
    public class ACMSProperty : System.IEquatable<ACMSProperty> {
        public ACMSProperty() {
            Key = string.Empty;
            Value = string.Empty;
        }

        public ACMSProperty(string strKey, string strValue) {
            Key = strKey;
            Value = strValue;
        }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }

        public bool Equals(ACMSProperty other) {
            // Both parts must match, ignoring case under the current culture. For example,
            // ("Mode", "ON") equals ("mode", "on") but not ("mode", "off").
            return string.Compare(Key, other.Key, true) == 0 & string.Compare(Value, other.Value, true) == 0;
        }

        public override int GetHashCode() {
            // A null key or value contributes 0 to the hash.
            return (Key == null ? 0 : System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(Key)) ^ (Value == null ? 0 : System.StringComparer.CurrentCultureIgnoreCase.GetHashCode(Value));
        }

        public override bool Equals(object obj) {
            return obj is ACMSProperty && Equals(obj as ACMSProperty);
        }
    }

}
