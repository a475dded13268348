using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
	/// <summary>
	/// Encapsulates a result from a <see cref="ACMSPlugin.ValidateProperties(IEnumerable{ACMSProperty})"/> method call.
	/// </summary>
	[DataContract]
	public sealed class ACMSPropertyValidationResult
	{
		/// <summary>
		/// Creates an instance of the <see cref="ACMSPropertyValidationResult"/>.
		/// </summary>
		public ACMSPropertyValidationResult()
		{
			// A default instance means success: ValidatedOk is true and both texts are empty. A
			// validator can return a new instance when all properties pass.
			ValidatedOk = true;
			ErrorText = string.Empty;
			FirstErrorPropertyKey = string.Empty;
		}

		/// <summary>
		/// Creates an instance of the <see cref="ACMSPropertyValidationResult"/>.
		/// </summary>
		/// <param name="firstErrorPropertyKey">The internal name of the first property that is missing a value.</param>
		/// <param name="errorText">A textual, user friendly, representation with information about why processing wasn't possible with the supplied properties.<see cref="System.Environment.NewLine"/> will be respected and displayed in the user interface.</param>
		public ACMSPropertyValidationResult(string firstErrorPropertyKey, string errorText)
		{
			// errorText may contain Environment.NewLine to split the message over several lines in
			// the user interface.
			ErrorText = errorText;
			FirstErrorPropertyKey = firstErrorPropertyKey;
			// This constructor always marks failure, even when errorText or firstErrorPropertyKey
			// is empty.
			ValidatedOk	= false;
		}

		/// <summary>
		/// Gets or sets a value that indicates an informative text that contains information about what properties that are not set in a user friendly text.
		/// </summary>
		[DataMember]
		public string ErrorText { get; set; }

		/// <summary>
		/// Gets or sets the name of the first property in the supplied property collection that did not pass the validation.
		/// </summary>
		[DataMember]
		public string FirstErrorPropertyKey { get; set; }

		/// <summary>
		/// Gets or sets a value that indicates if the validation process determined that the property collection was valid.
		/// </summary>
		[DataMember]
		public bool ValidatedOk { get; set; }

	}
}
