using System.Globalization;
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>
    /// A row edited as text and stored as a number: the text is parsed as it is typed; text that
    /// does not parse (or breaks a limit) leaves the value as it was, empty text clears it.
    /// </summary>
    public abstract class NumberFormEntry<TValue> : FormEntry<TValue>
    {
        string text;
        bool settingFromText;

        /// <summary>Puts the cursor on the field when the row is first shown.</summary>
        public bool FocusOnCreate { get; set; }

        /// <summary>Selects the whole text when the field gets the focus.</summary>
        public bool SelectAllOnFocus { get; set; }

        protected NumberFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        public string Text
        {
            get => text ?? Format(Value);
            set
            {
                text = value;
                settingFromText = true;
                try
                {
                    if (string.IsNullOrWhiteSpace(value))
                        Value = default(TValue);
                    else if (TryParse(value.Trim(), out var parsed))
                        Value = parsed;
                }
                finally
                {
                    settingFromText = false;
                }
                OnPropertyChanged();
            }
        }

        protected override void OnValueChanged()
        {
            if (!settingFromText)
                text = null;
            base.OnValueChanged();
        }

        protected abstract string Format(TValue value);

        protected abstract bool TryParse(string text, out TValue value);

        protected static CultureInfo Culture => CultureInfo.CurrentCulture;

        protected override View CreateView()
        {
            var entry = new Entry { BindingContext = this, Keyboard = Keyboard.Numeric, Placeholder = DisplayLabel, HorizontalTextAlignment = TextAlignment.End };
            entry.SetBinding(Entry.TextProperty, nameof(Text), BindingMode.TwoWay);
            if (SelectAllOnFocus)
                entry.Focused += (sender, e) =>
                {
                    entry.CursorPosition = 0;
                    entry.SelectionLength = entry.Text?.Length ?? 0;
                };
            if (FocusOnCreate)
                Cell.Appearing += (sender, e) => entry.Focus();
            return Row(entry);
        }
    }
}
