using System;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Represents an exception that indicates that a specific entity could not be found.
    /// </summary>
    public class ACMSEntityNotFoundException:Exception
    {
        /// <summary>
        /// Creates a new instance of <see cref="ACMSEntityNotFoundException"/>.
        /// </summary>
        public ACMSEntityNotFoundException()
            : base()
        {

        }

        /// <summary>
        /// Creates a new instance of <see cref="ACMSEntityNotFoundException"/>.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ACMSEntityNotFoundException(string message)
            : base(message)
        {

        }

        /// <summary>
        /// Creates a new instance of <see cref="ACMSEntityNotFoundException"/>.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.</param>
        public ACMSEntityNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {

        }
    }
}
