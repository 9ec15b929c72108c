/*
 * Shows a string Value as gray, right-aligned, read-only text in a form row.
 */
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>A read-only row: the label and the value as text.</summary>
    public class LabelFormEntry : FormEntry<string>
    {
        public LabelFormEntry() : base()
        {
        }

        public LabelFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override View CreateView()
        {
            var value = new Label { BindingContext = this, HorizontalTextAlignment = TextAlignment.End, TextColor = Color.Gray };
            // The Label text binding is one-way, so the row follows Value but never writes it.
            value.SetBinding(Xamarin.Forms.Label.TextProperty, nameof(Value));
            return Row(value);
        }
    }
}
