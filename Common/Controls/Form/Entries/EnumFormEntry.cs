/*
 * Lets the user pick one of an enum type's values, keeping the property's raw value in step with
 * the picker through SelectedIndex. Values are matched by number, so the property may be typed as
 * the enum, its nullable form or an int.
 */
using System;
using System.Linq;
using Xamarin.Forms;

namespace Common.Controls.Form.Entries
{
    /// <summary>A picker of the values of an enum type; the property holds the enum value or its number.</summary>
    public class EnumFormEntry : FormEntry
    {
        readonly Type enumType;
        readonly Array values;

        public EnumFormEntry(object source, string propertyName, Type enumType, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
            this.enumType = enumType;
            values = Enum.GetValues(enumType);
        }

        /// <summary>The position of the property's value among the enum's values (-1: none).</summary>
        public int SelectedIndex
        {
            get
            {
                var raw = RawValue;
                if (raw == null)
                    return -1;
                // Comparing as Int64 matches an enum value or a plain int alike: for values A = 0
                // and B = 5, a raw 5 gives index 1, and a number with no matching value gives -1.
                var number = Convert.ToInt64(raw);
                for (int i = 0; i < values.Length; i++)
                    if (Convert.ToInt64(values.GetValue(i)) == number)
                        return i;
                return -1;
            }
            set
            {
                // A picker cleared to -1, or any out-of-range index, leaves the value as it was.
                if (value < 0 || value >= values.Length)
                    return;
                var chosen = values.GetValue(value);
                // An enum or nullable enum property receives the enum value; any other or unknown
                // type receives its Int32 number.
                RawValue = ValueType != null && (Nullable.GetUnderlyingType(ValueType) ?? ValueType) == enumType ? chosen : Convert.ToInt32(chosen);
            }
        }

        protected override void OnValueChanged()
        {
            base.OnValueChanged();
            OnPropertyChanged(nameof(SelectedIndex));
        }

        protected override View CreateView()
        {
            var picker = new Picker { BindingContext = this, Title = Label, HorizontalOptions = LayoutOptions.End };
            foreach (var value in values.Cast<object>())
                picker.Items.Add(T(Enum.GetName(enumType, value)));
            picker.SetBinding(Picker.SelectedIndexProperty, nameof(SelectedIndex), BindingMode.TwoWay);
            return Row(picker);
        }
    }
}
