// Stand-in for the ACM Server, the host program that loads access-control plug-ins and serves them to XProtect, which can't
// be had here. It loads the CCure9k plug-in as the host does (new PluginContainer(), its PluginDefinition and PluginsById),
// keeps the systems that Plugin.CreateSystem makes, answers ACMServerClient's REST calls under ACMServer/ by handing them to the
// plug-in, the system or its managers, and forwards what systems report through ACMSSystemEvents over the SignalR 2 hub
// "SystemEvents" at ACMServer/signalr.
// Settings (command line or environment): --urls (default http://127.0.0.1:5090), --SettingsFile (default ACMServer.json beside
// the program: its accounts, token lifetime and the Configuration it reports).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using CCure9kAcmServerPlugin;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignalR2Server;

namespace ACMServerStandIn
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5090";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls(DefaultUrl);
            }

            var settings = JObject.Parse(File.ReadAllText(builder.Configuration["SettingsFile"] ?? Path.Combine(AppContext.BaseDirectory, "ACMServer.json")));
            var container = new PluginContainer();
            container.Initialize(Enumerable.Empty<string>());
            var plugins = container.PluginsById;
            var tokens = new ConcurrentDictionary<string, DateTime>();

            var app = builder.Build();
            var hub = new HubEndpoint("SystemEvents");
            hub.Map(app, "/ACMServer/signalr");
            var forwarding = new EventForwarding(hub, plugins);
            app.Lifetime.ApplicationStopping.Register(() =>
            {
                // A host that stops closes its systems: they are lost to its clients.
                forwarding.Dispose();
                foreach (var plugin in plugins.Values)
                {
                    plugin.Close();
                }

                container.Shutdown();
            });

            app.MapPost("/ACMServer/token", async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                bool known = form["grant_type"] == "password"
                             && settings["Accounts"].Any(a => string.Equals((string) a["UserName"], form["username"], StringComparison.OrdinalIgnoreCase)
                                                              && (string) a["Password"] == form["password"]);
                if (!known)
                {
                    return Json(new ACMSExceptionData { ExceptionType = "invalid_grant", Message = "The user name or password is incorrect." }, 400);
                }

                int lifetime = (int?) settings["TokenLifetimeSeconds"] ?? 3600;
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
                return Json(new { access_token = token, token_type = "bearer", expires_in = lifetime });
            });

            var api = app.MapGroup("/ACMServer").AddEndpointFilter(async (filterContext, next) =>
            {
                string token = filterContext.HttpContext.Request.Headers["session-id"].FirstOrDefault();
                if (token == null || !tokens.TryGetValue(token, out var expires) || expires < DateTime.UtcNow)
                {
                    return Results.StatusCode(401);
                }

                try
                {
                    return await next(filterContext);
                }
                catch (ACMSEntityNotFoundException ex)
                {
                    return Json(new ACMSExceptionData(ex), 404);
                }
                catch (Exception ex)
                {
                    return Json(new ACMSExceptionData(ex), 500);
                }
            });

            MapPlugins(api, container, plugins);
            MapSystems(api, plugins);

            api.MapGet("/Configuration", () =>
            {
                var configuration = settings["Configuration"].ToObject<ACMSConfigServer>();
                configuration.Plugins = new List<ACMSConfigPluginDefinition>
                {
                    new ACMSConfigPluginDefinition
                    {
                        Id = container.PluginDefinition.Id,
                        Name = container.PluginDefinition.Name,
                        Manufacturer = container.PluginDefinition.Manufacturer,
                        Version = container.PluginDefinition.Version,
                        HostName = configuration.HostName,
                        Plugins = plugins.Values.Select(ToDto).ToList()
                    }
                };
                return Json(configuration);
            });

            return app;
        }

        private static void MapPlugins(RouteGroupBuilder api, PluginContainer container, IDictionary<Guid, ACMSPlugin> plugins)
        {
            ACMSPlugin Plugin(Guid id) => plugins.TryGetValue(id, out var plugin) ? plugin : throw new ACMSEntityNotFoundException($"No plugin {id}.");
            ACMSPluginDefinition Definition(Guid id) => container.PluginDefinition.Id == id ? ToDto(container.PluginDefinition) : throw new ACMSEntityNotFoundException($"No plugin definition {id}.");

            api.MapGet("/Plugindefs", () => Json(new[] { ToDto(container.PluginDefinition) }));
            api.MapGet("/Plugindefs/{id:guid}", (Guid id) => Json(Definition(id)));
            api.MapGet("/Plugins", () => Json(plugins.Values.Select(ToDto)));
            api.MapGet("/Plugins/{id:guid}", (Guid id) => Json(ToDto(Plugin(id))));
            api.MapPost("/Plugins/{id:guid}/ValidateProperties", async (Guid id, HttpRequest request) =>
                Json(Plugin(id).ValidateProperties(await Body<List<ACMSProperty>>(request))));
            api.MapGet("/Plugins/{id:guid}/Init", (Guid id) => Done(Plugin(id).Init));
            api.MapGet("/Plugins/{id:guid}/Close", (Guid id) => Done(Plugin(id).Close));
            api.MapGet("/Plugins/{id:guid}/icons", (Guid id) => Json(Plugin(id).Icons));
            api.MapPost("/Plugins/{id:guid}/CreateSystem", async (Guid id, HttpRequest request) =>
                Json(Plugin(id).CreateSystem(await Body<Guid>(request))));
            api.MapGet("/Icons", () => Json(plugins.Values.SelectMany(p => p.Icons)));
            api.MapGet("/Icons/{pluginId:guid}/{key}", (Guid pluginId, string key) =>
            {
                var icon = Plugin(pluginId).Icons.FirstOrDefault(i => i.Key == key) ?? throw new ACMSEntityNotFoundException($"No icon {key}.");
                return Results.Stream(icon.Icon, icon.MediaType);
            });
        }

        private static void MapSystems(RouteGroupBuilder api, IDictionary<Guid, ACMSPlugin> plugins)
        {
            ACMSSystem System(Guid id) => plugins.Values.Select(p => p.SystemsById.TryGetValue(id, out var s) ? s : null).FirstOrDefault(s => s != null)
                                          ?? throw new ACMSEntityNotFoundException($"No system {id}.");

            api.MapGet("/Systems", () => Json(plugins.Values.SelectMany(p => p.SystemsById.Values).Select(ToDto)));
            var system = api.MapGroup("/Systems/{id:guid}");
            system.MapGet("", (Guid id) => Json(ToDto(System(id))));
            system.MapPost("/Init", async (Guid id, HttpRequest request) =>
            {
                var configuration = await Body<ACMSConfiguration>(request);
                return Done(() => System(id).Init(configuration));
            });
            system.MapGet("/Close", (Guid id) => Done(() =>
            {
                var closing = System(id);
                closing.Close();
                foreach (var plugin in plugins.Values)
                {
                    plugin.SystemsById.TryRemove(id, out _);
                }
            }));
            system.MapGet("/OnConfigurationUpdate", (Guid id) => Done(() => System(id)));
            system.MapGet("/Connect", (Guid id) => Done(() => System(id).Connect()));
            system.MapGet("/Disconnect", (Guid id) => Done(() => System(id).Disconnect()));
            system.MapPost("/SetProperties", async (Guid id, HttpRequest request) =>
            {
                var properties = await Body<List<ACMSProperty>>(request);
                return Done(() => System(id).SetProperties(properties));
            });
            system.MapPost("/AlarmChanged", async (Guid id, HttpRequest request) =>
            {
                var alarm = await Body<ACMSAlarmChangedEventArgs>(request);
                return Done(() => System(id).AlarmChanged(alarm));
            });
            system.MapGet("/PersonalizedLoginSupportedGet", (Guid id) => Json(System(id).PersonalizedLoginSupported));
            system.MapPost("/ValidateUserCredentials", async (Guid id, HttpRequest request) =>
            {
                var credentials = await Body<ACMSLoginCredentials>(request);
                return Json(System(id).ValidateUserCredentials(credentials.Username, credentials.Password));
            });

            system.MapPost("/StartFetchConfiguration", async (Guid id, HttpRequest request) =>
            {
                var fetch = await Body<ACMSFetchRequest>(request);
                return Done(() => System(id).ConfigurationManager.StartFetchConfiguration(fetch.RequestStart));
            });
            system.MapGet("/CancelFetchConfiguration", (Guid id) => Done(() => System(id).ConfigurationManager.CancelFetchConfiguration()));
            system.MapPost("/StartFetchPersonalizedConfiguration", async (Guid id, string configVersion, HttpRequest request) =>
            {
                var fetch = await Body<ACMSFetchRequest>(request);
                return Json(System(id).ConfigurationManager.StartFetchPersonalizedConfiguration(fetch.Credentials.Username, fetch.Credentials.Password, configVersion, fetch.RequestStart));
            });
            system.MapGet("/CancelFetchPersonalizedConfiguration", (Guid id, string userName) =>
                Done(() => System(id).ConfigurationManager.CancelFetchPersonalizedConfiguration(userName)));
            system.MapPost("/ApplyConfiguration", async (Guid id, HttpRequest request) =>
            {
                var configuration = await Body<ACMSConfiguration>(request);
                return Done(() => System(id).ConfigurationManager.ApplyConfiguration(configuration));
            });
            system.MapPost("/OperationableInstanceEnabledStateChanged", async (Guid id, HttpRequest request) =>
            {
                var changes = await Body<ACMSBooleanList>(request);
                return Done(() => System(id).ConfigurationManager.OperationableInstanceEnabledStateChanged(changes.Get()));
            });
            system.MapPost("/EventTypeEnabledStateChanged", async (Guid id, HttpRequest request) =>
            {
                var changes = await Body<List<Tuple<string, bool>>>(request);
                return Done(() => System(id).ConfigurationManager.EventTypeEnabledStateChanged(changes));
            });

            system.MapPost("/ExecuteCommand/{commandTypeId}", async (Guid id, string commandTypeId, HttpRequest request) =>
            {
                var operationableInstanceId = await Body<string>(request);
                return Json(System(id).CommandManager.ExecuteCommand(operationableInstanceId, commandTypeId));
            });
            system.MapPost("/ExecutePersonalizedCommand/{commandTypeId}", async (Guid id, string commandTypeId, HttpRequest request) =>
            {
                var command = await Body<ACMSPersonalizedExecCmdInfo>(request);
                return Json(System(id).CommandManager.ExecutePersonalizedCommand(command.OperationalInstanceId, commandTypeId, command.UserName, command.Password));
            });
            system.MapPost("/GetStates", async (Guid id, HttpRequest request) =>
                Json(await System(id).StateManager.GetStatesAsync(await Body<List<string>>(request))));
            system.MapGet("/GetSystemConnectionState", (Guid id) => Json(System(id).StateManager.GetServerConnectionState()));

            system.MapPost("/CreateCredentialHolder", async (Guid id, HttpRequest request) =>
            {
                var names = await Body<List<string>>(request);
                return Done(() => System(id).CredentialHolderManager.CreateCredentialHolder(names.ElementAtOrDefault(0), names.ElementAtOrDefault(1)));
            });
            system.MapGet("/GetCredentialHolder/{credentialHolderId}", (Guid id, string credentialHolderId) =>
                Json(System(id).CredentialHolderManager.GetCredentialHolder(credentialHolderId) ?? throw new ACMSEntityNotFoundException($"No credential holder {credentialHolderId}.")));
            system.MapPost("/SearchCredentialHolders", async (Guid id, HttpRequest request) =>
                Json(System(id).CredentialHolderManager.SearchCredentialHolders(await Body<ACMSSearchCredentialHoldersFilter>(request))));

            api.MapGet("/Images/{id:guid}/credentialholder/{credentialHolderId}", (Guid id, string credentialHolderId) =>
            {
                var holder = System(id).CredentialHolderManager.GetCredentialHolder(credentialHolderId) ?? throw new ACMSEntityNotFoundException($"No credential holder {credentialHolderId}.");
                return Image(System(id), holder.PictureKey);
            });
            api.MapGet("/Images/{id:guid}/{imageKey}", (Guid id, string imageKey) => Image(System(id), imageKey));
        }

        private static IResult Image(ACMSSystem system, string imageKey)
        {
            var image = system.CredentialHolderManager.GetCredentialHolderImage(imageKey);
            var stream = image?.Image ?? throw new ACMSEntityNotFoundException($"No image {imageKey}.");
            return Results.Stream(stream, image.MediaType);
        }

        private static ACMSPluginDefinition ToDto(ACMSPluginDefinition definition)
        {
            return new ACMSPluginDefinitionImpl
            {
                Id = definition.Id,
                Name = definition.Name,
                Manufacturer = definition.Manufacturer,
                Version = definition.Version,
                Plugins = definition.Plugins.OfType<ACMSPlugin>().Select(ToDto).ToList()
            };
        }

        private static ACMSPlugin ToDto(ACMSPlugin plugin)
        {
            return new ACMSPluginImpl
            {
                Id = plugin.Id,
                PluginDefId = plugin.PluginDefId,
                Name = plugin.Name,
                Version = plugin.Version,
                BuildId = plugin.BuildId,
                Categories = plugin.Categories,
                Icons = plugin.Icons,
                PropertyDefinitions = plugin.PropertyDefinitions,
                SystemIds = plugin.SystemIds.ToList(),
                ServerConnectedStateId = plugin.ServerConnectedStateId,
                ServerDisconnectedStateId = plugin.ServerDisconnectedStateId,
                ServerConnectedEventId = plugin.ServerConnectedEventId,
                ServerDisconnectedEventId = plugin.ServerDisconnectedEventId
            };
        }

        private static ACMSSystem ToDto(ACMSSystem system)
        {
            return new ACMSSystemImpl
            {
                Id = system.Id,
                ExternalCommands = system.ExternalCommands.ToList(),
                CredentialHolderImageOverrideEnabled = system.CredentialHolderImageOverrideEnabled,
                CredentialHolderSearchSupported = system.CredentialHolderSearchSupported
            };
        }

        private static async Task<T> Body<T>(HttpRequest request)
        {
            return JsonConvert.DeserializeObject<T>(await new StreamReader(request.Body).ReadToEndAsync());
        }

        private static IResult Done(Action call)
        {
            call();
            return Results.Ok();
        }

        private static IResult Json(object value, int statusCode = 200)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json", statusCode: statusCode);
        }

        /// <summary>
        /// Forwards what the host's systems report through ACMSSystemEvents to the hub's clients, with the system's id.
        /// </summary>
        private sealed class EventForwarding : IDisposable
        {
            private readonly HubEndpoint _hub;
            private readonly IDictionary<Guid, ACMSPlugin> _plugins;

            public EventForwarding(HubEndpoint hub, IDictionary<Guid, ACMSPlugin> plugins)
            {
                _hub = hub;
                _plugins = plugins;
                ACMSSystemEvents.StatesChanged += OnStatesChanged;
                ACMSSystemEvents.EventsOccured += OnEventsOccured;
                ACMSSystemEvents.AlarmChanged += OnAlarmChanged;
                ACMSSystemEvents.CredentialHoldersChanged += OnCredentialHoldersChanged;
                ACMSSystemEvents.FetchConfigurationStatusChanged += OnFetchConfigurationStatusChanged;
                ACMSSystemEvents.FetchPersonalizedConfigurationStatusChanged += OnFetchPersonalizedConfigurationStatusChanged;
            }

            private void Forward(ACMSSystem system, string method, object report)
            {
                if (_plugins.Values.Any(p => p.SystemsById.ContainsKey(system.Id)))
                {
                    _hub.Invoke(_hub.Connections, method, system.Id, report);
                }
            }

            private void OnStatesChanged(ACMSSystem system, ACMSState state) => Forward(system, "OnStatesChanged", new[] { state });
            private void OnEventsOccured(ACMSSystem system, IEnumerable<ACMSEvent> events) => Forward(system, "OnEventsOccured", events);
            private void OnAlarmChanged(ACMSSystem system, ACMSAlarm alarm) => Forward(system, "OnAlarmChanged", alarm);
            private void OnCredentialHoldersChanged(ACMSSystem system, IEnumerable<ACMSCredentialHolder> holders) => Forward(system, "OnCredentialHoldersChanged", holders);
            private void OnFetchConfigurationStatusChanged(ACMSSystem system, ACMSFetchConfigurationStatusChangedEventArgs status) => Forward(system, "OnFetchConfigurationStatusChanged", status);
            private void OnFetchPersonalizedConfigurationStatusChanged(ACMSSystem system, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs status) => Forward(system, "OnFetchPersonalizedConfigurationStatusChanged", status);

            public void Dispose()
            {
                ACMSSystemEvents.StatesChanged -= OnStatesChanged;
                ACMSSystemEvents.EventsOccured -= OnEventsOccured;
                ACMSSystemEvents.AlarmChanged -= OnAlarmChanged;
                ACMSSystemEvents.CredentialHoldersChanged -= OnCredentialHoldersChanged;
                ACMSSystemEvents.FetchConfigurationStatusChanged -= OnFetchConfigurationStatusChanged;
                ACMSSystemEvents.FetchPersonalizedConfigurationStatusChanged -= OnFetchPersonalizedConfigurationStatusChanged;
            }
        }
    }
}
