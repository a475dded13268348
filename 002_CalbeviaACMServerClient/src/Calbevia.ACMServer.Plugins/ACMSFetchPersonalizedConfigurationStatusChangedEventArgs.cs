using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains information about why the fetch full configuration, personalized process was triggered by the SLC.
    /// </summary>
    [DataContract]
    public class ACMSFetchPersonalizedConfigurationStatusChangedEventArgs : ACMSFetchConfigurationStatusChangedEventArgs
    {
        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchPersonalizedConfigurationStatusChangedEventArgs"/> with the minimum information.
        /// </summary>
        /// <param name="id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid id, Uri uriServer)
        {
            // There is no explicit base call, so the base parameterless constructor runs first. It
            // invokes Initialize, including the override below, before these assignments.
            SystemId = id;
            BaseUri = uriServer;
        }

        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchPersonalizedConfigurationStatusChangedEventArgs"/> with information about the ongoing configuration process.
        /// </summary>
        /// <param name="id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        /// <param name="progress">A value between 0 and 1 that indicates how far the execution has proceeded. 1 Indicating 100% and a 0 indicates start.</param>
        /// <param name="progressMessage">The human readable progress message.</param>
        /// <param name="userName">The user's user name in the SLC.</param>
        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid id, Uri uriServer, double progress, string progressMessage, string userName)
            : base(id, uriServer, progress, progressMessage)
        {
            // The base constructor has already run Initialize, which set UserName to empty. This
            // assignment replaces that value.
            UserName = userName;
        }

        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchPersonalizedConfigurationStatusChangedEventArgs"/> with information about a failure to configure the plugin.
        /// </summary>
        /// <param name="id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        /// <param name="errorMessage">A message that describes what caused the failure.</param>
        /// <param name="userName">The user's user name in the SLC.</param>
        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid id, Uri uriServer, string errorMessage, string userName)
            : base(id, uriServer, errorMessage)
        {
            UserName = userName;
        }

        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchPersonalizedConfigurationStatusChangedEventArgs"/> with information about the configuration.
        /// </summary>
        /// <param name="id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        /// <param name="config">The supplied configuration of the system.</param>
        /// <param name="userName">The user's user name in the SLC.</param>
        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs(Guid id, Uri uriServer, ACMSConfiguration config, string userName, string configVersion = null)
            : base(id, uriServer, config)
        {
            UserName = userName;
            // configVersion is null when omitted, which is the same value Initialize leaves, so
            // both paths agree.
            ConfigVersion = configVersion;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ACMSFetchPersonalizedConfigurationStatusChangedEventArgs()
        { }

        /// <summary>
        /// Gets the user's user name in the SLC.
        /// </summary>
        [DataMember]
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Version text for the supplied configuration. It is null unless passed to the
        /// configuration constructor or set later.
        /// </summary>
        [DataMember]
        public string ConfigVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        protected override void Initialize()
        {
            // This is called from the base constructor, before any constructor body of this class.
            // Values set here are therefore overwritten by those bodies. base.Initialize must
            // still be called so the shared defaults are set.
            base.Initialize();
            // Empty rather than null, so an instance built without a user name still holds a
            // string.
            UserName = string.Empty;
            ConfigVersion = null;
        }
    }
}
