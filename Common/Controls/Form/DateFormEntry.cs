/*
 * Edits a nullable date through a DatePicker bound to Date, which presents null as today clamped
 * into the limits and writes back the picked day with the earlier time of day kept.
 */
using System;
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>A date picker row, limited to MinimumDate..MaximumDate when given.</summary>
    public class DateFormEntry : FormEntry<DateTime?>
    {
        public DateTime? MinimumDate { get; set; }
        public DateTime? MaximumDate { get; set; }

        public DateFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        /// <summary>The date shown in the picker: the value, or today (kept within the limits) when unset.</summary>
        public DateTime Date
        {
            get
            {
                var date = Value ?? DateTime.Today;
                // Limits compare by day, so a MinimumDate that carries a time still allows its
                // whole day.
                if (MinimumDate.HasValue && date < MinimumDate.Value.Date)
                    date = MinimumDate.Value.Date;
                if (MaximumDate.HasValue && date > MaximumDate.Value.Date)
                    date = MaximumDate.Value.Date;
                return date;
            }
            // The picked day plus the old time: a value at 14:30 keeps 14:30 on the new day; with
            // no value the time is midnight.
            set => Value = value.Date + (Value?.TimeOfDay ?? TimeSpan.Zero);
        }

        protected override void OnValueChanged()
        {
            base.OnValueChanged();
            // Raising Date changed makes the picker follow values set from outside.
            OnPropertyChanged(nameof(Date));
        }

        protected override View CreateView()
        {
            var picker = new DatePicker { BindingContext = this, HorizontalOptions = LayoutOptions.End };
            // The limits are copied when the view is made; later changes to MinimumDate or
            // MaximumDate do not reach an existing picker.
            if (MinimumDate.HasValue)
                picker.MinimumDate = MinimumDate.Value.Date;
            if (MaximumDate.HasValue)
                picker.MaximumDate = MaximumDate.Value.Date;
            picker.SetBinding(DatePicker.DateProperty, nameof(Date), BindingMode.TwoWay);
            return Row(picker);
        }
    }
}
