namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Defines the manager through which a system reports its events (see <see cref="ACMSSystemEvents"/>).
    /// </summary>
    public interface IACMSEventManager
    {
    }
}
