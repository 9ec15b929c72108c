/*
 * Tracks which work order priorities are selected for filtering. UpdateSelection keeps
 * SelectedPriorities in step with the toggled items, and SaveCommand raises SaveClicked, leaving
 * the page owner to read the list and apply the filter.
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
    public class SelectWorkOrderPriorityViewModel : ViewModelBase
    {
        public List<WorkOrderPriorityEnum> SelectedPriorities = new List<WorkOrderPriorityEnum>();

        private ICommand _SaveCommand;
        /// <summary>
        /// The setter raises OnPropertyChanged only when the command actually changes; the
        /// constructor sets it once.
        /// </summary>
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
        /// The priorities are copied in; an empty list starts with nothing selected.
        /// </summary>
        public SelectWorkOrderPriorityViewModel(List<WorkOrderPriorityEnum> currentSelectedPriorities)
        {
            if (currentSelectedPriorities.Count > 0)
            {
                SelectedPriorities.AddRange(currentSelectedPriorities);
            }

            PageTitle = T("Select priority to filter");

            SaveCommand = new Command(x => SaveClicked?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Including adds a priority only if it is absent and excluding removes it only if it is
        /// present, so the list has no duplicates and excluding an unselected priority does
        /// nothing.
        /// </summary>
        public void UpdateSelection(WorkOrderPriorityEnum priority, bool include)
        {
            if (include && !this.SelectedPriorities.Contains(priority))
                this.SelectedPriorities.Add(priority);

            if (!include && this.SelectedPriorities.Contains(priority))
                this.SelectedPriorities.Remove(priority);
        }
    }
}
