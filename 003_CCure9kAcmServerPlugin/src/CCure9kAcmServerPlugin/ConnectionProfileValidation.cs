/*
 * Validates a connection profile entered in ACM. Each field is checked by a typed validator, and
 * only if every field passes is a real login attempted against CCure with the entered values.
 * Failures are collected in ErrorMessages.
 */
using Calbevia.ACMServer.Plugins;
using System;
using VideoOS.CCure9k.Client;
using Calbevia.ACMServer.Permissions.Common;
using Calbevia.ACMServer.PluginTools.ConnectionProfile;
using Calbevia.DotNet.Logging;

namespace CCure9kAcmServerPlugin
{
    public class ConnectionProfileValidation : ValidationWrapper
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(ConnectionProfileValidation));

        #region ValidationWrapper override

        public override bool Validate()
        {
            var properties = GetFilledPropertiesFromXmlEntity();

            // Results from any previous run are cleared, so only this run's errors remain.
            ErrorMessages?.Clear();
            EditableProperties?.Clear();

            // The port is checked as a 16-bit value and the polling interval as a byte, so 0 to
            // 255 seconds.
            var validators = new ACMSProperty_ValidatorBase[]
            {
                new Validator_StringLength(Constants.CONN_PROFILE_NAME__LABEL, Constants.CONN_PROFILE_NAME__DESC, false, null, false, true, false),
                new Validator_StringLength(Constants.VICTOR_WEBSERVICE_MACHINE_NAME__LABEL, Constants.VICTOR_WEBSERVICE_MACHINE_NAME__DESC, true, null, false, true, false),
                new Validator_UInt16(Constants.VICTOR_WEBSERVICE_MACHINE_PORT__LABEL, Constants.VICTOR_WEBSERVICE_MACHINE_PORT__DESC, true, false, false, false),
                new Validator_Bool(Constants.VICTOR_WEBSERVICE_MACHINE_HTTPS__LABEL, Constants.VICTOR_WEBSERVICE_MACHINE_HTTPS__DESC, true, false, false),
                new Validator_StringLength(Constants.VICTOR_WEBSERVICE_USER_NAME__LABEL, Constants.VICTOR_WEBSERVICE_USER_NAME__DESC, true, null, false, true, false),
                new Validator_StringLength(Constants.VICTOR_WEBSERVICE_PASSWORD__LABEL, Constants.VICTOR_WEBSERVICE_PASSWORD__DESC, true, null, true, true, false),
                new Validator_Bool(Constants.DIAGNOSTICS_PERFORMANCE_METRICS__LABEL, Constants.DIAGNOSTICS_PERFORMANCE_METRICS__DESC, false, false, false),
                new Validator_Byte(Constants.STATES_POLLING_INTERVAL_SECONDS__LABEL, Constants.STATES_POLLING_INTERVAL_SECONDS__DESC, false, 0, byte.MaxValue, false, true),
            };

            if (properties != null)
            {
                var isValid = true;

                foreach (var validator in validators)
                {
                    // Uses &= rather than &&, so every validator runs and reports its error even
                    // after an earlier one has failed.
                    isValid &= Validate(validator, properties);
                }

                // The login is tried only when all fields are valid, which avoids a network call
                // with incomplete values. A failed login adds an error carrying the flattened
                // exception message.
                if (isValid && !AcSystem.IsValidCredentials(properties, out var errorMsg))
                {
                    ErrorMessages?.Add(new Core.Status(ErrorState.Error, "Failed to authenticate to CCure web services using credentials provided. Exception: " + errorMsg));
                    isValid = false;
                }

                return isValid;
            }

            // Without filled properties nothing can be checked, so validation fails without adding
            // messages.
            return false;
        }

        #endregion ValidationWrapper override

        #region Base class implementation.

        protected override bool RequireUserIdentity()
        {
            return false;
        }

        #endregion Base class implementation.
    }
}
