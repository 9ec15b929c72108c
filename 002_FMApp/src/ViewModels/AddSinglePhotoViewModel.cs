/*
 * Holds the state for a single-photo screen: the current photo, whether the finish button shows,
 * its label, and whether the shutter is enabled. The constructor and every change of Photo
 * recompute the button: with a photo it shows Finish, and without one it shows Cancel. Each setter
 * returns early on an equal value, so PropertyChanged is raised only on a real change.
 */
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using System;
using Xamarin.Forms;

namespace FMApp.ViewModels
{
    public class AddSinglePhotoViewModel : ViewModelBase
    {
        PhotoFile _Photo;
        string _FinishButtonLabel;
        bool _ShowFinish;

        public PhotoFile Photo
        {
            get { return _Photo; }
            set
            {
                // object.Equals accepts null on either side. Assigning an equal photo does
                // nothing, and UpdateUI is not rerun.
                if (object.Equals(_Photo, value))
                    return;
                _Photo = value;
                OnPropertyChanged("Photo");
                UpdateUI();
            }
        }
        bool isShutterEnabled = true;

        public string FinishButtonLabel
        {
            get { return _FinishButtonLabel; }
            set
            {
                // An ordinal comparison means an identical translated label raises no
                // notification.
                if (String.Equals(_FinishButtonLabel, value, StringComparison.Ordinal))
                    return;
                _FinishButtonLabel = value;
                OnPropertyChanged("FinishButtonLabel");
            }
        }
        
        public bool ShowFinish
        {
            get { return _ShowFinish; }
            set
            {
                if (_ShowFinish == value)
                    return;
                _ShowFinish = value;
                OnPropertyChanged("ShowFinish");
            }
        }
        public bool IsShutterEnabled
        {
            get { return isShutterEnabled; }
            set
            {
                if (isShutterEnabled == value)
                    return;
                isShutterEnabled = value;
                OnPropertyChanged("IsShutterEnabled");
            }
        }


        public AddSinglePhotoViewModel()
        {
            // Running this once at creation sets the label to Cancel before any photo is assigned.
            UpdateUI();
        }


        void UpdateUI()
        {
            ShowFinish = Photo != null;
            // The label reads ShowFinish, which was assigned on the line above, so the order of
            // these two lines matters.
            FinishButtonLabel = ShowFinish ? L.T("Finish") : L.T("Cancel");
        }

    }
}
