using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using Microsoft.AspNetCore.Builder;
using VideoOS.CCure9k.Client.Tests;

namespace Calbevia.ACMServer.Client.Tests
{
    /// <summary>
    /// Starts the victorWebService stand-in and the ACM Server stand-in hosting the plug-in, each on a free loopback port,
    /// and gives an ACMServerClient signed in to the ACM Server stand-in.
    /// </summary>
    public sealed class AcmServerHost : IAsyncDisposable
    {
        public const string UserName = "acmadmin";
        public const string Password = "acm-pass";

        private WebApplication _app;

        public VictorWebServiceHost CCure { get; private set; }
        public int Port { get; private set; }
        public string BaseUri => $"http://127.0.0.1:{Port}/";

        public static async Task<AcmServerHost> StartAsync()
        {
            var host = new AcmServerHost { CCure = await VictorWebServiceHost.StartAsync() };
            // Port 0 lets the system pick a free port; the port actually bound is read back once
            // the app has started.
            await host.StartAppAsync(0);
            return host;
        }

        /// <summary>
        /// Stops and starts the ACM Server stand-in again on the same port: the systems and tokens it held are gone.
        /// </summary>
        public async Task RestartAsync()
        {
            // The old app is stopped and disposed first so that it releases the port before the
            // new one binds to it.
            await _app.StopAsync();
            await _app.DisposeAsync();
            await StartAppAsync(Port);
        }

        private async Task StartAppAsync(int port)
        {
            _app = ACMServerStandIn.Program.Build(new[] { "--urls", $"http://127.0.0.1:{port}" });
            await _app.StartAsync();
            // With port 0 the bound port is only known after StartAsync. Restarting on this same
            // port keeps BaseUri valid for clients already created.
            Port = new Uri(_app.Urls.First()).Port;
        }

        public ACMServerClient CreateClient(string password = Password)
        {
            return new ACMServerClient(BaseUri, UserName, password);
        }

        public IEnumerable<ACMSProperty> SystemProperties(string password = VictorWebServiceHost.Password)
        {
            return new[]
                   {
                       new ACMSProperty("Address", "127.0.0.1"),
                       new ACMSProperty("Port", CCure.Port.ToString()),
                       new ACMSProperty("UseHttps", "False"),
                       new ACMSProperty("Username", VictorWebServiceHost.UserName),
                       new ACMSProperty("Password", password)
                   };
        }

        /// <summary>
        /// Creates a system of the plug-in, sets its properties and connects it; the client's polling finds the plug-in by its id.
        /// </summary>
        public async Task<Guid> CreateConnectedSystemAsync(ACMServerClient client)
        {
            // Single throws unless exactly one plug-in is listed.
            var plugin = (await client.PluginsGet()).Single();
            // Only the listed plug-in is known to the client; any other id gives null.
            client.GetPluginFunc = id => id == plugin.Id ? plugin : null;
            var systemId = await client.SystemCreate(plugin.Id, Guid.NewGuid());
            await client.SystemPostSetProperties(systemId, SystemProperties());
            await client.SystemConnect(systemId);
            return systemId;
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            await CCure.DisposeAsync();
        }
    }
}
