using CCure9kAcmServerPlugin.Identifiers;
using CCure9kAcmServerPlugin.VideoSystem;
using Calbevia.ACMServer.Core;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.RequestHandler;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using VideoOS.CCure9k.Client.Model;

namespace CCure9kAcmServerPlugin.Managers
{
    class StateManager : ACMSStateManager
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(StateManager));

        public StateManager(AcSystem acsSystem)
            : base(acsSystem)
        {
            _eventManager = ACMSystem.EventManager as EventManager;
            _acsSystem = acsSystem;
        }

        internal void StartStatePollingTask()
        {
            Logger.Debug("StateManager.StartStatePollingTask()");

        }

        internal void StopStatePollingTask()
        {
            Logger.Debug("StateManager.StopStatePollingTask()");
        }

        private readonly AcSystem _acsSystem;
        private readonly EventManager _eventManager;
    }
}
