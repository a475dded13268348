using System;
using System.Collections.Generic;
using System.Linq;
using Calbevia.ACMServer.Core;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.RequestHandler;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;

namespace CCure9kAcmServerPlugin.Managers
{
    /// <summary>
    /// The CacheManager (and all of its sub-classes) provides the ACM plugin system
    /// with access to configuration related information about the CCure system.
    /// </summary>
    public class ConfigurationManager : ACMSConfigurationManager
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(ConfigurationManager));

        public ConfigurationManager(AcSystem acmssys)
            : base(acmssys)
        {
        }

        #region Sub-Cache Getters

        /// <summary>
        /// Use the ConfigurationFastAccess to get information about a specific unit.
        /// </summary>
        public override ACMSElement GetElement(string elemId, string elemTypeId, IEnumerable<string> parentIds)
        {
            Logger.Trace("ConfigurationManager.GetElement() - elemId:'{0}', elemTypeId:'{1}', parentIds:'{2}'",
                elemId,
                elemTypeId,
                parentIds == null ? "null" : string.Join(",", parentIds));

            var fastAccess = ACMS_System.ConfigurationFastAccess;

            var parentList = parentIds?.ToList() ?? new List<string>();
            var element = fastAccess.GetElement(elemId, elemTypeId, parentList);

            if (element == null)
            {
                log_ElementNotFound("GetElement", elemId, elemTypeId, parentIds);
            }
            else
            {
                Logger.Trace("ConfigurationManager.GetElement() - element: {0}", element == null ? "null" : element.ToString());
            }
            return element;
        }

        #endregion

        #region Common Managers' Helpers

        public ACMSAccessRule[] GetAccessRuleDefinitions()
        {
            var fastAccess = ACMS_System.ConfigurationFastAccess;

            var result = fastAccess.GetAccessRules();

            if (Logger.IsTraceEnabled)
            {
                var names = string.Join("," + Environment.NewLine, result.Select(i => i.String()));
                Logger.Trace("ConfigurationManager.GetAccessRuleDefinitions() - result: {0}", result == null ? "null" : names == "" ? "empty" : names);
            }
            return result;
        }


        public ACMSUnitType[] GetUnitTypes(bool systemTypes, bool connectionTypes, bool computerTypes,
            bool roomTypes,
            bool doorTypes, bool eventTypes, bool readerTypes, bool credentialHolderTypes, bool inputTypes,
            bool outputTypes,
            bool dynamicTypes, bool dynamicInstances, bool networkTypes, bool networkInstances)
        {
            Logger.Trace(
                "ConfigurationManager.GetUnitTypes() - systemTypes:{0}, connectionTypes:{1}, computerTypes:{2}, roomTypes:{3}, doorTypes:{4}, eventTypes:{5}, readerTypes:{6}, credentialHolderTypes:{7}, inputTypes:{8}, outputTypes:{9}, dynamicTypes:{10}, dynamicInstances:{11}, networkTypes:{12}, networkInstances:{13}",
                systemTypes, connectionTypes, computerTypes, roomTypes, doorTypes, eventTypes, readerTypes,
                credentialHolderTypes, inputTypes, outputTypes, dynamicTypes, dynamicInstances, networkTypes,
                networkInstances);

            var result = ACMS_System.ConfigurationFastAccess.GetUnitTypes(systemTypes, connectionTypes, computerTypes, roomTypes,
                doorTypes, eventTypes, readerTypes, credentialHolderTypes, inputTypes, outputTypes, dynamicTypes, dynamicInstances);

            if (Logger.IsTraceEnabled)
            {
                var str = result == null ? "null" : result.Length == 0 ? "empty" : string.Join("," + Environment.NewLine, result.Select(r => r.String()));
                Logger.Trace("ConfigurationManager.GetUnitTypes() - result: {0}", str);
            }
            return result;
        }

        public ACMSUnit[] GetUnits(string[] ids)
        {
            Logger.Trace("ConfigurationManager.GetUnits() - ids:'{0}'", ids == null ? "null" : string.Join(",", ids));

            var fastAccess = ACMS_System.ConfigurationFastAccess;

            var array = ids?.Select(id => fastAccess.GetUnit(id))?.Where(unit => unit != null)?.ToArray() ?? Array.Empty<ACMSUnit>();

            if (Logger.IsTraceEnabled)
            {
                var str = array.Length == 0
                    ? array == null ? "null" : "empty"
                    : array.Select(a => a.String()).ToDelimitedString("\r\n");
                Logger.Trace("ConfigurationManager.GetUnits() - result: {0}", str);
            }
            return array;
        }

        #endregion Common Managers' Helpers

        #region Private helper functions.

        private void log_ElementNotFound(string methodName, string id, string typeId,
            IEnumerable<string> parentIds)
        {
            Logger.Info(
                "ConfigurationManager.{0}() - Couldn't find element with given info: id:'{1}', typeId:'{2}', parentIds:'{3}'",
                methodName,
                id,
                typeId,
                parentIds == null ? "null" : string.Join(",", parentIds));
        }

        #endregion Private helper functions.
    }
}
