using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common.Caching.Synchronization;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.Service;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    /// <summary>
    /// Edits a building's layer fields. Save checks the required fields and queues the building in
    /// the outbox; SendHandler then closes the page, MissingFieldsHandler names what is missing.
    /// </summary>
    public class EditBuildingViewModel : ViewModelBase
    {
        public event EventHandler SendHandler;
        public event EventHandler<List<string>> MissingFieldsHandler;
        public ICommand SendCommand { get; }
        public int BuildingMasterID { get; }

        Building building;
        public Building Building
        {
            get => building;
            set
            {
                building = value;
                OnPropertyChanged();
            }
        }

        public List<int> LayerfieldMasterIds { get; set; }

        public List<LayerFieldMobile> LayerFields => LayerFieldCache.Instance.GetLayerFields(CalbedexFmObjectTypeEnum.Building, LayerfieldMasterIds);

        public EditBuildingViewModel(int buildingMasterID)
        {
            BuildingMasterID = buildingMasterID;
            PageTitle = L.T("Edit building");
            SendCommand = new Command(Send);
        }

        void Send()
        {
            // Nothing arrived (offline or failed): there is nothing to save.
            if (Building == null)
                return;
            var missing = LayerFieldValidation.MissingFields(LayerFields, Building.LayerData);
            if (missing.Count > 0)
            {
                MissingFieldsHandler?.Invoke(this, missing);
                return;
            }
            Outbox<BuildingAction>.Instance.AddAction(new BuildingAction(Building));
            Outbox<BuildingAction>.Instance.Fire(immediate: false);
            SendHandler?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The required layer fields an object's layer data leaves empty.</summary>
    public static class LayerFieldValidation
    {
        public static List<string> MissingFields(List<LayerFieldMobile> fields, List<LayerDataMobile> data)
        {
            return (fields ?? new List<LayerFieldMobile>())
                .Where(f => f.IsObligatory && string.IsNullOrEmpty(data?.FirstOrDefault(d => d.LayerFieldMasterID == f.MasterID)?.TextValue))
                .Select(f => f.Name).ToList();
        }
    }
}
