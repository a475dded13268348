/*
 * Wraps a CCure object type name and converts it to and from a string ID formed by a fixed prefix
 * followed by the name.
 */
using System;

namespace CCure9kAcmServerPlugin.Identifiers
{
    public class UnitTypeIdentifier
    {
        #region Private Constants

        private const string PREFIX_ObjectType = "CCURE-V1-ObjectType-";

        #endregion Private Constants

        #region Public Properties

        public string CCureObjectType { get; private set; }

        #endregion Public Properties

        #region Constructors

        public UnitTypeIdentifier(string objectType)
        {
            CCureObjectType = objectType;
        }

        #endregion Constructors

        #region Instance Methods

        public string ToACMSId()
        {
            return ToACMSId(CCureObjectType);
        }

        #endregion Instance Methods

        #region Static Methods
        public static UnitTypeIdentifier FromACMSId(string acmsTypeID)
        {
            UnitTypeIdentifier retVal = null;
            // Null, an unprefixed string, or the bare prefix with nothing after it all return
            // null; "CCURE-V1-ObjectType-Reader" gives type "Reader".
            if (acmsTypeID != null && acmsTypeID.StartsWith(PREFIX_ObjectType))
            {
                string objectType = acmsTypeID.Substring(PREFIX_ObjectType.Length);
                if (!string.IsNullOrEmpty(objectType))
                {
                    retVal = new UnitTypeIdentifier(objectType);
                }
            }
            return retVal;
        }

        public static string ToACMSId(string ccureObjectType)
        {
            // The name is not checked, so a null type gives the bare prefix, which FromACMSId
            // turns back into null rather than an instance.
            return $"{PREFIX_ObjectType}{ccureObjectType}";
        }

        #endregion Static Methods
    }
}
