using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Path = System.IO.Path;
using Constants = CCure9kAcmServerPlugin.Constants;
using CCure9kAcmServerPlugin.Identifiers;


namespace CCure9kAcmServerPlugin
{
    /// <summary>
    /// This class is the entry point for the ACM Server plug-in. It exposes the ACM Server information
    /// such as the plugin definition, icons, etceterea.
    /// </summary>
    public class Plugin : ACMSPlugin
    {
        #region Private fields

        private const string EmbeddedResourcesPrefix = "CCure9kAcmServerPlugin.Resources.";

        private static readonly ILog s_oLogger = LogManager.GetLogger(typeof(Plugin));
        private string m_Name = null;
        private string m_Version = null;
        private string _buildId = null;
        private List<ACMSCategoryInfo> m_Categories = null;
        private IEnumerable<ACMSIcon> m_Icons = null;
        private ConcurrentDictionary<Guid, ACMSSystem> m_systemsById = new ConcurrentDictionary<Guid, ACMSSystem>();

        #endregion

        #region Private Properties

        private static ILog Logger
        {
            get { return s_oLogger; }
        }

        #endregion

        #region Public Properties

        internal static Plugin Instance { get; private set; }

        #endregion

        #region Constructor

        public Plugin()
        {
            // Instance holds the most recently constructed plugin; PluginDefinition's static
            // constructor creates the one in use.
            Instance = this;

            ServerConnectedStateId = StateTypeIdentifier.StateTypeServerConnectedId;
            ServerDisconnectedStateId = StateTypeIdentifier.StateTypeServerDisconnectedId;

            ServerConnectedEventId = AcSystem.EventTypeServerConnected.Id;
            ServerDisconnectedEventId = AcSystem.EventTypeServerDisconnected.Id;
        }

        #endregion

        /// <summary>
        /// Only the first registered system is used, and it is null until CreateSystem runs and
        /// after Close. With several systems, "first" follows dictionary enumeration, not creation
        /// order.
        /// </summary>
        internal AcSystem AcSystem => m_systemsById.Values.Count > 0 ? (AcSystem)m_systemsById.Values.First() : null;
        public static string AppLocalPath
        {
            get
            {
                var specialFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // The folder is created on any read where it is missing, so callers can write to
                // the returned path directly.
                var destinationPath = Path.Combine(specialFolder, "VideoOS", "ServiceHost", "Services", "VideoOSACMServerService", "Plugins", "CCure9kAcmServerPlugin");
                if (!Directory.Exists(destinationPath))
                    Directory.CreateDirectory(destinationPath);
                return destinationPath;
            }
        }

        #region ACMSPlugin implementation

        /// <summary>
        /// Returns a dictionary of the ACMS systems using the Id as the key for each system.
        /// </summary>
        public override ConcurrentDictionary<Guid, ACMSSystem> SystemsById
        {
            get { return m_systemsById; }
        }

        private Guid m_PluginDefId = Guid.Empty;
        public override Guid PluginDefId
        {
            get
            {
                // Guid.Empty marks "not yet computed". The id is derived from Name, which contains
                // the host name, so it changes when the host is renamed.
                if (Guid.Empty == m_PluginDefId)
                {
                    m_PluginDefId = ACMSPluginDefinition.ComputeUniqueId("PluginDefinition", Name);
                }

                return m_PluginDefId;
            }
        }

        private Guid m_Id = Guid.Empty;
        /// <summary>
        /// A unique ID associated with this plugin instance. Must be unique between all instances,
        /// even instances of the same plugin. A hash of a unique instance name such as the name of
        /// the server host machine is the recommended mechanism for computing this value.
        /// </summary>
        public override Guid Id
        {
            get
            {
                if (Guid.Empty == m_Id)
                {
                    // The "Plugin" prefix keeps this id apart from PluginDefId, which is computed
                    // from the same name.
                    m_Id = ACMSPluginDefinition.ComputeUniqueId("Plugin", Name);
                }

                return m_Id;
            }
        }

        /// <summary>
        /// Human-readable name for the plug-in, made of manufacturer, product and host name.
        /// </summary>
        public override string Name
        {
            get
            {
                if (m_Name == null)
                {
                    // Gives a name such as "Tyco-CCure9000-" followed by the DNS host name
                    // resolved in PluginDefinition.
                    m_Name = $"{AssemblyInfo.PluginDefinitionName}-{AssemblyInfo.PluginName}-{PluginDefinition.HostEntry.HostName}";
                }

                return m_Name;
            }
        }

        /// <summary>
        /// The version of the plugin. Standard .NET Version type.
        /// </summary>
        public override string Version
        {
            get
            {
                if (m_Version == null)
                {
                    FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                    m_Version = fvi.FileVersion;
                }
                return m_Version;
            }
        }

        public override string BuildId
        {
            get
            {
                if (_buildId == null)
                {
                    var assm = Assembly.GetExecutingAssembly();
                    var attrs = assm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
                    if (attrs != null && attrs.Count() > 0)
                    {
                        _buildId = (attrs[0] as AssemblyInformationalVersionAttribute)?.InformationalVersion;
                    }

                    if (_buildId == null)
                    {
                        // The literal "null" is cached so the attribute lookup runs once and
                        // callers never receive a null reference.
                        _buildId = "null";
                    }
                }

                return _buildId;
            }
        }

        public override IEnumerable<ACMSCategoryInfo> Categories
        {
            get
            {
                if (m_Categories == null)
                {
                    // Reading this before a system is created throws, because AcSystem is null
                    // then. The result is cached and not refreshed later.
                    m_Categories = AcSystem.GetAllCategories();
                }
                return m_Categories;
            }
        }

        /// <summary>
        /// Returns a list of plug-in provided icons. Please use the plugin name and a descriptor
        /// in the icon keys to guarantee uniqueness. For example
        /// "plugins/vendor-tyco-plugin|unit-type-door"
        ///
        /// </summary>
        public override IEnumerable<ACMSIcon> Icons
        {
            get
            {
                if (m_Icons == null)
                {
                    Assembly oAsm = Assembly.GetExecutingAssembly();

                    // The query is deferred, so every enumeration (including the Count in the
                    // trace below) re-reads the resource names and builds new ACMSIcon objects.
                    // The loader is given the full resource name s, which
                    // GetManifestResourceStream needs, while the key has the prefix stripped.
                    m_Icons = oAsm.GetManifestResourceNames()
                        .Where(s => s.StartsWith(EmbeddedResourcesPrefix))
                        .Select(s => new ACMSIcon(Id,
                                                  GetIconKeyFromResourceName(s),
                                                  GetMediaTypeFromResourceName(s),
                                                  () => GetIconByKey(s)));
                }

                Logger.Trace("Plugin.Icons : {0} icons returned", m_Icons == null ? 0 : m_Icons.Count());

                return m_Icons;
            }
        }

        /// <summary>
        /// The list of ACMSPropertyDefinitions. This is a collection of all properties this plug-in
        /// can support in its ACMSSystem, ACMSUnit, and ACMSEvent instances.
        /// </summary>
        public override IEnumerable<ACMSPropertyDefinition> PropertyDefinitions
        {
            get
            {
                return SystemProperties.PropertyDefinitions;
            }
        }

        /// <summary>
        /// List of all the system ids.
        /// </summary>
        public override IEnumerable<Guid> SystemIds
        {
            get
            {
                return m_systemsById.Keys;
            }
        }



        #endregion

        #region ACMSPlugin Exposed Methods

        /// <summary>
        /// Initializes all systems and any required member variables.
        /// </summary>
        public override void Init()
        {
            Logger.Trace("Plugin.Init() : {0}", Version);
        }

        /// <summary>
        /// Creates the system with the given id and registers it in SystemsById.
        /// </summary>
        public override Guid CreateSystem(Guid systemId)
        {
            Logger.Trace("Plugin.CreateSystem({0})", systemId);
            // Creating an existing id keeps the system already registered and still returns the
            // id. Under concurrent calls the factory may run more than once, and only one result
            // is kept.
            m_systemsById.GetOrAdd(systemId, id => new AcSystem(id));
            return systemId;
        }

        /// <summary>
        /// Closes all systems and does any additional clean-up.
        /// </summary>
        public override void Close()
        {
            Logger.Trace("Plugin.Close()");

            foreach (KeyValuePair<Guid, ACMSSystem> entry in m_systemsById)
            {
                entry.Value.Close(false);
            }
            // Clearing after closing also makes AcSystem null, so Categories and
            // ValidateProperties need a new CreateSystem call first.
            m_systemsById.Clear();
        }

        /// <summary>
        /// Return an image by key.
        /// </summary>
        /// <param name="imageKey">The key of the icon as specified in ACMSIcon.Key</param>
        /// <returns></returns>
        public override Stream GetIconByKey(string imageKey)
        {
            Logger.Trace("Plugin.GetIconByKey()");

            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            if (null != currentAssembly && !string.IsNullOrEmpty(imageKey))
            {
                // Returns null when no resource has this name; Stream.Null is returned only for a
                // null or empty key.
                return currentAssembly.GetManifestResourceStream(imageKey);
            }
            return Stream.Null;
        }

        public override ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties)
        {
            Logger.Trace("Plugin.ValidateProperties()");
            ACMSPropertyValidationResult result = new ACMSPropertyValidationResult();
            string errorText;
            // Credentials are checked against the first system only, which must already exist.
            if (!AcSystem.IsValidCredentials(properties, out errorText))
            {
                result.ValidatedOk = false;
                result.ErrorText = errorText;
            }
            return result;
        }

        #endregion

        #region private methods

        private string GetMediaTypeFromResourceName(string strName)
        {
            string mediaType = "application/octet-stream";
            string extension = System.IO.Path.GetExtension(strName);
            // The match is case-sensitive, so ".PNG" falls back to application/octet-stream.
            switch (extension)
            {
                case ".ico":
                    mediaType = "image/x-icon";
                    break;
                case ".jpg":
                case ".jpeg":
                    mediaType = "image/jpeg";
                    break;
                case ".gif":
                    mediaType = "image/gif";
                    break;
                case ".png":
                    mediaType = "image/png";
                    break;
                case ".bmp":
                    mediaType = "image/bmp";
                    break;
            }

            return mediaType;
        }

        private string GetIconKeyFromResourceName(string strName)
        {
            // Every occurrence of the prefix is removed, not just the leading one;
            // "CCure9kAcmServerPlugin.Resources.door.png" becomes "door.png".
            return strName.Replace(EmbeddedResourcesPrefix, "");
        }

        #endregion
    }
}
