/*
 * Wraps the HTTP web service of an access-control server: one session is logged in and out, typed
 * objects, actions, schemas and journal data are fetched and stored, and journal and message
 * notifications are received over a SignalR hub. The constructor reads the service version, and
 * IsAPIv2 then picks POST/JSON or GET/query-string forms for several calls. LoginAsync stores a
 * token and session ID in _loginData, starts SignalR when event listening was requested, and arms
 * a keep-alive timer. Every authenticated call goes through CallWebAPI, which logs in again and
 * rewrites the token in the URI when the server reports an expired login. Logins are serialized
 * through a lock, and only one hub connection and one login session are kept at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Security;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Microsoft.AspNet.SignalR.Client;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using VideoOS.CCure9k.Client.Exceptions;
using VideoOS.CCure9k.Client.Model;

namespace VideoOS.CCure9k.Client
{
    /// <summary>
    /// One instance talks to one server with one account; Dispose stops the hub and the timer
    /// before it logs out, so instances should be disposed.
    /// </summary>
    public class CCureWebClient : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CCureWebClient));
        /// <summary>
        /// Guards _loginInProgress and is used with Monitor.Wait/PulseAll, so concurrent logins
        /// queue behind each other instead of overlapping.
        /// </summary>
        private object _loginInProgressLock = new object();

        public bool IsAPIv2 => _webServiceVersion >= Version.Parse("5.0.3041.3040");

        /// <summary>
        /// Sent as the clientName login field; the fallback login attempts send it with "*" or "~"
        /// appended.
        /// </summary>
        public static readonly string ClientName = "Calbevia XProtect";
        /// <summary>
        /// Root path of every REST route built by CreateCCureRequestUri and of the versions call.
        /// </summary>
        private const string _prefix = "victorWebService/";
        /// <summary>
        /// The timer is armed with this period only after a successful login, and every logout
        /// stops it.
        /// </summary>
        private const int KeepAliveTimerPeriod = 85000; // Kept below a 90 second interval with some safety margin, without flooding CCure with calls.

        /// <summary>
        /// Each entry adds one objectNotifications registration when the hub starts; null adds
        /// none.
        /// </summary>
        private string[] _signalRObjectTypes;
        /// <summary>
        /// Hub proxy of the latest hub; replaced on every StartSignalR call.
        /// </summary>
        private IHubProxy m_evtProxy;
        /// <summary>
        /// Set only after a hub has started; KeepAlive reads its state to detect a dropped
        /// connection.
        /// </summary>
        private HubConnection m_hubConnection;

        private Uri _baseUri;
        private String _password;
        private String _username;
        /// <summary>
        /// Null until the first successful login; each login stores a new instance, and calls read
        /// its token when they build their URIs.
        /// </summary>
        private LoginData _loginData;
        private string _clientID;
        /// <summary>
        /// Read and written only while holding _loginInProgressLock.
        /// </summary>
        private bool _loginInProgress;

        /// <summary>
        /// Raised by FireOnNotifyJournal for each notifyJournal hub message that arrives as a JSON
        /// object.
        /// </summary>
        public event EventHandler<CCureJournalEvent> OnNotifyJournal;
        public event EventHandler<CCureMessageEvent> OnNotifyMessages;
        private Timer _keepAliveTimer;

        /// <summary>
        /// Set only by StartListeningForEventsAsync; once true, every later successful login starts
        /// a new hub.
        /// </summary>
        private bool _listenForEvents;
        private Version _webServiceVersion;

        /// <summary>
        /// Needs both a login and a hub in the Connected state; a login without event listening is
        /// reported as not connected.
        /// </summary>
        public bool IsConnected => _loginData != null && m_hubConnection?.State == ConnectionState.Connected;

        /// <summary>
        /// Runs once per process, and these ServicePointManager settings apply to every connection
        /// in the process, not just this client's.
        /// </summary>
        static CCureWebClient() {
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // The callback accepts a server certificate only when there are no policy errors; it
            // is added with += next to any handlers already registered.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                                                                                  {
                                                                                      return sslPolicyErrors == SslPolicyErrors.None;
                                                                                  };
        }
        /// <summary>
        /// Builds the base URI, stores the credentials, creates a stopped timer and reads the
        /// service version synchronously; no login happens here.
        /// </summary>
        public CCureWebClient(string hostname, string username, string password, int port, bool useHttps, string clientID = null, params string[] subscriptionObjectTypes) {
            var uriBuilder = new UriBuilder();
            uriBuilder.Scheme = useHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;
            uriBuilder.Port = port;
            uriBuilder.Host = hostname;


            // Must be set before GetVersionsAsync below, which builds its request from it.
            _baseUri = uriBuilder.Uri;
            _password = password;
            _username = username;
            _clientID = clientID;
            _signalRObjectTypes = subscriptionObjectTypes;
            // Due time and period are both Infinite, so the timer never fires until LoginAsync
            // changes it after a successful login.
            _keepAliveTimer = _keepAliveTimer ?? new Timer(KeepAlive, this, Timeout.Infinite, Timeout.Infinite);

            // Get the version info from CCure first.
            try {
                // Blocks the constructing thread until the versions request returns; this request
                // needs no login.
                Dictionary<string, string> verDict = GetVersionsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // A missing key leaves ver null, so Version.Parse throws and the catch below sets
                // the fallback version.
                verDict.TryGetValue("webServiceVersion", out string ver);
                _webServiceVersion = Version.Parse(ver);
            } catch (Exception E) {
                Logger.Warn(E, "CCureWebClient: The web service version could not be read; it is read again at the next login.");
                _webServiceVersion = Version.Parse("0.0.0000.0000");
            }
        }

        /// <summary>
        /// The public form never skips: it waits for any login already running and then logs in
        /// again itself.
        /// </summary>
        public async Task LoginAsync()
        {
            await LoginAsync(false)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// With skipIfLoginAlreadyInProgress true, as CallWebAPI uses it, a caller that had to wait
        /// for another login returns without logging in, so requests failing at the same time share
        /// one re-login.
        /// </summary>
        private async Task LoginAsync(bool skipIfLoginAlreadyInProgress)
        {
            await PerfLog.ExecuteAsync("CCureWebClient.LoginAsync", Logger, async () => {

                                                                                 lock (_loginInProgressLock) {
                                                                                     bool wasLoginAlreadyInProgress = _loginInProgress;
                                                                                     // A loop, because after PulseAll another waiter may
                                                                                     // get the lock first and set the flag again before
                                                                                     // this thread runs.
                                                                                     while (_loginInProgress) {
                                                                                         int maxSecondsToWait = 90;
                                                                                         // Wait releases the lock while it waits and takes it
                                                                                         // back before returning; it returns false only when
                                                                                         // 90 seconds pass without a pulse.
                                                                                         if (!Monitor.Wait(_loginInProgressLock, TimeSpan.FromSeconds(maxSecondsToWait))) {
                                                                                             Logger.Warn($"CCureWebClient.LoginAsync -> Another login is still in progress even after waiting for {maxSecondsToWait} seconds. Aborting.");
                                                                                             throw new InvalidOperationException($"Another login is still in progress even after waiting for {maxSecondsToWait} seconds. Login was aborted.");
                                                                                         }
                                                                                     }

                                                                                     // The skip is decided from the state seen on entry,
                                                                                     // so a caller that found no login running always
                                                                                     // goes on to log in.
                                                                                     if (wasLoginAlreadyInProgress && skipIfLoginAlreadyInProgress) {
                                                                                         return;
                                                                                     }

                                                                                     // Set under the lock before any await; the finally
                                                                                     // block below clears it whatever the outcome.
                                                                                     _loginInProgress = true;
                                                                                 }


                                                                                 // Local copies keep the requests below on one
                                                                                 // consistent set of values even if Dispose clears
                                                                                 // the fields meanwhile.
                                                                                 var baseUri = this._baseUri;
                                                                                 var username = this._username;
                                                                                 var password = this._password;
                                                                                 var clientName = ClientName;
                                                                                 var clientID = this._clientID;
                                                                                 try {
                                                                                     // No session ID is passed, since no session exists
                                                                                     // until this login succeeds.
                                                                                     using (var client = new HttpWebApiClient(baseUri, null)) {
                                                                                         Logger.Info("CCureWebClient: PerformLoginAsync: Username:{0}", username);
                                                                                         string query = CreateCCureRequestUri("api/Authenticate/Login", null, null);
                                                                                         HttpResponseMessage resp = null;

                                                                                         // The first form is tried only when a client ID was
                                                                                         // given; it alone sends clientVersion.
                                                                                         if (!string.IsNullOrEmpty(clientID)) {
                                                                                             Logger.Trace("Attempting Authentication. UserName: {0}, clientID: {1}", username, clientID);

                                                                                             var postData = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>                          
                                                                                                                                      {
                                                                                                                                          //Send credentials in our POST
                                                                                                                                          new KeyValuePair<string, string>("userName",    username),
                                                                                                                                          new KeyValuePair<string, string>("password",    password),
                                                                                                                                          new KeyValuePair<string, string>("clientName",  clientName),
                                                                                                                                          new KeyValuePair<string, string>("clientID",    clientID),
                                                                                                                                          new KeyValuePair<string, string>("clientVersion", "1.1")
                                                                                                                                      });

                                                                                             resp = await client.PostAsync(query, postData);
                                                                                         }

                                                                                         // && binds tighter than ||: the fallback runs when
                                                                                         // no first attempt was made, or when it returned
                                                                                         // 500. For example, a null clientID leaves resp null
                                                                                         // and starts here, while a 401 from the first
                                                                                         // attempt skips all fallbacks and reaches the error
                                                                                         // branch.
                                                                                         if (resp == null || !resp.IsSuccessStatusCode && resp.StatusCode == HttpStatusCode.InternalServerError) {
                                                                                             Logger.Trace("Attempting Authentication. UserName: {0}, ClientID: Internal", username);

                                                                                             // Second form: the fixed client ID shown here with
                                                                                             // the client name suffixed by "*".
                                                                                             var postData = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>                          
                                                                                                                                      {
                                                                                                                                          //Send credentials in our POST
                                                                                                                                          new KeyValuePair<string, string>("userName",    username),
                                                                                                                                          new KeyValuePair<string, string>("password",    password),
                                                                                                                                          new KeyValuePair<string, string>("clientName",  clientName + "*"),
                                                                                                                                          new KeyValuePair<string, string>("clientID",    "<internal-client-id>"),

                                                                                                                                      });

                                                                                             resp = await client.PostAsync(query, postData);

                                                                                             // A third form without any client ID is tried only
                                                                                             // if the second one also returned 500.
                                                                                             if (!resp.IsSuccessStatusCode && resp.StatusCode == HttpStatusCode.InternalServerError) {
                                                                                                 Logger.Trace("Attempting Authentication. UserName: {0}, ClientID: Internal", username);

                                                                                                 postData = new FormUrlEncodedContent(new List<KeyValuePair<string, string>>                          
                                                                                                                                      {
                                                                                                                                          //Send credentials in our POST
                                                                                                                                          new KeyValuePair<string, string>("userName",    username),
                                                                                                                                          new KeyValuePair<string, string>("password",    password),
                                                                                                                                          new KeyValuePair<string, string>("clientName",  clientName + "~"),
                                                                                                                                      });

                                                                                                 resp = await client.PostAsync(query, postData);
                                                                                             }
                                                                                         }

                                                                                         // A success status still has to carry a GUID token,
                                                                                         // checked below.
                                                                                         if (resp.IsSuccessStatusCode) {
                                                                                             var ret = new LoginData();

                                                                                             var contentAsString = await resp.Content.ReadAsStringAsync();
                                                                                             // The token comes back as a JSON string literal, so
                                                                                             // the surrounding quotes are removed before parsing;
                                                                                             // a quoted GUID becomes the bare GUID.
                                                                                             contentAsString = contentAsString.Trim(new[] {'"'});
                                                                                             Guid responseGuid;
                                                                                             // A success status with a body that is not a GUID is
                                                                                             // treated as a failed login and the server's text
                                                                                             // goes into the exception.
                                                                                             if (!Guid.TryParse(contentAsString, out responseGuid)) {
                                                                                                 string errorMsg = $"Login Failed (Uri: {baseUri}, Username: {username}).{Environment.NewLine}Response from CCURE: {contentAsString}";
                                                                                                 Logger.Warn(errorMsg);
                                                                                                 throw new ApplicationException(errorMsg);
                                                                                             } else {
                                                                                                 ret.Token = contentAsString;
                                                                                                 // Without a session-id header, FirstOrDefault yields
                                                                                                 // a default pair whose Value is null, so SessionID
                                                                                                 // stays null.
                                                                                                 ret.SessionID = resp.Headers.FirstOrDefault(h => h.Key == "session-id").Value?.FirstOrDefault();

                                                                                                 if (_webServiceVersion.Major == 0) {
                                                                                                     // The version could not be read when this client was made: read it again now that CCure answers
                                                                                                     try {
                                                                                                         (await GetVersionsAsync()).TryGetValue("webServiceVersion", out string ver);
                                                                                                         _webServiceVersion = Version.Parse(ver);
                                                                                                     } catch (Exception E) {
                                                                                                         Logger.Warn(E, "CCureWebClient: The web service version could not be read; the API v1 calls are used.");
                                                                                                     }
                                                                                                 }

                                                                                                 // The previous session is kept so it can be logged
                                                                                                 // out only after the new one is in place.
                                                                                                 var oldLoginData = this._loginData;
                                                                                                 // Stored before StartSignalR, which reads _loginData
                                                                                                 // for the token and session ID it registers with.
                                                                                                 this._loginData = ret;

                                                                                                 // If the new hub fails to start, its exception
                                                                                                 // leaves this method here, before the old session is
                                                                                                 // logged out and the timer is re-armed.
                                                                                                 if (this._listenForEvents) {
                                                                                                     await this.StartSignalR();
                                                                                                 }

                                                                                                 // LogoutAsync always stops the keep-alive timer, so
                                                                                                 // the timer must be re-armed after it; on the first
                                                                                                 // login oldLoginData is null and only the timer is
                                                                                                 // stopped.
                                                                                                 await LogoutAsync(oldLoginData).ConfigureAwait(false);
                                                                                                 _keepAliveTimer.Change(KeepAliveTimerPeriod, KeepAliveTimerPeriod);
                                                                                                 Logger.Info("CCureWebClient: Login succeeded for '" + username + "'.");


                                                                                             }
                                                                                         } else {
                                                                                             // A failed login raises HttpResponseException
                                                                                             // carrying the response, so callers and CallWebAPI's
                                                                                             // filter can inspect the status code.
                                                                                             string content = await resp.Content.ReadAsStringAsync();
                                                                                             string errorMsg = $"Login Failed (Uri: {baseUri}, Username: {username}).{Environment.NewLine}Response from CCURE: {resp.StatusCode} [{(int) resp.StatusCode}] - {content}";

                                                                                             var e = new HttpResponseException(resp, errorMsg);
                                                                                             Logger.Warn(e, errorMsg);
                                                                                             throw e;
                                                                                         }
                                                                                    }
                                                                                 } finally {
                                                                                     // Runs on success, on failure and on the early
                                                                                     // paths, and PulseAll wakes every waiting login, not
                                                                                     // just one.
                                                                                     lock (_loginInProgressLock) {
                                                                                         this._loginInProgress = false;
                                                                                         Monitor.PulseAll(_loginInProgressLock);
                                                                                     }
                                                                                 }
                                                                             });
        }

        /// <summary>
        /// Sets the flag first, so even when this start does nothing for lack of a login, the next
        /// successful login starts the hub.
        /// </summary>
        public async Task StartListeningForEventsAsync()
        {
            this._listenForEvents = true;
            await this.StartSignalR();
        }

        /// <summary>
        /// Order matters: the hub and timer are stopped first, the session is logged out next, and
        /// only then are the fields cleared.
        /// </summary>
        public void Dispose()
        {
            // The field is cleared before stopping, so IsConnected and KeepAlive no longer see the
            // old hub.
            var oldHub = this.m_hubConnection;
            m_hubConnection = null;
            oldHub?.Stop();
            oldHub?.Dispose();
            // Cleared before disposal, so LogoutAsync's timer call below finds null and does
            // nothing.
            var timer = _keepAliveTimer;
            _keepAliveTimer = null;

            timer?.Change(Timeout.Infinite, Timeout.Infinite);
            timer?.Dispose();

            // Blocks until logout finishes; _baseUri is still set here because the logout request
            // is built from it.
            this.LogoutAsync().GetAwaiter().GetResult();

            this._baseUri = null;
            this._password = null;
            this._username = null;
            this._loginData = null;
        }
        /// <summary>
        /// Ends the current session; _loginData keeps its value, so later calls still send the old
        /// token.
        /// </summary>
        public async Task LogoutAsync()
        {
            await LogoutAsync(this._loginData);
        }
        /// <summary>
        /// Shared by the public logout, by Dispose and by LoginAsync ending the previous session.
        /// </summary>
        private async Task LogoutAsync(LoginData loginData)
        {
            // The timer is stopped even when there is no session to end; LoginAsync re-arms it
            // afterwards.
            _keepAliveTimer?.Change(Timeout.Infinite, Timeout.Infinite); //stop the keep alives for now

            if (loginData == null) {
                return;
            }

            await PerfLog.ExecuteAsync("CCureWebClient.LogoutAsync", Logger, async () => {
                                                                             try {
                                                                                 // Uses the session ID of the session being ended,
                                                                                 // which during a re-login differs from the new
                                                                                 // current one.
                                                                                 using (var client = new HttpWebApiClient(_baseUri, loginData?.SessionID)) {
                                                                                     // The response status is not checked; only
                                                                                     // exceptions are caught and logged, so logout never
                                                                                     // throws to its caller.
                                                                                     await client.PostAsync(CreateCCureRequestUri("api/Authenticate/Logout", null, loginData), null);
                                                                                 }

                                                                                 Logger.Info("CCureWebClient: Logout succeeded. SessionID: '{0}'", loginData?.SessionID ?? "<NULL>");
                                                                             } catch (Exception e) {
                                                                                 Logger.WarnException("CCureWebClient: An error occured while calling Logout on CCure", e);
                                                                             }
                                                                         });
        }

        /// <summary>
        /// Sends no token, so it works before any login; both the constructor and LoginAsync rely
        /// on that.
        /// </summary>
        public async Task<Dictionary<string, string>> GetVersionsAsync()
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.GetVersionsAsync", Logger, async () => {
                                                                                    using(HttpWebApiClient client = new HttpWebApiClient(_baseUri, null)) {
                                                                                        // The body is read as a string dictionary without
                                                                                        // checking the status code first.
                                                                                        return await (await client.GetAsync(_prefix + "api/Generic/Versions")).Content.ReadAsAsync<Dictionary<string, string>>().ConfigureAwait(false);
                                                                                    }
                                                                                });
        }

        /// <summary>
        /// Uses CallWebAPI, so an expired session is renewed and the call retried before the result
        /// is read.
        /// </summary>
        public async Task<List<CCureAction>> GetActionsAsync()
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.GetActionsAsync", Logger, async () => {
                                                                                     var response = await CallWebAPI(RestVerb.GET, CreateCCureRequestUri("api/Actions/Actions", null, _loginData));
                                                                                     return await response.Content.ReadAsAsync<List<CCureAction>>().ConfigureAwait(false);
                                                                                 });
        }


        /// <summary>
        /// Sends the action body form-encoded and the action type name as a query parameter.
        /// </summary>
        public async Task ExecuteActionAsync(string actionTypeFullName, CCureActionBody body)
        {
            await PerfLog.ExecuteAsync("CCureWebClient.ExecuteActionAsync(" + actionTypeFullName + ")",
                                       Logger,
                                       async () => {
                                           var queryParams = new NameValueCollection {
                                                                                         { "actionTypeFullName", actionTypeFullName }
                                                                                     };
                                           // The body is flattened into key/value pairs and sent
                                           // as form fields instead of JSON.
                                           var persistObjectKeyValuePairs = new FormUrlEncodedContent(body?.ToKeyValuePairList());

                                           await this.CallWebAPI(RestVerb.POST, CreateCCureRequestUri("api/Actions/ExecuteAction", queryParams, _loginData), persistObjectKeyValuePairs)
                                                     .ConfigureAwait(false);
                                       });
        }


        /// <summary>
        /// Returns the list of strings the schema route answers for the given object type.
        /// </summary>
        public async Task<List<string>> GetSchemaAsync(string objecttype)
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.GetSchemaAsync", Logger, async () => {
                                                                                   var queryParams = new NameValueCollection {
                                                                                                                                 {"type", objecttype}
                                                                                                                             };

                                                                                   var response = await CallWebAPI(RestVerb.GET, CreateCCureRequestUri("api/Schema/Get", queryParams, _loginData));

                                                                                   return await response.Content.ReadAsAsync<List<string>>().ConfigureAwait(false);
                                                                               });
        }

        public async Task<List<string>> GetReportsAsync()
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.GetReportsAsync", Logger, async () => {
                                                                                    // KeepAlive also uses this call as its v1 keep-alive
                                                                                    // request.
                                                                                    var response = await CallWebAPI(RestVerb.GET, CreateCCureRequestUri("api/Journal/GetReports", null, _loginData));

                                                                                    return await response.Content.ReadAsAsync<List<string>>().ConfigureAwait(false);
                                                                                });
        }

        public async Task<Dictionary<string, string>> GetObjectTypesAsync()
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.GetObjectTypesAsync", Logger, async () => {
                                                                                        // Only the verb depends on the API version; the
                                                                                        // route and the token in the query string stay the
                                                                                        // same.
                                                                                        var verb = IsAPIv2 ? RestVerb.POST : RestVerb.GET;
                                                                                        var response = await CallWebAPI(verb, CreateCCureRequestUri("api/Types/ObjectTypes", null, _loginData));

                                                                                        return await response.Content.ReadAsAsync<Dictionary<string, string>>().ConfigureAwait(false);
                                                                                    });
        }

        public async Task<Dictionary<string, string>> GetJournalTypesAsync()
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.GetJournalTypesAsync", Logger, async () => {
                                                                                         var verb = IsAPIv2 ? RestVerb.POST : RestVerb.GET;
                                                                                         // This route takes the token under the query name
                                                                                         // "key" instead of "token".
                                                                                         var response = await CallWebAPI(verb, CreateCCureRequestUri("api/Types/JournalTypes", null, _loginData, "key"));
                                                                                        
                                                                                         return await response.Content.ReadAsAsync<Dictionary<string, string>>().ConfigureAwait(false);
                                                                                     });
        }

        #region Object Query Bench
        //Generic Queries
        public async Task<CCureObject> GetObjectByID(int objectID, string objectType)
        {
            // Looks up the model type for the object type name at run time, so callers can fetch
            // an object without knowing its type at compile time; a null or empty type name
            // returns null without any request.
            CCureObject obj = null;
            if (!string.IsNullOrEmpty(objectType)) {
                var type = CCureObjectTypes.GetInstanceType(objectType);
                // Reflection closes the public generic QueryObjectByID over the looked-up type;
                // the result is cast back, so anything that is not a CCureObject becomes null.
                var queryObjectByID = typeof(CCureWebClient).GetMethod(nameof(QueryObjectByID), BindingFlags.Instance | BindingFlags.Public)
                                                     .MakeGenericMethod(type);
                obj = await queryObjectByID.InvokeAsync(this, new object[] { objectID, objectType }) as CCureObject;
            }

            return obj;
        }

        public async Task<T> QueryObjectByID<T>(int objectID, string objectType = null) where T : CCureObject
        {
            var queryParams = new CCureQueryParams();
            // An explicit object type name wins; otherwise the name is derived from T.
            queryParams.TypeFullName = objectType ?? CCureObjectTypes.GetCCureTypeFullName(typeof(T));
            queryParams.AddEqualsClause("ObjectID", objectID.ToString());
            // One page of one item, since an object ID is expected to match at most one object.
            queryParams.PageNumber = 1;
            queryParams.PageSize = 1;

            var result = await QueryObjectsAsync<T>(queryParams);

            // Null when nothing matches, including a 404 turned into an empty list.
            return result?.FirstOrDefault();
        }
        /// <summary>
        /// Returns one page of objects matching the criteria; a 404 from the server becomes an
        /// empty list instead of an exception.
        /// </summary>
        public async Task<List<T>> QueryObjectsAsync<T>(CCureQueryParams queryParams)  where T : CCureObject
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.QueryObjectsAsync", Logger, async () => {
                                                                                      // A null queryParams gives an empty collection; the
                                                                                      // collection is used only by the v1 form.
                                                                                      var nameValueCollection = queryParams?.ToQueryParams() ?? new NameValueCollection();

                                                                                      try {
                                                                                          // The v2 form posts the queryParams object itself as
                                                                                          // a JSON body, since it is not HttpContent; the v1
                                                                                          // form sends the same criteria as a query string.
                                                                                          if (IsAPIv2) {
                                                                                              var post = await CallWebAPI(RestVerb.POST,
                                                                                                                          CreateCCureRequestUri("api/Objects/GetAllWithCriteria", null, _loginData),
                                                                                                                          queryParams);
                                                                                              return await post.Content.ReadAsAsync<List<T>>().ConfigureAwait(false);
                                                                                          }

                                                                                          var response = await CallWebAPI(RestVerb.GET, CreateCCureRequestUri("api/Objects/GetAllWithCriteria", nameValueCollection, _loginData));
                                                                                          return await response.Content.ReadAsAsync<List<T>>().ConfigureAwait(false);
                                                                                      } catch (HttpResponseException ex) when (ex.HttpResponseMessage?.StatusCode == HttpStatusCode.NotFound) {
                                                                                          // we will suppress the exception and return an empty list
                                                                                          return new List<T>();
                                                                                      }
                                                                                  });
        }

        /// <summary>
        /// Asks the criteria route for a count only; a 404 counts as zero.
        /// </summary>
        public async Task<int> QueryObjectCountAsync(CCureQueryParams queryParams)
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.QueryObjectCountAsync", Logger, async () => {
                                                                                       var nameValueCollection = queryParams?.ToQueryParams() ?? new NameValueCollection();
                                                                                       // Both forms carry the count flag: this one in the
                                                                                       // query string for v1, the next line on the object
                                                                                       // for v2.
                                                                                       nameValueCollection.Add("CountOnly", "true");

                            // This changes the caller's object, which is why QueryAllObjectsAsync
                            // resets CountOnly after the count.
                            queryParams.CountOnly = true;

                                                                                       try {
                                                                                           if (IsAPIv2) {
                                                                                               var post = await CallWebAPI(RestVerb.POST,
                                                                                                                           CreateCCureRequestUri("api/Objects/GetAllWithCriteria", null, _loginData), queryParams);
                                                                                               // With the count flag the body is a single number
                                                                                               // instead of a list.
                                                                                               return await post.Content.ReadAsAsync<int>().ConfigureAwait(false);
                                                                                           }
                                                                                           var response = await CallWebAPI(RestVerb.GET, CreateCCureRequestUri("api/Objects/GetAllWithCriteria", nameValueCollection, _loginData));
                                                                                           return await response.Content.ReadAsAsync<int>().ConfigureAwait(false);
                                                                                        } catch (HttpResponseException ex) when (ex.HttpResponseMessage?.StatusCode == HttpStatusCode.NotFound) {
                                                                                           // we will suppress the exception and return zero
                                                                                           return 0;
                                                                                        } catch (JsonReaderException jsonEx) {
                            // A body that is not a number is logged and rethrown unchanged.
                            Logger.Error(jsonEx, "CCureWebClient.QueryObjectCountAsync(): failed to parse the results.");
                            throw;
                                                                                       }
                                                                                   });
        }

        /// <summary>
        /// Reads every matching object page by page after counting them first; the caller's request
        /// object is changed by the paging.
        /// </summary>
        public async Task<List<T>> QueryAllObjectsAsync<T>(CCureQueryParams request) where T : CCureObject
        {
            IEnumerable<T> result = Enumerable.Empty<T>();

            // A null request means all objects of T's type.
            request = request ?? new CCureQueryParams();
            request.TypeFullName = request.TypeFullName ?? CCureObjectTypes.GetCCureTypeFullName(typeof(T));
            request.PageNumber = 1;
            // The page size is fixed at 100, replacing any the caller set.
            request.PageSize = 100;

            // A count of zero, a 404 included, skips paging and returns an empty list.
            var totalCount = await QueryObjectCountAsync(request);
            request.CountOnly = null; // the count set it; the pages must not ask for a count
            if (totalCount > 0) {
                bool hasMorePages;
                do {
                    var result2 = await QueryObjectsAsync<T>(request);
                    // Union drops items equal to ones already collected, by T's default equality;
                    // the chain is only evaluated by ToList at the end.
                    result = result.Union(result2);

                    // Example: 250 objects give 1*100<250 and 2*100<250, then 3*100<250 is false,
                    // so three pages are read and the loop stops.
                    hasMorePages = request.PageNumber.Value * request.PageSize.Value < totalCount;
                    request.PageNumber++;
                } while (hasMorePages);
            }

            return result.ToList();
        }

        #endregion
        /// <summary>
        /// Stores an object by posting its body form-encoded; the only query parameter is the
        /// token.
        /// </summary>
        public async Task PersistObjectAsync(CCureActionBody body)
        {
            await PerfLog.ExecuteAsync("CCureWebClient.PersistObjectAsync", Logger, async () => {
                                                                             var queryParams = new NameValueCollection();
                                                                             var persistObjectKeyValuePairs = new FormUrlEncodedContent(body?.ToKeyValuePairList());

                                                                             await this.CallWebAPI(RestVerb.POST, CreateCCureRequestUri("api/Objects/Persist", queryParams, _loginData), persistObjectKeyValuePairs);
                                                                         });
        }


        /// <summary>
        /// Reads all objects of one type; a 404 or an empty body gives an empty list.
        /// </summary>
        public async Task<List<T>> QueryObjectsByTypeAsync<T>(string objectType) where T : CCureObject
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.QueryObjectsByTypeAsync", Logger, async () => {
                                                                                         try {
                                                                                             var queryParams = new NameValueCollection {
                                                                                                                                           {"type", objectType}
                                                                                                                                       };
                                                                                             // For v2 the request is a POST without a body; the
                                                                                             // type stays in the query string.
                                                                                             var verb = IsAPIv2 ? RestVerb.POST : RestVerb.GET;
                                                                                             var response = await CallWebAPI(verb, CreateCCureRequestUri("api/Objects/GetAll", queryParams, _loginData));

                                                                                             var result = await response.Content.ReadAsAsync<List<T>>().ConfigureAwait(false);
                                                                                             // A null body (for example the literal null) becomes
                                                                                             // an empty list.
                                                                                             return result ?? new List<T>();
                                                                                         } catch (HttpResponseException error) when (error?.HttpResponseMessage?.StatusCode == HttpStatusCode.NotFound) {
                                                                                             return new List<T>();
                                                                                         }
                                                                                     });
        }

        private enum RestVerb
        {
            GET,
            POST,
            PUT,
            DELETE
        }

        // This will send a request using the given rest verb to the specified path, optionally with a request body, and then return the raw response.
        private async Task<HttpResponseMessage> CallWebAPI(RestVerb verb, string requestUri)
        {
            // Passes a null body; for POST and PUT it then goes through the JSON send methods.
            return await CallWebAPI<object>(verb, requestUri, null);
        }

        /// <summary>
        /// Sends a request and returns the successful response; an expired login (401, or a body
        /// containing the "please login again" text) triggers a re-login and a retry, other
        /// failures throw HttpResponseException.
        /// </summary>
        private async Task<HttpResponseMessage> CallWebAPI<T>(RestVerb verb, string requestUri, T body)
        {
            // Trace: a failure at 2 drops to 1 and retries, at 1 drops to 0 and retries, at 0
            // drops to -1 and ends the loop; so the request is sent at most three times.
            int nRetryAuthentication = 2; // once for re-authentication after the token is stale, then one more after a login.
            HttpResponseMessage oRet = null;
            // Remembered so the loop can tell when a login replaced the token that was built into
            // requestUri.
            string strToken = this._loginData?.Token; // the token that the request URI carries

            try {
                while (nRetryAuthentication >= 0) {
                    // CreateCCureRequestUri URL-encodes the token, so the encoded old value is
                    // what is searched for and replaced; a request built without a token is never
                    // rewritten.
                    if (strToken != null && this._loginData?.Token is string strNewToken && strNewToken != strToken) {
                        // Signed in again: the request carries the new token in place of the stale one
                        requestUri = requestUri.Replace(HttpUtility.UrlEncode(strToken), HttpUtility.UrlEncode(strToken = strNewToken));
                    }

                    // A new client per attempt picks up the session ID of any login done since the
                    // previous attempt.
                    using (HttpWebApiClient client = new HttpWebApiClient(_baseUri, this._loginData?.SessionID)) {
                        this.LogRequest(client, verb, requestUri, body);

                        // An HttpContent body is sent as is; any other body is serialized to JSON.
                        var content = body as HttpContent;
                        Task<HttpResponseMessage> request = null;

                        switch (verb) {
                            case RestVerb.DELETE:
                                request = client.DeleteAsync(requestUri);
                                break;
                            case RestVerb.GET:
                                request = client.GetAsync(requestUri);
                                break;
                            case RestVerb.POST:
                                request = (content != null) ? client.PostAsync(requestUri, content) : client.PostAsJsonAsync(requestUri, body);
                                break;
                            case RestVerb.PUT:
                                request = (content != null) ? client.PutAsync(requestUri, content) : client.PutAsJsonAsync(requestUri, body);
                                break;
                        }

                        // Every verb of the enum is handled above, so request is set here.
                        oRet = await request.ConfigureAwait(false);
                        await this.LogResponseAsync(client, verb, oRet);

                        if (oRet.IsSuccessStatusCode) {
                            // We are done!
                            break;
                        } else if (oRet.StatusCode == HttpStatusCode.Unauthorized) {
                            // Not authorized, see if we can login from here.
                            try {
                                // Decremented before the login, so a failed login also uses up a
                                // retry.
                                --nRetryAuthentication;
                                await LoginAsync(true).ConfigureAwait(false);
                                // OK, we did what we could... try the request again if we have retries left.
                                continue;
                            } catch {
                                // A failed login is rethrown only when no retries are left;
                                // otherwise the request is sent again with the current
                                // credentials.
                                if (nRetryAuthentication == 0) {
                                    // We are done. We tried everything.
                                    throw;
                                }

                                continue;
                            }
                        } else {
                            // OK, this was a CCure issue, wasn't it...
                            string strContentText = await oRet.Content.ReadAsStringAsync();
                            // This here was one of possibly several errors that look like this: "Object reference not set to an instance of an object.  (Please login again or use Client Config APP to set up a new Client Profile.)" Which indicates an expired login. 
                            // Documentation says a login is required if this happens.
                            const string cLoginMe = "please login again";
                            // Case-insensitive match, so "(Please login again ...)" in an error
                            // body is treated like a 401.
                            if (strContentText.Contains(cLoginMe, StringComparison.OrdinalIgnoreCase)) {
                                try {
                                    --nRetryAuthentication;
                                    await LoginAsync(true).ConfigureAwait(false);
                                    // OK, we did what we could... try the request again if we have retries left.
                                    continue;
                                } catch {
                                    if (nRetryAuthentication == 0) {
                                        // We are done. We tried everything.
                                        throw;
                                    }

                                    continue;
                                }
                            } else {
                                // Any other error fails at once, without a login or a retry.
                                throw new HttpResponseException(oRet, strContentText);
                            }
                        }
                    }
                } // while( retry )

                // Reached with a failure only when the last allowed attempt also failed after its
                // login.
                if (!oRet.IsSuccessStatusCode) {
                    // Still refused after the last login
                    throw new HttpResponseException(oRet, await oRet.Content.ReadAsStringAsync());
                }
            } catch (HttpResponseException ex) when (ex?.HttpResponseMessage?.StatusCode != HttpStatusCode.NotFound) {
                // The filter lets 404 pass without being logged here, because several callers turn
                // it into an empty result; every other HttpResponseException is logged and
                // rethrown.
                Logger.WarnException($"Victor WebService call failure [{ex?.HttpResponseMessage?.StatusCode}] - {verb}:{requestUri}", ex);
                throw;
            }

            return oRet;
        }

        /// <summary>
        /// Example: path "a/b" with type=X and token=T gives "a/b?type=X&amp;token=T", with keys
        /// and values URL-encoded.
        /// </summary>
        private static string CreateRequestUri(string path, NameValueCollection queryParams)
        {
            // SelectMany pairs each key with each of its values, so a key holding two values gives
            // two pairs.
            var parameters = queryParams.AllKeys
                                        .SelectMany(key => queryParams.GetValues(key),
                                                    (key, value) => $"{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(value)}")
                                        .ToArray();

            // With no parameters the path is returned without a "?".
            return parameters.Length > 0 ? path + "?" + string.Join("&", parameters) : path;
        }

        /// <summary>
        /// Adds the token under tokenKeyName when there is a login and prefixes the path with the
        /// service root.
        /// </summary>
        private static string CreateCCureRequestUri(string path, NameValueCollection queryParams, LoginData loginData, string tokenKeyName = "token")
        {
            path = path ?? string.Empty;
            queryParams = queryParams ?? new NameValueCollection();

            // Without a login or with an empty token no token parameter is added; a collection
            // passed by the caller gets the token added to it.
            if (loginData != null && !string.IsNullOrEmpty(loginData.Token)) {
                queryParams.Add(tokenKeyName, loginData.Token);
            }

            return CreateRequestUri(_prefix + path, queryParams);
        }

        /// <summary>
        /// Makes sure exactly one slash separates the base address from the hub path.
        /// </summary>
        private string AppendSignalRSuffix(string baseUri)
        {
            if (!baseUri.EndsWith("/")) {
                baseUri = baseUri + "/";
            }

            return baseUri + "victorWebService/signalr";
        }


        /// <summary>
        /// Starts a new hub, subscribes to the notifications and replaces the previous hub; it
        /// needs a login and otherwise only logs a warning.
        /// </summary>
        private async Task StartSignalR()
        {
            // A snapshot, so all registrations below use the same token and session ID.
            var loginData = _loginData;
            if (loginData == null) {
                Logger.Warn("CCureWebClient: Not connected to CCure. SignalR could not be started.");
                return;
            }

            var signalrAddr = AppendSignalRSuffix(this._baseUri.ToString());
            // useDefaultUrl false stops the client from appending its own hub path, since
            // AppendSignalRSuffix already built the full one.
            var hub = new HubConnection(signalrAddr, false);
#pragma warning disable IDE0017 // Simplify object initialization

            // The old hub keeps running until the new one has registered, so notifications can
            // keep arriving during the switch.
            var oToDestroy = m_hubConnection;

            hub.Error += ex => { Logger.Error(ex, "CCureWebClient: SignalR error"); };
            hub.Closed += () => { Logger.Info("CCureWebClient: SignalR Closed."); };
            hub.ConnectionSlow += () => { Logger.Warn("CCureWebClient: SignalR Connection Slow."); };
            hub.Reconnected += () => { Logger.Warn("CCureWebClient: SignalR Reconnected."); };
            hub.Reconnecting += () => { Logger.Error("CCureWebClient: SignalR Reconnecting..."); };
            // Only logs state changes; reconnection after a drop is left to KeepAlive.
            hub.StateChanged += state => {
                Logger.Info("CCureWebClient: SignalR State Changed From: {0} To: {1}", state.OldState.ToString(), state.NewState.ToString());
                if (state.NewState == ConnectionState.Disconnected) {
                    Logger.Info("CCureWebClient: SignalR disconnect detected.");
                }
            };
            // All SignalR traces go to the writer below.
            hub.TraceLevel = TraceLevels.All;

            // Note that the [] around the scope here are meant to compensate for the LogTraceWriter's tendency to split the string after any opening square bracket.
            // Having the [] wrapped as input prevents undesirable line breaks in the output log file.
            hub.TraceWriter = new LogTraceWriter("[VictorWebService-SignalR]", Logger);

            hub.EnsureReconnecting();
            // The proxy and its handlers are set up before Start; the hub name and method names
            // must match the server's.
            this.m_evtProxy = hub.CreateHubProxy("notificationhub");
            this.m_evtProxy.On<object>("notifyJournal", this.FireOnNotifyJournal);
            this.m_evtProxy.On<object>("notifyMessages", this.FireOnNotifyMessages);

            try {
                // Only a started hub is stored, so IsConnected and KeepAlive never see a hub that
                // failed to start.
                await hub.Start();

                this.m_hubConnection = hub;

                // The registrations run concurrently and are awaited together; if any one fails,
                // the catch below runs.
                var signalrRegisterReply = new List<Task>();
                // Message and journal registrations always happen; object registrations follow per
                // configured type.
                signalrRegisterReply.Add(m_evtProxy.Invoke("registerNotifications", loginData.Token, loginData.SessionID));
                signalrRegisterReply.Add(m_evtProxy.Invoke("journalNotifications", loginData.Token, loginData.SessionID));
                if (this._signalRObjectTypes != null) {
                    foreach (var objectType in _signalRObjectTypes) {
                        signalrRegisterReply.Add(m_evtProxy.Invoke("objectNotifications", loginData.Token, loginData.SessionID, objectType));
                    }
                }

                await Task.WhenAll(signalrRegisterReply);
            } catch {
                // A hub that could not start or register is of no use
                hub.Stop();
                // The rethrow carries the failure up to LoginAsync or
                // StartListeningForEventsAsync.
                hub.Dispose();
                throw;
            } finally {
                // All signalr registrations have been done (or failed), we will now destroy the old hub instance.
                oToDestroy?.Stop();
                // Runs on both success and failure, so the previous hub is always stopped and
                // disposed.
                oToDestroy?.Dispose();
            }
#pragma warning restore IDE0017 // Simplify object initialization
        }

        /// <summary>
        /// Converts a notifyMessages payload to a message event and raises OnNotifyMessages; null
        /// or non-object payloads are dropped.
        /// </summary>
        private void FireOnNotifyMessages(dynamic notification)
        {
            if (notification == null) {
                return;
            }

            // Only a JSON object can be converted; any other payload is logged and dropped.
            if (!(notification is JObject)) {
                Logger.Warn("CCureWebClient.FireOnNotifyMessages: Invalid notification: {0}", (object) notification);
                return;
            }

            // JSON properties are mapped onto the event type by Json.NET before the event is
            // raised.
            CCureMessageEvent eventNotification = ((JObject) notification).ToObject<CCureMessageEvent>();
            this.OnNotifyMessages?.Invoke(this, eventNotification);
        }

        /// <summary>
        /// Same path as FireOnNotifyMessages, for journal payloads and OnNotifyJournal.
        /// </summary>
        private void FireOnNotifyJournal(dynamic notification)
        {
            if (notification == null) {
                return;
            }

            if (!(notification is JObject)) {
                Logger.Warn("CCureWebClient.FireOnNotifyJournal: Invalid notification: {0}", (object) notification);
                return;
            }

            var eventNotification = ((JObject) notification).ToObject<CCureJournalEvent>();

            this.OnNotifyJournal?.Invoke(this, eventNotification);
        }

        /// <summary>
        /// Timer callback every 85 seconds; async void, so the outer catch keeps every exception
        /// from escaping onto the thread pool, where it would end the process.
        /// </summary>
        private async void KeepAlive(object unused)
        {
            try {
                // Runs only when a hub exists; without event listening no hub is made, and expired
                // logins are then renewed by CallWebAPI instead.
                if (this.m_hubConnection != null && this.m_hubConnection.State == ConnectionState.Disconnected) {
                    try {
                        Logger.Warn("KeepAlive: Disconnection detected. Attempting re-login...");
                        // A full login that waits for any other login; when listening was
                        // requested, it also starts a new hub.
                        await LoginAsync();
                        Logger.Debug("KeepAlive: Re-login was successful.");
                    } catch (Exception ex) {
                        Logger.Warn(ex, "KeepAlive: Re-login failed.");
                    }
                }

                Logger.Debug("Sending KeepAlive...");

                // v2 has a keep-alive route; v1 uses the reports call as its authenticated
                // request.
                if (IsAPIv2) {
                    await PostKeepAliveAsync();
                } else {
                    await GetReportsAsync();
                }

                Logger.Debug("KeepAlive sent successfully.");
            } catch (Exception ex) {
                Logger.Warn(ex, "KeepAlive failed.");
            }
        }

        /// <summary>
        /// Returns the status code, which KeepAlive does not use; failures still throw through
        /// CallWebAPI.
        /// </summary>
        private async Task<HttpStatusCode> PostKeepAliveAsync()
        {
            return await PerfLog.ExecuteAsync("CCureWebClient.PostKeepAliveAsync", Logger, async () => {
                                                                                    var response = await CallWebAPI(RestVerb.POST, CreateCCureRequestUri("api/v2/session/keepalive", null, _loginData));
                                                                                    return (response.StatusCode);
                                                                                });
        }
        /// <summary>
        /// Logs a request: at trace level with headers and a JSON dump of the body, otherwise only
        /// the URI at debug level; errors while logging are caught so they never fail the request.
        /// </summary>
        private void LogRequest(HttpClient client, RestVerb verb, string requestUri, object requestContent = null)
        {
            try {
                if (Logger.IsTraceEnabled) {
                    var sb = new System.Text.StringBuilder();
                    // The relative URI is appended to the client's base address to show the full
                    // address.
                    sb.AppendLine(string.Format("Http request : {0} - {1}{2}", verb, client.BaseAddress, requestUri));
                    foreach (var header in client.DefaultRequestHeaders) {
                        sb.AppendLine("  " + header.Key + " : " + string.Join(", ", header.Value));
                    }

                    if (requestContent != null) {
                        var jsonSerializerSettings = new JsonSerializerSettings {
                                                                                    Formatting = Formatting.Indented
                                                                                };
                        var contentAsString = JsonConvert.SerializeObject(requestContent, jsonSerializerSettings);
                        sb.AppendLine("----------");
                        sb.AppendLine("Request Content :");
                        sb.AppendLine(contentAsString);
                        sb.AppendLine("----------");
                    }

                    Logger.Trace(sb.ToString());
                } else {
                    Logger.Debug($"Http request : \"{requestUri}\"");
                }
            } catch (Exception ex) {
                Logger.ErrorException($"An error occurred while creating HTTP trace", ex);
            }
        }

        /// <summary>
        /// Logs a response: at trace level with headers, request body and response body, otherwise
        /// only the status line; errors while logging are caught.
        /// </summary>
        private async Task LogResponseAsync(HttpClient client, RestVerb verb, HttpResponseMessage response)
        {
            try {
                if (Logger.IsTraceEnabled) {
                    var sb = new System.Text.StringBuilder();
                    // The {3} {2} order prints the number before the name, for example "returned
                    // status 404 NotFound".
                    sb.AppendLine(string.Format("Http response : {0} - \"{1}\" returned status {3} {2}",
                                                verb,
                                                response.RequestMessage.RequestUri,
                                                response.StatusCode,
                                                (int) response.StatusCode));

                    sb.AppendLine("");
                    foreach (var header in client.DefaultRequestHeaders) {
                        sb.AppendLine(header.Key + " : " + string.Join(", ", header.Value));
                    }

                    // The request body is read again from the sent message, so what the log shows
                    // is what was actually sent.
                    if (response.RequestMessage?.Content != null) {
                        sb.AppendLine("----------");
                        // JSON bodies are parsed and re-indented for readability; other media
                        // types are logged as raw text.
                        if (string.Equals(response.RequestMessage.Content?.Headers?.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)) {
                            var parsedJson = JsonConvert.DeserializeObject(await response.RequestMessage.Content.ReadAsStringAsync());
                            sb.AppendLine("Request Content : " + JsonConvert.SerializeObject(parsedJson, Formatting.Indented));
                        } else {
                            sb.AppendLine("Request Content : " + await response.RequestMessage.Content.ReadAsStringAsync());
                        }

                        sb.AppendLine("----------");
                    }

                    sb.AppendLine("----------");
                    if (string.Equals(response.Content?.Headers?.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase)) {
                        var parsedJson = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
                        sb.AppendLine("Response Content : " + JsonConvert.SerializeObject(parsedJson, Formatting.Indented));
                    } else {
                        sb.AppendLine("Response Content : " + await response.Content.ReadAsStringAsync());
                    }

                    sb.AppendLine("----------");

                    // In trace mode every failed response, 404 included, is logged as a warning
                    // with the full dump.
                    if (response.IsSuccessStatusCode) {
                        Logger.Trace(sb.ToString());
                    } else {
                        Logger.Warn(sb.ToString());
                    }
                } else {
                    // The format is built lazily, only if a log call uses it; the display order
                    // matches the trace line.
                    Func<string> message = () => string.Format("Http response : {0} - \"{1}\" returned status {2} {3}",
                                                               verb,
                                                               response.RequestMessage.RequestUri,
                                                               (int) response.StatusCode,
                                                               response.StatusCode);
                    // 404 is not warned about because several callers treat it as an empty result.
                    if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound) {
                        Logger.Warn(message);
                    }

                    if (Logger.IsDebugEnabled) {
                        Logger.Debug(message);
                    }
                }
            } catch (Exception ex) {
                // Logging errors are reported and swallowed, so a failed trace never fails the
                // request.
                ex.LogUnexpectedException(Logger, $"An error occurred while creating HTTP trace");
            }
        }

        /// <summary>
        /// The token and session ID of one login; each successful login creates a new instance
        /// instead of changing the old one.
        /// </summary>
        private class LoginData
        {
            public string Token { get; set; }
            public string SessionID { get; set; }
        }
    }
}
