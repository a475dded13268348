using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The connection state is read synchronously and per-instance states asynchronously. Both use
    /// ACMSState, the type the client persists as LastServerState.
    /// </summary>
    public interface IACMSStateManager
    {
        /// <summary>
        /// Gets the access control server connection state.
        /// </summary>
        /// <returns></returns>
        ACMSState GetServerConnectionState();

        /// <summary>
        /// Gets a enumerated list of access control system states.
        /// </summary>
        /// <param name="operationableInstanceIds">The operationable instance ids.</param>
        /// <returns>An enumerable set of access control states.</returns>
        Task<IEnumerable<ACMSState>> GetStatesAsync(IEnumerable<string> operationableInstanceIds);
    }
}
