using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// Defines meta information about a property that can be part of a <see cref="IEnumerable{ACMSProperty}"/>.
	/// </summary>
	[DataContract]
	public sealed class ACMSPropertyDefinition
	{
		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSPropertyDefinition"/>.
		/// </summary>
		public ACMSPropertyDefinition()
		{
		}

		/// <summary>
		/// Constructs a new instance of a <see cref="ACMSPropertyDefinition"/>.
		/// </summary>
		public ACMSPropertyDefinition(string key, string displayName, string defaultValue, int importance, bool requireReconnect, string toolTip, string valueType, IEnumerable<ACMSProperty> valueTypeProperties)
		{
			Key = key;
			DisplayName = displayName;
			// DefaultValue is always a string, whatever ValueType says. Converting it is left to
			// the consumer.
			DefaultValue = defaultValue;
			// Meant to be ACMSImportance.Required (0) or ACMSImportance.Optional (1). Other
			// integers are not rejected here.
			Importance = importance;
			RequireReconnect = requireReconnect;
			ToolTip = toolTip;
			ValueType = valueType;
			// Stored by reference and may be null. Nothing checks it against ValueType.
			ValueTypeProperties = valueTypeProperties;
		}

		/// <summary>
		/// The default value of this property.
		/// </summary>
		[DataMember]
		public string DefaultValue
		{
			get;
			set;
		}

		/// <summary>
		/// The property's name that will be translated in the client and displayed.
		/// </summary>
		[DataMember]
		public string DisplayName
		{
			get;
			set;
		}

		/// <summary>
		/// The importance of the property, for example <see cref="ACMSImportance.Required"/> or <see cref="ACMSImportance.Optional"/>.
		/// </summary>
		[DataMember]
		public int Importance
		{
			get;
			set;
		}

		/// <summary>
		/// The name of the property.
		/// </summary>
		[DataMember]
		public string Key
		{
			get;
			set;
		}

		/// <summary>
		/// Indicates if this property requires a reconnect to the data source upon change.
		/// </summary>
		[DataMember]
		public bool RequireReconnect
		{
			get;
			set;
		}

		/// <summary>
		/// A descriptive text for this property that will be translated and displayed.
		/// </summary>
		[DataMember]
		public string ToolTip
		{
			get;
			set;
		}

		/// <summary>
		/// The type of this property.
		/// </summary>
		[DataMember]
		public string ValueType
		{
			get;
			set;
		}

		/// <summary>
		/// The properties of the value type.
		/// </summary>
		[DataMember]
		public IEnumerable<ACMSProperty> ValueTypeProperties
		{
			get;
			set;
		}
	}
}
