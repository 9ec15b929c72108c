using System.Collections.Generic;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>One row of a drawing callout: a registration near the tapped point.</summary>
    public class DrawingCalloutItem
    {
        public int ID { get; set; }
        public int TypeID { get; set; }
        public string Text { get; set; }
        public string Detail { get; set; }
        public string Image { get; set; }

        /// <summary>The buttons shown on the row.</summary>
        public List<MenuItem> Actions { get; set; } = new List<MenuItem>();
    }
}
