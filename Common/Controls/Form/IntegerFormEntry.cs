/*
 * Formats a nullable int in the entry's culture and parses text into it, an empty value showing as
 * empty text.
 */
namespace Common.Controls.Form
{
    public class IntegerFormEntry : NumberFormEntry<int?>
    {
        public IntegerFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override string Format(int? value) => value?.ToString(Culture) ?? "";

        protected override bool TryParse(string text, out int? value)
        {
            // On failure parsed is 0 and is still stored, but false is returned;
            // NumberStyles.Integer allows surrounding spaces and a leading sign.
            var ok = int.TryParse(text, System.Globalization.NumberStyles.Integer, Culture, out var parsed);
            value = parsed;
            return ok;
        }
    }
}
