using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// A system of a plugin: the connection to one access control server, with the managers that serve it.
    /// <para>Plugins derive from it and override what they support.</para>
    /// </summary>
    [DataContract]
    public class ACMSSystem
    {
        /// <summary>
        /// The unique identifier of the system.
        /// </summary>
        [DataMember]
        public virtual Guid Id { get; set; }

        /// <summary>
        /// The configuration that the system uses.
        /// </summary>
        [IgnoreDataMember]
        public virtual ACMSConfiguration CurrentConfiguration { get; set; }

        /// <summary>
        /// The external commands defined by the system.
        /// </summary>
        [DataMember]
        public virtual IEnumerable<ACMSExternalCommand> ExternalCommands { get; set; } = Enumerable.Empty<ACMSExternalCommand>();

        /// <summary>
        /// Whether the system overrides the images of credential holders.
        /// </summary>
        [DataMember]
        public virtual bool CredentialHolderImageOverrideEnabled { get; set; }

        /// <summary>
        /// Whether the system supports the SearchCredentialHolders operation.
        /// </summary>
        [DataMember]
        public virtual bool CredentialHolderSearchSupported { get; set; }

        /// <summary>
        /// Whether the system supports personalized logins (commands and configuration with the user's own credentials).
        /// </summary>
        [IgnoreDataMember]
        public virtual bool PersonalizedLoginSupported => false;

        /// <summary>
        /// The managers are set only by derived systems, and this class leaves them all null. A
        /// host call that reaches a manager the system never set fails there.
        /// </summary>
        [IgnoreDataMember]
        public IACMSCommandManager CommandManager { get; protected set; }

        [IgnoreDataMember]
        public IACMSConfigurationManager ConfigurationManager { get; protected set; }

        [IgnoreDataMember]
        public IACMSConnectionManager ConnectionManager { get; protected set; }

        [IgnoreDataMember]
        public IACMSCredentialHolderManager CredentialHolderManager { get; protected set; }

        [IgnoreDataMember]
        public IACMSEventManager EventManager { get; protected set; }

        [IgnoreDataMember]
        public IACMSStateManager StateManager { get; protected set; }

        /// <summary>
        /// Fired when the host starts to close the system.
        /// </summary>
        public virtual event EventHandler<EventArgs> Closing;

        /// <summary>
        /// Initializes the system with its configuration.
        /// </summary>
        public virtual void Init(ACMSConfiguration acConfiguration)
        {
            // This only stores the configuration. An override that skips base must set
            // CurrentConfiguration itself.
            CurrentConfiguration = acConfiguration;
        }

        /// <summary>
        /// Closes the system.
        /// </summary>
        public virtual void Close(bool fFireCloseEvent = true)
        {
            // Passing false closes without raising Closing. This base version does nothing else on
            // close.
            if (fFireCloseEvent)
            {
                Closing?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Sets the connection properties of the system.
        /// </summary>
        public virtual void SetProperties(IEnumerable<ACMSProperty> properties)
        {
        }

        /// <summary>
        /// Checks a user's own credentials against the access control server.
        /// </summary>
        public virtual bool ValidateUserCredentials(string userName, string password)
        {
            // By default every user's credentials are rejected, which matches
            // PersonalizedLoginSupported being false.
            return false;
        }

        /// <summary>
        /// Called when an alarm of the system changes in the host.
        /// </summary>
        public virtual void AlarmChanged(ACMSAlarmChangedEventArgs e)
        {
        }

        /// <summary>
        /// Connects the system to its access control server.
        /// </summary>
        public virtual void Connect()
        {
        }

        /// <summary>
        /// Disconnects the system from its access control server.
        /// </summary>
        public virtual void Disconnect()
        {
        }
    }
}
