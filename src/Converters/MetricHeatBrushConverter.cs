/*
 * Turns a numeric cell value into a frozen background brush whose tint strength shows where the
 * value sits on a scale picked by the converter parameter. Convert reads the value as a decimal,
 * maps it to 0–1 with Normalize or NormalizeCurve using per-mode limits, and turns that into a
 * strength with a per-mode floor and ceiling. CreateBlendedBrush then mixes the mode's base color
 * with white by that strength. Unreadable values, unknown modes and coefficients of exactly 1 get
 * a transparent brush.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace CampaignEditor.Converters;

public class MetricHeatBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush DefaultBrush = CreateFrozenBrush(255, 255, 255, 255);
    private static readonly Color PositiveColor = Color.FromRgb(46, 125, 50);
    private static readonly Color AffinityColor = Color.FromRgb(21, 101, 192);
    private static readonly Color PriceColor = Color.FromRgb(198, 40, 40);
    private static readonly Color ProgCoefColor = Color.FromRgb(46, 125, 50);
    private static readonly Color CoefficientColor = Color.FromRgb(79, 125, 90);

    /// <summary>
    /// The parameter picks the scale and color; for example "pRTG" with value 2.5 gives normalized
    /// 0.5 and strength 0.10 + 0.5 × 0.32 = 0.26.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (!TryGetDecimal(value, culture, out var decimalValue))
        {
            return Brushes.Transparent;
        }

        var mode = parameter as string ?? string.Empty;
        decimal normalized;
        Color color;

        switch (mode)
        {
            case "pRTG":
                normalized = Normalize(decimalValue, 0m, 5m);
                color = PositiveColor;
                break;
            case "Affinity":
                // Gamma 0.9 bends the curve only slightly; value 115 gives (45 / 90)^0.9 ≈ 0.54,
                // and 190 falls past 160 into the overflow band as 0.925.
                normalized = NormalizeCurve(decimalValue, 70m, 160m, 220m, 0.9);
                color = AffinityColor;
                break;
            case "CPSP":
                // Inverted so that low values tint strongest: 0 gives full strength and 999 or
                // more gives the lightest tint.
                normalized = 1m - NormalizeCurve(decimalValue, 0m, 6m, 999m, 1.7);
                color = PriceColor;
                break;
            case "ProgCoef":
                // A coefficient of exactly 1 is neutral and gets no tint; for the other values
                // only the distance from 1 counts, so 0.95 and 1.05 both normalize to 1.
                if (decimalValue == 1m)
                {
                    return Brushes.Transparent;
                }

                normalized = NormalizeCurve(Math.Abs(decimalValue - 1m), 0m, 0.05m, 0.1m, 0.45);
                color = ProgCoefColor;
                break;
            case "CoefA":
                if (decimalValue == 1m)
                {
                    return Brushes.Transparent;
                }

                normalized = NormalizeCurve(Math.Abs(decimalValue - 1m), 0m, 0.05m, 0.1m, 0.45);
                color = CoefficientColor;
                break;
            case "CoefB":
                if (decimalValue == 1m)
                {
                    return Brushes.Transparent;
                }

                normalized = NormalizeCurve(Math.Abs(decimalValue - 1m), 0m, 0.05m, 0.1m, 0.45);
                color = CoefficientColor;
                break;
            default:
                return Brushes.Transparent;
        }

        // The default arm uses these for CoefA, CoefB and pRTG; the other modes have their own
        // narrower ranges.
        const decimal typicalLightStrength = 0.10m;
        const decimal typicalMaxStrength = 0.42m;
        var strength = mode switch
        {
            "Affinity" => CalculateStrength(normalized, 0.08m, 0.35m),
            "CPSP" => CalculateStrength(normalized, 0.06m, 0.32m),
            "ProgCoef" => CalculateStrength(normalized, 0.10m, 0.34m),
            _ => CalculateStrength(normalized, typicalLightStrength, typicalMaxStrength),
        };

        return CreateBlendedBrush(color, strength);
    }

    private static decimal Normalize(decimal value, decimal min, decimal max)
    {
        if (max <= min)
        {
            return 0m;
        }

        // Values outside min..max are clamped, so with 0..5 a value of 7 becomes 1 and -2 becomes
        // 0.
        var normalized = (value - min) / (max - min);
        return normalized < 0m ? 0m : normalized > 1m ? 1m : normalized;
    }

    /// <summary>
    /// Values up to typicalMax follow a gamma curve over 0–1; values between typicalMax and hardMax
    /// are placed linearly in a 0.85–1 band.
    /// </summary>
    private static decimal NormalizeCurve(decimal value, decimal min, decimal typicalMax, decimal hardMax, double gamma = 0.5)
    {
        if (value <= min)
        {
            return 0m;
        }

        if (value >= hardMax)
        {
            return 1m;
        }

        var normalized = Math.Pow((double)((Math.Min(value, typicalMax) - min) / (typicalMax - min)), gamma);
        if (value > typicalMax)
        {
            var overflowRange = hardMax - typicalMax;
            var overflowPosition = (value - typicalMax) / overflowRange;
            // This replaces the gamma result, so a value just above typicalMax starts at 0.85, not
            // at 1.
            normalized = 0.85 + ((double)overflowPosition * 0.15);
        }

        return Math.Clamp((decimal)normalized, 0m, 1m);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Accepts decimal, double, float, int, long and strings parsed with the given culture; null
    /// and NaN or infinite doubles give false.
    /// </summary>
    private static bool TryGetDecimal(object? value, CultureInfo culture, out decimal result)
    {
        switch (value)
        {
            case null:
                result = default;
                return false;
            case decimal decimalValue:
                result = decimalValue;
                return true;
            case double nonFinite when !double.IsFinite(nonFinite):
                result = default;
                return false;
            case double doubleValue:
                result = (decimal)doubleValue;
                return true;
            case float floatValue:
                result = (decimal)floatValue;
                return true;
            case int intValue:
                result = intValue;
                return true;
            case long longValue:
                result = longValue;
                return true;
            case string stringValue:
                return decimal.TryParse(stringValue, NumberStyles.Any, culture, out result);
            default:
                // Other types are formatted to text with the culture and then parsed like a
                // string.
                return decimal.TryParse(System.Convert.ToString(value, culture), NumberStyles.Any, culture, out result);
        }
    }

    private static decimal CalculateStrength(decimal normalizedValue, decimal minStrength, decimal maxStrength)
    {
        // Strength runs linearly from minStrength at normalized 0 to maxStrength at normalized 1.
        return Math.Clamp(minStrength + (normalizedValue * (maxStrength - minStrength)), 0m, 1m);
    }

    private static SolidColorBrush CreateBlendedBrush(Color baseColor, decimal strength)
    {
        var red = BlendChannel(baseColor.R, strength);
        var green = BlendChannel(baseColor.G, strength);
        var blue = BlendChannel(baseColor.B, strength);
        return CreateFrozenBrush(255, red, green, blue);
    }

    /// <summary>
    /// Mixes one channel toward white: strength 0 gives 255 and strength 1 gives the base channel.
    /// </summary>
    private static byte BlendChannel(byte baseChannel, decimal strength)
    {
        var white = 255m;
        var blended = white - ((white - baseChannel) * strength);
        // The cast truncates, so channel 46 at strength 0.26 gives 255 − 54.34 = 200.66, stored as
        // 200.
        return (byte)Math.Clamp(blended, 0m, 255m);
    }

    private static SolidColorBrush CreateFrozenBrush(byte alpha, byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // Freezing makes the brush read-only, so WPF can share it across bindings and threads.
        brush.Freeze();
        return brush;
    }
}
