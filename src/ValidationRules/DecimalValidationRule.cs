/*
 * Accepts only unsigned numbers with a dot separator and up to eight decimals, whatever culture is
 * passed.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace CampaignEditor.ValidationRules
{
    public class DecimalValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // A non-string value becomes null and is reported as empty.
            string str = value as string;
            if (string.IsNullOrEmpty(str))
            {
                return new ValidationResult(false, "Input cannot be empty.");
            }

            // At least one integer digit is required: 5 and 5.25 pass, .5 and 5. fail.
            string decimalPattern = @"^\d+(\.\d{1,8})?$";
            if (Regex.IsMatch(str, decimalPattern))
            {
                return ValidationResult.ValidResult;
            }
            else
            {
                return new ValidationResult(false, "Invalid decimal number. Up to 8 decimal places are allowed.");
            }
        }
    }
}
