using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Common.Controls.Form;
using Common.Utilities;
using Common.ViewModels;
using FM.Common.Caching;
using FM.PreventiveMaintenance.Caching;
using FM.PreventiveMaintenance.Utilities;
using FMApp.Assets.Views;
using FMApp.Common.Views;
using FMApp.PreventiveMaintenance.Views;
using Xamarin.Forms;
using FM.Service;

namespace FMApp.PreventiveMaintenance.ViewModels
{
    /// <summary>
    /// Base for the work order action edit screens: subclasses build the form, check it and save
    /// it, and the page handles the events raised here.
    /// </summary>
    public abstract class PMActionViewModel : ViewModelBase
    {
        public WorkOrderMobileAction Action;

        public TicketMobile HelpDesk;
        public WorkOrderMobile WorkOrder;

        protected PMActionViewModel()
        {
            SendCommand = new ClickCommand(Send);

            AddReportingCommand = new ClickCommand(() =>
            {
                AddReportingClicked?.Invoke(this, null);
            });
        }

        public abstract List<FormSection> GetFormItems(EditWorkOrderActionPage page);

        protected abstract void Persist();

        protected abstract bool IsValid(List<string> missingFields);

        public event EventHandler SendHandler;

        public ICommand SendCommand { get; }

        /// <summary>
        /// Invoked when the send button is clicked.
        /// </summary>
        public void Send()
        {
            // Nothing is saved and SendHandler is not raised when the form is invalid.
            if (!ValidateForm())
                return;

            // Saved before SendHandler is raised, so listeners see the persisted action.
            Persist();

            SendHandler?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler AddReportingClicked;
        public event EventHandler<List<string>> MissingFieldsHandler;
        public event EventHandler<List<string>> DisplayErrorHandler;
        public event EventHandler<Page> NavigateToPageHandler;
        public event EventHandler PopPageHandler;

        // Handling the reporting button which appears on the footer.
        public ICommand AddReportingCommand { get; }
        bool _CompletionLabelVisible;

        public bool CompletionLabelVisible
        {
            get { return _CompletionLabelVisible; }
            set
            {
                if (value == _CompletionLabelVisible) return;
                _CompletionLabelVisible = value;
                OnPropertyChanged(nameof(CompletionLabelVisible));
                // IncludeAddReporting depends on this value, so binding must be told it changed as
                // well.
                OnPropertyChanged(nameof(IncludeAddReporting));
            }
        }

        string _CompletionLabelText;
        public string CompletionLabelText
        {
            get => _CompletionLabelText;
            set
            {
                if (string.Equals(_CompletionLabelText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _CompletionLabelText = value;
                OnPropertyChanged(nameof(CompletionLabelText));
            }
        }

        bool _CompletionButtonVisible;

        public bool CompletionButtonVisible
        {
            get { return _CompletionButtonVisible; }
            set
            {
                if (value == _CompletionButtonVisible) return;
                _CompletionButtonVisible = value;
                OnPropertyChanged(nameof(CompletionButtonVisible));
                OnPropertyChanged(nameof(IncludeAddReporting));
            }
        }

        string _CompletionButtonText;
        public string CompletionButtonText
        {
            get => _CompletionButtonText;
            set
            {
                if (string.Equals(_CompletionButtonText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _CompletionButtonText = value;
                OnPropertyChanged(nameof(CompletionButtonText));
            }
        }

        string _AddReportingProperty;

        /// <summary>
        /// Text on the helpdesk button
        /// </summary>
        public string AddReportingProperty
        {
            get { return _AddReportingProperty; }
            set
            {
                if (string.Equals(_AddReportingProperty, value, StringComparison.Ordinal))
                {
                    return;
                }

                _AddReportingProperty = value;
                OnPropertyChanged(nameof(AddReportingProperty));
            }
        }


        /// <summary>
        /// Whether or not to include the completion label and button.
        /// This is only included if there are available helpdesk topics
        /// and helpdesk is enabled
        /// </summary>
        public bool IncludeAddReporting => (CompletionLabelVisible || CompletionButtonVisible) && HasAvailableTopics;

        bool _HasAvailableTopics;

        /// <summary>
        /// Whether or not this helpdesk has available topics it can be
        /// send to. If there are no available topics the choice
        /// should not be available
        /// </summary>
        public bool HasAvailableTopics
        {
            get => _HasAvailableTopics;
            set
            {
                if (_HasAvailableTopics == value)
                    return;

                _HasAvailableTopics = value;
                // IncludeAddReporting reads this value, so it is raised together with the
                // property.
                OnPropertyChanged(nameof(IncludeAddReporting));
                OnPropertyChanged(nameof(HasAvailableTopics));
            }
        }

        public override string PageTitle => WorkOrderUtilities.GetDisplayName(Action);

        /// <summary>
        /// Never null: without a work order or infos an empty list is returned.
        /// </summary>
        public List<HelpdeskObjectInfo> HelpDeskObjects => WorkOrder?.HelpdeskInfos ?? new List<HelpdeskObjectInfo>();

        /// <summary>
        /// Adding reporting event from footer.
        /// </summary>
        public void AddReporting()
        {
            AddReportingClicked?.Invoke(this, null);
        }


        #region Private helpers

        /// <summary>
        /// Checks if the form is valid.
        /// FormItems.GetIsValid() can't be used, because if GetIsValid return false,
        /// no missing field will be shown.
        /// </summary>
        /// <returns>True if the form is valid.</returns>
        protected bool ValidateForm()
        {
            var missingFields = new List<string>();
            var isValid       = IsValid(missingFields);
            // Missing fields are reported even when IsValid returns true; the result alone decides
            // whether sending goes on.
            if (missingFields.Count > 0)
                MissingFieldsHandler?.Invoke(this, missingFields);
            return isValid;
        }

        protected void ShowAlert(string title, string message)
        {
            // Handlers receive a two-item list: title at index 0, message at index 1.
            DisplayErrorHandler?.Invoke(this, new List<string> { title, message });
        }

        protected void SetupAddReportingFooter()
        {
            // The Task completion account is based on the ticket info
            // If there are no tickets, there are no options
            if (WorkOrder.HelpdeskInfos?.Any() != true)
                return;

            // If custom button and text is defined, it is used instead of the original SEND TICKET text and button.
            // Otherwise, default text and button is used.
            if(!string.IsNullOrEmpty(UserCache.Instance.Settings.TaskCompletion_CustomButton))
            {
                CompletionLabelVisible = true;
                // Only the custom button is checked; an empty custom label still shows the label.
                CompletionLabelText = L.T(UserCache.Instance.Settings.TaskCompletion_CustomLabel);
                CompletionButtonText = L.T(UserCache.Instance.Settings.TaskCompletion_CustomButton);
            }
            else
            {
                CompletionLabelVisible = false;
                CompletionButtonText = L.T("Send ticket");
            }

            CompletionButtonVisible = true;
        }

        protected void NavigateToPage(Page page)
        {
            NavigateToPageHandler?.Invoke(this, page);
        }

        protected void PopPage()
        {
            PopPageHandler?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
