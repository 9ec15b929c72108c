/*
 * A settings-style page built as form sections by overriding GetListItems: help and about, offline
 * downloads, and log out. OnAppearing writes the signed-in user's identity into the table footer.
 * For rooms, RoomOfflinePage opens modally. Its StartDownload event closes the modal and, if ids
 * were picked, shows an activity popup running the download; closing the popup pops all popups. A
 * long press near the bottom of the layout uploads matching outbox database files. A lock-guarded
 * counter tracks uploads still in flight, so the success alert appears only after the last one
 * finishes.
 */
using FM;
using FM.Common.Caching;
using FM.Common.Views;
using FM.Service;
using FMApp.Assets.Views;
using FMApp.Common.Helpers;
using FMApp.Common.ViewModels;
using FMApp.PreventiveMaintenance.ViewModels;
using FMApp.PreventiveMaintenance.Views;
using System;
using System.Linq;
using System.Xml.Linq;
using MR.Gestures;
using Common.Controls;
using Common.Controls.Form;
using Common.Controls.Form.Entries;
using Common.DependencyServices;
using Common.Extensions;
using Common.Models;
using Common.Utilities;
using Common.ViewModels;
using Common.Views;
using Xamarin.Forms;

namespace FMApp.Common.Views
{
    class MorePage : TablePage
    {
        MoreViewModel ViewModel;
        /// <summary>
        /// Number of uploads started and not yet completed. Server callbacks may run off the main
        /// thread, so change it only through the two locked methods below.
        /// </summary>
        private int uploadCount = 0;
        private object uploadCountLock = new object();

        public MorePage()
        {
            BackgroundColor = CalbedexUtil.CalbedexBackgroundColor;

            ViewModel = new MoreViewModel();
            BindingContext = ViewModel;

            // A long press anywhere on the layout arrives here. ViewLongPressed then filters by
            // touch position.
            MainStackLayout.LongPressedCommand = new Command(ViewLongPressed);
        }

        /// <summary>
        /// Each entry's Clicked points at one of the handlers below. The footer text is set
        /// separately in OnAppearing.
        /// </summary>
        protected override System.Collections.Generic.List<FormSection> GetListItems()
        {
            var sections = new System.Collections.Generic.List<FormSection>();

            sections.Add(new FormSection
            {
                Children = new System.Collections.Generic.List<FormEntry>
                {
                    new NavigateFormEntry
                    {
                        Label = L.T("Help"),
                        Clicked = OpenHelp,
                        CellAccessory = AccessoryType.None
                    },
                    new NavigateFormEntry
                    {
                        Label = L.T("About"),
                        Clicked = AboutApp,
                        CellAccessory = AccessoryType.None
                    }
                }
            });

            sections.Add(new FormSection
            {
                Children = new System.Collections.Generic.List<FormEntry>
                {
                    new NavigateFormEntry
                    {
                        Label = L.T("Fetch PM for offline use"),
                        Clicked = OpenPreventiveMaintenanceOffline,
                        CellAccessory = AccessoryType.None
                    },
                    new NavigateFormEntry
                    {
                        Label = L.T("Fetch rooms for offline use"),
                        Clicked = OpenAssetOffline,
                        CellAccessory = AccessoryType.None
                    }
                }
            });


            sections.Add(new FormSection
            {
                Children = new System.Collections.Generic.List<FormEntry>
                {
                    new ButtonFormEntry
                    {
                        Value = L.T("Log out"),
                        TextColor = Color.Red,
                        Clicked = LogOut
                    }
                }
            });

            return sections;
        }

        protected override void OnAppearing()
        {
            // string.Format fills arguments 0 and 1 with the display name and the customer ID.
            string tableFooterText = string.Format(L.T("You are logged in as X on Y"), UserData.DisplayedName, UserData.CustomerID);

            // The email is appended only for non-demo users.
            if (!UserData.IsDemoUser)
                tableFooterText += " (" + UserData.Email + ")";

            TableFooterText = tableFooterText;
        }

        private void LogOut()
        {
            VersionCheck.Instance.Stop();
            VersionCheck.Instance.LogOut();
        }

        private void OpenHelp()
        {
            AppUtil.OpenSupport();
        }

        private async void OpenPreventiveMaintenanceOffline()
        {
            // DisplayAlert returns true when the user picks Download. Cancel leaves the page as it
            // is.
            var openOfflinePMScreen = await DisplayAlert(L.T("Prepare project for offline use"), L.T("offline_mode_description") + "\n\n" + L.T("offline_mode_warning"), L.T("Download"), L.T("Cancel"));

            if (openOfflinePMScreen)
            {
                await Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(new OfflinePage()), true);
            }
        }

        private void OpenAssetOffline()
        {
            var page = new RoomOfflinePage();
            // Page_StartDownload removes this handler itself, so each opened page is subscribed
            // exactly once.
            page.StartDownload += Page_StartDownload;

            Navigation.PushModalAsyncFixed(new ExtendedNavigationPage(page), true);
        }

        private async void Page_StartDownload(object sender, System.Collections.Generic.List<int> ids)
        {
            // The selection modal is closed before anything else. An empty id list then ends the
            // flow with no download.
            await Navigation.PopModalAsyncFixed(true);
            (sender as RoomOfflinePage).StartDownload -= Page_StartDownload;

            if (ids.Count == 0) return;

            var vm = new RoomOfflineDownloadViewModel(ids);
            var popup = new ActivityPopupPage(vm);
            // OfflineDownloadClosed unhooks itself, the same self-unsubscribing pattern as for
            // StartDownload.
            popup.Closed += OfflineDownloadClosed;

            Navigation.PushPopupAsyncFixed(popup, true);
        }

        private void OfflineDownloadClosed(object sender, ActivityPopupViewModelBase.ClosedEvent args)
        {
            (sender as ActivityPopupPage).Closed -= OfflineDownloadClosed;
            // Pops every popup on the stack, not only the one that raised Closed.
            Navigation.PopAllPopupAsyncFixed(true);
        }

        private async void AboutApp()
        {
            string cellText = L.T("App version") + ": " + VersionCheck.AppVersion;
            await DisplayAlert(L.T("About"), cellText, L.T("OK"));
        }

        private void ViewLongPressed(object obj)
        {
            try
            {
                // If the argument is not a LongPressEventArgs, the cast throws, and the catch
                // below reports the error instead of crashing.
                var e = (LongPressEventArgs)obj;

                // Only touches within 45 units of the view's bottom edge count. For example, with
                // a height of 800, the first touch's Y must exceed 755.
                if (e.Touches.Any() && e.Touches.First().Y > (e.ViewPosition.Height - 45))
                    HandleFooterTapped();
            }
            catch (Exception ex)
            {
                CalbedexUtil.ReportError(ex);
            };
        }

        private async void HandleFooterTapped()
        {
            // The upload starts only after the user dismisses this alert.
            await DisplayAlert("Outbox files will now be sent to Calbedex server.", null, "OK");

            // A file qualifies only when its name, without directory, exactly equals an entry
            // here.
            var acceptedFiles = new[] { "Outbox.db3" };
            var fileService = DependencyService.Get<IFileSystem>();
            // The parent directory of the file service's root folder is scanned, not the root
            // folder itself.
            var rootDirectory = System.IO.Path.GetDirectoryName(fileService.RootFolderPath);
            var localFiles = fileService.GetDirectoryFiles(rootDirectory, true);

            foreach (var file in localFiles)
            {
                var fileName = System.IO.Path.GetFileName(file);
                if (acceptedFiles.Contains(fileName))
                {
                    var fileBytes = fileService.ReadAllBytes(file);
                    UploadFileToServer(fileName, fileBytes);
                }
            }
        }

        private void UploadFileToServer(string fileName, byte[] fileBytes)
        {
            // Counting up before the call starts keeps a quickly finishing earlier upload from
            // seeing zero while this one is still pending.
            IncrementFileUploadCount();
            WS.S.BeginBackupFile(fileName, fileBytes, (ex, xelement) =>
             {
                 Device.BeginInvokeOnMainThread(() =>
                 {
                     // A failed upload counts as done too, so a later send can still end in success.
                     DecrementFileUploadCount();
                     DisplayAlert($"{fileName} failed to upload.", ex.Message, "OK");
                 });
             },
            (bool backedUp) =>
            {
                // Only the completion that brings the counter to zero can show the alert, and only
                // if it reports backedUp. For example, with two files, the first completion leaves
                // 1 and shows nothing; the second leaves 0 and shows the alert.
                if (DecrementFileUploadCount() == 0 && backedUp)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert("Outbox files successfully sent to Calbedex server!", null, "OK");
                    });
                }
            });
        }

        public void IncrementFileUploadCount()
        {
            lock (uploadCountLock) uploadCount++;
        }

        public int DecrementFileUploadCount()
        {
            // Returns the value after decrementing, read inside the same lock.
            lock (uploadCountLock) return --uploadCount;
        }
    }
}
