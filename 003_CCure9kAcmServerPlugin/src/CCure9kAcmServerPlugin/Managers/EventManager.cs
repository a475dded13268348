/*
 * Turns CCure notifications into ACM reports. Message notifications about created or changed
 * Personnel are reloaded through CredentialHolderManager and reported as credential holder
 * changes. A journal notification becomes an ACM event when its type is in the current
 * configuration. ObjectChangedState entries also yield door held, door forced and CCure event
 * activation events, plus alarm acknowledgements. Every journal entry is then passed to
 * StateManager for a partial state update. AcSystem.Connect attaches both handlers, and each
 * catches and logs every exception, so none propagates back to the client.
 */
using CCure9kAcmServerPlugin.Identifiers;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Model;

namespace CCure9kAcmServerPlugin.Managers
{
    /// <summary>
    /// Class to fire event changes in the server.
    /// </summary>
    public class EventManager : Calbevia.ACMServer.Plugins.IACMSEventManager
    {
        private AcSystem _system;
        private ulong _previousSequenceNumber; // Note: must use consistent thread safety 'lock'.
        /// <summary>
        /// Lock object for _previousSequenceNumber, which is read and incremented together under
        /// it.
        /// </summary>
        private object _previousSequenceNumberLock = new object();
        /// <summary>
        /// Earliest date a Windows file time can express. Journal timestamps before it are ignored,
        /// because ToFileTimeUtc throws for such dates when metrics are on.
        /// </summary>
        private DateTime MinAllowedFileTime = new DateTime(1601, 1, 1);

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(EventManager));

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="system"></param>
        public EventManager(AcSystem system)
        {
            _system = system;
        }

        //used to catch the events send by CCureMessages
        internal void CCureWebClient_OnNotifyMessages(object sender, VideoOS.CCure9k.Client.Model.CCureMessageEvent e)
        {
            // Only ObjectCreated and ObjectChanged notifications for Personnel objects are
            // handled; other notification types and classes produce no change.
            try
            {
                List<Calbevia.ACMServer.Plugins.ACMSCredentialHolder> credentialHolderChanges = new List<Calbevia.ACMServer.Plugins.ACMSCredentialHolder>();

                var isPersonnelObject = e?.NotificationDSO?.ClassType == "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel";

                if(isPersonnelObject)
                {
                    switch(e.NotificationType)
                    {
                        case "ObjectCreated":
                        case "ObjectChanged":

                            // Reloads the full credential holder from CCure rather than using the
                            // notification's data; a null result, e.g. not found or not connected,
                            // is dropped.
                            Calbevia.ACMServer.Plugins.ACMSCredentialHolder credentialHolder = _system.CredentialHolderManager.GetCredentialHolder(
                                UnitIdentifier.ToACMSId(e.NotificationDSO.ClassType, e.NotificationDSO.ObjectID));

                            if(credentialHolder != null)
                            {
                                credentialHolderChanges.Add(credentialHolder);
                            }

                            break;
                    }
                }

                if(credentialHolderChanges.Count > 0)
                {
                    // The list holds at most one holder, taken from the notification's single
                    // NotificationDSO.
                    Calbevia.ACMServer.Plugins.ACMSSystemEvents.FireCredentialHoldersChanged(_system, credentialHolderChanges);
                    Logger.Debug(() => $"{credentialHolderChanges.ToPrint()}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "An error occured while processing CCure Message Notifications.");
            }
        }

        //used to catch the events send by CCureJournals
        internal void CCureWebClient_OnNotifyJournal(object sender, VideoOS.CCure9k.Client.Model.CCureJournalEvent e)
        {
            // Works in this order: source unit, shared property list, configured journal event,
            // derived door and CCP events and alarm acknowledgements. Then it fires the events,
            // then the alarms, and finally forwards the entry to StateManager. The precise start
            // time is taken first, so the metrics cover the whole handling.
            try
            {
                SafeNativeMethods.GetSystemTimePreciseAsFileTime(out long startTime);

                List<Calbevia.ACMServer.Plugins.ACMSEvent> lstEvents = new List<Calbevia.ACMServer.Plugins.ACMSEvent>();
                var performanceProperties = new List<Calbevia.ACMServer.Plugins.ACMSProperty>();
                List<Calbevia.ACMServer.Plugins.ACMSAlarm> alarmChangedList = null;
                // Defaults to the receive time in UTC; replaced by the notification's timestamp
                // when it has one not earlier than 1601.
                var eventTime = DateTime.UtcNow;

                List<string> relatedCredentialHolderIds = new List<string>();

                //Get units for event source and the Server
                UnitIdentifier evtSourceId = ExtractSourceId(e);
                // When no unit matches, falls back to the server's own operationable ID, which is
                // the host address. This reads the plugin's singleton AcSystem, not _system.
                string sourceOperationableId = evtSourceId?.ToACMSId() ?? Plugin.Instance.AcSystem.ServerOperationableId;

                string notificationType = null;

                List<Calbevia.ACMServer.Plugins.ACMSProperty> properties = new List<Calbevia.ACMServer.Plugins.ACMSProperty>();

                if (e.Notification != null)
                {
                    string journalType = e.Notification.MessageType;
                    // Expands the short journal message type to a full type name. That name is the
                    // key for the ACM event type ID and is compared below for ObjectChangedState,
                    // and in StateManager for CardAdmitted.
                    notificationType = CCureJournalTypes.GetJournalTypeFull(journalType);
                    string eventTypeAcmsId = EventTypeIdentifier.ToACMSId(notificationType);

                    if (e.Notification.TimeStamp.HasValue)
                    {
                        if (DateTime.Compare(e.Notification.TimeStamp.Value, MinAllowedFileTime) >= 0)
                        {
                            eventTime = e.Notification.TimeStamp.Value;
                        }
                    }

                    //apply the event filters
                    var credentialObjects = e.Notification?
                        .MessageObjects?
                        .Where(mo => mo != null)?
                        .Where(mo => mo?.ClassType == "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel")?
                        .Select(mo => UnitIdentifier.ToACMSId(mo.ClassType, mo.ObjectID));

                    // Every Personnel object in the message becomes a related credential holder
                    // ID, in message order.
                    if (credentialObjects != null)
                    {
                        relatedCredentialHolderIds.AddRange(credentialObjects);
                    }

                    // Declared outside the XML block because the door and CCP checks below read
                    // it; it stays null when the notification has no XML message.
                    string stateCode = null;

                    //add notification properties
                    if (!string.IsNullOrEmpty(e.Notification.XmlMessage))
                    {
                        //property 1: PrimaryObjectName
                        var primaryObjectName = e.Notification.GetPrimaryObjectName();
                        // Each property taken from the XML message is added only when non-empty;
                        // the raw XmlMessage is added last whenever it is present.
                        if (!String.IsNullOrEmpty(primaryObjectName))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "PrimaryObjectName",
                                Value = primaryObjectName
                            });
                        }

                        //property 2: SecondaryObjectName
                        var secondaryObjectName = e.Notification.GetSecondaryObjectName();
                        if (!String.IsNullOrEmpty(secondaryObjectName))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "SecondaryObjectName",
                                Value = secondaryObjectName
                            });
                        }

                        //property 3: StateCode
                        stateCode = e.Notification.GetStateCode();
                        if (!String.IsNullOrEmpty(stateCode))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "StateCode",
                                Value = stateCode
                            });
                        }

                        //property 4: DoorUnused
                        var doorUnused = e.Notification.IsDoorUnused();
                        // DoorUnused is written only when true, so its absence means false.
                        if (doorUnused)
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "DoorUnused",
                                Value = "true"
                            });
                        }

                        //property 5: Direction
                        var direction = e.Notification.GetDirection();
                        if (!String.IsNullOrEmpty(direction))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "Direction",
                                Value = direction
                            });
                        }

                        //property 6: AdmitCode
                        var admitCode = e.Notification.GetAdmitCode();
                        if (!String.IsNullOrEmpty(admitCode))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "AdmitCode",
                                Value = admitCode
                            });
                        }

                        //property 7: Cards
                        var cards = e.Notification.GetCards();
                        if (!String.IsNullOrEmpty(cards))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "CardNumbers",
                                Value = cards
                            });
                        }

                        //property 8: ActivityCode
                        var activityCode = e.Notification.GetActivityCode();
                        if (!String.IsNullOrEmpty(activityCode))
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "ActivityCode",
                                Value = activityCode
                            });
                        }

                        //property 99: XmlMessage
                        properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                        {
                            Key = "XmlMessage",
                            Value = e.Notification.XmlMessage
                        });
                    }

                    //add notification properties - hidden
                    if (e.Notification.ActionType != null)
                    {
                        // ActionType and IncidentGuid are added outside the XML block, so they
                        // appear even when there is no XML message.
                        properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                        {
                            Key = "ActionType",
                            Value = e.Notification.ActionType.ToString()
                        });
                    }
                    if (!String.IsNullOrEmpty(e.Notification.IncidentGuid))
                    {
                        if (!Guid.TryParse(e.Notification.IncidentGuid, out Guid incidentGuid) || incidentGuid != Guid.Empty)
                        {
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = "IncidentGuid",
                                Value = e.Notification.IncidentGuid
                            });
                        }
                    }

                    // Metrics are added only when enabled in the connection profile. A failure
                    // here is logged, and the event still goes out with whatever metric properties
                    // were already added.
                    if (_system.Properties?.DiagnosticsPerformanceMetricsEnabled ?? false)
                    {
                        try
                        {
                            // Add additional event properties for performance diagnostics.
                            ulong previousSequenceNumber;
                            ulong sequenceNumber;
                            // Reading and incrementing under one lock gives each event a distinct
                            // number and its exact predecessor, e.g. counter 41 yields previous 41
                            // and sequence 42, and leaves the counter at 42.
                            lock (_previousSequenceNumberLock)
                            {
                                previousSequenceNumber = _previousSequenceNumber;
                                sequenceNumber = ++_previousSequenceNumber;
                            }

                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = Constants.Properties.Event_PluginProcessedSequenceNumber,
                                Value = sequenceNumber.ToString()
                            });

                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = Constants.Properties.Event_PluginProcessedPreviousSequenceNumber,
                                Value = previousSequenceNumber.ToString()
                            });

                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = Constants.Properties.Event_PluginCaptureTime,
                                Value = startTime.ToString()
                            });

                            // The CCure timestamp, or the receive time when there is none, written
                            // as a file time.
                            properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = Constants.Properties.Event_AccessControlCaptureTime,
                                Value = eventTime.ToFileTimeUtc().ToString()  // technically this is in universal time that is offset from UTC time we are using in MIP SDK
                            });

                            // Value stays null here. The same object is kept in
                            // performanceProperties and filled with the end time just before the
                            // events are fired.
                            var propPluginProcessedTime = new Calbevia.ACMServer.Plugins.ACMSProperty
                            {
                                Key = Constants.Properties.Event_PluginProcessedTime,
                                Value = null
                            };

                            properties.Add(propPluginProcessedTime);
                            performanceProperties.Add(propPluginProcessedTime);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, $"Failed to add performance metrics.");
                        }
                    }

                    //only output journal events - that are set in configuration file
                    if (_system.CurrentConfiguration?.EventTypes?.Any(et => string.Equals(et.Id, eventTypeAcmsId, StringComparison.OrdinalIgnoreCase)) ?? false)
                    {

                        // Added only when the configuration contains this event type ID, compared
                        // case-insensitively. The door and CCP events below are added without that
                        // check.
                        lstEvents.Add(new Calbevia.ACMServer.Plugins.ACMSEvent
                        {
                            EventTypeId = eventTypeAcmsId,
                            Message = journalType,
                            LocalTimeStamp = eventTime.ToLocalTime(),
                            Id = Guid.NewGuid().ToString(),
                            Properties = properties,
                            SourceOperationableInstanceId = sourceOperationableId,
                            Reason = null,
                            RelatedCredentialHolderIds = relatedCredentialHolderIds,
                            RelatedElementIds = null
                        });

                    }

                    //special cases for CCP
                    //CCP does not really send any events, just state changes, the events are made up in system.
                    if (notificationType == "SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState")
                    {
                        //DoorForced
                        if (String.Equals(stateCode, "DoorForced", StringComparison.OrdinalIgnoreCase))
                        {
                            // Door forced and door held are emitted as extra events with the
                            // plugin's own event types, sharing the journal entry's properties,
                            // source and related holders.
                            lstEvents.Add(new Calbevia.ACMServer.Plugins.ACMSEvent
                            {
                                EventTypeId = AcSystem.EventTypeDoorForced.Id,
                                Message = journalType,
                                LocalTimeStamp = eventTime.ToLocalTime(),
                                Id = Guid.NewGuid().ToString(),
                                Properties = properties,
                                SourceOperationableInstanceId = sourceOperationableId,
                                Reason = null,
                                RelatedCredentialHolderIds = relatedCredentialHolderIds,
                                RelatedElementIds = null
                            });
                        }

                        if (String.Equals(stateCode, "DoorHeld", StringComparison.OrdinalIgnoreCase))
                        {
                            lstEvents.Add(new Calbevia.ACMServer.Plugins.ACMSEvent
                            {
                                EventTypeId = AcSystem.EventTypeDoorHeld.Id,
                                Message = journalType,
                                LocalTimeStamp = eventTime.ToLocalTime(),
                                Id = Guid.NewGuid().ToString(),
                                Properties = properties,
                                SourceOperationableInstanceId = sourceOperationableId,
                                Reason = null,
                                RelatedCredentialHolderIds = relatedCredentialHolderIds,
                                RelatedElementIds = null
                            });
                        }

                        //CCP events
                        if (String.Equals(stateCode, "Active", StringComparison.OrdinalIgnoreCase)
                            || String.Equals(stateCode, "MomentaryActive", StringComparison.OrdinalIgnoreCase)
                            || String.Equals(stateCode, "SetEvent", StringComparison.OrdinalIgnoreCase))
                        {

                            //get the XFEvent "ccure event type" and create a custom system event
                            var ccureEvent = e.Notification?.MessageObjects.Where(mo => String.Equals(mo.ClassType, "SoftwareHouse.CrossFire.Common.Objects.XFEvent")).FirstOrDefault();

                            // The first XFEvent object in the message names the CCure event that
                            // changed state; without one, nothing is added.
                            if (ccureEvent != null)
                            {
                                // The ACM event type ID comes from the XFEvent object ID.
                                // EventName is then appended to the shared property list.
                                string ccureEventAcmsId = EventTypeIdentifier.ToACMSId(ccureEvent.ObjectID);

                                //add this property, even though theoretically we should not need it
                                properties.Add(new Calbevia.ACMServer.Plugins.ACMSProperty
                                {
                                    Key = "EventName",
                                    Value = ccureEvent.Name
                                });

                                // The event Id is the event type ID rather than a new GUID, so
                                // every activation of the same CCure event carries the same Id.
                                var evt = new Calbevia.ACMServer.Plugins.ACMSEvent
                                {
                                    EventTypeId = ccureEventAcmsId,
                                    Message = $"CCure Event \"{ccureEvent.Name}\" was activated",
                                    LocalTimeStamp = eventTime.ToLocalTime(),
                                    Id = ccureEventAcmsId,
                                    Properties = properties,
                                    SourceOperationableInstanceId = sourceOperationableId,
                                    Reason = null,
                                    RelatedCredentialHolderIds = relatedCredentialHolderIds,
                                    RelatedElementIds = null
                                };

                                lstEvents.Add(evt);
                            }
                        }

                        if (String.Equals(stateCode, "Acknowledged", StringComparison.OrdinalIgnoreCase))
                        {
                            //get the XFEvent "ccure event type" and create a custom system event
                            var ccureEvent = e.Notification?.MessageObjects.Where(mo => String.Equals(mo.ClassType, "SoftwareHouse.CrossFire.Common.Objects.XFEvent")).FirstOrDefault();

                            if (ccureEvent != null)
                            {
                                // An acknowledgement in CCure becomes an ACM alarm change, but
                                // only for non-journal event types that have an XFEvent object ID.
                                // The alarm's external type ID and external event ID are both that
                                // event type's ACM ID, and its own Id is new.
                                var eventType = new EventTypeIdentifier(ccureEvent.ObjectID);
                                string ccureEventAcmsId = eventType.ToACMSId();

                                //journal events are not in scope as alarms since the start/stop will cover them and also use state
                                if (!eventType.IsJournalEvent && eventType.CCureXFEventObjectID.HasValue)
                                {
                                    //send the alarm changes
                                    //acknowledge
                                    var alarm = new Calbevia.ACMServer.Plugins.ACMSAlarm
                                    {
                                        ExternalEventTypeId = ccureEventAcmsId,
                                        ExternalEventId = ccureEventAcmsId,
                                        Id = Guid.NewGuid(),
                                        StateId = Calbevia.ACMServer.Plugins.ACMSAlarmState.Acknowledged
                                    };

                                    // Created lazily with room for one alarm, since each
                                    // notification yields at most one acknowledgement.
                                    alarmChangedList = alarmChangedList ?? new List<Calbevia.ACMServer.Plugins.ACMSAlarm>(1);
                                    alarmChangedList.Add(alarm);
                                }
                            }
                        }
                    }

                }

                // Events are fired only when there is at least one; the alarms and the state
                // update below run regardless.
                if (lstEvents.Count > 0)
                {
                    // Update the event timestamp for the accurate service processing diagnostics metrics.
                    // Make sure this is the last line of code before firing the events.
                    if (performanceProperties.Count > 0)
                    {
                        // Taken as late as possible so PluginProcessedTime covers all work before
                        // firing; every metric property here receives the same end time. Example:
                        // a start of 1000 and an end of 1250 file-time ticks mean 25 microseconds
                        // of handling.
                        SafeNativeMethods.GetSystemTimePreciseAsFileTime(out long endTime);

                        foreach (var property in performanceProperties)
                        {
                            property.Value = endTime.ToString();
                        }
                    }

                    Calbevia.ACMServer.Plugins.ACMSSystemEvents.FireEventsOccured(_system, lstEvents);
                    Logger.Debug(() => $"{lstEvents.ToPrint()}");
                }

                if (alarmChangedList?.Count > 0)
                {
                    //if we also have alarm changes send it as well
                    foreach (var e2 in alarmChangedList)
                    {
                        // One FireAlarmChanged call per alarm, after the events of the same
                        // notification.
                        Calbevia.ACMServer.Plugins.ACMSSystemEvents.FireAlarmChanged(_system, e2);
                    }
                    Logger.Debug(() => $"{alarmChangedList.ToPrint()}");
                }

                (_system.StateManager as StateManager)?.ProcessPartialStateChange(evtSourceId, e, eventTime, notificationType);
            }
            catch (Exception ex)
            {
                // A failure before the StateManager call also skips the state update for that
                // notification.
                Logger.Error(ex, "An error occured while processing CCure Journal Notifications.");
            }
        }

        /// <summary>
        /// Extract the CCure equivalent EventSource from the CCure journal notification
        /// </summary>
        /// <param name="e">the CCure9k Api Notification</param>
        /// <returns>If null the current collection was not found in <see cref="AcConfiguration" /> causing the lookup to fail.</returns>
        private UnitIdentifier ExtractSourceId(VideoOS.CCure9k.Client.Model.CCureJournalEvent e)
        {
            // First pass: the first message object wins if its unit is in the configuration and
            // its unit type lists this journal's event type ID. Example: with objects Personnel 5
            // then Door 12, if only the Door's unit type lists the event type, Door 12 is returned
            // even though it comes second.
            if (e.Notification != null)
            {
                var notificationType = CCureJournalTypes.GetJournalTypeFull(e.Notification.MessageType);
                string eventTypeAcmsId = EventTypeIdentifier.ToACMSId(notificationType);

                var objectSources = e?.Notification?.MessageObjects?.Where(mo => mo != null);

                if (objectSources != null)
                {
                    //If null the current collection was not found in AcConfiguration causing the lookup to fail.

                    foreach (var objectSource in objectSources)
                    {
                        if (objectSource != null )
                        {
                            UnitIdentifier evtSourceId = new UnitIdentifier(objectSource.ObjectID, objectSource.ClassType);
                            string sourceId = evtSourceId.ToACMSId();

                            //verify the event type against the unit type event types
                            string unitType = UnitTypeIdentifier.ToACMSId(objectSource.ClassType);
                            // Both lookups use ConfigurationFastAccess, so they reflect the
                            // configuration last assigned to AcSystem.CurrentConfiguration.
                            Calbevia.ACMServer.Plugins.ACMSUnitType sourceUnitTypeConf = _system.ConfigurationFastAccess.GetUnitType(unitType);
                            Calbevia.ACMServer.Plugins.ACMSUnit sourceUnitConf = _system.ConfigurationFastAccess.GetUnit(sourceId);

                            //verify there is a match between source type and the event type, some event libraries can handle multiple objects as sources
                            if (sourceUnitConf != null)
                            {
                                if (sourceUnitTypeConf?.EventTypeIds != null && sourceUnitTypeConf.EventTypeIds.Contains(eventTypeAcmsId))
                                {
                                    return evtSourceId;
                                }
                            }
                        }
                    }
                }
            }

            //lookup based on the event cause, not object source set
            if (e.EventCauseDSO != null)
            {
                // Second pass, when no message object qualifies. The event cause's GUID is
                // compared case-insensitively with the GUID property of each configured unit, in a
                // linear scan over all units. The first unit whose ID parses and whose GUID
                // matches is returned.
                var eventCauseDSO = e.EventCauseDSO;

                var causeType = eventCauseDSO.CauseType;
                var causeGUID = eventCauseDSO.CauseGUID;

                //GUID = unique object id
                UnitIdentifier evtSourceId = null;

                //quite expensive - there is no other way unfortunately
                var objects = _system.CurrentConfiguration?.Units;

                if (objects != null)
                {
                    foreach (var o in objects)
                    {
                        var unitId = Identifiers.UnitIdentifier.FromACMSId(o.Id);

                        var p = o.Properties?.FirstOrDefault(p2 => string.Equals(p2.Key, "GUID", StringComparison.OrdinalIgnoreCase));

                        if (unitId != null && p != null && string.Equals(causeGUID, p.Value, StringComparison.OrdinalIgnoreCase))
                        {
                            evtSourceId = unitId;
                            break;
                        }
                    }
                }

                if (evtSourceId != null)
                {
                    return evtSourceId;
                }
            }

            // A null result makes the journal handler use the server as the event source, and
            // StateManager skips the partial state update.
            return null;
        }

        /// <summary>
        /// Suppresses the per-call security stack walk for this P/Invoke, as the attribute does in
        /// .NET Framework.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        private static class SafeNativeMethods
        {
            /// <summary>
            /// Returns the current UTC time as a file time, counted in 100-nanosecond intervals
            /// since 1601, at the highest precision the system offers.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern void GetSystemTimePreciseAsFileTime(out long value);
        }
    }
}
