using System;

namespace Echo
{
    /// <summary>
    /// A date and time in a given time zone.
    /// </summary>
    public readonly struct DateTimeWithZone
    {
        private readonly DateTime _utcDateTime;

        /// <param name="dateTime">The date and time as it reads in the time zone.</param>
        /// <param name="timeZone">The time zone it reads in.</param>
        public DateTimeWithZone(DateTime dateTime, TimeZoneInfo timeZone)
        {
            var dateTimeUnspecifiedKind = DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified);
            _utcDateTime = TimeZoneInfo.ConvertTimeToUtc(dateTimeUnspecifiedKind, timeZone);
        }

        /// <summary>
        /// The same moment in this machine's local time.
        /// </summary>
        public DateTime LocalTime => TimeZoneInfo.ConvertTime(_utcDateTime, TimeZoneInfo.Local);
    }
}
