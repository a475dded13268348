/*
 * Implements the connection-manager interface by holding the AcSystem passed in and a logger for
 * this class.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using DNLogging = Calbevia.DotNet.Logging;

namespace CCure9kAcmServerPlugin.Managers
{
    public class ConnectionManager : IACMSConnectionManager
    {
        private AcSystem _system;

        public ConnectionManager(AcSystem system)
        {
            _system = system;
        }

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(ConnectionManager));
    }
}
