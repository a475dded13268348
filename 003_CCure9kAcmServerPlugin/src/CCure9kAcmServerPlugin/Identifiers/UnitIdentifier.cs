/*
 * Packs a CCure object's type name and integer ID into one prefixed string, with the type and the
 * ID joined by a colon, and parses that string back.
 */
using System;

namespace CCure9kAcmServerPlugin.Identifiers
{
    public class UnitIdentifier
    {
        private const string PREFIX_Object = "CCURE-V1-Object-";

        public int CCureObjectID { get; private set; }
        public string CCureObjectType { get; private set; }

        public UnitIdentifier(int objectID, string objectType)
        {
            CCureObjectID = objectID;
            CCureObjectType = objectType;
        }

        public string ToACMSId()
        {
            return ToACMSId(CCureObjectType, CCureObjectID);
        }

        public static UnitIdentifier FromACMSId(string acmsID)
        {
            UnitIdentifier retVal = null;
            if (acmsID != null && acmsID.StartsWith(PREFIX_Object))
            {
                // Splitting on every colon means the remainder must hold exactly one;
                // "CCURE-V1-Object-Door:17" gives type "Door" and ID 17, but a type containing a
                // colon does not parse back and returns null.
                string[] parts = acmsID.Substring(PREFIX_Object.Length).Split(':');

                int objectID;
                if (parts.Length == 2 && int.TryParse(parts[1], out objectID))
                    retVal = new UnitIdentifier(objectID, parts[0]);
            }
            return retVal;
        }

        public static string ToACMSId(string ccureObjectType, int ccureObjectId)
        {
            return $"{PREFIX_Object}{ccureObjectType}:{ccureObjectId}";
        }
    }
}
