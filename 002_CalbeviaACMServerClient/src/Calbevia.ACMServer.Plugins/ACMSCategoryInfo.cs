using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// Encapsulates information about a category of a system, ie state, commands and events.
	/// </summary>
	[DataContract]
	public sealed class ACMSCategoryInfo
	{
		/// <summary>
		/// The types of categories
		/// </summary>
		public enum ACMSTypes
		{
			/// <summary>
			/// Represents a system state
			/// </summary>
			StateType = 0,
			/// <summary>
			/// Represents a command that can be executed from the managed access
			/// </summary>
			CommandType = 1,
			/// <summary>
			/// Represents system events that can occur as a result of executing commands
			/// </summary>
			EventType = 2, 
			/// <summary>
			/// The ServerType is created specifically by the SLC.
			/// </summary>
			ServerType = 3,
			/// <summary>
			/// The UnitType is created by adding the StateType to the ServerType.
			/// </summary>
			UnitType = 4,
			/// <summary>
			/// MonitorOnly has no explicit value, so it is 5, one past UnitType. Adding a member
			/// before it changes that number.
			/// </summary>
			MonitorOnly
		}

		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSCategoryInfo"/>.
		/// </summary>
		public ACMSCategoryInfo()
		{

		}

		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSCategoryInfo"/>.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="name"></param>
		/// <param name="acType"></param>
		public ACMSCategoryInfo(string id, string name, ACMSTypes acType)
		{
			// Values are stored as given, and null or empty id and name are not checked.
			Id = id;
			Name = name;
			ACType = acType;
		}

		/// <summary>
		/// The system category type.
		/// </summary>
		[DataMember]
		public ACMSTypes ACType
		{
			// ACType, Id and Name are data members, so renaming one changes the serialized form.
			get;
			set;
		}

		/// <summary>
		/// The type id.
		/// </summary>
		[DataMember]
		public string Id
		{
			get;
			set;
		}

		/// <summary>
		/// The type name.
		/// </summary>
		[DataMember]
		public string Name
		{
			get;
			set;
		}
	}
}
