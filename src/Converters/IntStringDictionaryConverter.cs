using System.Globalization;
using System.Windows.Data;

namespace CampaignEditor.Converters;

/// <summary>
/// Shows the name that MappingDictionary holds for an int; anything else shows as empty.
/// </summary>
public class IntStringDictionaryConverter : IValueConverter
{
    public Dictionary<int, string> MappingDictionary { get; set; } = new Dictionary<int, string>();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int key && MappingDictionary.TryGetValue(key, out var name))
            return name;

        return string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
