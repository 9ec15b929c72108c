/*
 * Shows one on/off row for each work order status that the folder type allows, with rows
 * pre-checked from the caller's list, and hands the chosen statuses back. Each toggle is passed to
 * the view model's UpdateSelection. When the view model raises SaveClicked, the page raises
 * ItemsSelected with the view model's SelectedStatuses. The constructor creates the view model
 * before SetupUI runs, because GetValidStatuses reads the folder type from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Xamarin.Forms;

using FM.Service;
using FMApp.Assets.ViewModels;
using FM.PreventiveMaintenance.Utilities;
using Common.Controls.Form;
using Common.Utilities;

namespace FMApp.Assets.Views
{
	public partial class SelectWorkOrderStatusPage : ContentPage
	{
        SelectWorkOrderStatusViewModel ViewModel;

        /// <summary>
        /// The caller's list, used here only to set each row's starting checked value.
        /// </summary>
        List<WorkOrderStatusEnum> SelectedStatuses;

        /// <summary>
        /// Subscribers receive the view model's selection list as it stands when save is clicked.
        /// </summary>
        public event EventHandler<List<WorkOrderStatusEnum>> ItemsSelected;

        public SelectWorkOrderStatusPage (List<WorkOrderStatusEnum> selectedStatuses, ViewContentTypeEnum workOrderFolderType)
		{
            this.SelectedStatuses = selectedStatuses;

            this.ViewModel = new SelectWorkOrderStatusViewModel(selectedStatuses, workOrderFolderType);
            this.ViewModel.SaveClicked += ViewModel_SaveClicked;
            this.BindingContext = this.ViewModel;

            // This must run before SetupUI, which uses EditView and SaveButton, both created by
            // the XAML load.
            InitializeComponent ();

            this.SetupUI();

            NavigationPage.SetBackButtonTitle(this, Language.Translate("Back"));
        }

        private void ViewModel_SaveClicked(object sender, EventArgs e)
        {
            this.ItemsSelected?.Invoke(this, this.ViewModel.SelectedStatuses);
        }

        private void SetupUI()
        {
            var statuses = this.GetValidStatuses();

            // The status list is computed before this call. The whole form is then assigned in one
            // step, so EditView gets a single section.
            Device.BeginInvokeOnMainThread(() =>
            {
                var statusSection = new FormSection();

                foreach (var status in statuses)
                {
                    var entry = new BoolFormEntry()
                    {
                        Label = WorkOrderUtilities.StatusToString(status),
                        Value = this.SelectedStatuses.Contains(status)
                    };

                    // A foreach gives each iteration its own status and entry variables, so each
                    // handler updates only its own row's status.
                    entry.ValueChanged += (sender, selected) => Selection_Changed(entry, selected, status);

                    statusSection.Children.Add(entry);
                }

                this.EditView.Items = new List<FormSection> { statusSection };
            });

            if (Device.RuntimePlatform == Device.iOS)
            {
                this.SaveButton.Icon = null;
            }
        }

        private IEnumerable<WorkOrderStatusEnum> GetValidStatuses()
        {
            var list = new List<WorkOrderStatusEnum>();

            // Folder types not listed here return an empty list, which leaves an empty section.
            // Non-compliance reports get seven statuses. For example, Opened and Rejected are not
            // offered there.
            switch (this.ViewModel.WorkOrderFolderType)
			{
                case ViewContentTypeEnum.AssetWorkOrdersPMs:
                case ViewContentTypeEnum.AssetWorkOrdersNonPMs:
                case ViewContentTypeEnum.AssetPreventiveMaintenance:
                    list.Add(WorkOrderStatusEnum.Opened);
                    list.Add(WorkOrderStatusEnum.Assigned);
                    list.Add(WorkOrderStatusEnum.Accepted);
                    list.Add(WorkOrderStatusEnum.InProgress);
                    list.Add(WorkOrderStatusEnum.Paused);
                    list.Add(WorkOrderStatusEnum.Rejected);
                    list.Add(WorkOrderStatusEnum.Tie);
                    list.Add(WorkOrderStatusEnum.Travel);
                    list.Add(WorkOrderStatusEnum.Staffing);
                    list.Add(WorkOrderStatusEnum.Wait);
                    list.Add(WorkOrderStatusEnum.Assignments);
                    list.Add(WorkOrderStatusEnum.Completed);
                    list.Add(WorkOrderStatusEnum.Cancelled);
                    break;
                case ViewContentTypeEnum.AssetNonComplianceReports:
                    list.Add(WorkOrderStatusEnum.Paused);
                    list.Add(WorkOrderStatusEnum.Travel);
                    list.Add(WorkOrderStatusEnum.Staffing);
                    list.Add(WorkOrderStatusEnum.Wait);
                    list.Add(WorkOrderStatusEnum.Assignments);
                    list.Add(WorkOrderStatusEnum.Completed);
                    list.Add(WorkOrderStatusEnum.Cancelled);
                    break;
            }

            return list;
        }

        /// <summary>
        /// Only the status and the new value reach the view model.
        /// </summary>
        private void Selection_Changed(BoolFormEntry entry, bool selected, WorkOrderStatusEnum status)
        {
            this.ViewModel.UpdateSelection(status, selected);
        }
    }
}
