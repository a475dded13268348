/*
 * Lists the full names of the journal message types and converts between each full name and its
 * short form. Both directions use one private dictionary that is filled once when the class is
 * first used. Each lookup walks the entries and compares strings. If no entry matches, the input
 * is handed back unchanged, so callers can pass either form without checking which one they hold.
 */
using System.Collections.Generic;
using System.Linq;

namespace VideoOS.CCure9k.Client
{
    public class CCureJournalTypes
    {
        #region FullJournalType
        /// <summary>
        /// Most full names end in a dotted path, and that last part becomes the short name in the
        /// table below.
        /// </summary>
        public const string JournalVideoClip = "AD.Common.VideoObjectsResources.JournalVideoClip";
        public const string SystemError = "SoftwareHouse.CrossFire.Common.LogMessageFormats.SystemError";
        public const string SystemActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.SystemActivity";
        public const string JournalPointOfSales = "AD.Enterprise.Common.POS.JournalPointOfSales";
        public const string JournalVideoView = "AD.Common.VideoObjectsResources.JournalVideoView";
        public const string GeneralPurposeInterfaceActivity = "SoftwareHouse.CrossFire.GPI.JournalMessage.GeneralPurposeInterfaceActivity";
        public const string JournalRemotePushUpdate = "AD.Common.VideoObjectsResources.JournalRemotePushUpdate";
        public const string JournalSystemError = "ACVS.Enterprise.Common.Journal.JournalSystemError";
        public const string JournalVideoAlarm = "AD.Common.VideoObjectsResources.JournalVideoAlarm";
        public const string OperatorLogin = "SoftwareHouse.CrossFire.Common.LogMessageFormats.OperatorLogin";
        public const string JournalLogGeneralMessageType = "ACVS.Enterprise.Common.Journal.JournalLogGeneralMessageType";
        public const string JournalIncident = "AD.Common.VideoObjectsResources.JournalIncident";
        public const string JournalDeviceDiscovery = "AD.Common.VideoObjectsResources.JournalDeviceDiscovery";
        public const string DeviceError = "SoftwareHouse.NextGen.Common.Shared.DeviceError";
        public const string LogMigrationActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.LogMigrationActivity";
        public const string ObjectChangedState = "SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState";
        public const string NetVideoActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.NetVideoActivity";
        public const string FirmwareFlashActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.FirmwareFlashActivity";
        public const string DoubleSwipe = "SoftwareHouse.NextGen.Common.LogMessageFormats.DoubleSwipe";
        public const string DeviceActivity = "SoftwareHouse.NextGen.Common.Shared.DeviceActivity";
        public const string CardRejected = "SoftwareHouse.NextGen.Common.LogMessageFormats.CardRejected";
        /// <summary>
        /// This value has no dotted prefix, so its full and short forms are the same text. Both
        /// lookups return it unchanged.
        /// </summary>
        public const string EmailErrorWithIssuerActivity = "EmailErrorWithIssuerActivity";
        public const string CardAdmitted = "SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted";
        public const string EmailErrorActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.EmailErrorActivity";
        public const string IntrusionZoneError = "SoftwareHouse.NextGen.Common.LogMessageFormats.IntrusionZoneError";
        public const string ManualActionActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.ManualActionActivity";
        public const string GuardTourActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.GuardTourActivity";
        public const string OperatorActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.OperatorActivity";
        public const string KeypadCommandActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.KeypadCommandActivity";
        public const string TemporaryCredentialActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.TemporaryCredentialActivity";
        public const string VisitorManagementActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.VisitorManagementActivity";
        public const string IntrusionZoneActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.IntrusionZoneActivity";
        public const string AreaActivity = "SoftwareHouse.NextGen.Common.LogMessageFormats.AreaActivity";
        public const string BadgeMessage = "SoftwareHouse.CrossFire.Common.LogMessageFormats.BadgeMessage";
        public const string LogMessage = "SoftwareHouse.CrossFire.Common.LogMessageFormats.LogMessage";
        public const string LogAuditTriggerActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.LogAuditTriggerActivity";
        public const string EventAssessMessage = "SoftwareHouse.CrossFire.Common.LogMessageFormats.EventAssessMessage";
        public const string ApplicationServerActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.ApplicationServerActivity";
        public const string LogJournalTriggerActivity = "SoftwareHouse.CrossFire.Common.LogMessageFormats.LogJournalTriggerActivity";
        public const string NVR4DeviceActivity = "ConnectedPro.Common.VideoEdge4.Common.NVR4DeviceActivity";
        #endregion
        #region ShortJournalType
        /// <summary>
        /// Maps each full name to its short name, with each short value appearing once, so the
        /// reverse lookup is unambiguous. The initializer uses indexer syntax, so a repeated key
        /// would silently overwrite the earlier entry instead of throwing. To add a journal type,
        /// declare its const above and add one entry here. Both conversion methods then handle it.
        /// </summary>
        private static Dictionary<string, string> _journalTypes = new Dictionary<string, string>
        {
            [JournalVideoClip] = "JournalVideoClip",

            [SystemError] = "SystemError",
            [SystemActivity] = "SystemActivity",
            [JournalPointOfSales] = "JournalPointOfSales",
            [JournalVideoView] = "JournalVideoView",
            [GeneralPurposeInterfaceActivity] = "GeneralPurposeInterfaceActivity",
            [JournalRemotePushUpdate] = "JournalRemotePushUpdate",
            [JournalSystemError] = "JournalSystemError",
            [JournalVideoAlarm] = "JournalVideoAlarm",
            [OperatorLogin] = "OperatorLogin",
            [JournalLogGeneralMessageType] = "JournalLogGeneralMessageType",
            [JournalIncident] = "JournalIncident",
            [JournalDeviceDiscovery] = "JournalDeviceDiscovery",
            [DeviceError] = "DeviceError",

            [LogMigrationActivity] = "LogMigrationActivity",
            [ObjectChangedState] = "ObjectChangedState",
            [NetVideoActivity] = "NetVideoActivity",
            [FirmwareFlashActivity] = "FirmwareFlashActivity",
            [DoubleSwipe] = "DoubleSwipe",
            [DeviceActivity] = "DeviceActivity",
            [CardRejected] = "CardRejected",
            [EmailErrorWithIssuerActivity] = EmailErrorWithIssuerActivity,
            [CardAdmitted] = "CardAdmitted",
            [EmailErrorActivity] = "EmailErrorActivity",
            [IntrusionZoneError] = "IntrusionZoneError",
            [ManualActionActivity] = "ManualActionActivity",
            [GuardTourActivity] = "GuardTourActivity",
            [OperatorActivity] = "OperatorActivity",
            [KeypadCommandActivity] = "KeypadCommandActivity",
            [TemporaryCredentialActivity] = "TemporaryCredentialActivity",
            [VisitorManagementActivity] = "VisitorManagementActivity",
            [IntrusionZoneActivity] = "IntrusionZoneActivity",
            [AreaActivity] = "AreaActivity",
            [BadgeMessage] = "BadgeMessage",
            [LogMessage] = "LogMessage",
            [LogAuditTriggerActivity] = "LogAuditTriggerActivity",
            [EventAssessMessage] = "EventAssessMessage",
            [ApplicationServerActivity] = "ApplicationServerActivity",
            [LogJournalTriggerActivity] = "LogJournalTriggerActivity",
            [NVR4DeviceActivity] = "NVR4DeviceActivity",
        };

        /// <summary>
        /// Turns a short name into its full name by scanning values rather than keys. For example,
        /// "CardAdmitted" gives the CardAdmitted full name. An unknown string such as "Foo" matches
        /// nothing, so FirstOrDefault yields null and the ?? returns "Foo" as is. A null input also
        /// comes back as null.
        /// </summary>
        public static string GetJournalTypeFull(string shortJournalType)
        {
            return _journalTypes.Where(jt => jt.Value == shortJournalType)
                .Select(item => item.Key).FirstOrDefault() ?? shortJournalType;
        }

        /// <summary>
        /// Turns a full name into its short form with a linear scan over keys, which gives the same
        /// result as a hashed lookup. For example, the DoorSwipe full name maps to "DoubleSwipe". A
        /// name that is already short, or any unlisted one, falls through the ?? and is returned
        /// unchanged.
        /// </summary>
        public static string GetJournalTypeShort(string fullJournalType)
        {
            return _journalTypes.Where(jt => jt.Key==fullJournalType)
                .Select(item => item.Value).FirstOrDefault() ?? fullJournalType;
        }
        #endregion
    }
}
