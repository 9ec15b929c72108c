using Xamarin.Forms;

namespace Common.Controls.Form
{
    /// <summary>A row with a switch; a tap on the row flips it too.</summary>
    public class BoolFormEntry : FormEntry<bool>
    {
        public BoolFormEntry()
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
            return Row(toggle);
        }

        protected override void OnTapped()
        {
            Value = !Value;
        }

        public override bool IsEmpty => false;
    }
}
