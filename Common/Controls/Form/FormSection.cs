using System.Collections.Generic;

namespace Common.Controls.Form
{
    /// <summary>A titled group of rows in a FormView; UID lets a page find and replace it.</summary>
    public class FormSection
    {
        public string Title { get; set; } = "";

        public string UID { get; set; }

        public List<FormEntry> Children { get; set; } = new List<FormEntry>();
    }
}
