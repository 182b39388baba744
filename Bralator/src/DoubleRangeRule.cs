using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Bralator
{
    /// <summary>
    /// Tests whether the user input lies within a certain range.
    /// </summary>
    public class DoubleRangeRule : ValidationRule
    {
        /// <summary>
        /// Minimum double value.
        /// </summary>
        public Double Min { get; set; }

        /// <summary>
        /// Maximum double value.
        /// </summary>
        public Double Max { get; set; }

        /// <summary>
        /// Override the standard validation rule and determine
        /// whether the input is between the desired bounds.
        /// </summary>
        /// <param name="value">User input.</param>
        /// <param name="cultureInfo">Not used.</param>
        /// <returns>The result of the validation.</returns>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // Empty or null input stays 0, so it passes only when 0 lies between Min and Max.
            double parameter = 0.0;
            try
            {
                // A non-string value fails the cast and is reported by the catch below. Parsing
                // uses the current culture, not cultureInfo.
                if (!string.IsNullOrEmpty((string)value))
                {
                    parameter = double.Parse((string)value);
                }

            }
            catch (Exception e)
            {
                return new ValidationResult(false, "Illegal characters or " + e.Message);
            }

            // Both bounds are inclusive.
            if ((parameter < Min) || (parameter > Max))
            {
                return new ValidationResult(false,
                  "Please enter value in the range: " + Min + " - " + Max + ".");
            }
            return new ValidationResult(true, null);
        }
    }
}
