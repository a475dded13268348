using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// The base class for the Access Control framework.
    /// </summary>
    [DataContract]
    public class ACMSPluginBase
    {
        /// <summary>
        /// The <see cref="Guid"/> id of this plugin.
        /// </summary>
        [DataMember]
        public virtual Guid Id
        {
            // The Id is also what ToString prints for this plugin.
            get;
            set;
        }

        /// <summary>
        /// This defines the event id for connectivity <see cref="ACMSPlugin"/> and Server State which tells the SLC the kind of <see cref="ACMSSystemState"/> that this <see cref="ACMSPlugin"/> uses to describe when a <see cref="ACMSSystem"/> is connected.
        /// <remarks>
        /// Remember to also create an instance of the <see cref="ACMSSystemState"/> type defined in the plugin definition,
        /// since this control is only of the type, not an instance that is actually present at a <see cref="ACMSSystem"/>.
        /// </remarks>
        /// </summary>
        [DataMember]
        public string ServerConnectedStateId
        {
            // The four connectivity members hold ids of types, not instances. They are plain
            // strings that are never checked against the defined types in this class.
            get; set;
        }

        /// <summary>
        /// This defines the event id for connectivity <see cref="ACMSPlugin"/> and Server State which tells the SLC the kind of <see cref="ACMSSystemState"/> that this <see cref="ACMSPlugin"/> uses to describe when a <see cref="ACMSSystem"/> is disconnected.
        /// <remarks>
        /// Remember to also create an instance of the <see cref="ACMSSystemState"/> type defined in the plugin definition,
        /// since this control is only of the type, not an instance that is actually present at a <see cref="ACMSSystem"/>.
        /// </remarks>
        /// </summary>
        [DataMember]
        public string ServerDisconnectedStateId
        {
            get; set;
        }

        /// <summary>
        /// This defines the event id for connectivity <see cref="ACMSPlugin"/> and Server State which tells the SLC the kind of <see cref="ACMSEvent"/> that this <see cref="ACMSPlugin"/> uses to describe when a <see cref="ACMSSystem"/> state has turned into connected.
        /// <remarks>
        /// Remember to also create an instance of the <see cref="ACMSSystemEvent"/> type defined in the plugin definition, since
        /// this control is only of the type, not an instance that is actually present at a <see cref="ACMSSystem"/>. 
        /// </remarks>
        /// </summary>
        [DataMember]
        public string ServerConnectedEventId
        {
            // The event ids are independent of the state ids above. A plugin can define states
            // without matching events, and the other way round.
            get; set;
        }

        /// <summary>
        /// This defines the event id for connectivity <see cref="ACMSPlugin"/> and Server State which tells the SLC the kind of <see cref="ACMSEvent"/> that this <see cref="ACMSPlugin"/> uses to describe when a <see cref="ACMSSystem"/> state has turned into disconnected.
        /// <remarks>
        /// Remember to also create an instance of the <see cref="ACMSSystemEvent"/> type defined in the plugin definition, since
        /// this control is only of the type, not an instance that is actually present at a <see cref="ACMSSystem"/>. 
        /// </remarks>
        /// </summary>
        [DataMember]
        public string ServerDisconnectedEventId
        {
            get; set;
        }

        /// <summary>
        /// Returns only the Id in Guid text form, so lists and logs show the id rather than a name.
        /// </summary>
        public override string ToString()
        {
            return Id.ToString();
        }
    }
}
