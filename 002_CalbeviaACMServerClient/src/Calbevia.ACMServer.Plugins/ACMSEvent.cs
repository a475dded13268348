using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains information regarding an occurence, normally contained in a list of occured events.
    /// </summary>
    [DataContract]
    public sealed class ACMSEvent
    {
        /// <summary>
        /// Leaves every member at its default: null strings and sequences, and DateTime.MinValue
        /// for LocalTimeStamp.
        /// </summary>
        public ACMSEvent()
        {

        }

        /// <summary>
        /// Nothing here is validated. Any id, text or sequence may be null, and the sequences are
        /// stored by reference, not copied.
        /// </summary>
        public ACMSEvent(string id, string eventTypeId, string sourceOperationableInstanceId, DateTime timeStamp, string message, string reason, 
            IEnumerable<string> relatedCredentialHolderIds, IEnumerable<string> relatedElementIds, 
            IEnumerable<ACMSProperty> properties)
        {
            Id = id;
            EventTypeId = eventTypeId;
            SourceOperationableInstanceId = sourceOperationableInstanceId;
            // The timeStamp argument becomes LocalTimeStamp unchanged, keeping its DateTimeKind.
            // Whether it is really local time is up to the caller.
            LocalTimeStamp = timeStamp;
            Message = message;
            Reason = reason;
            RelatedCredentialHolderIds = relatedCredentialHolderIds;
            RelatedElementIds = relatedElementIds;
            // Properties carries the instance's current values at the time of the event, as
            // supplied by the caller.
            Properties = properties;
        }

        /// <summary>
        /// The id of the type of the event.
        /// </summary>
        [DataMember]
        public string EventTypeId
        {
            get;
            set;
        }

        /// <summary>
        /// A identifier for this event.
        /// </summary>
        [DataMember]
        public string Id
        {
            get;
            set;
        } 

        /// <summary>
        /// Automatically generated message
        /// </summary>
        [DataMember]
        public string Message
        {
            get;
            set;
        }

        /// <summary>
        /// A list of the current properties for this instance.
        /// </summary>
        [DataMember]
        public IEnumerable<ACMSProperty> Properties
        {
            get;
            set;
        }

        /// <summary>
        /// Additional info about the reason for the event.
        /// </summary>
        [DataMember]
        public string Reason
        {
            get;
            set;
        }

        /// <summary>
        /// A list of credential holders that this event can relate to
        /// </summary>
        [DataMember]
        public IEnumerable<string> RelatedCredentialHolderIds
        {
            get;
            set;
        }

        /// <summary>
        /// A list of element that this event can relate to.
        /// </summary>
        [DataMember]
        public IEnumerable<string> RelatedElementIds
        {
            get;
            set;
        }

        /// <summary>
        /// The id of the operationable instance on which the event occured.
        /// </summary>
        [DataMember]
        public string SourceOperationableInstanceId
        {
            get;
            set;
        }

        /// <summary>
        /// The timestamp of the moment the event occured.
        /// </summary>
        [DataMember]
        public DateTime LocalTimeStamp
        {
            get;
            set;
        }
    }
}
