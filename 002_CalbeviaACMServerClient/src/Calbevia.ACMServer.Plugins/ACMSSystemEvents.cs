/*
 * Static events that every system in the process shares: a system calls a Fire method with itself
 * and its report, and the handlers of the matching event run at once on the caller's thread, in
 * the order they subscribed. A handler that throws stops the handlers after it, and the exception
 * reaches the system that fired. Because the events are static, a handler stays referenced until
 * it unsubscribes.
 */
using System;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The calls by which a system reports to the host that loaded it. A host subscribes to the events; a report that no host listens to is dropped.
    /// </summary>
    public static class ACMSSystemEvents
    {
        /// <summary>
        /// Each handler gets the reporting system first, so one subscription can serve all systems.
        /// </summary>
        public static event Action<ACMSSystem, ACMSState> StatesChanged;
        public static event Action<ACMSSystem, IEnumerable<ACMSEvent>> EventsOccured;
        public static event Action<ACMSSystem, ACMSAlarm> AlarmChanged;
        public static event Action<ACMSSystem, IEnumerable<ACMSCredentialHolder>> CredentialHoldersChanged;
        public static event Action<ACMSSystem, ACMSFetchConfigurationStatusChangedEventArgs> FetchConfigurationStatusChanged;
        public static event Action<ACMSSystem, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs> FetchPersonalizedConfigurationStatusChanged;

        public static void FireStatesChanged(ACMSSystem system, ACMSState state)
        {
            // The ?. operator reads the event once, so a handler list emptied on another thread
            // between the check and the call causes no null reference.
            StatesChanged?.Invoke(system, state);
        }

        public static void FireEventsOccured(ACMSSystem system, IEnumerable<ACMSEvent> events)
        {
            EventsOccured?.Invoke(system, events);
        }

        public static void FireAlarmChanged(ACMSSystem system, ACMSAlarm alarm)
        {
            AlarmChanged?.Invoke(system, alarm);
        }

        public static void FireCredentialHoldersChanged(ACMSSystem system, IEnumerable<ACMSCredentialHolder> credentialHolders)
        {
            CredentialHoldersChanged?.Invoke(system, credentialHolders);
        }

        public static void FireFetchConfigurationStatusChanged(ACMSSystem system, ACMSFetchConfigurationStatusChangedEventArgs status)
        {
            FetchConfigurationStatusChanged?.Invoke(system, status);
        }

        public static void FireFetchPersonalizedConfigurationStatusChanged(ACMSSystem system, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs status)
        {
            FetchPersonalizedConfigurationStatusChanged?.Invoke(system, status);
        }
    }
}
