// Stand-in for CCure 9000's victorWebService (REST), which can't be had here.
// Settings (command line or environment): --urls (default http://127.0.0.1:5080), --WebServiceVersion (default 5.0.3041.3040;
// below it the client uses API v1), --DataFile (default victorWebService.json beside the program).
// Notifications go out over the SignalR 2 hub "notificationhub" at victorWebService/signalr; POST /stand-in/journal hands it
// a journal notification (as a door controller or reader reports it) to broadcast.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SignalR2Server;

namespace VictorWebService
{
    public static class Program
    {
        public const string DefaultUrl = "http://127.0.0.1:5080";

        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            if (string.IsNullOrEmpty(builder.Configuration["urls"])) {
                builder.WebHost.UseUrls(DefaultUrl);
            }

            var config = builder.Configuration;
            var site = new CCureSite(config["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "victorWebService.json"));
            string version = config["WebServiceVersion"] ?? "5.0.3041.3040";

            var app = builder.Build();
            var hub = new HubEndpoint("notificationhub");
            MapNotificationHub(app, hub, site);
            var api = app.MapGroup("/victorWebService/api");

            api.MapGet("/Generic/Versions", () => {
                                                 var versions = (JObject) site["Versions"].DeepClone();
                                                 versions["webServiceVersion"] = version;
                                                 return Json(versions);
                                             });

            api.MapPost("/Authenticate/Login", async (HttpContext context) => {
                                                       var form = await context.Request.ReadFormAsync();
                                                       if (!string.IsNullOrEmpty(form["clientID"])) {
                                                           // No client ID is registered here, as CCure answers a client it doesn't know.
                                                           return Results.Text("Client is not registered. Use Client Config APP to set up a new Client Profile.", statusCode: 500);
                                                       }

                                                       var login = site.Login(form["userName"], form["password"]);
                                                       if (login == null) {
                                                           return Results.Text("Invalid user name or password.", statusCode: 400);
                                                       }

                                                       context.Response.Headers["session-id"] = login.Value.SessionId;
                                                       return Json(login.Value.Token);
                                                   });

            api.MapPost("/Authenticate/Logout", (HttpContext context) => {
                                                    site.Logout(context.Request.Query["token"]);
                                                    return Results.Ok();
                                                });

            var secured = api.MapGroup("").AddEndpointFilter(async (filterContext, next) => {
                                                                 var request = filterContext.HttpContext.Request;
                                                                 string token = request.Query["token"].FirstOrDefault() ?? request.Query["key"].FirstOrDefault();
                                                                 return site.IsSignedIn(token, request.Headers["session-id"].FirstOrDefault())
                                                                            ? await next(filterContext)
                                                                            : Results.Text("Invalid token. Please login again.", statusCode: 401);
                                                             });

            secured.MapPost("/v2/session/keepalive", () => Results.Ok());
            secured.MapGet("/Journal/GetReports", () => Json(site["Reports"]));
            secured.MapGet("/Schema/Get", (string type) => {
                                              var schema = site.GetSchema(type);
                                              return schema.Count == 0 ? Results.NotFound() : Json(schema);
                                          });
            secured.MapMethods("/Types/ObjectTypes", new[] { "GET", "POST" }, () => Json(site["ObjectTypes"]));
            secured.MapMethods("/Types/JournalTypes", new[] { "GET", "POST" }, () => Json(site["JournalTypes"]));
            secured.MapGet("/Actions/Actions", () => Json(site["Actions"]));

            secured.MapPost("/Actions/ExecuteAction", async (HttpContext context, string actionTypeFullName) => {
                                                          var form = await context.Request.ReadFormAsync();
                                                          var properties = Pairs(form["PropertyNames"], form["PropertyValues"]);
                                                          properties.TryGetValue("TargetType", out string targetType);
                                                          properties.TryGetValue("TargetID", out string targetId);
                                                          return Guard(() => {
                                                                           var changed = site.ExecuteAction(actionTypeFullName, targetType, int.Parse(targetId ?? "0"));
                                                                           PublishJournal(hub, CCureSite.ObjectChangedState(changed.Target, changed.StateCode));
                                                                           return Results.Ok();
                                                                       });
                                                      });

            secured.MapMethods("/Objects/GetAll", new[] { "GET", "POST" }, (string type) => Json(site.GetAll(type)));

            secured.MapMethods("/Objects/GetAllWithCriteria", new[] { "GET", "POST" }, async (HttpContext context) => {
                                                                                               var request = context.Request;
                                                                                               var query = request.Method == "POST"
                                                                                                               ? JsonConvert.DeserializeObject<QueryParams>(await new StreamReader(request.Body).ReadToEndAsync())
                                                                                                               : QueryParams.FromQuery(request.Query);
                                                                                               return Guard(() => Json(query.Apply(site)));
                                                                                           });

            secured.MapPost("/Objects/Persist", async (HttpContext context) => {
                                                    var form = await context.Request.ReadFormAsync();
                                                    return Guard(() => {
                                                                     var created = site.Persist(form["Type"], form["PropertyNames"].ToList(), form["PropertyValues"].ToList());
                                                                     var message = new JObject {
                                                                                                   ["NotificationType"] = "ObjectCreated",
                                                                                                   ["NotificationDSO"] = new JObject { ["ObjectID"] = created["ObjectID"], ["Name"] = created["Name"], ["ClassType"] = created["ClassType"] }
                                                                                               };
                                                                     hub.Invoke(hub.Connections.Where(c => c.Items.TryGetValue("objectTypes", out var types)
                                                                                                          && ((ConcurrentDictionary<string, bool>) types).ContainsKey((string) created["ClassType"])),
                                                                                "notifyMessages", message);
                                                                     return Results.Ok();
                                                                 });
                                                });

            app.MapPost("/stand-in/journal", async (HttpContext context) => {
                                                   var notification = JObject.Parse(await new StreamReader(context.Request.Body).ReadToEndAsync());
                                                   PublishJournal(hub, site.Complete(notification));
                                                   return Results.Ok();
                                               });

            return app;
        }

        private static void MapNotificationHub(WebApplication app, HubEndpoint hub, CCureSite site)
        {
            Func<HubConnectionContext, JArray, string> signedIn = (connection, args) => {
                                                                       if (!site.IsSignedIn((string) args[0], (string) args[1])) {
                                                                           throw new UnauthorizedAccessException("Invalid token. Please login again.");
                                                                       }

                                                                       return (string) args[0];
                                                                   };
            hub.On("registerNotifications", (connection, args) => connection.Items["token"] = signedIn(connection, args));
            hub.On("journalNotifications", (connection, args) => connection.Items["journal"] = signedIn(connection, args));
            hub.On("objectNotifications", (connection, args) => {
                                              signedIn(connection, args);
                                              var types = (ConcurrentDictionary<string, bool>) connection.Items.GetOrAdd("objectTypes", _ => new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
                                              return types[(string) args[2]] = true;
                                          });
            hub.Map(app, "/victorWebService/signalr");
        }

        private static void PublishJournal(HubEndpoint hub, JObject notification)
        {
            hub.Invoke(hub.Connections.Where(c => c.Items.ContainsKey("journal")), "notifyJournal", new JObject { ["Notification"] = notification });
        }

        private static IResult Json(object value)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json");
        }

        private static IResult Guard(Func<IResult> call)
        {
            try {
                return call();
            } catch (KeyNotFoundException ex) {
                return Results.Text(ex.Message, statusCode: 404);
            } catch (Exception ex) when (ex is ArgumentException || ex is FormatException) {
                return Results.Text(ex.Message, statusCode: 400);
            }
        }

        private static Dictionary<string, string> Pairs(IEnumerable<string> names, IEnumerable<string> values)
        {
            return names.Zip(values, (n, v) => (n, v)).ToDictionary(p => p.n, p => p.v, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The query of api/Objects/GetAllWithCriteria: as a query string (API v1) or a JSON body (API v2).
        /// </summary>
        private class QueryParams
        {
            public string TypeFullName { get; set; }
            public List<string> DisplayProperties { get; set; } = new List<string>();
            public string WhereClause { get; set; }
            public List<string> Arguments { get; set; } = new List<string>();
            public int? PageSize { get; set; }
            public int? PageNumber { get; set; }
            public bool? CountOnly { get; set; }

            public static QueryParams FromQuery(IQueryCollection query)
            {
                int? Int(string key) => int.TryParse(query[key], out int value) ? value : (int?) null;
                return new QueryParams {
                                           TypeFullName = query["TypeFullName"],
                                           DisplayProperties = query["DisplayProperties"].ToList(),
                                           WhereClause = query["WhereClause"],
                                           Arguments = query["Arguments"].ToList(),
                                           PageSize = Int("PageSize"),
                                           PageNumber = Int("PageNumber"),
                                           CountOnly = query["CountOnly"].Any(v => bool.TryParse(v, out bool b) && b)
                                       };
            }

            public object Apply(CCureSite site)
            {
                IEnumerable<JObject> found = site.Query(TypeFullName, WhereClause, Arguments);
                if (CountOnly == true) {
                    return found.Count();
                }

                if (PageSize.HasValue) {
                    found = found.Skip(Math.Max((PageNumber ?? 1) - 1, 0) * PageSize.Value).Take(PageSize.Value);
                }

                if (DisplayProperties?.Count > 0) {
                    found = found.Select(o => new JObject(o.Properties().Where(p => DisplayProperties.Contains(p.Name, StringComparer.OrdinalIgnoreCase))));
                }

                return found.ToList();
            }
        }
    }
}
