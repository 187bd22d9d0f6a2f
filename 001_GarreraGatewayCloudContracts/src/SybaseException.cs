/*
 * Exception carrying a list of SaError records plus its own NativeError. ToString builds the text
 * by appending each record to the base message, and Message returns that same text. Binary
 * serialization stores the list under the "Errors" key, and the protected constructor reads it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Garrera.Gateway.CloudContracts
{
    [Serializable]
    public class SybaseException : Exception
    {

        #region Fields
        /// <summary>
        /// Starts empty, so the public constructors leave Errors usable and ToString has nothing
        /// extra to append.
        /// </summary>
        private IList<SaError> _errors = new List<SaError>();
        #endregion

        #region Constructors
        public SybaseException(string message)
            : base(message)
        {
        }

        public SybaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        #endregion

        #region ISerializable Members

        // This constructor is needed for deserialization during remoting.
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        protected SybaseException(SerializationInfo serializationInfo, StreamingContext streamingContext)
            : base(serializationInfo, streamingContext)
        {
            // Must read the same "Errors" key that GetObjectData writes; a missing key makes
            // GetValue throw.
            _errors = (IList<SaError>)serializationInfo.GetValue("Errors", typeof(IList<SaError>));
        }

        public SybaseException()
        {
        }

        // This method is called when this object needs to be serialized.
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            info.AddValue("Errors", Errors, typeof(IList<SaError>));
            base.GetObjectData(info, context);
        }

        #endregion


        public IList<SaError> Errors => _errors;

        public int NativeError { get; set; }
        public override string ToString()
        {
            // Uses base.Message because Message calls ToString, so reading Message here would
            // recurse without end. Records are appended with no separator.
            string baseMsg = base.Message;
            foreach (SaError err in Errors)
            {
                baseMsg += err.ToString();
            }
            return baseMsg;
        }

        public virtual string ToString(string adminCode)
        {
            string msg = ToString();
            return "Error in admin: " + adminCode + ", Errors: " + msg;
        }


        /// <summary>
        /// Reading Message therefore also yields every SaError's text.
        /// </summary>
        public override string Message
        {
            get
            {
                return ToString();
            }
        }


        [Serializable]
        public class SaError
        {
            public int NativeError { get; set; }
            public string Message { get; set; }
            public string SqlState { get; set; }
            public string Source { get; set; }
            public override string ToString()
            {
                return $"{Message}, NativeError {NativeError}, SqlState {SqlState}, Source {Source}";
            }
        }
    }

}
