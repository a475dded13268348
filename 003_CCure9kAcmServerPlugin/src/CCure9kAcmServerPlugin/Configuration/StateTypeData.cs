/*
 * Builds a fixed, process-wide catalogue of the state types the plugin reports: server,
 * controller, door, reader, input and output states. Each entry pairs an identifier with a display
 * name, an icon and built-in categories. The static constructor fills the list once, before the
 * first call to GetAllStateTypes, and the list is never modified afterwards.
 */
using System.Collections.Generic;

using Calbevia.ACMServer.Plugins;

using CCure9kAcmServerPlugin.Identifiers;

namespace CCure9kAcmServerPlugin.Configuration
{
    //These types should not really ever change.
    internal class StateTypeData
    {
        /// <summary>
        /// Entries keep the order of the Add calls below, and that is the order callers enumerate
        /// them in.
        /// </summary>
        private static List<ACMSStateType> _stateTypes = new List<ACMSStateType>();

        /// <summary>
        /// The runtime runs this once per application domain, before the first access to the class.
        /// Callers therefore always see the full list and never a partial one.
        /// </summary>
        static StateTypeData()
        {
            // Every state type gets an empty property list. Only the categories and the icon set
            // the entries apart beyond their name and id.
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeServerConnectedId, "CCure Server Online", Constants.Icons.Server_Online, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.ServerStatusConnectionConnected }));
            // The offline server state carries two categories, not-connected and Warning, so it
            // can match filters on either one.
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeServerDisconnectedId, "CCure Server Offline", Constants.Icons.Server_Offline, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.ServerStatusConnectionNotConnected, ACMSBuiltInStateTypeCategories.Warning }));

            // Online states for controllers, readers, inputs and outputs have empty category
            // lists. Their offline or fault counterparts are tagged Error.
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeControllerOnlineId, "CCure Controller Online", Constants.Icons.Controller_Online, new List<ACMSProperty>(), new List<string>() { }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeControllerOfflineId, "CCure Controller Offline", Constants.Icons.Controller_Offline, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.Error }));

            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeDoorOpenId, "CCure Door Open", Constants.Icons.Door_Open, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.DoorStateOpen }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeDoorClosedId, "CCure Door Closed", Constants.Icons.Door_Closed, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.DoorStateClosed }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeDoorUnlockedId, "CCure Door Unlocked", Constants.Icons.Door_Closed_Unlocked, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.DoorStateUnlocked }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeDoorLockedId, "CCure Door Locked", Constants.Icons.Door_Closed_Locked, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.DoorStateLocked }));
            // Forced and held doors share the same open-locked icon and the Error category; only
            // their identifiers and names tell them apart.
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeDoorForcedId, "CCure Door Forced", Constants.Icons.Door_Open_Locked, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.Error }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeDoorHeldId, "CCure Door Held", Constants.Icons.Door_Open_Locked, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.Error }));

            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeReaderOnlineId, "CCure Reader Online", Constants.Icons.Reader_Online, new List<ACMSProperty>(), new List<string>() { }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeReaderOfflineId, "CCure Reader Offline", Constants.Icons.Reader_Offline, new List<ACMSProperty>(), new List<string>() { ACMSBuiltInStateTypeCategories.Error }));

            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeInputInactiveId, "CCure Input Inactive", Constants.Icons.Input_Inactive, new List<ACMSProperty>(), new List<string>() { }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeInputActiveId, "CCure Input Active", Constants.Icons.Input_Active, new List<ACMSProperty>(), new List<string>() { }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeOutputInactiveId, "CCure Output Inactive", Constants.Icons.Output_Inactive, new List<ACMSProperty>(), new List<string>() { }));
            _stateTypes.Add(new ACMSStateType(StateTypeIdentifier.StateTypeOutputActiveId, "CCure Output Active", Constants.Icons.Output_Active, new List<ACMSProperty>(), new List<string>() { }));
        }

        /// <summary>
        /// This returns the shared list itself rather than a copy. The IEnumerable type only
        /// discourages callers from changing it.
        /// </summary>
        public static IEnumerable<ACMSStateType> GetAllStateTypes()
        {
            return _stateTypes;
        }
    }
}
