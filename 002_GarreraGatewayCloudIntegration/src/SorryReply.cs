/*
 * Reply types for failures: a base carrying Melding text, and a subclass adding failure details
 * and the thrown exception.
 */
using System;

namespace Garrera.Gateway.CloudIntegration
{
    public class BaseSorryReply
    {
        public string Melding { get; set; }
    }
    public class SorryReply : BaseSorryReply
    {
        public string FailureDetails { get; set; }
        public Exception ExceptionThrown { get; set; }

    }
}
