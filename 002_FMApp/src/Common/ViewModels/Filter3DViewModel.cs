/*
 * Builds one form section of navigation rows: a white model row first, then one row per view
 * filter, each raising its own event when clicked. CurrentFilterID decides which row counts as
 * selected. CheckmarkSelectedMode decides whether any checkmark accessory is used at all.
 * GetSections reads these properties at call time, so changes made later show only after it is
 * called again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BIMProxy;
using Common.Controls.Form;
using Common.Extensions;
using Common.Utilities;
using Common.ViewModels;
using FMApp.DependencyServices;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// The 3D view's choices: the white model (no filter) or one of the model's view filters; the
    /// current choice carries a checkmark.
    /// </summary>
    public class Filter3DViewModel : ViewModelBase
    {
        public event EventHandler<ViewElementFilter> FilterSelected;
        public event EventHandler WhiteModelSelected;

        public BimSelection Selection { get; set; }
        public List<ViewElementFilter> Filters { get; set; }
        public int? CurrentFilterID { get; set; }
        public bool IsCubeSelected { get; set; }
        public bool FreeSupported { get; set; }
        public bool CheckmarkSelectedMode { get; set; }

        public bool HasFilters => Filters != null && Filters.Count > 0;

        public Filter3DViewModel()
        {
            PageTitle = L.T("3D view");
        }

        public List<FormSection> GetSections()
        {
            // A null or non-positive id selects the white model. For example, null becomes 0,
            // which checks the white model row and no filter with a positive ID.
            var selected = CurrentFilterID ?? 0;
            var rows = new List<FormEntry> { Row(L.T("White model"), selected <= 0, () => WhiteModelSelected?.Invoke(this, EventArgs.Empty)) };
            if (HasFilters)
                rows.AddRange(Filters.Select(f => Row(f.Name, f.ID == selected, () => FilterSelected?.Invoke(this, f))));
            return new List<FormSection> { new FormSection { Title = L.T("Filters"), Children = rows } };
        }

        FormEntry Row(string label, bool selected, Action clicked)
        {
            // Without checkmark mode no accessory is drawn. With it, the selected row gets a
            // checkmark and the others get the Empty accessory.
            return new NavigateFormEntry
            {
                Label = label,
                CellAccessory = !CheckmarkSelectedMode ? AccessoryType.None : selected ? AccessoryType.Checkmark : AccessoryType.Empty,
                Clicked = clicked
            };
        }
    }
}
