/*
 * Converts a whole-minute count to and from the hours:minutes text of a number entry.
 */
using System;

namespace Common.Controls.Form.Entries
{
    /// <summary>
    /// A duration in whole minutes, typed as hours:minutes ("1:30") or as minutes ("90"). A
    /// negative value means none was entered.
    /// </summary>
    public class TimeDurationFormEntry : NumberFormEntry<int>
    {
        public TimeDurationFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        /// <summary>
        /// 90 shows as "1:30", 5 as "0:05", and a negative count as empty text.
        /// </summary>
        protected override string Format(int minutes) => minutes < 0 ? "" : $"{minutes / 60}:{minutes % 60:00}";

        protected override bool TryParse(string text, out int minutes)
        {
            minutes = 0;
            var parts = text.Split(':');
            if (parts.Length == 1)
                return int.TryParse(parts[0], out minutes) && minutes >= 0;
            // Hours and minutes must be non-negative with minutes below 60: "1:30" gives 90, while
            // "1:75", "1:2:3" and "-1:00" fail.
            if (parts.Length != 2 || !int.TryParse(parts[0], out var hours) || !int.TryParse(parts[1], out var rest) || hours < 0 || rest < 0 || rest >= 60)
                return false;
            minutes = hours * 60 + rest;
            return true;
        }

        /// <summary>
        /// Zero counts as empty as well as negative values.
        /// </summary>
        public override bool IsEmpty => Value <= 0;
    }
}
