/*
 * Colors an actual value against a plan value: green when the actual is at least the plan, red
 * when it is below. It expects exactly two bound values, a decimal or int actual and a plan string
 * that may start with '/'.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CampaignEditor.Converters
{
    public class ValueComparisonConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] is decimal actualDecimal &&
                    values[1] is string rawPlanValue)
                {
                    // Leading slashes are stripped before parsing with the current culture; text
                    // that does not parse counts as a plan of 0.
                    var planDecimal = decimal.TryParse(rawPlanValue.TrimStart('/'), out var d) ? d : 0;

                    // A plan of zero gives neutral black and no comparison.
                    if (planDecimal == 0)
                        return Brushes.Black;

                    // For example, actual 130 against "/120" gives green, and 110 gives red.
                    return actualDecimal >= planDecimal ? Brushes.Green : Brushes.Red;
                }
            }

            if (values.Length == 2)
            {
                if (values[0] is int actualInt &&
                    values[1] is string rawPlanValue)
                {
                    var planInt = int.TryParse(rawPlanValue.TrimStart('/'), out var i) ? i : 0;

                    if (planInt == 0)
                        return Brushes.Black;

                    return actualInt >= planInt ? Brushes.Green : Brushes.Red;
                }
            }

            // Wrong value counts, or type pairs such as a double actual, fall back to black.
            return Brushes.Black;
        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
