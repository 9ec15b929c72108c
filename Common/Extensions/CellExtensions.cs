/*
 * Defines an attached Accessory property for cells, with its getter and setter, and maps each
 * accessory type to the text mark that rows such as NavigateFormEntry draw.
 */
using Xamarin.Forms;

namespace Common.Extensions
{
    public static class CellExtensions
    {
        /// <summary>
        /// Defaults to None, so a cell that never sets it gets no mark.
        /// </summary>
        public static readonly BindableProperty AccessoryProperty =
            BindableProperty.CreateAttached("Accessory", typeof(AccessoryType), typeof(CellExtensions), AccessoryType.None);

        public static AccessoryType GetAccessory(BindableObject cell) => (AccessoryType)cell.GetValue(AccessoryProperty);

        public static void SetAccessory(BindableObject cell, AccessoryType value) => cell.SetValue(AccessoryProperty, value);

        /// <summary>The mark as text: a tick, an arrow, or nothing.</summary>
        public static string AccessoryText(AccessoryType accessory)
        {
            switch (accessory)
            {
                case AccessoryType.Checkmark:
                    return "\u2713";
                case AccessoryType.Disclosure:
                case AccessoryType.DisclosureIndicator:
                case AccessoryType.BasicDrillIn:
                    return ">";
                // None and any type not listed give an empty string, which callers test by its
                // length.
                default:
                    return "";
            }
        }
    }
}
