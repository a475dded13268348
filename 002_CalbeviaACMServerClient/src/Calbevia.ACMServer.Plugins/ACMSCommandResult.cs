using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// This class is used to inform the SLC whether or not the execution of a command was successful.
	/// </summary>
	[DataContract]
	public sealed class ACMSCommandResult
	{
		/// <summary>
		/// Constructs a new instance of an <see cref="ACMSCommandResult"/>.
		/// </summary>
		public ACMSCommandResult()
		{

		}

		/// <summary>
		/// Initializes a new instance of <see cref="ACMSCommandResult"/> and specifies whether the command was successfully executed.
		/// </summary>
		/// <param name="executed"></param>
		public ACMSCommandResult(bool executed)
		{
			// ErrorMessage starts empty, not null, when only the success flag is given. Only this
			// constructor and the two-argument one set it; after the parameterless constructor it
			// stays null until assigned.
			Executed = executed;
			ErrorMessage = string.Empty;
		}

		/// <summary>
		/// Initializes a new instance of <see cref="ACMSCommandResult"/> and specifies whether the command was successfully executed and the error message for a not successful execution.
		/// </summary>
		/// <param name="executed"></param>
		/// <param name="errorMessage"></param>
		public ACMSCommandResult(bool executed, string errorMessage)
		{
			Executed = executed;
			// Both values are stored as given and never checked against each other, so a null
			// errorMessage passes through unchanged.
			ErrorMessage = errorMessage;
		}

		/// <summary>
		/// Retrieves the error message for a not successful execution of the command.
		/// </summary>
		[DataMember]
		public string ErrorMessage
		{
			get;
			set;
		}

		/// <summary>
		/// Retrieves if the command was successfully executed.
		/// </summary>
		[DataMember]
		public bool Executed
		{
			get;
			set;
		}
	}
}
