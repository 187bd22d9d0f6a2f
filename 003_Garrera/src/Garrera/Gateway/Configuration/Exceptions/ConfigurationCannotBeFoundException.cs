using System;

namespace Garrera.Gateway.Configuration.Exceptions
{
    /// <summary>
    /// An exception thrown when the configuration cannot be found
    /// </summary>
    /// <seealso cref="System.ApplicationException" />
    public class ConfigurationCannotBeFoundException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationCannotBeFoundException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ConfigurationCannotBeFoundException(string message) : base(message)
        {
        }
    }
}
