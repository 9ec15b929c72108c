// Stand-in for Android.Support.Design.Widget.TabLayout (support library): the tab strip that the layout
// tab_layout holds; the text screen draws it as one line.
using System.Collections.Generic;
using System.Text;

namespace Android.Support.Design.Widget
{
    public sealed class TabLayout
    {
        readonly StringBuilder line = new StringBuilder("tabs:");

        /// <summary>Adds the next tab: its number, text, badge (if any) and a star when selected.</summary>
        public void AddTab(string text, string badge, bool selected)
        {
            line.Append(line.Length > 5 ? " |" : "").Append(' ').Append(++TabCount).Append(' ').Append(text);
            if (badge != null)
                line.Append(" (").Append(badge).Append(')');
            if (selected)
                line.Append(" *");
        }

        public int TabCount { get; private set; }

        public override string ToString() => line.ToString();
    }
}
