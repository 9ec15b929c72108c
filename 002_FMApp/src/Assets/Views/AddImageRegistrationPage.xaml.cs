/*
 * Builds an image registration on a modal page and sends it once it has a name and a photo. The
 * view model raises events for taking a plain photo, taking a 3D photo through SharedOscClient,
 * removing the photo and sending, and the page handles each one with modal pages, popups and
 * alerts. A plain photo comes back through the photo page's Finished event, and a 3D photo comes
 * back through PictureTakenHandler, which also loads it into SphericalView as a texture. Sending
 * checks the form, queues an action in the image-registration outbox on a background task, and
 * closes the page.
 */
using Common.Caching.Synchronization;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using Common.Views;
using FM.Assets.Caching;
using FMApp.Assets.ViewModels;
using FMApp.Assets.Views;
using FMApp.Common.Service;
using FMApp.DependencyServices;
using FMApp.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FMApp.Assets.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class AddImageRegistrationPage : ContentPage
	{
		private Page parentPage;
		public AddImageRegistrationViewModel ViewModel;
		public event EventHandler AddImageRegistrationSent;

		public AddImageRegistrationPage(AddImageRegistrationViewModel vm)
		{
			ViewModel = vm;
			BindingContext = ViewModel;
			// The view model's events are wired before InitializeComponent, when SphericalView
			// does not exist yet, so its texture hook is attached only afterwards.
			ViewModel.TakePictureHandler += TakePictureHandler;
			ViewModel.TakeOscPictureHandler += TakeOscPictureHandler;
			ViewModel.SendImageRegistrationHandler += Send_Clicked;
			ViewModel.RemoveImageHandler += RemoveImageHandler;
			InitializeComponent();
			SphericalView.TextureLoadedHandler += TextureLoaded;
			if (Device.OS == TargetPlatform.iOS)
			{
				// On iOS the send button loses its icon, and a left Cancel item is added that
				// closes the modal without sending.
				SendButton.Icon = null;
				ToolbarItem cancelButton = new ToolbarItem
				{
					Text = L.T("Cancel"),
					Order = ToolbarItemOrder.Primary,
					Command = new Command((x) =>
					{
						Navigation.PopModalAsyncFixed();
					}),
				};
				cancelButton.SetIsLeftBarButton(true);
				ToolbarItems.Add(cancelButton);
			}
		}

		private void TextureLoaded(object sender, EventArgs e)
		{
			SphericalView?.Renderer.RequestRefresh();
		}

		private void SetSphericalViewVisibility(bool visible)
		{
			// Only Android toggles the renderer explicitly, while on every platform becoming
			// visible also requests a redraw.
			if (Device.RuntimePlatform == Device.Android)
			{
				SphericalView?.SetRendererVisibility(visible);
			}
			if (visible)
			{
				SphericalView?.Renderer.RequestRefresh();
			}
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			SetSphericalViewVisibility(SphericalView.IsVisible);
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// The renderer is hidden while the page is covered, and OnAppearing restores it from
			// SphericalView.IsVisible.
			SetSphericalViewVisibility(false);
		}

		private void TakePictureHandler(object sender, EventArgs e)
		{
			// The old photo and both 3D flags are cleared first, so an abandoned capture leaves no
			// photo and validation then fails.
			ViewModel.ImgReg.Photo = null;
			ViewModel.Is3D = false;
			ViewModel.ImgReg.Is3D = false;
			var photoPage = new AddSinglePhotoPage();
			// The handler starts as null so the lambda can refer to itself and unsubscribe after a
			// single photo.
			EventHandler<PhotoFile> onFinished = null;
			onFinished = (s1, photo) =>
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					photoPage.Finished -= onFinished;
					Navigation.PopModalAsyncFixed();
					ViewModel.SelectPicture(photo.EditedImageBytes);
					ForceLayout();
				});
			};
			photoPage.Finished += onFinished;
			Navigation.PushModalAsyncFixed(photoPage, true);
		}

		protected override bool OnBackButtonPressed()
		{
			return base.OnBackButtonPressed();
		}

		private async void TakeOscPictureHandler(object sender, EventArgs e)
		{
			var client = new SharedOscClient();
			// A busy popup is shown while the client connects, and on failure it is popped before
			// the connection alert.
			Navigation.PushPopupAsyncFixed(new ActivityPopupPage(new PopupOpenOscViewModel()));
			if (await client.Init())
			{
				ViewModel.ImgReg.Photo = null;
				ViewModel.Is3D = true;
				ViewModel.ImgReg.Is3D = true;
				var page = new AddOscPhotoPage(client, ViewModel);
				page.PictureTakenHandler += PictureTakenHandler;
				Device.BeginInvokeOnMainThread(() =>
				{
					Navigation.PushModalAsyncFixed(page);
				});
			}
			else
			{
				await Navigation.PopPopupAsyncFixed();
				UnableToConnectHandler();
			}
		}

		private async void UnableToConnectHandler()
		{
			if (await DisplayAlert(L.T("Could not connect"),
				L.T("Could not connect to the camera. Please ensure the phone is connected to the WiFi of the camera, and try again."),
				L.T("Go to WiFi-settings"),
				L.T("Close")))
			{
				DependencyService.Get<INetworkClient>().GoToWifiActivity();
			}
		}

		private void PictureTakenHandler(object sender, byte[] e)
		{
			// SelectPicture runs on the calling thread, and the navigation and view updates run on
			// the main thread.
			ViewModel.SelectPicture(e);
			Device.BeginInvokeOnMainThread(() =>
			{
				Navigation.PopModalAsyncFixed();
				if (ViewModel.Is3D)
				{
					// Only a 3D photo is loaded into SphericalView, wrapped in a new MemoryStream
					// over the same bytes.
					SphericalView.SetTexture(new MemoryStream(e), new List<string> { "photo" });
				}
				SetSphericalViewVisibility(true);
				SphericalView.RequestRefresh(true);
				ForceLayout();
			});
		}

		private async void RemoveImageHandler(object sender, EventArgs e)
		{
			if (await DisplayAlert(L.T("Remove photo?"),
				L.T("Are you sure you wish to remove the photo?"),
				L.T("Remove"),
				L.T("Cancel")))
			{
				SetSphericalViewVisibility(false);
				ViewModel.RemovePicture();
			}
		}

		async void Send_Clicked(object sender, EventArgs e)
		{
			if (!ValidateForm())
			{
				await DisplayAlert(L.T("Image registration not complete!"),
					L.T("An image registration must have a name and a photo."),
					L.T("OK"));
				return;
			}
			// A 3D capture leaves the phone on the camera's WiFi, so the user is warned that
			// delivery waits until another network is available.
			if (ViewModel.Is3D)
			{
				await DisplayAlert(L.T("To send the registration, your mobile must have internet access."),
				L.T("Since you have been connected to an external camera, the registration will not be sent to the system until your mobile have switched to another WiFi or mobile data."),
				L.T("OK"));
			}
			// Send is started without being awaited, so the page closes at once, and Send checks
			// the form again on its own.
			Task.Factory.StartNew(Send);
			SphericalView?.Dispose();
			await Navigation.PopModalAsyncFixed();
		}

		public void Send()
		{
			if (!ValidateForm())
			{
				return;
			}
			var action = new ImageRegistrationAction(ViewModel.ImgReg);
			Outbox<ImageRegistrationAction>.Instance.AddAction(action);
			// The action is queued before Fire is called, so this Fire call can include it.
			Outbox<ImageRegistrationAction>.Instance.Fire(false);
		}

		private bool ValidateForm()
		{
			// A photo array that is present but has zero length also fails, so the name "Door"
			// with an empty array is rejected.
			if (!string.IsNullOrEmpty(ViewModel.ImgReg.Name) &&
				ViewModel.ImgReg.Photo != null && ViewModel.ImgReg.Photo.Length > 0)
			{
				return true;
			}
			else
			{
				return false;
			}
		}
	}
}
