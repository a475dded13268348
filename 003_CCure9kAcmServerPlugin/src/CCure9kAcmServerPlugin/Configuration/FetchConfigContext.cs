/*
 * Turns the callbacks of one configuration fetch into reports to the host. The _finished flag is
 * taken once with Interlocked.Exchange, so only the first of OnError and OnConfigReady reports;
 * OnProgress only reads the flag. Cancelling CancellationTokenSource ends the fetch through the
 * exception that OnProgress throws into the fetch code that called it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;

namespace CCure9kAcmServerPlugin.Configuration
{
    /// <summary>
    /// One fetch of the configuration: its task, cancellation and credentials. It reports the progress, an error or the ready
    /// configuration to the host through ACMSSystemEvents, plain or personalized; after an error or the configuration, or once
    /// cancelled (a cancel reports its error first), it reports nothing more, and a cancelled fetch stops at its next progress.
    /// </summary>
    public class FetchConfigContext
    {
        private readonly ACMSSystem _system;
        private readonly ILog _logger;
        /// <summary>
        /// 0 until an error or the configuration has been reported, then 1 for good.
        /// </summary>
        private int _finished;

        public FetchConfigContext(ACMSSystem system, bool personalized, string userName, string password, string configVersion, DateTime requestStart, ILog logger)
        {
            _system = system;
            Personalized = personalized;
            Username = userName;
            Password = password;
            ConfigVersion = configVersion;
            RequestStart = requestStart;
            _logger = logger;
        }

        public bool Personalized { get; }
        public string Username { get; }
        public string Password { get; }
        public string ConfigVersion { get; }
        public DateTime RequestStart { get; }
        public Task FetchTask { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        public void OnProgress(double progress, string message)
        {
            // This check comes before the flag, so a cancelled fetch stops here with
            // OperationCanceledException even after its end was reported.
            CancellationTokenSource.Token.ThrowIfCancellationRequested();
            // Volatile.Read sees a flag that another thread set, so a progress that reads it after
            // an end was reported is dropped.
            if (Volatile.Read(ref _finished) == 0)
            {
                _logger?.Debug("FetchConfiguration({0}) {1:P0}: {2}", Username, progress, message);
                Report(progress, message, null, null);
            }
        }

        public void OnError(string message)
        {
            // Exchange returns the old value, so only the first end call sees 0. Any later OnError
            // or OnConfigReady reports nothing.
            if (Interlocked.Exchange(ref _finished, 1) == 0)
            {
                _logger?.Warn("FetchConfiguration({0}) failed: {1}", Username, message);
                Report(0, null, message, null);
            }
        }

        public void OnConfigReady(ACMSConfiguration configuration)
        {
            // The cancel check comes first and short-circuits, so a cancelled fetch drops its
            // configuration without taking the flag and leaves the report to OnError.
            if (!CancellationTokenSource.IsCancellationRequested && Interlocked.Exchange(ref _finished, 1) == 0)
            {
                // Changes the object passed in, so that it carries the start time of the request
                // that began this fetch.
                configuration.RequestStart = RequestStart;
                Report(1, null, null, configuration);
            }
        }

        /// <summary>
        /// A non-null configuration picks the ready report; otherwise a non-null error picks the
        /// error report; otherwise it is a progress report. The personalized reports also carry
        /// Username, and the personalized ready report also carries ConfigVersion.
        /// </summary>
        private void Report(double progress, string message, string error, ACMSConfiguration configuration)
        {
            if (Personalized)
            {
                var status = configuration != null ? new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(_system.Id, null, configuration, Username, ConfigVersion)
                             : error != null ? new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(_system.Id, null, error, Username)
                             : new ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(_system.Id, null, progress, message, Username);
                ACMSSystemEvents.FireFetchPersonalizedConfigurationStatusChanged(_system, status);
            }
            else
            {
                var status = configuration != null ? new ACMSFetchConfigurationStatusChangedEventArgs(_system.Id, null, configuration)
                             : error != null ? new ACMSFetchConfigurationStatusChangedEventArgs(_system.Id, null, error)
                             : new ACMSFetchConfigurationStatusChangedEventArgs(_system.Id, null, progress, message);
                ACMSSystemEvents.FireFetchConfigurationStatusChanged(_system, status);
            }
        }
    }
}
