using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The <see cref="ACMSPlugin"/> are the center point of data and functionality of a technology integration. 
    /// This is the root in the hierarchy for the data model of the Access Control framework.
    /// </summary>
    [DataContract]
    public class ACMSPlugin:ACMSPluginBase
    {
        /// <summary>
        /// A unique Id for the kind of <see cref="ACMSPlugin"/>, so that they can be differentiated from one another.
        /// </summary>
        [DataMember]
        public virtual Guid PluginDefId
        {
            // All members are virtual, so a derived plugin can compute these values instead of
            // storing them.
            get;
            set;
        }

        /// <summary>
        /// The name of the <see cref="ACMSPlugin"/>. This name will be presented by the client.
        /// </summary>
        [DataMember]
        public virtual string Name
        {
            get;
            set;
        }

        /// <summary>
        /// The version of the <see cref="ACMSPlugin"/>. Normally a number, like "1.0.0.0".
        /// </summary>
        [DataMember]
        public virtual string Version
        {
            get;
            set;
        }

        /// <summary>
        /// The build id of the <see cref="ACMSPlugin"/>. 
        /// <remarks>
        /// A number that can be used by the <see cref="ACMSPlugin"/> in any way, humans interacting with the plugin might
        /// not care about this.
        /// </remarks>
        /// </summary>
        [DataMember]
        public virtual string BuildId
        {
            get;
            set;
        }

        /// <summary>
        /// A list of the categories that the <see cref="ACMSPlugin"/> defines. 
        /// </summary>
        [DataMember]
        public virtual IEnumerable<ACMSCategoryInfo> Categories
        {
            get;
            set;
        }

        /// <summary>
        /// A list of the <see cref="ACMSIcon"/> that the <see cref="ACMSPlugin"/> defines.
        /// </summary>
        [DataMember]
        public virtual IEnumerable<ACMSIcon> Icons
        {
            get;
            set;
        }

        /// <summary>
        /// A list of the <see cref="ACMSPropertyDefinition"/> that the <see cref="ACMSPlugin"/> defines. 
        /// Could be used when validating properties.
        /// </summary>
        [DataMember]
        public virtual IEnumerable<ACMSPropertyDefinition> PropertyDefinitions
        {
            get;
            set;
        }

        /// <summary>
        /// A list of the ids of the mounted systems that are configured for this <see cref="ACMSPlugin"/>. 
        /// </summary>
        [DataMember]
        public virtual IEnumerable<Guid> SystemIds
        {
            // Ids only. The system instances live in SystemsById, which has no DataMember and is
            // not serialized.
            get;
            set;
        }

        /// <summary>
        /// This method is trigger when the <see cref="ACMSPlugin"/> is requested to prepare for usage, since the <see cref="ACMSPlugin"/> is instantiated by a <see cref="ACMSPluginDefinition"/> operation. 
        /// </summary>
        public virtual void Init()
        {
            
        }

        /// <summary>
        /// This method is triggered when the <see cref="ACMSPlugin"/> is to be unloaded.
        /// Remember to let go of pointers, close down logfiles and connections.
        /// </summary>
        public virtual void Close()
        {
            
        }

        /// <summary>
        /// This method will be triggered when a new <see cref="ACMSSystem"/> is to be created with the supplied information about the system. 
        /// </summary>
        /// <param name="systemId">The id of the new system.</param>
        /// <returns>The id of the system that was created.</returns>
        public virtual Guid CreateSystem(Guid systemId)
        {
            // The base implementation ignores systemId and returns Guid.Empty. A plugin that
            // creates systems has to override this to report the new id.
            return Guid.Empty;
        }

        /// <summary>
        /// A dictionary with all of the <see cref="ACMSSystem"/> that this plugin serves, indexed by their <see cref="Guid"/> id.
        /// </summary>
        public virtual ConcurrentDictionary<Guid, ACMSSystem> SystemsById
        {
            // Not serialized, and null until assigned. ConcurrentDictionary allows reads and
            // updates from several threads without extra locking.
            get;
            set;
        }

        /// <summary>
        /// Method for retrieving a stream from a key in a <see cref="Stream"/>.
        /// </summary>
        /// <param name="imageKey">The key of the image</param>
        /// <returns>The <see cref="Stream"/> with the image, or null if nothing could be found.</returns>
        public virtual Stream GetIconByKey(string imageKey)
        {
            // The base implementation has no icons and returns null for every key.
            return null;
        }

        /// <summary>
        /// This method will be trigger when both the European and Asian way of configuring a <see cref="ACMSSystem"/> 
        /// require validation of the <see cref="ACMSProperty"/> values supplied. 
        /// </summary>
        /// <param name="properties">A list of all of the <see cref="ACMSProperty"/> that are defined for the <see cref="ACMSSystem"/>.</param>
        /// <returns>The result of the validation.</returns>
        public virtual ACMSPropertyValidationResult ValidateProperties(IEnumerable<ACMSProperty> properties)
        {
            // The base implementation returns null rather than a result object, so callers get no
            // ValidatedOk flag unless this is overridden.
            return null;
        }
    }
}
