using Common.Utilities;
using Xamarin.Forms;

namespace FMApp.Common.Controls
{
    /// <summary>
    /// The header above or inside a card: the translated Header in small bold grey capitals.
    /// </summary>
    public class CardLabel : Label
    {
        public static readonly BindableProperty HeaderProperty = BindableProperty.Create(nameof(Header), typeof(string), typeof(CardLabel), null,
            propertyChanged: (bindable, oldValue, newValue) => ((CardLabel)bindable).Text = L.T((string)newValue)?.ToUpperInvariant());

        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public CardLabel()
        {
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label));
            FontAttributes = FontAttributes.Bold;
            TextColor = Color.Gray;
        }
    }
}
