/*
 * Links full object type names to the model classes that represent them, in both directions. A
 * single private dictionary drives both lookups. Type names map to their classes, and classes map
 * back to their type names. An unknown name falls back to the general CCureObject class, but the
 * reverse lookup has no fallback and returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.CCure9k.Client.Model;

namespace VideoOS.CCure9k.Client
{
    public class CCureObjectTypes
    {
        /// <summary>
        /// These names are the keys of the table below. A constant that is not added to that table
        /// resolves to CCureObject.
        /// </summary>
        public const string Cluster = "SoftwareHouse.NextGen.Common.SecurityObjects.Cluster";
        public const string Controller = "SoftwareHouse.NextGen.Common.SecurityObjects.Controller";
        public const string Reader = "SoftwareHouse.NextGen.Common.SecurityObjects.Reader";
        public const string Door = "SoftwareHouse.NextGen.Common.SecurityObjects.Door";
        public const string Input = "SoftwareHouse.NextGen.Common.SecurityObjects.Input";
        public const string Output = "SoftwareHouse.NextGen.Common.SecurityObjects.Output";
        public const string Personnel = "SoftwareHouse.NextGen.Common.SecurityObjects.Personnel";
        public const string Credential = "SoftwareHouse.NextGen.Common.SecurityObjects.Credential";
        public const string Operator = "SoftwareHouse.CrossFire.Common.Objects.Operator";

        public const string PersonnelType = "SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelType";
        public const string Clearance = "SoftwareHouse.NextGen.Common.SecurityObjects.Clearance";
        public const string PersonnelClearancePair = "SoftwareHouse.NextGen.Common.SecurityObjects.PersonnelClearancePair";

        public const string XFEvent = "SoftwareHouse.CrossFire.Common.Objects.XFEvent";

        /// <summary>
        /// Each model class appears once as a value, so going from a class back to its name is
        /// unambiguous. Adding a type means adding both the const and an entry here.
        /// </summary>
        private static Dictionary<string, Type> _typeMap = new Dictionary<string, Type>
        {
            [Cluster] = typeof(CCureCluster),
            [Controller] = typeof(CCureController),
            [Reader] = typeof(CCureReader),
            [Door] = typeof(CCureDoor),
            [Input] = typeof(CCureInput),
            [Output] = typeof(CCureOutput),
            [Personnel] = typeof(CCurePersonnel),
            [Credential] = typeof(CCureCredential),
            [Operator] = typeof(CCureOperator),
            
            [PersonnelType] = typeof(CCurePersonnelType),
            [Clearance] = typeof(CCureClearance),
            [PersonnelClearancePair] = typeof(CCurePersonnelClearancePair),

            [XFEvent] = typeof(CCureXFEvent),
        };

        /// <summary>
        /// Scans the entries for an exact, case-sensitive key match. An unlisted name or null finds
        /// nothing, so the ?? supplies typeof(CCureObject). For example, the Door name gives
        /// CCureDoor.
        /// </summary>
        public static Type GetInstanceType(string type)
        {
            return _typeMap.Where(tm => tm.Key==type).Select(tm => tm.Value).FirstOrDefault() ?? typeof(CCureObject);
        }
        /// <summary>
        /// Does the reverse lookup, comparing Type values. CCureObject and any other unlisted class
        /// return null because they are not values in the map. For every mapped name, passing
        /// GetInstanceType(name) here gives back that same name.
        /// </summary>
        public static string GetCCureTypeFullName(Type type)
        {
            return _typeMap.Where(t => t.Value == type).Select(t => t.Key).FirstOrDefault();
        }
    }
}
