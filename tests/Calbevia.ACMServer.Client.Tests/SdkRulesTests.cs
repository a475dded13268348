/*
 * Checks rules of the plug-in SDK types that need no running server. It covers how states and
 * properties compare, whether data contracts survive a serializer round trip, whether unique ids
 * are stable, and how system properties are saved and read back. Every test builds its own values,
 * so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.Plugins;
using Xunit;

namespace Calbevia.ACMServer.Client.Tests
{
    public class SdkRulesTests
    {
        /// <summary>
        /// Takes the icon key before the state type ids, so each test row reads id, icon, states.
        /// The constructor takes them in the other order.
        /// </summary>
        private static ACMSState State(string id, string iconKey, string[] stateTypeIds, params ACMSProperty[] properties)
        {
            return new ACMSState(id, stateTypeIds, iconKey, properties);
        }

        [Fact]
        public void StatesAreEqualByIdsIconKeyPropertiesAndStateIdsWithoutCase()
        {
            var state = State("Door.1", "Door_Locked.png", new[] { "Locked", "Closed" }, new ACMSProperty("Mode", "x"));

            // The test expects the id, icon key, state type ids and property keys to match without
            // case. A different property value ("x" against "other") still counts as equal.
            Assert.Equal(state, State("DOOR.1", "door_locked.png", new[] { "locked", "CLOSED" }, new ACMSProperty("MODE", "other")));
            // Each of the next four rows changes one part: the id, the icon key, the number of
            // state type ids, then the property key. Each change must break equality.
            Assert.NotEqual(state, State("Door.2", "Door_Locked.png", new[] { "Locked", "Closed" }, new ACMSProperty("Mode", "x")));
            Assert.NotEqual(state, State("Door.1", "Door_Unlocked.png", new[] { "Locked", "Closed" }, new ACMSProperty("Mode", "x")));
            Assert.NotEqual(state, State("Door.1", "Door_Locked.png", new[] { "Locked" }, new ACMSProperty("Mode", "x")));
            Assert.NotEqual(state, State("Door.1", "Door_Locked.png", new[] { "Locked", "Closed" }, new ACMSProperty("Other", "x")));
            // Comparing with null must return false rather than throw.
            Assert.False(state.Equals(null));

            var withoutProperties = new ACMSState("Door.1", new[] { "Locked" }, "Door_Locked.png", null);
            Assert.Equal(withoutProperties, new ACMSState("Door.1", new[] { "Locked" }, "Door_Locked.png", null));
            // Null properties differ from no properties: State with no properties passes an empty
            // params array, not null.
            Assert.NotEqual(withoutProperties, State("Door.1", "Door_Locked.png", new[] { "Locked" }));
        }

        [Fact]
        public void PropertiesEqualWithoutCaseHashAlike()
        {
            // A HashSet only finds duplicates if GetHashCode agrees with Equals. So the case-only
            // difference below must hash alike, while a different value must not match.
            var properties = new HashSet<ACMSProperty> { new ACMSProperty("Port", "5080") };

            Assert.False(properties.Add(new ACMSProperty("PORT", "5080")));
            Assert.True(properties.Add(new ACMSProperty("Port", "5081")));
        }

        [Fact]
        public void DataContractsKeepTheirMembers()
        {
            // Serializes to memory and reads back as T. Position is reset to 0 because ReadObject
            // would otherwise start at the end of the written stream.
            T RoundTrip<T>(T value)
            {
                var serializer = new DataContractSerializer(typeof(T));
                using (var stream = new MemoryStream())
                {
                    serializer.WriteObject(stream, value);
                    stream.Position = 0;
                    return (T) serializer.ReadObject(stream);
                }
            }

            var command = RoundTrip(new ACMSExternalCommand("Open map", "map.exe", "Process", 2));
            Assert.Equal(("Open map", "map.exe", "Process", 2), (command.Label, command.Command, command.Type, command.Order));

            // The timestamp goes in but is not checked. Only the nested credentials are compared.
            var fetch = RoundTrip(new ACMSFetchRequest("operator", "operator-pass", new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(("operator", "operator-pass"), (fetch.Credentials.Username, fetch.Credentials.Password));
        }

        [Fact]
        public void ComputeUniqueIdIsTheSameForTheSameInputOnly()
        {
            // Expects a non-empty Guid that is the same for the same two strings and changes when
            // the second string changes.
            var id = ACMSPluginDefinition.ComputeUniqueId("PluginDefinition", "Tyco");

            Assert.NotEqual(Guid.Empty, id);
            Assert.Equal(id, ACMSPluginDefinition.ComputeUniqueId("PluginDefinition", "Tyco"));
            Assert.NotEqual(id, ACMSPluginDefinition.ComputeUniqueId("PluginDefinition", "Other"));
        }

        [Fact]
        public void SystemPropertiesSaveAndReadBackConfigurationStateAndProperties()
        {
            // A fresh object gives null for the configuration and the last state, but an empty,
            // non-null property list.
            var saved = new ACMServerClientSystemProperties();
            Assert.Null(saved.GetConfiguration());
            Assert.Null(saved.GetLastServerState());
            Assert.Empty(saved.GetProperties());

            var timestamp = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            saved.SaveConfiguration(new ACMSConfiguration { Timestamp = timestamp });
            saved.SaveLastServerState(State("Server", "Server_Connected.png", new[] { "Connected" }));
            saved.SaveProperties(new[] { new ACMSProperty("Address", "127.0.0.1"), new ACMSProperty("Port", "5080") });
            saved.SaveProperties(Enumerable.Empty<ACMSProperty>()); // nothing to save leaves the saved properties

            Assert.Equal(timestamp, saved.GetConfiguration().Timestamp);
            Assert.Equal(State("Server", "Server_Connected.png", new[] { "Connected" }), saved.GetLastServerState());
            // The properties come back in the order they were saved.
            Assert.Equal(new[] { "Address=127.0.0.1", "Port=5080" }, saved.GetProperties().Select(p => p.Key + "=" + p.Value));
        }
    }
}
