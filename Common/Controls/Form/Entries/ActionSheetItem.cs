using System;

namespace Common.Controls.Form.Entries
{
    /// <summary>An extra choice on an action sheet: its text and what choosing it does.</summary>
    public class ActionSheetItem
    {
        public string Text { get; set; }
        public Action Action { get; set; }
    }
}
