using Calbevia.DotNet.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;

namespace VideoOS.CCure9k.Client.Model
{
    /// <summary>
    /// Abstract base class for CCure JSON objects (with additional properties)
    /// </summary>
    public class JsonObject
    {
        /// <summary>
        /// Base for every CCure payload. Any JSON member with no matching property lands in
        /// AdditionalProperties, and member errors are absorbed by OnError below, so a partly
        /// unreadable object still comes back with defaults in the bad members.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null until the deserializer meets a member that no property maps to, which is why
        /// every reader below checks for null first. Members kept here are written back out on
        /// serialization.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalProperties { get; set; }

        /// <summary>
        /// Flag, indicating, if the object contains the specified additional property
        /// </summary>
        /// <param name="propertyName">Name of the property to look for</param>
        /// <returns>True, if the object contains the specified additional property</returns>
        public bool HasAdditionalProperty(string propertyName)
        {
            // False both when no unmapped member was ever seen and when this particular name is
            // absent.
            return AdditionalProperties != null && AdditionalProperties.ContainsKey(propertyName);
        }

        /// <summary>
        /// Get the specified additional property value.
        /// </summary>
        /// <typeparam name="T">The expected property type</typeparam>
        /// <param name="propertyName">Name of the property to look for</param>
        /// <returns>The property value as expected property type, or default( T ) if no such property exists</returns>
        public T GetAdditionalPropertyValue<T>(string propertyName)
        {
            // Conversion goes through JToken.ToObject, so a value of the wrong shape throws rather
            // than returning default. default(T) is returned only for a missing member.
            return HasAdditionalProperty(propertyName) ? AdditionalProperties[propertyName].ToObject<T>() : default(T);
        }

        /// <summary>
        /// Get the specified additional property value.
        /// </summary>
        /// <param name="propertyType">The expected property type</param>
        /// <param name="propertyName">Name of the property to look for</param>
        /// <returns>The property value as expected property type, or default( propertyType ) if no such property exists</returns>
        public object GetAdditionalPropertyValue(Type propertyType, string propertyName)
        {
            if (HasAdditionalProperty(propertyName))
            {
                return AdditionalProperties[propertyName].ToObject(propertyType);
            }

            // This mirrors default(T) for a runtime type: a value type gets its zero instance (int
            // gives 0, bool gives false) and a reference type gets null. Nullable<int> counts as a
            // value type here, but creating an instance of it yields null, which matches
            // default(int?).
            return !propertyType.IsValueType ? null : Activator.CreateInstance(propertyType);
        }

        public string ToPrint()
        {
            // Diagnostic dump: the type name, every public instance property by reflection, then
            // each unmapped member. AdditionalProperties is itself a public property, so it also
            // appears once as the dictionary's own ToString() before the itemised list.
            StringBuilder output = new StringBuilder();
            Type type = GetType();
            output.AppendLine(type.Name);
            output.AppendLine("\tProperties:");

            // FlattenHierarchy only affects static members. With Instance, inherited public
            // properties such as ObjectID and Name are listed anyway.
            foreach (PropertyInfo propertyInfo in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy))
            {
                if (propertyInfo != null)
                {
                    // Values print through ToString(), so byte arrays and lists show only their
                    // type name.
                    object value = propertyInfo.GetValue(this);
                    output.AppendLine($"\t\t{propertyInfo.Name} = {value}");
                }
            }

            // Guards against both a null dictionary and an empty one.
            if ((AdditionalProperties?.Count ?? 0) > 0)
            {
                output.AppendLine("\tAdditionalProperties:");
                foreach (KeyValuePair<string, JToken> keyValuePair in AdditionalProperties)
                {
                    // Scalars go through the string conversion, so text prints without JSON
                    // quotes. Objects and arrays print as compact one-line JSON.
                    string value = keyValuePair.Value is JValue ? GetAdditionalPropertyValue<string>(keyValuePair.Key) : keyValuePair.Value?.ToString(Formatting.None);
                    output.AppendLine("\t\t" + keyValuePair.Key + " = " + value);
                }
            }

            return output.ToString();
        }

        #region Json Deserialization Support

        /// <summary>
        /// Handle JSON Deserialization Errors
        /// </summary>
        /// <param name="context">Object deserialization context</param>
        /// <param name="errorContext">JSON deserialization context (with error details)</param>
        [OnError]
        // ReSharper disable once UnusedMember.Local
        internal void OnError(StreamingContext context, ErrorContext errorContext)
        {
            // Each member error is marked handled so that one malformed value doesn't abort the
            // whole object. That member keeps its default, and only a warning naming it is logged.
            errorContext.Handled = true; //Workaround for https://github.com/JamesNK/Newtonsoft.Json/issues/1941
            Logger.Warn(errorContext.Error, $"{GetType().Name}: Deserialization error for member '{errorContext.Member}'");
        }

        #endregion
    }

    /// <summary>
    /// CCure base object
    /// </summary>
    public class CCureObject : JsonObject
    {
        /// <summary>
        /// A missing ObjectID reads as 0, whereas the nullable ParentObjectID stays null when
        /// absent.
        /// </summary>
        public int ObjectID { get; set; }

        /// <summary>
        /// ClassType, Full class name e.g.: "SoftwareHouse.NextGen.Common.SecurityObjects.Controller"
        /// </summary>
        public string ClassType { get; set; } //The full internal name for this object's class. (e.g."SoftwareHouse.NextGen.Common.SecurityObjects.Privilege"). Required for all methods that create a new object.

        public string GUID { get; set; } //These are for CrossFire only. The ClassType and GUID must be unique within a CrossFire installation. When trying to determine the base CCure object that represents a specific location, both the ClassType and GUID must be known and used together.
        public int? ParentObjectID { get; set; }

        /// <summary>
        /// ParentClassType, Full class name e.g.: "SoftwareHouse.NextGen.Common.SecurityObjects.Controller"
        /// </summary>
        public string ParentClassType { get; set; } //Full class name e.g.: "SoftwareHouse.NextGen.Common.SecurityObjects.Controller"

        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Represents the CCure Monitor State of a Door
    /// </summary>
    public class CCureDoor : CCureObject
    {
        /// <summary>
        /// The associated controller
        /// </summary>
        public int ControllerID { get; set; }

        /// <summary>
        /// The associated in-reader
        /// </summary>
        public int? InReaderID { get; set; }

        /// <summary>
        /// The associated out-reader
        /// </summary>
        public int? OutReaderID { get; set; }

        /// <summary>
        /// The associated door-switch
        /// </summary>
        public int? DoorSwitchID { get; set; }

        /// <summary>
        /// The associated monitor state
        /// </summary>
        public Enums.CCureMonitorStateDoor MonitorState { get; set; }

    }

    /// <summary>
    /// Represents the CCure Monitor State of an Input
    /// </summary>
    public class CCureInput : CCureObject
    {
        /// <summary>
        /// The associated active status
        /// </summary>
        public Enums.CCureActiveStatusInput ActiveStatus { get; set; }
    }

    /// <summary>
    /// Represents the CCure Monitor State of an Output
    /// </summary>
    // ReSharper disable once IdentifierTypo
    // ReSharper disable once InconsistentNaming
    public class CCureOutput : CCureObject
    {
        /// <summary>
        /// The associated active status
        /// </summary>
        public Enums.CCureActiveStatusOutput ActiveStatus { get; set; }
    }

    /// <summary>
    /// Controller header.
    /// </summary>
    public class CCureController : CCureObject
    {
        public Enums.CCureOnlineStatusController OnlineStatus { get; set; }
    }

    /// <summary>
    /// Reader header.
    /// </summary>
    public class CCureReader : CCureObject
    {
        /// <summary>
        /// The Monitor State of the Reader: indicates different states that may be of interest to the 9000 operator.
        /// </summary>
        public Enums.CCureMonitorStateReader MonitorState { get; set; }
    }


    //-----------------------------------------------------------
    //Personnel classes, including Properties, List Entry
    //-----------------------------------------------------------
    /// <summary>
    /// Personnel
    /// </summary>
    public class CCurePersonnel : CCureObject
    {
        public bool Disabled { get; set; }
        public int? PersonnelTypeID { get; set; }
        public int? OperatorID { get; set; }
        public int EscortOption { get; set; }

        /// <summary>
        /// Newtonsoft reads these byte arrays from base64 JSON strings and writes them back the
        /// same way.
        /// </summary>
        public byte[] PrimaryPortraitFullImage { get; set; }
        public byte[] PrimaryPortraitThumbnailImage { get; set; }
        public byte[] PrimaryPortrait { get; set; }
    }

    /// <summary>
    /// Credential
    /// </summary>
    public class CCureCredential : CCureObject
    {
        /// <summary>
        /// CardNumber is a long, so values above int.MaxValue (2147483647) are kept intact.
        /// </summary>
        public long CardNumber { get; set; }
        public int PersonnelID { get; set; }
    }

    /// <summary>
    /// Personnel Type
    /// </summary>
    public class CCurePersonnelType : CCureObject
    {
    }

    /// <summary>
    /// Personnel / Clearance pair
    /// </summary>
    public class CCurePersonnelClearancePair : CCureObject
    {
        public int PersonnelID { get; set; }
        public int ClearanceID { get; set; }
    }

    /// <summary>
    /// Clearance
    /// </summary>
    public class CCureClearance : CCureObject
    {
    }

    /// <summary>
    /// Operator
    /// </summary>
    public class CCureOperator : CCureObject
    {
    }

    /// <summary>
    /// XFEvent
    /// </summary>
    public class CCureXFEvent : CCureObject
    {
        //no additional props added at this time
    }

    /// <summary>
    /// Cluster Header
    /// </summary>
    public class CCureCluster : CCureObject
    {
        //no additional props added at this time
    }

    //-----------------------------------------------------------
    //Event classes
    //-----------------------------------------------------------
    /// <summary>
    /// Journal Event
    /// </summary>
    public class CCureJournalEvent : JsonObject
    {
        /// <summary>
        /// This type derives from JsonObject, not CCureObject, so it has no ObjectID or Name of its
        /// own. The referenced object's id is in EventCauseDSO.ObjectID.
        /// </summary>
        public CCureEventCauseDSO EventCauseDSO { get; set; }
        public string EventCauseType { get; set; }
        public CCureNotification Notification { get; set; }
        public string JournalFormatString { get; set; }
    }

    /// <summary>
    /// Message Event
    /// </summary>
    public class CCureMessageEvent : JsonObject
    {
        public CCureEventCauseDSO EventCauseDSO { get; set; }
        public string EventCauseType { get; set; }
        public CCureNotificationDSO NotificationDSO { get; set; }

        public string MessageType { get; set; } //Full class name e.g. "SoftwareHouse.NextGen.Common.LogMessageFormats.DoorUnlocked" or "SoftwareHouse.NextGen.Common.LogMessageFormats.ReaderCommFail"
        public string NotificationType { get; set; } //Full class name e.g. "SoftwareHouse.NextGen.Common.Notification.ObjectChangedProps"
        public List<CCureChangedProperty> ChangedProps { get; set; }
    }

    /// <summary>
    /// Event Cause DSO
    /// </summary>
    public class CCureEventCauseDSO : JsonObject
    {
        public string ClassType { get; set; } //Full class name e.g.: "EventCauses.MonitorEvents.DoorUnlocked"
        public int ObjectID { get; set; } //the identity of the object referenced by the event cause
        public string CauseType { get; set; } //EventCauseType is Short Version e.g. "AccessGranted" or "ControllerCommFailed"
        public string CauseGUID { get; set; }
        public string EventGUID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Kept as the raw string; no date parsing happens here.
        /// </summary>
        public string CauseDateTime { get; set; }
        public string EventName { get; set; } //Full class name e.g. "SoftwareHouse.NextGen.Common.MonitorEvents.ReaderCommFail"
        public string ActiveText { get; set; }
        public string Instructions { get; set; }
        public int Priority { get; set; }
        public string CauseName { get; set; }
        public int PartitionID { get; set; }
        public string AcknowledgedByGUID { get; set; }
        public string ClearedByGUID { get; set; }
        public int HandledState { get; set; }
        public string IncidentGUID { get; set; }
        public bool EventBreakthrough { get; set; }
        public bool Acknowledged { get; set; }
        public bool IsActive { get; set; }
        public string XmlMessage { get; set; } //this is the Monitor State resulting @ CauseDateTime as Xml

        /// <summary>
        /// Retrieve "NewState" from the "XmlMessage" if available
        /// </summary>
        /// <returns></returns>
        public string GetNewState()
        {
            // Returns string.Empty when there is no XML, but null when the XML has no NewState
            // element, so callers must handle both.
            string newState = String.Empty;
            if (!string.IsNullOrEmpty(XmlMessage))
            {
                // The first NewState element anywhere in the tree is used. Malformed XML throws an
                // XmlException out of this method.
                newState = XDocument.Parse(XmlMessage).Descendants("NewState").FirstOrDefault()?.Value;
            }
            return newState;
        }
    }

    /// <summary>
    /// Notification
    /// </summary>
    public class CCureNotification : JsonObject
    {
        /// <summary>
        /// _actionType is the wire name. Being nullable, ActionType stays null when the member is
        /// absent.
        /// </summary>
        [JsonProperty("_actionType")]
        public int? ActionType { get; set; }

        /// <summary>
        /// The XML message for the notification. If not null, we need to parse it. Schema unknown
        /// </summary>
        public string XmlMessage { get; set; }

        public string IncidentGuid { get; set; } //Guid of the incident that the notification is a part of
        public string MessageType { get; set; } //This is a Full class name. The message type can be used to determine the contents and format of the XmlMessage field. E.g. "SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted", "SoftwareHouse.NextGen.Common.LogMessageFormats.DoorUnlocked"
        public List<CCureObject> MessageObjects { get; set; }
        public DateTime? TimeStamp { get; set; }

        /// <summary>
        /// Retrieve state code from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetStateCode()
        {
            return GetDescendantXmlValue("StateCode");
        }

        /// <summary>
        /// Retrieve activity code from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetActivityCode()
        {
            return GetDescendantXmlValue("ActivityCode");
        }

        /// <summary>
        /// Retrieve direction from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetDirection()
        {
            return GetDescendantXmlValue("Direction");
        }

        #region MessageType = "SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted"

        /// <summary>
        /// Retrieve card numbers from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetCards()
        {
            // Null, not an empty string, when no Card element exists. Example: two Card elements
            // holding 123 and 456 give "123, 456".
            string cards = null;
            var cardList = GetDescendantXmlValues("Card");
            if (cardList.Count > 0)
            {
                cards = string.Join(", ", cardList);
            }
            return cards;
        }

        /// <summary>
        /// Retrieve ActionCode from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetActionCode()
        {
            return GetDescendantXmlValue("ActionCode");
        }

        /// <summary>
        /// Retrieve AdmitCode from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetAdmitCode()
        {
            return GetDescendantXmlValue("AdmitCode");
        }

        /// <summary>
        /// Retrieve ObjectType from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetObjectType()
        {
            return GetDescendantXmlValue("ObjectType");
        }

        /// <summary>
        /// Retrieve PrimaryObjectName from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetPrimaryObjectName()
        {
            return GetDescendantXmlValue("PrimaryObjectName");
        }

        /// <summary>
        /// Retrieve SecondaryObjectName from XmlMessage
        /// </summary>
        /// <returns></returns>
        public string GetSecondaryObjectName()
        {
            return GetDescendantXmlValue("SecondaryObjectName");
        }

        /// <summary>
        /// Determine if Door is Unused on CardAdmitted Acceptance. We assume it occurs at the leaf node, <DoorUnused />
        /// </summary>
        /// <returns>True, if on CardAdmitted Acceptance the Door is marked as "Unused"</returns>
        public bool IsDoorUnused()
        {
            bool isDoorUnused = false;
            // Only messages whose type resolves to the full CardAdmitted name are checked. Any
            // other type, or a missing XML message, gives false without parsing.
            if (CCureJournalTypes.GetJournalTypeFull(MessageType) == "SoftwareHouse.NextGen.Common.LogMessageFormats.CardAdmitted" && !string.IsNullOrEmpty(XmlMessage))
            {
                // Presence alone counts: an empty <DoorUnused /> anywhere in the tree is enough,
                // and its content is never read.
                isDoorUnused = XDocument.Parse(XmlMessage).Descendants("DoorUnused")
                    .Any();
            }

            return isDoorUnused;
        }

        #endregion

        #region Private Utility Methods

        #region Xml Utilities

        /// <summary>
        /// Get the value of the first descendant XML element with the specified name
        /// </summary>
        /// <param name="nodeName">Descendant node name</param>
        /// <returns></returns>
        private string GetDescendantXmlValue(string nodeName)
        {
            // Shared by all the single-value getters above. It returns null when XmlMessage is
            // null or empty, or when no element has that name. Only the first match in document
            // order is used. The whole message is parsed again on each call, so malformed XML
            // throws from every getter.
            string value = null;

            if (!string.IsNullOrEmpty(XmlMessage))
            {
                value = XDocument.Parse(XmlMessage).Descendants(nodeName)
                    .FirstOrDefault()?.Value;
            }

            return value;
        }

        /// <summary>
        /// Get the value of all descendant XML elements with the specified name
        /// </summary>
        /// <param name="nodeName">Descendant node name</param>
        /// <returns></returns>
        private List<string> GetDescendantXmlValues(string nodeName)
        {
            // Returns an empty list, never null, when there is no XML. Otherwise it holds one
            // entry per matching element in document order, including empty strings for empty
            // elements.
            return !string.IsNullOrEmpty(XmlMessage)
                ? XDocument.Parse(XmlMessage).Descendants(nodeName).Select(x => x.Value).ToList()
                : new List<string>();
        }

        #endregion

        #endregion
    }


    /// <summary>
    /// Notification DSO
    /// </summary>
    public class CCureNotificationDSO : JsonObject
    {
        public int ObjectID { get; set; }
        public string Name { get; set; }
        public string ClassType { get; set; }

        /// <summary>
        /// Status fields stay raw ints here, unlike CCureDoor, which maps its state to an enum.
        /// </summary>
        public int AlarmStateStatus { get; set; }
        public int ModeStatus { get; set; }
        public int OpenStatus { get; set; }
        public int OpenStatusEx { get; set; }
        public int MonitorState { get; set; }
        public int DoorOpenAlarmStatus { get; set; }
    }

    /// <summary>
    /// Changed Property
    /// </summary>
    public class CCureChangedProperty : JsonObject
    {
        /// <summary>
        /// Wire names carry a leading underscore, which these attributes map. Old and new values
        /// are declared as strings, so numeric or boolean JSON values arrive as their text.
        /// </summary>
        [JsonProperty("_property")]
        public string Property { get; set; }

        [JsonProperty("_oldValue")]
        public string OldValue { get; set; }

        [JsonProperty("_newValue")]
        public string NewValue { get; set; }

        [JsonProperty("_isHostEvent")]
        public bool IsHostEvent { get; set; }

        [JsonProperty("_needsJournal")]
        public bool NeedsJournal { get; set; }
    }

    /// <summary>
    /// CCure Action
    /// </summary>
    public class CCureAction : JsonObject
    {
        public string ActionCategory { get; set; }
        public string ActionName { get; set; }
        public List<string> ActionTypeFullNames { get; set; }
        public Dictionary<string, string> ActionProperties { get; set; }
    }

    /// <summary>
    /// CCure Action Body
    /// </summary>
    public class CCureActionBody
    {
        public string SourceName { get; set; }
        public string Type { get; set; }
        public List<string> PropertyNames { get; set; }
        public List<string> PropertyValues { get; set; }

        #region Object to KeyValuePair Conversion

        /// <summary>
        /// Convert the CCureActionBody to List<KeyValuePair<string, string>>
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<string, string>> ToKeyValuePairList()
        {
            // Produces repeated keys in list order. SourceName always comes first, even when null;
            // Type is added only when set. Example: names [A, B] and values [1, 2] give
            // SourceName, Type, PropertyNames=A, PropertyNames=B, PropertyValues=1,
            // PropertyValues=2. Names and values are therefore linked only by their order and
            // length.
            var actionBodyList = new List<KeyValuePair<string, string>>();
            actionBodyList.Add(new KeyValuePair<string, string>("SourceName", SourceName));
            if (Type != null)
            {
                actionBodyList.Add(new KeyValuePair<string, string>("Type", Type));
            }

            if (PropertyNames != null)
                foreach (var propertyName in PropertyNames)
                {
                    actionBodyList.Add(new KeyValuePair<string, string>("PropertyNames", propertyName));
                }

            if (PropertyValues != null)
                foreach (var propertyValue in PropertyValues)
                {
                    actionBodyList.Add(new KeyValuePair<string, string>("PropertyValues", propertyValue));
                }

            return actionBodyList;
        }

        #endregion
    }

    /// <summary>
    /// CCure QueryParams
    /// </summary>
    public class CCureQueryParams
    {
        /// <summary>
        /// Clauses and Arguments grow in step: each AddEqualsClause appends one "?" placeholder and
        /// one argument, so the n-th argument belongs to the n-th "?". Nothing can be removed, so a
        /// new query needs a new instance.
        /// </summary>
        private List<string> _clauses = new List<string>();

        public string TypeFullName { get; set; }
        public List<string> DisplayProperties { get; } = new List<string>();
        /// <summary>
        /// Example: AddEqualsClause("Name", "Door1") then AddEqualsClause("ObjectID", "5") gives
        /// "Name=? AND ObjectID=?" with Arguments ["Door1", "5"]. This is an empty string when no
        /// clause was added.
        /// </summary>
        public string WhereClause => string.Join(" AND ", _clauses);
        public List<string> Arguments { get; } = new List<string>();
        public int? PageSize { get; set; }
        public int? PageNumber { get; set; }
        public bool? LoadCollection { get; set; }
        public bool? CountOnly { get; set; }

        /// <summary>
        /// Add where clauses
        /// </summary>
        /// <param name="propertyName"></param>
        /// <param name="value"></param>
        public void AddEqualsClause(string propertyName, string value)
        {
            // The property name goes into the clause text verbatim; only the value travels
            // separately as an argument.
            _clauses.Add($"{propertyName}=?");
            Arguments.Add(value);
        }

        public void AddDisplayProperties(params string[] properties)
        {
            // A call with no arguments adds nothing. Passing a null array makes AddRange throw.
            DisplayProperties.AddRange(properties);
        }

        public NameValueCollection ToQueryParams()
        {
            // NameValueCollection keeps repeated keys, so DisplayProperties and Arguments each
            // become one key with several values in insertion order. Unset optional values are
            // left out entirely.
            var queryParams = new NameValueCollection();
            if (!string.IsNullOrEmpty(TypeFullName))
            {
                queryParams.Add("TypeFullName", TypeFullName);
            }

            foreach (var displayProperty in DisplayProperties)
            {
                queryParams.Add("DisplayProperties", displayProperty);
            }

            if (!string.IsNullOrEmpty(WhereClause))
            {
                queryParams.Add("WhereClause", WhereClause);
            }

            foreach (var argument in Arguments)
            {
                queryParams.Add("Arguments", argument);
            }

            if (PageSize.HasValue)
            {
                // The nullable's ToString() gives plain digits, for example "100".
                queryParams.Add("PageSize", PageSize.ToString());
            }

            if (PageNumber.HasValue)
            {
                queryParams.Add("PageNumber", PageNumber.ToString());
            }

            if (LoadCollection.HasValue)
            {
                // A bool? prints as "True" or "False", with a capital first letter.
                queryParams.Add("LoadCollection", LoadCollection.ToString());
            }

            if (CountOnly.HasValue)
            {
                queryParams.Add("CountOnly", CountOnly.ToString());
            }

            return queryParams;
        }
    }
}
