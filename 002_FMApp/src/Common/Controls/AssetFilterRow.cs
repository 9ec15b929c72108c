/*
 * Builds a vertical stack of three labels (name, bold value, grey sub value) whose texts follow
 * three bindable string properties through their property-changed callbacks. Setting a property,
 * in code or by binding, writes straight into the matching label. The sub value label is shown
 * only while its text has non-blank content.
 */
using Xamarin.Forms;

namespace FMApp.Common.Controls
{
    /// <summary>
    /// One tappable filter line of the asset tab: the filter's name above its value and a grey sub value
    /// (a building and its address, a room and its floor).
    /// </summary>
    public class AssetFilterRow : MR.Gestures.StackLayout
    {
        /// <summary>
        /// Each callback casts the bindable object back to the row to reach its labels. The labels
        /// are field initializers, so they already exist when the first SetValue after construction
        /// fires a callback.
        /// </summary>
        public static readonly BindableProperty FilterNameProperty = BindableProperty.Create(nameof(FilterName), typeof(string), typeof(AssetFilterRow), null,
            propertyChanged: (b, o, n) => ((AssetFilterRow)b).nameLabel.Text = (string)n);
        public static readonly BindableProperty FilterValueProperty = BindableProperty.Create(nameof(FilterValue), typeof(string), typeof(AssetFilterRow), null,
            propertyChanged: (b, o, n) => ((AssetFilterRow)b).valueLabel.Text = (string)n);
        public static readonly BindableProperty FilterSubValueProperty = BindableProperty.Create(nameof(FilterSubValue), typeof(string), typeof(AssetFilterRow), null,
            propertyChanged: (b, o, n) =>
            {
                var row = (AssetFilterRow)b;
                row.subValueLabel.Text = (string)n;
                // Null, empty or whitespace-only text hides the label, so a row without a sub
                // value takes no height for it.
                row.subValueLabel.IsVisible = !string.IsNullOrWhiteSpace((string)n);
            });

        readonly Label nameLabel = new Label { FontSize = 12, TextColor = Color.Gray };
        readonly Label valueLabel = new Label { FontAttributes = FontAttributes.Bold };
        /// <summary>
        /// Starts hidden because the default value is null, and setting null again raises no change
        /// callback that could hide it.
        /// </summary>
        readonly Label subValueLabel = new Label { FontSize = 12, TextColor = Color.Gray, IsVisible = false };

        public string FilterName
        {
            get { return (string)GetValue(FilterNameProperty); }
            set { SetValue(FilterNameProperty, value); }
        }

        public string FilterValue
        {
            get { return (string)GetValue(FilterValueProperty); }
            set { SetValue(FilterValueProperty, value); }
        }

        public string FilterSubValue
        {
            get { return (string)GetValue(FilterSubValueProperty); }
            set { SetValue(FilterSubValueProperty, value); }
        }

        public AssetFilterRow()
        {
            // Zero spacing keeps the three labels together, and the padding puts 8 units above and
            // below the stack.
            Spacing = 0;
            Padding = new Thickness(0, 8);
            Children.Add(nameLabel);
            Children.Add(valueLabel);
            Children.Add(subValueLabel);
        }
    }
}
