/*
 * Tracks the work order statuses selected for filtering, along with the folder type the filter
 * applies to. The constructor copies the current statuses, UpdateSelection adds or removes one
 * status per toggle, and SaveCommand raises SaveClicked so the page owner can read
 * SelectedStatuses.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Common.Utilities;
using Common.ViewModels;
using FM.Service;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace FMApp.Assets.ViewModels
{
    public class SelectWorkOrderStatusViewModel : ViewModelBase
    {
        public List<WorkOrderStatusEnum> SelectedStatuses = new List<WorkOrderStatusEnum>();

        /// <summary>
        /// Defaults to preventive maintenance, but the constructor always overwrites it with the
        /// folder type it is given.
        /// </summary>
        public ViewContentTypeEnum WorkOrderFolderType = ViewContentTypeEnum.PreventiveMaintenance;

        private ICommand _SaveCommand;
        public ICommand SaveCommand
        {
            get { return _SaveCommand; }
            set
            {
                if (object.Equals(_SaveCommand, value)) return;
                _SaveCommand = value;
                OnPropertyChanged(nameof(SaveCommand));
            }
        }

        public event EventHandler SaveClicked;

        /// <summary>
        /// The passed list is copied, so later toggles leave the caller's list unchanged.
        /// </summary>
        public SelectWorkOrderStatusViewModel(List<WorkOrderStatusEnum> currentSelectedStatuses, ViewContentTypeEnum workOrderFolderType)
        {
            WorkOrderFolderType = workOrderFolderType;

            if (currentSelectedStatuses.Count > 0)
            {
                SelectedStatuses.AddRange(currentSelectedStatuses);
            }

            PageTitle = T("Select statuses to filter");

            SaveCommand = new Command(x => SaveClicked?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Keeps one entry per status: including a status already present, or excluding one that is
        /// absent, changes nothing.
        /// </summary>
        public void UpdateSelection(WorkOrderStatusEnum status, bool include)
        {
            if (include && !this.SelectedStatuses.Contains(status))
                this.SelectedStatuses.Add(status);

            if (!include && this.SelectedStatuses.Contains(status))
                this.SelectedStatuses.Remove(status);
        }
    }
}
