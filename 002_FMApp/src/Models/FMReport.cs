/*
 * Report content for a report page: a number, a title, an optional color, a footer and a list of
 * group items.
 */
using System.Collections.Generic;

namespace FMApp.Models
{
    public class FMReport
    {
        public string Number;
        public string Title;
        public uint? Color;
        public string FooterText;
        public List<IFMReportGroupItem> Groups;
    }
}
