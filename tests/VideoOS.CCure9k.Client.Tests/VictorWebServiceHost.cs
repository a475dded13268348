using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using VideoOS.CCure9k.Client;

namespace VideoOS.CCure9k.Client.Tests
{
    /// <summary>
    /// Starts the victorWebService stand-in on a free loopback port, at the web service version asked for.
    /// </summary>
    public sealed class VictorWebServiceHost : IAsyncDisposable
    {
        public const string V1 = "4.0.0000.0000";
        public const string V2 = "5.0.3041.3040";
        public const string UserName = "ccureadmin";
        public const string Password = "ccure-pass";

        private WebApplication _app;
        private int _keepAlives;

        public int Port { get; private set; }
        public string Version { get; }
        public string DataFile { get; }

        /// <summary>
        /// How many keep-alive requests the stand-in was sent.
        /// </summary>
        public int KeepAlives => _keepAlives;

        /// <summary>
        /// When set, the status code that a request is refused with instead of the stand-in's answer; null lets the stand-in answer.
        /// </summary>
        public Func<HttpRequest, int?> Refuse { get; set; }

        private VictorWebServiceHost(string version, string dataFile)
        {
            Version = version;
            DataFile = dataFile;
        }

        public static async Task<VictorWebServiceHost> StartAsync(string version = V2, int port = 0, string dataFile = null)
        {
            var host = new VictorWebServiceHost(version, dataFile);
            await host.StartAppAsync(port);
            return host;
        }

        /// <summary>
        /// Stops and starts the stand-in again on the same port: every session it held is gone.
        /// </summary>
        public async Task RestartAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            // Reuses the bound port, so clients made before the restart still reach the new
            // instance.
            await StartAppAsync(Port);
        }

        private async Task StartAppAsync(int port)
        {
            var args = new[] { "--urls", $"http://127.0.0.1:{port}", "--WebServiceVersion", Version };
            // DataFile is passed only when given.
            _app = VictorWebService.Program.Build(DataFile == null ? args : args.Concat(new[] { "--DataFile", DataFile }).ToArray());
            _app.Use(async (context, next) => {
                         // Counting comes before the refusal check, so refused keep-alives are
                         // still counted.
                         if (context.Request.Path.Value.EndsWith("/session/keepalive")) {
                             // Interlocked, since requests can run at the same time on several
                             // threads.
                             Interlocked.Increment(ref _keepAlives);
                         }

                         int? refusal = Refuse?.Invoke(context.Request);
                         if (refusal != null) {
                             context.Response.StatusCode = refusal.Value;
                             return;
                         }

                         await next();
                     });
            await _app.StartAsync();
            // Reads back the bound port so that port 0, where the OS picks a free one, becomes the
            // real number that clients and RestartAsync use.
            Port = new Uri(_app.Urls.First()).Port;
        }

        public CCureWebClient CreateClient(string password = Password, params string[] objectTypes)
        {
            return new CCureWebClient("127.0.0.1", UserName, password, Port, false, "unregistered-client-id", objectTypes);
        }

        /// <summary>
        /// Hands the stand-in a journal notification (JSON), as a door controller or reader would report it.
        /// </summary>
        public async Task HandJournalAsync(string notification)
        {
            using var http = new HttpClient();
            // This request also goes through Refuse, so a refusal here makes
            // EnsureSuccessStatusCode throw.
            var response = await http.PostAsync($"http://127.0.0.1:{Port}/stand-in/journal", new StringContent(notification, Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}
