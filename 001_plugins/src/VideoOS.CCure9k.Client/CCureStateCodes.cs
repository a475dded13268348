/*
 * Defines the state code strings and uses reflection to collect them all into a list.
 */
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.CCure9k.Client
{
    public class CCureStateCodes
    {
        public const string Online = "Online";
        public const string Offline = "Offline";

        public const string CommunicationsFailure = "CommunicationsFailure";
        public const string CommunicationsRestored = "CommunicationsRestored";

        public const string Active = "Active";
        public const string Inactive = "Inactive";
        public const string MomentaryActive = "MomentaryActive";
        public const string SetEvent = "SetEvent";
        public const string ResetEvent = "ResetEvent";
        public const string Acknowledged = "Acknowledged";

        public const string Locked = "Locked";
        public const string Unlocked = "Unlocked";
        public const string MomentaryUnlock = "MomentaryUnlock";

        public const string DoorHeld = "DoorHeld";
        public const string DoorForced = "DoorForced";
        public const string DoorClosed = "DoorClosed";
        public const string DoorOpen = "DoorOpen";

        /// <summary>
        /// Reads every public static field of type string from this class. Const fields count as
        /// static literal fields, so all 17 codes are returned, and GetValue(null) works because no
        /// instance is needed. Any new public const string is picked up automatically, while
        /// non-string or non-public fields are left out.
        /// </summary>
        public static List<string> GetAllStateCodes()
        {
            return typeof(CCureStateCodes)
                .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .Where(f => f.FieldType == typeof(string))
                .Select(fo => (string)fo.GetValue(null))
                .ToList();
        }
    }
}
