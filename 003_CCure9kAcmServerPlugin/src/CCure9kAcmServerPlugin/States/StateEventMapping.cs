/*
 * Translates CCure 9000 data into ACMS state ids in two ways. GetStatePartialChanges maps a live
 * event, given by object type and state code, to state ids to add and to remove. GetStateIds reads
 * the status already held on a fetched object and lists the ids it is in. Opposing states such as
 * online/offline, active/inactive and locked/unlocked are kept apart by removing one whenever the
 * other is added. Unrecognised types, codes or status values produce no change or an empty list
 * rather than an error.
 */
using CCure9kAcmServerPlugin.Identifiers;
using System.Collections.Generic;
using VideoOS.ACMServer.Plugin.States;
using VideoOS.CCure9k.Client.Model;
using VideoOS.CCure9k.Client.Model.Enums;

namespace CCure9kAcmServerPlugin.States
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of calls.
    /// </summary>
    public class StateEventMapping
    {
        /// <summary>
        /// Gets any ACMS partial state changes based on Unit reference object, objectType and stateCode.
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="objectType"></param>
        /// <param name="stateCode"></param>
        /// <returns></returns>
        public StatePartialChanges GetStatePartialChanges(UnitIdentifier unit, string objectType, string stateCode)
        {
            // Stays null unless some state id is added or removed below.
            StatePartialChanges partialChanges = null;
            var addStates = new List<string>();
            var removeStates = new List<string>();

            // Object types and state codes are matched as exact, case-sensitive strings.
            switch (objectType)
            {
                case "SoftwareHouse.NextGen.Common.SecurityObjects.Controller":
                    switch (stateCode)
                    {
                        // "Online" and "CommunicationsRestored" both count as online.
                        case "Online": //Fall-Through
                        case "CommunicationsRestored":
                            addStates.Add(StateTypeIdentifier.StateTypeControllerOnlineId);
                            removeStates.Add(StateTypeIdentifier.StateTypeControllerOfflineId);
                            break;

                        case "Offline": //Fall-Through
                        case "CommunicationsFailure":
                            addStates.Add(StateTypeIdentifier.StateTypeControllerOfflineId);
                            removeStates.Add(StateTypeIdentifier.StateTypeControllerOnlineId);
                            break;
                    }
                    break;

                case "SoftwareHouse.NextGen.Common.SecurityObjects.Door":
                    switch (stateCode)
                    {
                        case "Locked":
                            addStates.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorUnlockedId);
                            break;

                        // A momentary unlock is treated exactly like a lasting one. Nothing in
                        // this mapping relocks the door later, so a later Locked or DoorClosed
                        // event has to do that.
                        case "MomentaryUnlock": //Fall-Through
                        case "Unlocked":
                            addStates.Add(StateTypeIdentifier.StateTypeDoorUnlockedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                            break;

                        // Held also marks the door open and clears closed and forced. The lock
                        // state is left as it was.
                        case "DoorHeld":
                            addStates.Add(StateTypeIdentifier.StateTypeDoorHeldId);
                            addStates.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorClosedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorForcedId);
                            break;

                        case "DoorForced":
                            addStates.Add(StateTypeIdentifier.StateTypeDoorForcedId);
                            addStates.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorClosedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorHeldId);
                            break;

                        // Closing also locks. For example, a door in {Open, Unlocked, Held} ends
                        // up in {Closed, Locked}.
                        case "DoorClosed":
                            addStates.Add(StateTypeIdentifier.StateTypeDoorClosedId);
                            addStates.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorForcedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorHeldId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorUnlockedId);
                            break;

                        // The result holds open and unlocked without held or forced. That is the
                        // combination OpenCloseAnimationManager.HandleAnimation watches for.
                        case "DoorOpen":
                            addStates.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                            addStates.Add(StateTypeIdentifier.StateTypeDoorUnlockedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorForcedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorHeldId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorClosedId);
                            removeStates.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                            break;
                    }
                    break;

                case "SoftwareHouse.NextGen.Common.SecurityObjects.Reader":
                    switch (stateCode)
                    {
                        // Readers map only "Online" and "Offline". Communication codes accepted
                        // for controllers give no change here.
                        case "Online":
                            addStates.Add(StateTypeIdentifier.StateTypeReaderOnlineId);
                            removeStates.Add(StateTypeIdentifier.StateTypeReaderOfflineId);
                            break;

                        case "Offline":
                            addStates.Add(StateTypeIdentifier.StateTypeReaderOfflineId);
                            removeStates.Add(StateTypeIdentifier.StateTypeReaderOnlineId);
                            break;
                    }
                    break;

                case "SoftwareHouse.NextGen.Common.SecurityObjects.Input":
                    switch (stateCode)
                    {
                        // A momentary activation is mapped as plain Active. No later Inactive is
                        // produced from this mapping.
                        case "MomentaryActive": //Fall-Through
                        case "Active":
                            addStates.Add(StateTypeIdentifier.StateTypeInputActiveId);
                            removeStates.Add(StateTypeIdentifier.StateTypeInputInactiveId);
                            break;

                        case "Inactive":
                            addStates.Add(StateTypeIdentifier.StateTypeInputInactiveId);
                            removeStates.Add(StateTypeIdentifier.StateTypeInputActiveId);
                            break;
                    }
                    break;

                case "SoftwareHouse.NextGen.Common.SecurityObjects.Output":
                    switch (stateCode)
                    {
                        case "MomentaryActive": //Fall-Through
                        case "Active":
                            addStates.Add(StateTypeIdentifier.StateTypeOutputActiveId);
                            removeStates.Add(StateTypeIdentifier.StateTypeOutputInactiveId);
                            break;

                        case "Inactive":
                            addStates.Add(StateTypeIdentifier.StateTypeOutputInactiveId);
                            removeStates.Add(StateTypeIdentifier.StateTypeOutputActiveId);
                            break;
                    }
                    break;

                // Clusters are recognised, but no state is mapped for them, so the result is null.
                case "SoftwareHouse.NextGen.Common.SecurityObjects.Cluster":
                    break;
            }

            // Null is returned when nothing matched, for example a controller with code "Locked"
            // or an unlisted object type.
            if (addStates.Count > 0 || removeStates.Count > 0)
            {
                // The unit type id comes straight from the objectType argument, not from a parent
                // type lookup.
                partialChanges = new StatePartialChanges
                {
                    UnitTypeId = UnitTypeIdentifier.ToACMSId(objectType),
                    StateTypeIdsToAdd = addStates,
                    StateTypeIdsToRemove = removeStates,
                    UnitId = unit.ToACMSId()
                };
            }

            return partialChanges;
        }

        /// <summary>
        /// Gets the ACMS state ids that happen to be sustained for the CCure 9000 object.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public List<string> GetStateIds(CCureObject obj)
        {
            // A null object fails every type test and gets an empty list.
            if (obj is CCureCluster) return GetClusterStateIds((CCureCluster)obj);
            else if (obj is CCureController) return GetControllerStateIds((CCureController)obj);
            else if (obj is CCureDoor) return GetDoorStateIds((CCureDoor)obj);
            else if (obj is CCureReader) return GetReaderStateIds((CCureReader)obj);
            else if (obj is CCureInput) return GetInputStateIds((CCureInput)obj);
            else if (obj is CCureOutput) return GetOutputStateIds((CCureOutput)obj);
            else
                return new List<string>();
        }

        /// <summary>
        /// Clusters always report no states.
        /// </summary>
        private List<string> GetClusterStateIds(CCureCluster obj)
        {
            var list = new List<string>();
            return list;
        }

        private List<string> GetControllerStateIds(CCureController obj)
        {
            var list = new List<string>();

            if (obj != null)
            {
                // Status values other than Online and Offline give an empty list.
                switch (obj.OnlineStatus)
                {
                    case CCureOnlineStatusController.Online:
                        list.Add(StateTypeIdentifier.StateTypeControllerOnlineId);
                        break;

                    case CCureOnlineStatusController.Offline:
                        list.Add(StateTypeIdentifier.StateTypeControllerOfflineId);
                        break;
                }
            }
            return list;
        }

        private List<string> GetDoorStateIds(CCureDoor obj)
        {
            var list = new List<string>();

            if (obj != null)
            {
                switch (obj.MonitorState)
                {
                    // Closed and NotDefined both report Unlocked plus Closed. Forced and Held
                    // report Locked plus Open, which is the reverse of the lock state the event
                    // path leaves for a fresh door open.
                    case CCureMonitorStateDoor.Closed: //Fall-Through
                    case CCureMonitorStateDoor.NotDefined:
                        list.Add(StateTypeIdentifier.StateTypeDoorUnlockedId);
                        list.Add(StateTypeIdentifier.StateTypeDoorClosedId);
                        break;

                    case CCureMonitorStateDoor.Forced:
                        list.Add(StateTypeIdentifier.StateTypeDoorForcedId);
                        list.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                        list.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                        break;

                    case CCureMonitorStateDoor.Held:
                        list.Add(StateTypeIdentifier.StateTypeDoorHeldId);
                        list.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                        list.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                        break;

                    case CCureMonitorStateDoor.Locked:
                        list.Add(StateTypeIdentifier.StateTypeDoorLockedId);
                        list.Add(StateTypeIdentifier.StateTypeDoorClosedId);
                        break;

                    case CCureMonitorStateDoor.Open:
                        list.Add(StateTypeIdentifier.StateTypeDoorUnlockedId);
                        list.Add(StateTypeIdentifier.StateTypeDoorOpenId);
                        break;
                }
            }
            return list;
        }

        private List<string> GetReaderStateIds(CCureReader obj)
        {
            var list = new List<string>();

            if (obj != null)
            {
                // Only Online and Offline produce a state. Any other value gives an empty list.
                switch (obj.MonitorState)
                {
                    case CCureMonitorStateReader.Online:
                        list.Add(StateTypeIdentifier.StateTypeReaderOnlineId);
                        break;

                    case CCureMonitorStateReader.Offline:
                        list.Add(StateTypeIdentifier.StateTypeReaderOfflineId);
                        break;
                }
            }
            return list;
        }

        private List<string> GetInputStateIds(CCureInput obj)
        {
            var list = new List<string>();

            if (obj != null)
            {
                switch(obj.ActiveStatus)
                {
                    // MomentaryActive, NotDefined and any unlisted value give an empty list. The
                    // event path, by contrast, maps "MomentaryActive" to Active.
                    case CCureActiveStatusInput.MomentaryActive: //Fall-Through
                    case CCureActiveStatusInput.NotDefined:
                    default:
                        break;
                        
                    case CCureActiveStatusInput.Active:
                        list.Add(StateTypeIdentifier.StateTypeInputActiveId);
                        break;

                    case CCureActiveStatusInput.Inactive:
                        list.Add(StateTypeIdentifier.StateTypeInputInactiveId);
                        break;
                }
            }
            return list;
        }

        private List<string> GetOutputStateIds(CCureOutput obj)
        {
            var list = new List<string>();

            if (obj != null)
            {
                switch (obj.ActiveStatus)
                {
                    // Every momentary variant, NotDefined and any unlisted value give an empty
                    // list. Only Active and Inactive produce a state.
                    case CCureActiveStatusOutput.CardAccessMomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.EventMomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.NotDefined: //Fall-Through
                    case CCureActiveStatusOutput.TimedMomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.User1MomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.User2MomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.User3MomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.User4MomentaryActive: //Fall-Through
                    case CCureActiveStatusOutput.UserInput1MomentaryActive: //Fall-Through
                    default:
                        break;

                    case CCureActiveStatusOutput.Active:
                        list.Add(StateTypeIdentifier.StateTypeOutputActiveId);
                        break;

                    case CCureActiveStatusOutput.Inactive:
                        list.Add(StateTypeIdentifier.StateTypeOutputInactiveId);
                        break;
                }
            }
            return list;
        }
    }
}
