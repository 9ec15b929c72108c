/*
 * Builds a time-of-day row: a TimePicker two-way bound to Value, set at the end of the row that
 * Row builds.
 */
using System;
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>A time-of-day picker row.</summary>
    public class TimeFormEntry : FormEntry<TimeSpan>
    {
        /// <summary>
        /// Binds the row to the source property through the base constructor.
        /// </summary>
        public TimeFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override View CreateView()
        {
            var picker = new TimePicker { BindingContext = this, HorizontalOptions = LayoutOptions.End };
            picker.SetBinding(TimePicker.TimeProperty, nameof(Value), BindingMode.TwoWay);
            return Row(picker);
        }

        /// <summary>
        /// A TimeSpan always holds a time, and zero (midnight) is a valid choice, so this row never
        /// reports itself as empty.
        /// </summary>
        public override bool IsEmpty => false;
    }
}
