namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// This interface provides the information that uniquely identifies a plugin.
    /// </summary>
    public interface IACMSPluginInfo
    {
        /// <summary>
        /// Exposed as a string, while the container's dictionary keys plugins by Guid.
        /// </summary>
        string PluginId { get; }

        string PluginVersion { get; }

        string PluginName { get; }

        string PluginManufacturer { get; }

        string[] PluginGroups { get; }
    }
}
