/*
 * Holds the weekday numbers a user picks and raises SaveClicked when the save command runs;
 * callers read SelectedDays afterwards.
 */
using System;
using System.Collections.Generic;
using Common.ViewModels;
using Common.Utilities;
using System.Windows.Input;

namespace FMApp.Common.ViewModels
{
    public class SelectRepetitionDaysViewModel : ViewModelBase
    {
        public event EventHandler SaveClicked;

        public List<int> SelectedDays = new List<int>();

        public SelectRepetitionDaysViewModel(List<int> selectedDays)
        {
            // The input is copied, so toggling days never changes the caller's list, and null
            // starts with no days.
            if (selectedDays != null)
            {
                this.SelectedDays.AddRange(selectedDays);
            }

            PageTitle = L.T("Select days");

            SaveCommand = new Xamarin.Forms.Command((x) =>
            {
                SaveClicked?.Invoke(this, EventArgs.Empty);
            });
        }

        #region Actions

        private ICommand _SaveCommand;
        public ICommand SaveCommand
        {
            get { return _SaveCommand; }
            set
            {
                if (object.Equals(_SaveCommand, value))
                    return;
                _SaveCommand = value;
                OnPropertyChanged();
            }
        }

        #endregion

        /// <summary>
        /// Adding a present day or removing an absent one does nothing, so each day appears at most
        /// once.
        /// </summary>
        public void UpdateSelection(int day, bool include)
        {
            if (include && !SelectedDays.Contains(day))
                SelectedDays.Add(day);
            if (!include && SelectedDays.Contains(day))
                SelectedDays.Remove(day);
        }
    }
}
