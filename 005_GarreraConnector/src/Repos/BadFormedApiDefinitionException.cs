/*
 * Defines a serializable exception type that adds no members of its own; each of the four
 * constructors passes straight to System.Exception, including the protected one that rebuilds the
 * exception from SerializationInfo.
 */
using System.Runtime.Serialization;

namespace Garrera.Connector.Repos
{
    [System.Serializable]
    public class BadFormedApiDefinitionException : System.Exception
    {
        public BadFormedApiDefinitionException() { }

        public BadFormedApiDefinitionException(string message) : base(message) { }

        public BadFormedApiDefinitionException(string message, System.Exception inner) : base(message, inner) { }

        protected BadFormedApiDefinitionException(SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
