/*
 * Declares a plugin's id, version, name, manufacturer and groups as one attribute on a class,
 * which can be read through IACMSPluginInfo.
 */
using System;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Identifies the plugin that a plugin container holds.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ACMSPluginInfoAttribute : Attribute, IACMSPluginInfo
    {
        /// <summary>
        /// The arguments come as version, name, manufacturer, id, which is not the order of the
        /// properties. If no groups are given, PluginGroups is an empty array.
        /// </summary>
        public ACMSPluginInfoAttribute(string version, string name, string manufacturer, string id, params string[] groups)
        {
            PluginVersion = version;
            PluginName = name;
            PluginManufacturer = manufacturer;
            PluginId = id;
            PluginGroups = groups;
        }

        public string PluginId { get; }

        public string PluginVersion { get; }

        public string PluginName { get; }

        public string PluginManufacturer { get; }

        public string[] PluginGroups { get; }
    }
}
