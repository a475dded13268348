/*
 * Defines the data contracts that describe an access control configuration, its alarms, credential
 * holders and states. The contracts form an inheritance chain: ACMSElement carries the id, name,
 * icon and properties; ACMSInstance and ACMSType build on it; the operationable variants add
 * supported state, command and event type lists. The ACMSConfiguration constructor takes one mixed
 * sequence of elements and sorts it by runtime type into the server, the server type and the typed
 * collections. The ACMSBuiltIn classes hold the string keys that the elements use in IconKey and
 * Categories. ACMSState defines case-insensitive equality so that states can be compared and
 * hashed by instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Json;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// An alarm raised by an external source. The External ids keep the source system's own
	/// identifiers, while Id is the Guid used on this side.
	/// </summary>
	[DataContract]
	public class ACMSAlarm
	{
		public ACMSAlarm() { }
		/// <summary>
		/// Copies every data member except Update, so the new alarm starts with Update left null
		/// even when the source alarm has one. Collection-free members are copied directly, so the
		/// copy shares no mutable state with the source.
		/// </summary>
		public ACMSAlarm(ACMSAlarm a)
		{
			ExternalEventId = a.ExternalEventId;
			ExternalEventTypeId = a.ExternalEventTypeId;
			ExternalSourceId = a.ExternalSourceId;
			Id = a.Id;
			StateId = a.StateId;
			StateName = a.StateName;
		}
		
		[DataMember]
		public string ExternalEventId { get; set; }
		[DataMember]
		public string ExternalEventTypeId { get; set; }
		[DataMember]
		public string ExternalSourceId { get; set; }
		[DataMember]
		public Guid Id { get; set; }
		[DataMember]
		public int StateId { get; set; }
		[DataMember]
		public string StateName { get; set; }
		[DataMember]
		public ACMSAlarmUpdate Update { get; set; }
	}

	/// <summary>
	/// A change applied to an alarm, with who made it, a comment and when. StateId is nullable,
	/// unlike ACMSAlarm.StateId, so an update may carry no state id.
	/// </summary>
	[DataContract]
	public class ACMSAlarmUpdate
	{
		public ACMSAlarmUpdate() { }
		[DataMember]
		public string Comment { get; set; }
		[DataMember]
		public string Operator { get; set; }
		[DataMember]
		public int? StateId { get; set; }
		[DataMember]
		public string StateName { get; set; }
		[DataMember]
		public System.DateTime Timestamp { get; set; }
	}

	/// <summary>
	/// Wraps the alarm as given, without copying it, so later changes to that alarm object are
	/// visible through Alarm.
	/// </summary>
	[DataContract]
	public class ACMSAlarmChangedEventArgs
	{
		public ACMSAlarmChangedEventArgs(ACMSAlarm alarm)
		{
			Alarm = alarm;
		}

		[DataMember]
		public ACMSAlarm Alarm { get; set; }
	}

	/// <summary>
	/// A serializable list of id/flag pairs that converts to and from Tuple&lt;string,bool&gt;,
	/// because tuples are not carried as data members here.
	/// </summary>
	[DataContract]
	public class ACMSBooleanList
	{
		public ACMSBooleanList() { }
		public ACMSBooleanList(IEnumerable<Tuple<string,bool>> values)
		{
			Set(values);
		}

		[DataMember]
		public List<ACMSBooleanValue> Values { get; set; }

		/// <summary>
		/// Replaces Values with a fresh list rather than appending to it. For example,
		/// Set([("a",true)]) followed by Set([("b",false)]) leaves only the entry b=false.
		/// </summary>
		public void Set(IEnumerable<Tuple<string,bool>> values)
		{
			Values = new List<ACMSBooleanValue>();
			foreach (var item in values)
			{
				Values.Add(new ACMSBooleanValue(item.Item1, item.Item2));
			}
		}

		/// <summary>
		/// Builds a new list on each call. When Values is null, as on an object made by the
		/// parameterless constructor before Set runs, the result is an empty list rather than null.
		/// </summary>
		public IEnumerable<Tuple<string, bool>> Get()
		{
			var list = new List<Tuple<string, bool>>();

			if (Values != null)
			{
				foreach (var item in Values)
				{
					list.Add(new Tuple<string, bool>(item.Id, item.Value));
				}
			}

			return list;
		}
	}

	[DataContract]
	public class ACMSBooleanValue
	{
		public ACMSBooleanValue() { }
		public ACMSBooleanValue(string id, bool value)
		{
			Id = id;
			Value = value;
		}

		[DataMember]
		public string Id { get; set; }
		[DataMember]
		public bool Value { get; set; }
	}
    /// <summary>
    /// Adds a HostName data member to the plugin definition base type.
    /// </summary>
    [DataContract]
	public class ACMSConfigPluginDefinition : ACMSPluginDefinition
	{
		#region ACMSPlugin overloads
		[DataMember]
		public virtual string HostName { get; set; }
		#endregion // ACMSPlugin overloads
	}
	/// <summary>
	/// Connection settings for one server together with its plugin definitions. Password is tagged
	/// with the JsonEncrypt attribute from the Calbevia JSON library.
	/// </summary>
	[DataContract]
	public class ACMSConfigServer
	{
		[DataMember]
		public string HostName { get; set; }
		[DataMember]
		public int Port { get; set; }
		[DataMember]
		public bool UseSSL { get; set; }
		[DataMember]
		public string Uri { get; set; }
		[DataMember]
		public string Username { get; set; }
		[DataMember]
		[JsonEncrypt]
		public string Password { get; set; }
		[DataMember]
		public List<ACMSConfigPluginDefinition> Plugins { get; set; }
		[DataMember]
		public bool IsNetworkReachable { get; set; }
		[DataMember]
		public List<string> Addresses { get; set; }
	}
	[DataContract]
	public class ACMSCredentialHolder
	{
		public ACMSCredentialHolder() { }
		/// <summary>
		/// Stores the role and property sequences as passed, with no null substitution and no copy,
		/// unlike ACMSElement and ACMSType, which normalise their sequences.
		/// </summary>
		public ACMSCredentialHolder(string id, string name, IEnumerable<string> credentialHolderRoles, string pictureKey, IEnumerable<ACMSProperty> properties)
		{
			Id = id;
			Name = name;
			CredentialHolderRoles = credentialHolderRoles;
			PictureKey = pictureKey;
			Properties = properties;
		}

		[DataMember]
		public IEnumerable<string> CredentialHolderRoles { get; set; }
		[DataMember]
		public string Id { get; set; }
		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public string PictureKey { get; set; }
		[DataMember]
		public IEnumerable<ACMSProperty> Properties { get; set; }
	}
    /// <summary>
    /// Carries the full credential holder objects. The invalidated variant below carries only their
    /// ids. Both identify the server by system Guid and base Uri, and neither is a DataContract.
    /// </summary>
    public class ACMSCredentialHoldersChangedEventArgs : EventArgs
    {
        public System.Guid ACMServerSystemId { get; set; }
        public System.Uri ACMServerBaseUri { get; set; }
        public IEnumerable<ACMSCredentialHolder> CredentialHolders { get; set; }
    }
    public class ACMSCredentialHoldersInvalidatedEventArgs : EventArgs
    {
        public System.Guid ACMServerSystemId { get; set; }
        public System.Uri ACMServerBaseUri { get; set; }
        public IEnumerable<string> CredentialHolderIds { get; set; }
    }
	[DataContract]
	public sealed class ACMSUnit : ACMSOperationableInstance
	{
		public ACMSUnit() { }
		/// <summary>
		/// Delegates to the full constructor with an empty unsupported-command list, so
		/// UnsupportedCommandTypeIds is never null on this path.
		/// </summary>
		public ACMSUnit(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId, string parentUnitId)
			: this(id, name, iconKey, properties, instanceTypeId, parentUnitId, Enumerable.Empty<string>())
		{
		}
		/// <summary>
		/// ParentUnitId links a unit to its parent in the physical topology. It is stored as given
		/// and may be null.
		/// </summary>
		public ACMSUnit(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId, string parentUnitId, IEnumerable<string> unsupportedCommandTypeIds)
			: base(id, name, iconKey, properties, instanceTypeId, unsupportedCommandTypeIds)
		{
			ParentUnitId = parentUnitId;
		}

		[DataMember]
		public string ParentUnitId { get; set; }

    }

	[DataContract]
	public sealed class ACMSServer : ACMSOperationableInstance
	{
		public ACMSServer() { }
		/// <summary>
		/// Same delegation pattern as ACMSUnit: this overload supplies an empty list of unsupported
		/// command type ids.
		/// </summary>
		public ACMSServer(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId)
			: this(id, name, iconKey, properties, instanceTypeId, Enumerable.Empty<string>())
		{
		}
		public ACMSServer(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId, IEnumerable<string> unsupportedCommandTypeIds)
			: base(id, name, iconKey, properties, instanceTypeId, unsupportedCommandTypeIds)
		{
		}
    }

	/// <summary>
	/// Represents an operationable instance (unit) in the physical topology.
	/// Only operationable instances can change state, auto-generate events and/or do manual operations.
	/// </summary>
	[DataContract]
	public abstract class ACMSOperationableInstance : ACMSInstance
	{
		/// <summary>
		/// Tells if the instance is disabled or not.
		/// </summary>
		[DataMember]
		public bool IsEnabled { get; set; } = true;

		public ACMSOperationableInstance() { }
		/// <summary>
		/// Stores unsupportedCommandTypeIds unchanged, so a null passed here remains null. ACMSUnit
		/// and ACMSServer avoid this by supplying Enumerable.Empty in their shorter overloads.
		/// </summary>
		public ACMSOperationableInstance(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId, IEnumerable<string> unsupportedCommandTypeIds)
			: base(id, name, iconKey, properties, instanceTypeId)
		{
			UnsupportedCommandTypeIds = unsupportedCommandTypeIds;
		}

		/// <summary>
		/// Only used for building the server topology.
		/// The actual list is stored by the physical command type recorders.
		/// </summary>
		[DataMember]
		public IEnumerable<string> UnsupportedCommandTypeIds { get; set; }
	}

	/// <summary>
	/// Represents an instance (server or unit) in the physical topology.
	/// </summary>
	[DataContract]
	public abstract class ACMSInstance : ACMSElement
	{
		/// <summary>
		/// Instance type ID.
		/// </summary>
		[DataMember]
		public string InstanceTypeId { get; set; }

		public ACMSInstance() { }
		/// <summary>
		/// Passes the shared fields up to ACMSElement and keeps only the instance type id, which
		/// points to an ACMSServerType or ACMSUnitType by its Id.
		/// </summary>
		public ACMSInstance(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, string instanceTypeId)
			: base(id, name, iconKey, properties)
		{
			InstanceTypeId = instanceTypeId;
		}
	}

	/// <summary>
	/// Abstract element of the physical tree structure.
	/// </summary>
	[DataContract]
	public abstract class ACMSElement 
	{
		/// <summary>
		/// The icon key of the element.
		/// </summary>
		[DataMember]
		public string IconKey { get; set; }

		/// <summary>
		/// Unique ID of the element.
		/// </summary>
		[DataMember]
		public string Id { get; set; }

		/// <summary>
		/// Name of the element.
		/// </summary>
		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// The element property list.
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSProperty> Properties { get; set; }

		public ACMSElement() { }
		/// <summary>
		/// A null properties argument becomes an empty sequence, so Properties is non-null after
		/// this constructor. The parameterless constructor sets nothing and leaves it null.
		/// </summary>
		public ACMSElement(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties)
		{
			IconKey = iconKey;
			Id = id;
			Name = name;

			Properties = properties ?? Enumerable.Empty<ACMSProperty>();
		}
	}

	/// <summary>
	/// Abstract type element.
	/// </summary>
	[DataContract]
	public abstract class ACMSType : ACMSElement 
	{
		/// <summary>
		/// List of type categories.
		/// </summary>
		[DataMember]
		public IEnumerable<string> Categories { get; set; }

		public ACMSType() { }
		/// <summary>
		/// Copies categories with ToList before wrapping it, so later changes to the caller's
		/// collection do not reach Categories. A null argument gives an empty read-only collection.
		/// </summary>
		public ACMSType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories)
			: base(id, name, iconKey, properties)
		{
			Categories = new System.Collections.ObjectModel.ReadOnlyCollection<string>(categories?.ToList() ?? new List<string>());
		}
	}

	/// <summary>
	/// Command type element.
	/// </summary>
	[DataContract]
	public sealed class ACMSCommandType : ACMSType
	{
	    /// <summary>
	    /// The command order.
	    /// </summary>
	    [DataMember]
	    public int Order { get; set; }

	    public ACMSCommandType() { }
		/// <summary>
		/// Order is only stored here. It is an int with no range check and defaults to 0 through
		/// the parameterless constructor.
		/// </summary>
		public ACMSCommandType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories, int order)
			: base(id, name, iconKey, properties, categories)
		{
			Order = order;
		}
	}

	/// <summary>
	/// Event type element.
	/// </summary>
	[DataContract]
	public sealed class ACMSEventType : ACMSType
	{
		/// <summary>
		/// Show if the event type is enabled in a server controlled manner.
		/// </summary>
		[DataMember]
		public bool IsEnabled { get; set; } = true;

		/// <summary>
		/// IsEnabled starts as true from its initializer. This constructor does not take it as an
		/// argument.
		/// </summary>
		public ACMSEventType() { }
		public ACMSEventType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories)
			: base(id, name, iconKey, properties, categories)
		{
		}
	}

    /// <summary>
    /// Built-in icon keys. 
    /// The production icon set must implement all built-in icons.
    /// </summary>
    public sealed class ACMSBuiltInIconKeys
	{
		/// <summary>
		/// Each icon key equals its member name, for example Command is "Command".
		/// </summary>
		public static readonly string None = nameof(None);
		public static readonly string Command = nameof(Command);

		public static readonly string DoorClosed = nameof(DoorClosed);
		public static readonly string DoorClosedLocked = nameof(DoorClosedLocked);
		public static readonly string DoorClosedUnlocked = nameof(DoorClosedUnlocked);
		public static readonly string DoorOpen = nameof(DoorOpen);
		public static readonly string DoorOpenLocked = nameof(DoorOpenLocked);
		public static readonly string DoorOpenUnlocked = nameof(DoorOpenUnlocked);
		public static readonly string DoorUnknown = nameof(DoorUnknown);
		public static readonly string DoorError = nameof(DoorError);
		/// <summary>
		/// Door is an alias and not a key of its own: it holds the same string as DoorClosed,
		/// "DoorClosed".
		/// </summary>
		public static readonly string Door = DoorClosed;

		public static readonly string Server = nameof(Server);
		public static readonly string ServerConnected = nameof(ServerConnected);
		public static readonly string ServerDisconnected = nameof(ServerDisconnected);
		public static readonly string ServerUnknown = nameof(ServerUnknown);

		public static readonly string Controller = nameof(Controller);
		public static readonly string ControllerConnected = nameof(ControllerConnected);
		public static readonly string ControllerDisconnected = nameof(ControllerDisconnected);
		public static readonly string ControllerUnknown = nameof(ControllerUnknown);
		
		public static readonly string AccessPoint = nameof(AccessPoint);
	}

	/// <summary>
	/// Each category key is the class prefix, a dot and the member name. For example Alarm is
	/// "BuiltInEventTypeCategories.Alarm", which keeps it distinct from
	/// ACMSBuiltInStateTypeCategories.Error and Warning despite the shared member names.
	/// </summary>
	public sealed class ACMSBuiltInEventTypeCategories
	{
		public static readonly string Ignore = "BuiltInEventTypeCategories" + "." + nameof(Ignore);
		public static readonly string Error = "BuiltInEventTypeCategories" + "." + nameof(Error);
		public static readonly string Warning = "BuiltInEventTypeCategories" + "." + nameof(Warning);
		public static readonly string Alarm = "BuiltInEventTypeCategories" + "." + nameof(Alarm);
		public static readonly string CredentialHolderAccessGranted = "BuiltInEventTypeCategories" + "." + nameof(CredentialHolderAccessGranted);
		public static readonly string CredentialHolderAccessDenied = "BuiltInEventTypeCategories" + "." + nameof(CredentialHolderAccessDenied);
		public static readonly string AccessRequest = "BuiltInEventTypeCategories" + "." + nameof(AccessRequest);
	}

	public sealed class ACMSBuiltInStateProperties
	{
		/// <summary>
		/// Follows the same prefix-dot-name scheme, giving
		/// "BuiltInStateProperties.ServerStatusConnectionMessage".
		/// </summary>
		public static readonly string ServerStatusConnectionMessage = "BuiltInStateProperties" + "." + nameof(ServerStatusConnectionMessage);
	}

	public sealed class ACMSBuiltInStateTypeCategories
	{
		/// <summary>
		/// Error here yields "BuiltInStateTypeCategories.Error", which differs from the event
		/// category of the same member name.
		/// </summary>
		public static readonly string Error = "BuiltInStateTypeCategories" + "." + nameof(Error);

		public static readonly string Warning = "BuiltInStateTypeCategories" + "." + nameof(Warning);

		public static readonly string Disabled = "BuiltInStateTypeCategories" + "." + nameof(Disabled);

		public static readonly string ServerStatusConnectionConnected = "BuiltInStateTypeCategories" + "." + nameof(ServerStatusConnectionConnected);

		public static readonly string ServerStatusConnectionNotConnected = "BuiltInStateTypeCategories" + "." + nameof(ServerStatusConnectionNotConnected);

		public static readonly string DoorStateOpen = "BuiltInStateTypeCategories" + "." + nameof(DoorStateOpen);

		public static readonly string DoorStateClosed = "BuiltInStateTypeCategories" + "." + nameof(DoorStateClosed);

		public static readonly string DoorStateLocked = "BuiltInStateTypeCategories" + "." + nameof(DoorStateLocked);

		public static readonly string DoorStateUnlocked = "BuiltInStateTypeCategories" + "." + nameof(DoorStateUnlocked);
	}

	public sealed class ACMSBuiltInCommandTypeCategories
	{
		/// <summary>
		/// Keys follow the prefix scheme, for example "BuiltInCommandTypeCategories.GrantAccess".
		/// </summary>
		public static readonly string AccessRequest = "BuiltInCommandTypeCategories" + "." + nameof(AccessRequest);
		public static readonly string GrantAccess = "BuiltInCommandTypeCategories" + "." + nameof(GrantAccess);
	}

	public sealed class ACMSBuiltInUnitTypeCategories
	{
		/// <summary>
		/// Door is "BuiltInUnitTypeCategories.Door", a category string, unlike
		/// ACMSBuiltInIconKeys.Door, which holds "DoorClosed".
		/// </summary>
		public static readonly string Door = "BuiltInUnitTypeCategories" + "." + nameof(Door);

		public static readonly string AccessPoint = "BuiltInUnitTypeCategories" + "." + nameof(AccessPoint);
	}

	/// <summary>
	/// State type element.
	/// </summary>
	[DataContract]
	public sealed class ACMSStateType : ACMSType
	{
		public ACMSStateType() { }
		public ACMSStateType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories)
			: base(id, name, iconKey, properties, categories)
		{
		}
	}

	/// <summary>
	/// Shared base of the server and unit types. It lists by id which state, command and event
	/// types an instance of this type accepts.
	/// </summary>
	[DataContract]
	public abstract class ACMSOperationableType : ACMSType
	{
		/// <summary>
		/// List of state type IDs accepted on that element.
		/// </summary>
		[DataMember]
		public IEnumerable<string> StateTypeIds { get; set; }
	    
		/// <summary>
		/// List of command type IDs accepted on that element.
		/// </summary>
		[DataMember]
		public IEnumerable<string> CommandTypeIds { get; set; }

		/// <summary>
		/// List of event type IDs accepted on that element.
		/// </summary>
		[DataMember]
		public IEnumerable<string> EventTypeIds { get; set; }


		public ACMSOperationableType() { }
		/// <summary>
		/// Each of the three id lists is copied and wrapped read-only, with null giving an empty
		/// collection. A caller can therefore pass null for any capability it lacks without leaving
		/// a null list behind.
		/// </summary>
		public ACMSOperationableType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories, IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
			: base(id, name, iconKey, properties, categories)
		{
			StateTypeIds = new System.Collections.ObjectModel.ReadOnlyCollection<string>(stateTypeIds?.ToList() ?? new List<string>());
			CommandTypeIds = new System.Collections.ObjectModel.ReadOnlyCollection<string>(commandTypeIds?.ToList() ?? new List<string>());
			EventTypeIds = new System.Collections.ObjectModel.ReadOnlyCollection<string>(eventTypeIds?.ToList() ?? new List<string>());
		}
	}

	[DataContract]
	public sealed class ACMSServerType : ACMSOperationableType
	{
		public ACMSServerType() { }
		public ACMSServerType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories, IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
			: base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
		{
		}
	}

	[DataContract]
	public sealed class ACMSUnitType : ACMSOperationableType
	{
		public ACMSUnitType() { }
		public ACMSUnitType(string id, string name, string iconKey, IEnumerable<ACMSProperty> properties, IEnumerable<string> categories, IEnumerable<string> stateTypeIds, IEnumerable<string> commandTypeIds, IEnumerable<string> eventTypeIds)
			: base(id, name, iconKey, properties, categories, stateTypeIds, commandTypeIds, eventTypeIds)
		{
		}
	}

	/// <summary>
	/// Access control hardware configuration.
	/// 
	/// Physical structure:
	/// 1st level: an instance of the plugin's server type element
	/// 2nd level: instances of the plugin's unit type elements
	/// </summary>
	[DataContract]
	public sealed class ACMSConfiguration
	{
		/// <summary>
		/// Configuration time stamp (UTC).
		/// </summary>
		[DataMember]
		public DateTime Timestamp { get; set; }

		[DataMember]
		public DateTime RequestStart { get; set; }

		/// <summary>
		/// The server type element for the plugin.
		/// </summary>
		[DataMember]
		public ACMSServerType ServerType { get; set; }

		/// <summary>
		/// An instance (server) of the plugin's server type element.
		/// </summary>
		[DataMember]
		public ACMSServer Server { get; set; }

		/// <summary>
		/// Plugin's command types.
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSCommandType> CommandTypes { get; set; }

		/// <summary>
		/// Plugin's state types.
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSStateType> StateTypes { get; set; }

		/// <summary>
		/// Plugin's event types.
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSEventType> EventTypes { get; set; }
	    
		/// <summary>
		/// Plugin's unit types.
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSUnitType> UnitTypes { get; set; }

		/// <summary>
		/// Plugin's units (instances of their unit types).
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSUnit> Units { get; set; }

		public ACMSConfiguration() { }
		/// <summary>
		/// Splits one mixed element sequence by runtime type. For example, elements {serverType,
		/// server, unitType, unitA, unitB} give UnitTypes with one entry, Units with two, and empty
		/// read-only CommandTypes, StateTypes and EventTypes. RequestStart is not set here and
		/// keeps its default.
		/// </summary>
		public ACMSConfiguration(DateTime timestamp, IEnumerable<ACMSElement> acElements)
		{
			Timestamp = timestamp;

			// First throws InvalidOperationException when no ACMSServerType or ACMSServer is
			// present. When several are present, only the first in sequence order is kept.
			ServerType = acElements.OfType<ACMSServerType>().First();
			Server = acElements.OfType<ACMSServer>().First();

			// OfType filters by exact assignability, so elements of other types are ignored. The
			// result is copied into a read-only collection, so later changes to acElements have no
			// effect.
			CommandTypes = new System.Collections.ObjectModel.ReadOnlyCollection<ACMSCommandType>
				(acElements?.OfType<ACMSCommandType>().ToList() ?? new List<ACMSCommandType>());

			StateTypes = new System.Collections.ObjectModel.ReadOnlyCollection<ACMSStateType>
				(acElements?.OfType<ACMSStateType>().ToList() ?? new List<ACMSStateType>());

			EventTypes = new System.Collections.ObjectModel.ReadOnlyCollection<ACMSEventType>
				(acElements?.OfType<ACMSEventType>().ToList() ?? new List<ACMSEventType>());

			UnitTypes = new System.Collections.ObjectModel.ReadOnlyCollection<ACMSUnitType>
				(acElements?.OfType<ACMSUnitType>().ToList() ?? new List<ACMSUnitType>());

			Units = new System.Collections.ObjectModel.ReadOnlyCollection<ACMSUnit>
				(acElements?.OfType<ACMSUnit>().ToList() ?? new List<ACMSUnit>());
		}
	}

	/// <summary>
	/// A state of an operationable unit (ACMSOperationableInstance).
	/// </summary>
	[DataContract]
	public sealed class ACMSState : IEquatable<ACMSState>
	{
		public ACMSState() {	}
		/// <summary>
		/// Stores both sequences as given, with no null replacement, unlike the ACMSElement
		/// constructor.
		/// </summary>
		public ACMSState(string operationableInstanceId, IEnumerable<string> stateTypeIds, string iconKey, IEnumerable<ACMSProperty> properties)
		{
			IconKey = iconKey;
			OperationableInstanceId = operationableInstanceId;
			Properties = properties;
			StateTypeIds = stateTypeIds;
		}

		[DataMember]
		public string OperationableInstanceId { get; set; }
		[DataMember]
		public IEnumerable<string> StateTypeIds { get; set; }

		[DataMember]
		public string IconKey { get; set; }
		[DataMember]
		public IEnumerable<ACMSProperty> Properties { get; set; }

		/// <summary>
		/// IconKey and OperationableInstanceId are compared with string.Compare ignoring case under
		/// the current culture, where two nulls count as equal. Properties and StateTypeIds are
		/// compared through an extension overload that takes a pairwise predicate.
		/// </summary>
		public bool Equals(ACMSState other)
		{
			return
				other != null &&
				string.Compare(IconKey, other.IconKey, true) == 0 &&
				string.Compare(OperationableInstanceId, other.OperationableInstanceId, true) == 0 &&
				Properties.Equals(other.Properties, new Func<ACMSProperty, ACMSProperty, bool>((x, y) => { return string.Compare(x.Key, y.Key, true) == 0; })) &&
				StateTypeIds.Equals(other.StateTypeIds, new Func<string, string, bool>((x, y) => { return string.Compare(x, y, true) == 0; }));
		}

		/// <summary>
		/// Hashes only OperationableInstanceId, with the same case-insensitive current-culture rule
		/// that Equals applies. States that compare equal therefore hash alike, while states of one
		/// instance with different icons or types share a hash and are told apart by Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return OperationableInstanceId == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(OperationableInstanceId);
		}

		/// <summary>
		/// Returns false for null or for any object that is not an ACMSState. Otherwise it defers
		/// to the typed Equals.
		/// </summary>
		public override bool Equals(object obj)
		{
			return obj is ACMSState ? Equals(obj as ACMSState) : false;
		}
	}
}
