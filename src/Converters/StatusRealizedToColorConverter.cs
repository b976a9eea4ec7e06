/*
 * Maps an integer status code from -1 to 6 to a fixed WPF brush for display. Any other number, or
 * a value that is not an int, gets a transparent brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CampaignEditor.Converters;

public class StatusRealizedToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int intValue)
        {
            // Codes 0 to 6 each get a distinct brush; -1 falls through to the same transparent
            // brush as unknown codes.
            switch (intValue)
            {
                case -1: return Brushes.Transparent;
                case 0: return Brushes.LightGray;
                case 1: return Brushes.LightGreen;
                case 2: return Brushes.Orange;
                case 3: return Brushes.Yellow;
                case 4: return Brushes.LightGoldenrodYellow;
                case 5: return Brushes.OrangeRed;
                case 6: return Brushes.PaleVioletRed;
            }
        }

        return Brushes.Transparent;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
