using CCure9kAcmServerPlugin.Identifiers;
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.ACMServer.Plugin.States;

namespace CCure9kAcmServerPlugin.States
{
    public class StateIconKeyProvider
    {
        /// <summary>
        /// Filled once by the static constructor and only read afterwards. Dictionary.Add throws on
        /// a duplicate key, which would make the type fail to initialize.
        /// </summary>
        private static Dictionary<string, StateIconKeyProvider> _iconKeyProviders;

        /// <summary>
        /// Returned when no mapping matches or when the state list is null.
        /// </summary>
        private string FallbackIconKey { get; set; }
        /// <summary>
        /// List order is priority: GetIconKey returns the first mapping whose states are all
        /// present.
        /// </summary>
        private List<StateIconKeyMapping> StateIconKeyMappingList { get; set; }

        /// <summary>
        /// Instances are created only by the static constructor, one per unit type.
        /// </summary>
        private StateIconKeyProvider() { }

        static StateIconKeyProvider()
        {
            #region Populate Providers

            _iconKeyProviders = new Dictionary<string, StateIconKeyProvider>();

            // Offline comes before Online, so a controller reporting both states shows as offline.
            _iconKeyProviders.Add(UnitTypeIdentifier.ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Controller"),
                new StateIconKeyProvider() { FallbackIconKey = Constants.Icons.Controller_Unknown, StateIconKeyMappingList = new List<StateIconKeyMapping>
                {
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeControllerOfflineId }, IconKey = Constants.Icons.Controller_Offline },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeControllerOnlineId }, IconKey = Constants.Icons.Controller_Online }
                } });

            // Two-state combinations come before single states. Example: {Locked, Open} skips
            // Unlocked+Open because Unlocked is absent, then matches Locked+Open and returns
            // Door_Open_Locked. {Open} alone fails every pair plus Forced and Held, then matches
            // Door_Open. Forced and Held map to Door_Open_Locked only when no pair matched first.
            _iconKeyProviders.Add(UnitTypeIdentifier.ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Door"),
                new StateIconKeyProvider() { FallbackIconKey = Constants.Icons.Door_Unknown, StateIconKeyMappingList = new List<StateIconKeyMapping>
                {
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorUnlockedId, StateTypeIdentifier.StateTypeDoorOpenId }, IconKey = Constants.Icons.Door_Open_Unlocked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorLockedId, StateTypeIdentifier.StateTypeDoorOpenId }, IconKey = Constants.Icons.Door_Open_Locked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorUnlockedId, StateTypeIdentifier.StateTypeDoorClosedId }, IconKey = Constants.Icons.Door_Closed_Unlocked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorLockedId, StateTypeIdentifier.StateTypeDoorClosedId }, IconKey = Constants.Icons.Door_Closed_Locked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorForcedId }, IconKey = Constants.Icons.Door_Open_Locked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorHeldId }, IconKey = Constants.Icons.Door_Open_Locked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorOpenId }, IconKey = Constants.Icons.Door_Open },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorUnlockedId }, IconKey = Constants.Icons.Door_Closed_Unlocked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorLockedId }, IconKey = Constants.Icons.Door_Closed_Locked },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeDoorClosedId }, IconKey = Constants.Icons.Door_Closed },
                } });

            // As with controllers, the earlier entry wins if both states are reported, so Active
            // beats Inactive here and for outputs.
            _iconKeyProviders.Add(UnitTypeIdentifier.ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Input"),
                new StateIconKeyProvider() { FallbackIconKey = Constants.Icons.Input_Unknown, StateIconKeyMappingList = new List<StateIconKeyMapping>
                {
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeInputActiveId }, IconKey = Constants.Icons.Input_Active },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeInputInactiveId }, IconKey = Constants.Icons.Input_Inactive }
                } });

            _iconKeyProviders.Add(UnitTypeIdentifier.ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Output"),
                new StateIconKeyProvider() { FallbackIconKey = Constants.Icons.Output_Unknown, StateIconKeyMappingList = new List<StateIconKeyMapping>
                {
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeOutputActiveId }, IconKey = Constants.Icons.Output_Active },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeOutputInactiveId }, IconKey = Constants.Icons.Output_Inactive }
                } });

            // Offline beats Online, matching the controller ordering.
            _iconKeyProviders.Add(UnitTypeIdentifier.ToACMSId("SoftwareHouse.NextGen.Common.SecurityObjects.Reader"),
                new StateIconKeyProvider() { FallbackIconKey = Constants.Icons.Reader_Unknown, StateIconKeyMappingList = new List<StateIconKeyMapping>
                {
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeReaderOfflineId }, IconKey = Constants.Icons.Reader_Offline },
                    new StateIconKeyMapping() { StateIds = new string[] { StateTypeIdentifier.StateTypeReaderOnlineId }, IconKey = Constants.Icons.Reader_Online }
                } });

            #endregion
        }

        #region Public Methods

        /// <summary>
        /// Returns null for a null id or an unregistered unit type, whereas a registered type
        /// always gets at least its fallback key.
        /// </summary>
        public static string GetIconKey(string instanceTypeId, IEnumerable<string> stateIds)
        {
            if (instanceTypeId == null)
                return null;
            StateIconKeyProvider provider = _iconKeyProviders.ContainsKey(instanceTypeId) ? _iconKeyProviders[instanceTypeId] : null;
            if (provider == null)
                return null;
            return provider.GetIconKey(stateIds);
        }

        public string GetIconKey(IEnumerable<string> stateIds)
        {
            // A null state list skips every mapping and falls through to the fallback.
            if (stateIds != null && StateIconKeyMappingList != null)
            {
                foreach (var map in StateIconKeyMappingList)
                {
                    // Mappings without an icon key are ignored.
                    if (map.IconKey != null)
                    {
                        // A mapping with null StateIds would match any state set; no entry in the
                        // table has one.
                        if (map.StateIds != null)
                        {
                            // Every required id must appear in stateIds, and extra states are
                            // ignored. stateIds is enumerated once per required id. An empty
                            // StateIds array passes All and matches unconditionally.
                            if (!map.StateIds.All(id => stateIds.Contains(id)))
                                continue;
                        }
                        return map.IconKey;
                    }
                }
            }
            // Reached when stateIds or the list is null, or no mapping matched. With an empty
            // stateIds, every table entry fails, since all have at least one required state.
            return FallbackIconKey;
        }

        #endregion
    }
}
