/*
 * Keeps a plugin client's configuration, last server state and property list as JSON strings, and
 * turns them into typed objects on request with Newtonsoft.Json. Each Get method deserializes its
 * string property on every call. Each Save method serializes into that string, so the strings are
 * the stored form. A null or empty string makes a Get method return null, or an empty sequence for
 * properties, and null input to a Save method leaves the stored string unchanged.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Calbevia.ACMServer.Client
{
    public class ACMServerClientSystemProperties
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ACMServerClientSystemProperties));

        public Guid Id { get; set; }

        public Guid PluginIdentifier { get; set; }

        public string ACConfiguration { get; set; }

        public string Properties { get; set; }

        public string LastServerState { get; set; }

        /// <summary>
        /// Starts as true, so a new instance counts as connected until something sets it false.
        /// </summary>
        public bool IsConnected { get; set; } = true;

        public ACMSConfiguration GetConfiguration()
        {
            ACMSConfiguration config = null;
            if (!string.IsNullOrEmpty(this.ACConfiguration))
            {
                // Writes the full raw configuration JSON to the log at Info level on every read.
                Logger.Info("Deserializing ACConfiguration: {0}", this.ACConfiguration);
                config = JsonConvert.DeserializeObject<ACMSConfiguration>(this.ACConfiguration);
            }

            return config;
        }

        public void SaveConfiguration(ACMSConfiguration config)
        {
            if (config != null)
            {
                this.ACConfiguration = JsonConvert.SerializeObject(config);
            }
        }

        public ACMSState GetLastServerState()
        {
            ACMSState serverState = null;
            if (!string.IsNullOrEmpty(this.LastServerState))
            {
                serverState = JsonConvert.DeserializeObject<ACMSState>(this.LastServerState);
            }

            return serverState;
        }

        public void SaveLastServerState(ACMSState state)
        {
            if (state != null)
            {
                this.LastServerState = JsonConvert.SerializeObject(state);
            }
        }

        public IEnumerable<ACMSProperty> GetProperties()
        {
            // Starts empty so that callers get an empty sequence, not null, when no properties are
            // stored.
            IEnumerable<ACMSProperty> props = Enumerable.Empty<ACMSProperty>();
            if (!string.IsNullOrEmpty(this.Properties))
            {
                props = JsonConvert.DeserializeObject<IEnumerable<ACMSProperty>>(this.Properties);
            }

            return props;
        }

        public void SaveProperties(IEnumerable<ACMSProperty> props)
        {
            // A null or empty collection leaves the previously stored JSON in place, so this
            // method cannot clear the properties. Count() walks the whole sequence, and
            // SerializeObject walks it again.
            if (props != null && props.Count() > 0)
            {
                this.Properties = JsonConvert.SerializeObject(props);
            }
        }
    }
}
