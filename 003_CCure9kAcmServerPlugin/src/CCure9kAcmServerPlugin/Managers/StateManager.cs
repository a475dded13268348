using CCure9kAcmServerPlugin.Identifiers;
using CCure9kAcmServerPlugin.States;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Calbevia.ACMServer.Plugins;
using VideoOS.ACMServer.Plugin.Configuration;
using VideoOS.ACMServer.Plugin.States;
using VideoOS.CCure9k.Client;
using VideoOS.CCure9k.Client.Model;
using Calbevia.DotNet.Logging;
using Environment = System.Environment;

namespace CCure9kAcmServerPlugin.Managers
{
    /// <summary>
    /// Keeps unit states in a SQLite state cache, fills it by periodic polling of CCure and patches
    /// it from journal events.
    /// </summary>
    public class StateManager : IACMSStateManager
    {
        private AcSystem _system;
        private CancellationTokenSource _pollingTaskCancelSource;
        private OpenCloseAnimationManager _openCloseAnimationManager;
        /// <summary>
        /// The cache is initialized in the constructor, before any polling or query can use it.
        /// </summary>
        private StateCache _stateCache = new StateCache(Logger);
        private object _pollingTaskLock = new object();
        private StateEventMapping _stateEventMapping = new StateEventMapping();

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(StateManager));

        public StateManager(AcSystem system)
        {
            _system = system;
            // Used only to animate a simulated door open after CardAdmitted.
            _openCloseAnimationManager = new OpenCloseAnimationManager(system);

            // initialize the state cache database
            string dbPath = Path.Combine(Plugin.AppLocalPath, system.Id.ToString().ToUpper(), "StateCache.sqlite");
            // The database lives under the uppercased system Id, so each system has its own file.
            // The constructor blocks until it is ready.
            _stateCache.InitializeAsync( dbPath).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Built from the web client's connection flag only; nothing is cached.
        /// </summary>
        public ACMSState GetServerConnectionState()
        {
            string iconKey = _system.IsConnected ? ACMSBuiltInIconKeys.ServerConnected : ACMSBuiltInIconKeys.ServerDisconnected;
            string stateId = _system.IsConnected ? StateTypeIdentifier.StateTypeServerConnectedId : StateTypeIdentifier.StateTypeServerDisconnectedId;
            return new ACMSState(_system.ServerOperationableId, new[] { stateId }, iconKey, Enumerable.Empty<ACMSProperty>());
        }

        /// <summary>
        /// Only cancels. The polling task's continuation disposes the token source once
        /// PollStatesAsync ends.
        /// </summary>
        public void StopStatePollingTask()
        {
            lock (_pollingTaskLock)
            {
                _pollingTaskCancelSource?.Cancel();
                _pollingTaskCancelSource = null;
            }
        }

        /// <summary>
        /// At most one poller runs. Calls from the configuration setter and from Connect while one
        /// is running do nothing.
        /// </summary>
        public void StartStatePollingTask()
        {
            lock (_pollingTaskLock)
            {
                if (_pollingTaskCancelSource == null)
                {
                    CancellationTokenSource ctSource = new CancellationTokenSource();
                    var ct = ctSource.Token;
                    _pollingTaskCancelSource = ctSource;
                    Task.Factory.StartNew(() =>
                    {
                        // The token source is captured locally, so a Stop followed by a Start does
                        // not make this continuation dispose the new source.
                        return PollStatesAsync(ct).ContinueWith(t => ctSource.Dispose());
                    }, ct);
                }
            }
        }

        /// <summary>
        /// Return the ACMSState objects with the IDs provided.
        /// </summary>
        public async Task<IEnumerable<ACMSState>> GetStatesAsync(IEnumerable<string> operationableInstanceIds)
        {
            // A null list gives null, not an empty result.
            if (operationableInstanceIds == null)
            {
                return null;
            }

            var result = new List<ACMSState>();
            foreach (string acmsId in operationableInstanceIds)
            {
                // The server ID is compared case-sensitively.
                if (string.Equals(acmsId, _system.ServerOperationableId, StringComparison.Ordinal))
                {
                    ACMSState serverState = GetServerConnectionState();
                    result.Add(serverState);
                }
                else
                {
                    var unitId = UnitIdentifier.FromACMSId(acmsId);
                    if (unitId != null)
                    {
                        // Child units take the state icons of their parent type when one is
                        // configured.
                        var objectType = _system.GetParentType(unitId) ?? unitId.CCureObjectType;
                        var unitTypeAcmsId = UnitTypeIdentifier.ToACMSId(objectType);
                        // Read from the cache only; CCure is not queried here.
                        var stateTypeIds = await _stateCache.GetStateIdsAsync(acmsId);
                        var iconKey = StateIconKeyProvider.GetIconKey(unitTypeAcmsId, stateTypeIds);
                        ACMSState unitState = new(acmsId, stateTypeIds?.OrderBy(s => s), iconKey, null);
                        result.Add(unitState);
                    }
                    else
                    {
                        // Invalid IDs are skipped, so the result can be shorter than the input.
                        Logger.Warn($"GetStatesAsync: State for the following unit ID will not be returned because it is invalid: {acmsId}");
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Poll the states of all units of this server connections sequentially.
        /// </summary>
        private async Task PollStatesAsync(CancellationToken ct)
        {
            Logger.Info($"Device State Polling: Task was started - Waiting a few seconds for the system to be ready...");
            // This startup delay does not take the token. A poller stopped during it still waits
            // out the 45 seconds before it ends.
            await Task.Delay(TimeSpan.FromSeconds(45)); // give some time for the system to startup and not throttle the State Poller

            Logger.Info($"Device State Polling: Task is now running!");
            // 10 seconds is used until a pass reads the configured interval.
            uint pollingIntervalSeconds = 10;

            do
            {
                try
                {
                    Logger.Trace($"PollStatesAsync - Waiting for {pollingIntervalSeconds} seconds...");

                    // Allow server to fully initialize before starting polling loop
                    await Task.Delay(TimeSpan.FromSeconds(pollingIntervalSeconds), ct);
                    Logger.Trace("PollStatesAsync - Begin of polling loop.");
                    // Checked after the wait, so a cancellation during the wait ends the pass
                    // before any unit is polled.
                    ct.ThrowIfCancellationRequested();

                    // allUnits is cached by the Information Model
                    List<ACMSUnit> allUnits = _system.CurrentConfiguration?.Units?.ToList();

                    // With no configuration or no units the pass is skipped, but the loop keeps
                    // waiting and retrying.
                    if (allUnits != null && allUnits.Count > 0 && !ct.IsCancellationRequested)
                    {
                        await PerfLog.ExecuteAsync($"Polling states for all units. Number of units: {allUnits.Count()}", Logger, async () =>
                        {
                            var alreadyProcessed = new HashSet<string>();

                            // Step #1: Retreive the latest configured frequency for state polling
                            Logger.Trace("PollStatesAsync - Step #1: Retreive the latest configured frequency for state polling");
                            // The new interval applies from the next wait. Example: configured 30
                            // gives a first wait of 10 seconds and 30 after that.
                            pollingIntervalSeconds = _system.Properties?.StatePollingIntervalSeconds ?? pollingIntervalSeconds;

                            // Step #2: Poll states from CCure
                            Logger.Trace("PollStatesAsync - Step #2: Poll states from CCure");
                            // Traversal starts from units without a parent. alreadyProcessed is
                            // shared across all roots, so a unit reached from two roots is polled
                            // once per pass.
                            var allTopLevelCCureObjects = allUnits.Where(u => u.ParentUnitId == null);
                            foreach (ACMSUnit unit in allTopLevelCCureObjects)
                            {
                                // One timestamp per top-level subtree.
                                var updateTimestamp = DateTime.UtcNow;
                                await UpdateStateChildrenAsync(unit.Id, updateTimestamp, null, alreadyProcessed);
                            }

                            // Step #3: Groom old units from state cache (if needed).
                            Logger.Trace("PollStatesAsync - Step #3: Groom old units from state cache (if needed).");
                            // The cache gets a cutoff of now minus 10 days.
                            var ageOfUnitsToDelete = DateTime.UtcNow.AddDays(-10);
                            await _stateCache.DeleteOldUnits(ageOfUnitsToDelete);
                        });
                    }

                    Logger.Trace("PollStatesAsync - End of polling loop.");
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception e)
                {
                    // Any other failure is logged and the loop carries on after the next wait.
                    Logger.Warn(e, "StatePollingTask failure");
                }
            }
            while (!ct.IsCancellationRequested);  // Loop runs until cancelled.

            Logger.Info($"Device State Polling: Task stopped.");
        }

        /// <summary>
        /// Fetch the state of a CCure object and all its children.
        /// Topological order will be followed in order to accumlate inherited states.
        /// e.g. if a Door is onlocked, then all readers will inherit the anti-passback state
        /// </summary>
        /// <param name="inheritedStateIds">a list of inherited states that will be passed along. For example if a Door is onlocked, it might pass on the onlocked state to its children</param>
        /// <param name="alreadyProcessed">list of IDs that are already processed in the chain: used as a safety mechanism to prevent the configuration to be looped like Root -> Unit -> Root -> Unit...
        /// In this case it would cause a stackoverflow because of infinite recursion.</param>
        private async Task UpdateStateChildrenAsync(string acmsId, DateTime updateTimestamp, IEnumerable<string> inheritedStateIds = null, HashSet<string> alreadyProcessed = null)
        {
            // check for wrapping scenario - e.g. if we already calculated the state of this unit and we're trying to recalculate for the second time it might indicate a cycling in our graph object's structure
            if (alreadyProcessed == null)
            {
                // Only the first call of a traversal creates the set. Recursive calls pass it
                // down.
                alreadyProcessed = new HashSet<string>();
            }
            // Add returns false for an ID already seen, which ends cycles such as A to B to A.
            if (!alreadyProcessed.Add(acmsId))
            {
                return;
            }

            // [1] update the state of this unit
            inheritedStateIds ??= Enumerable.Empty<string>();
            var unitState = await UpdateStateForUnitAsync(acmsId, inheritedStateIds, updateTimestamp);

            // [2] get all children ids: either the call fails (in which case nothing is to be done) or returns a list that might be empty (in which case nothing is to be done as well)
            // but the list might also be imrpoperly null (i.e. should not happen)
            if (unitState?.StateTypeIds != null)
            {
                // The inherited set grows down the tree. Example: a parent receiving {X} with
                // states {Y} passes {X, Y} to its children.
                inheritedStateIds = inheritedStateIds.Concat(unitState.StateTypeIds).Distinct();
            }
            var childrenAcmsIds = _system.ConfigurationFastAccess?.GetChildren(acmsId)?.ToArray();
            if (childrenAcmsIds != null)
            {
                foreach (var childId in childrenAcmsIds)
                {
                    {
                        // Children are polled one at a time, each awaited before the next.
                        await UpdateStateChildrenAsync(childId, updateTimestamp, inheritedStateIds, alreadyProcessed);
                    }
                }
            }
        }

        /// <summary>
        /// Fetch the state of a CCure object using the object's ACMS ID
        /// </summary>
        private async Task<ACMSState> UpdateStateForUnitAsync(string acmsId, IEnumerable<string> inheritedStateIds, DateTime updateTimestamp)
        {
            // the acmsId parameter might contain either the server ID (e.g. the Root object) or a GUID
            var ident = UnitIdentifier.FromACMSId(acmsId);

            // Returns null, leaving the cache untouched, when the ID does not parse, no client is
            // connected or any step throws. Children are still visited by the caller.
            if (ident != null)
            {
                try
                {
                    // is it a child or not
                    var objectType = _system.GetParentType(ident) ?? ident.CCureObjectType;
                    var acmsUnitTypeId = UnitTypeIdentifier.ToACMSId(objectType);

                    var existingStateIds = await _stateCache.GetStateIdsAsync(acmsId);

                    // query the state weblayer
                    var ccureWebClient = _system.CCureWebClient;
                    if (ccureWebClient != null)
                    {
                        // Child units are queried with their parent's object type.
                        var stateObject = await ccureWebClient.GetObjectByID(ident.CCureObjectID, objectType);
                        var stateIds = _stateEventMapping.GetStateIds(stateObject) ?? new List<string>();

                        // An inherited state is kept only when this unit's type declares the same
                        // state ID, compared ordinally.
                        if (inheritedStateIds != null) // If there are any inheritedStates that should be inherited from the parent
                        {
                            var unit = _system.ConfigurationFastAccess?.GetUnit(acmsId);
                            if (unit != null)
                            {
                                var unitType = _system.ConfigurationFastAccess?.GetUnitType(unit.InstanceTypeId);
                                if (unitType != null)
                                {
                                    foreach(var inheritedStateId in inheritedStateIds)
                                    {
                                        if (unitType.StateTypeIds.Any(sti => string.Equals(inheritedStateId, sti)))
                                        {
                                            stateIds.Add(inheritedStateId);
                                        }
                                    }
                                }
                            }
                        }

                        // The cache is written before the event, so GetStatesAsync already returns
                        // these states when listeners react.
                        _stateCache.SetStateIds(acmsId, stateIds, updateTimestamp);

                        // update state cache and fire event
                        string iconKey = StateIconKeyProvider.GetIconKey(acmsUnitTypeId, stateIds);
                        ACMSState unitState = new(acmsId, stateIds.OrderBy(s => s), iconKey, null);
                        // Fired on every poll for every reachable unit, whether or not the states
                        // changed.
                        ACMSSystemEvents.FireStatesChanged(_system, unitState);
                        Logger.Debug(() => $"StateManager.UpdateStateForUnitAsync: {Environment.NewLine}{unitState.ToPrint()}");

                        return unitState;
                    }
                }
                catch (Exception exc)
                {
                    // The log names the unit when it is configured and falls back to its ID
                    // otherwise.
                    var unitName = _system.ConfigurationFastAccess?.GetUnit(acmsId)?.Name ?? acmsId;
                    Logger.Warn("CCure Victor Web Service failure to retrieve hardware status for unit: " + unitName + ". Victor WebService Message: " + exc.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Patches the cache from a single journal event. ObjectChangedState applies the mapped
        /// state code, and CardAdmitted on a door in use applies a simulated DoorOpen.
        /// </summary>
        internal void ProcessPartialStateChange(UnitIdentifier unit, CCureJournalEvent e, DateTime timestamp, string fullEventType)
        {
            if (unit == null || e?.Notification == null) return;

            // is it a child or not
            string objectType = _system.GetParentType(unit) ?? unit.CCureObjectType;

            // If is is ObjectChangedState event handle the change accordingly
            var state = e.Notification.GetStateCode();
            if (string.Equals(fullEventType, "SoftwareHouse.CrossFire.Common.LogMessageFormats.ObjectChangedState", StringComparison.OrdinalIgnoreCase) && state != null)
            {
                var psc = _stateEventMapping.GetStatePartialChanges(unit, objectType, state);
                ProcessPartialStateChange(psc, timestamp);
            }

            // process simulated open/closed animation reatling to door access
            if (string.Equals(fullEventType, "SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted", StringComparison.OrdinalIgnoreCase) && !e.Notification.IsDoorUnused())
            {
                // simulated open animation
                var psc = _stateEventMapping.GetStatePartialChanges(unit, objectType, "DoorOpen");
                ProcessPartialStateChange(psc, timestamp, true);
            }
        }

        /// <summary>
        /// Events are raised only when PartialUpdateStateIds returns true. The change then also
        /// goes to every unit returned by GetAllChildren, limited to the states each child's type
        /// declares.
        /// </summary>
        internal void ProcessPartialStateChange(StatePartialChanges psc, DateTime eventTimestamp, bool simulateOpenClose = false)
        {
            if (psc == null) return;
            // Null lists become empty, so the filters on children below never see null.
            psc.StateTypeIdsToAdd = psc.StateTypeIdsToAdd ?? Enumerable.Empty<string>();
            psc.StateTypeIdsToRemove = psc.StateTypeIdsToRemove ?? Enumerable.Empty<string>();

            // Process inheritance
            List<string> unitStates = new List<string>();
            if (_stateCache.PartialUpdateStateIds(psc.UnitId, psc.StateTypeIdsToAdd, psc.StateTypeIdsToRemove, eventTimestamp, unitStates))
            {
                ACMSState acmsState = new ACMSState()
                {
                    OperationableInstanceId = psc.UnitId,
                    IconKey = StateIconKeyProvider.GetIconKey(psc.UnitTypeId, unitStates),
                    StateTypeIds = unitStates?.OrderBy(s => s)
                };
                ACMSSystemEvents.FireStatesChanged(_system, acmsState);
                Logger.Debug(() => $"StateManager.ProcessPartialStateChange: {Environment.NewLine}{psc.ToPrint()}{Environment.NewLine}{acmsState.ToPrint()}");

                // Runs after the cache update and the state event, using the unit's resulting
                // states.
                if (simulateOpenClose)
                {
                    _openCloseAnimationManager.HandleAnimation(psc.UnitId, unitStates);
                }

                // Handle inheritance for child objects
                string[] childrenAcmsIds = _system?.ConfigurationFastAccess?.GetAllChildren(psc.UnitId)?.ToArray();

                if (childrenAcmsIds != null)
                {
                    foreach (var childId in childrenAcmsIds)
                    {
                        var childUnit = _system.ConfigurationFastAccess?.GetUnit(childId);
                        if (childUnit != null)
                        {
                            var propUnitType = _system.ConfigurationFastAccess?.GetUnitType(childUnit.InstanceTypeId);
                            if (propUnitType != null)
                            {
                                // Example: the parent adds {Locked, DoorOpen} and a child type
                                // declares only Locked, so the child gets only Locked.
                                var statesToAdd = psc.StateTypeIdsToAdd.Where(addedId => propUnitType.StateTypeIds.Contains(addedId)).ToList();
                                var statesToRemove = psc.StateTypeIdsToRemove.Where(removedId => propUnitType.StateTypeIds.Contains(removedId)).ToList();
                                if (statesToRemove.Count > 0 || statesToAdd.Count > 0)
                                {
                                    List<string> propagatedStates = new List<string>();
                                    if (_stateCache.PartialUpdateStateIds(childUnit.Id, statesToAdd, statesToRemove, eventTimestamp, propagatedStates))
                                    {
                                        ACMSState propACMSState = new ACMSState()
                                        {
                                            OperationableInstanceId = childUnit.Id,
                                            IconKey = StateIconKeyProvider.GetIconKey(propUnitType.Id, propagatedStates),
                                            StateTypeIds = propagatedStates?.OrderBy(s => s)
                                        };
                                        ACMSSystemEvents.FireStatesChanged(_system, propACMSState);
                                        Logger.Debug(() => $"StateManager.ProcessPartialStateChange: {Environment.NewLine}{psc.ToPrint()}{Environment.NewLine}{propACMSState.ToPrint()}");
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
