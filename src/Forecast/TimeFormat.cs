using System.Globalization;

namespace CampaignEditor
{
    /// <summary>
    /// Date and time text used across the program: campaign dates are stored as "yyyyMMdd",
    /// broadcast times as fixed-width "HH:mm" (ordinal comparison then orders them), and a TV day
    /// runs past midnight up to 29:59.
    /// </summary>
    public static class TimeFormat
    {
        public static DateTime YMDStringToDateTime(string ymd)
        {
            return DateTime.ParseExact(ymd.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        public static DateOnly YMDStringToDateOnly(string ymd)
        {
            return DateOnly.ParseExact(ymd.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture);
        }

        // ISO 8601 weeks: the days of a week that crosses New Year share one number.
        public static int GetWeekOfYear(DateTime date)
        {
            return ISOWeek.GetWeekOfYear(date);
        }

        public static int GetWeekOfYear(DateOnly date)
        {
            return ISOWeek.GetWeekOfYear(date.ToDateTime(TimeOnly.MinValue));
        }

        public static string BroadcastStartTime(bool tv)
        {
            return tv ? "06:00" : "00:00";
        }

        public static string BroadcastEndTime(bool tv)
        {
            return tv ? "29:59" : "23:59";
        }

        /// <summary>
        /// Normalises a typed time to "HH:mm": "9" gives "09:00", "930" and "9.30" give "09:30",
        /// "25,5" gives "25:05". Dot, comma, semicolon and colon separate hours from minutes.
        /// Throws ArgumentException when the text is no time.
        /// </summary>
        public static string ReturnGoodTimeFormat(string time)
        {
            var text = (time ?? "").Trim();
            string hours, minutes;
            int separator = text.IndexOfAny(new[] { ':', '.', ',', ';' });
            if (separator >= 0)
            {
                hours = text.Substring(0, separator);
                minutes = text.Substring(separator + 1);
            }
            else if (text.Length <= 2)
            {
                hours = text;
                minutes = "0";
            }
            else
            {
                hours = text.Substring(0, text.Length - 2);
                minutes = text.Substring(text.Length - 2);
            }

            if (hours.Length == 0 || hours.Length > 2 || minutes.Length == 0 || minutes.Length > 2
                || !hours.All(char.IsDigit) || !minutes.All(char.IsDigit))
                throw new ArgumentException($"'{time}' is not a time.", nameof(time));

            int h = int.Parse(hours, CultureInfo.InvariantCulture);
            int m = int.Parse(minutes, CultureInfo.InvariantCulture);
            if (m > 59)
                throw new ArgumentException($"'{time}' is not a time.", nameof(time));

            return $"{h:D2}:{m:D2}";
        }

        /// <summary>
        /// True for "HH:mm" text inside the broadcast window of TV or radio.
        /// </summary>
        public static bool IsValidTimeFormat(string time, bool tv)
        {
            if (time == null || time.Length != 5 || time[2] != ':'
                || !char.IsDigit(time[0]) || !char.IsDigit(time[1]) || !char.IsDigit(time[3]) || !char.IsDigit(time[4])
                || time[3] > '5')
                return false;

            return string.CompareOrdinal(time, BroadcastStartTime(tv)) >= 0
                && string.CompareOrdinal(time, BroadcastEndTime(tv)) <= 0;
        }
    }
}
