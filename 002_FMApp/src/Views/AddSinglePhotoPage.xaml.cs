/*
 * Runs a one-shot camera capture. The shutter disables itself and asks the camera view for a
 * photo. PhotoSaved turns the shutter back on and, if a photo arrived, stores it in the view model
 * and raises Finished with it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Common.Models;
using FMApp.ViewModels;

namespace FMApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddSinglePhotoPage : ContentPage
    {
        AddSinglePhotoViewModel ViewModel;
        ScreenOrientation ScreenOrientation = ScreenOrientation.Portrait;

        public event EventHandler Cancelled;
        public event EventHandler<PhotoFile> Finished;
        public event EventHandler<PhotoFile> EditClicked;

        public AddSinglePhotoPage()
        {
            ViewModel = new AddSinglePhotoViewModel();
            BindingContext = ViewModel;
            InitializeComponent();
            CameraShutterButton.Command = new Command(TakePhoto);
            TorchButton.Command = new Command(Torch_Clicked);
        }

        public void TakePhoto()
        {
            AnimateHide();
            CameraView.TakePhoto();
            // The shutter stays disabled until PhotoSaved runs, so a second capture can't start
            // while one is pending.
            ViewModel.IsShutterEnabled = false;
        }

        void Torch_Clicked()
        {
            CameraView.FlashOnOff();
            // The icon is chosen after toggling, so it shows the flash state that now holds.
            TorchButton.Image = CameraView.IsFlashOn ? "FlashOn.png" : "FlashOff.png";
        }

        public void PhotoSaved(object sender, PhotoFile photo)
        {
            // Queued onto the main thread so the bound shutter state changes there.
            Device.BeginInvokeOnMainThread(() =>
            {
                ViewModel.IsShutterEnabled = true;
            });

            // A null photo only re-enables the shutter; Finished is not raised.
            if (photo != null)
            {
                ViewModel.Photo = photo;
                AnimateShow();
                Finished?.Invoke(this, ViewModel.Photo);
            }
        }

        void AnimateHide()
        {
        }

        void AnimateShow()
        {
        }
    }
}
