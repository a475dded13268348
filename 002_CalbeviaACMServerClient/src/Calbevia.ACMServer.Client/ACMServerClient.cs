/*
 * Calls an ACM server's REST API under BaseUri and turns both its answers and its pushed data into
 * .NET events. Every endpoint goes through CallWebAPI, which sends the stored authentication
 * token, renews it once on a 401 and maps failures to ACMServer*Exception types. Systems that are
 * created, initialised or configured here are kept in m_dictServerPropertiesBySystemId. A
 * background loop then checks each system's connection state every five seconds, raises an event
 * when that state changes and recreates systems the server no longer knows. When StartEventing is
 * set, a SignalR hub connection relays server-pushed data to the matching events, and the loop
 * restarts that connection when it drops.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Net;
using Calbevia.DotNet.Extensions;
using VideoOS.CCure9k.Client;
using Microsoft.AspNet.SignalR.Client;
using Calbevia.DotNet.Logging;
using System.Diagnostics;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace Calbevia.ACMServer.Client
{
  /// <summary>
  /// One instance serves one server address. The credentials are kept for token renewal. The
  /// per-system table, the polling task and the hub connection are instance state, shared between
  /// caller threads and the polling task.
  /// </summary>
  public class ACMServerClient
  {
    //---------------------------------------------------------------
    // Resources
    //
    private const string BASE_RESOURCE = "ACMServer";
    /// <summary>
    /// Resource paths are relative to BaseUri, the base address HttpWebApiClient is built with.
    /// Endpoint methods extend them with ids and actions, as in $"{SYSTEMS_RESOURCE}/{id}/Init".
    /// </summary>
    private const string PLUGINDEFS_RESOURCE = "ACMServer/Plugindefs";
    private const string PLUGINS_RESOURCE = "ACMServer/Plugins";
    private const string SYSTEMS_RESOURCE = "ACMServer/Systems";
    private const string ICONS_RESOURCE = "ACMServer/Icons";
    private const string IMAGES_RESOURCE = "ACMServer/Images";
    /// <summary>
    /// Used only as a path segment under IMAGES_RESOURCE, in SystemGetImageForCredentialHolder.
    /// </summary>
    private const string CREDENTIAL_HOLDERS_RESOURCE = "credentialholder";
    /// <summary>
    /// Appended to the base address by AppendSignalRSuffix to form the hub URL.
    /// </summary>
    private const string SIGNALR_SUFFIX = "ACMServer/signalr";

    // Matches a JSON password value so it can be hidden in traces
    private const string PASSWORD_VALUE_PATTERN = "(\"[^\"]*[Pp]assword\"\\s*:\\s*)\"(?:[^\"\\\\]|\\\\.)*\"";

    //---------------------------------------------------------------
    // Data members
    //
    private string m_strAuthenticationToken = string.Empty;
    /// <summary>
    /// Set to UtcNow plus expires_in on each renewal. In this class it is only logged: expiry is
    /// noticed when a request comes back 401.
    /// </summary>
    private DateTime m_dtTokenExpiresOn = DateTime.MinValue;
    /// <summary>
    /// Username and password from the constructor, sent again by RefreshExpiredAuthenticationToken
    /// on every renewal triggered by a 401.
    /// </summary>
    private string m_strUsername = string.Empty;
    private string m_strPassword = string.Empty;
    /// <summary>
    /// Replaced by a new source on each StartPolling, so the instance created here is never handed
    /// to a polling task.
    /// </summary>
    private CancellationTokenSource m_tokenPollingTaskCancel = new CancellationTokenSource();
    /// <summary>
    /// Systems this client created or configured, keyed by system id. Caller threads write to it
    /// through AddToPollList and DeleteFromPollList, and the polling task reads it. Each entry
    /// keeps the properties and configuration needed to recreate its system, plus the last state
    /// reported.
    /// </summary>
    private ConcurrentDictionary<Guid, ACMServerClientSystemProperties> m_dictServerPropertiesBySystemId = new ConcurrentDictionary<Guid, ACMServerClientSystemProperties>();

    // Log
    private static ILog Logger;

    //---------------------------------------------------------------
    // Callback functions
    //
    public Func<Guid, ACMSPluginBase> GetPluginFunc { get; set; }
    /// <summary>
    /// For all events below, the sender passed by the Fire* helpers is the system Guid (boxed), not
    /// this client.
    /// </summary>
    public event EventHandler<ACMSEventsOccurredEventArgs> OnEventsOccured;
    public event EventHandler<ACMSAlarmChangedEventArgs> OnAlarmChanged;
    public event EventHandler<ACMSSystemConnectionStateChangedEventArgs> OnSystemConnectionStateChanged;
    public event EventHandler<ACMSStatesChangedEventArgs> OnStatesChanged;
    public event EventHandler<ACMSCredentialHoldersChangedEventArgs> OnCredentialHoldersChanged;
    public event EventHandler<ACMSCredentialHoldersInvalidatedEventArgs> OnCredentialHoldersInvalidated;
    public event EventHandler<ACMSFetchConfigurationStatusChangedEventArgs> OnFetchConfigurationStatusChanged;
    public event EventHandler<ACMSFetchPersonalizedConfigurationStatusChangedEventArgs> OnFetchPersonalizedConfigurationStatusChanged;

    /// <summary>
    /// Payload of OnAuthenticationTokenRenewed, filled from the token endpoint's JSON answer.
    /// </summary>
    public class AuthenticationTokenRenewedEventArgs : EventArgs
    {
      public string Token { get; set; }
      /// <summary>
      /// Lifetime of the token counted from its renewal (expires_in seconds), not an absolute time;
      /// the absolute expiry is only in m_dtTokenExpiresOn.
      /// </summary>
      public TimeSpan ExpiresOn { get; set; }
    }
    /// <summary>
    /// Raised after each successful renewal, with this client as sender. It is not raised when the
    /// answer lacks access_token or expires_in.
    /// </summary>
    public event EventHandler<AuthenticationTokenRenewedEventArgs> OnAuthenticationTokenRenewed;

    /// <summary>
    /// True while the unwrapped polling task exists and has not yet completed, whether it completed
    /// by cancellation, by fault or normally.
    /// </summary>
    public bool IsPolling
    {
      get
      {
        // Polling task was never set
        if (PollingTask == null)
          return false;

        // Polling task is active & running
        return !PollingTask.IsCompleted;
      }
    }

    /// <summary>
    /// When false, StartSignalR and StopSignalR do nothing. Only the connection-state events
    /// produced by polling are then raised.
    /// </summary>
    public bool StartEventing { get; private set; }
    public Uri BaseUri { get; internal set; }
    /// <summary>
    /// Static, so shared by all clients and threads. Holds the hash of the last accepted server
    /// certificate and is used only to decide whether to log a certificate.
    /// </summary>
    static byte[] ServerSideCertificateHash { get; set; }

    // Cts to stop the connection state polling task
    CancellationTokenSource PollingTaskTokenSource
    {
      // Wraps m_tokenPollingTaskCancel so that StartPolling can swap in a fresh source and
      // StopPolling cancels the current one.
      get
      {
        return m_tokenPollingTaskCancel;
      }
      set
      {
        m_tokenPollingTaskCancel = value;
      }
    }

    // Connection state polling task
    Task PollingTask { get; set; }

    // SignalR
    HubConnection m_hubConnection;
    IHubProxy m_evtProxy;
    /// <summary>
    /// Returns false when no hub was ever created or StopSignalR cleared it, so the polling loop
    /// restarts only a connection that exists and reports Disconnected.
    /// </summary>
    private bool SignalrIsDisconnected
    {
      get
      {
        if (m_hubConnection == null)
          return false;

        return ConnectionState.Disconnected == m_hubConnection.State;
      }
    }

    //---------------------------------------------------------------
    // Methods
    //

    static ACMServerClient()
    {
      // One logger for all instances, created before the certificate callback that uses it.
      Logger = LogManager.GetLogger(typeof(ACMServerClient));

      // Accept the valid certificates of the ACM Servers
      ServicePointManager.ServerCertificateValidationCallback = (o, cert, chain, sslPolicyErrors) =>
      {
        // Any chain, name or availability error rejects the connection; every other certificate is
        // accepted. The callback is assigned to ServicePointManager, so it applies to every
        // ServicePointManager-based HTTPS connection in the process, not only to this client's.
        if (sslPolicyErrors != SslPolicyErrors.None)
          return false;

        // Logs only when the hash differs from the previously accepted one. The same server
        // reconnecting logs once, while two servers with different certificates used in turn log
        // on every switch.
        if (ServerSideCertificateHash == null ||
             !ServerSideCertificateHash.SequenceEqual(cert.GetCertHash())
        )
        {
          ServerSideCertificateHash = cert.GetCertHash();
          Logger.Info("Accepting SSL Certificate: SSLPolicyErrors:{0} Certificate:\r\n{1}", sslPolicyErrors, cert.ToString(true));
        }

        return true;
      };
    }

    /// <summary>
    /// new Uri throws UriFormatException for a malformed address. No token is requested here:
    /// m_strAuthenticationToken stays empty until CallWebAPI gets a 401 and renews it. Polling and
    /// SignalR start only when a system is created or configured.
    /// </summary>
    public ACMServerClient(string baseUri, string strUsername, string strPassword, bool fStartEventing = true)
    {
      this.BaseUri = new Uri(baseUri);
      this.StartEventing = fStartEventing;
      this.m_strUsername = strUsername;
      this.m_strPassword = strPassword;
    }

    /// <summary>
    /// Keeps exactly one '/' between base and suffix: a base ending in '/' gets the suffix
    /// directly, any other base gets '/' inserted first.
    /// </summary>
    private string AppendSignalRSuffix(string baseUri)
    {
      if (baseUri.EndsWith("/"))
        return baseUri + SIGNALR_SUFFIX;
      else
        return baseUri + "/" + SIGNALR_SUFFIX;
    }

    /// <summary>
    /// Builds a state from raw state type ids and hands it to the ACMSState overload, which decides
    /// whether anything is fired. Returns null when no plugin resolves for prop.
    /// </summary>
    public ACMSState FireServerConnectionStateChanged(ACMServerClientSystemProperties prop, params string[] aNewStateTypeIds)
    {
      // Get plugin
      ACMSPluginBase plugin = this.GetPluginFromSystemSettings("FireServerConnectionStateChanged", prop);
      if (plugin == null)
        return null;

      // Requires a previously saved state, because the operationable instance id is taken from it.
      // The polling loop calls this overload only when GetLastServerState returned non-null.
      var curState = prop.GetLastServerState();

      string strOpInstId =  curState.OperationableInstanceId;
      // Picks the icon by case-insensitive match. Ids containing the connected id give
      // ServerConnected, even if the disconnected id is also present. Ids containing only the
      // disconnected id give ServerDisconnected. Ids matching neither give ServerUnknown.
      string strOpStateIconKey = ((aNewStateTypeIds.Where(s => string.Compare(s, plugin.ServerConnectedStateId, true) == 0).Count() > 0) ?
                                  ACMSBuiltInIconKeys.ServerConnected :
                                  ((aNewStateTypeIds.Where(s => string.Compare(s, plugin.ServerDisconnectedStateId, true) == 0).Count() > 0) ?
                                   ACMSBuiltInIconKeys.ServerDisconnected :
                                   ACMSBuiltInIconKeys.ServerUnknown)
                                 );

      // The new state carries no properties; its type ids are a lazy projection of the passed
      // array.
      ACMSState stateNewState = new ACMSState(strOpInstId, aNewStateTypeIds.Select(s => s), strOpStateIconKey, Enumerable.Empty<ACMSProperty>());

      // Only store changes in state
      return FireServerConnectionStateChanged(prop, stateNewState);
    }

    /// <summary>
    /// Raises events only when stateNewState differs from the last saved state. Returns the new
    /// state on a change and the saved one otherwise, or null when no plugin resolves.
    /// </summary>
    public ACMSState FireServerConnectionStateChanged(ACMServerClientSystemProperties prop, ACMSState stateNewState)
    {
      var plugin = this.GetPluginFromSystemSettings("FireServerConnectionStateChanged", prop);
      if (plugin == null)
        return null;

      var curState = prop.GetLastServerState();

      // Only store changes in state
      bool fStateChanged = curState == null || !curState.Equals(stateNewState);

      // Equality is ACMSState.Equals, so a poll result equal to the stored state raises nothing
      // and subscribers see each transition once.
      if (fStateChanged)
      {
        // Contains uses default string equality, so this check is case-sensitive, unlike the icon
        // choice in the other overload. Any state lacking the connected id, unknown ones included,
        // is reported as a disconnection.
        if (stateNewState.StateTypeIds.Contains(plugin.ServerConnectedStateId))
        {
          // Each transition produces one synthetic event with a new random id and the current UTC
          // time, addressed to the state's operationable instance.
          FireOnEventsOccured(prop.Id, new ACMSEvent[]{
            new ACMSEvent(Guid.NewGuid().ToString(),
                          plugin.ServerConnectedEventId,
                          stateNewState.OperationableInstanceId,
                          DateTime.UtcNow,
                          string.Format("Connected to {0}", stateNewState.OperationableInstanceId),
                          string.Empty,
                          Enumerable.Empty<string>(),
                          Enumerable.Empty<string>(),
                          Enumerable.Empty<ACMSProperty>()
                         )
            });
          FireOnSystemConnectionStateChanged(prop.Id, true);
        }
        else
        {
          FireOnEventsOccured(prop.Id, new ACMSEvent[]{
            new ACMSEvent(Guid.NewGuid().ToString(),
                          plugin.ServerDisconnectedEventId,
                          stateNewState.OperationableInstanceId,
                          DateTime.UtcNow,
                          string.Format("Not connected to {0}", stateNewState.OperationableInstanceId),
                          string.Empty,
                          Enumerable.Empty<string>(),
                          Enumerable.Empty<string>(),
                          Enumerable.Empty<ACMSProperty>()
                         )
            });
          FireOnSystemConnectionStateChanged(prop.Id, false);
        }

        // The state is saved only after all three notifications, so a handler that calls
        // GetLastServerState still sees the previous state.
        this.FireOnStatesChanged(prop.Id, new ACMSState[]{ stateNewState });
        prop.SaveLastServerState(stateNewState);
      }

      // Return current state
      return (fStateChanged ? stateNewState : curState);
    }

    /// <summary>
    /// For an instance method the attribute locks on this object, the same lock StartSignalR takes,
    /// so the two never run at once on one client.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)] // one polling loop, even when systems are created at the same time
    public void StartPolling()
    {
      // A second call while the loop runs only logs. AddToPollList calls this on every
      // registration, so that case is common.
      if (!this.IsPolling)
      {
        Logger.Info("ACM Server client start polling system connection states");

        // A fresh source is needed on each start because a cancelled CancellationTokenSource
        // cannot be reset.
        this.PollingTaskTokenSource = new CancellationTokenSource();
        var ct = this.PollingTaskTokenSource.Token;

        // StartNew with an async lambda returns Task<Task>. Unwrap gives a task that completes
        // when the loop itself ends, which is what IsPolling and StopPolling watch. LongRunning
        // covers only the code before the first await; later iterations resume on pool threads.
        this.PollingTask = Task.Factory.StartNew(async () =>
        {
          Logger.Info("Connection state Polling task started!");

          try
          {
            while (!ct.IsCancellationRequested)
            {
              // Waits before polling, so the first check runs about five seconds after start. The
              // token makes the wait throw OperationCanceledException as soon as StopPolling
              // cancels.
              await Task.Delay(TimeSpan.FromSeconds(5.0), ct)
                        .ConfigureAwait(false);

              try
              {
                // Failures of one pass are logged and the loop goes on. A pass that throws skips
                // the systems it had not yet reached until the next pass.
                await this.PollAllSystemsConnectionState(ct)
                          .ConfigureAwait(false);
              }
              catch (Exception e)
              {
                Logger.Error(e, "Error polling systems connection state");
              }
            }
          }
          catch (OperationCanceledException)
          {
            // StopPolling cancelled the delay: the task ends normally, so that StopPolling's Wait doesn't throw
          }
          finally
          {
            Logger.Info("Connection state Polling task stopped!");
          }
        },
        ct,
        TaskCreationOptions.LongRunning,
        TaskScheduler.Default
      ).Unwrap();
      }
      else
        Logger.Info("ACM Server client polling task already started: Ignoring task start");
    }

    /// <summary>
    /// Blocks the caller until the loop ends. Cancellation interrupts the five-second wait at once,
    /// but a running pass is waited for: its HTTP calls do not take the token, and ct is checked
    /// only between systems.
    /// </summary>
    public void StopPolling()
    {
      if (this.IsPolling)
      {
        // false lets every registered callback run even if one throws.
        PollingTaskTokenSource.Cancel(false);

        // Wait for task to complete
        if (!this.PollingTask.IsCompleted)
          this.PollingTask.Wait();

        // Logged after Wait returns, so this line means the loop has actually ended.
        Logger.Info("ACM Server client stop polling system connection states");
      }
      else
        Logger.Info("ACM Server client polling task already completed: Ignoring task cancel");
    }

    //-------------------------------------------------------------------------
    // Channels
    //

    //
    // REST API endpoints
    //

    //----------------
    // Authentication
    //
    public async Task<Newtonsoft.Json.Linq.JObject> PostCredentialsGetAuthorizationToken(string strUsername, string strPassword)
    {
      // Builds the client with a null token, because this call is what obtains one. Returns the
      // parsed JSON answer, from which RefreshExpiredAuthenticationToken reads access_token and
      // expires_in.
      Newtonsoft.Json.Linq.JObject jsonResp = null;
      try
      {
        using (var client = new HttpWebApiClient(this.BaseUri, null))
        {
          Logger.Info("ACMServerClient: PostCredentialsGetAuthorizationToken: Username:{0}", strUsername);
          // Form body of an OAuth 2.0 password grant. Values are escaped with Uri.EscapeDataString
          // and null counts as empty, so user "a b" is sent as username=a%20b.
          var content = new StringContent("grant_type=password&username=" + Uri.EscapeDataString(strUsername ?? string.Empty) + "&password=" + Uri.EscapeDataString(strPassword ?? string.Empty), 
                                          Encoding.UTF8, 
                                          "application/x-www-form-urlencoded"
                                         );

          var resp = await client.PostAsync("ACMServer/token", content)
                                 .ConfigureAwait(false);

          if (resp.IsSuccessStatusCode)
          {
            try
            {
              // A 2xx answer that is not a JSON object fails in Parse and is reported as a
              // serialization error, keeping the parser's exception as inner.
              jsonResp = Newtonsoft.Json.Linq.JObject.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception e)
            {
              throw new ACMServerSerializationException(string.Format("{0} serialization error", nameof(PostCredentialsGetAuthorizationToken)), e);
            }
          }
          else
          {
            // The error body is read as ACMSExceptionData and turned into an exception with an
            // empty method name.
            var err = await resp.Content.ReadAsAsync<ACMSExceptionData>()
                                        .ConfigureAwait(false);

            throw err.ToException("");
          }
        }
      }
      catch (HttpRequestException e)
      {
        // Transport failures (DNS, refused connection, TLS rejection by the certificate callback)
        // arrive as HttpRequestException and are reported as unreachable.
        string strMsg = string.Format("{0} server unreachable error", nameof(PostCredentialsGetAuthorizationToken));
        Logger.Error(e, strMsg);
        throw new ACMServerUnreachableException(strMsg, e);
      }
      catch (Exception e)
      {
        // Exceptions of the ACMServerClientException family pass through unchanged; anything else
        // is logged and wrapped as unexpected.
        if (e is ACMServerClientException)
          throw;

        var strMsg = string.Format("{0} unexpected error", nameof(PostCredentialsGetAuthorizationToken));
        Logger.Error(e, strMsg);
        throw new ACMServerUnexpectedException(strMsg, e);
      }

      return jsonResp;
    }

    //--------------
    // REST Helpers
    //
    private enum RestVerb { GET, POST, PUT, DELETE };

    /// <summary>
    /// Body-less form of CallWebAPI, used for GET calls; GET and DELETE ignore the body in any
    /// case.
    /// </summary>
    private async Task<HttpResponseMessage> CallWebAPI(RestVerb verb, string requestUri, string strMethodName)
    {
      return await this.CallWebAPI<object>(verb, requestUri, null, strMethodName);
    }

    /// <summary>
    /// Sends one REST call and returns only a successful response; every failure ends as an
    /// exception. A body that is an HttpContent is sent as is; any other body is serialized to JSON
    /// by PostAsJsonAsync or PutAsJsonAsync.
    /// </summary>
    private async Task<HttpResponseMessage> CallWebAPI<T>(RestVerb verb, string requestUri, T body, string strMethodName)
    {
      // Placeholder only: it is always replaced by the first real response before it is read.
      HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
      try
      {
        // Counts 401 answers. First 401: retry becomes 1, the token is renewed (a failed renewal
        // is swallowed) and the loop sends again. Second 401: retry becomes 0 and a failed renewal
        // is thrown. Otherwise the loop ends holding the 401, which becomes a server-side error
        // below. At most two requests are sent.
        int retry = 2;
        while (retry > 0)
        {
          // A new client per attempt picks up the token renewed in the previous iteration. The
          // using block disposes it at the end of each attempt, including on continue.
          using (var client = new HttpWebApiClient(this.BaseUri, this.m_strAuthenticationToken))
          {
            // Log
            LogRequest(client, verb, requestUri, body);

            // Null for bodies that are not HttpContent; the PUT and POST cases then fall back to
            // JSON serialization.
            var content = (body as HttpContent);
            Task<HttpResponseMessage> tmpResponse = null;

            switch (verb)
            {
              case RestVerb.DELETE:
                tmpResponse = client.DeleteAsync(requestUri);
                break;

              case RestVerb.GET:
                tmpResponse = client.GetAsync(requestUri);
                break;

              case RestVerb.PUT:
                tmpResponse = (content != null ?
                               client.PutAsync(requestUri, content) :
                               client.PutAsJsonAsync(requestUri, body)
                              );
                break;

              case RestVerb.POST:
                tmpResponse = (content != null ?
                               client.PostAsync(requestUri, content) :
                               client.PostAsJsonAsync(requestUri, body)
                              );
                break;
            }

            // Awaiting here surfaces transport failures as HttpRequestException, which the outer
            // catch maps to ACMServerUnreachableException.
            response = await tmpResponse.ConfigureAwait(false);

            // Log
            await LogResponseAsync(client, verb, response).ConfigureAwait(false);

            // Ok?
            if (response.IsSuccessStatusCode)
              break;

            // Unauthorized? - Try to renew the authentication token then retry
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
              // Decremented before the renewal, so the catch below can tell the second attempt
              // (retry == 0) from the first.
              retry--;

              try
              {
                // Renewal overwrites m_strAuthenticationToken for the whole client, so other calls
                // running at the same time also use the new token from their next attempt.
                await this.RefreshExpiredAuthenticationToken()
                          .ConfigureAwait(false);
              }
              catch
              {
                if (retry == 0)
                  throw;
              }

              // The next iteration sends with a client built from the renewed token.
              continue;
            }
          }

          // Something went wrong!, chances are that the token did not expire yet but is corrupted
          // so if the token didn't expire or any other error but 401, we won't loop again
          break;
        }
        
        // Any non-success status ends here. That includes a second 401 and, after a break, any
        // other error status, which never triggers a retry.
        if (!response.IsSuccessStatusCode)
        {
          // Handle exception thrown on server side
          var exceptionData = await response.Content.ReadAsAsync<ACMSExceptionData>()
                                              .ConfigureAwait(false);

          // Generic message, used for the log and for the fallback exception when the body holds
          // no exception data.
          var strMsg = $"A server-side error occurred while communicating with the ACM Server ({strMethodName})."; 
          // A body that deserializes to null, such as an empty one, gives ACMServerSideException.
          // PollAllSystemsConnectionState treats that type as "the server no longer knows this
          // system".
          var ex = exceptionData?.ToException(strMethodName) ?? new ACMServerSideException(null, strMsg);

          // Log
          Logger.Error(strMsg, ex);

          // Done
          throw ex;
        }
      }
      catch (HttpRequestException e)
      {
        // Raised by the send itself when the server cannot be reached. Polling reacts to this type
        // by marking systems disconnected.
        var strMsg = $"ACM Server is unreachable ({strMethodName}).";
        Logger.Error(e, strMsg);
        throw new ACMServerUnreachableException(strMsg, e);
      }
      catch (Exception e)
      {
        // Exceptions of the ACMServerClientException family pass through unchanged; anything else,
        // such as an error body that is not ACMSExceptionData, is logged and wrapped as
        // unexpected.
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"An unexpected error occurred while communicating with the ACM Server ({strMethodName}).";
        Logger.Error(e, strMsg);
        throw new ACMServerUnexpectedException(strMsg, e);
      }

      return response;
    }

    //--------
    // Plugin
    //
    public async Task<IEnumerable<ACMSPluginDefinition>> PluginDefinitionsGet()
    {
      // CallWebAPI is awaited outside the try, so its exceptions reach the caller as they are;
      // only reading the body is wrapped here.
      IEnumerable<ACMSPluginDefinition> jsonData = Enumerable.Empty<ACMSPluginDefinition>();
      var response = await this.CallWebAPI(RestVerb.GET, PLUGINDEFS_RESOURCE, strMethodName: nameof(PluginDefinitionsGet))
                               .ConfigureAwait(false);

      try
      {
        // Deserializes to the concrete Impl list; IEnumerable covariance lets it be returned as
        // the interface sequence.
        jsonData = await response.Content.ReadAsAsync<List<ACMSPluginDefinitionImpl>>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginDefinitionsGet)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<ACMSPluginDefinition> PluginDefinitionGetById(Guid id)
    {
      ACMSPluginDefinitionImpl jsonData = null;
      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, $"{PLUGINDEFS_RESOURCE}/{id}", strMethodName: nameof(PluginDefinitionGetById))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSPluginDefinitionImpl>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        // Like the other endpoint methods below, rethrows exceptions of the
        // ACMServerClientException family unchanged. Anything else, typically a body that does not
        // deserialize to the expected type, is logged and rethrown as
        // ACMServerSerializationException.
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginDefinitionGetById)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<IEnumerable<ACMSPlugin>> PluginsGet()
    {
      IEnumerable<ACMSPluginImpl> jsonData = Enumerable.Empty<ACMSPluginImpl>();

      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, PLUGINS_RESOURCE, strMethodName: nameof(PluginsGet))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<List<ACMSPluginImpl>>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginsGet)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<ACMSPlugin> PluginGetById(Guid id)
    {
      ACMSPluginImpl jsonData = null;
      try
      {
        // string.Format writes the Guid in its default hyphenated form, the same as the
        // interpolated paths elsewhere.
        var response = await this.CallWebAPI(RestVerb.GET, string.Format("{0}/{1}", PLUGINS_RESOURCE, id), strMethodName: nameof(PluginGetById))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSPluginImpl>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginGetById)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<ACMSPropertyValidationResult> PluginPostValidateProperties(Guid id, IEnumerable<ACMSProperty> properties)
    {
      ACMSPropertyValidationResult jsonData = null;
      try
      {
        // The properties are POSTed as a JSON array; the answer says whether they validate.
        var response = await this.CallWebAPI(RestVerb.POST, $"{PLUGINS_RESOURCE}/{id}/ValidateProperties", properties, strMethodName: nameof(PluginPostValidateProperties))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSPropertyValidationResult>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginPostValidateProperties)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task PluginInit(Guid id)
    {
      try
      {
        // Init is triggered by a GET; any success status is enough and the body is not read.
        await this.CallWebAPI(RestVerb.GET, $"{PLUGINS_RESOURCE}/{id}/Init", strMethodName: nameof(PluginInit))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginInit)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task PluginClose(Guid id)
    {
      try
      {
        await this.CallWebAPI(RestVerb.GET, $"{PLUGINS_RESOURCE}/{id}/Close", strMethodName: nameof(PluginClose))
                         .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginClose)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    /// <summary>
    /// Icons of all plugins; the overload below asks for the icons of one plugin under its own
    /// path.
    /// </summary>
    public async Task<IEnumerable<ACMSIcon>> PluginGetIcons()
    {
      IEnumerable<ACMSIcon> jsonData = Enumerable.Empty<ACMSIcon>();

      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, ICONS_RESOURCE, strMethodName: nameof(PluginGetIcons))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<List<ACMSIcon>>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginGetIcons)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<IEnumerable<ACMSIcon>> PluginGetIcons(Guid pluginId)
    {
      IEnumerable<ACMSIcon> jsonData = Enumerable.Empty<ACMSIcon>();

      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, string.Format("{0}/{1}/icons", PLUGINS_RESOURCE, pluginId), strMethodName: nameof(PluginGetIcons))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<List<ACMSIcon>>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginGetIcons)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    /// <summary>
    /// Returns the response body as a stream for the caller to read; the icon is addressed by
    /// plugin key and icon id under ICONS_RESOURCE.
    /// </summary>
    public async Task<Stream> PluginGetIconById(Guid key, string id)
    {
      Stream jsonData = null;
      string iconUrl = $"{ICONS_RESOURCE}/{key.ToString()}/{id.ToString()}";
      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, iconUrl, strMethodName: nameof(PluginGetIconById))
                                 .ConfigureAwait(false);

        // Note: We assume the plugins only have PNG icons, hence we can simply read the
        // content back as a byte stream
        //
        jsonData = await response.Content.ReadAsStreamAsync()
                                 .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PluginGetIconById)} serialization error. Icon url = \"{iconUrl}\".";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    //--------
    // System
    //
    public async Task<bool> PersonalizedLoginSupportedGet(Guid id)
    {
      bool jsonData = false;
      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, string.Format("{0}/{1}/PersonalizedLoginSupportedGet", SYSTEMS_RESOURCE, id), strMethodName: nameof(PersonalizedLoginSupportedGet))
                                 .ConfigureAwait(false);

        // The endpoint answers a bare JSON boolean.
        jsonData = await response.Content.ReadAsAsync<bool>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(PersonalizedLoginSupportedGet)} error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<bool> ValidateUserCredentials(Guid id, string userName, string password)
    {
      bool jsonData = false;
      var strUrl = $"{SYSTEMS_RESOURCE}/{id.ToString()}/{nameof(ValidateUserCredentials)}";
      try
      {
        // The credentials travel in the POST body. LogRequest masks the password before writing a
        // trace.
        var credentials = new ACMSLoginCredentials(userName, password);

        var response = await this.CallWebAPI(RestVerb.POST, strUrl, credentials, strMethodName: nameof(ValidateUserCredentials))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<bool>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(ValidateUserCredentials)} error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<Guid> SystemCreate(Guid pluginId, Guid systemId)
    {
      // The ids are logged at trace level so that creation and later recreation by the polling
      // loop can be followed.
      Logger.Trace("SystemCreate plugin {0}, system {1}", pluginId, systemId);

      Guid jsonData = Guid.Empty;
      try
      {
        // Make sure the SignalR receiver is running: Starting it again in case it was 
        // stopped because of a server-side exception.
        //
        this.StartSignalR(this.BaseUri.ToString());

        // StartSignalR builds a new hub connection on each call and replaces the old one only when
        // the new one is set up, so every SystemCreate also recycles the event connection. The
        // system joins the poll list, with no properties yet, before the server call, so it stays
        // polled even if the call fails.
        this.AddToPollList(pluginId, systemId, Enumerable.Empty<ACMSProperty>(), null);
        // The body is the system Guid serialized as JSON. The server answers with a Guid, which
        // the polling loop uses for the follow-up calls when recreating.
        var response = await this.CallWebAPI(RestVerb.POST, $"{PLUGINS_RESOURCE}/{pluginId}/CreateSystem", systemId, strMethodName: nameof(SystemCreate))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<Guid>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        // Logged here as well as rethrown, so creation failures inside the polling loop leave a
        // trace.
        if (e is ACMServerClientException)
        {
          Logger.Error(e, "SystemCreate failure");
          throw;
        }

        var strMsg = $"{nameof(SystemCreate)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    /// <summary>
    /// Used by the polling loop, which tells the exception types thrown here apart to decide
    /// between disconnect and recreate.
    /// </summary>
    public async Task<ACMSState> SystemGetConnectionState(Guid id)
    {
      ACMSState jsonData = null;
      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{id}/GetSystemConnectionState", strMethodName: nameof(SystemGetConnectionState))
                                 .ConfigureAwait(false);

        // Deserializes straight to ACMSState, the form FireServerConnectionStateChanged compares
        // with the saved state.
        jsonData = await response.Content.ReadAsAsync<ACMSState>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemGetConnectionState)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<IEnumerable<ACMSSystem>> SystemsGet()
    {
      IEnumerable<ACMSSystemImpl> jsonData = Enumerable.Empty<ACMSSystemImpl>();
      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, SYSTEMS_RESOURCE, strMethodName: nameof(SystemsGet))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<List<ACMSSystemImpl>>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemsGet)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<ACMSSystem> SystemGetById(Guid id)
    {
      ACMSSystemImpl jsonData = null;
      try
      {
        var response = await this.CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{id}", strMethodName: nameof(SystemGetById))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSSystemImpl>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemGetById)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    /// <summary>
    /// Stores the configuration locally before the server call, so that polling can replay it
    /// through GetConfiguration if the system has to be recreated. A system not yet listed gets
    /// Guid.Empty as its plugin id.
    /// </summary>
    public async Task SystemInit(Guid id, ACMSConfiguration acConfig)
    {
      try
      {
        // Record Request in DB - just in case
        this.AddToPollList(Guid.Empty, id, Enumerable.Empty<ACMSProperty>(), acConfig);

        await this.CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/Init", acConfig, strMethodName: nameof(SystemInit))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemInit)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    /// <summary>
    /// Removes the system locally before asking the server, so polling stops for it even when the
    /// Close call fails. Removing the last system stops polling, and with it the hub.
    /// </summary>
    public async Task SystemClose(Guid key)
    {
      try
      {
        // Stop polling - remove reconnect from DB
        this.DeleteFromPollList(key);
        // Checked after the removal, so closing the last system drops the hub connection. A later
        // SystemCreate starts a new one.
        if (this.m_dictServerPropertiesBySystemId.IsEmpty)
          this.StopSignalR();

        await this.CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{key}/Close", strMethodName: nameof(SystemClose))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemClose)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemOnConfigurationUpdate(Guid key)
    {
      try
      {
        // Only notifies the server; the locally stored configuration is not touched.
        await this.CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{key}/OnConfigurationUpdate", strMethodName: nameof(SystemOnConfigurationUpdate))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemOnConfigurationUpdate)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemConnect(Guid key)
    {
      try
      {
        await this.CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{key}/Connect", strMethodName: nameof(SystemConnect))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemConnect)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemDisconnect(Guid key)
    {
      try
      {
        await this.CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{key}/Disconnect", strMethodName: nameof(SystemDisconnect))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemDisconnect)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemStartFetchConfiguration(Guid key)
    {
      try
      {
        // A non-personalized fetch sends empty username and password with the current UTC time.
        var request = new ACMSFetchRequest(string.Empty, string.Empty, DateTime.UtcNow);
        await CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{key}/StartFetchConfiguration", request, strMethodName: nameof(SystemStartFetchConfiguration))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemStartFetchConfiguration)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemCancelFetchConfiguration(Guid key)
    {
      try
      {
        await CallWebAPI(RestVerb.GET, $"{SYSTEMS_RESOURCE}/{key}/CancelFetchConfiguration", strMethodName: nameof(SystemCancelFetchConfiguration))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemCancelFetchConfiguration)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task<bool> SystemStartFetchPersonalizedConfiguration(Guid key, string username, string password, string configVersion)
    {
      try
      {
        var request = new ACMSFetchRequest(username, password, DateTime.UtcNow);
        // configVersion is escaped into the query string. The body's boolean is returned to the
        // caller.
        var resp = await CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{key.ToString()}/StartFetchPersonalizedConfiguration?configVersion={UriEncoding.EncodeUriParameter(configVersion)}", request, strMethodName: nameof(SystemStartFetchPersonalizedConfiguration))
                  .ConfigureAwait(false);

        return await resp.Content.ReadAsAsync<bool>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemStartFetchConfiguration)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemCancelFetchPersonalizedConfiguration(Guid key, string username)
    {
      try
      {
        // The username goes in the query string, escaped, because a GET has no body.
        var strUrl = $"{SYSTEMS_RESOURCE}/{key.ToString()}/CancelFetchPersonalizedConfiguration?userName={UriEncoding.EncodeUriParameter(username)}";
        await CallWebAPI(RestVerb.GET, strUrl, strMethodName: nameof(SystemCancelFetchPersonalizedConfiguration))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemCancelFetchPersonalizedConfiguration)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task OperationableInstanceEnabledStateChanged(Guid id, IEnumerable<Tuple<string, bool>> acOperationableInstances)
    {
      try
      {
        // The pairs are wrapped in ACMSBooleanList before posting.
        var request = new ACMSBooleanList(acOperationableInstances);
        await this.CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/{nameof(OperationableInstanceEnabledStateChanged)}", request, strMethodName: nameof(OperationableInstanceEnabledStateChanged));
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(OperationableInstanceEnabledStateChanged)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task EventTypeEnabledStateChanged(Guid id, IEnumerable<Tuple<string, bool>> acEventTypes)
    {
      try
      {
        // The tuples are posted as they are, so JSON.NET writes each one as an object with Item1
        // and Item2, unlike the wrapped list above.
        await CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/{nameof(EventTypeEnabledStateChanged)}", acEventTypes, strMethodName: nameof(EventTypeEnabledStateChanged));
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(EventTypeEnabledStateChanged)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemCreateCredentialHolder(Guid id, string firstName, string lastName)
    {
      try
      {
        // First and last name go as a two-element JSON array; the order is the contract.
        var request = new List<string>() { firstName, lastName };
        await this.CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/CreateCredentialHolder", request, strMethodName: nameof(SystemCreateCredentialHolder))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemCreateCredentialHolder)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task<ACMSCredentialHolder> SystemGetCredentialHolder(Guid id, string credId)
    {
      ACMSCredentialHolder jsonData = null;
      try
      {
        // credId is escaped because it becomes a single path segment.
        var credHolderPath = $"{SYSTEMS_RESOURCE}/{id}/GetCredentialHolder/{UriEncoding.EncodeUriParameter(credId)}";
        var response = await this.CallWebAPI(RestVerb.GET, credHolderPath, strMethodName: nameof(SystemGetCredentialHolder))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSCredentialHolder>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemGetCredentialHolder)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<Stream> SystemGetCredentialHolderImage(Guid id, string imageKey)
    {
      Stream jsonData = null;
      try
      {
        // The image key is escaped into the path; the raw response stream is returned.
        var imgEncodedKey = UriEncoding.EncodeUriParameter(imageKey);
        var response = await CallWebAPI(RestVerb.GET, $"{IMAGES_RESOURCE}/{id}/{imgEncodedKey}", strMethodName: nameof(SystemGetCredentialHolderImage));
        jsonData = await response.Content.ReadAsStreamAsync();
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemGetCredentialHolderImage)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<Stream> SystemGetImageForCredentialHolder(Guid id, string credentialHolderId)
    {
      Stream jsonData = null;
      try
      {
        var imgEncodedId = UriEncoding.EncodeUriParameter(credentialHolderId);
        // Looks the image up by credential holder id instead of by image key, under the
        // credentialholder segment.
        var response = await CallWebAPI(RestVerb.GET, $"{IMAGES_RESOURCE}/{id}/{ACMServerClient.CREDENTIAL_HOLDERS_RESOURCE}/{imgEncodedId}", strMethodName: nameof(SystemGetImageForCredentialHolder));

        jsonData = await response.Content.ReadAsStreamAsync();
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemGetCredentialHolderImage)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    public async Task<ACMSCredentialHolderSearchResults> SystemPostSearchCredentialHolders(Guid id, ACMSSearchCredentialHoldersFilter filter)
    {
      ACMSCredentialHolderSearchResults jsonData = null;
      try
      {
        var searchPath = $"{SYSTEMS_RESOURCE}/{id}/SearchCredentialHolders";
        // The filter is POSTed as JSON; paging or limits are whatever the filter and results types
        // carry.
        var response = await this.CallWebAPI(RestVerb.POST, searchPath, filter, strMethodName: nameof(SystemPostSearchCredentialHolders))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSCredentialHolderSearchResults>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostSearchCredentialHolders)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    /// <summary>
    /// Stores the properties before sending them so that a recreated system gets them again. An
    /// empty list leaves the stored properties as they were.
    /// </summary>
    public async Task SystemPostSetProperties(Guid id, IEnumerable<ACMSProperty> properties)
    {
      try
      {
        // Record Request in DB - just in case
        this.AddToPollList(Guid.Empty, id, properties, null);

        await this.CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/SetProperties", properties, strMethodName: nameof(SystemPostSetProperties))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostSetProperties)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task SystemPostAlarmChanged(Guid id, ACMSAlarmChangedEventArgs e)
    {
      try
      {
        // The alarm event args object itself is the JSON body.
        await this.CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/AlarmChanged", e, strMethodName: nameof(SystemPostAlarmChanged))
                  .ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        if (ex is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostAlarmChanged)} serialization error";
        Logger.Error(ex, strMsg);
        throw new ACMServerSerializationException(strMsg, ex);
      }
    }

    public async Task<ACMSCommandResult> SystemPostExecutePersonalizedCommand(Guid id, string strOperationableInstance, string cmdType, string username, string password)
    {
      try
      {
        // Send Exec command using HTTP POST
        var request = new ACMSPersonalizedExecCmdInfo(strOperationableInstance, cmdType, username, password);
        // cmdType goes both in the path and in the request object, which also carries the user's
        // credentials, masked in traces by LogRequest.
        var execPath = $"{SYSTEMS_RESOURCE}/{id}/ExecutePersonalizedCommand/{cmdType}";
        var response = await this.CallWebAPI(RestVerb.POST, execPath, request, strMethodName: nameof(SystemPostExecutePersonalizedCommand))
                                 .ConfigureAwait(false);

        return await response.Content.ReadAsAsync<ACMSCommandResult>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostExecutePersonalizedCommand)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task<ACMSCommandResult> SystemPostExecuteCommand(Guid id, string strOperationableInstance, string cmdType)
    {
      try
      {
        // Send Exec command using HTTP POST
        var execPath = $"{SYSTEMS_RESOURCE}/{id}/ExecuteCommand/{cmdType}";
        // The operationable instance id is posted as a bare JSON string.
        var response = await this.CallWebAPI(RestVerb.POST, execPath, strOperationableInstance, strMethodName: nameof(SystemPostExecuteCommand))
                                 .ConfigureAwait(false);

        return await response.Content.ReadAsAsync<ACMSCommandResult>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostExecuteCommand)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    /// <summary>
    /// Stores the configuration before applying it, as SystemInit does, so that recreation replays
    /// the latest applied configuration.
    /// </summary>
    public async Task SystemPostApplyConfiguration(Guid id, ACMSConfiguration acConfig)
    {
      try
      {
        // Record Request in DB - just in case
        this.AddToPollList(Guid.Empty, id, Enumerable.Empty<ACMSProperty>(), acConfig);

        await this.CallWebAPI(RestVerb.POST, $"{SYSTEMS_RESOURCE}/{id}/ApplyConfiguration", acConfig, strMethodName: nameof(SystemPostApplyConfiguration))
                  .ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostApplyConfiguration)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }
    }

    public async Task<IEnumerable<ACMSState>> SystemPostGetStates(Guid id, IEnumerable<string> operationableInstanceIds)
    {
      IEnumerable<ACMSState> jsonData = Enumerable.Empty<ACMSState>();
      try
      {
        var getStatesPath = $"{SYSTEMS_RESOURCE}/{id}/GetStates";
        // The requested ids are posted as a JSON array; the answer holds one state per instance
        // the server reports.
        var response = await this.CallWebAPI(RestVerb.POST, getStatesPath, operationableInstanceIds, strMethodName: nameof(SystemPostGetStates))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<IEnumerable<ACMSState>>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(SystemPostGetStates)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    //-------------------
    // Configuration API
    //
    public async Task<ACMSConfigServer> GetConfigurations()
    {
      ACMSConfigServer jsonData = null;
      try
      {
        // Server-wide configuration, addressed directly under the base resource rather than under
        // a system.
        var response = await this.CallWebAPI(RestVerb.GET, $"{BASE_RESOURCE}/Configuration", strMethodName: nameof(GetConfigurations))
                                 .ConfigureAwait(false);

        jsonData = await response.Content.ReadAsAsync<ACMSConfigServer>().ConfigureAwait(false);
      }
      catch (Exception e)
      {
        if (e is ACMServerClientException)
          throw;

        var strMsg = $"{nameof(GetConfigurations)} serialization error";
        Logger.Error(e, strMsg);
        throw new ACMServerSerializationException(strMsg, e);
      }

      return jsonData;
    }

    //-------------------------------
    // Internal Use Functions/Helpers
    //
    private ACMSPluginBase GetPluginFromSystemSettings(string fnName, ACMServerClientSystemProperties sysProps)
    {
      // Default name for the log messages below when the caller gives none.
      if (string.IsNullOrWhiteSpace(fnName))
        fnName = "GetPluginFromSystemSettings";

      // Without the resolver or system properties no plugin can be found. Callers then skip firing
      // and return null.
      if ((GetPluginFunc == null) || (sysProps == null))
      {
        Logger.Error("ACMServerClient.GetPluginFromSystemSettings() - Invalid args.");
        return null;
      }

      // Get the Plugin used for this connection
      var gdPluginId = sysProps.PluginIdentifier;
      // The plugin identifier stored with the system picks the plugin. Systems recorded through
      // SystemInit or SetProperties before SystemCreate carry Guid.Empty here.
      var plugin = GetPluginFunc(gdPluginId);

      if (plugin == null)
        Logger.Error("ACMServerClient.{0}() - No plugin found for plugin id = \"{1}\".", fnName, gdPluginId);

      return plugin;
    }


    //-------
    // Hub
    //
    [MethodImpl(MethodImplOptions.Synchronized)] // one hub connection, even when a system is created while the polling loop restarts the hub
    void StartSignalR(string baseUri)
    {
      // Replaces the current hub connection with a new one on every call when eventing is on. The
      // old connection is disposed only after the new one has been set up and started.
      if (this.StartEventing)
      {
        bool fRestartEventing = true;
        // The old reference is kept so that the finally block can dispose it once the new
        // connection has been stored.
        HubConnection hubConn, hubConnOldRef = this.m_hubConnection;
        try
        {
          // useDefaultUrl false makes SignalR use the URL as given without adding its own
          // "/signalr", which is why AppendSignalRSuffix adds the full suffix.
          hubConn = new HubConnection(AppendSignalRSuffix(baseUri), false);

          // The lifecycle handlers below only log; reconnecting after a drop is left to the
          // polling loop, which checks SignalrIsDisconnected.
          hubConn.Error += (ex) =>
          {
            Logger.Error(ex, "ACMServerClient SignalR error");
          };

          hubConn.Closed += () =>
          {
            Logger.Info("ACMServerClient SignalR Closed.");
          };

          hubConn.ConnectionSlow += () =>
          {
            Logger.Warn("ACMServerClient SignalR Connection Slow.");
          };

          hubConn.Reconnected += () =>
          {
            Logger.Warn("ACMServerClient SignalR Reconnected.");
          };

          hubConn.Reconnecting += () =>
          {
            Logger.Error("ACMServerClient SignalR Reconnecting...");
          };

          // Logs every transition; a move to Disconnected is what makes SignalrIsDisconnected true
          // for the next polling pass.
          hubConn.StateChanged += state =>
          {
            Logger.Info("ACMServerClient SignalR State Changed From: {0} To: {1}", state.OldState.ToString(), state.NewState.ToString());
            if (state.NewState == ConnectionState.Disconnected)
            {
              Logger.Info("ACMServerClient SignalR disconnect detected.");
            }
          };

          // Routes SignalR's own client traces, at every level, into this class's logger through
          // LogTraceWriter.
          hubConn.TraceLevel = TraceLevels.All;    // Helps with debugging
          hubConn.TraceWriter = new LogTraceWriter("[ACMServerClient-SignalR]", Logger);
          hubConn.EnsureReconnecting();

          // Hub proxies and their handlers have to be set up before Start, as SignalR does not
          // accept new proxies on a started connection.
          var eventProxy = hubConn.CreateHubProxy("SystemEvents");

          // Each server method passes the system Guid and a payload, forwarded to the Fire*
          // helpers, which raise the public events with the Guid as sender.
          eventProxy.On<Guid, IEnumerable<ACMSCredentialHolder>>("OnCredentialHoldersChanged", (s, c) => { this.FireCredentialHoldersChanged(s, c); });
          eventProxy.On<Guid, IEnumerable<string>>("OnCredentialHoldersInvalidated", (s, c) => { this.FireCredentialHoldersInvalidated(s, c); });
          eventProxy.On<Guid, ACMSFetchConfigurationStatusChangedEventArgs>("OnFetchConfigurationStatusChanged", (s, c) => { this.FireFetchConfigurationStatusChanged(s, c); });
          eventProxy.On<Guid, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs>("OnFetchPersonalizedConfigurationStatusChanged", (s, c) => { this.FireFetchPersonalizedConfigurationStatusChanged(s, c); });
          eventProxy.On<Guid, IEnumerable<ACMSEvent>>("OnEventsOccured", (s, c) => { this.FireOnEventsOccured(s, c); });
          eventProxy.On<Guid, ACMSAlarm>("OnAlarmChanged", (s, c) => { this.FireOnAlarmChanged(s, c); });
          eventProxy.On<Guid, IEnumerable<ACMSState>>("OnStatesChanged", (s, c) => { this.FireOnStatesChanged(s, c); });

          // Start returns a Task that is not awaited. The connection is stored while it is still
          // connecting, and a later start failure only shows up as the Disconnected state.
          hubConn.Start();
          this.m_hubConnection = hubConn;
          this.m_evtProxy = eventProxy;
          // Reached only when setup did not throw; the finally block uses this flag to decide
          // whether the old connection can go.
          fRestartEventing = false;
        }
        catch (Exception e)
        {
          fRestartEventing = true;
          Logger.Error(e, "An unexpected error has occurred while creating the SignalR Hub connection.");
        }
        finally
        {
          // When setup failed, the old connection stays in m_hubConnection untouched; otherwise it
          // is stopped and disposed.
          if (!fRestartEventing && hubConnOldRef != null)
          {
            hubConnOldRef.Stop();
            hubConnOldRef.Dispose();
            hubConnOldRef = null;
          }
        }
      }
    }

    /// <summary>
    /// Not synchronized. Clearing the field makes SignalrIsDisconnected false, so polling does not
    /// restart a hub that was closed on purpose.
    /// </summary>
    void StopSignalR()
    {
      if (this.StartEventing && this.m_hubConnection != null)
      {
        this.m_hubConnection.Stop();
        this.m_hubConnection.Dispose();
        this.m_hubConnection = null;
      }
    }

    /// <summary>
    /// Registers or updates a system for polling and makes sure the polling loop runs. An empty
    /// property list or a null configuration leaves the stored ones unchanged.
    /// </summary>
    void AddToPollList(Guid gdPluginId, Guid gdSystemId, IEnumerable<ACMSProperty> props, ACMSConfiguration acConfig)
    {
      try
      {
        if (!this.m_dictServerPropertiesBySystemId.ContainsKey(gdSystemId))
        {
          // IsConnected starts true, so the first successful poll does not restart SignalR.
          // LastServerState starts null, so that poll always fires a state change.
          var prop = new ACMServerClientSystemProperties() { Id = gdSystemId, PluginIdentifier = gdPluginId, LastServerState = null, IsConnected = true };
          if ((props != null) && (props.Count() > 0))
            prop.SaveProperties(props);

          if (acConfig != null)
            prop.SaveConfiguration(acConfig);

          // AddOrUpdate also covers another thread inserting the same id after ContainsKey; the
          // entry built here replaces it.
          this.m_dictServerPropertiesBySystemId.AddOrUpdate(gdSystemId, prop, (g, p) => { return prop; });
        }
        else
        {
          // The indexer throws KeyNotFoundException if the system was removed in between; the
          // general catch below logs that and returns.
          var prop = this.m_dictServerPropertiesBySystemId[gdSystemId];
          if ((props != null) && (props.Count() > 0))
            prop.SaveProperties(props);

          if (acConfig != null)
            prop.SaveConfiguration(acConfig);
        }

        // Called on every registration; StartPolling ignores the call while the loop is running.
        this.StartPolling();
      }
      catch (AggregateException e)
      {
        // Each inner exception is logged with its index before the aggregate is rethrown; any
        // other exception is only logged.
        int idx = 0;
        foreach (var ex in e.InnerExceptions)
        {
          Logger.Error(ex, "{0}\r\nERROR: ACMServerClient AddToPollList Task Aggregate Exception #{1}", new String('-', 79), idx++);
        }

        throw;
      }
      catch (Exception e)
      {
        Logger.Error(e, "ACMServerClient: Error adding properties from the DB");
      }
    }

    /// <summary>
    /// Unregisters a system. The dictionary becoming empty stops the polling loop, and StopPolling
    /// blocks until that loop has ended.
    /// </summary>
    void DeleteFromPollList(Guid gdSystemId)
    {
      try
      {
        ACMServerClientSystemProperties p = null;
        if (this.m_dictServerPropertiesBySystemId.TryRemove(gdSystemId, out p))
        {
          if (this.m_dictServerPropertiesBySystemId.Count == 0)
            this.StopPolling();
        }
      }
      catch (AggregateException e)
      {
        // StopPolling's Wait throws AggregateException when the polling task ended canceled or
        // faulted. That happens, for example, when cancellation came before the task started,
        // since the token was also given to StartNew.
        int idx = 0;
        foreach (var ex in e.InnerExceptions)
        {
          Logger.Error(ex, "{0}\r\nERROR: ACMServerClient DeleteFromPollList Task Aggregate Exception #{1}", new String('-', 79), idx++);
        }

        throw;
      }
      catch (Exception e)
      {
        Logger.Error(e, "ACMServerClient: Error removing properties from the DB");
      }
    }

    private async Task PollAllSystemsConnectionState(CancellationToken ct)
    {
      // Iterate system properties dictionary list
      //
      var values = this.m_dictServerPropertiesBySystemId.Values;
      // ConcurrentDictionary.Values returns a snapshot. Systems added or removed during a pass are
      // seen on the next one, and a removed system may still be polled once.
      foreach (var propItem in values)
      {
        bool fReachable = true;
        bool fDoesntExist = false;
        ACMSState curState = null;
        // Read before the request, so the disconnect branch knows whether this system ever
        // reported a state.
        ACMSState lastState = propItem.GetLastServerState();

        // Cancel requested?
        if (ct.IsCancellationRequested)
          break;

        try
        {
          // One request per system per pass. An exception other than the two below ends the whole
          // pass and is logged by the polling loop.
          curState = await this.SystemGetConnectionState(propItem.Id)
                               .ConfigureAwait(false);
        }
        catch (ACMServerUnreachableException)
        {
          // Server unreachable; handled below as a disconnection if the system had reported
          // before.
          fReachable = false;
          Logger.Error("ACM Server {0} is unreachable", this.BaseUri.ToString());
        }
        catch (ACMServerSideException)
        {
          // The server answered with an error for this id, which is taken to mean it no longer has
          // the system.
          fDoesntExist = true;
          Logger.Error("ACM Server {0} invalid system id {1}", this.BaseUri.ToString(), propItem.Id);
        }

        // Disconnect?
        if (!fReachable && (lastState != null))
        {
          // Only systems with a saved state are marked disconnected. An unreachable system that
          // never reported falls into the else branch and nothing happens to it.
          propItem.IsConnected = false;

          // Fireoff connection state disconnect
          var plugin = this.GetPluginFromSystemSettings("PollAllSystemsConnectionState", propItem);
          if (plugin != null)
          {
            // Uses the string overload, which takes the instance id from the saved state and fires
            // only if the state actually changes.
            this.FireServerConnectionStateChanged(propItem, plugin.ServerDisconnectedStateId);
          }

          Logger.Error("ACM Server {0} disconnection detected", this.BaseUri.ToString());
        }
        else
        {
          // Recreate system?
          if (fDoesntExist)
          {
            // Replays the setup in the order the server needs: create, then stored properties,
            // then stored configuration, then connect. Each call after the first uses the Guid
            // returned by SystemCreate.
            try
            {
              Logger.Error("ACM Server {0} recreating system id {2} with plugin id:{1} connection properties:\r\n{3}",
                            this.BaseUri.ToString(),
                            propItem.PluginIdentifier,
                            propItem.Id,
                            propItem.GetProperties().ToPrint()
                          );

              var gdSystemId = await this.SystemCreate(propItem.PluginIdentifier, propItem.Id)
                                         .ConfigureAwait(false);
              await this.SystemPostSetProperties(gdSystemId, propItem.GetProperties())
                        .ConfigureAwait(false);
              await this.SystemInit(gdSystemId, propItem.GetConfiguration())
                        .ConfigureAwait(false);
              await this.SystemConnect(gdSystemId)
                        .ConfigureAwait(false);
            }
            catch (Exception e)
            {
              // A failed step is logged and leaves the system listed, so the next pass tries
              // again.
              Logger.Error(e, "ACM Server {0} error recreating system id {1}: ", this.BaseUri.ToString(), propItem.Id);
            }
          }
          else if (curState != null)
          {
            // Is this new connection?
            if (!propItem.IsConnected)
            {
              // Reachable again after a detected disconnect: the hub connection is rebuilt, since
              // its events stopped while the server was away.
              propItem.IsConnected = true;
              StartSignalR(this.BaseUri.ToString());
              Logger.Info("Web service disconnected. SignalR hub restarting at uri \"{0}\"...", this.BaseUri);
            }

            // Deduplicates against the saved state, so a steady connection fires nothing.
            FireServerConnectionStateChanged(propItem, curState);
          }
        }

        // If SignalR is disconnected, restart it
        //
        if (SignalrIsDisconnected)
        {
          // Checked after each system, so a dropped hub is rebuilt within the same pass. Once
          // rebuilt it no longer reports Disconnected while it connects.
          StartSignalR(this.BaseUri.ToString());
          Logger.Info("SignalR disconnected. Restarting hub at uri \"{0}\"...", this.BaseUri);
        }

        // Release memory
        curState = null;
      }
    }

    /// <summary>
    /// Fetches a new token with the stored credentials and installs it for every later request. Any
    /// failure, including an unreachable server, is rethrown as ACMServerUnauthorizedException for
    /// CallWebAPI's retry logic.
    /// </summary>
    private async Task RefreshExpiredAuthenticationToken()
    {
      try
      {
        var jsonData = await this.PostCredentialsGetAuthorizationToken(m_strUsername, m_strPassword)
                                 .ConfigureAwait(false);

        // JObject's indexer returns null for a missing key. If either value is absent, the old
        // token and expiry stay and no event is raised.
        var jstrToken = jsonData["access_token"];
        var jlngExpiresOn = jsonData["expires_in"];

        if ((jstrToken != null) && (jlngExpiresOn != null))
        {
          this.m_strAuthenticationToken = jstrToken.Value<string>();
          // expires_in is read as whole seconds: 3600 gives a one-hour TimeSpan and an expiry one
          // hour after UtcNow.
          var tsTimeout = TimeSpan.FromSeconds(jlngExpiresOn.Value<int>());
          this.m_dtTokenExpiresOn = DateTime.UtcNow + tsTimeout;
          Logger.Info("ACMServerClient: Authentication token renewed will expire on: {0}", m_dtTokenExpiresOn);
          this.FireAuthenticationTokenRenewed(this, new AuthenticationTokenRenewedEventArgs() { Token = this.m_strAuthenticationToken, ExpiresOn = tsTimeout });
        }
      }
      catch (Exception e)
      {
        throw new ACMServerUnauthorizedException("RefreshExpiredAuthenticationToken error", e);
      }
    }

    //-------------------------------------------------------------------------
    // SignalR events channel
    //
    #region Event firing

    private void FireOnEventsOccured(Guid sysId, IEnumerable<ACMSEvent> events)
    {
      // Null-checked so that a client with no subscribers fires nothing; the system Guid is boxed
      // as the sender.
      if (OnEventsOccured != null)
        OnEventsOccured(sysId, new ACMSEventsOccurredEventArgs(events));
    }

    private void FireOnAlarmChanged(Guid sysId, ACMSAlarm alarm)
    {
      if (OnAlarmChanged != null)
        OnAlarmChanged(sysId, new ACMSAlarmChangedEventArgs(alarm));
    }

    private void FireOnSystemConnectionStateChanged(Guid sysId, bool fConnected)
    {
      if (OnSystemConnectionStateChanged != null)
        OnSystemConnectionStateChanged(sysId, new ACMSSystemConnectionStateChangedEventArgs(fConnected));
    }

    private void FireOnStatesChanged(Guid sysId, IEnumerable<ACMSState> states)
    {
      if (OnStatesChanged != null)
        OnStatesChanged(sysId, new ACMSStatesChangedEventArgs(states));
    }

    private void FireCredentialHoldersChanged(Guid sysId, IEnumerable<ACMSCredentialHolder> credHolders)
    {
      // Adds the server address and system id to the arguments, so one handler can serve several
      // clients.
      if (OnCredentialHoldersChanged != null)
        OnCredentialHoldersChanged(sysId, new ACMSCredentialHoldersChangedEventArgs() { ACMServerBaseUri = this.BaseUri, ACMServerSystemId = sysId, CredentialHolders = credHolders });
    }

    private void FireCredentialHoldersInvalidated(Guid sysId, IEnumerable<string> credHolderIds)
    {
      if (OnCredentialHoldersInvalidated != null)
        OnCredentialHoldersInvalidated(sysId, new ACMSCredentialHoldersInvalidatedEventArgs() { ACMServerBaseUri = this.BaseUri, ACMServerSystemId = sysId, CredentialHolderIds = credHolderIds });
    }

    private void FireFetchConfigurationStatusChanged(Guid sysId, ACMSFetchConfigurationStatusChangedEventArgs evtArgs)
    {
      // The server's own args object is forwarded unchanged, with only the sender added.
      if (OnFetchConfigurationStatusChanged != null)
        OnFetchConfigurationStatusChanged(sysId, evtArgs);
    }

    private void FireFetchPersonalizedConfigurationStatusChanged(Guid sysId, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs evtArgs)
    {
      if (OnFetchPersonalizedConfigurationStatusChanged != null)
        OnFetchPersonalizedConfigurationStatusChanged(sysId, evtArgs);
    }

    /// <summary>
    /// The only helper that passes a sender through; RefreshExpiredAuthenticationToken gives this
    /// client.
    /// </summary>
    private void FireAuthenticationTokenRenewed(object sender, AuthenticationTokenRenewedEventArgs evtArgs)
    {
      if (this.OnAuthenticationTokenRenewed != null)
        this.OnAuthenticationTokenRenewed(sender, evtArgs);
    }
    #endregion

    #region HTTP Trace (Debug)

    /// <summary>
    /// Writes a full request dump (verb, URL, default headers, body) only when trace logging is on;
    /// otherwise just the relative URI at debug level. Failures while building the dump are logged
    /// and never stop the request.
    /// </summary>
    private void LogRequest(HttpClient client, RestVerb verb, string requestUri, object requestContent = null)
    {
      try
      {
        if (Logger.IsTraceEnabled)
        {
          var requestTraceBuilder = new StringBuilder();
          // BaseAddress and requestUri are joined as plain text, which matches the sent URL only
          // when BaseAddress ends with '/'.
          requestTraceBuilder.AppendLine($"Http request : {verb} - {client.BaseAddress}{requestUri}");

          foreach (var header in client.DefaultRequestHeaders)
          {
            requestTraceBuilder.AppendLine("  " + header.Key + " : " + string.Join(", ", header.Value));
          }

          if (requestContent != null)
          {
            var jsonSerializerSettings = new Newtonsoft.Json.JsonSerializerSettings { Formatting = Newtonsoft.Json.Formatting.Indented };
            // The body is serialized only for the trace. The request itself is serialized
            // separately by PostAsJsonAsync or PutAsJsonAsync.
            var payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(requestContent, jsonSerializerSettings);
            // Hide password
            payloadJson = System.Text.RegularExpressions.Regex.Replace(payloadJson, @"[\r\n ]*{[^{}]*?[P|p]assword[^{}]*},", "");
            // This and the previous replacement delete whole JSON objects that mention a password
            // and are followed by a comma, such as one credential element in an array of
            // properties.
            payloadJson = System.Text.RegularExpressions.Regex.Replace(payloadJson, @"{[^{}]*?[P|p]assword((.|\n)*?)},", "");
            // Masks any remaining string value whose key ends in "password" or "Password", such as
            // a top-level field or a last array element: "Password": "abc" becomes "Password":
            // "*****".
            payloadJson = System.Text.RegularExpressions.Regex.Replace(payloadJson, PASSWORD_VALUE_PATTERN, "$1\"*****\"");
            requestTraceBuilder.AppendLine("----------");
            requestTraceBuilder.AppendLine("Request Content :");
            requestTraceBuilder.AppendLine(payloadJson);
            requestTraceBuilder.AppendLine("----------");
          }

          Logger.Trace(requestTraceBuilder.ToString());
        }
        else
        {
          // Without trace logging only the relative URI is written, so no body or header reaches
          // the log.
          Logger.Debug("Http request : \"" + requestUri + "\"");
        }
      }
      catch (Exception ex)
      {
        Logger.ErrorException("An error occurred while creating HTTP trace", ex);
      }
    }

    /// <summary>
    /// Without trace logging, writes a status line: as a warning on failure and at debug level when
    /// that is enabled. With trace logging, writes the status, the client's default headers, the
    /// request body (password values masked when it is JSON) and the response body. Any error while
    /// building this is logged and swallowed.
    /// </summary>
    private async Task LogResponseAsync(HttpClient client, RestVerb verb, HttpResponseMessage response)
    {
      try
      {
        if (!Logger.IsTraceEnabled)
        {
          // Built once as a delegate and shared by the warning and debug calls below.
          Func<string> strMsg = () => string.Format("Http response : {0} - \"{1}\" returned status {2} {3}", verb, response.RequestMessage.RequestUri, (int)response.StatusCode, response.StatusCode);
          if (!response.IsSuccessStatusCode)
          {
            Logger.Warn(strMsg);
          }

          if (Logger.IsDebugEnabled)
          {
            Logger.Debug(strMsg);
          }
        }
        else
        {
          var responseTraceBuilder = new StringBuilder();
          responseTraceBuilder.AppendLine($"Http response : {verb} - \"{response.RequestMessage.RequestUri}\" returned status {(int)response.StatusCode} {response.StatusCode}");
          responseTraceBuilder.AppendLine("");

          foreach (var header in client.DefaultRequestHeaders)
          {
            responseTraceBuilder.AppendLine(header.Key + " : " + string.Join(", ", header.Value));
          }

          // The request body is re-read from the sent message. JSON bodies are parsed and
          // re-indented so that PASSWORD_VALUE_PATTERN can mask them.
          if (response.RequestMessage?.Content != null)
          {
            responseTraceBuilder.AppendLine("----------");
            if (string.Equals(response.RequestMessage.Content?.Headers?.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
            {
              // The request JSON is round-tripped to indented form so that each key and value pair
              // matches the masking pattern consistently.
              var content = JsonConvert.DeserializeObject(await response.RequestMessage.Content.ReadAsStringAsync());
              // Hide password
              var requestJson = System.Text.RegularExpressions.Regex.Replace(JsonConvert.SerializeObject(content, Newtonsoft.Json.Formatting.Indented), PASSWORD_VALUE_PATTERN, "$1\"*****\"");
              responseTraceBuilder.AppendLine("Request Content : " + requestJson);
            }
            else
            {
              responseTraceBuilder.AppendLine("Request Content : " + await response.RequestMessage.Content.ReadAsStringAsync());
            }
            responseTraceBuilder.AppendLine("----------");
          }
          responseTraceBuilder.AppendLine("----------");
          // Response bodies are pretty-printed when JSON and written raw otherwise. Response
          // bodies are not masked.
          if (string.Equals(response.Content?.Headers?.ContentType?.MediaType, "application/json", StringComparison.OrdinalIgnoreCase))
          {
            var content = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
            responseTraceBuilder.AppendLine("Response Content : " + JsonConvert.SerializeObject(content, Newtonsoft.Json.Formatting.Indented));
          }
          else
          {
            responseTraceBuilder.AppendLine("Response Content : " + await response.Content.ReadAsStringAsync());
          }
          responseTraceBuilder.AppendLine("----------");

          // A failed response is written at warning level, so it is still visible when the logger
          // keeps warnings but drops traces.
          if (response.IsSuccessStatusCode)
            Logger.Trace(responseTraceBuilder.ToString());
          else
            Logger.Warn(responseTraceBuilder.ToString());
        }
      }
      catch (Exception ex)
      {
        ex.LogUnexpectedException(Logger, "An error occurred while creating HTTP trace");
      }
    }

    #endregion
  }
}
