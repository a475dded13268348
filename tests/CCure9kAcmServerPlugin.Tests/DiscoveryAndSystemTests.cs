/*
 * Tests of what the plugin publishes about itself and of its system's basic life cycle. One test
 * builds a PluginContainer without any service; the others start a PluginHost and check property
 * validation, both through the plugin and through ConnectionProfileValidation, then connect,
 * disconnect and close the host's system, reading its server connection state along the way.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using CCure9kAcmServerPlugin.Identifiers;
using VideoOS.CCure9k.Client.Tests;
using Xunit;

namespace CCure9kAcmServerPlugin.Tests
{
    [Collection("Plugin")]
    public class DiscoveryAndSystemTests
    {
        [Fact]
        public void TheContainerDescribesThePlugin()
        {
            var container = new PluginContainer();
            var definition = container.PluginDefinition;
            var plugin = Assert.Single(container.PluginsById.Values);

            // The definition id is computed from its name, so a change of name changes the id.
            Assert.Equal(ACMSPluginDefinition.ComputeUniqueId("PluginDefinition", definition.Name), definition.Id);
            Assert.Equal("Tyco", definition.Manufacturer);
            Assert.Same(plugin, Assert.Single(definition.Plugins));
            // Each of the plugin's categories must be monitor-only.
            Assert.StartsWith("Tyco-CCure9000-", plugin.Name);
            Assert.Equal(definition.Id, plugin.PluginDefId);
            Assert.False(string.IsNullOrEmpty(plugin.Version));
            Assert.All(plugin.Categories, c => Assert.Equal(ACMSCategoryInfo.ACMSTypes.MonitorOnly, c.ACType));

            var icon = plugin.Icons.Single(i => i.Key == "Reader_Online.png");
            // Icons are listed under short file names but fetched by full resource name, with the
            // namespace and folder in front.
            using (var stream = plugin.GetIconByKey("CCure9kAcmServerPlugin.Resources.Reader_Online.png"))
            {
                Assert.Equal(0x89, stream.ReadByte()); // a PNG
            }
            Assert.Equal(11, plugin.Icons.Count());

            // Order counts: the keys must come in exactly this order.
            Assert.Equal(new[] { "ConnectionProfileName", "Address", "Port", "UseHttps", "Username", "Password", "StatePollingIntervalSeconds", "DiagnosticsPerformanceMetricsEnabled" },
                         plugin.PropertyDefinitions.Select(d => d.Key));
        }

        [Fact]
        public async Task ValidatesPropertiesProfilesAndUserCredentials()
        {
            await using var host = await PluginHost.StartAsync();
            Assert.True(host.Plugin.ValidateProperties(PluginHost.Properties(host.CCure.Port)).ValidatedOk);
            // Building properties with "wrong" makes validation attempt a login and fail, so
            // ValidatedOk is false and the error text holds the login failure.
            var refused = host.Plugin.ValidateProperties(PluginHost.Properties(host.CCure.Port, "wrong"));
            Assert.False(refused.ValidatedOk);
            Assert.Contains("Login Failed", refused.ErrorText);

            Assert.True(Validate(PluginHost.Properties(host.CCure.Port), out _));
            Assert.False(Validate(PluginHost.Properties(host.CCure.Port, address: ""), out var emptyHost));
            Assert.Contains(emptyHost, m => m.Contains("Victor Web Service – Host"));
            // 70000 is above the highest TCP port, 65535, so the port field must be refused with a
            // message that names it.
            Assert.False(Validate(PluginHost.Properties(70000), out var badPort));
            Assert.Contains(badPort, m => m.Contains("Victor Web Service – Port"));

            Assert.True(host.System.PersonalizedLoginSupported);
            Assert.True(host.System.ValidateUserCredentials("operator", "operator-pass"));
            Assert.False(host.System.ValidateUserCredentials("operator", "wrong"));
        }

        /// <summary>
        /// Loads the properties, plus a connection profile name, against the system's property
        /// definitions and returns both the verdict and the text of each error message.
        /// </summary>
        private static bool Validate(System.Collections.Generic.IEnumerable<ACMSProperty> properties, out string[] messages)
        {
            var validation = new ConnectionProfileValidation();
            validation.Load(properties.Append(new ACMSProperty("ConnectionProfileName", "acm.example")), SystemProperties.PropertyDefinitions);
            bool valid = validation.Validate();
            messages = validation.ErrorMessages.Select(m => m.Message).ToArray();
            return valid;
        }

        [Fact]
        public async Task ASystemConnectsReportsItsServerStateAndCloses()
        {
            await using var host = await PluginHost.StartAsync();
            Assert.IsType<AcSystem>(host.System);
            Assert.Contains(host.System.Id, host.Plugin.SystemIds);

            host.System.Connect();
            var connected = host.System.StateManager.GetServerConnectionState();
            // Once connected, the server state holds exactly the connected state type and is tied
            // to the server's address.
            Assert.Equal(new[] { StateTypeIdentifier.StateTypeServerConnectedId }, connected.StateTypeIds);
            Assert.Equal("127.0.0.1", connected.OperationableInstanceId);

            host.System.Disconnect();
            Assert.Equal(ACMSBuiltInIconKeys.ServerDisconnected, host.System.StateManager.GetServerConnectionState().IconKey);

            // The flag is read right after Close, so Closing has to be raised before Close
            // returns.
            bool closing = false;
            host.System.Closing += (sender, e) => closing = true;
            host.System.Close();
            Assert.True(closing);
        }
    }
}
