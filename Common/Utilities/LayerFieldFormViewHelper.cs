using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common.Controls.Form;
using FM.Service;
using Xamarin.Forms;

namespace Common.Utilities
{
    /// <summary>
    /// Builds the form rows that edit an object's layer fields. Each row writes its value into
    /// the object's layer data (a value for a field the object had none for is added): numbers
    /// in invariant culture, dates as yyyy-MM-dd.
    /// </summary>
    public class LayerFieldFormViewHelper
    {
        public const string SectionUID = "LayerFields";

        readonly List<LayerDataMobile> layerData;

        /// <param name="navigation">The page's navigation; the rows open their pickers in their own cells.</param>
        public LayerFieldFormViewHelper(List<LayerDataMobile> layerData, INavigation navigation)
        {
            this.layerData = layerData ?? new List<LayerDataMobile>();
        }

        public FormSection GetFormSection(List<LayerFieldMobile> fields)
        {
            var section = new FormSection { Title = L.T("Layer fields"), UID = SectionUID };
            foreach (var field in fields ?? new List<LayerFieldMobile>())
            {
                var value = new Value(Data(field.MasterID));
                FormEntry entry;
                switch (field.LayerFieldType)
                {
                    case LayerFieldTypeEnum.Number:
                        entry = new FloatFormEntry(value, nameof(Value.Number));
                        break;
                    case LayerFieldTypeEnum.Date:
                        entry = new DateFormEntry(value, nameof(Value.Date));
                        break;
                    default:
                        entry = new TextFormEntry(value, nameof(Value.Text));
                        break;
                }
                entry.Label = field.Name;
                entry.IsRequired = field.IsObligatory;
                entry.UID = SectionUID + field.MasterID;
                section.Children.Add(entry);
            }
            return section;
        }

        LayerDataMobile Data(int fieldMasterID)
        {
            var data = layerData.FirstOrDefault(d => d.LayerFieldMasterID == fieldMasterID);
            if (data == null)
                layerData.Add(data = new LayerDataMobile { LayerFieldMasterID = fieldMasterID });
            return data;
        }

        /// <summary>One layer field's value as the rows edit it.</summary>
        class Value
        {
            readonly LayerDataMobile data;

            public Value(LayerDataMobile data)
            {
                this.data = data;
            }

            public string Text
            {
                get => data.TextValue;
                set => data.TextValue = value;
            }

            public double? Number
            {
                get => double.TryParse(data.TextValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : (double?)null;
                set => data.TextValue = value?.ToString(CultureInfo.InvariantCulture);
            }

            public DateTime? Date
            {
                get => DateTime.TryParse(data.TextValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
                set => data.TextValue = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }
    }
}
