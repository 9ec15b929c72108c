/*
 * One key/value line of a report, which may be a link, either set field by field or built from a
 * service ViewReportLine.
 */
using System.Collections.Generic;
using Common.Utilities;
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Models
{
    public class FMReportLine
    {
        public Color TextColor = CalbedexUtil.CardValueColor;
        public bool IsLink;
        public bool IsCreate;
        public string Key;
        public string Value;
        public List<int> MasterIDs;
        public string LinkValue;
        public ReportLineTypeEnum LineType;

        /// <summary>
        /// Text over 35 characters in either field counts as long (for example, a 36-character
        /// value); a null field counts as short.
        /// </summary>
        public bool IsLongText => Key?.Length > 35 || Value?.Length > 35;

        public FMReportLine()
        {
            
        }

        public FMReportLine(ViewReportLine input)
        {
            Key = input.Key;
            // A blank or whitespace value shows the L.T("Not defined") text in the undefined-value
            // color instead.
            if (!string.IsNullOrWhiteSpace(input.Value))
            {
                Value = input.Value;
            }
            else
            {
                Value = L.T("Not defined");
                TextColor = CalbedexUtil.CardUndefinedValueColor;
            }
            IsLink = input.IsLink;
            LineType = input.LineType;
            MasterIDs = input.MasterIds;
            LinkValue = input.LinkValue;
        }
    }
}
