/*
 * Wraps ImageButton for a callout's button row, raising the Click action on each press and
 * offering Image and AutomationID as other names for Source and AutomationId.
 */
using System;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>An icon button in a drawing callout's button row.</summary>
    public class DrawingCalloutButton : ImageButton
    {
        public DrawingCalloutButton()
        {
            Clicked += (sender, e) => Click?.Invoke();
        }

        public ImageSource Image
        {
            get => Source;
            set => Source = value;
        }

        public string AutomationID
        {
            get => AutomationId;
            set => AutomationId = value;
        }

        public Action Click { get; set; }
    }
}
