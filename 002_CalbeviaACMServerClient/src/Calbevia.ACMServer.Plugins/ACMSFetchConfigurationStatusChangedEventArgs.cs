using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains information about why the fetch configuration process was triggered by the SLC.
    /// </summary>
    [DataContract]
	public class ACMSFetchConfigurationStatusChangedEventArgs : EventArgs
	{
        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchConfigurationStatusChangedEventArgs"/> with the minimum information.
        /// </summary>
        /// <param name="Id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid Id, Uri uriServer)
            : this()
        {
            // Assigned after this() so these values replace the defaults set by Initialize.
            SystemId = Id;
            BaseUri = uriServer;
        }

        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchConfigurationStatusChangedEventArgs"/> with information about the ongoing configuration process.
        /// </summary>
        /// <param name="Id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        /// <param name="progress">A value between 0 and 1 that indicates how far the execution has proceeded. 1 Indicating 100% and a 0 indicates start.</param>
        /// <param name="progressMessage">The human readable progress message.</param>
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid Id, Uri uriServer, double progress, string progressMessage)
            : this()
        {
            SystemId = Id;
            BaseUri = uriServer;
            // Stored as given, with no range check against the 0 to 1 scale.
            Progress = progress;
            ProgressMessage = progressMessage;
        }

        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchConfigurationStatusChangedEventArgs"/> with information about a failure to configure the plugin.
        /// </summary>
        /// <param name="Id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        /// <param name="errorMessage">A message that describes what caused the failure.</param>
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid Id, Uri uriServer, string errorMessage)
            : this()
        {
            SystemId = Id;
            BaseUri = uriServer;
            // A non-empty ErrorMessage marks the fetch as failed, and Configuration keeps the null
            // that Initialize set.
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Creates and initializes a new instance of <see cref="ACMSFetchConfigurationStatusChangedEventArgs"/> with information about the configuration.
        /// </summary>
        /// <param name="Id">The system id.</param>
        /// <param name="uriServer">The uri to the SLC system.</param>
        /// <param name="config">The supplied configuration of the system.</param>
        public ACMSFetchConfigurationStatusChangedEventArgs(Guid Id, Uri uriServer, ACMSConfiguration config)
            : this()
        {
            SystemId = Id;
            BaseUri = uriServer;
            // ErrorMessage keeps the empty value from Initialize, which marks this as a successful
            // fetch carrying a configuration.
            Configuration = config;
        }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public ACMSFetchConfigurationStatusChangedEventArgs():base()
        {
            // Every other constructor chains here first, so Initialize sets the defaults before
            // their bodies overwrite them. Because Initialize is virtual, a derived override also
            // runs before the derived constructor body.
            Initialize();
        }

        /// <summary>
        /// Initializes the instance.
        /// </summary>
        protected virtual void Initialize()
        {
            // Each instance gets a fresh random id by default. Every constructor that takes an Id
            // replaces it right after this runs.
            SystemId = Guid.NewGuid();
            BaseUri = null;
            Configuration = null;
            // Empty, not null, because an empty ErrorMessage is what marks a successful fetch.
            ErrorMessage = string.Empty;
            // Progress runs from 0 at the start to 1 at the end; for example, 0.5 means halfway.
            // Nothing here clamps values outside that range.
            Progress = 0;
            ProgressMessage = string.Empty;
        }

        /// <summary>
        /// Gets or sets the id the system.
        /// </summary>
        [DataMember]
        public Guid SystemId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Uri of the external system.
        /// </summary>
        [DataMember]
        public Uri BaseUri
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the configuration of the system.
        /// </summary>
        /// <remarks>The configuration will be null if <see cref="ErrorMessage"/> is set.</remarks>
        [DataMember]
        public ACMSConfiguration Configuration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a message that describes why the fetch configuration process caused an error, if any. 
        /// </summary>
        /// <remarks>An empty error message means that the process was successful and the <see cref="Configuration"/> is set. It is not successful if the message is not empty.</remarks>
        [DataMember]
        public string ErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets how far the process has come since last progess update.
        /// </summary>
        [DataMember]
        public double Progress
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets a message that stated what the fetch configuration process is doing at present.
        /// </summary>
        [DataMember]
        public string ProgressMessage
        {
            get;
            set;
        }
    }
}
