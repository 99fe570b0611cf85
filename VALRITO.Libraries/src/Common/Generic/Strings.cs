namespace VALRITO.Libraries.Common.Generic
{
    using System;

    public static class Strings
    {
        /// <summary>
        /// True when both strings are equal, ignoring case.
        /// </summary>
        public static bool Compare(this string value, string other)
        {
            return String.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The date and time as the given culture writes them in short form.
        /// </summary>
        public static string ToFormatedDateTime(this DateTime dateTime, string culture)
        {
            var format = new System.Globalization.CultureInfo(culture).DateTimeFormat;
            return dateTime.ToString(format.ShortDatePattern + " " + format.ShortTimePattern, format);
        }
    }
}
