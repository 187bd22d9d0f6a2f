using System.Runtime.Serialization;

namespace Garrera.Connector.Repos
{
    /// <summary>
    /// The caller can not reasonably expect this call to succeed later.
    /// A retry call would be seen as anemto to just initiate a dos-attack.
    ///
    /// Better to not even log it, since we want zero tolerance on logged errors. This is a situation the user must be able to generated, and some processes evaluate that.
    /// Those always see the resturned exception messages
    ///
    /// Some users/processes in garrera5 generate deliberate errors to please robotic process automation scripts to detect erverything working as expected
    /// That would fail zero tolerance on logged exceptions.
    /// 
    /// </summary>
    [System.Serializable]
    public class BadRequestException : System.Exception {
        /// <summary>
        /// Thrown for requests that cannot succeed on retry; per the summary it is meant to be
        /// returned to the caller rather than logged.
        /// </summary>
        public BadRequestException() { }

        public BadRequestException(string message) : base(message) { }

        public BadRequestException(string message, System.Exception inner) : base(message, inner) { }

        /// <summary>
        /// Serialization constructor, kept so the type round-trips like the other exceptions here.
        /// </summary>
        protected BadRequestException(SerializationInfo info,
            StreamingContext context) : base(info, context) { }
    }
}
