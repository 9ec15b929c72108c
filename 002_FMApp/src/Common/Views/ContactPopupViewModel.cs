/*
 * Holds the contact person shown in a popup and a cancel command that raises OnCancelPressed for
 * the hosting view to handle.
 */
using System;
using Common.ViewModels;
using FM.Service;
using Xamarin.Forms;
using System.Windows.Input;


namespace Common.Views
{
    public class ContactPopupViewModel : ViewModelBase
    {
        /// <summary>
        /// A public field, so reassigning it raises no change notification.
        /// </summary>
        public MobileContactPerson contactPerson;

        public ContactPopupViewModel(MobileContactPerson contactFromWorkOrder)
        {
            contactPerson = contactFromWorkOrder;
            // Invocation passes null EventArgs, so with no subscriber cancel does nothing.
            CancelCommand = new Command(() => OnCancelPressed?.Invoke(this, null));
        }

        private ICommand cancelCommand;
        public EventHandler OnCancelPressed;

        public ICommand CancelCommand
        {
            get => cancelCommand;
            private set
            {
                if (Equals(cancelCommand, value)) return;
                cancelCommand = value;
                OnPropertyChanged(nameof(CancelCommand));
            }
        }
    }
}
