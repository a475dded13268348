/*
 * Sends commands to CCure units and reports the outcome as an ACMSCommandResult. ExecuteCommand
 * uses the system's shared web client. ExecutePersonalizedCommand builds a short-lived client with
 * the caller's credentials, logs in, and disposes it after the command. Both end in the private
 * helper. The helper turns the command and instance ids into a CCure action type and a target
 * unit, then sends the action synchronously. Errors from login or from sending the action come
 * back as a false result holding the exception message.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;
using DNLogging = Calbevia.DotNet.Logging;
using VideoOS.CCure9k.Client;
using CCure9kAcmServerPlugin.Configuration;
using System.Collections.Generic;
using CCure9kAcmServerPlugin.Identifiers;
using VideoOS.CCure9k.Client.Model;

namespace CCure9kAcmServerPlugin.Managers
{
    public class CommandManager : IACMSCommandManager
    {
        /// <summary>
        /// Shared system context: each call reads its long-lived CCureWebClient or its connection
        /// Properties.
        /// </summary>
        private AcSystem _system;

        public CommandManager(AcSystem system)
        {
            _system = system;
        }

        public ACMSCommandResult ExecuteCommand(
            string operationableInstanceId,
            string commandTypeId)
        {
            // If the system has no client yet, the helper returns a "Not connected" failure
            // instead of throwing.
            return ExecuteCommand(operationableInstanceId, commandTypeId, _system.CCureWebClient);
        }

        public ACMSCommandResult ExecutePersonalizedCommand(
            string operationableInstanceId,
            string commandTypeId,
            string userName,
            string password)
        {
            // The server address, port and HTTPS flag come from the system, but the credentials
            // are the caller's. The using block disposes the client on every return path,
            // including the login-failure return.
            using (var webClient = new CCureWebClient(
                    _system.Properties.Address,
                    userName,
                    password,
                    _system.Properties.Port,
                    _system.Properties.UseHttps))
            {
                try
                {
                    // Blocks on the async login. If it fails, the command is never sent and the
                    // result carries "Login Failed!" followed by the exception message.
                    webClient.LoginAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    return new ACMSCommandResult(false, "Login Failed!" + System.Environment.NewLine + ex.Message);
                } 

                return ExecuteCommand(operationableInstanceId, commandTypeId, webClient);
            }
        }

        private static ACMSCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId, CCureWebClient client)
        {
            Logger.Trace("AcSystem.ExecuteCommand()");
            Logger.Debug("AcSystem.ExecuteCommand() - operationableInstanceId:{0}, commandTypeId:{1}", operationableInstanceId, commandTypeId);

            // Only the shared-client path can reach this, because the personalized path always
            // passes a newly constructed client.
            if (client == null)
            {
                return new ACMSCommandResult(false, "Not connected to CCure.");
            }

            // Parsing happens outside any try block, so exceptions from either FromACMSId call
            // reach the caller rather than becoming a false result.
            string ccureActionType = CommandIdentifier.FromACMSId(commandTypeId).CCureActionType;
            UnitIdentifier unitId = UnitIdentifier.FromACMSId(operationableInstanceId);

            CCureActionBody actionBody = new CCureActionBody();
            actionBody.SourceName = VideoOS.CCure9k.Client.CCureWebClient.ClientName;
            // Names and values are parallel lists: index 0 pairs TargetType with the unit's object
            // type, and index 1 pairs TargetID with its object ID as text.
            actionBody.PropertyNames = new List<string> { "TargetType", "TargetID" };
            actionBody.PropertyValues = new List<string> { unitId.CCureObjectType, unitId.CCureObjectID.ToString() };

            try
            {
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so ex.Message is the server-side error text.
                client.ExecuteActionAsync(ccureActionType, actionBody).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                return new ACMSCommandResult(false, ex.Message);
            }

            // Success carries an empty message.
            return new ACMSCommandResult(true, string.Empty);
        }

        private static ILog Logger { get; } = LogManager.GetLogger(typeof(CommandManager));
    }
}
