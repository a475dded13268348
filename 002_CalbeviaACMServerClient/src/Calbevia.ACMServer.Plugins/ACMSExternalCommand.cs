using System;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// This class is used for invoking external commands, so that the external program will be able to handle them.
	/// </summary>
	[DataContract]
	public sealed class ACMSExternalCommand
	{
		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSExternalCommand"/>.
		/// </summary>
		public ACMSExternalCommand()
		{
		}

		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSExternalCommand"/>.
		/// </summary>
		public ACMSExternalCommand(string label, string command, string type, int order)
		{
			// Values are stored as given, with no check, so a null label, command or type stays
			// null.
			Label = label;
			Command = command;
			Type = type;
			Order = order;
		}
		
		/// <summary>
		/// The command that is to be excecuted with the details the hosting external program provided
		/// </summary>
		[DataMember]
		public string Command
		{
			get;
			set;
		}

		/// <summary>
		/// The label to show to the user in the context menu
		/// </summary>
		[DataMember]
		public string Label
		{
			get;
			set;
		}
		
		/// <summary>
		/// The order in which to sort the options
		/// </summary>
		[DataMember]
		public int Order
		{
			// Order is only a sort key: equal values are allowed and nothing here breaks ties.
			get;
			set;
		}

		/// <summary>
		/// The type of command to use to execute the provided command, 
		/// when an external program uses this in the context of telling you what kind of command it is
		/// </summary>
		/// <remarks>
		/// Recommendation: Set <see cref="Type"/> to how the command will be invoked.
		/// </remarks>
		[DataMember]
		public string Type
		{
			// Type is a free string; no value is checked or turned into an action here.
			get;
			set;
		}
	}
}
