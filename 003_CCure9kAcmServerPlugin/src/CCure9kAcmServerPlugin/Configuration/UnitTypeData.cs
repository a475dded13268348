/*
 * Holds a fixed table that maps fully qualified security-object type names to the defaults the
 * plugin uses for them: a display name, an icon, unit categories and the state-type identifiers
 * that apply. The static constructor builds the table once, and the three static methods answer
 * queries against it. A type name missing from the table counts as unsupported.
 */
using System.Collections.Generic;
using System.Linq;

using CCure9kAcmServerPlugin.Identifiers;

using Calbevia.ACMServer.Plugins;

namespace CCure9kAcmServerPlugin.Configuration
{
    public class UnitTypeData
    {
        #region Fields

        /// <summary>
        /// The keys are compared with the default case-sensitive comparer, so a type name must
        /// match exactly to be found.
        /// </summary>
        private static readonly Dictionary<string, UnitTypeData> s_defaultDataDict;

        #endregion

        #region Methods

        /// <summary>
        /// Dictionary.Add throws on a duplicate key. A repeated type name here would make the type
        /// initializer fail, and then every later use of the class would throw.
        /// </summary>
        static UnitTypeData()
        {
            s_defaultDataDict = new Dictionary<string, UnitTypeData>();
            // Every entry lists the controller-offline state first, so each unit type can report
            // that its controller is offline as well as its own states.
            s_defaultDataDict.Add(
                "SoftwareHouse.NextGen.Common.SecurityObjects.Controller",
                new UnitTypeData()
                {
                    Name = "Controller",
                    IconKey = Constants.Icons.Controller_Online,
                    Categories = null,
                    StateTypeIds = new string[] { StateTypeIdentifier.StateTypeControllerOfflineId, StateTypeIdentifier.StateTypeControllerOnlineId }
                }
            );

            s_defaultDataDict.Add(
                "SoftwareHouse.NextGen.Common.SecurityObjects.Door",
                new UnitTypeData()
                {
                    Name = "Door",
                    IconKey = Constants.Icons.Door_Closed_Locked,
                    Categories = new string[] { ACMSBuiltInUnitTypeCategories.Door },
                    StateTypeIds = new string[] { StateTypeIdentifier.StateTypeControllerOfflineId, StateTypeIdentifier.StateTypeDoorClosedId, StateTypeIdentifier.StateTypeDoorForcedId, StateTypeIdentifier.StateTypeDoorHeldId, StateTypeIdentifier.StateTypeDoorLockedId, StateTypeIdentifier.StateTypeDoorOpenId, StateTypeIdentifier.StateTypeDoorUnlockedId }
                }
            );

            s_defaultDataDict.Add(
                "SoftwareHouse.NextGen.Common.SecurityObjects.Reader",
                new UnitTypeData()
                {
                    Name = "Reader",
                    IconKey = Constants.Icons.Reader_Online,
                    Categories = new string[] { ACMSBuiltInUnitTypeCategories.AccessPoint },
                    StateTypeIds = new string[] { StateTypeIdentifier.StateTypeControllerOfflineId, StateTypeIdentifier.StateTypeReaderOfflineId, StateTypeIdentifier.StateTypeReaderOnlineId }
                }
            );

            s_defaultDataDict.Add(
                "SoftwareHouse.NextGen.Common.SecurityObjects.Input",
                new UnitTypeData()
                {
                    Name = "Input",
                    IconKey = Constants.Icons.Input_Inactive,
                    Categories = null,
                    StateTypeIds = new string[] { StateTypeIdentifier.StateTypeControllerOfflineId, StateTypeIdentifier.StateTypeInputActiveId, StateTypeIdentifier.StateTypeInputInactiveId }
                }
            );

            s_defaultDataDict.Add(
                "SoftwareHouse.NextGen.Common.SecurityObjects.Output",
                new UnitTypeData()
                {
                    Name = "Output",
                    IconKey = Constants.Icons.Output_Inactive,
                    Categories = null,
                    StateTypeIds = new string[] { StateTypeIdentifier.StateTypeControllerOfflineId, StateTypeIdentifier.StateTypeOutputActiveId, StateTypeIdentifier.StateTypeOutputInactiveId }
                }
            );
        }

        /// <summary>
        /// ToList copies the keys into a new list, so a caller can change the result without
        /// affecting the table.
        /// </summary>
        public static List<string> GetSupportedInstanceTypes()
        {
            return s_defaultDataDict.Keys.ToList();
        }

        public static bool IsInstanceTypeSupported(string objectType)
        {
            // The whitespace check comes first because ContainsKey throws on a null key. Empty or
            // blank names can never match a key anyway.
            if (string.IsNullOrWhiteSpace(objectType))
                return false;

            return s_defaultDataDict.ContainsKey(objectType);
        }

        /// <summary>
        /// On a hit this returns the shared instance from the table rather than a copy. On a null,
        /// blank or unknown type it returns null, the same set of inputs that
        /// IsInstanceTypeSupported rejects.
        /// </summary>
        public static UnitTypeData GetDefaultData(string objectType)
        {
            if (!string.IsNullOrWhiteSpace(objectType) && s_defaultDataDict.ContainsKey(objectType))
                return s_defaultDataDict[objectType];
            return null;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The setters are private, so only the static constructor's initializers can set values.
        /// The table's entries stay fixed after construction.
        /// </summary>
        public string Name { get; private set; }
        public string IconKey { get; private set; }
        public IEnumerable<string> Categories { get; private set; }
        public IEnumerable<string> StateTypeIds { get; private set;}

        #endregion
    }
}
