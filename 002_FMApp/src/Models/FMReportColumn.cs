/*
 * A report group laid out as two columns of lines, with its own initially empty action list and
 * Columns formatting by default.
 */
using System.Collections.Generic;
using System.Linq;
using Common.Models;

namespace FMApp.Models
{
    public class FMReportColumn : IFMReportGroupItem
    {
        public string Title;
        public List<FMReportLine> ColumnA;
        public List<FMReportLine> ColumnB;
        public List<FMReportLine> ActionList = new List<FMReportLine>();

        /// <summary>
        /// Reading this needs both columns set; it is true when any line in either column is longer
        /// than 35 characters.
        /// </summary>
        public bool ContainsLongTexts => ColumnA.Any(x => x.IsLongText) || ColumnB.Any(x => x.IsLongText);

        public RowFormatting Formatting = RowFormatting.Columns;
    }
}
