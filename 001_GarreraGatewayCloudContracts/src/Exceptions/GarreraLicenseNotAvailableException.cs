/*
 * Defines a serializable exception with no state of its own, whose four constructors each pass
 * their arguments straight to the matching Exception constructor.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Gateway.CloudContracts.Exceptions
{
    [Serializable]
    public class GarreraLicenseNotAvailableException : Exception
    {
        public GarreraLicenseNotAvailableException()
        {
        }

        public GarreraLicenseNotAvailableException(string message)
            : base(message)
        {
        }

        public GarreraLicenseNotAvailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Lets runtime serialization rebuild the exception from SerializationInfo, which a type
        /// marked Serializable needs when deserialized.
        /// </summary>
        protected GarreraLicenseNotAvailableException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
