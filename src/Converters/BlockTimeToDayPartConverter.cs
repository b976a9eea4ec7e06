/*
 * Maps a block's time string to the name of the day part whose time range contains it, for one-way
 * WPF binding. The day parts arrive as the converter parameter, a dictionary of day parts to their
 * time ranges. Times are compared as plain strings, so they only order correctly when all share
 * one fixed-width format.
 */
using Database.DTOs.DayPartDTO;
using Database.DTOs.DPTimeDTO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace CampaignEditor.Converters
{
    public class BlockTimeToDayPartConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string blockTime)
            {
                if (parameter is IDictionary<DayPartDTO, List<DPTimeDTO>> dayParts)
                {

                    foreach (var dayPart in dayParts.Keys)
                    {
                        foreach (var time in dayParts[dayPart])
                        {
                            // Both ends are inclusive: with stime "08:00" and etime "12:00", a
                            // block at "12:00" matches. The first match in dictionary enumeration
                            // order wins, so overlapping ranges resolve by that order.
                            if (String.Compare(time.stime, blockTime) <= 0 && String.Compare(time.etime, blockTime) >= 0)
                            {
                                return dayPart.name!;
                            }
                        }
                    }
                }
            }
            // A non-string value, a missing or wrongly typed parameter, or a time outside every
            // range all yield an empty string.
            return string.Empty;

        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
