namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Defines the manager of a system's connection to its access control server.
    /// </summary>
    public interface IACMSConnectionManager
    {
    }
}
