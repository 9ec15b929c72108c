/*
 * Builds the preventive maintenance home screen: work order folders grouped under header sections,
 * followed by an outbox entry. The constructor subscribes to view model events and the outbox Sent
 * event, then calls Initialize. When ListReady delivers a flat folder list, the page rebuilds the
 * sections on the main thread and passes them to FolderView. Each sent outbox action triggers a
 * refresh, and every appearance after the first calls Update.
 */
using Common.Controls;
using Common.Controls.FAB;
using Common.Controls.Form;
using Common.Converters;
using Common.Extensions;
using Common.Utilities;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FMApp.PreventiveMaintenance.ViewModels;
using FM.Service;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System;
using System.Linq;
using Common.Caching.Synchronization;


namespace FMApp.PreventiveMaintenance.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PMMainPage : ContentPage
	{
        private PMMainViewModel ViewModel;
        /// <summary>
        /// True until the first OnAppearing ends, so that first appearance skips Update because the
        /// constructor has already called Initialize.
        /// </summary>
        bool justCreated = true;

        public PMMainPage()
		{
			InitializeComponent();
            ViewModel = new PMMainViewModel();
            this.SetViewModel(ViewModel);
            BindingContext = ViewModel;
            // Handlers are attached before Initialize runs, so any ListReady it raises reaches
            // this page.
            ViewModel.ListReady += ViewModel_ListReady;
            ViewModel.AddWorkOrderClicked += ViewModel_AddWorkOrderClicked;
            
            Outbox<WorkOrderAction>.Instance.Sent += Outbox_Changed;

            ViewModel.Initialize();
            
            // External users get neither the folder view's FAB nor AddFAB.
            this.FolderView.HasFab = !UserCache.Instance.Settings.IsExternal;

            if (UserCache.Instance.Settings.IsExternal)
            {
                this.AddFAB.IsVisible = false;
            }

            if (!UserCache.Instance.Settings.ShowQrButton)
            {
                ToolbarItems.Remove(QrButton);
            }

            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
        }

        private void ViewModel_AddWorkOrderClicked(object sender, EventArgs e)
        {
            AddWorkOrderClicked();
        }

        private void AddWorkOrderClicked()
        {
            // Opens the editor modally, in its own navigation page, on an empty work order with
            // the Insert action.
            Navigation.PushModalAsync(new ExtendedNavigationPage(new EditWorkOrderPage(RpcUtilities.GetEmptyWorkOrder(), WorkOrderMobileAction.Insert)));
        }

        private void Outbox_Changed(object sender, WorkOrderAction e)
		{
            UserCache.Instance.SignPositionCache.Update(alert: false);
            ViewModel.PullToRefresh();
        }

        private void ViewModel_ListReady(object sender, List<WorkOrderFolder> folders)
		{
			// Section building runs on the UI thread because it ends in a FolderView update.
			Device.BeginInvokeOnMainThread(() =>
			{
				List<FormSection> toInsert = new List<FormSection>();
                FormSection currentSection = null;

				// The list must begin with a header, because each folder joins the latest header's
				// section. For example, [Header A, F1, F2, Header B, F3] gives A{F1, F2} and
				// B{F3}.
				foreach (WorkOrderFolder folder in folders)
				{
					//Check if its our header
					if (folder.IsHeader)
					{
                        currentSection = new FormSection() { UID = "Header_" + folder.Name, Title = folder.Name };
                        toInsert.Add(currentSection);
					}
					else
					{
                        currentSection.Children.Add(new NavigateFormEntry(folder.Name, folder.Count)
                        {
                            UID = folder.FolderID.ToString(),
                            Image = folder.Icon,
                            ImageTintColor = folder.IconColor > 0 ? ColorConverter.UIntToColor(folder.IconColor) : Color.Transparent,
                            Clicked = () =>
                            {
                                // Each foreach iteration captures its own folder, so every entry
                                // opens its own list.
                                Navigation.PushAsyncFixed(new WorkOrderListPage(folder));
                            }
                        });
                    }
				}

                //This section contains the "non-folder" extra entries on the main page
                toInsert.Add(new FormSection() { Title = "", Children = new List<FormEntry>()
                { 
                    new NavigateFormEntry(ViewModel, nameof(ViewModel.OutboxNumber), nameof(ViewModel.ShowOutbox))
                    {
                        Label = Language.Translate("Outbox"),
                        Clicked = () => {
                            Navigation.PushAsyncFixed(new PMOutboxPage());
                        }
                    },
                

                }});

                FolderView.UpdateItems(toInsert);
			});
		}

		/// <summary>
		/// Joins name, object type and ID without separators.
		/// </summary>
		private string GetFolderIdentifier(WorkOrderFolder folder)
		{
			return folder.Name + folder.ObjectType + folder.FolderID;
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Skips only the first appearance.
            if(!justCreated)
            {
                ViewModel.Update();
            }

            justCreated = false;
        }
    }
}
