/*
 * Represents one CCure 9000 connection inside the ACM server. It owns the shared CCure web client,
 * the connection properties and a fast-access copy of the configuration, and it creates the six
 * managers, passing itself to each. Connect builds the long-lived client, routes its journal and
 * message notifications into EventManager, logs in, starts listening and then starts state
 * polling; Disconnect undoes these steps in reverse. Setting CurrentConfiguration, directly,
 * through Init or through ConfigurationManager.ApplyConfiguration, refreshes the fast-access copy
 * and starts polling. Acknowledgements made in ACM are pushed back to CCure from AlarmChanged, and
 * credential checks use short-lived clients disposed after one login.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CCure9kAcmServerPlugin.Identifiers;
using VideoOS.ACMServer.Plugin.Configuration;
using VideoOS.CCure9k.Client;
using CCure9kAcmServerPlugin.Managers;
using VideoOS.CCure9k.Client.Model;
using ConfigurationManager = CCure9kAcmServerPlugin.Managers.ConfigurationManager;

namespace CCure9kAcmServerPlugin
{
    public class AcSystem : ACMSSystem, IDisposable
    {
        /// <summary>
        /// Client ID passed only to the long-lived client built in Connect; the short-lived clients
        /// used for credential checks pass null instead.
        /// </summary>
        private const string CALBEVIA_VWS_CLIENT_ID = "VWS-CLIENT-ID-PLACEHOLDER";

        /// <summary>
        /// Get the service web client
        /// </summary>
        internal CCureWebClient CCureWebClient { get; private set; }

        /// <summary>
        /// This plugin supports one CCure server. An operationable is anything that
        /// can have permissions applied to it. For example, the system
        /// an event or a unit. The operationable ID 
        /// is valid only for the machine it is used on.
        /// </summary>
        internal string ServerOperationableId => Properties.Address;

        // The server name is used in the Server Configuration tree.
        internal string ServerName => Properties.Address;

        /// <summary>
        /// This identifies your ACM server type. There is a 1:1 mapping between connection profiles in ACM and the server
        /// plugin profiles in ACMSystem
        /// </summary>
        public override Guid Id { get; set; }
        
        /// <summary>
        /// The configuration that the system will use. Update your services/cache here
        /// System will call this method and update it as needed. Child managers will use this property to
        /// gain access to the configuration and it's related methods.
        /// </summary>
        private ACMSConfiguration _currentConfiguration;
        /// <summary>
        /// The setter's order matters: ConfigurationFastAccess is refreshed before the field is
        /// replaced, and polling is started afterwards so the poller reads the new units.
        /// StartStatePollingTask does nothing while a polling task is already running, so repeated
        /// assignments do not start extra loops.
        /// </summary>
        public override ACMSConfiguration CurrentConfiguration
        {
            get => _currentConfiguration;
            set
            {
                ConfigurationFastAccess.SetConfiguration(value);

                _currentConfiguration = value;

                (StateManager as StateManager)?.StartStatePollingTask();
            }
        }

        /// <summary>
        /// The configuration fast access.
        /// Written by the ConfigurationManager. Read by each of the other managers.
        /// </summary>
        internal ConfigurationFastAccess ConfigurationFastAccess { get; } = new ConfigurationFastAccess();

        /// <summary>
        /// Filled by SetProperties; supplies the address, port, HTTPS flag, credentials, polling
        /// interval and diagnostics flag read throughout the plugin.
        /// </summary>
        internal SystemProperties Properties { get; } = new SystemProperties();

        /// <summary>
        /// Managers are created in this order. The StateManager constructor also opens its state
        /// cache database synchronously, so construction blocks until that completes.
        /// </summary>
        public AcSystem(Guid id)
        {
            Id = id;
            CredentialHolderManager = new CredentialHolderManager(this);
            EventManager = new EventManager(this);
            ConnectionManager = new ConnectionManager(this);
            ConfigurationManager = new ConfigurationManager(this);
            StateManager = new StateManager(this);
            CommandManager = new CommandManager(this);
        }

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(AcSystem));

        internal static string ServerTypeId = "CCure9000Server";

        /// <summary>
        /// Both categories are monitor-only and are returned together by GetAllCategories.
        /// </summary>
        internal static ACMSCategoryInfo CategoryCCureEventActivated = new ACMSCategoryInfo("CCureEventActivated", "CCure Event Activated", ACMSCategoryInfo.ACMSTypes.MonitorOnly);
        internal static ACMSCategoryInfo CategoryCCureJournalEvent = new ACMSCategoryInfo("CCureJournalEvent", "CCure Journal event", ACMSCategoryInfo.ACMSTypes.MonitorOnly);


        // Custom server event types. Added here so they can be seen from the EventManager it is used in both the 
        // createAcsEvent and queryState functions.
        internal static ACMSEventType EventTypeServerConnected = new ACMSEventType(
            "EventCCureServerConnected",
            "CCure Server Online",
            Constants.Icons.Event,
            new List<ACMSProperty>(),
            new List<string>());

        /// <summary>
        /// Carries the built-in Error category, unlike the connected type, which has none.
        /// </summary>
        internal static ACMSEventType EventTypeServerDisconnected = new ACMSEventType(
            "EventCCureServerDisconnected",
            "CCure Server Offline",
            Constants.Icons.Event, 
            new List<ACMSProperty>(),
            new List<string>() {ACMSBuiltInEventTypeCategories.Error});

        /// <summary>
        /// Door held and door forced are raised by EventManager when an ObjectChangedState journal
        /// entry carries a DoorHeld or DoorForced state code; both are tagged as alarms.
        /// </summary>
        internal static ACMSEventType EventTypeDoorHeld = new ACMSEventType("EventCCureDoorHeld", "CCure Door Held",
            Constants.Icons.Event, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInEventTypeCategories.Alarm });
        internal static ACMSEventType EventTypeDoorForced = new ACMSEventType("EventCCureDoorForced", "CCure Door Forced",
            Constants.Icons.Event, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInEventTypeCategories.Alarm });

        // Add all categories.
        internal static List<ACMSCategoryInfo> GetAllCategories()
        {
            // A new list is built on each call, so callers may change it without affecting the
            // static categories.
            var all = new List<ACMSCategoryInfo>
            {
                CategoryCCureEventActivated,
                CategoryCCureJournalEvent
            };

            return all;
        }

        /// <summary>
        /// Init only stores the configuration. The setter refreshes the fast-access copy and starts
        /// state polling, which can run before Connect and skips units while no client exists.
        /// </summary>
        public override void Init(ACMSConfiguration acConfiguration)
        {
            Logger.Debug("AcSystem.Init() - config:{0}", acConfiguration != null ? acConfiguration.ToString() : "null");

            CurrentConfiguration = acConfiguration;
        }

        /// <summary>
        /// Disconnect runs before Closing is raised, so handlers see the system already without a
        /// client.
        /// </summary>
        public override void Close(bool fFireCloseEvent = true)
        {
            Logger.Debug("AcSystem.Close() - fFireCloseEvent:{0}", fFireCloseEvent);
            Disconnect();
            if (fFireCloseEvent)
            {
                FireClosingEvent();
            }
        }

        /// <summary>
        /// No external commands are exposed.
        /// </summary>
        public override IEnumerable<ACMSExternalCommand> ExternalCommands => Enumerable.Empty<ACMSExternalCommand>();

        public override bool PersonalizedLoginSupported { get { return true; } }
        /// <summary>
        /// Opens a temporary client against the saved address, port and HTTPS setting, using the
        /// given user's credentials. A successful login returns true; any exception, including a
        /// network error, is logged as a warning and returns false. The client is disposed either
        /// way, and the shared connection is not touched.
        /// </summary>
        public override bool ValidateUserCredentials(string userName, string password)
        {
            try
            {
                using (var webClient = new CCureWebClient(Properties.Address, userName, password, Properties.Port, Properties.UseHttps, null, Array.Empty<string>()))
                {
                    // Blocks the calling thread until the login finishes.
                    webClient.LoginAsync().GetAwaiter().GetResult();
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.WarnException("Failed to validate user credentials for user: " + userName, e);
                return false;
            }
        }

        public override void SetProperties(IEnumerable<ACMSProperty> properties)
        {
            Logger.Trace("AcSystem.SetProperties()");

            // Nothing reconnects here, so new connection values reach the web client only on the
            // next Connect.
            Properties.SetProperties(properties);
        }

        /// <summary>
        /// Acts only on alarms that change to Acknowledged. The ACM event type ID is parsed back
        /// into a CCure XFEvent, and an AckEvent action naming that XFEvent is sent to CCure. The
        /// opposite direction, where CCure acknowledgements become ACM alarm changes, is in
        /// EventManager.CCureWebClient_OnNotifyJournal.
        /// </summary>
        public override void AlarmChanged(ACMSAlarmChangedEventArgs e)
        {
            Logger.Debug("AcSystem.AlarmChanged() - ExternalEventTypeId: '"
                         + e?.Alarm?.ExternalEventTypeId
                         + "', ExternalSourceId: '"
                         + e?.Alarm?.ExternalSourceId
                         + "', ExternalEventId: '"
                         + e?.Alarm?.ExternalEventId
                         + "'");

            // Read once into a local, so the background task below uses the instance seen here
            // even if Disconnect clears the property meanwhile.
            var service = CCureWebClient;

            if (service != null)
            {
                if (e.Alarm.StateId == ACMSAlarmState.Acknowledged)
                {

                    EventTypeIdentifier eventTypeIdentifier = EventTypeIdentifier.FromACMSId(e.Alarm?.ExternalEventTypeId);
                    
                    // Journal event types are not acknowledged in CCure. Both an unparseable ID
                    // and a journal type fall to the else branch and its debug message.
                    if (eventTypeIdentifier != null && !eventTypeIdentifier.IsJournalEvent)
                    {
                        // The action targets one XFEvent: TargetType names the CCure class and
                        // TargetID carries the XFEvent object ID from the parsed identifier,
                        // paired by position in the two lists.
                        var eventBody = new CCureActionBody();
                        eventBody.SourceName = CCureWebClient.ClientName;
                        eventBody.PropertyNames = new List<string>{"TargetType", "TargetID" };
                        eventBody.PropertyValues = new List<string>{"SoftwareHouse.CrossFire.Common.Objects.XFEvent", eventTypeIdentifier.CCureXFEventObjectID.ToString()};

                        // Fire-and-forget, so ACM's call returns without waiting on the web
                        // request; a failure is only logged and is not reported to the caller.
                        Task.Run(async () =>
                        {
                            try
                            {
                                await service.ExecuteActionAsync("SoftwareHouse.CrossFire.Common.Actions.AckEvent",
                                    eventBody);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "AcSystem.AlarmChanged() - The CCure event could not be acknowledged.");
                            }
                        });
                    }
                    else
                    {
                        Logger.Debug("AcSystem.AlarmChanged() - ExternalEventTypeId could not be parsed: '" + e?.Alarm?.ExternalEventTypeId + "'");
                    }
                }
            }
            else
            {
                Logger.Error("AcSystem.AlarmChanged() - service is not connected.");
            }
        }


        /// <summary>
        /// Builds the shared client only when none exists; a second call just logs and restarts
        /// polling. The version lookup and the first login may fail without stopping the connect,
        /// but a failure in the client constructor or in starting to listen disconnects and
        /// rethrows.
        /// </summary>
        public override void Connect()
        {
            Logger.Trace("AcSystem.Connect()");

            if (Properties == null)
            {
                throw new ArgumentNullException(nameof(Properties));
            }
            var webClient = CCureWebClient;
            if (webClient == null)
            {
                Dictionary<string, string> versions = null;
                try
                {
                    // Only the Personnel class is passed in classMatches; EventManager's message
                    // handler also acts only on Personnel objects.
                    var classMatches = new[] { "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel" };
                    webClient = new CCureWebClient(Properties.Address, Properties.Username, Properties.Password, Properties.Port, Properties.UseHttps, CALBEVIA_VWS_CLIENT_ID, classMatches);
                    // Stored before the handlers are attached and before any call that can throw,
                    // so the Disconnect in the catch block can detach the handlers and dispose
                    // this client.
                    CCureWebClient = webClient;
                    // Both handlers live on the EventManager created in the constructor;
                    // Disconnect detaches the same two methods.
                    webClient.OnNotifyJournal += (this.EventManager as EventManager).CCureWebClient_OnNotifyJournal;

                    webClient.OnNotifyMessages += (this.EventManager as EventManager).CCureWebClient_OnNotifyMessages;

                    try
                    {
                        // Versions are used only in the info log below; a failure leaves versions
                        // null and the log omits them.
                        versions = webClient.GetVersionsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Failed to retrieve CCure version.");
                    }

                    try
                    {
                        // A failed first login is logged as a warning and connecting continues.
                        CCureWebClient.LoginAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        Logger.Warn(e,
                            "Failed first attempt to authenticate user with CCure. The system will continue to attempt authentication.");
                    }
                    // Unlike the two calls above, a failure here is not caught locally and ends in
                    // the catch below.
                    webClient.StartListeningForEventsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to connect to CCure and initialize the CacheManager.", e);
                    // Detaches the handlers, disposes the half-built client and clears the
                    // property, so a later Connect starts from scratch.
                    Disconnect();
                    throw;
                }

                if (Logger.IsInfoEnabled)
                {
                    string str = null;
                    // Example: versions {A = 1, B = 2} are logged as "A = 1, B = 2" after the
                    // address.
                    if (versions != null)
                        str = string.Join(", ", versions.Select(v => v.Key + " = " + v.Value));
                    Logger.Info("AcSystem.Connect() - Connected to " + Properties.Address + ". " + str);
                }
            }
            else
            {
                Logger.Info("AcSystem.Connect() - Already connected.");
            }

            (StateManager as StateManager)?.StartStatePollingTask();
        }

        /// <summary>
        /// Stops polling before the client goes away. This can be called repeatedly, because each
        /// step tolerates a missing client.
        /// </summary>
        public override void Disconnect()
        {
            Logger.Trace("AcSystem.Disconnect()");

            (StateManager as StateManager)?.StopStatePollingTask();

            // Handlers are detached before disposal, so the client holds no reference to
            // EventManager afterwards.
            if (CCureWebClient != null)
            {
                CCureWebClient.OnNotifyJournal -= (this.EventManager as EventManager).CCureWebClient_OnNotifyJournal;
                CCureWebClient.OnNotifyMessages -= (this.EventManager as EventManager).CCureWebClient_OnNotifyMessages;
            }
            CCureWebClient?.Dispose();
            // Cleared so IsConnected reports false and the next Connect builds a new client.
            CCureWebClient = null;

            Logger.Info("AcSystem.Disconnect() - Disconnected.");
        }

        /// <summary>
        /// Used by ConnectionProfileValidation. It parses the raw properties into a throwaway
        /// SystemProperties and logs in once with a temporary client. Any login failure returns
        /// false, with the flattened exception message in errorMsg; on success errorMsg stays null.
        /// Exceptions from building the client itself are not caught here.
        /// </summary>
        internal static bool IsValidCredentials(IEnumerable<ACMSProperty> properties, out string errorMsg)
        {
            errorMsg = null;
            var systemProperties = new SystemProperties();
            systemProperties.SetProperties(properties);

            using (var webClient = new CCureWebClient(systemProperties.Address, systemProperties.Username, systemProperties.Password, systemProperties.Port, systemProperties.UseHttps, null, Array.Empty<string>()))
            {
                try
                {
                    webClient.LoginAsync().GetAwaiter().GetResult();
                }
                catch (Exception e)
                {

                    errorMsg = e.FlattenMessage();
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Include to get around ACMServer base class defaulting to false.
        /// </summary>
        public bool IsConnected => CCureWebClient != null && CCureWebClient.IsConnected;

        // Override-able properties with defaults. They default to false so it is important to include these overrides if you support them.
        // CredentialHolderImageOverrideEnabled needs to be overridden to false because ACM doesn't expect the
        // GetCredentialHolderImage function will False if it throws an exception.
        public override bool CredentialHolderImageOverrideEnabled => false;
        /// <summary>
        /// Search is served by CredentialHolderManager.SearchCredentialHolders.
        /// </summary>
        public override bool CredentialHolderSearchSupported => true;

        /// <summary>
        /// Dispose disconnects but does not raise Closing; Close is the path that raises it.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Fires the closing event when closing has completed.
        protected void FireClosingEvent()
        {
            // Raised from Close, after Disconnect, when its flag is true.
            Closing?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Closing is fired when ACM starts to close the system.
        /// </summary>
        public override event EventHandler<EventArgs> Closing;

        /// <summary>
        /// Only the disposing path does any work; Dispose() is its caller here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Get the parent unit type for the given unit ID, if available.
        /// </summary>
        /// <param name="unit"></param>
        /// <returns></returns>
        internal string GetParentType(UnitIdentifier unit)
        {
            // Finds the configured unit type for the unit's CCure class and returns that type's
            // ParentType property, with the key compared case-insensitively. Returns null when the
            // type is not in the configuration or has no such property; StateManager then falls
            // back to the unit's own class.
            var unitTypeId = UnitTypeIdentifier.ToACMSId(unit.CCureObjectType);
            var currentUnitType = ConfigurationFastAccess.GetUnitType(unitTypeId);

            var parentType = currentUnitType?.Properties?.Where(p => string.Equals(p.Key, "ParentType", StringComparison.OrdinalIgnoreCase))?.Select(p => p.Value)?.FirstOrDefault();
            return parentType;
        }
    }
}
