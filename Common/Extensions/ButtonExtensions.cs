using Xamarin.Forms;

namespace Common.Extensions
{
    public static class ButtonExtensions
    {
        /// <summary>False keeps the button's own text colour where the platform would apply its theme colour.</summary>
        public static readonly BindableProperty OverrideTextColorProperty =
            BindableProperty.CreateAttached("OverrideTextColor", typeof(bool), typeof(ButtonExtensions), true);

        public static bool GetOverrideTextColor(BindableObject button) => (bool)button.GetValue(OverrideTextColorProperty);

        public static void SetOverrideTextColor(BindableObject button, bool value) => button.SetValue(OverrideTextColorProperty, value);
    }
}
