/*
 * Builds a one-line text row whose Entry is two-way bound to Value and uses DisplayLabel as its
 * placeholder. An ordinary field is wrapped by Row; a title field is set large and bold in its own
 * padded stack, with no separate label.
 */
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>A one-line text field; a title field is shown larger, without its label.</summary>
    public class TextFormEntry : FormEntry<string>
    {
        /// <summary>
        /// Read only when CreateView runs.
        /// </summary>
        public bool IsTitle { get; set; }

        public TextFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override View CreateView()
        {
            var entry = new Entry { BindingContext = this, Placeholder = DisplayLabel };
            // TwoWay, so typing writes back into Value.
            entry.SetBinding(Entry.TextProperty, nameof(Value), BindingMode.TwoWay);
            if (!IsTitle)
                return Row(entry);
            entry.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Entry));
            entry.FontAttributes = FontAttributes.Bold;
            return new StackLayout { Padding = new Thickness(15, 8), Children = { entry } };
        }
    }
}
