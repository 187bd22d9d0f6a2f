/*
 * Checks whether strings hold a date, a time of day or both, and returns the parsed value through
 * an out parameter. Each method tries its formats in order with ParseExact under the invariant
 * culture, treats any exception as a miss and stops at the first success. On failure the out value
 * stays null. IsValidDateTimeString first tries free parsing, then every date format joined by a
 * space to every time format.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Garrera.Proxy.Service.Repos.Framework
{
    public static class DateTimeFormatHelper
    {

        /// <summary>
        /// M and d accept one or two digits, so single-digit months and days parse as well.
        /// </summary>
        private static readonly string[] _validFormatsDate =
            new[]
            {
                "yyyy-M-d",
            };


        /// <summary>
        /// Each fraction format demands an exact digit count, so 9:05:30.5 matches only H:mm:ss.f
        /// and 9:05 matches only H:mm.
        /// </summary>
        private static readonly string[] _validFormatsTime =
            new[]
            {
                "H:mm:ss.fff",
                "H:mm:ss.ff",
                "H:mm:ss.f",
                "H:mm:ss",
                "H:mm",
            };

        public static bool IsValidDateString(string inputDate, out DateTime? value)
        {
            value = null;

            var isValid = false;

            foreach (var format in _validFormatsDate)
            {
                try
                {
                    // A null input makes ParseExact throw ArgumentNullException, which is caught,
                    // so null returns false.
                    value = DateTime.ParseExact(inputDate, format, CultureInfo.InvariantCulture);
                    isValid = true;
                }
                catch (Exception)
                {
                    isValid = false;
                }
                if (isValid)
                {
                    break;
                }
            }
            return isValid;
        }

        public static bool IsValidTimeString(string inputTime, out TimeSpan? value)
        {
            value = null;
            var isValid = false;
            foreach (var format in _validFormatsTime)
            {
                try
                {
                    var innerValue = DateTime.ParseExact(inputTime, format, CultureInfo.InvariantCulture);
                    // Only TimeOfDay is kept, so the date part that ParseExact fills in does not
                    // matter.
                    value = innerValue.TimeOfDay;
                    isValid = true;
                }
                catch (Exception)
                {
                    isValid = false;
                }
                if (isValid)
                {
                    break;
                }
            }
            return isValid;
        }


        public static bool IsValidDateTimeString(string inputDatetime, out DateTime? value)
        {
            value = null;
            var isValid = false;

            DateTime parsedDateTime;
            // Free parsing with the invariant culture is tried first, so any string it accepts
            // never reaches the exact formats below.
            if (DateTime.TryParse(inputDatetime, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDateTime))
            {
                value = parsedDateTime;
                return true;
            }

            foreach (var formatDate in _validFormatsDate)
            {
                // With one date format and five time formats this yields five candidates, such as
                // yyyy-M-d H:mm:ss.fff.
                var validFormats = _validFormatsTime.Select(formatTime => formatDate + " " + formatTime);
                foreach (var format in validFormats)
                {
                    try
                    {
                        value = DateTime.ParseExact(inputDatetime, format, CultureInfo.InvariantCulture);
                        isValid = true;
                        // This break leaves only the inner loop; the isValid check below ends the
                        // outer one.
                        break;
                    }
                    catch (Exception)
                    {
                        isValid = false;
                    }
                }
                if (isValid)
                {
                    break;
                }
            }
            return isValid;
        }
    }
}
