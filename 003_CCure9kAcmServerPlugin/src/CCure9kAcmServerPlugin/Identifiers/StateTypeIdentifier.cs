using System;

namespace CCure9kAcmServerPlugin.Identifiers
{
    /// <summary>
    /// Pairs a C•CURE object type with a state code as
    /// "CCURE-V1-StateType-&lt;objectType&gt;:&lt;stateCode&gt;".
    /// </summary>
    public class StateTypeIdentifier
    {
        #region Private Constants

        /// <summary>
        /// This must remain a const, or be declared above the static fields. Those field
        /// initializers run in textual order at type initialisation and call ToACMSId, which reads
        /// this prefix.
        /// </summary>
        private const string Prefix_StateType = "CCURE-V1-StateType-";

        // Note that these constants must be public, because they *must* match the names of AcmsStates defined in states.fdql
        public static string StateTypeServerConnectedId = "StateCCureServerConnected";
        public static string StateTypeServerDisconnectedId = "StateCCureServerDisconnected";

        // Note that these constants must be public, because they *must* match the names of AcmsStates defined in states.fdql
        public static string StateTypeControllerOnlineId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Controller", "Online");
        public static string StateTypeControllerOfflineId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Controller", "Offline");

        // Note that these constants must be public, because they *must* match the names of AcmsStates defined in states.fdql
        public static string StateTypeDoorOpenId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door", "DoorOpen");
        public static string StateTypeDoorClosedId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door", "DoorClosed");
        public static string StateTypeDoorUnlockedId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door", "Unlocked");
        public static string StateTypeDoorLockedId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door", "Locked");
        public static string StateTypeDoorForcedId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door", "DoorForced");
        public static string StateTypeDoorHeldId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door", "DoorHeld");

        // Note that these constants must be public, because they *must* match the names of AcmsStates defined in states.fdql
        public static string StateTypeReaderOnlineId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Reader", "Online");
        public static string StateTypeReaderOfflineId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Reader", "Offline");

        // Note that these constants must be public, because they *must* match the names of AcmsStates defined in states.fdql
        public static string StateTypeInputActiveId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Input", "Active");
        public static string StateTypeInputInactiveId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Input", "Inactive");

        // Note that these constants must be public, because they *must* match the names of AcmsStates defined in states.fdql
        public static string StateTypeOutputActiveId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Output", "Active");
        public static string StateTypeOutputInactiveId = ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Output", "Inactive");

        #endregion Private Constants

        #region Public Properties

        public string CCureStateCode { get; private set; }
        public string CCureObjectType { get; private set; }

        #endregion Public Properties

        #region Constructors

        public StateTypeIdentifier(string objectType, string stateCode)
        {
            CCureStateCode = stateCode;
            CCureObjectType = objectType;
        }

        #endregion Constructors

        #region Instance Methods

        public string ToACMSId()
        {
            return ToACMSId(CCureObjectType, CCureStateCode);
        }

        #endregion Instance Methods

        #region Static Methods

        public static StateTypeIdentifier FromACMSId(string acmsID)
        {
            StateTypeIdentifier retVal = null;
            if (acmsID != null && acmsID.StartsWith(Prefix_StateType))
            {
                // Only the first ':' separates the parts, so the state code may contain colons but
                // the object type may not. For example, "A:B:C" gives type "A" and code "B:C".
                // Input without any colon gives null, while empty parts such as ":" are accepted.
                string[] parts = acmsID.Substring(Prefix_StateType.Length).Split(new char[] { ':' }, 2);

                if (parts.Length == 2)
                    retVal = new StateTypeIdentifier(parts[0], parts[1]);
            }

            return retVal;
        }

        /// <summary>
        /// An objectType containing ':' produces an id that FromACMSId splits at the wrong place.
        /// </summary>
        public static string ToACMSId(string objectType, string stateCode)
        {
            return $"{Prefix_StateType}{objectType}:{stateCode}";
        }

        #endregion Static Methods

    }
}
