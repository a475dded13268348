/*
 * Identifies a CCure event type in one of two forms, either a journal type string or a numeric
 * XF-event object ID, and converts either form to and from a prefixed string ID. The constructor
 * that is used fixes IsJournalEvent, and ToACMSId reads that flag to choose the form, while
 * FromACMSId uses the prefix. The public name constants sit alongside for callers that need fixed
 * event names.
 */
using System;

namespace CCure9kAcmServerPlugin.Identifiers
{
    public class EventTypeIdentifier
    {
        #region Private Constants

        private const string PREFIX_EventTypeJournal = "CCURE-V1-EventType-Journal-";
        private const string PREFIX_EventTypeXFEvent = "CCURE-V1-EventType-XFEvent-";

        // Note that these constants must be public, because they *must* match the names of AcmsEvent(s) defined in events.fdql
        public const string EventTypeServerConnectedId = "EventCCureServerConnected";
        public const string EventTypeServerDisconnectedId = "EventCCureServerDisconnected";

        // Note that these constants must be public, because they *must* match the names of AcmsEvent(s) defined in events.fdql
        public const string EventTypeDoorHeldId = "EventCCureDoorHeld";
        public const string EventTypeDoorForcedId = "EventCCureDoorForced";

        #endregion Private Constants

        #region Public Properties

        // Both journal and XF-Event are CCure 'Events'.
        public bool IsJournalEvent { get;  private set; }
        /// <summary>
        /// Set only by the journal constructor; null for an XF event.
        /// </summary>
        public string CCureJournalType { get; private set; }
        /// <summary>
        /// Set only by the integer constructor; null for a journal event.
        /// </summary>
        public int? CCureXFEventObjectID { get; private set; }
        #endregion Public Properties

        #region Constructors

        public EventTypeIdentifier(string journalType)
        {
            CCureJournalType = journalType;
            IsJournalEvent = true;
        }

        public EventTypeIdentifier(int xFEventObjectID)
        {
            CCureXFEventObjectID = xFEventObjectID;
            IsJournalEvent = false;
        }

        #endregion Constructors

        #region Instance Methods

        public string ToACMSId()
        {
            // The flag decides which property holds a value, so the cast of the nullable ID only
            // runs on instances built with an integer.
            if (IsJournalEvent)
                return ToACMSId(CCureJournalType);
            else
                return ToACMSId((int)CCureXFEventObjectID);
        }

        #endregion Instance Methods

        #region Static Methods

        public static EventTypeIdentifier FromACMSId(string acmsTypeID)
        {
            EventTypeIdentifier retVal = null;

            if (acmsTypeID != null)
            {
                // The two prefixes differ after "EventType-", so at most one can match; a string
                // with neither prefix, or with an empty journal type, returns null.
                if (acmsTypeID.StartsWith(PREFIX_EventTypeJournal))
                {
                    string journalType = acmsTypeID.Substring(PREFIX_EventTypeJournal.Length);
                    if (!string.IsNullOrEmpty(journalType))
                        retVal = new EventTypeIdentifier(journalType);
                }
                else
                {
                    int xFEventObjectID;
                    if (acmsTypeID.StartsWith(PREFIX_EventTypeXFEvent))
                    {
                        // For example "CCURE-V1-EventType-XFEvent-42" gives ID 42, while a
                        // non-numeric or out-of-range suffix fails TryParse and returns null.
                        if (int.TryParse(acmsTypeID.Substring(PREFIX_EventTypeXFEvent.Length), out xFEventObjectID))
                            retVal = new EventTypeIdentifier(xFEventObjectID);
                    }
                }
            }
            return retVal;
        }

        public static string ToACMSId(string journalType)
        {
            return $"{PREFIX_EventTypeJournal}{journalType}";
        }
        public static string ToACMSId(int xFEventObjectID)
        {
            return $"{PREFIX_EventTypeXFEvent}{xFEventObjectID}";
        }

        #endregion Static Methods
    }
}
