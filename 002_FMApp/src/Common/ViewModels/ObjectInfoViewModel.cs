/*
 * Loads name and value layer data for one object from the web service and turns it into key-value
 * pairs for display. The constructor starts busy with NoData set, then either starts the
 * asynchronous request or, when offline, calls ErrorHandler directly so the view still leaves the
 * busy state. SuccessHandler stores the rows and raises InfoChanged only when some arrived.
 * GetInformation reads them later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Caching;
using Common.DependencyServices;
using Common.Utilities;
using Common.ViewModels;
using FM.Service;
using Type = FM.Service.CalbedexFmObjectTypeEnum;

namespace FMApp.Common.ViewModels
{
    class ObjectInfoViewModel : ViewModelBase
    {
        public event EventHandler InfoChanged;
        private List<LayerDataPair> Data;

        public ObjectInfoViewModel(int objectMasterID, Type type)
        {
            // Start as busy and no data
            NoData = true;
            IsBusy = true;

            // If there is an Internet connection, load data online
            if (DependencyServiceFactory.AppUtils.IsInternetAvailable()) WS.S.BeginGetLayerDataForObject(objectMasterID, type, ErrorHandler, SuccessHandler);
            else ErrorHandler(null, null);

            // Only spaces get a specific title, and other object types keep the default.
            if (type == Type.Space) PageTitle = L.T("Room information");
        }

        // Called when the web service successfully returns data.
        private void SuccessHandler(List<LayerDataPair> r)
        {
            IsBusy = false;
            Data = r;

            // Update view according to availability of data
            var hasdata = Data?.Any() == true;
            NoData = !hasdata;
            NoDataText = L.T("No data");
            if (hasdata) InfoChanged?.Invoke(this, EventArgs.Empty);
            SetStatusChanged();
        }

        // Called when fetching data failed.
        private void ErrorHandler(Exception e, System.Xml.Linq.XElement xml)
        {
            IsBusy = false;
            // NoData stays true from the constructor, so the no-data area shows the error text
            // instead.
            NoDataText = CalbedexUtil.GetErrorText(null);
            SetStatusChanged();
        }

        public List<KeyValuePair<string, string>> GetInformation()
        {
            var list = new List<KeyValuePair<string, string>>();

            // Before a successful load Data is null, which yields an empty list.
            foreach (var item in Data ?? new List<LayerDataPair>()) Add(list, item.Name, item.Value);
            return list;
        }

        private void Add(List<KeyValuePair<string, string>> list, string key, string value)
        {
            // Blank or whitespace-only values are dropped, and duplicate names are kept.
            if (!string.IsNullOrWhiteSpace(value)) list.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}
