using System;

namespace Garrera.Gateway.Configuration.Exceptions
{
    /// <summary>
    /// The exception that is thrown when the configuration is invalid
    /// </summary>
    /// <seealso cref="System.ApplicationException" />
    public class ConfigurationNotValidException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationNotValidException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ConfigurationNotValidException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationNotValidException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public ConfigurationNotValidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
