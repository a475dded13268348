namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Defines a manager for commands on the access control server.
    /// </summary>
    public interface IACMSCommandManager
    {
        /// <summary>
        /// Executes the command as the configured service account on the ACS.
        /// </summary>
        /// <param name="operationableInstanceId">The operational instance identifier.</param>
        /// <param name="commandTypeId">The command type identifier.</param>
        /// <returns></returns>
        ACMSCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId);

        /// <summary>
        /// Executes a command with personalized credentials, derived from the incoming request security token that AC client sends along
        /// with device unlock requests.
        /// </summary>
        /// <param name="operationableInstanceId">The operationable instance id.</param>
        /// <param name="commandTypeId">The command type id.</param>
        /// <returns></returns>
        ACMSCommandResult ExecutePersonalizedCommand(string operationableInstanceId, string commandTypeId, string userName, string password);
    }
}
