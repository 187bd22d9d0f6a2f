/*
 * Builds one-line text descriptions of exceptions. The plain version walks the InnerException
 * chain. The aggregate version flattens nested aggregates, joins every inner message, and appends
 * the remote details carried by any ProxyCommandException among them.
 */
using System;
using System.Linq;
using Garrera.Gateway.CloudIntegration.Protocols;

namespace Garrera.Gateway.CloudIntegration.Exceptions
{
    public static class ExceptionHelpers
    {
        static string exceptionAsText(this Exception exception)
        {
            return exception.GetType().Name + ": " + exception.Message;
        }
        public static string ExceptionDetails(this Exception exception)
        {
            var result = "";
            // A do-while is used, so the outer exception is always included. For example, an
            // InvalidOperationException "a" wrapping an IOException "b" gives
            // "InvalidOperationException: a IOException: b " with a trailing space.
            do
            {
                result += exceptionAsText(exception) + " ";
                exception = exception.InnerException;
            } while (exception != null);

            return result;
        }

        public static string ExceptionDetails(this AggregateException exception)
        {
            // Every message is prefixed with ", ", so a non-empty result starts with ", ".
            var innerMessages = exception.Flatten().InnerExceptions.Aggregate("",
            (s, ex) => s + ", " + ex.Message);
            // This is an exact type match, so subclasses of ProxyCommandException are not included
            // in the remote details.
            var proxyCommandDetails = exception.Flatten().InnerExceptions.Where(e => e.GetType() == typeof(ProxyCommandException)).Cast<ProxyCommandException>().Aggregate("",
                (s, ex) => s + ex.ExceptionResponse.RemoteExceptionMessage + ": " + ex.ExceptionResponse.RequestTypeName + ", " + ex.ExceptionResponse.SerializedException);
            return innerMessages + " / " + proxyCommandDetails;
        }
    }
}
