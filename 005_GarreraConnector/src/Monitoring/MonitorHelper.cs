/*
 * Appends an exception chain to a log line, used by MonitorToConsole.
 */
using System;

namespace Garrera.Connector.Monitoring
{
    public static class MonitorHelper
    {
        public static string Expand(this string line, Exception exception, bool detailedExceptions, string lead = "\r\n  ")
        {
            // Walks from the outer exception inward, each entry preceded by lead; a null exception
            // returns the line unchanged.
            for (; exception != null; exception = exception.InnerException)
            {
                if (detailedExceptions)
                {
                    line += $"{lead}{exception.Message} ({exception.GetType().Name})";
                    line += $"{lead}{exception.StackTrace}";
                }
                else
                {
                    line += $"{lead}{exception.Message} ({exception.GetType().Name})";
                }
            }

            return line;
        }
    }
}
