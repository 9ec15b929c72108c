using Xamarin.Forms;

namespace FMApp.Common.Controls
{
    /// <summary>
    /// A white card with rounded corners that report and building pages put their sections in.
    /// </summary>
    public class CardFrame : Frame
    {
        public CardFrame()
        {
            BackgroundColor = Color.White;
            CornerRadius = 4;
            HasShadow = false;
            Padding = 0;
            Margin = new Thickness(10, 5);
        }

        public CardFrame(View content) : this()
        {
            Content = content;
        }
    }
}
