/*
 * Shows a live 360-degree preview from a camera reached through a shared OSC client, lets the user
 * take a photo, and passes the image bytes on through PictureTakenHandler. The constructor builds
 * the view model, subscribes page methods to its events, and places a livestreaming SphericalView
 * behind the shutter button. Taking a picture stops the livestream and opens a progress popup that
 * the view model's progress events update. A cancelled or completed popup, a camera error and the
 * view model's cancel event all end in RemoveThisPage, which cancels pending work and closes the
 * modal page.
 */
using System;
using Common.Controls;
using Common.Extensions;
using Common.ViewModels;
using Common.Utilities;
using Common.Views;
using FMApp.Assets.ViewModels;
using FMApp.DependencyServices;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using FMApp.Common.Controls;
using FMApp.Common.Service;
using System.Collections.Generic;
using System.Linq;

namespace FMApp.Assets.Views
{
	public partial class AddOscPhotoPage : ContentPage
	{
		/// <summary>
		/// Raised only when the view model delivers a non-null picture, carrying the captured image
		/// bytes.
		/// </summary>
		public event EventHandler<byte[]> PictureTakenHandler;

		public Page ParentPage;

		public AddOscPhotoViewModel ViewModel;
		public AddImageRegistrationViewModel RegistrationViewModel;
		private bool PictureSelected;
		private PopupDownloadOscImageViewModel popupViewModel;

		/// <summary>
		/// Sits behind the other grid children, and is disposed whenever the page disappears.
		/// </summary>
		private SphericalView CameraView;

		public AddOscPhotoPage(Common.Service.SharedOscClient oscClient, AddImageRegistrationViewModel viewModel)
		{
			ViewModel = new AddOscPhotoViewModel(oscClient);
			RegistrationViewModel = viewModel;
			BindingContext = ViewModel;

			ViewModel.CancelOscImageHandler += CancelImage;
			ViewModel.StartTakingPictureHandler += TakePicture;
			ViewModel.ReportProgressHandler += UpdateProgress;
			ViewModel.UnableToConnectHandler += UnableToConnectHandler;
			ViewModel.PictureTakenHandler += TakePictureHandler;
			ViewModel.ChangeResolutionHandler += SelectResolution;

			InitializeComponent();

			CameraView = new SphericalView();
			CameraView.IsLivestream = true;
			CameraView.OscClient = ViewModel.SharedOsc;
			CameraView.TextureLoadedHandler += LoadingPreviewDone;
			CameraView.ConnectionFailedHandler += ConnectionFailed;

			// Grid changes are queued on the main thread. Lowering the preview and raising the
			// shutter button keeps the button drawn above the livestream.
			Device.BeginInvokeOnMainThread(() =>
			{
				Grid.AddChild(CameraView, 0, 0, 2, 1);
				Grid.LowerChild(CameraView);
				Grid.RaiseChild(CameraShutterButton);
			});
		}

		private void InitializeCameraPreview()
		{
			CameraView = new SphericalView();
			CameraView.IsLivestream = true;
			CameraView.OscClient = ViewModel.SharedOsc;
			CameraView.TextureLoadedHandler += LoadingPreviewDone;
			CameraView.ConnectionFailedHandler += ConnectionFailed;

			Device.BeginInvokeOnMainThread(() =>
			{
				Grid.AddChild(CameraView, 0, 0, 2, 1);
				Grid.LowerChild(CameraView);
				Grid.RaiseChild(CameraShutterButton);
			});
		}

		private void CancelImage(object sender, EventArgs eventArgs)
		{
			RemoveThisPage();
		}

		private void LoadingPreviewDone(object sender, EventArgs eventArgs)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				LoadingLabel.IsVisible = false;
				// The preview is lowered again once its texture loads, so the other grid children
				// stay drawn above it.
				Grid.LowerChild(CameraView);
			});

		}

		private void ConnectionFailed(object sender, EventArgs eventArgs)
		{
			Device.BeginInvokeOnMainThread(async () =>
			{
				// The alert is awaited so the page closes only after the user dismisses it.
				await DisplayAlert(L.T("Error on the camera"), L.T("An error occurred on the camera. If the error persists, please restart the camera and try again.") , L.T("OK"));
				RemoveThisPage();
			});
		}

		private void UpdateProgress(object sender, OscImageProgress progress)
		{
			// Works on the popup view model that TakePicture creates.
			popupViewModel.UpdateProgress(progress);
		}

		private void TakePicture(object sender, EventArgs e)
		{
			// The livestream stops before the progress popup opens.
			CameraView.IsLivestream = false;
			popupViewModel = new PopupDownloadOscImageViewModel();
			popupViewModel.Closed += CloseProgressDialog;
			var popupPage = new ActivityPopupPage(popupViewModel);
			Navigation.PushPopupAsyncFixed(popupPage, true);
		}

		private void CloseProgressDialog(object sender, ActivityPopupViewModelBase.ClosedEvent args)
		{
			// The popup is popped for every close reason, but the page itself closes only on
			// Cancel or Completed.
			Navigation.PopPopupAsyncFixed(true);
			if (args == ActivityPopupViewModelBase.ClosedEvent.Cancel ||
				args == ActivityPopupViewModelBase.ClosedEvent.Completed)
			{
				RemoveThisPage();
			}
		}

		private void TakePictureHandler(object sender, byte[] picture)
		{
			// A failed capture comes as null: its progress popup closes and it ends like a camera error.
			if (picture == null)
			{
				Device.BeginInvokeOnMainThread(() => Navigation.PopPopupAsyncFixed(true));
				ConnectionFailed(this, null);
			}
			else
				PictureTakenHandler?.Invoke(this, picture);
		}

		private void RemoveThisPage()
		{
			// A non-null token source means the view model started work, so it is cancelled and
			// its task disposed before the page closes.
			if (ViewModel.tokenSource != null)
			{
				ViewModel.tokenSource.Cancel(false);
				ViewModel.currentTask.Dispose();
			}
			popupViewModel?.DisposeViewModel();
			Navigation.PopModalAsyncFixed(true);
		}

		private void SetSphericalViewVisibility(bool visible)
		{
			// Only on Android is the renderer's visibility toggled and the preview pushed back
			// behind the other children.
			if (Device.RuntimePlatform == Device.Android)
			{
				CameraView?.SetRendererVisibility(visible);
				Device.BeginInvokeOnMainThread(() =>
				{
					Grid.LowerChild(CameraView);
				});
			}
			if (!visible)
			{
				// Hiding the page disposes the preview, which also drops its event subscriptions.
				CameraView?.Dispose();
			}
		}

		/// <summary>
		/// Sets visibility when page is navigated to and from
		/// </summary>
		//When the page appears the SphericalView should be loaded
		//as default visibility is Collapsed
		protected override void OnAppearing()
		{
			// Any popup still open is popped when the page comes back into view.
			Navigation.PopPopupAsyncFixed(true);
			base.OnAppearing();
			SetSphericalViewVisibility(true);
		}

		//Navigating away from page, need to unsubscribe from SphericalView and
		//set it to Collapsed. Must also be disposed to unsubscribe events.
		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			SetSphericalViewVisibility(false);
		}

		private async void SelectResolution(object sender, List<Resolution> resolutions)
		{
			// Each resolution becomes a "WidthxHeight" label, e.g. Width 5376 and Height 2688 give
			// "5376x2688".
			string[] options = (from r in resolutions select r.Width + "x" + r.Height).ToArray();
			var selected = await DisplayActionSheet(L.T("Select a resolution for the photo"), L.T("Cancel"), null, options);

			// A dismissed sheet returns null, and a choice with no 'x' cannot be split back into
			// two numbers, so both are ignored.
			if (selected == null || !selected.Contains('x'))
			{
				return;
			}

			// Splitting "5376x2688" on 'x' gives "5376" and "2688", which are parsed back into the
			// Resolution passed to the view model.
			var widthAndHeight = selected.Split('x');
			ViewModel.SetFileFormats(new Resolution
			{
				Width = Int32.Parse(widthAndHeight[0]),
				Height = Int32.Parse(widthAndHeight[1]),
			});
		}

		private async void UnableToConnectHandler(object sender, EventArgs e)
		{
			//If not connected to wifi, go to wifi settings
			if (await DisplayAlert(L.T("Could not connect"),
				L.T("Could not connect to the camera. Please ensure the phone is connected to the WiFi of the camera, and try again."),
				L.T("Go to WiFi-settings"),
				L.T("Close")
				))
			{
				// The WiFi settings screen is opened only if the user picks the first button.
				var client = DependencyService.Get<INetworkClient>();
				client.GoToWifiActivity();
			}
		}
	}
}
