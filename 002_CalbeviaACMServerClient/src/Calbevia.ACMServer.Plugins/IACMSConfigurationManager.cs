using System;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// There are two fetch paths. The service-account fetch is started with a time and cancelled as
    /// a whole. The personalized fetch is per user and also takes the client's config version, so
    /// an up-to-date client gets false and no fetch starts. Personalized cancellation is keyed by
    /// user name only. The state-change callbacks take pairs where Item1 is the name and Item2 is
    /// the new enabled state.
    /// </summary>
    public interface IACMSConfigurationManager
    {
        /// <summary>
        /// Applies the specified AC configuration on the server.
        /// </summary>
        /// <param name="acConfiguration">The ac configuration.</param>
        void ApplyConfiguration(ACMSConfiguration acConfiguration);

        /// <summary>
        /// Cancels any in-progress configuration fetching for service account.
        /// </summary>
        void CancelFetchConfiguration();

        /// <summary>
        /// Starts the fetching of configuration from the access control server with the service account credentials.
        /// </summary>
        /// <param name="requestStart">The time of the request.</param>
        void StartFetchConfiguration(DateTime requestStart);

        /// <summary>
        /// Called by the AC server to change operational instances enabled state.
        /// </summary>
        /// <param name="acOperationableInstances">The operation instances, identified by its name and enables state.</param>
        void OperationableInstanceEnabledStateChanged(IEnumerable<Tuple<string, bool>> acOperationableInstances);

        /// <summary>
        /// Called when the enabled state of event types changes.
        /// </summary>
        /// <param name="acEventTypes">The AC event types.</param>
        void EventTypeEnabledStateChanged(IEnumerable<Tuple<string, bool>> acEventTypes);

        /// <summary>
        /// Starts operationable instance configuration fetch for specified user name and password on access control server.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <param name="configVersion">The current config version held by the client.</param>
        /// <param name="requestStart">The request start time.</param>
        /// <returns>Returns true if configuration fetch has been started or is already in progress for same user and config version. False if we already have the latest config version.</returns>
        bool StartFetchPersonalizedConfiguration(string userName, string password, string configVersion, DateTime requestStart);

        /// <summary>
        /// Cancels any ongoing configuration fetch for specified user on access control server.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        void CancelFetchPersonalizedConfiguration(string userName);
    }
}
