/*
 * Backs the QR scanner screen. It sets the localized title and exposes torch and close commands
 * that only raise TorchClicked and CloseClicked, leaving the camera and closing to the view that
 * subscribes.
 */
using System;
using System.Windows.Input;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using Xamarin.Forms;

namespace FMApp.Common.ViewModels
{
    public class QrModuleViewModel : ViewModelBase
    {
        private ICommand _torchClickedCommand;
        private ICommand _closeClickedCommand;

        public QrModuleViewModel()
        {
            PageTitle = L.T("Scan QR code");

            // With no subscriber to TorchClicked or CloseClicked, a tap does nothing.
            TorchClickedCommand = new Command(() =>
            {
                TorchClicked?.Invoke(this, EventArgs.Empty);
            });

            CloseClickedCommand = new Command(() =>
            {
                CloseClicked?.Invoke(this, EventArgs.Empty);
            });
        }

        public event EventHandler TorchClicked;
        public event EventHandler CloseClicked;

        public ICommand TorchClickedCommand
        {
            get => _torchClickedCommand;
            // Private setters mean the constructor's commands are the only ones ever bound.
            private set
            {
                if(Equals(_torchClickedCommand, value))
                    return;
                
                _torchClickedCommand = value;
                OnPropertyChanged(nameof(TorchClickedCommand));
            }
        }

        public ICommand CloseClickedCommand
        {
            get => _closeClickedCommand;
            private set
            {
                if(Equals(_closeClickedCommand, value))
                    return;
                
                _closeClickedCommand = value;
                OnPropertyChanged(nameof(CloseClickedCommand));
            }
        }
    }
}
