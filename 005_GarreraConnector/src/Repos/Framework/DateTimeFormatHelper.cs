/*
 * Parses date, time and date-time strings with the invariant culture against fixed format lists,
 * reporting success as a bool and handing the parsed value back through a nullable out parameter.
 * Each method tries its formats in order and stops at the first that parses. The date-time method
 * first tries a free parse, and only if that fails does it try every date format joined by a space
 * to every time format.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Garrera.Connector.Repos.Framework
{
    public static class DateTimeFormatHelper
    {
        /// <summary>
        /// The single "M" and "d" accept a one- or two-digit month and day, so both padded and
        /// unpadded forms parse.
        /// </summary>
        static readonly string[] _validFormatsDate = new string[] { "yyyy-M-d" };

        /// <summary>
        /// Each pattern needs its exact count of fraction digits, so the list covers three, two,
        /// one or no fractional seconds, and also hours and minutes alone.
        /// </summary>
        static readonly string[] _validFormatsTime = new string[]
        {
            "H:mm:ss.fff",
            "H:mm:ss.ff",
            "H:mm:ss.f",
            "H:mm:ss",
            "H:mm",
        };

        /// <summary>
        /// A null or non-matching input makes ParseExact throw, which is caught, so the method
        /// returns false with value left null.
        /// </summary>
        public static bool IsValidDateString(string inputDate, out DateTime? value)
        {
            value = null;
            bool result = false;
            foreach (string format in _validFormatsDate)
            {
                try
                {
                    value = DateTime.ParseExact(inputDate, format, CultureInfo.InvariantCulture);
                    result = true;
                }
                catch (Exception)
                {
                    result = false;
                    continue;
                }
                // Reached only after a successful parse, so the first matching format wins.
                break;
            }
            return result;
        }

        public static bool IsValidTimeString(string inputTime, out TimeSpan? value)
        {
            value = null;
            bool result = false;
            foreach (string format in _validFormatsTime)
            {
                try
                {
                    // Parsed as a DateTime and reduced to TimeOfDay, so "7:05" becomes a span of 7
                    // hours 5 minutes.
                    var tmpDate = DateTime.ParseExact(inputTime, format, CultureInfo.InvariantCulture);
                    value = tmpDate.TimeOfDay;
                    result = true;
                }
                catch (Exception)
                {
                    result = false;
                    continue;
                }
                break;
            }
            return result;
        }

        public static bool IsValidDateTimeString(string inputDatetime, out DateTime? value)
        {
            value = null;
            bool result = false;
            DateTime parsedDatetime;
            // A free parse with the invariant culture is tried first, before the strict formats below.
            if (DateTime.TryParse(inputDatetime, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDatetime))
            {
                value = parsedDatetime;
                return true;
            }

            foreach (string formatDate in _validFormatsDate)
            {
                // Produces patterns such as "yyyy-M-d H:mm:ss.fff" down to "yyyy-M-d H:mm".
                var formatTimes = _validFormatsTime.Select(formatTime => formatDate + " " + formatTime);

                foreach (string formatDateTime in formatTimes)
                {
                    try
                    {

                        value = DateTime.ParseExact(inputDatetime, formatDateTime, CultureInfo.InvariantCulture);
                        result = true;
                        // Leaves only the inner loop, but with one date format this ends the
                        // search, and value holds the successful parse.
                        break;
                    }
                    catch (Exception)
                    {
                        result = false;
                        continue;
                    }
                }
            }
            return result;
        }
    }    
}
