using System.Runtime.Serialization;

namespace Garrera.Connector.Repos
{
    /// <summary>
    ///     the call to the database from c# code has a specific overload for each parameter-type.
    ///     If a caller specifies a value does not fit the context, for example a value of 12345 instead of "12345", a runtime exception occurs.
    ///     We do not want to disclose exception-details to the caller, that could be exploited.
    ///     So implement this exception-class to have a specific exception that we can specify a safe exception message for
    /// </summary>
    [System.Serializable]
    public class ParameterTypeMismatchException : System.Exception
    {
        /// <summary>
        /// The parameterless and message-only constructors let callers throw this with a fixed,
        /// safe text that carries no driver detail.
        /// </summary>
        public ParameterTypeMismatchException() { }

        public ParameterTypeMismatchException(string message) : base(message)
        { }

        public ParameterTypeMismatchException(string message, System.Exception inner) : base(message, inner)
        { }
        
        /// <summary>
        /// Serialization constructor, needed so the exception can cross a serialization boundary
        /// with its message intact.
        /// </summary>
        protected ParameterTypeMismatchException(SerializationInfo info, 
            StreamingContext context) : base(info, context)
        { }
    }
}
