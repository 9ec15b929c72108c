/*
 * Formats and parses a nullable double in the entry's culture, accepting a comma or a dot as the
 * decimal mark and rejecting values above MaxValue.
 */
using System.Globalization;

namespace Common.Controls.Form
{
    /// <summary>A decimal number; a value above MaxValue is not taken.</summary>
    public class FloatFormEntry : NumberFormEntry<double?>
    {
        public double? MaxValue { get; set; }

        public FloatFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override string Format(double? value) => value?.ToString(Culture) ?? "";

        protected override bool TryParse(string text, out double? value)
        {
            // Either decimal separator is accepted.
            var normalized = text.Replace(",", Culture.NumberFormat.NumberDecimalSeparator).Replace(".", Culture.NumberFormat.NumberDecimalSeparator);
            // NumberStyles.Float takes a sign, an exponent and the decimal mark but no group
            // separators; a value equal to MaxValue passes.
            var ok = double.TryParse(normalized, NumberStyles.Float, Culture, out var parsed) && (MaxValue == null || parsed <= MaxValue);
            value = parsed;
            return ok;
        }
    }
}
