/*
 * Holds the plugin's string constants, grouped only by the nested classes; nothing here holds
 * state. They cover property keys written on events and credential holders, and icon keys for
 * servers, doors, readers, controllers, inputs and outputs. Icon keys are either built-in ACM keys
 * or image file names. The file also holds the labels and descriptions of the connection profile
 * fields checked by ConnectionProfileValidation.
 */
using Calbevia.ACMServer.Plugins;

namespace CCure9kAcmServerPlugin
{
    internal class Constants
    {
        /// <summary>
        /// Keys for properties attached to ACM objects. The Event_ keys carry the optional
        /// performance metrics that EventManager adds when diagnostics are enabled.
        /// </summary>
        public class Properties
        {
            /// <summary>
            /// Each journal event gets the next value of a counter and the value before it, e.g. 42
            /// and 41.
            /// </summary>
            public static readonly string Event_PluginProcessedSequenceNumber = "PluginProcessedSequenceNumber";
            public static readonly string Event_PluginProcessedPreviousSequenceNumber = "PluginProcessedPreviousSequenceNumber";
            /// <summary>
            /// PluginCaptureTime and PluginProcessedTime hold GetSystemTimePreciseAsFileTime
            /// readings. The first is taken when a journal notification arrives and the second just
            /// before its events are fired. AccessControlCaptureTime holds the CCure timestamp as a
            /// file time.
            /// </summary>
            public static readonly string Event_PluginCaptureTime = "PluginCaptureTime";
            public static readonly string Event_PluginProcessedTime = "PluginProcessedTime";
            public static readonly string Event_AccessControlCaptureTime = "AccessControlCaptureTime";

            /// <summary>
            /// Credential holder keys. EventManager writes card numbers read from a journal message
            /// under the same CardNumbers text.
            /// </summary>
            public static readonly string CredentialHolder_CardNumbers = "CardNumbers";
            public static readonly string CredentialHolder_Description = "Description";
            public static readonly string CredentialHolder_Enabled = "Enabled";
            public static readonly string CredentialHolder_OperatorID = "OperatorID";
            public static readonly string CredentialHolder_OperatorName = "OperatorName";

            public const string Door_ShuntTime = "ShuntTime";

            /// <summary>
            /// EventType_GUID and Unit_GUID are the same key; EventManager.ExtractSourceId matches
            /// units by a property named GUID.
            /// </summary>
            public const string EventType_GUID = "GUID";

            public const string Unit_GUID = "GUID";
        }

        /// <summary>
        /// Values taken from ACMSBuiltInIconKeys refer to icons ACM provides. The .png values are
        /// file names, used for event, manual command, reader, input and output icons.
        /// </summary>
        internal class Icons
        {
            public static readonly string None = ACMSBuiltInIconKeys.None;
            public static readonly string Event = "Event.png";
            public static readonly string ManualCommand = "ManualCommand.png";

            public static readonly string Server_Unknown = ACMSBuiltInIconKeys.ServerUnknown;
            public static readonly string Server_Online = ACMSBuiltInIconKeys.ServerConnected;
            public static readonly string Server_Offline = ACMSBuiltInIconKeys.ServerDisconnected;

            public static readonly string Door_Unknown = ACMSBuiltInIconKeys.DoorUnknown;
            public static readonly string Door_Closed = ACMSBuiltInIconKeys.DoorClosed;
            public static readonly string Door_Closed_Locked = ACMSBuiltInIconKeys.DoorClosedLocked;
            public static readonly string Door_Closed_Unlocked = ACMSBuiltInIconKeys.DoorClosedUnlocked;
            public static readonly string Door_Open_Locked = ACMSBuiltInIconKeys.DoorOpenLocked;
            public static readonly string Door_Open_Unlocked = ACMSBuiltInIconKeys.DoorOpenUnlocked;
            public static readonly string Door_Open = ACMSBuiltInIconKeys.DoorOpen;
            public static readonly string Door_Error = ACMSBuiltInIconKeys.DoorError;

            public static readonly string Reader_Unknown = "Reader_Unknown.png";
            public static readonly string Reader_Online = "Reader_Online.png";
            public static readonly string Reader_Offline = "Reader_Offline.png";

            public static readonly string Controller_Unknown = ACMSBuiltInIconKeys.ControllerUnknown;
            public static readonly string Controller_Online = ACMSBuiltInIconKeys.ControllerConnected;
            public static readonly string Controller_Offline = ACMSBuiltInIconKeys.ControllerDisconnected;

            public static readonly string Input_Unknown = "Input_Unknown.png";
            public static readonly string Input_Active = "Input_Active.png";
            public static readonly string Input_Inactive = "Input_Inactive.png";

            public static readonly string Output_Unknown = "Output_Unknown.png";
            public static readonly string Output_Active = "Output_Active.png";
            public static readonly string Output_Inactive = "Output_Inactive.png";
        }

        /// <summary>
        /// Labels and descriptions shown for connection profile fields and passed to the validators
        /// in ConnectionProfileValidation.Validate.
        /// </summary>
        public const string CONN_PROFILE_NAME__LABEL = "Connection Profile";
        public const string CONN_PROFILE_NAME__DESC = "Name of the connection profile. This is typically the fully-qualified domain name of the ACM Server machine.";
        public const string VICTOR_WEBSERVICE_MACHINE_NAME__LABEL = "Victor Web Service – Host";
        public const string VICTOR_WEBSERVICE_MACHINE_NAME__DESC = "Name of the computer hosting the CCure Victor web service.";
        public const string VICTOR_WEBSERVICE_MACHINE_PORT__LABEL = "Victor Web Service – Port";
        public const string VICTOR_WEBSERVICE_MACHINE_PORT__DESC = "The port number used to connect to the CCure Victor web service.";
        public const string VICTOR_WEBSERVICE_MACHINE_HTTPS__LABEL = "Victor Web Service – Use HTTPS";
        public const string VICTOR_WEBSERVICE_MACHINE_HTTPS__DESC = "Whether to use Https or not to connect to the CCure Victor web service.";
        public const string VICTOR_WEBSERVICE_USER_NAME__LABEL = "Victor Web Service – User";
        public const string VICTOR_WEBSERVICE_USER_NAME__DESC = "User name to login to the CCure Victor web service.";
        public const string VICTOR_WEBSERVICE_PASSWORD__LABEL = "Victor Web Service – Password";
        public const string VICTOR_WEBSERVICE_PASSWORD__DESC = "Password to login to the CCure Victor web service.";

        public const string DIAGNOSTICS_PERFORMANCE_METRICS__LABEL = "Options - Enable performance metrics (diagnostics)";
        public const string DIAGNOSTICS_PERFORMANCE_METRICS__DESC = "Enable performance metrics to be added to event metadata";

        /// <summary>
        /// The interval field is validated as a byte, so values range from 0 to 255 seconds.
        /// </summary>
        public const string STATES_POLLING_INTERVAL_SECONDS__LABEL = "Options – States polling interval (seconds)";
        public const string STATES_POLLING_INTERVAL_SECONDS__DESC = "Interval for state polling (in seconds).";
    }
}
