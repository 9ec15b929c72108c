/*
 * A report group for one entry: two header texts, its lines and its attachments, with Entry
 * formatting by default.
 */
using System.Collections.Generic;
using Common.Models;

namespace FMApp.Models
{
    public class FMReportEntry : IFMReportGroupItem
    {
        public string Header2;
        public string Header1;
        public List<FMReportLine> Lines;
        public List<FMReportAttachment> Attachments;
        public RowFormatting Formatting = RowFormatting.Entry;
    }
}
