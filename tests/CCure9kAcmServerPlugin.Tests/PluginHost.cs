/*
 * Starts a VictorWebServiceHost, takes the one plug-in its PluginContainer exposes, creates a
 * system whose connection properties point at that host, and subscribes to the static
 * ACMSSystemEvents so that each report about that system is queued. Tests call
 * ConfigureAndConnectAsync, which waits through Next for a fetch status report, and then read
 * results with Reports or Next, which scan the queue by type. The events are static and carry
 * reports of any system, so Record keeps only those whose system is this host's System.
 * DisposeAsync reverses StartAsync: it unsubscribes, closes and removes the system, then stops the
 * service host.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using VideoOS.CCure9k.Client.Tests;

namespace CCure9kAcmServerPlugin.Tests
{
    /// <summary>
    /// Plays the ACM Server's part for the tests: loads the plug-in through its container, creates a system against the
    /// victorWebService stand-in, and records what the system reports through ACMSSystemEvents.
    /// </summary>
    public sealed class PluginHost : IAsyncDisposable
    {
        /// <summary>
        /// Event handlers enqueue here while a test enumerates; enumerating a ConcurrentQueue reads
        /// a snapshot, and nothing is removed except by Clear, so Next also finds reports that
        /// arrived before it was called.
        /// </summary>
        private readonly ConcurrentQueue<object> _reports = new ConcurrentQueue<object>();

        public VictorWebServiceHost CCure { get; private set; }
        public ACMSPlugin Plugin { get; private set; }
        public ACMSSystem System { get; private set; }

        /// <summary>
        /// Subscription comes last, after SetProperties. The password parameter lets a test supply
        /// a wrong one, and dataFile passes straight to the service host.
        /// </summary>
        public static async Task<PluginHost> StartAsync(string password = VictorWebServiceHost.Password, string dataFile = null)
        {
            var host = new PluginHost { CCure = await VictorWebServiceHost.StartAsync(dataFile: dataFile) };
            // Single throws unless the container holds exactly one plug-in, so a missing or second
            // plug-in fails the start.
            host.Plugin = new PluginContainer().PluginsById.Values.Single();
            var id = host.Plugin.CreateSystem(Guid.NewGuid());
            // CreateSystem returns only the id, so the system object is read back from
            // SystemsById.
            host.System = host.Plugin.SystemsById[id];
            host.System.SetProperties(Properties(host.CCure.Port, password));
            host.Subscribe(true);
            return host;
        }

        /// <summary>
        /// Builds the five connection properties with UseHttps False, so the plug-in is pointed at
        /// plain HTTP on the given port; port 5000, for example, becomes the string "5000".
        /// </summary>
        public static IEnumerable<ACMSProperty> Properties(int port, string password = VictorWebServiceHost.Password, string address = "127.0.0.1")
        {
            return new[]
                   {
                       new ACMSProperty("Address", address),
                       new ACMSProperty("Port", port.ToString()),
                       new ACMSProperty("UseHttps", "False"),
                       new ACMSProperty("Username", VictorWebServiceHost.UserName),
                       new ACMSProperty("Password", password)
                   };
        }

        /// <summary>
        /// Fetches the configuration with the service account, applies it and connects.
        /// </summary>
        public async Task<ACMSConfiguration> ConfigureAndConnectAsync()
        {
            // The fetch is started with the current UTC time, and its result comes back only as a
            // FetchConfigurationStatusChanged report, which Next waits for.
            System.ConfigurationManager.StartFetchConfiguration(DateTime.UtcNow);
            // Waits for the first status that ends the fetch either way: one carrying a
            // configuration or one carrying an error message. Statuses with neither are passed
            // over.
            var ready = await Next<ACMSFetchConfigurationStatusChangedEventArgs>(s => s.Configuration != null || !string.IsNullOrEmpty(s.ErrorMessage));
            // When the fetch ended with an error the configuration is null, so the error message
            // is thrown as InvalidOperationException instead of null being applied.
            System.ConfigurationManager.ApplyConfiguration(ready.Configuration ?? throw new InvalidOperationException(ready.ErrorMessage));
            // Connect runs only after a configuration has been applied.
            System.Connect();
            return ready.Configuration;
        }

        /// <summary>
        /// OfType filters by runtime type, so asking for ACMSEvent returns the single events split
        /// out of each batch, in arrival order.
        /// </summary>
        public IEnumerable<T> Reports<T>() => _reports.OfType<T>();

        /// <summary>
        /// The first report of the kind that meets the condition, now or within the time given.
        /// </summary>
        public async Task<T> Next<T>(Func<T, bool> condition, double seconds = 15)
        {
            // The deadline is fixed before the loop, so the wait is bounded by wall time and not
            // by the number of polls; the default 15 seconds allows about 300 polls of 50 ms.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                var found = Reports<T>().FirstOrDefault(condition);
                // FirstOrDefault gives null while nothing matches. The first match in arrival
                // order wins, even if later reports also match.
                if (found != null)
                {
                    return found;
                }

                await Task.Delay(50);
            }

            throw new TimeoutException($"No {typeof(T).Name} reported within {seconds} s.");
        }

        /// <summary>
        /// Drops earlier reports, so a later Next or Reports call sees only what arrives
        /// afterwards.
        /// </summary>
        public void Clear() => _reports.Clear();

        /// <summary>
        /// Attaches or detaches the same six handlers. They are method groups of this instance, so
        /// each removal finds the delegate that was added earlier.
        /// </summary>
        private void Subscribe(bool subscribe)
        {
            if (subscribe)
            {
                ACMSSystemEvents.StatesChanged += OnState;
                ACMSSystemEvents.EventsOccured += OnEvents;
                ACMSSystemEvents.AlarmChanged += OnAlarm;
                ACMSSystemEvents.CredentialHoldersChanged += OnCredentialHolders;
                ACMSSystemEvents.FetchConfigurationStatusChanged += OnFetch;
                ACMSSystemEvents.FetchPersonalizedConfigurationStatusChanged += OnPersonalizedFetch;
            }
            else
            {
                ACMSSystemEvents.StatesChanged -= OnState;
                ACMSSystemEvents.EventsOccured -= OnEvents;
                ACMSSystemEvents.AlarmChanged -= OnAlarm;
                ACMSSystemEvents.CredentialHoldersChanged -= OnCredentialHolders;
                ACMSSystemEvents.FetchConfigurationStatusChanged -= OnFetch;
                ACMSSystemEvents.FetchPersonalizedConfigurationStatusChanged -= OnPersonalizedFetch;
            }
        }

        /// <summary>
        /// Reference equality with this host's System decides what is kept, because
        /// ACMSSystemEvents reports every system.
        /// </summary>
        private void Record(ACMSSystem system, object report)
        {
            if (system == System)
            {
                _reports.Enqueue(report);
            }
        }

        private void OnState(ACMSSystem system, ACMSState state) => Record(system, state);
        /// <summary>
        /// Each batch is copied with ToArray and split, so every event is queued on its own and can
        /// be matched singly by Next&lt;ACMSEvent&gt;.
        /// </summary>
        private void OnEvents(ACMSSystem system, IEnumerable<ACMSEvent> events) => Array.ForEach(events.ToArray(), e => Record(system, e));
        private void OnAlarm(ACMSSystem system, ACMSAlarm alarm) => Record(system, alarm);
        private void OnCredentialHolders(ACMSSystem system, IEnumerable<ACMSCredentialHolder> holders) => Array.ForEach(holders.ToArray(), h => Record(system, h));
        private void OnFetch(ACMSSystem system, ACMSFetchConfigurationStatusChangedEventArgs status) => Record(system, status);
        private void OnPersonalizedFetch(ACMSSystem system, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs status) => Record(system, status);

        /// <summary>
        /// Unsubscribing first stops reports from arriving while the system closes. TryRemove takes
        /// the closed system out of the plug-in's table and ignores whether it was still there.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Subscribe(false);
            System.Close(false);
            Plugin.SystemsById.TryRemove(System.Id, out _);
            await CCure.DisposeAsync();
        }
    }
}
