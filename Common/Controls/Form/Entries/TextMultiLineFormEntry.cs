/*
 * Edits a string in an Editor bound both ways to Value, sized from MinimumLines and growing as the
 * text grows.
 */
using Xamarin.Forms;

namespace Common.Controls.Form.Entries
{
    /// <summary>A text area of at least MinimumLines lines, the label above it.</summary>
    public class TextMultiLineFormEntry : FormEntry<string>
    {
        public int MinimumLines { get; set; } = 1;

        public TextMultiLineFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override View CreateView()
        {
            var editor = new Editor
            {
                BindingContext = this,
                AutoSize = EditorAutoSizeOption.TextChanges,
                MinimumHeightRequest = 20 * MinimumLines,
                HeightRequest = 20 * MinimumLines + 10
            };
            editor.SetBinding(Editor.TextProperty, nameof(Value), BindingMode.TwoWay);
            return Row(editor, true);
        }
    }
}
