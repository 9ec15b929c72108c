/*
 * A form row whose switch is bound both ways to Value, so the switch and a tap on the row both
 * change the entry's bool.
 */
using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>A row with a switch; a tap on the row flips it too.</summary>
    public class BoolFormEntry : FormEntry<bool>
    {
        public BoolFormEntry() : base()
        {
        }

        public BoolFormEntry(object source, string propertyName, string allowEditProperty = null, string isRequiredProperty = null)
            : base(source, propertyName, allowEditProperty, isRequiredProperty)
        {
        }

        protected override View CreateView()
        {
            var toggle = new Switch { BindingContext = this, HorizontalOptions = LayoutOptions.End };
            toggle.SetBinding(Switch.IsToggledProperty, nameof(Value), BindingMode.TwoWay);
            // The switch follows the flipped Value through its two-way binding.
            Cell.Tapped += (sender, e) => Value = !Value;
            return Row(toggle);
        }

        /// <summary>
        /// false is a value too, so this entry never counts as empty.
        /// </summary>
        public override bool IsEmpty => false;
    }
}
