/*
 * Shows a read-only list of key/value details for one object, identified by master ID and object
 * type and loaded through ObjectInfoViewModel. The table is first built from whatever
 * GetInformation returns. When the view model raises InfoChanged, the handler unhooks itself and
 * rebuilds the list once through SetListItems.
 */
using FM;
using FM.Service;
using FMApp.Common.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Controls.Form;
using Common.Extensions;
using Common.Views;
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    class ObjectInfoPage : TablePage
    {
        ObjectInfoViewModel ViewModel;

        public ObjectInfoPage(int objectMasterID, CalbedexFmObjectTypeEnum type)
        {
            ViewModel = new ObjectInfoViewModel(objectMasterID, type);
            ViewModel.InfoChanged += ViewModel_InfoChanged;

            BindingContext = ViewModel;
            AddCloseButton("OK", true);
        }

        private void ViewModel_InfoChanged(object sender, EventArgs e)
        {
            // Unhooking first means only the first InfoChanged triggers a rebuild.
            ViewModel.InfoChanged -= ViewModel_InfoChanged;
            SetListItems();
        }

        protected override System.Collections.Generic.List<FormSection> GetListItems()
        {
            return new System.Collections.Generic.List<FormSection>
            {
                new FormSection
                {
                    // Builds one row per key/value pair, with no cell accessory, inside a single
                    // section.
                    Children = ViewModel.GetInformation().Select(x => new global::Common.Controls.Form.NavigateFormEntry(x.Key, x.Value) { CellAccessory = AccessoryType.None }).ToList<FormEntry>()
                }
            };
        }
    }
}
