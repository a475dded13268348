using System;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Defines the access control plugin container.
    /// </summary>
    public interface IACMSPluginContainer
    {
        /// <summary>
        /// Gets the plugin definition.
        /// </summary>
        /// <value>
        /// The plugin definition.
        /// </value>
        ACMSPluginDefinition PluginDefinition { get; }

        /// <summary>
        /// Gets a dictionary that is keyed by plugin id to the mapped plugin.
        /// </summary>
        /// <value>
        /// The plugins by identifier.
        /// </value>
        IDictionary<Guid, ACMSPlugin> PluginsById { get; }

        /// <summary>
        /// Initializes the container using the specified base addresses.
        /// </summary>
        /// <param name="baseAddresses">The base addresses.</param>
        void Initialize(IEnumerable<string> baseAddresses);

        /// <summary>
        /// Shuts down the plugin container.
        /// </summary>
        void Shutdown();
    }
}
