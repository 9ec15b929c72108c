/*
 * Holds the discipline ids picked on a selection page. It starts from a copy of the current
 * selection, UpdateSelection adds or removes one id as items are toggled, and SaveCommand raises
 * SaveClicked so the page owner can read SelectedDisciplineMasterIDs.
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
    public class SelectDisciplinesViewModel : ViewModelBase
    {
        /// <summary>
        /// A list of its own, so toggling never changes the list the caller passed in.
        /// </summary>
        public List<int> SelectedDisciplineMasterIDs = new List<int>();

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

        public SelectDisciplinesViewModel(List<int> currentSelectedDisciplinesMasterIDs)
        {
            if (currentSelectedDisciplinesMasterIDs.Count > 0)
            {
                SelectedDisciplineMasterIDs.AddRange(currentSelectedDisciplinesMasterIDs);
            }

            PageTitle = T("Select disciplines");

            SaveCommand = new Command(x => SaveClicked?.Invoke(this, EventArgs.Empty));
        }

        /// <summary>
        /// Adds only missing ids and removes only present ones, so repeated toggles never create
        /// duplicates; for example, including id 5 twice leaves one entry.
        /// </summary>
        public void UpdateSelection(DisciplineMobile discipline, bool include)
        {
            if (include && !this.SelectedDisciplineMasterIDs.Contains(discipline.MasterID))
                this.SelectedDisciplineMasterIDs.Add(discipline.MasterID);

            if (!include && this.SelectedDisciplineMasterIDs.Contains(discipline.MasterID))
                this.SelectedDisciplineMasterIDs.Remove(discipline.MasterID);
        }
    }
}
