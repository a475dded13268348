/*
 * Builds the plug-in definition that the host loads through PluginContainer. The container's
 * static constructor reads its own ACMSPluginInfo attribute and creates one shared
 * PluginDefinition. The static constructor of PluginDefinition looks up the DNS host entry for the
 * machine name and then creates the single Plugin, stored under its Id. The order of these two
 * steps matters, because the plugin's Name, and so its Id, uses HostEntry.HostName. Name, Id,
 * Manufacturer and Version are computed on every read, and their setters are empty, so assignments
 * have no effect.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;

namespace CCure9kAcmServerPlugin
{
    /// <summary>
    /// The version, the name texts and the definition GUID in these arguments repeat the constants
    /// in AssemblyInfo.
    /// </summary>
    [ACMSPluginInfo("1.0.0.0", "Tyco", "Tyco", "0582f224-f517-472c-86b3-934c99fb6efb", "Tyco")]
    public class PluginContainer : IACMSPluginContainer
    {
        #region Private Fields

        private static readonly ILog s_oLogger = LogManager.GetLogger(typeof(PluginContainer));

        #endregion

        #region Private Properties

        private static ACMSPluginInfoAttribute PluginDefinitionInfo { get; set; }

        private static PluginDefinition InternalPluginDefinition { get; set; }

        private static ILog Logger
        {
            get { return s_oLogger; }
        }

        #endregion

        static PluginContainer()
        {
            // FirstOrDefault gives null if the attribute is missing from the type.
            PluginDefinitionInfo = typeof(PluginContainer).GetCustomAttributes(typeof(ACMSPluginInfoAttribute), false).Cast<ACMSPluginInfoAttribute>().FirstOrDefault();

            // The definition is static, so every container instance returns the same object.
            InternalPluginDefinition = new PluginDefinition();
        }

        #region IACMSPluginContainer implementation

        public ACMSPluginDefinition PluginDefinition
        {
            get { return InternalPluginDefinition; }
        }

        public IDictionary<Guid, ACMSPlugin> PluginsById
        {
            // The name is fully qualified because this class's own PluginDefinition property hides
            // the type name.
            get { return CCure9kAcmServerPlugin.PluginDefinition.PluginsById; }
        }

        /// <summary>
        /// The base addresses are ignored, and nothing is initialized here.
        /// </summary>
        public void Initialize(IEnumerable<string> astrBaseAddresses)
        {
        }

        public void Shutdown()
        {
            Logger.Info("CCure9kAcmServerPlugin plugin has shutdown.");
        }

        #endregion
    }

    class PluginDefinition : ACMSPluginDefinition
    {
        #region Private fields
        private static readonly ILog s_oLogger = LogManager.GetLogger(typeof(PluginDefinition));
        /// <summary>
        /// This dictionary is filled once, in the static constructor, and is exposed only through
        /// the read-only wrapper below.
        /// </summary>
        private static Dictionary<Guid, ACMSPlugin> m_pluginsById = new Dictionary<Guid, ACMSPlugin>();
        private static ReadOnlyDictionary<Guid, ACMSPlugin> m_pluginsByIdReadOnly = null;
        private static IPHostEntry m_hostEntry = null;
        #endregion

        #region Private Properties
        private static ILog Logger
        {
            get { return s_oLogger; }
        }
        #endregion

        /// <summary>
        /// Create the plug-ins we support. Currently only one.
        /// </summary>
        static PluginDefinition()
        {
            // This line must run before new Plugin(), because the plugin's Name reads
            // HostEntry.HostName. With the order swapped, HostEntry would still be null. If the
            // DNS lookup throws, the failure surfaces as a TypeInitializationException on first
            // use of the type.
            m_hostEntry = Dns.GetHostEntry(Environment.MachineName);
            Plugin plugin = new Plugin();
            // Exactly one plugin is registered, keyed by its computed Id.
            m_pluginsById.Add(plugin.Id, plugin);
        }

        /// <summary>
        /// Host entry
        /// </summary>
        public static IPHostEntry HostEntry { get { return m_hostEntry; } }

        /// <summary>
        /// List of supported plugins
        /// </summary>
        public static IDictionary<Guid, ACMSPlugin> PluginsById
        {
            get
            {
                // The wrapper is created on first read. It is a live view over m_pluginsById, so
                // it reflects the dictionary's contents.
                if ( m_pluginsByIdReadOnly == null)
                {
                    m_pluginsByIdReadOnly = new System.Collections.ObjectModel.ReadOnlyDictionary<Guid, ACMSPlugin>(m_pluginsById);
                }

                return m_pluginsByIdReadOnly;
            }
        }

        /// <summary>
        /// ID must be unique
        /// </summary>
        public override Guid Id
        {
            get
            {
                // The same arguments are used by Plugin.PluginDefId, so the definition and the
                // plugin report matching definition ids.
                return ACMSPluginDefinition.ComputeUniqueId("PluginDefinition", Name);
            }

            set { }
        }

        /// <summary>
        /// Name the plugin-definition. Also used for ID.
        /// </summary>
        public override string Name
        {
            get
            {
                // For a host named srv01, the result is
                // "{PluginDefinitionName}-{PluginName}-srv01", which is the same format
                // Plugin.Name uses.
                return $"{AssemblyInfo.PluginDefinitionName}-{AssemblyInfo.PluginName}-{HostEntry.HostName}";
            }
            set { }
        }

        /// <summary>
        /// Manufacturer of plugin, e.g. Tyco
        /// </summary>
        public override string Manufacturer
        {
            get
            {
                return "Tyco";
            }
            set { }
        }

        /// <summary>
        /// Version, i.e 1.0.0.0
        /// </summary>
        public override string Version
        {
            get
            {
                // The file version is read on every call, unlike Plugin.Version, which caches it
                // after the first read.
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return fvi.FileVersion;
            }
            set{}
        }

        public override IEnumerable<ACMSPluginBase> Plugins { get { return PluginsById.Values; } set { } }

        /// <summary>
        /// Each plugin is closed, but the dictionary is not cleared, so the same plugin objects
        /// stay registered.
        /// </summary>
        public override void Close()
        {
            foreach(ACMSPlugin plugin in m_pluginsById.Values)
            {
                plugin.Close();
            }
        }
    } // class PluginDefinition
}
